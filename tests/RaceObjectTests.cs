// Race objects: the bike along the route, the track's lengths, the finish rule, GameRacer's two kinds of rider.
using System.Collections.Generic;
using DorvoMex.Race;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in the "engine" collection never run in parallel with each other. This matters because
/// they share Engine and the GameDataManager and MatchJudge singletons.
/// </summary>
[Collection("engine")]
public class RaceObjectTests
{
    // A closed 100 m square: 400 m around, 300 m as an open path.
    private static WayPointManager Square()
    {
        Engine.Reset();
        GameObject track = new GameObject("_WayPointManager");
        // The corners are listed in route order. Each becomes a child named by its index, and the
        // component is added only after all four children are parented.
        Vector3[] corners = { new Vector3(0, 0, 0), new Vector3(100, 0, 0), new Vector3(100, 0, 100), new Vector3(0, 0, 100) };
        for (int i = 0; i < corners.Length; i++)
        {
            GameObject point = new GameObject(i.ToString());
            point.transform.SetParent(track.transform);
            point.transform.position = corners[i];
        }
        return track.AddComponent<WayPointManager>();
    }

    private static GameObject Bike(string name, bool active)
    {
        GameObject bike = new GameObject(name);
        BikeControl control = bike.AddComponent<BikeControl>();
        // activeControl is true for a rider the test drives and false for the other rider in the
        // GameRacer test. Stopped is cleared so the bike moves without any start.
        control.activeControl = active;
        control.Stopped = false;
        bike.AddComponent<RouteManager>();
        return bike;
    }

    [Fact]
    public void BikeRidesItsSpeedAlongTheRouteAndPassesEachWaypoint()
    {
        WayPointManager track = Square();
        // Worked: four 100 m sides give 400 when the last corner joins back to the first, and 300
        // for the open path without that closing side. The third argument is the number of decimal
        // places compared.
        Assert.Equal(400f, track.TotalMiles(), 2);
        Assert.Equal(300f, track.OpenTrackMiles(), 2);

        GameObject bike = Bike("Rider", true);
        RouteManager route = bike.GetComponent<RouteManager>();
        List<int> passed = new List<int>();
        // Each event records the waypoint index current when it fires, so the list shows which
        // corners were passed and in what order.
        route.RouteManagerEvent += (s, e) => passed.Add(route.m_CurrentWaypointIndex);
        // Only the middle argument is non-zero. The run below needs it to carry the bike 150 m
        // within its limit of 10.
        bike.GetComponent<BikeControl>().ChangeBikeData(0, 360, 0);

        Assert.True(Engine.Run(() => route.CurrentMiles >= 150, 10));
        bike.GetComponent<BikeControl>().Stopped = true;
        Engine.Frame();
        Vector3 at = bike.transform.position;
        // Worked: at 150 m the bike has covered the 100 m side to (100, 0, 0) and 50 m of the next
        // side. So x stays 100 while z is about CurrentMiles − 100, here 50.
        Assert.Equal(100f, at.x, 1);
        Assert.InRange(at.z - (route.CurrentMiles - 100), -2f, 2f); // the corner is cut between frames
        // There is exactly one event, at index 1: the bike reached the first corner but not the
        // second at (100, 0, 100).
        Assert.Equal(new List<int> { 1 }, passed);
        Assert.Equal(100f, route.distancesAndAltitudes[1].x, 1);
        // The remaining distance is the 400 m loop minus the distance ridden.
        Assert.Equal(400f - route.calRaceDistance(), route.calRemindDistance(), 1);
    }

    [Fact]
    public void FinishIsLapsInALapRaceAndDistanceInADistanceRace()
    {
        // matchType 1 decides on laps. With matchLoop 2, lap 1 is not a finish even at distance
        // 5000, and lap 2 is.
        GameDataManager.getInstance().MatchInfo = new MatchInfo { matchType = 1, matchLoop = 2 };
        GamePlayer player = new GamePlayer { CurrentLoop = 1, distance = 5000 };
        Assert.False(MatchJudge.getInstance().CheckPlayerFinished(player));
        player.CurrentLoop = 2;
        Assert.True(MatchJudge.getInstance().CheckPlayerFinished(player));

        // matchType 3 decides on distance, inclusive at matchMiles. 499 is not a finish and 500
        // is, although CurrentLoop is still 2 and above matchLoop 1.
        GameDataManager.getInstance().MatchInfo = new MatchInfo { matchType = 3, matchLoop = 1, matchMiles = 500 };
        player.distance = 499;
        Assert.False(MatchJudge.getInstance().CheckPlayerFinished(player));
        player.distance = 500;
        Assert.True(MatchJudge.getInstance().CheckPlayerFinished(player));
    }

    [Fact]
    public void GameRacerRecordsTheCurrentRiderAndMovesAnotherFromHandedOnData()
    {
        Square();
        GameObject sceneObject = new GameObject("Scene");
        // The object is inactive before MatchScene is added, so Unity calls neither the scene's
        // Awake nor its Start. Only its handlePlayerGameData delegate is used.
        sceneObject.SetActive(false);
        MatchScene scene = sceneObject.AddComponent<MatchScene>();
        scene.handlePlayerGameData = data => { };
        GameDataManager session = GameDataManager.getInstance();
        // The session's readings are what the current rider, user 1, records, so the maxima
        // asserted below must equal them.
        session.CurrentPlayer = new RankUser { userId = 1 };
        session.Speed = 30;
        session.Cadence = 80;
        session.Heart = 120;
        session.Power = 200;

        GamePlayer me = Racer(scene, Bike("Me", true), 1);
        GamePlayer other = Racer(scene, Bike("Other", false), 2);
        Assert.True(Engine.Run(() => me.speedRecords.Count >= 2, 5));
        Assert.Equal(30f, me.maxSpeed);
        Assert.Equal(200, me.maxPower);
        Assert.Equal(120, me.maxHeart);
        Assert.Equal(80, me.maxCad);
        // Each heart record adds 120 to heartCount, so heartCount equals the record count times
        // 120.
        Assert.Equal(me.heartRatingRecords.Count * 120, me.heartCount);

        // No racer has userId 3. The test only requires this call to pass without an exception
        // before the data for user 2 arrives.
        scene.handlePlayerGameData(new Game3DData { userId = 3, position = new Vector3(0, 0, 50) });
        scene.handlePlayerGameData(new Game3DData { userId = 2, speed = 25, distance = 60, position = new Vector3(60, 0, 0), forward = new Vector3(1, 0, 0) });
        Assert.True(Engine.Run(() => Vector3.Distance(other.transform.position, new Vector3(60, 0, 0)) < 1, 5));
        Assert.Equal(60f, other.distance);
        Assert.Equal(25f, other.speed);
    }

    private static GamePlayer Racer(MatchScene scene, GameObject bike, int userId)
    {
        // The player's transform is the bike's, and the bike's RouteManager gets the same player,
        // so position and route progress stay on one object.
        GamePlayer player = new GamePlayer { user = new RankUser { userId = userId }, transform = bike.transform };
        GameRacer racer = bike.AddComponent<GameRacer>();
        racer.scene = scene;
        racer.Player = player;
        bike.GetComponent<RouteManager>().gamePlayer = player;
        return player;
    }
}
