// Stand-in for the race server: one match over TCP (NetPackage frames, JSON ResponseData bodies).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;

public class RaceServer
{
    public int MatchId = 1;
    public int MatchType = 1;
    public int MatchLoop = 1;
    public float MatchMiles;
    public int StartModel = 2;
    public int StartIn;
    public int Creator;
    public float Distance = 500;
    public int EntryStatus = 1;
    public int MaxRiders = 8;
    public int GameStatus;
    public List<MessageData> Riders = new List<MessageData>();

    private class Conn
    {
        public TcpClient Client;
        public Stream Stream;
        public int SessionId;
        public int UserId;
        public RankUser User;
        public bool Observer;
        public int WayManager;
        public float LapTimer;
    }

    private readonly object gate = new object();
    private readonly List<Conn> conns = new List<Conn>();
    private readonly List<TcpListener> listeners = new List<TcpListener>();
    private readonly Dictionary<int, float> reached = new Dictionary<int, float>();
    private readonly List<(int userId, int type)> received = new List<(int userId, int type)>();
    private readonly List<(int userId, int type)> sent = new List<(int userId, int type)>();
    private readonly List<(int userId, float raceTime)> finishes = new List<(int userId, float raceTime)>();
    private int lastSession;
    private bool running;
    private bool stopped;
    private DateTime startAt;
    private Timer timer;

    public List<(int userId, int type)> Received { get { lock (gate) return new List<(int userId, int type)>(received); } }
    public List<(int userId, int type)> Sent { get { lock (gate) return new List<(int userId, int type)>(sent); } }
    public List<(int userId, float raceTime)> Finishes { get { lock (gate) return new List<(int userId, float raceTime)>(finishes); } }
    public bool Running { get { lock (gate) return running; } }

