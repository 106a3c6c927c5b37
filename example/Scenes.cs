// The host's scenes: the race scene and the rider scene, built as their scene and prefab files would hold them.
using System;
using System.Collections.Generic;
using System.Reflection;
using DorvoMex.Display;
using DorvoMex.Player;
using DorvoMex.Race;
using ProgressBar;
using RacingGameKit;
using RacingGameKit.Helpers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VRStandardAssets.Utils;

public static class Scenes
{
    // A closed 120 x 80 m loop, a waypoint every 40 m, climbing 6 m along the far side.
    private static readonly Vector3[] Track =
    {
        new Vector3(0, 0, 0), new Vector3(40, 2, 0), new Vector3(80, 4, 0), new Vector3(120, 6, 0),
        new Vector3(120, 6, 40), new Vector3(120, 6, 80), new Vector3(80, 4, 80), new Vector3(40, 2, 80),
        new Vector3(0, 0, 80), new Vector3(0, 0, 40)
    };

    /// <summary>
    /// Every root object of the scene being built: reset by each Build call, searched by
    /// GameObjectNamed and switched on together by Activate.
    /// </summary>
    private static List<GameObject> roots;

    /// <summary>
    /// Builds everything under inactive roots, fills MatchScene's public fields directly and its
    /// other fields by name through Set, and activates all roots only at the end.
    /// </summary>
    public static MatchScene BuildRace(string host = "127.0.0.1", string webURL = "http://127.0.0.1:8090/bikegame/index.php")
    {
        roots = new List<GameObject>();
        BuildTrack();
        Transform spawns = Root("SpawnPoints").transform;
        spawns.gameObject.AddComponent<SpawnPointManager>();
        for (int i = 0; i < 6; i++)
        {
            // Six points in rows of two: i / 2 is the row, 3 m further along x and 0.15 m higher
            // per row, and i % 2 picks the side, z = -1.5 or 1.5; i = 3 lands at (6, 0.3, 1.5).
            Transform point = Go("SpawnPoint" + i, spawns, new Vector3(3 + 3 * (i / 2), 0.15f * (i / 2 + 1), i % 2 == 0 ? -1.5f : 1.5f));
            // Every spawn point faces +x, along the first section from waypoint 0 towards waypoint
            // 1.
            point.LookAt(point.position + new Vector3(1, 0, 0));
            point.gameObject.AddComponent<SpawnPointItem>();
        }
        GameObject camera = Root("Main Camera");
        camera.AddComponent<BikeCamera>();
        VRInput vrInput = camera.AddComponent<VRInput>();

        GameObject prefab1 = RacePrefab("Biker1"), prefab2 = RacePrefab("Biker2"), prefab3 = RacePrefab("Biker3");
        GameObject row = Engine.MakePrefab(new GameObject("RankUserItem", typeof(RectTransform)));
        RankUserItem item = row.AddComponent<RankUserItem>();
        row.AddComponent<Button>();
        // backgroundImage is set by hand because Wire fills only Text and Button fields.
        item.backgroundImage = row.AddComponent<Image>();
        Wire(item, "Row");
        RectTransform beaconPrefab = (RectTransform)Engine.MakePrefab(new GameObject("PlayerBeacon", typeof(RectTransform))).transform;
        beaconPrefab.gameObject.AddComponent<Image>();

        // Canvas gets a RectTransform so that Go gives each of its descendants one too, which the
        // RectTransform casts below depend on.
        Transform canvas = Root("Canvas", true).transform;
        GameObject scene = Root("MatchScene");
        MatchScene ms = scene.AddComponent<MatchScene>();
        scene.AddComponent<SplineInterpolator>();

        Transform loading = Go("LoadingPane", canvas);
        loading.gameObject.AddComponent<Animator>();
        Set(ms, "LoadingPane", loading);
        Set(ms, "radiaBehaviour", Add<ProgressRadialBehaviour>("LoadingProgress", loading));

        ms.gameInfoPanel = (RectTransform)Go("GameInfoPanel", canvas);
        Set(ms, "MatchTimeRemind", Add<Text>("MatchTimeRemind", ms.gameInfoPanel).transform);
        ms.startTimer = (RectTransform)Add<Text>("StartTimer", ms.gameInfoPanel).transform;
        Set(ms, "StartTimer", ms.startTimer);
        // Start and restart buttons begin hidden, while the role button is shown from the start.
        Set(ms, "startGameBtn", Btn("StartGameBtn", ms.gameInfoPanel, ms.StartGameAction, false));
        Set(ms, "reStartGameBtn", Btn("RestartGameBtn", ms.gameInfoPanel, ms.RestartGame, false));
        Btn("RoleBtn", ms.gameInfoPanel, ms.ShowRoleSelector);

        HeadDashboard dashboard = Add<HeadDashboard>("Dashboard", canvas);
        // With an empty prefix the dashboard's children are named after their fields alone, first
        // letter raised.
        Wire(dashboard, "");
        Set(ms, "dashboardTransform", dashboard.transform);

        ms.rankUserListPanel = Go("RankUserListPanel", canvas);
        RankUserControl rankList = Add<RankUserControl>("RankUserList", ms.rankUserListPanel);
        // One row prefab serves both the rank list control and MatchScene.
        rankList.itemPrefab = row.transform;
        ms.rankUserItemPrefab = row.transform;
        ms.scrollableContent = (RectTransform)rankList.transform;

        Transform topRankPanel = Go("TopRankPanel", canvas);
        Add<Text>("RankTitleText", topRankPanel);
        ms.topRankContent = (RectTransform)Add<TopRankControl2>("TopRank", topRankPanel).transform;

        Transform graph = Add<WMG_Axis_Graph>("MilesGraph", canvas).transform;
        Go("CurrentPlayerBeacon", graph);
        Go("Background", graph);
        ms.playerBeaconPrefab = beaconPrefab;

        ms.noticePanel = Go("NoticePanel", canvas);
        ms.notice = Add<Text>("Notice", ms.noticePanel).transform;

        // Game over, role selector, both dialogs and the info dialog are built hidden, and their
        // buttons call MatchScene's handlers directly.
        ms.gameOver = Go("GameOver", canvas, Vector3.zero, false);
        ms.finishedRankGrid = (RectTransform)Add<TopRankControl>("FinishedRank", ms.gameOver).transform;
        Set(ms, "gameOverPrefab", ResultPrefab());

        Transform selector = Go("RoleSelector", canvas, Vector3.zero, false);
        Add<Text>("RoleSelectorText", selector).text = "选择角色: 骑手 / 观众";
        Btn("RacerBtn", selector, ms.EntryWithRacer);
        Btn("ObserverBtn", selector, ms.EntryWithOb);
        Set(ms, "roleSelector", selector);

        ms.closeDialog = Go("CloseDialog", canvas, Vector3.zero, false).gameObject;
        Add<Text>("CloseDialogText", ms.closeDialog.transform).text = "确定退出比赛?";
        Btn("CloseConfirmBtn", ms.closeDialog.transform, ms.CloseAppAction);
        Btn("CloseCancelBtn", ms.closeDialog.transform, ms.cancleCloseApp);

        ms.networkDialog = Go("NetworkDialog", canvas, Vector3.zero, false).gameObject;
        Add<Text>("NetworkDialogText", ms.networkDialog.transform).text = "网络连接已断开";
        Btn("ReconnectBtn", ms.networkDialog.transform, ms.reconnect);
        Btn("NetworkExitBtn", ms.networkDialog.transform, ms.closeAppWithoutNetwork);

        InfoDialog info = Add<InfoDialog>("InfoDialog", canvas);
        info.gameObject.SetActive(false);
        Wire(info, "Info");
        Set(ms, "infoDialog", info.transform);

        ms.mainCamera = camera.transform;
        Set(ms, "vrInput", vrInput);
        ms.biker1Prefab = prefab1;
        ms.biker2Prefab = prefab2;
        ms.biker3Prefab = prefab3.transform;
        ms.BikerPrefabs = new List<GameObject> { prefab1, prefab2, prefab3 };
        // Both come from the roots BuildTrack made; GameObjectNamed yields null if a name is
        // missing.
        ms._wayPointManager = GameObjectNamed("_WayPointManager").transform;
        ms.FinishPoint = GameObjectNamed("FinishPoint");
        ms.IsCircular = true;
        // The single-player start is spawn point 0, at (3, 0.15, -1.5) facing +x.
        ms.singlePlayerPosition = spawns.GetChild(0).position;
        ms.singlePlayerRotation = spawns.GetChild(0).rotation;
        Set(ms, "serverIP", host);
        Set(ms, "webURL", webURL);
        // Activation comes last so that every Awake runs with all fields already set.
        Activate();
        return ms;
    }

