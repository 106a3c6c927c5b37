// Race scene jobs from start-up to the race, through MatchScene as the example's scene joins it, on the stand-ins; and the rules they rest on.
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("engine")]
public partial class RaceSceneTests
{
    /// <summary>
    /// These flags find non-public instance fields declared on the object's own runtime type. They
    /// do not find static fields or private fields of a base class.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Reads a field through the runtime type. A wrong name gives a null FieldInfo and a
    /// NullReferenceException; a wrong T gives an InvalidCastException.
    /// </summary>
    private static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Private).GetValue(o);

    /// <summary>
    /// bikeScript stays null until the scene has its rider's bike, which is why Race waits for it
    /// to be non-null.
    /// </summary>
    private static BikeControl Bike(MatchScene scene) => Get<BikeControl>(scene, "bikeScript");

    /// <summary>
    /// Returns null when no active object has that name. An object found without a Text component
    /// throws instead.
    /// </summary>
    private static string Text(string name) => GameObject.Find(name)?.GetComponent<Text>().text;

    private static Vector3 At(string name) => GameObject.Find(name).transform.position;

    /// <summary>
    /// Compares x and z only, each within 0.1, so a bike at a spawn point's spot but at another
    /// height still counts as there.
    /// </summary>
    private static bool Near(Vector3 a, Vector3 b) => Mathf.Abs(a.x - b.x) < 0.1f && Mathf.Abs(a.z - b.z) < 0.1f;

    /// <summary>
    /// Counts messages of one type from user 1001 only, the local player in every test here.
    /// </summary>
    private static int Count(Stage stage, int type) => stage.Server.Received.Count(m => m.userId == 1001 && m.type == type);

    // The creator's start with a one-step countdown (tests other than the start's need a race, not the count).
    private static BikeControl Race(Stage stage, MatchScene scene)
    {
        stage.Until(() => GameObject.Find("StartGameBtn") != null);
        // The countdown is shortened before the click, as in Quick.
        typeof(MatchScene).GetField("waitingCounter", Private).SetValue(scene, 1);
        Engine.Click("StartGameBtn");
        // The race counts as under way once the bike exists and is no longer held.
        stage.Until(() => Bike(scene) != null && !Bike(scene).Stopped);
        return Bike(scene);
    }

    [Fact]
    public void StartUpTakesTheHelloAndJoinsTheMatchPortOrTheParkPort()
    {
        // Type 2 is the park case and 1 the match. Each pass builds its own Stage and disposes it
        // at the end of the loop body.
        foreach (int type in new[] { 1, 2 })
        {
            using Stage stage = new Stage(new RaceServer { MatchId = 7, MatchType = type }, "1001:Alice:0:11,31");
            Scenes.BuildRace();
            stage.Until(() => Count(stage, 605) == 1);
            GameDataManager data = GameDataManager.getInstance();
            // The nickname and match id come from start-up data: "Alice" from the user string, 7
            // from the server's MatchId.
            Assert.Equal(("Alice", 7), (data.CurrentPlayer.nickname, data.MatchID));
            // "11,31" in the user string becomes the device list [11, 31].
            Assert.Equal(new[] { 11, 31 }, data.Devices);
            TcpClient server = Get<TcpClient>(NetworkManager.getInstance(), "server");
            // The link's remote port is 8085 for type 2 and 8084 otherwise.
            Assert.Equal(type == 2 ? 8085 : 8084, ((IPEndPoint)server.Client.RemoteEndPoint).Port);
        }
    }

    [Fact]
    public void HandshakeSyncsThreeTimesThenEntersAndKeepsAlive()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        // Waits up to 15 for the first 1000 from anyone.
        stage.Until(() => stage.Server.Received.Any(m => m.type == 1000), 15);
        Stopwatch alive = Stopwatch.StartNew();
        var kinds = stage.Server.Received.Select(m => m.type).ToList();
        // The first four messages must be three 620s and then the 605.
        Assert.Equal(new[] { 620, 620, 620, 605 }, kinds.Take(4));
        Assert.Equal(1, GameDataManager.getInstance().SessionID);
        // The name label carries the nickname with a size tag after it.
        stage.Shows("PlayerName: Alice <size=20>X3</size>");
        // Worked: the stopwatch starts when the first 1000 is seen, so the second must follow 4.5
        // to 7 seconds later.
        stage.Until(() => Count(stage, 1000) == 2, 8);
        Assert.InRange(alive.Elapsed.TotalSeconds, 4.5, 7);
    }

    // NetworkErrHandler's text for each refusal status, in the info dialog; its button quits.
    [Fact]
    public void RefusedEntryShowsTheStatusTextAndItsButtonQuits()
    {
        // The texts are in status order. i runs 0 to 3, so EntryStatus is −1 − i, from −1 for the
        // first text to −4 for the last.
        string[] texts = { "比赛已经开始", "比赛已经结束", "比赛已经正式开始", "比赛人数已满" };
        for (int i = 0; i < texts.Length; i++)
        {
            using Stage stage = new Stage(new RaceServer { EntryStatus = -1 - i }, "1001:Alice:0:31");
            Scenes.BuildRace();
            stage.Shows("InfoMessageText: " + texts[i]);
            Assert.Equal("提示", Text("InfoTitleText"));
            // No bike is spawned after a refusal, and the quit waits for the OK click.
            Assert.Null(GameObject.Find("Biker1(Clone)"));
            Assert.False(Engine.QuitRequested);
            Engine.Click("InfoOkBtn");
            Assert.True(Engine.QuitRequested);
        }
    }

    [Fact]
    public void WaitingMatchSpawnsRidersWithNamesAndRowsAndShowsWaitOrCountdownAndTheCreatorsStart()
    {
        using (Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31", "1002:Bob:1:11,31"))
        using (Rival bob = new Rival(1002))
        {
            // Bob enters before the scene is built, and the test waits until the server has his
            // 605.
            stage.Until(() => stage.Server.Received.Contains((1002, 605)));
            Scenes.BuildRace();
            stage.Shows("PlayerName: Bob <size=20>X3</size>");
            stage.Shows("PlayerName: Alice <size=20>X3</size>");
            // Bob, who was in first, stands at SpawnPoint0 and Alice at SpawnPoint1. Near ignores
            // height.
            Assert.True(Near(At("Biker2(Clone)"), At("SpawnPoint0")));
            Assert.True(Near(At("Biker1(Clone)"), At("SpawnPoint1")));
            Assert.NotNull(GameObject.Find("RankUserItem_1001"));
            Assert.NotNull(GameObject.Find("RankUserItem_1002"));
            // Without StartModel the creator sees the wait text, the live rank title and the start
            // button.
            stage.Shows("MatchTimeRemind: 等待开始比赛中...");
            Assert.Equal("实时排名", Text("RankTitleText"));
            Assert.NotNull(GameObject.Find("StartGameBtn"));
        }
        // With a StartIn of 30, "00:00:2" matches only while the time left reads 20 to 29 seconds.
        // Alice is not the creator, so she gets no start button.
        using (Stage stage = new Stage(new RaceServer { StartModel = 1, StartIn = 30, Creator = 1002 }, "1001:Alice:0:31"))
        {
            Scenes.BuildRace();
            stage.Shows("MatchTimeRemind: 距离比赛开始 00:00:2");
            Assert.Null(GameObject.Find("StartGameBtn"));
        }
    }

    [Fact]
    public void LateEntryPlacesRidersAtTheirReportedPositions()
    {
        using Stage stage = new Stage(new RaceServer { GameStatus = 1, Distance = 0 }, "1001:Alice:0:31", "1002:Bob:1:31");
        using Rival bob = new Rival(1002);
        // Bob reports distance 120 at (20, 1, 0) before the scene exists. The first Ride argument
        // is the distance, as the echo test's 12 shows.
        bob.Ride(120, new Vector3(20, 1, 0));
        stage.Until(() => stage.Server.Received.Contains((1002, 603)));
        Scenes.BuildRace();
        // GameStatus 1 is a match already under way, so entering shows the countdown from 5.
        stage.Shows("StartTimer: 5");
        Assert.True(Vector3.Distance(new Vector3(20, 1, 0), At("Biker2(Clone)")) < 0.01f);
        // Worked: 120 m is shown as 0.12 km, that is 120 / 1000 to two decimals.
        Assert.Equal("0.12km", GameObject.Find("RankUserItem_1002").transform.Find("RowDistanceText").GetComponent<Text>().text);
        Assert.True(Near(At("Biker1(Clone)"), At("SpawnPoint0")));
    }

    // The start, with the countdown's false start: pedalling at zero shows 抢跑 and holds the bike until the rider stops.
    [Fact]
    public void StartCountsDownThenStartsReleasesAndClocksAndAFalseStartHoldsTheBike()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 0 }, "1001:Alice:0:31");
        MatchScene scene = Scenes.BuildRace();
        stage.Until(() => GameObject.Find("StartGameBtn") != null);
        // waitingCounter is not changed here, so the full countdown runs.
        Engine.Click("StartGameBtn");
        stage.Shows("StartTimer: 2");
        Assert.Contains((1001, 601), stage.Server.Received);
        // Pedalling during the countdown is a false start, and the timer text switches to it.
        stage.Link.SetReadings(1001, 20, 80, 120, 150);
        stage.Shows("StartTimer: 抢跑");
        stage.Until(() => scene.IsRaceStarted);
        Vector3 start = scene.currentBiker.position;
        // Even 1.5 s after the race starts, the false start keeps the bike held and in place.
        Engine.Run(() => false, 1.5);
        Assert.Equal("抢跑", Text("StartTimer"));
        Assert.True(Bike(scene).Stopped);
        Assert.Equal(start, scene.currentBiker.position);

        // Zero readings clear the false start: the start text shows and the bike is released.
        stage.Link.SetReadings(1001, 0, 0, 0, 0);
        stage.Shows("StartTimer: 开始");
        stage.Until(() => !Bike(scene).Stopped);
        string screen = stage.Screen;
        // Finds the index of each countdown text in the log, listed in the order they are
        // expected.
        int[] at = new[] { "5", "4", "3", "2", "抢跑", "开始" }.Select(t => screen.IndexOf("StartTimer: " + t)).ToArray();
        Assert.Equal(at.OrderBy(i => i).ToArray(), at);
        // With the indices ascending and the first at or above zero, all six texts were printed,
        // and in that order.
        Assert.True(at[0] >= 0);
        float clock = scene.RaceTime;
        Engine.Run(() => false, 0.3);
        // The race clock keeps running after the release.
        Assert.True(scene.RaceTime > clock);
    }

    [Fact]
    public void RidingMovesTheBikeSendsDataAndFillsDashboardGraphAndTopRank()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 0 }, "1001:Alice:0:31");
        MatchScene scene = Scenes.BuildRace();
        BikeControl bike = Race(stage, scene);
        // Records the beacon's x before riding; it must grow as distance grows.
        float graphX = At("CurrentPlayerBeacon").x;
        stage.Link.SetReadings(1001, 72, 90, 140, 250);
        // An x above 45 shows the bike is moving along the track.
        stage.Until(() => scene.currentBiker.position.x > 45);
        int sent = Count(stage, 603);
        Engine.Run(() => false, 1);
        // Worked: 6 to 13 frames of 603 in one second means data goes out several times a second
        // while riding.
        Assert.InRange(Count(stage, 603) - sent, 6, 13);
        Assert.Equal(72, bike.deviceSpeed);
        stage.Until(() => Text("DistanceText") != "0.00km" && At("CurrentPlayerBeacon").x > graphX);
        // The slope text reads 5% on this stretch.
        Assert.Equal("5%", Text("SlopeText"));
        // The race time starts with "00:00:0" yet is not zero, so it is under ten seconds and
        // running.
        Assert.StartsWith("00:00:0", Text("RaceTimeText"));
        Assert.NotEqual("00:00:00", Text("RaceTimeText"));
        Assert.EndsWith("m", Text("AltitudeText"));
        // The rider must send at least one 608 while riding.
        Assert.True(Count(stage, 608) >= 1);
        stage.Shows("TopRankRow1: 1 Alice 0.0");
    }

    [Fact]
    public void OtherRidersJoinRideDropOutExitAndSpawnInAPark()
    {
        using (Stage stage = new Stage(new RaceServer { Distance = 0 }, "1001:Alice:0:31", "1002:Bob:1:31", "1003:Carol:2:31"))
        {
            Scenes.BuildRace();
            stage.Until(() => Count(stage, 605) == 1 && GameObject.Find("Biker1(Clone)") != null);
            using Rival bob = new Rival(1002);
            // Carol is not in a using block because the test disposes her itself to drop her link.
            Rival carol = new Rival(1003);
            stage.Until(() => GameObject.Find("RankUserItem_1002") != null && GameObject.Find("RankUserItem_1003") != null);
            Assert.NotNull(GameObject.Find("Biker3(Clone)"));
            Assert.NotNull(GameObject.Find("PlayerBeacon(Clone)"));

            bob.Ride(30, new Vector3(20, 1, 0));
            stage.Until(() => Vector3.Distance(At("Biker2(Clone)"), new Vector3(20, 1, 0)) < 0.1f);

            carol.Dispose();
            // Losing Carol's link removes both her rank row and her bike.
            stage.Until(() => GameObject.Find("RankUserItem_1003") == null && GameObject.Find("Biker3(Clone)") == null);
            // Bob's 607 removes his row and bike, and the local player keeps running.
            bob.Send(607, new byte[4]);
            stage.Until(() => GameObject.Find("RankUserItem_1002") == null && GameObject.Find("Biker2(Clone)") == null);
            Assert.False(Engine.QuitRequested);

            using Rival me = new Rival(1001);
            // A 607 with the local player's id 1001 makes the scene quit.
            me.Send(607, new byte[4]);
            stage.Until(() => Engine.QuitRequested);
        }
        // This is a park already running. A rival joining after the local player causes a spawn
        // push to 1001 and stands Bob at SpawnPoint0.
        using (Stage stage = new Stage(new RaceServer { MatchType = 2, GameStatus = 1 }, "1001:Alice:0:31", "1002:Bob:1:31"))
        {
            Scenes.BuildRace();
            stage.Until(() => GameObject.Find("Biker1(Clone)") != null);
            using Rival bob = new Rival(1002);
            stage.Until(() => GameObject.Find("Biker2(Clone)") != null);
            Assert.Contains((1001, (int)MessageType.CMD_GM_GAME_SPAWN), stage.Server.Sent);
            Assert.True(Near(At("Biker2(Clone)"), At("SpawnPoint0")));
            Assert.NotNull(GameObject.Find("RankUserItem_1002"));
        }
    }

    // CheckPlayerSpeedZero: the race data dialog after more than three seconds at zero, not before.
    [Fact]
    public void SpeedZeroOverThreeSecondsShowsRaceDataThatCancelOrPedallingHides()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 0 }, "1001:Alice:0:31");
        MatchScene scene = Scenes.BuildRace();
        stage.Until(() => GameObject.Find("StartGameBtn") != null);
        typeof(MatchScene).GetField("waitingCounter", Private).SetValue(scene, 1);
        Engine.Click("StartGameBtn");
        // No readings are set, so speed stays zero from the start.
        stage.Until(() => scene.IsRaceStarted);
        Stopwatch zero = Stopwatch.StartNew();
        stage.Until(() => GameObject.Find("GameResultDialog(Clone)") != null);
        // Worked: measured from the race start, the dialog must open between 3 and 6 seconds.
        Assert.InRange(zero.Elapsed.TotalSeconds, 3, 6);
        Assert.Equal("比赛数据", Text("ResultTitleText"));
        Engine.Click("ResultCancelBtn");
        Assert.Null(GameObject.Find("GameResultDialog(Clone)"));

        // After a cancel, staying at zero opens the dialog again on the same timing.
        zero.Restart();
        stage.Until(() => GameObject.Find("GameResultDialog(Clone)") != null);
        Assert.InRange(zero.Elapsed.TotalSeconds, 3, 6);
        stage.Link.SetReadings(1001, 20, 80, 120, 150);
        // Readings above zero close the dialog without a click.
        stage.Until(() => GameObject.Find("GameResultDialog(Clone)") == null);

        // Shown again: its exit sends one exit, not one for each showing.
        stage.Link.SetReadings(1001, 0, 0, 0, 0);
        stage.Until(() => GameObject.Find("GameResultDialog(Clone)") != null);
        Engine.Click("ResultExitBtn");
        stage.Until(() => Engine.QuitRequested);
        // The half-second pause lets any second 607 reach the server before the count.
        System.Threading.Thread.Sleep(500);
        Assert.Equal(1, Count(stage, 607));
    }

    // What the race server got in a 603: the 107-byte frame as sent, and the server's reading of it (its echo).
    [Fact]
    public void SendUserDataSends88BytesInTheServersOrder()
    {
        using Stage stage = new Stage(new RaceServer { Distance = 0 }, "1001:Alice:0:31");
        MatchScene scene = Scenes.BuildRace();
        stage.Until(() => Bike(scene) != null);
        stage.Link.SetReadings(1001, 25, 85, 130, 210);
        stage.Until(() => GameDataManager.getInstance().Power == 210);
        Game3DData echo = null;
        // Keeps the latest message that is user 1001's own, with heart 130 and race time above
        // zero. Any other message leaves echo unchanged.
        scene.handlePlayerGameData += d => echo = d.userId == 1001 && d.heart == 130 && d.raceTime > 0 ? d : echo;
        scene.racerDistance = 123.5f;
        // Distance and the start are set directly, so the frame carries 123.5 without any riding.
        scene.IsRaceStarted = true;
        stage.Until(() => echo != null);

        byte[] f = Get<byte[]>(scene, "dataPackage");
        Assert.Equal(107, f.Length);
        // Worked: 107 bytes is a 19-byte header plus the 88-byte body. Byte 0 is 0xBD, bytes 1–4
        // hold the body length 88, bytes 13–14 hold type 603 high byte first, and bytes 15–18 hold
        // the user id.
        Assert.Equal((0xBD, 88, 603, 1001), ((int)f[0], NetPackage.readInt32(f, 1), f[13] << 8 | f[14], NetPackage.readInt32(f, 15)));
        Transform bike = scene.currentBiker;
        float[] floats = { 25, 85, 0, 123.5f, bike.position.x, bike.position.y, bike.position.z,
            bike.rotation.x, bike.rotation.y, bike.rotation.z, bike.rotation.w, bike.forward.x, bike.forward.y, bike.forward.z };
        // The body starts at byte 19 with an int of 1.
        Assert.Equal(1, NetPackage.readInt32(f, 19));
        // Fourteen floats run from byte 23 to byte 78: speed, cadence, a zero, distance, then
        // position, rotation and forward.
        Assert.Equal(floats, Enumerable.Range(0, 14).Select(i => NetPackage.readFloat(f, 23 + 4 * i)).ToArray());
        // The ints at 79, 83 and 91 are 0, heart 130 and power 210. The race-time float at 87 lies
        // between the echo's value and the scene's.
        Assert.Equal((0, 130, 210), (NetPackage.readInt32(f, 79), NetPackage.readInt32(f, 83), NetPackage.readInt32(f, 91)));
        Assert.InRange(NetPackage.readFloat(f, 87), echo.raceTime, scene.RaceTime);
        // The 8-byte timestamp at 99 ends the frame at 107 and must be no more than 2000 behind
        // the scene's current one.
        Assert.InRange(NetPackage.readInt64(f, 99), scene.CurrentUnixTimestamp() - 2000, scene.CurrentUnixTimestamp());

        Assert.Equal((25f, 85f, 123.5f, 130, 210), (echo.speed, echo.cadence, echo.distance, echo.heart, echo.power));
        Assert.Equal(bike.position, echo.position);
    }

    // convertSpeedToThrottle is private and never called: its bands as written (2-5 and 29-34 fall to the top band).
    [Fact]
    public void ConvertSpeedToThrottleBands()
    {
        // GetUninitializedObject runs no constructor, so the private method is called on an
        // instance with every field at its default.
        MatchScene scene = (MatchScene)RuntimeHelpers.GetUninitializedObject(typeof(MatchScene));
        MethodInfo convert = typeof(MatchScene).GetMethod("convertSpeedToThrottle", Private);
        var bands = new (float speed, float throttle)[]
        {
            (0, 0), (1, 0.001f), (3, 0.1f), (5, 0.010f), (8, 0.013f), (9, 0.024f), (13, 0.023f), (14, 0.034f),
            (19, 0.044f), (24, 0.054f), (30, 0.1f), (34, 0.064f), (39, 0.074f), (44, 0.084f), (49, 0.094f), (50, 0.1f), (80, 0.1f)
        };
        foreach (var band in bands)
        {
            // Compared to five decimal places.
            Assert.Equal(band.throttle, (float)convert.Invoke(scene, new object[] { band.speed }), 5);
        }
    }
}