    public void Start(params int[] ports)
    {
        if (ports.Length == 0)
        {
            ports = new[] { 8084, 8085 };
        }
        running = GameStatus == 1;
        ScheduleStart();
        foreach (int port in ports)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listeners.Add(listener);
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }
        Console.WriteLine("[race] match " + MatchId + " type " + MatchType + " on " + string.Join(",", ports));
    }

    public void Stop()
    {
        timer?.Dispose();
        listeners.ForEach(l => l.Stop());
        lock (gate)
        {
            conns.ForEach(c => c.Client.Close());
            conns.Clear();
        }
    }

    private void ScheduleStart()
    {
        startAt = DateTime.Now.AddSeconds(StartIn);
        timer?.Dispose();
        if (StartModel == 1 && !running)
        {
            timer = new Timer(_ => { lock (gate) if (!running) StartRace(); }, null, Math.Max(0, StartIn * 1000), Timeout.Infinite);
        }
    }

    private void Accept(TcpListener listener)
    {
        while (true)
        {
            Conn c;
            try
            {
                TcpClient client = listener.AcceptTcpClient();
                c = new Conn { Client = client, Stream = client.GetStream() };
            }
            catch (Exception)
            {
                // Stopped; a stop between two accepts throws InvalidOperationException, not SocketException.
                return;
            }
            lock (gate)
            {
                c.SessionId = ++lastSession;
                conns.Add(c);
                Send(c, MessageType.CMD_GM_ACK, null);
            }
            new Thread(() => Serve(c)) { IsBackground = true }.Start();
        }
    }

    private void Serve(Conn c)
    {
        try
        {
            NetPackage p;
            while ((p = NetPackage.ReadFrame(c.Stream)) != null)
            {
                lock (gate) Handle(c, p);
            }
        }
        catch (Exception)
        {
        }
        lock (gate)
        {
            if (!conns.Remove(c))
            {
                return;
            }
            if (c.User != null && !c.Observer)
            {
                Game3DData gone = new Game3DData { userId = c.User.userId };
                foreach (Conn o in Entered())
                {
                    Send(o, MessageType.CMD_GM_GAME_OFFLINE, Resp(1, gone));
                }
                CheckStop();
            }
        }
    }

    private void Handle(Conn c, NetPackage p)
    {
        if (p.UserId != 0)
        {
            c.UserId = p.UserId;
        }
        received.Add((c.UserId, p.MessageType));
        Console.WriteLine("[race] in " + p.MessageType + " from " + c.UserId);
        byte[] d = p.ByteData;
        switch (p.MessageType)
        {
            case 620:
                SyncTime t = new SyncTime();
                t.t1 = (int)(NetPackage.readInt64(d, 0) % 86400000);
                t.t3 = (int)DateTime.UtcNow.TimeOfDay.TotalMilliseconds;
                Send(c, MessageType.CMD_3D_GAME_SYNC_TIME, Resp(1, t));
                break;
            case 605:
                Entry(c, JsonUtility.FromJson<Game3DDataReq>(p.Content));
                break;
            case 601:
                if (c.UserId == Creator && !running)
                {
                    StartRace();
                }
                break;
            case 603:
            case 622:
                if (c.User != null && !c.Observer)
                {
                    Data(c, d, p.MessageType == 603);
                }
                break;
            case 602:
                finishes.Add((c.UserId, NetPackage.readFloat(d, 4)));
                break;
            case 607:
                RankUser leaver = c.User ?? NewUser(c.UserId, null);
                bool rider = c.User != null && !c.Observer;
                Send(c, MessageType.CMD_3D_GAME_EXIT, Resp(1, leaver));
                c.User = null;
                if (rider)
                {
                    foreach (Conn o in Entered())
                    {
                        Send(o, MessageType.CMD_GM_GAME_EXIT, Resp(1, leaver));
                    }
                    CheckStop();
                }
                break;
            case 608:
                Send(c, MessageType.CMD_3D_GAME_RANK_LIST, Resp(1, Ranking()));
                break;
            case 623:
                Send(c, MessageType.CMD_3D_GAME_RANK, Resp(1, Ranking()));
                break;
            case 610:
                LapFinished(c, NetPackage.readFloat(d, 4));
                break;
            case 624:
                Send(c, MessageType.CMD_3D_GAME_RECORDS, Resp(1, Records(c.UserId)));
                break;
            case 621:
                if (c.UserId == Creator)
                {
                    foreach (Conn o in Entered())
                    {
                        Send(o, MessageType.CMD_GM_GAME_RESTART, null);
                    }
                    conns.ForEach(o => o.User = null);
                    reached.Clear();
                    stopped = false;
                    running = GameStatus == 1;
                    ScheduleStart();
                }
                break;
        }
    }

    private void Entry(Conn c, Game3DDataReq req)
    {
        bool observer = req.playType == 2;
        int status = EntryStatus;
        if (status == 1 && !observer && RidersEntered().Count(u => u.userId != c.UserId) >= MaxRiders)
        {
            status = -4;
        }
        if (status == 1)
        {
            c.User = NewUser(c.UserId, req.devices);
            c.LapTimer = 0;
            c.Observer = observer;
        }
        EntryGameData data = new EntryGameData();
        data.matchInfo = Info();
        data.playerList = status == 1 ? RidersEntered() : new List<RankUser>();
        Send(c, MessageType.CMD_3D_GAME_ENTRY, Resp(status, data));
        if (status != 1 || observer)
        {
            return;
        }
        MessageType push = MatchType == 2 && running ? MessageType.CMD_GM_GAME_SPAWN : MessageType.CMD_GM_GAME_READY;
        foreach (Conn o in Entered().Where(o => o != c))
        {
            Send(o, push, Resp(1, c.User));
        }
    }

    private void Data(Conn c, byte[] d, bool full)
    {
        RankUser u = c.User;
        u.speed = NetPackage.readFloat(d, 4);
        u.cadence = NetPackage.readFloat(d, 8);
        float steer = NetPackage.readFloat(d, 12);
        u.distance = NetPackage.readFloat(d, 16);
        u.p = new Vector3(NetPackage.readFloat(d, 20), NetPackage.readFloat(d, 24), NetPackage.readFloat(d, 28));
        u.rotation = new Quaternion(NetPackage.readFloat(d, 32), NetPackage.readFloat(d, 36), NetPackage.readFloat(d, 40), NetPackage.readFloat(d, 44));
        u.forward = new Vector3(NetPackage.readFloat(d, 48), NetPackage.readFloat(d, 52), NetPackage.readFloat(d, 56));
        u.currentWaypointIndex = NetPackage.readInt32(d, 60);
        if (full)
        {
            u.heart = NetPackage.readInt32(d, 64);
            u.raceTime = NetPackage.readFloat(d, 68);
            u.power = NetPackage.readInt32(d, 72);
            // The race scene reports laps only through its lap timer (offset 76): back to 0 means a lap ended.
            float timer = NetPackage.readFloat(d, 76);
            if (timer < c.LapTimer)
            {
                LapFinished(c, c.LapTimer);
            }
            c.LapTimer = timer;
        }
        else
        {
            c.WayManager = NetPackage.readInt32(d, 64);
        }

        byte[] o = new byte[64];
        int off = NetPackage.writeInt32(u.userId, o, 0);
        foreach (float f in new[] { u.speed, u.cadence, steer, u.distance, u.p.x, u.p.y, u.p.z, u.forward.x, u.forward.y, u.forward.z })
        {
            off = NetPackage.writeFloat(f, o, off);
        }
        off = NetPackage.writeInt32(u.currentWaypointIndex, o, off);
        off = NetPackage.writeInt32(c.WayManager, o, off);
        off = NetPackage.writeInt32(u.heart, o, off);
        off = NetPackage.writeFloat(u.raceTime, o, off);
        NetPackage.writeInt32(u.power, o, off);
        foreach (Conn r in Entered())
        {
            Send(r, MessageType.CMD_GM_GAME_DATA, null, o);
        }

        if (running && Distance > 0 && u.distance >= Distance && !reached.ContainsKey(u.userId))
        {
            reached[u.userId] = u.raceTime;
        }
        CheckStop();
    }

    private void LapFinished(Conn c, float lap)
    {
        if (c.User != null && (c.User.loopTime == 0 || lap < c.User.loopTime))
        {
            c.User.loopTime = lap;
        }
        Send(c, MessageType.CMD_3D_GAME_LOOP_FINISHED, Resp(1, Records(c.UserId)));
        if (MatchType == 2)
        {
            List<FinalRankUser> records = Records(c.UserId).records;
            foreach (Conn o in Entered())
            {
                Send(o, MessageType.CMD_GM_GAME_LOOP_RANK, Resp(1, records));
            }
        }
    }

    private void CheckStop()
    {
        List<RankUser> riders = RidersEntered();
        if (!running || stopped || Distance <= 0 || riders.Count == 0 || !riders.All(u => reached.ContainsKey(u.userId)))
        {
            return;
        }
        stopped = true;
        foreach (Conn r in Entered())
        {
            Send(r, MessageType.CMD_GM_GAME_STOP, null);
        }
        // The final ranking follows a second later, as a real server sends it once the riders have stopped.
        new Thread(() =>
        {
            Thread.Sleep(1000);
            lock (gate)
            {
                GameFinishedInfo info = new GameFinishedInfo { ranking = Ranking() };
                foreach (Conn r in Entered())
                {
                    Send(r, MessageType.CMD_GM_GAME_FINISHED, Resp(1, info));
                }
            }
        }) { IsBackground = true }.Start();
    }

    private void StartRace()
    {
        running = true;
        foreach (Conn c in Entered())
        {
            Send(c, MessageType.CMD_GM_GAME_START, null);
        }
    }

    private List<Conn> Entered()
    {
        return conns.Where(c => c.User != null).ToList();
    }

    private List<RankUser> RidersEntered()
    {
        return conns.Where(c => c.User != null && !c.Observer).Select(c => c.User).ToList();
    }

    private MatchInfo Info()
    {
        return new MatchInfo
        {
            startTime = startAt.ToString("HH:mm:ss"), matchType = MatchType, matchLoop = MatchLoop, matchMiles = MatchMiles,
            gameStatus = running ? 1 : 0, startModel = StartModel, userId = Creator
        };
    }

    private RankUser NewUser(int userId, int[] devices)
    {
        MessageData known = Riders.FirstOrDefault(r => r.user.userId == userId);
        RankUser u = new RankUser { userId = userId, nickname = "Rider" + userId, devices = devices, rotation = Quaternion.identity };
        if (known != null)
        {
            u.nickname = known.user.nickname;
            u.cloth = known.user.cloth;
            u.devices = devices != null && devices.Length > 0 ? devices : known.user.devices;
        }
        return u;
    }

    private List<FinalRankUser> Ranking()
    {
        return RidersEntered()
            .OrderBy(u => reached.ContainsKey(u.userId) ? reached[u.userId] : float.MaxValue)
            .ThenByDescending(u => u.distance)
            .Select((u, i) => Final(u, i + 1)).ToList();
    }

    private LoopRecordsResp Records(int userId)
    {
        LoopRecordsResp resp = new LoopRecordsResp();
        resp.records = RidersEntered().Where(u => u.loopTime > 0).OrderBy(u => u.loopTime).Select((u, i) => Final(u, i + 1)).ToList();
        FinalRankUser mine = resp.records.FirstOrDefault(r => r.userId == userId);
        resp.rank = mine == null ? 0 : mine.rank;
        return resp;
    }

    private FinalRankUser Final(RankUser u, int rank)
    {
        float raceTime = reached.ContainsKey(u.userId) ? reached[u.userId] : u.raceTime;
        return new FinalRankUser { userId = u.userId, nickname = u.nickname, distance = u.distance, raceTime = raceTime, loopTime = u.loopTime, rank = rank };
    }

    private static string Resp<T>(int status, T data)
    {
        return JsonUtility.ToJson(new ResponseData<T> { status = status, data = data });
    }

    private void Send(Conn c, MessageType type, string json, byte[] bytes = null)
    {
        NetPackage p = new NetPackage { SessionId = c.SessionId, MessageType = (int)type, UserId = c.UserId, Content = json, ByteData = bytes };
        p.populateNetPackage();
        try
        {
            byte[] frame = p.netPackageBytes();
            c.Stream.Write(frame, 0, frame.Length);
        }
        catch (Exception)
        {
        }
        sent.Add((c.UserId, (int)type));
        Console.WriteLine("[race] out " + type + " to " + c.UserId);
    }
}