    /// <summary>
    /// Builds the track, the altitude points, a Rider prefab that also carries NetworkPlayer, the
    /// device panel and a progress graph, then the RiderScene that spawns the rider when the device
    /// link's hello arrives.
    /// </summary>
    public static GameObject BuildRider(string serverIP = "127.0.0.1", int serverPort = 8084)
    {
        roots = new List<GameObject>();
        BuildTrack();
        // Altitude points where the slope changes (just past the start, then waypoints 3, 5 and 8), each a trigger.
        Transform altitude = Root("_AltitudePointManager").transform;
        altitude.gameObject.AddComponent<AltitudePointManager>();
        Vector3[] marks = { new Vector3(3, 0.15f, 0), Track[3], Track[5], Track[8] };
        // AltitudePointManager reads these points as children by index, so the order in which they
        // are made here is the order of its sections.
        for (int i = 0; i < marks.Length; i++)
        {
            Trigger(Go("AltitudePoint" + i, altitude, marks[i]).gameObject, "AltitudePoint");
        }

        GameObject rider = Engine.MakePrefab(new GameObject("Rider"));
        Go("PlayerName", rider.transform, new Vector3(0, 2, 0)).gameObject.AddComponent<TextMesh>();
        rider.AddComponent<BikeControl>();
        rider.AddComponent<RouteManager>();
        rider.AddComponent<NetworkPlayer>();

        Transform canvas = Root("Canvas", true).transform;
        DeviceView view = Add<DeviceView>("DeviceView", canvas);
        Wire(view, "");
        // The graph sits 100 units below the canvas origin; RiderScene lays route points out
        // relative to it as the beacon's parent.
        Transform graph = Go("ProgressGraph", canvas, new Vector3(0, -100, 0));

        RiderScene start = Root("RiderScene").AddComponent<RiderScene>();
        start.ServerIP = serverIP;
        start.ServerPort = serverPort;
        start.riderPrefab = rider;
        start.deviceView = view.gameObject;
        start.beacon = (RectTransform)Go("PlayerBeacon", graph);
        Activate();
        return start.gameObject;
    }

