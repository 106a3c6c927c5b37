// Stand-in runner: starts the race server, the device link and the record web server from one command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TELVERIAGameKit.Entites;

public static class StandIns
{
    public static void Main(string[] args)
    {
        RaceServer race = new RaceServer();
        List<string> riderSpecs = new List<string>();
        int webPort = 8090;
        for (int i = 0; i < args.Length; i += 2)
        {
            string v = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--match": race.MatchId = int.Parse(v); break;
                case "--type": race.MatchType = int.Parse(v); break;
                case "--loops": race.MatchLoop = int.Parse(v); break;
                case "--miles": race.MatchMiles = Float(v); break;
                case "--start-model": race.StartModel = int.Parse(v); break;
                case "--start-in": race.StartIn = int.Parse(v); break;
                case "--creator": race.Creator = int.Parse(v); break;
                case "--distance": race.Distance = Float(v); break;
                case "--status": race.EntryStatus = int.Parse(v); break;
                case "--max": race.MaxRiders = int.Parse(v); break;
                case "--game-status": race.GameStatus = int.Parse(v); break;
                case "--web-port": webPort = int.Parse(v); break;
                case "--rider": riderSpecs.Add(v); break;
                default:
                    Console.WriteLine("options: --match --type --loops --miles --start-model --start-in --creator --distance"
                        + " --status --max --game-status --web-port <n>, --rider userId:nickname:cloth:devices:matchId:matchType (repeatable)");
                    return;
            }
        }
        race.Riders = riderSpecs.Select(s => ParseRider(s, race.MatchId, race.MatchType)).ToList();
        if (race.Riders.Count == 0)
        {
            race.Riders.Add(ParseRider("1001", race.MatchId, race.MatchType));
        }

        DeviceLink link = new DeviceLink(race.Riders);
        RecordWebServer web = new RecordWebServer();
        race.Start();
        link.Start();
        web.Start(webPort);
        Console.WriteLine("readings: <userId> <speed> <cadence> <heart> <power>; quit to stop");

        string line;
        while ((line = Console.ReadLine()) != "quit")
        {
            if (line == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 5)
            {
                link.SetReadings(int.Parse(f[0]), Float(f[1]), Float(f[2]), int.Parse(f[3]), int.Parse(f[4]));
            }
        }
        race.Stop();
        link.Stop();
        web.Stop();
    }

    // userId[:nickname[:cloth[:devices[:matchId[:matchType]]]]], devices comma-separated.
    public static MessageData ParseRider(string spec, int matchId, int matchType)
    {
        string[] f = spec.Split(':');
        int[] devices = (f.Length > 3 ? f[3] : "31").Split(',').Select(int.Parse).ToArray();
        RankUser user = new RankUser();
        user.userId = int.Parse(f[0]);
        user.nickname = f.Length > 1 ? f[1] : "Rider" + f[0];
        user.cloth = f.Length > 2 ? int.Parse(f[2]) : 0;
        user.devices = devices;
        MessageData md = new MessageData();
        md.matchId = f.Length > 4 ? int.Parse(f[4]) : matchId;
        md.matchType = f.Length > 5 ? int.Parse(f[5]) : matchType;
        md.devices = devices;
        md.user = user;
        return md;
    }

    private static float Float(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }
}
