// Test helper: the stand-ins started in-process, a scene built as the example builds it, the screen captured.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using DorvoMex.Race;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using Xunit;

public sealed class Stage : IDisposable
{
    public readonly RaceServer Server;
    public readonly DeviceLink Link;
    public readonly RecordWebServer Web = new RecordWebServer();
    private readonly StringWriter screen = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly TextWriter screenOut;

    // riders: "userId:nickname:cloth:devices:matchId:matchType", as the stand-ins' command line takes them.
    public Stage(RaceServer server, params string[] riders)
    {
        Engine.Reset();
        GameDataManager data = GameDataManager.getInstance();
        data.PlayerList.Clear();
        data.CurrentPlayer = null;
        data.MatchInfo = new GameDataManager().MatchInfo;
        data.MatchID = 0;
        data.Speed = data.Cadence = data.Heart = data.Power = 0;
        MatchJudge.getInstance().MainPlayer = null;
        NetworkManager.getInstance().Close();
        typeof(NetworkManager).GetField("ReceivedEvent", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(NetworkManager.getInstance(), null);
        Console.SetOut(screenOut = TextWriter.Synchronized(screen));
        Server = server;
        Server.Riders = riders.Select(r => StandIns.ParseRider(r, server.MatchId, server.MatchType)).ToList();
        Server.Start();
        Link = new DeviceLink(Server.Riders);
        Link.Start();
        Web.Start();
    }

    // Read under the writer's own lock: the stand-ins' threads write while the test reads.
    public string Screen { get { lock (screenOut) return screen.ToString(); } }

    public void Until(Func<bool> done, double seconds = 10)
    {
        Assert.True(Engine.Run(done, seconds), "timed out; screen:\n" + Tail());
    }

    public void Shows(string text, double seconds = 10)
    {
        Until(() => Screen.Contains(text), seconds);
    }

    public string Tail() => Screen.Length > 3000 ? Screen.Substring(Screen.Length - 3000) : Screen;

    public void Dispose()
    {
        Engine.Reset();
        NetworkManager.getInstance().Close();
        Server.Stop();
        Link.Stop();
        Web.Stop();
        Console.SetOut(console);
    }
}

// A second rider on the race server: a plain client that enters and sends its data as a game would.
public sealed class Rival : IDisposable
{
    private readonly TcpClient client = new TcpClient("127.0.0.1", 8084);
    private readonly int userId;

    public Rival(int userId)
    {
        this.userId = userId;
        Enter();
    }

    public void Enter() => Send(605, null, "{\"MatchId\":1,\"playType\":1,\"devices\":[31]}");

    public void Send(int type, byte[] data, string content = null)
    {
        NetPackage p = new NetPackage { SessionId = 1, MessageType = type, UserId = userId, ByteData = data, Content = content };
        p.populateNetPackage();
        client.GetStream().Write(p.netPackageBytes());
    }

    // 603: match, speed, cadence, steer, distance, position, rotation, forward, waypoint, heart, race time, power.
    public void Ride(float distance, Vector3 position)
    {
        byte[] d = new byte[88];
        int o = NetPackage.writeInt32(1, d, 0);
        foreach (float f in new[] { 20f, 60f, 0f, distance, position.x, position.y, position.z, 0, 0, 0, 1, 1, 0, 0 })
        {
            o = NetPackage.writeFloat(f, d, o);
        }
        Send(603, d);
    }

    public void Dispose() => client.Close();
}