    // _WayPointManager with its numbered waypoints, and the FinishPoint trigger at waypoint 0.
    private static void BuildTrack()
    {
        Transform waypoints = Root("_WayPointManager").transform;
        waypoints.gameObject.AddComponent<WayPointManager>();
        for (int i = 0; i < Track.Length; i++)
        {
            // Each waypoint is named by its index as a string.
            Transform wp = Go(i + "", waypoints, Track[i]);
            // Every waypoint faces the next one; the modulo makes the last waypoint face waypoint
            // 0, closing the loop.
            wp.LookAt(Track[(i + 1) % Track.Length]);
        }
        // FinishPoint is made as its own root so GameObjectNamed can find it, and it is placed on
        // waypoint 0.
        Trigger(Root("FinishPoint"), "FinishPoint").transform.position = Track[0];
    }

    // A trigger 3 m across around its object (riders ride on the line through the waypoints).
    private static GameObject Trigger(GameObject go, string tag)
    {
        go.tag = tag;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        // The box is centred on the object, so it reaches 5 m above and 5 m below it.
        box.size = new Vector3(3, 10, 3);
        return go;
    }

    // A rider prefab as MatchScene's addPlayer uses it: BikeControl, RouteManager and a PlayerName TextMesh.
    private static GameObject RacePrefab(string name)
    {
        GameObject root = Engine.MakePrefab(new GameObject(name));
        // PlayerName floats 2 m above the rider.
        Go("PlayerName", root.transform, new Vector3(0, 2, 0)).gameObject.AddComponent<TextMesh>();
        root.AddComponent<BikeControl>();
        root.AddComponent<RouteManager>();
        return root;
    }

