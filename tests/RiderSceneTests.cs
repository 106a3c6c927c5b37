// Rider scene jobs, through NetworkPlayer as the example's rider scene joins it, on the stand-ins.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using DorvoMex.Player;
using DorvoMex.Race;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using Xunit;

[Collection("engine")]
public class RiderSceneTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty event list.
    /// </summary>
    private readonly List<NetworkPlayerEventArgs> events = new List<NetworkPlayerEventArgs>();

    // Builds the rider scene, hooks NetworkPlayer's events before its Start, waits for the entry answer.
    private NetworkPlayer Enter(Stage stage, ERoleType role = ERoleType.HostPlayer, bool wait = true)
    {
        Scenes.BuildRider();
        stage.Until(() => MatchJudge.getInstance().MainPlayer != null);
        // Stopwatch.Reset stops and zeroes MatchJudge's private clock, so the race-time asserts
        // start from a stopped, zeroed clock.
        Judge<Stopwatch>("clock").Reset();
        NetworkPlayer rider = UnityEngine.Object.FindObjectOfType<NetworkPlayer>();
        // Tests pass OtherPlayer here to get a non-host rider.
        rider.Player.RoleType = role;
        rider.NetworkPlayerEvent += (sender, e) => events.Add(e);
        if (wait)
        {
            // With wait false, the caller checks a refused entry instead.
            stage.Until(() => Got(NetworkAgentAction.Entry));
        }
        return rider;
    }

    private static void Start(Stage stage, NetworkPlayer rider)
    {
        rider.StartMatch();
        // StartMatch alone is not enough; the helper waits for the state to change.
        stage.Until(() => rider.Player.MatchState == EMatchState.Started);
    }

    /// <summary>
    /// Null data matches any payload; otherwise Equals compares it, so Got(NetworkState, 4) matches
    /// a boxed 4. A null payload cannot be asked for this way, so the refusal test searches the
    /// events itself.
    /// </summary>
    private bool Got(NetworkAgentAction action, object data = null) => events.Any(e => e.Action == action && (data == null || data.Equals(e.Data)));

    /// <summary>
    /// Returns the payload of the latest event of that action, and throws when there is none.
    /// </summary>
    private T Data<T>(NetworkAgentAction action) => (T)events.Last(e => e.Action == action).Data;

    private static T Judge<T>(string field) => (T)typeof(MatchJudge).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(MatchJudge.getInstance());

    private static T Field<T>(NetworkPlayer rider, string field) => (T)typeof(NetworkPlayer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rider);

    private static int Count(Stage stage, int type) => stage.Server.Received.Count(m => m.userId == 1001 && m.type == type);

    // Out of the FinishPoint's box and back in: one crossing.
    private static void Cross(NetworkPlayer rider)
    {
        // A frame runs after each move, so each position is seen once.
        rider.transform.position = new Vector3(20, 1, 0);
        Engine.Frame();
        rider.transform.position = Vector3.zero;
        Engine.Frame();
    }

    [Fact]
    public void StartSyncsThreeTimesEntersKeepsAliveAndSendsDataEachSecondOnlyWhileStarted()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:11,31");
        // int.MinValue cannot pass the ±60000 check below, so that check proves the entry set
        // FixedSeconds.
        GameDataManager.getInstance().FixedSeconds = int.MinValue;
        NetworkPlayer rider = Enter(stage);
        stage.Until(() => Count(stage, 1000) == 1);
        Stopwatch alive = Stopwatch.StartNew();
        List<int> kinds = stage.Server.Received.Select(m => m.type).ToList();
        Assert.Equal(new[] { 620, 620, 620, 605 }, kinds.Take(4));
        Assert.InRange(GameDataManager.getInstance().FixedSeconds, -60000, 60000);
        // Entry carries just the local player, with the devices from "11,31".
        RankUser me = Data<List<RankUser>>(NetworkAgentAction.Entry).Single();
        Assert.Equal(new[] { 11, 31 }, me.devices);

        Engine.Run(() => false, 1.2);
        // No 603 goes out in the 1.2 s before the start.
        Assert.Equal(0, Count(stage, 603));
        Start(stage, rider);
        Stopwatch started = Stopwatch.StartNew();
        stage.Until(() => Count(stage, 603) == 3);
        // Worked: three sends a second apart span about two seconds, hence at least 1.8 s after
        // the start.
        Assert.InRange(started.Elapsed.TotalSeconds, 1.8, 5);
        stage.Until(() => Count(stage, 1000) == 2);
        Assert.InRange(alive.Elapsed.TotalSeconds, 4.5, 8);
        // There are still exactly three 620s after several seconds, so none are sent again.
        Assert.Equal(3, Count(stage, 620));
    }

    [Fact]
    public void ServerPushesBecomeEventsAndTheHostsDriveMatchJudge()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1002, MatchType = 2, Distance = 3 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        using Rival early = new Rival(1002);
        stage.Until(() => Got(NetworkAgentAction.GMEntry));
        // RaceTime stays zero until the creator's 601 arrives.
        Assert.Equal(0, MatchJudge.getInstance().RaceTime);
        early.Send(601, new byte[4]);
        stage.Until(() => Got(NetworkAgentAction.Start) && MatchJudge.getInstance().RaceTime > 0.2f);
        Assert.Equal(EMatchState.Started, rider.Player.MatchState);

        // A rider entering after the start raises Spawn. It is not in a using block because its
        // Dispose is what raises Offline.
        Rival late = new Rival(1003);
        stage.Until(() => Got(NetworkAgentAction.Spawn));
        // An 8-byte 610 raises LoopRank.
        early.Send(610, new byte[8]);
        stage.Until(() => Got(NetworkAgentAction.LoopRank));
        late.Dispose();
        stage.Until(() => Got(NetworkAgentAction.Offline));
        // The creator's 607 raises GMExit, with that user as the payload.
        early.Send(607, null);
        stage.Until(() => Got(NetworkAgentAction.GMExit));
        Assert.Equal(1002, Data<RankUser>(NetworkAgentAction.GMEntry).userId);
        Assert.Equal(1003, Data<RankUser>(NetworkAgentAction.Spawn).userId);
        Assert.Equal(1003, Data<Game3DData>(NetworkAgentAction.Offline).userId);
        Assert.Equal(1002, Data<RankUser>(NetworkAgentAction.GMExit).userId);

        // Readings carry the player over the race's Distance of 3. This raises Finished and Stop
        // and leaves only 1001 in the rank list.
        stage.Link.SetReadings(1001, 30, 80, 120, 150);
        stage.Until(() => Got(NetworkAgentAction.Finished));
        Assert.True(Got(NetworkAgentAction.Stop));
        Assert.Equal(EMatchState.Finished, rider.Player.MatchState);
        Assert.Equal(1001, rider.Player.RankList.Single().userId);
        // RaceTime is captured at the finish and must not change afterwards.
        float stopped = MatchJudge.getInstance().RaceTime;
        NetPackage exit = new NetPackage { MessageType = 607, UserId = 1001 };
        exit.populateNetPackage();
        // This player's own 607 raises Exit, and a stopped server then raises NetworkState with 4.
        NetworkManager.getInstance().SendServerMessage(exit.netPackageBytes());
        stage.Until(() => Got(NetworkAgentAction.Exit));
        stage.Server.Stop();
        stage.Until(() => Got(NetworkAgentAction.NetworkState, 4));
        Assert.Equal(stopped, MatchJudge.getInstance().RaceTime);
    }

    [Fact]
    public void RefusedEntryClosesTheLink()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, EntryStatus = -1 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage, wait: false);
        // A refusal raises NetworkState with null data and no Entry.
        stage.Until(() => events.Any(e => e.Action == NetworkAgentAction.NetworkState && e.Data == null));
        Assert.False(Got(NetworkAgentAction.Entry));
        rider.StartMatch();
        Engine.Run(() => false, 0.5);
        // StartMatch after a refusal sends no 601.
        Assert.Equal(0, Count(stage, 601));
    }

    [Fact]
    public void OnlyTheHostFeedsMatchJudge()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1002 }, "1001:Alice:0:31");
        GameDataManager.getInstance().FixedSeconds = int.MinValue;
        NetworkPlayer other = Enter(stage, ERoleType.OtherPlayer);
        // A non-host's event has no MatchJudge handler.
        Assert.Null(Field<System.EventHandler<NetworkPlayerEventArgs>>(other, "NetworkPlayerEvent").GetInvocationList().FirstOrDefault(d => d.Target is MatchJudge));
        using Rival creator = new Rival(1002);
        creator.Send(601, new byte[4]);
        stage.Until(() => Got(NetworkAgentAction.Start));
        Engine.Run(() => false, 0.3);
        // The Start event still arrives, but the state stays Waiting, RaceTime stays 0 and
        // FixedSeconds is untouched.
        Assert.Equal(EMatchState.Waiting, other.Player.MatchState);
        Assert.Equal(0, MatchJudge.getInstance().RaceTime);
        Assert.Equal(int.MinValue, GameDataManager.getInstance().FixedSeconds);
    }

    [Fact]
    public void OwnEchoSetsStatsAndRecordsOtherRidersRaiseData()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:11,31");
        NetworkPlayer rider = Enter(stage);
        GamePlayer me = rider.Player;
        stage.Link.SetReadings(1001, 25, 80, 120, 150);
        Start(stage, rider);
        // Waits for the echo: distance above zero and power 150.
        stage.Until(() => me.distance > 0 && me.user.power == 150);
        Assert.Equal((25f, 80f, 120, 150), (me.speed, me.cadence, me.user.heart, me.user.power));
        Assert.True(me.raceTime > 0);
        Assert.Contains(25f, me.speedRecords.Cast<float>());
        Assert.Contains(120, me.heartRatingRecords.Cast<int>());
        // The maxima equal the single readings.
        Assert.Equal((25f, 80, 150, 120), (me.maxSpeed, me.maxCad, me.maxPower, me.maxHeart));

        using Rival bob = new Rival(1002);
        bob.Ride(12, new Vector3(5, 0, 0));
        stage.Until(() => Got(NetworkAgentAction.Data));
        // Only Bob's data raises Data events, never the local player's own echo.
        Assert.All(events.Where(e => e.Action == NetworkAgentAction.Data), e => Assert.Equal(1002, ((Game3DData)e.Data).userId));
        // Bob's Ride distance of 12 arrives as the payload's distance.
        Assert.Equal(12, Data<Game3DData>(NetworkAgentAction.Data).distance);
    }

    [Fact]
    public void RidingRulesHoldStillEstimateCadenceClampAndIdleReset()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        GamePlayer me = rider.Player;
        BikeControl bike = rider.GetComponent<BikeControl>();
        me.speed = 30;
        Engine.Frame();
        // Before the start, a speed set by hand is cleared within one frame, on both the player
        // and the bike.
        Assert.Equal((0f, 0f), (me.speed, bike.deviceSpeed));

        stage.Link.SetReadings(1001, 20, 90, 120, 150);
        Start(stage, rider);
        stage.Until(() => me.speed == 20);
        // A cadence reading of 90 is replaced by 50 on both the player and the bike.
        Assert.Equal((50f, 50f), (me.cadence, bike.cad));
        // Worked: throttle is 0.00144 per unit of speed, so 0.00144 × 20 = 0.0288.
        Assert.Equal(0.00144f * 20, bike.throttle, 5);
        stage.Link.SetReadings(1001, 75, 0, 120, 150);
        // A speed reading of 75 comes out as 69 on both the bike and the player.
        stage.Until(() => bike.deviceSpeed == 69);
        Assert.Equal(69, me.speed);

        int echoes = me.speedRecords.Count;
        // Waits for one more echo first, so the records are current before the link goes.
        stage.Until(() => me.speedRecords.Count > echoes);
        stage.Server.Stop();
        Stopwatch idle = Stopwatch.StartNew();
        stage.Until(() => me.user.power == 0);
        // Within 1.5 to 4 s of losing the link, all readings fall to zero.
        Assert.InRange(idle.Elapsed.TotalSeconds, 1.5, 4);
        Assert.Equal((0f, 0f, 0, 0f), (me.speed, me.cadence, me.user.heart, bike.deviceSpeed));
    }

    [Fact]
    public void LapsCountOnlyWhileStartedReportOver120sFinishAndSlopeShows()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, MatchLoop = 2 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        GamePlayer me = rider.Player;
        Cross(rider);
        // A crossing before the start adds no lap.
        Assert.Equal(0, me.CurrentLoop);
        Start(stage, rider);
        Cross(rider);
        Assert.Equal(1, me.CurrentLoop);
        // A loopTime above 120 makes the next crossing's lap a reported one. That gives one 610,
        // one finish at matchLoop 2, and a LoopTime over 120.
        typeof(NetworkPlayer).GetField("loopTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rider, 121f);
        Cross(rider);
        Assert.Equal(2, me.CurrentLoop);
        stage.Until(() => stage.Server.Finishes.Count == 1);
        Assert.Equal(1, Count(stage, 610));
        Assert.True(me.LoopTime > 120);

        // The four altitude points of a lap, then the first again on the next lap.
        foreach (Vector3 mark in new[] { new Vector3(3, 0.15f, 0), new Vector3(120, 6, 0), new Vector3(120, 6, 80), new Vector3(0, 0, 80), new Vector3(3, 0.15f, 0) })
        {
            rider.transform.position = mark;
            Engine.Frame();
        }
        // Worked: from (3, 0.15, 0) to (120, 6, 0) the rise is 5.85 over 117 m, and 5.85 / 117 =
        // 0.05.
        Assert.Equal(0.05f, me.Slope, 3);
        // Splitting on the text counts its occurrences: two more parts than one means it was shown
        // twice.
        Assert.Equal(2, stage.Screen.Split("SlopeText: 5%").Length - 1);
    }

    [Fact]
    public void RequestsReachTheServerAndTheirAnswersComeBackAsEvents()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        Start(stage, rider);
        rider.Player.LoopTime = 130;
        // The race time is captured before the requests because the finish must report this value.
        float raceTime = rider.Player.raceTime;
        rider.ParkWeekRank();
        rider.MatchRealtimeRank();
        rider.PlayerMatchFinalRank();
        rider.PlayerParkRecords();
        rider.PlayerLoopFinished();
        rider.PlayerMatchFinished();
        stage.Until(() => Got(NetworkAgentAction.LoopFinished) && stage.Server.Finishes.Count == 1);
        Assert.Equal(1001, rider.Player.RankList.Single().userId);
        // The six calls must give two RealtimeRank events.
        Assert.Equal(2, events.Count(e => e.Action == NetworkAgentAction.RealtimeRank));
        Assert.True(Got(NetworkAgentAction.Records));
        // The LoopFinished payload carries the 130 set on LoopTime.
        Assert.Equal(130, Data<List<FinalRankUser>>(NetworkAgentAction.LoopFinished).Single().loopTime);
        Assert.Equal((1001, raceTime), stage.Server.Finishes.Single());

        rider.RestartGame();
        stage.Until(() => Got(NetworkAgentAction.Restart));
        // Restart returns the state to Waiting and zeroes RaceTime.
        Assert.Equal((EMatchState.Waiting, 0f), (rider.Player.MatchState, MatchJudge.getInstance().RaceTime));
    }

    [Fact]
    public void EachWaypointChangeMovesTheBeacon()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        Transform beacon = rider.Player.beacon;
        List<Vector2> points = MatchJudge.getInstance().ProgressPoints;
        rider.transform.position = new Vector3(60, 3, 0);
        // Worked: the beacon stands at progress point 1 raised 5 on y. Once IsTop is set, it
        // stands at point 2 raised 15.
        stage.Until(() => beacon.position == new Vector3(points[1].x, points[1].y + 5, 0));
        rider.Player.IsTop = true;
        rider.transform.position = new Vector3(100, 5, 0);
        stage.Until(() => beacon.position == new Vector3(points[2].x, points[2].y + 15, 0));
    }

    [Fact]
    public void LeavingUnhooksStopsSendsAndClosesTheLink()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        NetworkPlayer rider = Enter(stage);
        // A host's event includes a MatchJudge handler.
        Assert.Contains(Field<System.EventHandler<NetworkPlayerEventArgs>>(rider, "NetworkPlayerEvent").GetInvocationList(), d => d.Target is MatchJudge);
        using Rival bob = new Rival(1002);
        Start(stage, rider);
        UnityEngine.Object.Destroy(rider.gameObject);
        // Destroying the rider makes the server push 705 to Bob.
        stage.Until(() => stage.Server.Sent.Contains((1002, 705)));
        // The handler and the agent are both cleared.
        Assert.Null(Field<System.EventHandler<NetworkPlayerEventArgs>>(rider, "NetworkPlayerEvent"));
        Assert.Null(Field<NetworkAgent>(rider, "agent"));
        int sent = stage.Server.Received.Count;
        Engine.Run(() => false, 1.2);
        // No further message reaches the server in the 1.2 s after leaving.
        Assert.Equal(sent, stage.Server.Received.Count);
        Assert.Contains("NetworkPlayer onDestroy", stage.Screen);
        Assert.DoesNotContain("[error]", stage.Screen);
    }
}
