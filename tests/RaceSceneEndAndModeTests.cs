// Race scene jobs, the race's end and the other ways to take part: result, restart, observer, park, network trouble,
// exit, ride alone; and the notice, the track measure and VR. Through MatchScene as the example's scene joins it, on the stand-ins.
using System.Linq;
using System.Reflection;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.VR;
using VRStandardAssets.Utils;
using Xunit;

public partial class RaceSceneTests
{
    // A one-step countdown: these jobs need a race, not the count.
    private static MatchScene Quick(MatchScene scene)
    {
        // GetField finds the private field by its name as a string. Renaming waitingCounter makes
        // GetField return null and SetValue throw at run time.
        typeof(MatchScene).GetField("waitingCounter", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scene, 1);
        return scene;
    }

    // The creator's start, the countdown, then pedalling from "开始" on (not before: that is a false start).
    private static void StartAndRide(Stage stage)
    {
        // This finds the scene that Scenes.BuildRace made, so StartAndRide must come after
        // BuildRace.
        Quick(Object.FindObjectOfType<MatchScene>());
        stage.Until(() => GameObject.Find("StartGameBtn") != null);
        Engine.Click("StartGameBtn");
        stage.Shows("StartTimer: 开始");
        // The reading arguments are the user id, then speed, cadence, heart and power, in the
        // order the rider scene's echo test checks them.
        stage.Link.SetReadings(1001, 30, 80, 120, 150);
    }

    private static void Entered(Stage stage)
    {
        // Entry counts as done once the server has a 605 from user 1001.
        stage.Until(() => stage.Server.Received.Contains((1001, 605)));
    }