    // The result dialog prefab: its buttons are ResultExitBtn, ResultRestartBtn and ResultCancelBtn.
    private static GameObject ResultPrefab()
    {
        GameObject root = Engine.MakePrefab(new GameObject("GameResultDialog", typeof(RectTransform)));
        GameResultDialog dialog = root.AddComponent<GameResultDialog>();
        Wire(dialog, "Result");
        dialog.rankList = Add<TopRankControl>("ResultRank", root.transform);
        return root;
    }

    // Gives each unset public Text and Button field of a panel its own child object, named prefix + field name.
    private static void Wire(Component panel, string prefix)
    {
        // GetFields without flags lists only public fields.
        foreach (FieldInfo f in panel.GetType().GetFields())
        {
            // The field name with its first letter raised follows the prefix: a field exitBtn
            // under prefix "Result" gives ResultExitBtn.
            string name = prefix + char.ToUpper(f.Name[0]) + f.Name.Substring(1);
            // Only fields whose type is exactly Text or Button and that are still null get a
            // child; fields of other types, or already set, are left as they are.
            if (f.FieldType == typeof(Text) && f.GetValue(panel) == null) f.SetValue(panel, Add<Text>(name, panel.transform));
            if (f.FieldType == typeof(Button) && f.GetValue(panel) == null) f.SetValue(panel, Add<Button>(name, panel.transform));
        }
    }

    private static Transform Btn(string name, Transform parent, UnityAction onClick, bool active = true)
    {
        Button button = Add<Button>(name, parent);
        // The listener is attached even to hidden buttons, so it is in place when their panel is
        // shown.
        button.onClick.AddListener(onClick);
        button.gameObject.SetActive(active);
        // The Transform is returned so that callers can store it through Set.
        return button.transform;
    }

    private static GameObject Root(string name, bool rect = false)
    {
        // UI roots get a RectTransform; every root starts inactive so that none of its components
        // wakes before Activate.
        GameObject go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        go.SetActive(false);
        roots.Add(go);
        return go;
    }

    private static Transform Go(string name, Transform parent, Vector3 position = default, bool active = true)
    {
        // Children of a RectTransform get one of their own, so UI children can be cast; other
        // children get a plain Transform.
        GameObject go = parent is RectTransform ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        // With worldPositionStays false, the local position set next is measured from the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        // Even an active child stays dormant until its root is activated, since activity is
        // inherited.
        go.SetActive(active);
        return go.transform;
    }

    private static T Add<T>(string name, Transform parent) where T : Component
    {
        return Go(name, parent).gameObject.AddComponent<T>();
    }

    private static GameObject GameObjectNamed(string name)
    {
        // Only roots are searched, by exact name; the first match wins, and null comes back when
        // none matches.
        return roots.Find(r => r.name == name);
    }

    private static void Set(object target, string field, object value)
    {
        // Covers public and non-public instance fields of the target's own type; an unknown name
        // makes GetField return null and the SetValue call throw.
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    // Like Unity loading a scene: every Awake runs once the whole scene is there, Start at the next frame.
    private static void Activate()
    {
        // Roots are activated in the order they were created.
        foreach (GameObject root in roots) root.SetActive(true);
    }
}