    [Fact]
    public void RaceEndShowsTheResultWithTheFinalRankingSends602PostsTheRecordAndItsExitQuits()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 5 }, "1001:Alice:0:31");
        // Each Stage user string starts with the id and nickname. The start-up test shows its
        // fourth field listing the devices, 11 and 31 for "11,31".
        Scenes.BuildRace();
        StartAndRide(stage);
        // The longer limit of 15 gives the rider time to cover the race's Distance of 5 at a speed
        // reading of 30.
        stage.Shows("ResultTitleText: 比赛结束", 15);
        // The search starts at the result title, so only a rank row printed after the race ended
        // satisfies it.
        stage.Until(() => stage.Screen.IndexOf("ResultRankRow1: 1 Alice", stage.Screen.IndexOf("比赛结束")) > 0);
        stage.Until(() => stage.Web.Records.Count == 1);
        Assert.Contains("ResultMaxSpeedText: 30.0km/h", stage.Screen);
        Assert.Contains((1001, 602), stage.Server.Received);
        // The posted record carries type "5" and target_id "1".
        Assert.Equal(("5", "1"), (stage.Web.Records[0]["type"], stage.Web.Records[0]["target_id"]));

        Engine.Click("ResultExitBtn");
        stage.Until(() => Engine.QuitRequested);
        Assert.Contains((1001, 607), stage.Server.Received);
    }

    [Fact]
    public void CreatorsRestartClearsTheSceneAndEntersAgainFromZero()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 5 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        StartAndRide(stage);
        stage.Shows("ResultTitleText: 比赛结束", 15);
        // Screen only grows, so text found at or after this mark was printed after the restart
        // click.
        int mark = stage.Screen.Length;
        Engine.Click("ResultRestartBtn");
        // A second 605 from user 1001 is the new entry after the restart.
        stage.Until(() => stage.Server.Received.Count(m => m == (1001, 605)) == 2);
        // The server ranks the new entry at the distance the game reports for it: none yet.
        stage.Until(() => stage.Screen.IndexOf("TopRankRow1: 1 Alice 0.00km 0%", mark) > 0);
        Assert.Contains((1001, 621), stage.Server.Received);
        // Sent holds what the server pushed to each user, and Received holds what it got from
        // them.
        Assert.Contains((1001, (int)MessageType.CMD_GM_GAME_RESTART), stage.Server.Sent);
        Assert.Null(GameObject.Find("GameResultDialog(Clone)"));
        Assert.NotNull(GameObject.Find("RankUserItem_1001"));
        Assert.NotNull(GameObject.Find("StartGameBtn"));
    }

    [Fact]
    public void ObserverEntryFromTheRoleSelectorThenATapOnARankRowFollowsThatRider()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001, Distance = 5 }, "1002:Bob:1:31", "1001:Alice:0:31");
        using Rival alice = new Rival(1001);
        // Bob, user 1002, is the local player here. Alice, the creator, connects as a Rival.
        MatchScene ms = Scenes.BuildRace();
        stage.Until(() => GameObject.Find("RankUserItem_1001") != null);
        Engine.Click("RoleBtn");
        Engine.Click("ObserverBtn");
        // The two 605s from Bob are his first entry as a rider and his entry again as an observer.
        stage.Until(() => stage.Server.Received.Count(m => m == (1002, 605)) == 2);
        // Bob's rider left Alice's race; he came back as an observer (no entry pushed to her).
        stage.Until(() => stage.Server.Sent.Contains((1001, (int)MessageType.CMD_GM_GAME_OFFLINE)));
        // Only one ready push reaches Alice, from Bob's first entry.
        Assert.Single(stage.Server.Sent, m => m == (1001, (int)MessageType.CMD_GM_GAME_READY));

        Engine.Click("RankUserItem_1001");
        // Tapping Alice's row sets the camera target to her bike, whose PlayerName text begins
        // with her nickname.
        Assert.StartsWith("Alice", ms.mainCameraScript.target.Find("PlayerName").GetComponent<TextMesh>().text);
        alice.Ride(40, new Vector3(40, 2, 0));
        // The camera must come within 8 units of the position Alice reports.
        stage.Until(() => Vector3.Distance(ms.mainCamera.position, new Vector3(40, 2, 0)) < 8);

        // Alice's restart: Bob enters again as an observer, with no bike of his own, and follows her race to its end.
        alice.Send(621, new byte[4]);
        // Alice's 621 and new entry must bring Bob's third 605 and her row back before the
        // countdown is shortened again.
        alice.Enter();
        stage.Until(() => stage.Server.Received.Count(m => m == (1002, 605)) == 3 && GameObject.Find("RankUserItem_1001") != null);
        Quick(ms);
        Engine.Click("RankUserItem_1001");
        // 601 is the same type the start button sends in the start test, here coming from the
        // creator.
        alice.Send(601, new byte[4]);
        stage.Shows("RaceTimeText: 00:00:01");
        alice.Ride(40, new Vector3(40, 2, 0));
        stage.Shows("ResultTitleText: 比赛结束");
    }

    // A race-scene rider's data with only its lap timer (offset 76) set.
    private static void LapTimer(Rival rival, float seconds)
    {
        // 88 bytes is the body length the 603 frame carries in the SendUserData test. Every field
        // but the timer is zero.
        byte[] d = new byte[88];
        NetPackage.writeFloat(seconds, d, 76);
        rival.Send(603, d);
    }

    [Fact]
    public void ParkShowsTheWeekLapRankAndTheResultDialogsLapRecordsAndWeekRank()
    {
        // MatchType 2 with GameStatus 1 is a park already running, with no Distance to finish.
        RaceServer park = new RaceServer { MatchId = 7, MatchType = 2, GameStatus = 1, Distance = 0 };
        using Stage stage = new Stage(park, "1001:Alice:0:31", "1002:Bob:1:31");
        Quick(Scenes.BuildRace());
        stage.Shows("RankTitleText: 本周单圈排名");
        stage.Shows("TopRankRow1: 1 Alice 00:00:00");
        using Rival bob = new Rival(1002);
        stage.Until(() => GameObject.Find("RankUserItem_1002") != null);
        // The timer going from 130 back to 0 is expected to enter Bob's 130 s lap, shown as
        // 00:02:10 (2 × 60 + 10).
        LapTimer(bob, 130);
        LapTimer(bob, 0);
        stage.Shows("TopRankRow1: 1 Bob 00:02:10");

        // Standing still in the park opens the race data dialog with the lap records.
        stage.Shows("ResultListTitleText: 历史成绩", 20);
        stage.Shows("ResultRankRow1: 1 Bob 00:02:10");
        stage.Shows("ResultWeekRankText: 周排名: 0");
        // The server must have got a 624 from user 1001 by the time the dialog shows.
        Assert.Contains((1001, 624), stage.Server.Received);
    }

    [Fact]
    public void LostLinkShowsTheDisconnectDialogReconnectEntersAgainARefusedLinkShowsTheInfoDialog()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        Entered(stage);
        // Stopping the server drops the link. After Start, the reconnect click must enter again (a
        // second 605) and close the dialog.
        stage.Server.Stop();
        stage.Shows("NetworkDialogText: 网络连接已断开");
        stage.Server.Start();
        Engine.Click("ReconnectBtn");
        stage.Until(() => stage.Server.Received.Count(m => m == (1001, 605)) == 2 && GameObject.Find("NetworkDialog") == null);

        // This time the server stays stopped, so the reconnect cannot connect and the info dialog
        // shows instead.
        stage.Server.Stop();
        stage.Until(() => GameObject.Find("NetworkDialog") != null);
        Engine.Click("ReconnectBtn");
        stage.Shows("InfoMessageText: 网络连接失败");
    }

    [Fact]
    public void DashboardExitAsksThenConfirmSendsTheExitAndQuits()
    {
        using Stage stage = new Stage(new RaceServer { Creator = 1001 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        Entered(stage);
        Engine.Click("ExitBtn");
        stage.Shows("CloseDialogText: 确定退出比赛?");
        // Cancel only closes the dialog. The later confirm quits, sends 607 and gets the 3D exit
        // pushed back.
        Engine.Click("CloseCancelBtn");
        Assert.Null(GameObject.Find("CloseDialog"));
        Engine.Click("ExitBtn");
        Engine.Click("CloseConfirmBtn");
        stage.Until(() => Engine.QuitRequested);
        Assert.Contains((1001, 607), stage.Server.Received);
        Assert.Contains((1001, (int)MessageType.CMD_3D_GAME_EXIT), stage.Server.Sent);
    }

    [Fact]
    public void RideAloneCountsDownRidesOnReadingsAndItsExitPostsTheResultAndQuits()
    {
        using Stage stage = new Stage(new RaceServer(), "1001:Alice:0:31:0");
        MatchScene ms = Quick(Scenes.BuildRace());
        stage.Until(() => ms.currentBiker != null);
        // The rider is placed at singlePlayerPosition, within 0.01.
        Assert.True(Vector3.Distance(ms.singlePlayerPosition, ms.currentBiker.position) < 0.01f);
        stage.Shows("StartTimer: 开始");
        stage.Link.SetReadings(1001, 25, 80, 120, 150);
        // A speed reading of 25 must add up to the 0.01 km shown before the exit.
        stage.Shows("DistanceText: 0.01km");
        Engine.Click("ExitBtn");
        Engine.Click("CloseConfirmBtn");
        stage.Until(() => Engine.QuitRequested);
        var record = stage.Web.Records.Single();
        Assert.Equal("3", record["type"]);
        // The record holds the max speed 25.0 and no NaN, even for so short a ride.
        Assert.Contains("\"max_speed\":25.0", record["record"]);
        Assert.DoesNotContain("NaN", record["record"]);
        Assert.Empty(stage.Server.Received);
    }

    [Fact]
    public void TheMatchsNoticeFromTheWebServerShowsInTheNoticePanel()
    {
        using Stage stage = new Stage(new RaceServer { MatchId = 7 }, "1001:Alice:0:31");
        Scenes.BuildRace();
        // The notice text carries the match id 7.
        stage.Shows("Notice: Notice for match 7: ride fair");
        Assert.NotNull(GameObject.Find("NoticePanel"));
    }

    [Fact]
    public void DistancePointsFollowTheSplineToTheFinishAndTheRaceLengthIsLogged()
    {
        using Stage stage = new Stage(new RaceServer(), "1001:Alice:0:31");
        MatchScene ms = Scenes.BuildRace();
        Engine.Frame();
        Transform container = GameObject.Find("_DistanceContainer").transform;
        // The children are taken in index order, which must give the eleven names "00" to "10".
        Transform[] points = Enumerable.Range(0, container.childCount).Select(container.GetChild).ToArray();
        Assert.Equal(Enumerable.Range(0, 11).Select(i => i.ToString("00")), points.Select(p => p.name));
        var track = GameObject.Find("_WayPointManager").GetComponent<WayPointManager>().GetWaypoints();
        float length = 0;
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector3 way = points[i + 1].position - points[i].position;
            length += way.magnitude;
            // Worked: a dot product above 0.999 keeps each point's forward within about 2.6
            // degrees of the way to the next point.
            Assert.True(Vector3.Dot(points[i].forward, way.normalized) > 0.999f, "point " + i + " faces the next");
            // A point counts as on the track when its SectionDistance to some waypoint section is
            // under 5.
            Assert.True(track.Min(w => WayPointManager.SectionDistance(track, track.IndexOf(w), points[i].position)) < 5, "point " + i + " on the track");
        }
        Assert.Equal(ms.FinishPoint.transform.position, points[10].position);
        // RaceLength must equal the sum of the ten straight steps between points, to 2 decimal
        // places, with point 10 on the FinishPoint.
        Assert.Equal(length, ms.RaceLength, 2);
        Assert.InRange(ms.RaceLength, 360, 401);
        Assert.Contains("Race Length:" + ms.RaceLength, stage.Screen);
    }

    [Fact]
    public void VREnabledLoadsTheDesktopVRDeviceAndAVRClickRecentres()
    {
        using Stage stage = new Stage(new RaceServer(), "1001:Alice:0:31");
        MatchScene ms = Scenes.BuildRace();
        // VREnabled is private, so it is set by reflection after the build. The test then waits
        // for VRSettings to report VR as on.
        typeof(MatchScene).GetField("VREnabled", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ms, true);
        stage.Until(() => VRSettings.enabled);
        Assert.Equal("OpenVR", VRSettings.loadedDeviceName);
        Object.FindObjectOfType<VRInput>().Click();
        // One VRInput click must lead to exactly one recentre.
        Assert.Equal(1, Engine.RecenterCount);
    }
}
