/*
 * Runs one cycling race scene by joining a local device link, which supplies the rider profile,
 * the match id and live heart rate, speed, cadence and power, to a match server whose messages
 * become spawned bikers, rank lists and result dialogs. Start wires the agent callbacks and
 * connects to the device link. The link's config message leads to a server connection, three
 * clock-sync round trips, an entry request, player spawning, a countdown, and then position
 * reports every 0.1 s until a stop message makes GameOver send the finish. Network callbacks and
 * scene code share fields such as playerTable, addedPlayerList, removePlayers and spawnList, plus
 * the GameDataManager singleton. handleServer and handleClient defer scene work through
 * handlerQueue, which Update drains every frame. Distance markers on a spline through the
 * waypoints, a distance-altitude graph, and HTTP calls for notices and result reports complete the
 * scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using DorvoMex.Race;
using DG.Tweening;
using ProgressRadialBehaviour = ProgressBar.ProgressRadialBehaviour;
using RacingGameKit;
using RacingGameKit.Helpers;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.VR;
using Random = System.Random;

/// <summary>
/// Spawned GameRacer components and the rank list controller are handed a reference to this
/// instance, so its public members serve as the callbacks they use.
/// </summary>
public class MatchScene : MonoBehaviour
{
    /// <summary>
    /// Bike transform of the local rider. It stays null until addPlayer spawns the user whose id
    /// matches CurrentPlayer, and addPlayer checks it so that rider is never spawned twice.
    /// </summary>
    public Transform currentBiker;

    public GameObject biker1Prefab;
    public GameObject biker2Prefab;
    public Transform biker3Prefab;
    public Transform mainCamera;
    public BikeCamera mainCameraScript;
    public GameObject playersContainer;

    /// <summary>
    /// Indexed by RankUser.cloth in addPlayer, so every cloth value the server sends must be a
    /// valid index into this list, or Instantiate's argument lookup throws.
    /// </summary>
    public List<GameObject> BikerPrefabs;

    public bool newPlayer = false;

    public Texture icon;

    public RectTransform scrollableContent;

    public Transform rankUserItemPrefab;

    public Transform rankUserPositionBar;

    public RectTransform rankUserPositionBarContent;

    public RectTransform topRankContent;

    public Transform notice;

    public Transform gameOver;

    public Transform rankUserListPanel;

    public Transform noticePanel;

    public RectTransform finishedRankGrid;

    private RankUserProgress progress;

    /// <summary>
    /// BikeControl of the local rider. It is null before the local spawn and again after
    /// RestartGameProcess, which is why the per-tick paths test it before use.
    /// </summary>
    private BikeControl bikeScript;

    public Transform userBeacon;

    public Transform _wayPointManager;

    private WayPointManager wayPointManagerScript;

    [HideInInspector] private List<Transform> m_WPItems;

    /// <summary>
    /// Spawn point transforms, filled once by GetSpawnpoints in Start. Entry code reads index 1
    /// directly, loop players use index 0, spawnPlayers cycles through the first six and
    /// appendSpawnPlayer wraps over the whole list.
    /// </summary>
    private List<Transform> m_SPItems;

    public Vector3 ProbableWaypointPosition;
    public Vector3 RelativeWaypointPosition;
    public Vector3 ProbableWaypointPositionNew;
    public Vector3 RelativeWaypointPositionNew;

    public float RGKSteerFirst;

    public bool m_IsSteeringLocked;

    protected float SteerFactor;

    /// <summary>
    /// Assigned by InitMilesGraph from the graph's CurrentPlayerBeacon child and moved by
    /// RefreshCurrentPlayerMiles, so it is only meaningful after the graph has been built.
    /// </summary>
    [HideInInspector] public RectTransform myBeacon;
    public RectTransform myBeacon2;

    public RectTransform gameInfoPanel;

    public RectTransform currentTimeText;

    private Text currentTimeTextCmp;

    public RectTransform currentDistance;
    private Text currentDistanceTextCmp;

    public RectTransform playersBeaconPanel;

    public RectTransform playerCadence;

    private Text playerCadenceTextCmp;

    public RectTransform distancePrecent;

    public RectTransform playerBeaconPrefab;

    public RectTransform startTimer;

    private bool playerInited = false;

    private Text heartText;
    private Text slopeText;
    private Text powerText;

    private bool gameStarted = false;

    [SerializeField] private ProgressRadialBehaviour radiaBehaviour;

    private Text matchTimeText;

    /// <summary>
    /// Stays false until initGameData runs, so updateMatchTime writes nothing before MatchInfo has
    /// been received.
    /// </summary>
    private bool matchDataInited = false;

    private bool doInit = false;

    /// <summary>
    /// Polled by FixedUpdate: the first drives the waiting or time-to-start text, the second the
    /// once-per-second countdown in StartCountDown.
    /// </summary>
    private bool showMatchTime = false;
    private bool showCountDownTime = false;

    public RectTransform powerObj;

    public Vector3 singlePlayerPosition;
    public Quaternion singlePlayerRotation;

    private List<BikeControl> aiPlayers;

    [HideInInspector] public float gameTimer = 0f;

    /// <summary>
    /// Difference t3 - t1 from the latest sync reply, used as milliseconds: updateMatchTime adds it
    /// with AddMilliseconds, and SendUserData and CurrentUnixTimestamp add it to the millisecond
    /// Unix timestamp.
    /// </summary>
    private int fixedSeconds;
    /// <summary>
    /// Counts sync replies. The third reply ends the sync phase and triggers the entry request.
    /// </summary>
    private int syncTimes = 0;

    private int spawnIndex = 0;

    public GameObject closeDialog;

    [SerializeField] private Transform roleSelector;
    [SerializeField] private Transform infoDialog;
    private InfoDialog infoDialogObj;

    [SerializeField] private Transform startGameBtn;
    [SerializeField] private Transform reStartGameBtn;

    [SerializeField] private Transform MatchTimeRemind;

    [SerializeField] private Transform StartTimer;

    [SerializeField] private Transform LoadingPane;

    /// <summary>
    /// GamePlayer entries waiting to be instantiated by AddNewPlayers or AddNewLoopPlayers. Writers
    /// and the draining methods lock it, and a drain clears it after spawning every entry it found.
    /// </summary>
    private ArrayList addedPlayerList = new ArrayList();
    /// <summary>
    /// Spawned players keyed by userId turned into a string, for example 42 becomes "42". addPlayer
    /// refuses a key that is already present, and DeletePlayer and ChangeOb look players up by the
    /// same string form.
    /// </summary>
    private Hashtable playerTable = new Hashtable();
    private ArrayList updatePlayerList = new ArrayList();

    /// <summary>
    /// timer counts down in FixedUpdate and is reset to updateFreq when it expires, so SendUserData
    /// runs at most about ten times per second.
    /// </summary>
    private float updateFreq = 0.1f;
    [HideInInspector] public float timer = 1.0f;

    private RankUserItem lastSelectedObPlayer;

    /// <summary>
    /// userId strings waiting for RemovePlayers, which deletes each one and clears the list while
    /// holding a lock on it.
    /// </summary>
    private ArrayList removePlayers = new ArrayList();

    public float nextWPCoef = 10f;

    private float rankTimer = 1f;

    /// <summary>
    /// topRank holds the final ranking from a finished message, and rankList the rows for the
    /// top-rank panel. Each reply replaces the whole list rather than merging into it.
    /// </summary>
    private List<FinalRankUser> topRank = new List<FinalRankUser>();
    private List<FinalRankUser> rankList = new List<FinalRankUser>();

    [SerializeField] private GameObject gameOverPrefab;

    /// <summary>
    /// Local rider's GamePlayer, set in addPlayer. SendUserData reads its loop time and
    /// ReportGameResult reads its distance, time and sensor records.
    /// </summary>
    private GamePlayer currentGamePlayer;

    private Transform gameResultData;

    /// <summary>
    /// Player followed in observer mode (roleType 2), chosen through ChangeOb. Per-tick UI code
    /// uses it in place of currentBiker when the user is not racing.
    /// </summary>
    private Transform selectedObTransform;

    private GamePlayer selectedObPlayer;

    /// <summary>
    /// Scheduled start time: today's local date joined with MatchInfo.startTime, built when the
    /// entry reply arrives.
    /// </summary>
    private DateTime matchTime;

    /// <summary>
    /// One-second countdown that makes updateNow do its work once per second instead of every
    /// physics step.
    /// </summary>
    private float ctime = 1f;

    /// <summary>
    /// Countdown value shown each second. It starts at 5, is reset to 5 by RestartGameProcess, and
    /// is set to -1 once the start text has been shown.
    /// </summary>
    private int waitingCounter = 5;

    /// <summary>
    /// Loopback endpoint of the local device link used by connectToClient, as opposed to the remote
    /// game server below.
    /// </summary>
    private string clientIP = "127.0.0.1";
    private int clientPort = 8721;

    [SerializeField] private string serverIP = "203.0.113.10";
    [SerializeField] private string webURL = "http://203.0.113.10/bikegame/index.php";
    /// <summary>
    /// Chosen in handleClient: type 2 matches use parkPort, every other match type uses matchPort.
    /// </summary>
    private int serverPort = 8084;

    private int matchPort = 8084;
    private int parkPort = 8085;

    /// <summary>
    /// Actions queued from the network event paths. Update dequeues and runs them in arrival order
    /// during the frame loop.
    /// </summary>
    private Queue<MyHandler> handlerQueue = new Queue<MyHandler>();

    public float speedRatio = 1.0f;

    /// <summary>
    /// Network until the device link's config message says otherwise: a match id of 0 switches to
    /// Single, which suppresses all game-server sends.
    /// </summary>
    private PlayType playType = PlayType.Network;

    /// <summary>
    /// RankUser entries waiting for spawnPlayers. The list is cleared after every pass, even when
    /// spawning throws part way.
    /// </summary>
    ArrayList spawnList = new ArrayList();

    public float playerScale = 1f;

    /// <summary>
    /// Reused for both SendUserData and SendUserPosition. The 107-byte buffer is the 88-byte body
    /// set in Start plus 19 bytes, the same size tlsBytes uses for a package with no body.
    /// </summary>
    NetPackage gameDataPackage = new NetPackage();
    byte[] dataPackage = new byte[107];

    private Text topRankTitleText;

    /// <summary>
    /// 1 means racer, who spawns a controllable bike and sends data. 2 means observer, who only
    /// follows other riders through ChangeOb.
    /// </summary>
    int roleType = 1;

    /// <summary>
    /// Players RefreshPlayersAroundMe treats as in range around the followed rider. Both exit
    /// handlers also remove entries from it.
    /// </summary>
    List<GamePlayer> visiblePlayers = new List<GamePlayer>();

    [HideInInspector]
    public bool IsRaceStarted { get; set; }

    [HideInInspector]
    public bool IsRaceFinished { get; set; }

    /// <summary>
    /// IsRankList marks rankList as new since the last draw. showRankList consumes the flag, so a
    /// second call without fresh data leaves the panel alone.
    /// </summary>
    private bool IsTopRank { get; set; }
    /// <summary>
    /// Seconds of race time, advanced in FixedUpdate only between start and finish. For a rider
    /// rejoining a running race, addPlayer restores it from the server copy.
    /// </summary>
    [HideInInspector] public float RaceTime { get; set; }

    private bool IsRankList { get; set; }

    /// <summary>
    /// Timer for Update2Seconds. It starts at 2, so the first refresh comes after about two seconds
    /// and later ones about every second, because it is then reset to 1.
    /// </summary>
    private float twoSeconds = 2f;

    [SerializeField] private Transform dashboardTransform;

    private HeadDashboard dashboard;

    public bool IsCircular = false;

    /// <summary>
    /// A single instance reused for every CMD_GM_GAME_DATA packet and passed to
    /// handlePlayerGameData. A receiver that keeps the reference sees it overwritten by the next
    /// packet.
    /// </summary>
    Game3DData receivedGameData = new Game3DData();

    /// <summary>
    /// Offset added to every altitude plotted in the distance graph.
    /// </summary>
    public int baseHeight = 0;

    public delegate void HandlePlayerGameData(Game3DData data);

    private delegate void MyHandler();

    public HandlePlayerGameData handlePlayerGameData;

    public event EventHandler<NetworkManager.NetworkManagerEventArgs> GameServerEvent;

    public event EventHandler<NetworkManager.NetworkManagerEventArgs> ClientServerEvent;

    private string NetworkErr { get; set; }

    List<FinalRankUser> matchFinalRank = new List<FinalRankUser>();

    /// <summary>
    /// Taken from the ACK packet and stamped on every outgoing package, so nothing sent before the
    /// ACK carries a valid session.
    /// </summary>
    private int SessionId { get; set; }

    /// <summary>
    /// SpeedZeroTime counts consecutive seconds with zero device speed, since updateNow ticks it
    /// once per second. SpeedZeroStatus is true while the pause dialog it opened is showing.
    /// </summary>
    private float SpeedZeroTime { get; set; }

    private bool SpeedZeroStatus { get; set; }

    private float counterTime = 1f;

    /// <summary>
    /// Full route length of the local or followed rider from RouteManager.calRaceDistance,
    /// refreshed whenever that rider changes.
    /// </summary>
    private float raceTotalDistance;

    /// <summary>
    /// Route distance of the tracked rider, copied in updateUserBeacon and written into each
    /// SendUserData body.
    /// </summary>
    [HideInInspector] public float racerDistance;

    /// <summary>
    /// Latch so that GameOver runs only once per race. RestartGameProcess clears it.
    /// </summary>
    private bool gameFinishedShow = false;

    private RankUserControl rankUserController;

    private TopRankControl2 topRankController2;

    /// <summary>
    /// A VR device loaded by name takes effect on the next frame, so the coroutine waits a frame
    /// between loading and enabling; without the wait, enabling would apply to the previous device.
    /// </summary>
    IEnumerator LoadDevice(string newDevice)
    {
        yield return null;
        VRSettings.LoadDeviceByName(newDevice);
        yield return null;
        VRSettings.enabled = true;
    }

    [SerializeField] private bool VREnabled = false;
    [SerializeField] private VRStandardAssets.Utils.VRInput vrInput;


    void Awake() { }

    /// <summary>
    /// Created in Start, which subscribes the handlers below. Update calls agent.Update every frame
    /// after the queued actions.
    /// </summary>
    public NetworkAgent agent;

    /// <summary>
    /// Number of spline sample points. It is raised to the waypoint count if lower, and it must
    /// stay a whole number because it becomes the name of the finish point, and those names are
    /// parsed as integers when sorted.
    /// </summary>
    public float DistancePointDensity = 5f;

    private ACKDataHandlerDelegate ackDataHandler;

    private GameSyncTimeHandlerDelegate gameSyncTimeHandler;

    private GameLoopRankHandlerDelegate gameLoopRankHandler;

    private GameEntryHandlerDelegate gameEntryHandler;

    private GameExitHandlerDelegate gameExitHandler;

    private GameGMExitHandlerDelegate gameGMExitHandler;

    private GameStartHandlerDelegate gameStartHandler;

    private GameStopHandlerDelegate gameStopHandler;

    private GameRestartHandlerDelegate gameRestartHandler;

    private NetworkStateHandlerDelegate networkStateHandler;

    private GameFinishedHandlerDelegate gameFinishedHandler;

    private PlayerRankListHandlerDelegate playerRankListHandler;

    private GameLoopFinishedHandlerDelegate gameLoopFinishedHandler;

    private PlayerOfflineHandlerDelegate playerOfflineHandler;

    private GameEntryHandlerDelegate gameGMEntryHandler;

    private SpawnPlayerHandlerDelegate spawnPlayerHandler;

    private MatchRealtimeRankHandlerDelegate matchRealtimeRankHandler;

    private GameRecordsHandlerDelegate gameRecordsHandler;

    private NetPackage tlsPackage = new NetPackage();
    /// <summary>
    /// Keep-alive package reused every five seconds. It carries no body, so the 19-byte buffer is
    /// sized for the package alone.
    /// </summary>
    byte[] tlsBytes = new byte[19];

    [HideInInspector] public GameObject Waypoints;
    public GameObject StartPoint;
    public GameObject FinishPoint;

    /// <summary>
    /// Sum of the straight-line distances between consecutive distance points, filled once by
    /// CreateDistanceMeasurementTransforms.
    /// </summary>
    [HideInInspector] public float RaceLength = 0.0f;

    [HideInInspector] public GameObject DistanceTransformContainer;

    /// <summary>
    /// Children of the distance container, sorted by their numeric names.
    /// </summary>
    private Transform[] DistanceMeasurementObjects;

    /// <summary>
    /// NODE uses each waypoint's own rotation on the spline, while TANGENT points each one toward
    /// the next waypoint. SetupSplineInterpolator fixes the mode to NODE.
    /// </summary>
    public enum eOrientationMode
    {
        NODE,
        TANGENT
    }

    public GameObject networkDialog;

    /// <summary>
    /// Order matters here: every callback and scene reference (spawn points, dashboard, rank
    /// controllers, waypoints) is set up before initNetwork, the last call, opens the device link,
    /// because replies arriving later read those fields directly.
    /// </summary>
    void Start()
    {
        // Mobile players load the phone-viewer device and all other platforms load OpenVR.
        if (VREnabled)
        {
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
            {
                StartCoroutine(LoadDevice("cardboard"));
            }
            else
            {
                StartCoroutine(LoadDevice("OpenVR"));
            }
        }

        if (vrInput != null)
        {
            vrInput.OnClick += VrInput_OnClick;
        }

        //Network Process
        agent = new NetworkAgent();
        // The ACK gives this client its session id, which is stored in both places before the
        // first clock-sync request goes out.
        ackDataHandler = (packet =>
        {
            SessionId = packet.SessionId;
            GameDataManager.getInstance().SessionID = SessionId;
            SyncTimeCMD();
        });

        agent.ACKDataHandler += ackDataHandler;

        // Each reply overwrites fixedSeconds, so the offset from the third reply is the one kept.
        // For example, t1 = 1000 and t3 = 1250 give 250, and the local clock is then read as 250
        // ms later.
        gameSyncTimeHandler = (packet =>
        {
            ResponseData<SyncTime> resp =
                JsonUtility.FromJson<ResponseData<SyncTime>>(packet.Content);
            syncTimes++;
            fixedSeconds = resp.data.t3 - resp.data.t1;

            if (syncTimes >= 3)
            {
                // After the third reply the entry request is sent and the five-second keep-alive
                // starts. Any earlier reply just sends another sync request.
                EntryGameCMD();
                StartTLS();
            }
            else
            {
                SyncTimeCMD();
            }
        });
        agent.GameSyncTimeHandler += gameSyncTimeHandler;

        gameLoopRankHandler = (packet =>
        {
            if (packet.Content != null)
            {
                ResponseData<List<FinalRankUser>> respData =
                    JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(
                        packet.Content);
                rankList.Clear();
                foreach (FinalRankUser rankUser in respData.data)
                {
                    rankList.Add(rankUser);
                }

                IsRankList = true;

                showRankList();
            }
        });
        agent.GameLoopRankHandler += gameLoopRankHandler;

        // Entry reply: it stores MatchInfo and, unless the status refuses entry, sets the panel's
        // total distance, spawns or restores every listed player, and ends with initGameData.
        gameEntryHandler = (packet =>
        {
            ResponseData<EntryGameData> response =
                JsonUtility.FromJson<ResponseData<EntryGameData>>(packet.Content);

            if (response != null)
            {
                GameDataManager.getInstance().MatchInfo = response.data.matchInfo;
                // Built before the status check, so it is set even when entry is refused. A
                // startTime of "19:30:00" gives today at 19:30. A string that Convert.ToDateTime
                // cannot parse throws here.
                matchTime =
                    Convert.ToDateTime((string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " " +
                                        GameDataManager.getInstance().MatchInfo.startTime));

                // Any status other than 1 closes the connection and shows the message chosen by
                // NetworkErrHandler, so nothing is spawned.
                if (response.status != 1)
                {
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(response.status);
                    ShowInfoDialog();

                    return;
                }

                radiaBehaviour.Value = 100;
                doInit = true;

                WayPointManager waypointmanager =
                    Waypoints.GetComponent<WayPointManager>();

                // Type 1 matches run a track length times the loop count, for example 2.5 × 4 =
                // 10. Type 3 takes matchMiles directly. Other types leave totalMiles as it was.
                if (response.data.matchInfo.matchType == 1)
                {
                    if (IsCircular)
                    {
                        topRankController2.totalMiles =
                            waypointmanager.TotalMiles() * response.data.matchInfo.matchLoop;
                    }
                    else
                    {
                        topRankController2.totalMiles =
                            waypointmanager.OpenTrackMiles() * response.data.matchInfo.matchLoop;
                    }
                }
                else if (response.data.matchInfo.matchType == 3)
                {
                    topRankController2.totalMiles =
                        response.data.matchInfo.matchMiles;
                }


                // A gameStatus of 0 means the race has not begun, so every listed player goes to a
                // fresh spawn point through spawnPlayers.
                if (response.data.matchInfo.gameStatus == 0)
                {
                    foreach (RankUser rankUser in response.data.playerList)
                    {
                        RankUser new_user = rankUser.Clone() as RankUser;

                        spawnList.Add(new_user);
                        Debug.Log("Append Player: " + new_user.nickname);
                    }

                    spawnPlayers();
                }
                else
                {
                    // The race is already running, so each player is rebuilt from the server's
                    // state under the addedPlayerList lock, because that list is also drained
                    // elsewhere.
                    lock (addedPlayerList)
                    {
                        RankUser currentUser = GameDataManager.getInstance().CurrentPlayer;

                        foreach (RankUser rankUser in response.data.playerList)
                        {
                            RankUser new_user = rankUser.Clone() as RankUser;

                            GamePlayer newPlayer = new GamePlayer();
                            newPlayer.user = new_user;
                            newPlayer.speed = 0f;
                            newPlayer.steer = 0f;
                            newPlayer.cadence = 0F;
                            newPlayer.position = new_user.p;
                            newPlayer.rotation = new_user.rotation;

                            // On an open track, joiners are moved back to spawn point 1 at
                            // waypoint 0. On a circular track they keep the server's waypoint
                            // index and position.
                            if (!IsCircular)
                            {
                                newPlayer.currentWaypointIndex = 0;
                                newPlayer.user.currentWaypointIndex = 0;
                                newPlayer.position = m_SPItems[1].position;
                                newPlayer.rotation = m_SPItems[1].rotation;
                                new_user.rotation = m_SPItems[1].rotation;
                                new_user.p = m_SPItems[1].position;
                            }
                            else
                            {
                                newPlayer.currentWaypointIndex =
                                    new_user.currentWaypointIndex;
                            }

                            Debug.Log("CMD_3D_GAME_ENTRY player:" + new_user.nickname);

                            // A zero position marks a player with no reported position. The local
                            // rider then spawns fresh; anyone else is only listed in PlayerList
                            // without a model. On an open track p was just set to spawn point 1,
                            // so this applies there only when that point sits at the origin.
                            if (new_user.p.Equals(Vector3.zero))
                            {
                                if (new_user.userId == currentUser.userId)
                                {
                                    spawnList.Add(new_user);
                                }
                                else
                                {
                                    GameDataManager.getInstance().PlayerList.Add(new_user);
                                }
                            }
                            else
                            {
                                addedPlayerList.Add(newPlayer);
                            }
                        }
                    }

                    // Players with known positions are instantiated first, then any queued local
                    // rider is spawned on a spawn point.
                    AddNewPlayers();
                    spawnPlayers();



                }


                initGameData();
            }
        });
        agent.GameEntryHandler += gameEntryHandler;

        // Another player joined during the race. The local user is ignored, since addPlayer
        // handles that rider separately.
        gameGMEntryHandler = (packet =>
        {
            ResponseData<RankUser> response =
                JsonUtility.FromJson<ResponseData<RankUser>>(
                    packet.Content);

            if (response != null)
            {
                if (response.status != 1)
                {
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(response.status);
                    // This path queues the dialog instead of showing it directly, unlike the entry
                    // handler above.
                    handlerQueue.Enqueue(ShowInfoDialog);
                    return;
                }
                if (response.data.userId != GameDataManager.getInstance().CurrentPlayer.userId)
                {
                    RankUser new_user = response.data.Clone() as RankUser;

                    GamePlayer newPlayer = new GamePlayer();
                    newPlayer.user = new_user;
                    newPlayer.speed = 0f;
                    newPlayer.steer = 0f;
                    newPlayer.cadence = 0F;
                    newPlayer.position = new_user.p;
                    newPlayer.rotation = new_user.rotation;
                    newPlayer.currentWaypointIndex = new_user.currentWaypointIndex;

                    addedPlayerList.Add(newPlayer);

                    Debug.Log("New Player: " + new_user.nickname);

                    handlerQueue.Enqueue(AddNewPlayers);
                }
            }
        });
        agent.GameGMEntryHandler += gameGMEntryHandler;

        // Copies the final ranking into topRank and fills the result dialog if it already exists;
        // otherwise the data waits until the dialog is built.
        gameFinishedHandler = (packet =>
        {
            ResponseData<GameFinishedInfo> response =
                JsonUtility.FromJson<ResponseData<GameFinishedInfo>>(packet.Content);

            topRank.Clear();

            for (int i = 0; i < response.data.ranking.Count; i++)
            {
                FinalRankUser rankUser = response.data.ranking[i];

                topRank.Add(rankUser);
            }

            IsTopRank = true;

            ShowFinalRank();
        });
        agent.GameFinishedHandler += gameFinishedHandler;

        gameStartHandler = (packet =>
        {
            showMatchTime = false;
            startMatch();
        });
        agent.GameStartHandler += gameStartHandler;

        // Only raises the flag; FixedUpdate notices it on the next step and runs GameOver once.
        gameStopHandler = (packet =>
        {
            IsRaceFinished = true;
        });
        agent.GameStopHandler += gameStopHandler;

        gameRestartHandler = (packet =>
        {
            RestartGameProcess();
        });
        agent.GameRestartHandler += gameRestartHandler;

        // The state code is the first four bytes of the body. Lost connection shows the network
        // dialog, error and timeout show a message (error also zeroes the bike's input data), and
        // any other state hides the network dialog.
        networkStateHandler = (packet =>
        {
            NetworkState sCode =
                (NetworkState) NetPackage.readInt32(packet.ByteData, 0);

            if (NetworkState.LOSTCONNECTED == sCode)
            {
                showDisconnectDialog();
            }
            else if (NetworkState.ERROR == sCode)
            {
                NetworkErrHandler(0);
                ShowInfoDialog();
                if (bikeScript != null) {
                    bikeScript.ChangeBikeData (0f, 0f, 0f);
                }
            }
            else if (NetworkState.TIMEOUT == sCode)
            {
                NetworkErrHandler(0);
                ShowInfoDialog();
            }
            else
            {
                dismissDisconnectDialog();
            }
        });
        agent.NetworkStateHandler += networkStateHandler;

        gameExitHandler = (packet =>
        {
            CloseNetworkAndQuit();
        });

        // If the exit is the local user's own, the app quits. Otherwise the user is queued for
        // deletion, dropped from visiblePlayers and PlayerList, and deleted right away through
        // RemovePlayers.
        gameGMExitHandler = (packet =>
        {
            ResponseData<RankUser> response =
                JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
            if (response.data.userId ==
                GameDataManager.getInstance().CurrentPlayer.userId)
            {
                CloseNetworkAndQuit();
            }
            else
            {
                // The id is appended as a string so it matches the playerTable keys DeletePlayer
                // looks up.
                removePlayers.Add(response.data.userId + "");

                RankUser removeUser = null;
                for (int i = 0;
                    i < GameDataManager.getInstance().PlayerList.Count;
                    i++)
                {
                    RankUser user = GameDataManager.getInstance().PlayerList[i];
                    if (user.userId == response.data.userId)
                    {
                        removeUser = user;
                        break;
                    }
                }

                for (int i = 0; i < visiblePlayers.Count; i++)
                {
                    GamePlayer user = visiblePlayers[i];

                    if (user.user.userId == removeUser.userId)
                    {
                        visiblePlayers.Remove(user);
                        break;
                    }
                }

                // Removing the user from the shared list keeps RefreshPlayersAroundMe from
                // spawning the rider again.
                GameDataManager.getInstance().PlayerList.Remove(removeUser);

                RemovePlayers();
                Debug.Log("remove player: " + response.data.nickname);
            }
        });

        agent.GameExitHandler += gameExitHandler;
        agent.GameGMExitHandler += gameGMExitHandler;

        playerRankListHandler = (packet =>
        {
            if (packet.Content != null)
            {
                ResponseData<List<FinalRankUser>> respData =
                    JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(
                        packet.Content);
                rankList.Clear();
                foreach (FinalRankUser rankUser in respData.data)
                {
                    rankList.Add(rankUser);
                }

                IsRankList = true;
                showRankList();
            }
        });
        agent.PlayerRankListHandler += playerRankListHandler;

        // The loop records replace matchFinalRank, and the weekly rank goes with them into the
        // result dialog.
        gameLoopFinishedHandler = (packet =>
        {
            ResponseData<LoopRecordsResp> response =
                JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
            matchFinalRank.Clear();

            for (int i = 0; i < response.data.records.Count; i++)
            {
                FinalRankUser rankUser = response.data.records[i];

                matchFinalRank.Add(rankUser);
            }

            weekRank = response.data.rank;

            ShowBikerLoopRecords();
        });
        agent.GameLoopFinishedHandler += gameLoopFinishedHandler;

        // Same removal as the exit handler, except that visiblePlayers is left untouched.
        playerOfflineHandler = (packet =>
        {
            ResponseData<Game3DData> response =
                JsonUtility.FromJson<ResponseData<Game3DData>>(
                    packet.Content);

            RankUser removeUser = null;
            removePlayers.Add(response.data.userId + "");
            foreach (RankUser user in GameDataManager.getInstance().PlayerList)
            {
                if (user.userId == response.data.userId)
                {
                    removeUser = user;
                    break;
                }
            }

            RemovePlayers();

            GameDataManager.getInstance().PlayerList.Remove(removeUser);
        });
        agent.PlayerOfflineHandler += playerOfflineHandler;

        // Starts as a no-op so the first packet never meets a null delegate. The subscribed lambda
        // reads the field on each call, so code that assigns handlePlayerGameData later takes
        // effect without subscribing again.
        handlePlayerGameData = (data => { });
        agent.GameDataHandler += data => handlePlayerGameData(data);


        // 88 bytes is exactly the SendUserData body: five 4-byte values (match, speed, cadence,
        // steer, distance) = 20, position 12, rotation 16, forward 12, four 4-byte values
        // (waypoint, heart, time, power) = 16, loop time 4, and an 8-byte timestamp.
        gameDataPackage.ByteData = new byte[88];

        // For match types other than 2, a remote rider gets the next spawn slot through
        // appendSpawnPlayer. For type 2, every spawned rider, the local one included, starts at
        // spawn point 0 through AddNewLoopPlayers.
        spawnPlayerHandler = (packet =>
        {
            ResponseData<RankUser> response =
                JsonUtility.FromJson<ResponseData<RankUser>>(
                    packet.Content);
            if (response != null)
            {
                if (response.status != 1)
                {
                    NetworkManager.getInstance().Close();
                    NetworkErrHandler(response.status);
                    ShowInfoDialog();

                    return;
                }

                if (GameDataManager.getInstance().MatchInfo.matchType != 2)
                {
                    if (response.data.userId !=
                        GameDataManager.getInstance().CurrentPlayer.userId)
                    {
                        RankUser new_user = response.data.Clone() as RankUser;

                        appendSpawnPlayer(new_user);
                    }
                }
                else
                {
                    RankUser new_user = response.data.Clone() as RankUser;

                    GamePlayer newPlayer = new GamePlayer();
                    newPlayer.user = new_user;
                    newPlayer.speed = 0f;
                    newPlayer.steer = 0f;
                    newPlayer.cadence = 0F;
                    newPlayer.position = new_user.p;
                    newPlayer.rotation = new_user.rotation;
                    newPlayer.currentWaypointIndex = new_user.currentWaypointIndex;

                    Debug.Log("CMD_GM_GAME_SPAWN: " + new_user.nickname);

                    lock (addedPlayerList)
                    {
                        Debug.Log("CMD_GM_GAME_SPAWN addedPlayerList size:" + addedPlayerList.Count);
                        addedPlayerList.Add(newPlayer);
                    }

                    AddNewLoopPlayers();
                }
            }
        });

        agent.SpawnPlayerHandler += spawnPlayerHandler;

        // Realtime ranking replaces matchFinalRank and is drawn into the result dialog when it is
        // open.
        matchRealtimeRankHandler = (packet =>
        {
            if (packet.Content != null)
            {
                ResponseData<List<FinalRankUser>> respData =
                    JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(
                        packet.Content);
                matchFinalRank.Clear();

                for (int i = 0; i < respData.data.Count; i++)
                {
                    FinalRankUser rankUser = respData.data[i];

                    matchFinalRank.Add(rankUser);
                }

                showTopRank();
            }
        });
        agent.MatchRealtimeRankHandler += matchRealtimeRankHandler;

        gameRecordsHandler = (packet =>
        {
            ResponseData<LoopRecordsResp> response =
                JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
            matchFinalRank.Clear();

            for (int i = 0; i < response.data.records.Count; i++)
            {
                FinalRankUser rankUser = response.data.records[i];

                matchFinalRank.Add(rankUser);
            }

            weekRank = response.data.rank;

            ShowBikerLoopRecords();
        });
        agent.GameRecordsHandler += gameRecordsHandler;


        // The dashboard's exit button only opens the confirmation dialog; quitting happens from
        // that dialog.
        dashboard = dashboardTransform.GetComponent<HeadDashboard>();

        dashboard.exitBtn.onClick.AddListener(delegate { showCloseDialog(); });


        // The first SendUserData comes one update interval after start rather than on the first
        // physics step.
        timer = updateFreq;

        IsRaceStarted = false;
        IsRaceFinished = false;

        SpeedZeroTime = 0;
        SpeedZeroStatus = false;

        mainCameraScript = mainCamera.GetComponent<BikeCamera>();

        infoDialogObj = infoDialog.GetComponent<InfoDialog>();

        infoDialogObj.InfoDialogClickEvent += OnInfoDialogClicked;

        // Events from the device link arrive here. OnNetworkManagerEvent acts only on those marked
        // CLIENT.
        NetworkManager.getInstance().ReceivedEvent += OnNetworkManagerEvent;

        rankUserController = scrollableContent.GetComponent<RankUserControl>();

        matchTimeText = MatchTimeRemind.gameObject.GetComponent<Text>();

        // Found by name, so the scene needs objects called RankTitleText, _WayPointManager,
        // SpawnPoints, MilesGraph and Canvas. A missing one leads to a NullReferenceException
        // where it is used.
        topRankTitleText = GameObject.Find("RankTitleText")
            .GetComponent<Text>();

        // Must be set before CreateDistanceMeasurementTransforms, which returns without building
        // anything when Waypoints is null.
        Waypoints = GameObject.Find("_WayPointManager");

        CreateDistanceMeasurementTransforms();


        GetSpawnpoints();

        topRankController2 = topRankContent.GetComponent<TopRankControl2>();

        // Opens the device link last, so its config message can only arrive once everything above
        // is ready.
        initNetwork();
    }

    /// <summary>
    /// A VR click re-centres head tracking on the current pose.
    /// </summary>
    void VrInput_OnClick () {
        InputTracking.Recenter();
        Debug.Log("+++++ VrInput_OnClick");
    }

    /// <summary>
    /// Undoes the subscriptions made in Start, closes the connection and stops the rank polling, so
    /// callbacks never reach a destroyed scene.
    /// </summary>
    void OnDestroy()
    {
        DestroyObject(DistanceTransformContainer);

        NetworkManager.getInstance().Close();
        NetworkManager.getInstance().ReceivedEvent -= OnNetworkManagerEvent;
        infoDialogObj.InfoDialogClickEvent -= OnInfoDialogClicked;
        RepeatRefreshMatchRank(false);
        RepeatRefreshTopRank(false);

        if (vrInput != null)
        {
            vrInput.OnClick -= VrInput_OnClick;
        }

        if (VREnabled)
        {
            VRSettings.enabled = false;
        }
    }

    /// <summary>
    /// The while loop also runs actions queued by actions in the same pass; DeviceConnected queuing
    /// addSinglePlayer, for instance, executes in the same frame.
    /// </summary>
    void Update()
    {
        while (handlerQueue.Count != 0)
        {
            MyHandler handler = handlerQueue.Dequeue();
            handler();
        }

        agent.Update();
    }

    /// <summary>
    /// Runs every physics step. Time.deltaTime here returns the fixed step, so all the countdown
    /// timers below advance in fixed increments.
    /// </summary>
    void FixedUpdate()
    {
        updateNow();

        Update2Seconds();

        if (playType == PlayType.Network)
        {
            timer -= Time.deltaTime;

            if (timer <= 0)
            {
                timer = updateFreq;
                // Observers never send position data, only racers do.
                if (roleType == 1)
                {
                    SendUserData();
                }
            }
        }

        if (showMatchTime)
        {
            updateMatchTime();
        }

        if (showCountDownTime)
        {
            StartCountDown();
        }

        // Race time stops advancing once the stop flag is set, so GameOver sends the frozen value.
        if (IsRaceStarted && !IsRaceFinished)
        {
            RaceTime += Time.deltaTime;
        }

        if (IsRaceStarted && IsRaceFinished && !gameFinishedShow)
        {
            gameFinishedShow = true;
            GameOver();
        }
    }

    /// <summary>
    /// Spawns one rider model, registers it in playerTable and the rank list, labels it with its
    /// devices, and for the local user takes control, attaches the camera and restores race
    /// progress. Remote riders get a graph beacon instead.
    /// </summary>
    public void addPlayer(RankUser user, float steer, float speed, float cadence)
    {
        RankUser currentUser = GameDataManager.getInstance().CurrentPlayer;

        // A second spawn for an id already in playerTable is ignored, so duplicate server messages
        // create no extra model.
        if (playerTable.ContainsKey(user.userId + ""))
        {
            return;
        }

        if (user.userId == currentUser.userId && currentBiker != null)
        {
            return;
        }

        bool isCurrentPlayer = false;

        if (user.userId == currentUser.userId)
        {
            isCurrentPlayer = true;
        }

        // The rank list row is added before the model exists, then all distances are refreshed so
        // the new row is ordered.
        rankUserController.addItem(user, isCurrentPlayer, this);

        rankUserController.updateDistance();

        GameObject player = Instantiate(BikerPrefabs[user.cloth], user.p, user.rotation);

        Transform playerTransform = player.transform;

        GameRacer racer =
            playerTransform.gameObject.AddComponent<GameRacer>();
        racer.scene = this;

        GamePlayer gamePlayer = new GamePlayer();
        gamePlayer.user = user;
        gamePlayer.transform = playerTransform;
        gamePlayer.speed = speed;
        gamePlayer.steer = steer;
        gamePlayer.cadence = cadence;
        gamePlayer.position = user.p;
        gamePlayer.rotation = user.rotation;
        gamePlayer.currentWaypointIndex = user.currentWaypointIndex;
        gamePlayer.speedRecords = new ArrayList();
        gamePlayer.cadRecords = new ArrayList();
        gamePlayer.powerRecords = new ArrayList();
        gamePlayer.heartRatingRecords = new ArrayList();

        // Maxima and running counts start at zero; ReportGameResult later divides these counts by
        // the record list sizes.
        gamePlayer.maxCad = gamePlayer.maxPower = gamePlayer.maxHeart = 0;
        gamePlayer.maxSpeed = 0;
        gamePlayer.cadCount = gamePlayer.powerCount = gamePlayer.heartCount = 0;

        playerTransform.localScale = new Vector3(playerScale, playerScale, playerScale);

        racer.Player = gamePlayer;

        // Every bike starts uncontrolled; only the local rider's bike is switched to active
        // further down.
        BikeControl playerScript = gamePlayer.transform.GetComponent<BikeControl>();
        playerScript.activeControl = false;

        playerTable.Add(user.userId + "", gamePlayer);

        playerTransform.forward = user.forward;

        // Scene build index 1 overrides the scale with 0.65 whatever playerScale says.
        if (SceneManager.GetActiveScene().buildIndex == 1)
        {
            playerTransform.localScale = new Vector3(0.65f, 0.65f, 0.65f);
        }

        // RouteManager needs its GamePlayer before working out the current waypoint index and
        // snapping the bike to the ground.
        RouteManager route = gamePlayer.transform.GetComponent<RouteManager>();
        route.gamePlayer = gamePlayer;
        route.CalCurrentIndex();
        route.OnGroundCheck();

        // Within each group the last matching code wins. Devices [31, 21] give "X3" and "MTS",
        // shown as "nick <size=20>X3MTS</size>". Codes 12 then 21 leave "MTS" because 21 comes
        // later.
        string deviceName = string.Empty;
        string mtsDevice = string.Empty;
        if (user.devices != null)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < user.devices.Length; i++)
            {
                if (user.devices[i] == 31)
                {
                    deviceName = "X3";
                }
                else if (user.devices[i] == 32)
                {
                    deviceName = "X5";
                }
                else if (user.devices[i] == 33)
                {
                    deviceName = "X7";
                }

                if (user.devices[i] == 21)
                {
                    mtsDevice = "MTS";
                }

                if (user.devices[i] == 12)
                {
                    mtsDevice = "ANT+";
                }

                builder.Append(user.devices[i] + ",");
            }
            Debug.Log("user.devices " + user.nickname + ", " + builder.ToString());
        }

        TextMesh mesh = playerTransform.Find("PlayerName").GetComponent<TextMesh>();
        mesh.fontSize = 26;
        mesh.richText = true;
        // Rich text lets the device labels render smaller than the nickname.
        mesh.text = string.Format("{0} <size=20>{1}{2}</size>", user.nickname, deviceName, mtsDevice);

        Debug.Log("added Player:" + user.nickname);

        if (user.userId == currentUser.userId)
        {
            playerScript.activeControl = true;
            bikeScript = playerScript;
            currentBiker = playerTransform;
            playerScript.steer = 0;
            mainCameraScript.target = playerTransform;
            mainCameraScript.setPlayerCamera();

            // The route length is taken from the local rider's route and used as the total by the
            // graph and beacon code.
            raceTotalDistance = route.calRaceDistance();

            // A rider rejoining a running race resumes with the time, distance and loop time the
            // server sent for them.
            RaceTime = user.raceTime;

            route.distance = user.distance;

            route.loopTime = user.loopTime;
            // Starts the first countdown step one second later.
            StartCoroutine(GameStartAction());
            currentGamePlayer = gamePlayer;
            MatchJudge.getInstance().MainPlayer = gamePlayer;
        }
        else
        {
            // Remote bikes are left unstopped without control and get a beacon on the distance
            // graph.
            playerScript.Stopped = false;
            playerScript.activeControl = false;
            playerScript.steer = 0;
            addUserPosition(gamePlayer);
        }
    }

    /// <summary>
    /// Creates a beacon under the MilesGraph object at a fixed local position and size and stores
    /// it on the player, so RestartGameProcess can destroy it with the model.
    /// </summary>
    public void addUserPosition(GamePlayer user)
    {
        RectTransform newBeacon =
            Instantiate(playerBeaconPrefab);
        newBeacon.SetParent(GameObject.Find("MilesGraph").transform);
        newBeacon.localPosition = new Vector3(0, 4.5f, 0);
        newBeacon.sizeDelta = new Vector2(7, 9);
        user.beacon = newBeacon;
    }

    private void updateUserBeaconPosition()
    {
    }

    /// <summary>
    /// Hashtable returns null for an unknown key, so an id that was never spawned only removes the
    /// table entry. A spawned one has its model destroyed and its rank row removed.
    /// </summary>
    public void DeletePlayer(string userId)
    {
        GamePlayer player = (GamePlayer) playerTable[userId];

        if (player != null)
        {
            if (player.transform.gameObject != null)
            {
                Destroy(player.transform.gameObject);
            }

            rankUserController.removeItem(userId);

            player.transform = null;
            Debug.Log("dismiss Player:" + player.user.nickname);
        }

        playerTable.Remove(userId);
    }

    /// <summary>
    /// Copies the tracked rider's route distance into racerDistance, which is the distance
    /// SendUserData reports, and refreshes the dashboard and graph beacon. It does nothing outside
    /// a running race.
    /// </summary>
    public void updateUserBeacon()
    {
        if (IsRaceStarted && !IsRaceFinished)
        {
            Transform bikerObj = roleType == 1 ? currentBiker : selectedObTransform;
            if (bikerObj == null) return;

            RouteManager route = bikerObj.GetComponent<RouteManager>();

            racerDistance = route.distance;

            dashboard.RefreshDistance(racerDistance);

            RefreshCurrentPlayerMiles();
        }
    }

    private void updatePlayerBeacon(GamePlayer player, RouteManager route)
    {
        if (player.user.userId != GameDataManager.getInstance().CurrentPlayer.userId)
        {
            float currentDistance =
                route.calRemindDistance();

            float position = (1f - currentDistance / raceTotalDistance) * 200 - 100;
        }
    }

    /// <summary>
    /// Opens the stats dialog in its cancel-able mid-race form.
    /// </summary>
    public void closeMe()
    {
        ShowGameDataInfo();
    }

    /// <summary>
    /// Freezes the local bike, swaps the race panels for the end-of-race dialog, and for networked
    /// matches reports the result and sends the finish package.
    /// </summary>
    private void GameOver()
    {
        if (bikeScript != null)
        {
            bikeScript.speed = 0;
            bikeScript.steer = 0;
            bikeScript.Stopped = true;
            bikeScript.gameStarted = false;
        }
        rankUserListPanel.gameObject.SetActive(false);
        gameInfoPanel.gameObject.SetActive(false);

        HideGameDataInfo();
        // Passing false builds the "match over" form of the dialog, without a cancel button.
        ShowGameDataInfo(false);

        // A match id of 0 is a single ride, so nothing is sent to the server.
        if (GameDataManager.getInstance().MatchID != 0)
        {
            // Type 2 matches report through ExitMatch when the user leaves; the other types report
            // here on finish.
            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                StartCoroutine(ReportGameResult(false));
            }

            NetPackage stopPackage = new NetPackage();
            stopPackage.Header = 0xBD;
            stopPackage.SessionId = SessionId;
            stopPackage.MessageId = DateTime.Now.Millisecond;
            stopPackage.MessageType = (int) MessageType.CMD_3D_GAME_FINISHED;
            stopPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
            // Body is the match id as int32 followed by RaceTime as a float, 8 bytes in total.
            byte[] sd = new byte[8];
            int offset = NetPackage.writeInt32(
                GameDataManager.getInstance().MatchID, sd, 0);
            offset = NetPackage.writeFloat(RaceTime, sd, offset);
            stopPackage.ByteData = sd;
            stopPackage.populateNetPackage();
            NetworkManager.getInstance()
                .SendServerMessage(stopPackage.netPackageBytes());
        }
    }

    /// <summary>
    /// Maps speed to a throttle value in bands of five, each band adding 0.01 plus the remainder
    /// over five divided by 1000. For example, 12 gives 0.02 + 2/1000 = 0.022. Speeds of 50 and
    /// above return 0.1.
    /// </summary>
    private float convertSpeedToThrottle(float speed)
    {
        if (speed == 0)
        {
            return 0;
        }
        else if (speed > 0 && speed < 2)
        {
            return speed % 5 / 1000;
        }
        else if (speed >= 5 && speed < 9)
        {
            return 10f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 9 && speed < 14)
        {
            return 20f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 14 && speed < 19)
        {
            return 30f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 19 && speed < 24)
        {
            return 40f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 24 && speed < 29)
        {
            return 50f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 34 && speed < 39)
        {
            return 60f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 39 && speed < 44)
        {
            return 70f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 44 && speed < 49)
        {
            return 80f / 1000f + speed % 5 / 1000;
        }
        else if (speed >= 49 && speed < 50)
        {
            return 90f / 1000f + speed % 5 / 1000;
        }
        else
        {
            return 100f / 1000f;
        }
    }

    /// <summary>
    /// Requests the rank list with a 4-byte body holding the match id. RepeatRefreshTopRank calls
    /// it by name every two seconds.
    /// </summary>
    public void loadRankList()
    {
        NetPackage rankListPackage = new NetPackage();
        rankListPackage.Header = 0xBD;
        rankListPackage.SessionId = SessionId;
        rankListPackage.MessageId = DateTime.Now.Millisecond;
        rankListPackage.MessageType = (int) MessageType.CMD_3D_GAME_RANK_LIST;
        rankListPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[4];
        NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        rankListPackage.ByteData = sd;
        rankListPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(rankListPackage.netPackageBytes());
    }

    /// <summary>
    /// Redraws the top-rank panel only when rankList holds rows and a fresh reply has set
    /// IsRankList.
    /// </summary>
    public void showRankList()
    {
        if (rankList.Count == 0)
        {
            return;
        }

        if (IsRankList)
        {
            IsRankList = false;
            topRankController2.removeAllObj();
            topRankController2.addItems(rankList);
        }
    }

    /// <summary>
    /// Non-type-2 matches poll the live ranking every two seconds in show type 2. Type 2 matches
    /// ask once, in show type 1.
    /// </summary>
    private void loadTopRank()
    {
        if (GameDataManager.getInstance().MatchInfo.matchType != 2)
        {
            topRankController2.showType = 2;
            RepeatRefreshTopRank(true);
        }
        else
        {
            topRankController2.showType = 1;
            loadRankList();
        }
    }

    /// <summary>
    /// Called by name every two seconds while the stats dialog is open. It stops sending once the
    /// race is finished.
    /// </summary>
    private void MatchPlayerRank()
    {
        if (IsRaceFinished)
        {
            return;
        }

        NetPackage rankPackage = new NetPackage();
        rankPackage.Header = 0xBD;
        rankPackage.SessionId = SessionId;
        rankPackage.MessageId = DateTime.Now.Millisecond;
        rankPackage.MessageType = (int) MessageType.CMD_3D_GAME_RANK;
        rankPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[8];
        int offset = NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        offset = NetPackage.writeFloat(RaceTime, sd, offset);
        rankPackage.ByteData = sd;
        rankPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(rankPackage.netPackageBytes());
    }

    /// <summary>
    /// Sends the same rank request as MatchPlayerRank but without the finished check.
    /// RepeatRefreshMatchRank calls it by name.
    /// </summary>
    public void MatchPlayerFinalRank()
    {
        NetPackage rankPackage = new NetPackage();
        rankPackage.Header = 0xBD;
        rankPackage.SessionId = SessionId;
        rankPackage.MessageId = DateTime.Now.Millisecond;
        rankPackage.MessageType = (int) MessageType.CMD_3D_GAME_RANK;
        rankPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[8];
        int offset = NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        offset = NetPackage.writeFloat(RaceTime, sd, offset);
        rankPackage.ByteData = sd;
        rankPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(rankPackage.netPackageBytes());
    }

    /// <summary>
    /// Fills the result dialog only if it exists. The second argument is true for type 2 matches,
    /// the same choice ShowFinalRank makes.
    /// </summary>
    private void showTopRank()
    {
        if (gameResultData != null)
        {
            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                script.fillRank(matchFinalRank, false);
            }
            else
            {
                script.fillRank(matchFinalRank, true);
            }
        }
    }

    private void ShowFinalRank()
    {
        if (gameResultData != null)
        {
            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                script.fillRank(topRank, false);
            }
            else
            {
                script.fillRank(topRank, true);
            }
        }
    }

    /// <summary>
    /// Works once per second. Slope is shown as a rounded percentage, so 0.034 becomes 3.
    /// </summary>
    void updateNow()
    {
        ctime -= Time.deltaTime;

        if (ctime <= 0)
        {
            ctime = 1f;

            if (IsRaceStarted)
            {
                CheckPlayerSpeedZero();
                Transform bikerObj = roleType == 1 ? currentBiker : selectedObTransform;
                if (bikerObj == null) return;

                dashboard.RefreshData(Mathf.RoundToInt(bikerObj.GetComponent<BikeControl>().slope * 100), RaceTime, bikerObj.position.y);
            }
        }
    }

    /// <summary>
    /// A startModel of 1 is a timed start and shows the time left. Any other model just shows the
    /// waiting text.
    /// </summary>
    private void updateMatchTime()
    {
        if (matchDataInited)
        {
            if (GameDataManager.getInstance().MatchInfo.startModel == 1)
            {
                DateTime now =
                    DateTime.Now.AddMilliseconds(fixedSeconds);

                // Uses the local clock corrected by the sync offset, so the countdown follows the
                // server's time.
                TimeSpan span = matchTime - now;

                int seconds = span.Seconds;
                int minutes = span.Minutes;

                if (span < TimeSpan.Zero)
                {
                    matchTimeText.text = "等待开始比赛中...";
                }
                else
                {
                    // TotalHours is cast to int so spans over a day still show, for example 26
                    // hours as "26:00:00". A span of 1 h 5 m 3 s shows as "01:05:03".
                    matchTimeText.text = string.Format("距离比赛开始 {0:00}:{1:00}:{2:00}", (int) span.TotalHours,
                        minutes, seconds);
                }
            }
            else
            {
                matchTimeText.text = "等待开始比赛中...";
            }
        }
    }

    /// <summary>
    /// Makes one countdown step after a second. Regular ticking comes from FixedUpdate once
    /// showCountDownTime is set.
    /// </summary>
    IEnumerator GameStartAction()
    {
        yield return new WaitForSeconds(1f);

        StartCountDown();
    }

    /// <summary>
    /// Each second it shows waitingCounter and decrements it: 5, 4, 3, 2, 1. When the counter
    /// reaches 0 the race is marked started. A racer still pedalling at that moment keeps it at 0
    /// and the step repeats next second until the device speed is zero.
    /// </summary>
    void StartCountDown()
    {
        counterTime -= Time.deltaTime;

        if (counterTime <= 0)
        {
            counterTime = 1;

            Text t = startTimer.GetComponent<Text>();
            t.text = "" + waitingCounter;

            if (roleType == 1)
            {
                // Pedalling during the countdown replaces the number with the false-start text.
                if (bikeScript.deviceSpeed > 0)
                {
                    t.text = "抢跑";
                }
            }

            waitingCounter--;
            if (waitingCounter <= 0)
            {
                waitingCounter = 0;
                IsRaceStarted = true;
            }

            // Racers get the start text only with no device speed. Observers get it as soon as the
            // counter reaches 0.
            if (roleType == 1)
            {
                if (waitingCounter == 0 && bikeScript.deviceSpeed <= 0)
                {
                    waitingCounter = -1;

                    t.text = "开始";
                    StartCoroutine(counterFinished());
                }
            }
            else
            {
                if (waitingCounter == 0)
                {
                    waitingCounter = -1;
                    t.text = "开始";
                    StartCoroutine(counterFinished());
                }
            }
        }
    }

    /// <summary>
    /// Releases the local bike and any AI bikes one second after the start text appears, then hides
    /// the countdown text.
    /// </summary>
    IEnumerator counterFinished()
    {
        yield return new WaitForSeconds(1f);

        if (bikeScript != null)
            bikeScript.Stopped = false;

        if (aiPlayers != null)
        {
            foreach (BikeControl aiPlayer in aiPlayers)
            {
                aiPlayer.Stopped = false;
            }
        }

        Text t = startTimer.GetComponent<Text>();

        t.gameObject.SetActive(false);
    }

    private void UpdateHeart()
    {
        if (heartText != null)
        {
            heartText.text = "" + GameDataManager.getInstance().Heart;
        }

        if (slopeText != null && bikeScript != null)
        {
            slopeText.text = "0";
        }

        if (bikeScript != null)
        {
            distancePrecent.GetComponent<Text>().text =
                string.Format("{0:0}%", Mathf.RoundToInt(bikeScript.slope * 100f));
        }

        // Power is rounded to a whole number for display.
        powerText.text =
            string.Format("{0}", Mathf.Round(GameDataManager.getInstance().Power));
    }

    /// <summary>
    /// Only events marked CLIENT, from the device link, are handled; SERVER events end here.
    /// </summary>
    public void OnNetworkManagerEvent(object sender,
        NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataFrom)
        {
            case DataFrom.CLIENT:
                handleClient(args);
                break;
            case DataFrom.SERVER:
                break;
        }
    }

    /// <summary>
    /// Packet type 1 is the config message that decides single or network play. Type 2 carries live
    /// sensor values. State changes show error dialogs through handlerQueue.
    /// </summary>
    public void handleClient(NetworkManager.NetworkManagerEventArgs args)
    {
        switch (args.DataType)
        {
            case DataType.STATE:
                if (args.NetworkState == NetworkState.TIMEOUT)
                {
                    NetworkErrHandler(-20);
                    handlerQueue.Enqueue(ShowInfoDialog);
                }
                else if (args.NetworkState == NetworkState.ERROR)
                {
                    NetworkErrHandler(0);
                    handlerQueue.Enqueue(ShowInfoDialog);
                }

                break;
            case DataType.DATA:
                try
                {
                    ClientPacket packet = args.ClientPacket;
                    if (packet.type == 1)
                    {
                        MessageData md =
                            JsonUtility.FromJson<MessageData>(
                                packet.data);
                        // A match id of 0 means there is no server match, so the ride runs
                        // locally.
                        if (md.matchId == 0)
                        {
                            playType = PlayType.Single;
                            GameDataManager.getInstance().Devices = md.devices;
                        }
                        else
                        {
                            playType = PlayType.Network;

                            GameDataManager.getInstance().MatchID = md.matchId;
                            GameDataManager.getInstance().Devices = md.devices;

                            // Type 2 matches use a separate server port from the other match
                            // types.
                            if (md.matchType == 2)
                            {
                                serverPort = parkPort;
                            }
                            else
                            {
                                serverPort = matchPort;
                            }
                        }

                        GameDataManager.getInstance().CurrentPlayer = md.user;

                        // Loading progress reaches 50 once the device link has configured the
                        // ride.
                        radiaBehaviour.Value = 50;

                        handlerQueue.Enqueue(DeviceConnected);
                    }
                    else if (packet.type == 2 && bikeScript != null)
                    {
                        SPD spd =
                            JsonUtility.FromJson<SPD>(
                                packet.data);

                        GameDataManager.getInstance().Heart = spd.heart;
                        GameDataManager.getInstance().Speed = spd.speed;
                        GameDataManager.getInstance().CurrentPlayer.cadence = spd.cadence;
                        GameDataManager.getInstance().Power = spd.power;

                        GameDataManager.getInstance().Cadence = spd.cadence;

                        // In single play the raw event is passed to ClientServerEvent subscribers.
                        if (playType == PlayType.Single)
                        {
                            if (ClientServerEvent != null)
                            {
                                ClientServerEvent(this, args);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.StackTrace);

                    // A failed config message leaves the scene unusable, so it shows the
                    // init-failed text. A bad sensor packet is only logged.
                    if (args.ClientPacket != null && args.ClientPacket.type == 1)
                    {
                        NetworkErrHandler(-20);
                        handlerQueue.Enqueue(ShowInfoDialog);
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Mirrors the agent callbacks for packets delivered as NetworkManager events. It raises
    /// GameServerEvent first, then defers most scene changes through handlerQueue; a return inside
    /// the switch exits the whole method.
    /// </summary>
    public void handleServer(NetworkManager.NetworkManagerEventArgs args)
    {
        if (GameServerEvent != null)
        {
            GameServerEvent(this, args);
        }

        switch (args.DataType)
        {
            case DataType.STATE:
                if (args.NetworkState == NetworkState.LOSTCONNECTED)
                {
                    handlerQueue.Enqueue(showDisconnectDialog);
                }
                else if (args.NetworkState == NetworkState.DISCONNECTED)
                {
                }
                else if (args.NetworkState == NetworkState.ERROR)
                {
                    NetworkErrHandler(0);

                    handlerQueue.Enqueue(ShowInfoDialog);
                }
                else
                {
                    handlerQueue.Enqueue(dismissDisconnectDialog);
                }

                break;
            case DataType.DATA:
                try
                {
                    switch ((MessageType) args.ServerPacket.MessageType)
                    {
                        case MessageType.CMD_GM_ACK:
                            SessionId = args.ServerPacket.SessionId;
                            SyncTimeCMD();

                            break;
                        case MessageType.CMD_GM_GAME_DATA:

                            // Body layout: 0 userId, 4 speed, 8 cadence, 12 steer, 16 distance,
                            // 20–31 position, 32–43 forward, 44 waypoint index, 48 way manager
                            // index. That is 52 bytes read in total.
                            if (args.ServerPacket.ByteData == null)
                            {
                                break;
                            }

                            int offset = 0;
                            int m_userId =
                                NetPackage.readInt32(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(int);

                            float m_speed =
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(float);

                            float m_cadence =
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(float);

                            float m_steer =
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(float);

                            float m_distance =
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(float);

                            Vector3 m_position = new Vector3(
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset),
                                NetPackage
                                    .readFloat(args.ServerPacket.ByteData, offset + 4),
                                NetPackage
                                    .readFloat(args.ServerPacket.ByteData, offset + 8));

                            receivedGameData.position = m_position;

                            offset = offset + 3 * sizeof(float);

                            Vector3 m_forward = new Vector3(
                                NetPackage.readFloat(args.ServerPacket.ByteData, offset),
                                NetPackage
                                    .readFloat(args.ServerPacket.ByteData, offset + 4),
                                NetPackage
                                    .readFloat(args.ServerPacket.ByteData, offset + 8));

                            receivedGameData.forward = m_forward;

                            offset = offset + 3 * sizeof(float);

                            int m_wayPointIndex =
                                NetPackage.readInt32(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(int);

                            int m_wayPointManagerIndex =
                                NetPackage.readInt32(args.ServerPacket.ByteData, offset);

                            offset = offset + sizeof(int);

                            receivedGameData.userId = m_userId;
                            receivedGameData.speed = m_speed;
                            receivedGameData.cadence = m_cadence;
                            receivedGameData.steer = m_steer;
                            receivedGameData.distance = m_distance;
                            receivedGameData.wayPointIndex = m_wayPointIndex;
                            receivedGameData.wayManagerIndex = m_wayPointManagerIndex;

                            handlePlayerGameData(receivedGameData);

                            // Racers take no action here. Observers copy position, forward and
                            // waypoint into the shared PlayerList entry, which
                            // RefreshPlayersAroundMe reads.
                            if (roleType == 1)
                            {
                            }
                            else
                            {
                                foreach (RankUser user in GameDataManager.getInstance().PlayerList)
                                {
                                    if (user.userId == receivedGameData.userId)
                                    {
                                        user.p = receivedGameData.position;
                                        user.rotation = receivedGameData.rotation;
                                        user.forward = receivedGameData.forward;
                                        user.currentWaypointIndex = receivedGameData.wayPointIndex;
                                        break;
                                    }
                                }
                            }

                            break;
                        case MessageType.CMD_GM_GAME_START:
                            showMatchTime = false;
                            handlerQueue.Enqueue(startMatch);
                            break;
                        case MessageType.CMD_GM_GAME_STOP:
                            IsRaceFinished = true;

                            break;
                        case MessageType.CMD_3D_GAME_EXIT:
                            handlerQueue.Enqueue(CloseNetworkAndQuit);
                            break;
                        case MessageType.CMD_GM_GAME_EXIT:
                            ResponseData<RankUser> exitResponse =
                                JsonUtility.FromJson<ResponseData<RankUser>>(
                                    args.ServerPacket.Content);
                            if (exitResponse.data.userId ==
                                GameDataManager.getInstance().CurrentPlayer.userId)
                            {
                                handlerQueue.Enqueue(CloseNetworkAndQuit);
                            }
                            else
                            {
                                removePlayers.Add(exitResponse.data.userId + "");

                                RankUser removeUser = null;
                                for (int i = 0;
                                    i < GameDataManager.getInstance().PlayerList.Count;
                                    i++)
                                {
                                    RankUser user = GameDataManager.getInstance().PlayerList[i];
                                    if (user.userId == exitResponse.data.userId)
                                    {
                                        removeUser = user;
                                        break;
                                    }
                                }

                                for (int i = 0; i < visiblePlayers.Count; i++)
                                {
                                    GamePlayer user = visiblePlayers[i];

                                    if (user.user.userId == removeUser.userId)
                                    {
                                        visiblePlayers.Remove(user);
                                        break;
                                    }
                                }

                                GameDataManager.getInstance().PlayerList.Remove(removeUser);

                                handlerQueue.Enqueue(RemovePlayers);
                                Debug.Log("remove player: " + exitResponse.data.nickname);
                            }

                            break;
                        case MessageType.CMD_GM_GAME_OFFLINE:
                            ResponseData<Game3DData> offlineResponse =
                                JsonUtility.FromJson<ResponseData<Game3DData>>(
                                    args.ServerPacket.Content);

                            RankUser offlineUser = null;
                            removePlayers.Add(offlineResponse.data.userId + "");
                            foreach (RankUser user in GameDataManager.getInstance().PlayerList)
                            {
                                if (user.userId == offlineResponse.data.userId)
                                {
                                    offlineUser = user;
                                    break;
                                }
                            }

                            handlerQueue.Enqueue(RemovePlayers);

                            GameDataManager.getInstance().PlayerList.Remove(offlineUser);

                            break;
                        // Here the final ranking is stored and flagged but not drawn.
                        case MessageType.CMD_3D_GAME_FINISHED:
                            ResponseData<List<FinalRankUser>> finishedResponse =
                                JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(
                                    args.ServerPacket.Content);

                            topRank.Clear();

                            for (int i = 0; i < finishedResponse.data.Count; i++)
                            {
                                FinalRankUser rankUser = finishedResponse.data[i];

                                topRank.Add(rankUser);
                            }

                            IsTopRank = true;

                            break;
                        case MessageType.CMD_3D_GAME_RANK_LIST:
                            if (args.ServerPacket.Content != null)
                            {
                                ResponseData<List<FinalRankUser>> respData =
                                    JsonUtility
                                        .FromJson<ResponseData<List<FinalRankUser>>>(
                                            args.ServerPacket.Content);
                                rankList.Clear();
                                foreach (FinalRankUser rankUser in respData.data)
                                {
                                    rankList.Add(rankUser);
                                }

                                IsRankList = true;

                                handlerQueue.Enqueue(showRankList);
                            }

                            break;
                        case MessageType.CMD_3D_GAME_ENTRY:
                            ResponseData<EntryGameData> entryResponse =
                                JsonUtility.FromJson<ResponseData<EntryGameData>>(
                                    args.ServerPacket.Content);
                            if (entryResponse != null)
                            {
                                GameDataManager.getInstance().MatchInfo = entryResponse.data.matchInfo;
                                matchTime =
                                    Convert.ToDateTime((string.Format("{0:yyyy-MM-dd}", DateTime.Now) + " " +
                                                        GameDataManager.getInstance().MatchInfo.startTime));

                                if (entryResponse.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(entryResponse.status);
                                    handlerQueue.Enqueue(ShowInfoDialog);
                                    return;
                                }

                                radiaBehaviour.Value = 100;
                                doInit = true;

                                if (entryResponse.data.matchInfo.gameStatus == 0)
                                {
                                    foreach (RankUser rankUser in entryResponse.data.playerList)
                                    {
                                        RankUser new_user = rankUser.Clone() as RankUser;

                                        spawnList.Add(new_user);
                                    }

                                    handlerQueue.Enqueue(spawnPlayers);
                                }
                                else
                                {
                                    lock (addedPlayerList)
                                    {
                                        RankUser currentUser = GameDataManager.getInstance().CurrentPlayer;

                                        foreach (RankUser rankUser in entryResponse.data.playerList)
                                        {
                                            RankUser new_user = rankUser.Clone() as RankUser;

                                            GameDataManager.getInstance().PlayerList.Add(new_user);

                                            GamePlayer newPlayer = new GamePlayer();
                                            newPlayer.user = new_user;
                                            newPlayer.speed = 0f;
                                            newPlayer.steer = 0f;
                                            newPlayer.cadence = 0F;
                                            newPlayer.position = new_user.p;
                                            newPlayer.rotation = new_user.rotation;

                                            // Same open or circular choice as the agent handler,
                                            // except that open-track players are not moved to a
                                            // spawn point here.
                                            if (!IsCircular)
                                            {
                                                newPlayer.currentWaypointIndex = 0;
                                                newPlayer.user.currentWaypointIndex = 0;
                                            }
                                            else
                                            {
                                                newPlayer.currentWaypointIndex =
                                                    new_user.currentWaypointIndex;
                                            }

                                            Debug.Log("CMD_3D_GAME_ENTRY player:" +
                                                      new_user.userId);

                                            if (new_user.p.Equals(Vector3.zero))
                                            {
                                                if (new_user.userId == currentUser.userId)
                                                {
                                                    spawnList.Add(new_user);
                                                }
                                                else
                                                {
                                                    GameDataManager.getInstance().PlayerList.Add(new_user);
                                                }
                                            }
                                            else
                                            {
                                                addedPlayerList.Add(newPlayer);
                                            }
                                        }
                                    }

                                    handlerQueue.Enqueue(AddNewPlayers);

                                    handlerQueue.Enqueue(spawnPlayers);
                                }


                                handlerQueue.Enqueue(initGameData);
                            }


                            break;
                        case MessageType.CMD_GM_GAME_SPAWN:
                            ResponseData<RankUser> spawnResponse =
                                JsonUtility.FromJson<ResponseData<RankUser>>(
                                    args.ServerPacket.Content);
                            if (spawnResponse != null)
                            {
                                if (spawnResponse.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(spawnResponse.status);
                                    handlerQueue.Enqueue(ShowInfoDialog);
                                    return;
                                }

                                if (GameDataManager.getInstance().MatchInfo.matchType != 2)
                                {
                                    if (spawnResponse.data.userId !=
                                        GameDataManager.getInstance().CurrentPlayer.userId)
                                    {
                                    }
                                }
                                else
                                {
                                    RankUser new_user = spawnResponse.data.Clone() as RankUser;

                                    GamePlayer newPlayer = new GamePlayer();
                                    newPlayer.user = new_user;
                                    newPlayer.speed = 0f;
                                    newPlayer.steer = 0f;
                                    newPlayer.cadence = 0F;
                                    newPlayer.position = new_user.p;
                                    newPlayer.rotation = new_user.rotation;
                                    newPlayer.currentWaypointIndex = new_user.currentWaypointIndex;

                                    Debug.Log("CMD_GM_GAME_SPAWN: " + new_user.userId);

                                    lock (addedPlayerList)
                                    {
                                        Debug.Log("CMD_GM_GAME_SPAWN addedPlayerList size:" +
                                                  addedPlayerList.Count);
                                        addedPlayerList.Add(newPlayer);
                                    }

                                    handlerQueue.Enqueue(AddNewLoopPlayers);
                                }
                            }

                            break;
                        case MessageType.CMD_GM_GAME_READY:
                            ResponseData<RankUser> readyResponse =
                                JsonUtility.FromJson<ResponseData<RankUser>>(
                                    args.ServerPacket.Content);
                            if (readyResponse != null)
                            {
                                if (readyResponse.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(readyResponse.status);
                                    handlerQueue.Enqueue(ShowInfoDialog);
                                    return;
                                }

                                if (readyResponse.data.userId !=
                                    GameDataManager.getInstance().CurrentPlayer.userId)
                                {
                                    RankUser new_user = readyResponse.data.Clone() as RankUser;

                                    GameDataManager.getInstance().PlayerList.Add(new_user);

                                    GamePlayer newPlayer = new GamePlayer();
                                    newPlayer.user = new_user;
                                    newPlayer.speed = 0f;
                                    newPlayer.steer = 0f;
                                    newPlayer.cadence = 0F;
                                    newPlayer.position = new_user.p;
                                    newPlayer.rotation = new_user.rotation;
                                    newPlayer.currentWaypointIndex = new_user.currentWaypointIndex;

                                    lock (addedPlayerList)
                                    {
                                        addedPlayerList.Add(newPlayer);
                                    }

                                    handlerQueue.Enqueue(AddNewPlayers);
                                }
                            }

                            break;
                        case MessageType.CMD_3D_GAME_READY:
                            ResponseData<List<RankUser>> readyPlayersResponse =
                                JsonUtility.FromJson<ResponseData<List<RankUser>>>(
                                    args.ServerPacket.Content);
                            if (readyPlayersResponse != null)
                            {
                                if (readyPlayersResponse.status != 1)
                                {
                                    NetworkManager.getInstance().Close();
                                    NetworkErrHandler(readyPlayersResponse.status);
                                    handlerQueue.Enqueue(ShowInfoDialog);
                                    return;
                                }

                                foreach (RankUser rankUser in readyPlayersResponse.data)
                                {
                                    RankUser new_user = rankUser.Clone() as RankUser;

                                    spawnList.Add(new_user);
                                }

                                handlerQueue.Enqueue(spawnPlayers);
                            }

                            break;
                        // New players go into PlayerList and addedPlayerList, and removed ids go
                        // into removePlayers. Nothing is instantiated or destroyed here; the
                        // entries wait until those lists are drained.
                        case MessageType.CMD_GM_GAME_REFRESH_PLAYERS:
                            ResponseData<RefreshData> refreshResponse =
                                JsonUtility.FromJson<ResponseData<RefreshData>>(
                                    args.ServerPacket.Content);

                            if (refreshResponse != null)
                            {
                                RankUser currentUser = GameDataManager.getInstance().CurrentPlayer;

                                lock (addedPlayerList)
                                {
                                    foreach (RankUser rankUser in refreshResponse.data.appened)
                                    {
                                        if (rankUser.userId !=
                                            currentUser.userId)
                                        {
                                            RankUser new_user = rankUser.Clone() as RankUser;

                                            GameDataManager.getInstance().PlayerList.Add(new_user);

                                            GamePlayer newPlayer = new GamePlayer();
                                            newPlayer.user = new_user;
                                            newPlayer.speed = 0f;
                                            newPlayer.steer = 0f;
                                            newPlayer.cadence = 0F;
                                            newPlayer.position = rankUser.p;
                                            newPlayer.rotation = rankUser.rotation;
                                            newPlayer.currentWaypointIndex = rankUser.currentWaypointIndex;

                                            addedPlayerList.Add(newPlayer);
                                            Debug.Log("CMD_GM_GAME_REFRESH_PLAYERS addedPlayerList:" +
                                                      new_user.userId);
                                        }
                                    }
                                }

                                foreach (RankUser rankUser in refreshResponse.data.removed)
                                {
                                    if (rankUser.userId !=
                                        currentUser.userId)
                                    {
                                        RankUser new_user = rankUser.Clone() as RankUser;
                                        removePlayers.Add(new_user.userId + "");
                                    }
                                }
                            }

                            break;
                        // Same three-reply sync sequence as gameSyncTimeHandler, with the
                        // keep-alive start queued instead of called directly.
                        case MessageType.CMD_3D_GAME_SYNC_TIME:
                            ResponseData<SyncTime> syncResponse =
                                JsonUtility.FromJson<ResponseData<SyncTime>>(
                                    args.ServerPacket.Content);
                            syncTimes++;
                            fixedSeconds = syncResponse.data.t3 - syncResponse.data.t1;

                            if (syncTimes >= 3)
                            {
                                EntryGameCMD();
                                handlerQueue.Enqueue(StartTLS);
                            }
                            else
                            {
                                SyncTimeCMD();
                            }

                            break;
                        case MessageType.CMD_GM_GAME_RESTART:
                            handlerQueue.Enqueue(RestartGameProcess);
                            break;
                        case MessageType.CMD_3D_GAME_RANK:
                            if (args.ServerPacket.Content != null)
                            {
                                ResponseData<List<FinalRankUser>> respData =
                                    JsonUtility
                                        .FromJson<ResponseData<List<FinalRankUser>>>(
                                            args.ServerPacket.Content);
                                matchFinalRank.Clear();

                                for (int i = 0; i < respData.data.Count; i++)
                                {
                                    FinalRankUser rankUser = respData.data[i];

                                    matchFinalRank.Add(rankUser);
                                }

                                handlerQueue.Enqueue(showTopRank);
                            }

                            break;
                        case MessageType.CMD_GM_GAME_LOOP_RANK:
                            if (args.ServerPacket.Content != null)
                            {
                                ResponseData<List<FinalRankUser>> respData =
                                    JsonUtility
                                        .FromJson<ResponseData<List<FinalRankUser>>>(
                                            args.ServerPacket.Content);
                                rankList.Clear();
                                foreach (FinalRankUser rankUser in respData.data)
                                {
                                    rankList.Add(rankUser);
                                }

                                IsRankList = true;

                                handlerQueue.Enqueue(showRankList);
                            }

                            break;
                        case MessageType.CMD_3D_GAME_LOOP_FINISHED:
                            ResponseData<LoopRecordsResp> loopResponse =
                                JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(
                                    args.ServerPacket.Content);
                            matchFinalRank.Clear();

                            for (int i = 0; i < loopResponse.data.records.Count; i++)
                            {
                                FinalRankUser rankUser = loopResponse.data.records[i];

                                matchFinalRank.Add(rankUser);
                            }

                            weekRank = loopResponse.data.rank;

                            handlerQueue.Enqueue(ShowBikerLoopRecords);
                            break;
                        case MessageType.CMD_GM_GAME_FINISHED:
                            ResponseData<GameFinishedInfo> gameFinishedResponse =
                                JsonUtility.FromJson<ResponseData<GameFinishedInfo>>(
                                    args.ServerPacket.Content);
                            matchFinalRank.Clear();

                            for (int i = 0; i < gameFinishedResponse.data.ranking.Count; i++)
                            {
                                FinalRankUser rankUser = gameFinishedResponse.data.ranking[i];

                                matchFinalRank.Add(rankUser);
                            }

                            handlerQueue.Enqueue(showTopRank);
                            break;
                        case MessageType.CMD_3D_GAME_RECORDS:
                            ResponseData<LoopRecordsResp> recordsResponse =
                                JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(
                                    args.ServerPacket.Content);
                            matchFinalRank.Clear();

                            for (int i = 0; i < recordsResponse.data.records.Count; i++)
                            {
                                FinalRankUser rankUser = recordsResponse.data.records[i];

                                matchFinalRank.Add(rankUser);
                            }

                            weekRank = recordsResponse.data.rank;

                            handlerQueue.Enqueue(ShowBikerLoopRecords);
                            break;
                    }
                }
                catch (SocketException)
                {
                    handlerQueue.Enqueue(showDisconnectDialog);
                }
                catch (Exception e)
                {
                    Debug.Log("json parse error:" + e.Message);
                    Debug.Log("Failed to serverSocket error." + e.StackTrace);
                }

                break;
        }
    }

    /// <summary>
    /// Unlike most requests, this one carries its fields as JSON content rather than a binary body.
    /// </summary>
    void GameReadyAction()
    {
        NetPackage readyPackage = new NetPackage();
        readyPackage.Header = 0xBD;
        readyPackage.SessionId = SessionId;
        readyPackage.MessageId = DateTime.Now.Millisecond;
        readyPackage.MessageType = (int) MessageType.CMD_3D_GAME_READY;
        readyPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        Game3DDataReq req = new Game3DDataReq();
        req.MatchId = GameDataManager.getInstance().MatchID;
        req.Speed = 0;
        req.Cadence = 0;
        req.Steer = 0;

        readyPackage.Content = JsonUtility.ToJson(req);

        readyPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(readyPackage.netPackageBytes());
    }

    /// <summary>
    /// The body is the local time as an 8-byte millisecond Unix timestamp.
    /// </summary>
    void SyncTimeCMD()
    {
        NetPackage syncPackage = new NetPackage();
        syncPackage.Header = 0xBD;
        syncPackage.SessionId = SessionId;
        syncPackage.MessageId = DateTime.Now.Millisecond;
        syncPackage.MessageType = (int) MessageType.CMD_3D_GAME_SYNC_TIME;
        syncPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] bb = new byte[8];

        NetPackage.writeInt64(GetUnixTimestamp(), bb, 0);
        syncPackage.ByteData = bb;

        syncPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(syncPackage.netPackageBytes());
    }

    /// <summary>
    /// A tick is 100 ns, so dividing by 10,000 gives milliseconds. For example, 1.5 s after the
    /// epoch is 15,000,000 ticks, which gives 1500.
    /// </summary>
    public long GetUnixTimestamp()
    {
        DateTime epoch = new DateTime(1970,1,1);
        return (DateTime.UtcNow.Ticks - epoch.Ticks) / 10000;//除10000调整为13位UnixTime（毫秒），为10位（秒）
    }

    /// <summary>
    /// The JSON content carries the match id, the role and the device list. RestartGameProcess also
    /// calls this to rejoin after a restart.
    /// </summary>
    void EntryGameCMD()
    {
        NetPackage entryPackage = new NetPackage();
        entryPackage.Header = 0xBD;
        entryPackage.SessionId = SessionId;
        entryPackage.MessageId = DateTime.Now.Millisecond;
        entryPackage.MessageType = (int) MessageType.CMD_3D_GAME_ENTRY;
        entryPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        Game3DDataReq req = new Game3DDataReq();
        req.MatchId = GameDataManager.getInstance().MatchID;
        req.Speed = 0;
        req.Cadence = 0;
        req.Steer = 0;
        req.playType = roleType;
        req.devices = GameDataManager.getInstance().Devices;

        entryPackage.Content = JsonUtility.ToJson(req);

        entryPackage.populateNetPackage();

        if (radiaBehaviour != null)
        {
            radiaBehaviour.Value = 80;
        }

        NetworkManager.getInstance()
            .SendServerMessage(entryPackage.netPackageBytes());
    }

    /// <summary>
    /// Sends one 88-byte state report, in the layout noted in Start. It sends nothing before the
    /// start, after the finish, without a local bike, or in single play.
    /// </summary>
    public void SendUserData()
    {
        if (!IsRaceStarted || bikeScript == null)
        {
            return;
        }

        if (IsRaceFinished)
        {
            return;
        }

        if (playType == PlayType.Single)
        {
            return;
        }

        gameDataPackage.Header = 0xBD;
        gameDataPackage.SessionId = SessionId;
        gameDataPackage.MessageId = DateTime.Now.Millisecond;
        gameDataPackage.MessageType = 603;
        gameDataPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        // Taken from the local bike so the waypoint index written below comes from its GamePlayer.
        RouteManager route = currentBiker.GetComponent<RouteManager>();

        byte[] data = gameDataPackage.ByteData;

        int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, data, 0);

        offset = NetPackage.writeFloat(GameDataManager.getInstance().Speed, data, offset);

        offset = NetPackage.writeFloat(GameDataManager.getInstance().Cadence, data, offset);

        offset = NetPackage.writeFloat(bikeScript.steer, data, offset);

        offset = NetPackage.writeFloat(racerDistance, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.z, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.z, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.w, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.z, data, offset);

        offset = NetPackage.writeInt32(route.gamePlayer.currentWaypointIndex, data, offset);

        offset = NetPackage.writeInt32(GameDataManager.getInstance().Heart, data, offset);

        offset = NetPackage.writeFloat(RaceTime, data, offset);

        offset = NetPackage.writeInt32(GameDataManager.getInstance().Power, data, offset);

        offset = NetPackage.writeFloat(currentGamePlayer.user.loopTime, data, offset);

        // Timestamp in server-corrected milliseconds.
        offset = NetPackage.writeInt64(GetUnixTimestamp() + fixedSeconds, data, offset);

        // Keeps the shared player record in step with what was just sent.
        GameDataManager.getInstance().CurrentPlayer.raceTime = RaceTime;
        GameDataManager.getInstance().CurrentPlayer.distance = racerDistance;

        gameDataPackage.populateNetPackage();

        // The package is written into the reusable 107-byte buffer rather than a new array.
        gameDataPackage.netPackageBytes(dataPackage);

        NetworkManager.getInstance()
            .SendServerMessage(dataPackage);
    }

    /// <summary>
    /// Reports the spawn position once after spawnPlayers. The first 64 bytes match SendUserData,
    /// followed by the way manager index, so 68 bytes in total. Observers send nothing.
    /// </summary>
    private void SendUserPosition()
    {
        if (roleType == 2)
        {
            return;
        }

        gameDataPackage.Header = 0xBD;
        gameDataPackage.SessionId = SessionId;
        gameDataPackage.MessageId = DateTime.Now.Millisecond;
        gameDataPackage.MessageType = 622;
        gameDataPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        RouteManager route = currentBiker.GetComponent<RouteManager>();

        byte[] data = gameDataPackage.ByteData;

        int offset = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, data, 0);

        offset = NetPackage.writeFloat(GameDataManager.getInstance().Speed, data, offset);

        offset = NetPackage.writeFloat(GameDataManager.getInstance().Cadence, data, offset);

        offset = NetPackage.writeFloat(bikeScript.steer, data, offset);

        offset = NetPackage.writeFloat(racerDistance, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.position.z, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.z, data, offset);

        offset = NetPackage.writeFloat(currentBiker.rotation.w, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.x, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.y, data, offset);

        offset = NetPackage.writeFloat(currentBiker.forward.z, data, offset);

        offset = NetPackage.writeInt32(route.gamePlayer.currentWaypointIndex, data, offset);

        offset = NetPackage.writeInt32(route.wayManagerIndex, data, offset);

        gameDataPackage.populateNetPackage();

        gameDataPackage.netPackageBytes(dataPackage);

        NetworkManager.getInstance()
            .SendServerMessage(dataPackage);
    }

    /// <summary>
    /// A gameStatus of 1 goes straight to the countdown. A status of 0 shows the time until the
    /// start, and under startModel 2 shows the start button only to the match creator. The rank
    /// title also depends on whether the match type is 2.
    /// </summary>
    private void ShowMatchInfo()
    {
        Debug.Log("ShowMatchInfo++++++++++++++++++++++");

        MatchInfo matchInfo = GameDataManager.getInstance().MatchInfo;

        if (matchInfo.gameStatus == 1)
        {
            showCountDownTime = true;
            startTimer.gameObject.SetActive(true);
            MatchTimeRemind.gameObject.SetActive(false);

            gameStarted = true;
        }
        else if (matchInfo.gameStatus == 0)
        {
            showMatchTime = true;
            startTimer.gameObject.SetActive(false);
            MatchTimeRemind.gameObject.SetActive(true);

            Debug.Log("ShowMatchInfo2++++++++++++++++++++++");

            if (matchInfo.startModel == 2)
            {
                Debug.Log("ShowMatchInfo3++++++++++++++++++++++");

                if (matchInfo.userId == GameDataManager.getInstance().CurrentPlayer.userId)
                {
                    Debug.Log("ShowMatchInfo4++++++++++++++++++++++");
                    startGameBtn.gameObject.SetActive(true);

                    Debug.Log("ShowMatchInfo5 " + startGameBtn);
                }
            }
            else
            {
                Debug.Log("ShowMatchInfo6++++++++++++++++++++++");

                startGameBtn.gameObject.SetActive(false);
            }
        }
        else
        {
            //比赛结束了
        }

        if (matchInfo.matchType != 2)
        {
            topRankTitleText.text = "实时排名";
        }
        else
        {
            topRankTitleText.text = "本周单圈排名";
        }
    }

    /// <summary>
    /// Loop players are all placed on spawn point 0 before spawning and added to PlayerList. The
    /// list is then cleared under the same lock.
    /// </summary>
    public void AddNewLoopPlayers()
    {
        lock (addedPlayerList)
        {
            int size = addedPlayerList.Count;

            for (int i = 0; i < size; i++)
            {
                GamePlayer gamePlayer =
                    (GamePlayer) addedPlayerList[i];

                gamePlayer.user.p = m_SPItems[0].position;
                gamePlayer.user.rotation = m_SPItems[0].rotation;

                Debug.Log("add loop player:" + gamePlayer.user.nickname);
                GameDataManager.getInstance().PlayerList.Add(gamePlayer.user);

                addPlayer(gamePlayer.user, gamePlayer.steer, gamePlayer.speed, gamePlayer.cadence);
            }

            Debug.Log("addedPlayerList size: " + addedPlayerList.Count);
            addedPlayerList.Clear();

            Debug.Log("**addedPlayerList size: " + addedPlayerList.Count);
        }
    }

    /// <summary>
    /// Spawns each queued player at the position it arrived with, adds it to PlayerList and clears
    /// the queue, all under one lock.
    /// </summary>
    public void AddNewPlayers()
    {
        lock (addedPlayerList)
        {
            int size = addedPlayerList.Count;

            for (int i = 0; i < size; i++)
            {
                GamePlayer gamePlayer =
                    (GamePlayer) addedPlayerList[i];

                Debug.Log("add player:" + gamePlayer.user.nickname);
                GameDataManager.getInstance().PlayerList.Add(gamePlayer.user);

                addPlayer(gamePlayer.user, gamePlayer.steer, gamePlayer.speed, gamePlayer.cadence);
            }

            addedPlayerList.Clear();

            Debug.Log("#######addedPlayerList size: " + addedPlayerList.Count);
        }
    }

    /// <summary>
    /// The match creator's manual start. The button hides first so a second press cannot send
    /// another start package.
    /// </summary>
    public void StartGameAction()
    {
        startGameBtn.gameObject.SetActive(false);

        NetPackage startPackage = new NetPackage();
        startPackage.Header = 0xBD;
        startPackage.SessionId = SessionId;
        startPackage.MessageId = DateTime.Now.Millisecond;
        startPackage.MessageType = 601;
        startPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[4];
        NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        startPackage.ByteData = sd;

        startPackage.populateNetPackage();

        NetworkManager.getInstance()
            .SendServerMessage(startPackage.netPackageBytes());
    }

    /// <summary>
    /// Asks the server to restart the match. The server's restart message then runs
    /// RestartGameProcess.
    /// </summary>
    public void RestartGame()
    {
        reStartGameBtn.gameObject.SetActive(false);

        NetPackage restartPackage = new NetPackage();
        restartPackage.Header = 0xBD;
        restartPackage.SessionId = SessionId;
        restartPackage.MessageId = DateTime.Now.Millisecond;
        restartPackage.MessageType = 621;
        restartPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[4];
        NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        restartPackage.ByteData = sd;

        restartPackage.populateNetPackage();

        NetworkManager.getInstance()
            .SendServerMessage(restartPackage.netPackageBytes());
    }

    /// <summary>
    /// Samples a spline through the numbered waypoint children into a container of numbered points,
    /// appends the finish point, sums the distances into RaceLength and aims each point at the
    /// next. Fewer than two waypoints, or no finish point, stops it early.
    /// </summary>
    private void CreateDistanceMeasurementTransforms()
    {
        if (Waypoints == null)
        {
            return;
        }

        DistanceTransformContainer = new GameObject();
        DistanceTransformContainer.name = "_DistanceContainer";

        Transform[] waypoints =
            GetChildTransforms(Waypoints.transform);

        if (waypoints.Length < 2)
        {
            return;
        }

        // At least one sample per waypoint, so a density of 5 with 8 waypoints becomes 8.
        if (DistancePointDensity < waypoints.Length)
        {
            DistancePointDensity = waypoints.Length;
        }

        SplineInterpolator interpolator =
            GetComponent<SplineInterpolator>();

        SetupSplineInterpolator(interpolator, waypoints);

        interpolator.StartInterpolation(null, false,
            eWrapMode.ONCE);

        // Spline times run from 0 to 5 to match wrapValue in SetupSplineInterpolator. With a
        // density of 5, samples fall at times 0, 1, 2, 3 and 4.
        for (int i = 0; i <= DistancePointDensity - 1; i++)
        {
            float length =
                i * 5 / DistancePointDensity;

            Vector3 vector =
                interpolator.GetHermiteAtTime(length);

            GameObject newDPoint = new GameObject();
            // Names are numbers, zero-padded below 10, because the sorts below parse them as
            // integers; a name that does not parse throws FormatException.
            if (i < 10)
            {
                newDPoint.name = "0" + i;
            }
            else
            {
                newDPoint.name = "" + i;
            }

            newDPoint.transform.parent =
                DistanceTransformContainer.transform;

            newDPoint.transform.localPosition = vector;
        }

        if (FinishPoint != null)
        {
            GameObject newFDPoint = new GameObject();

            // The finish point is named after the density so it sorts last. A non-whole density
            // such as 5.5 would yield a name the integer sort cannot parse.
            newFDPoint.name = "" + DistancePointDensity;

            newFDPoint.transform.parent =
                DistanceTransformContainer.transform;

            newFDPoint.transform.localPosition =
                FinishPoint.transform.position;
            newFDPoint.transform.localRotation =
                FinishPoint.transform.rotation;
        }
        else
        {
            Debug.LogWarning(
                "RGK WARNING\r\nFinishPoint is missing");
            return;
        }

        DistanceMeasurementObjects =
            GetChildTransforms(
                DistanceTransformContainer.transform);

        // Adds consecutive pairs (0,1) through (n-2,n-1). Points at 0, 10 and 25 along a line give
        // 10 + 15 = 25.
        for (int i = 0; i < DistanceMeasurementObjects.GetUpperBound(0);
            i++)
        {
            if (i < DistanceMeasurementObjects.GetUpperBound(0) &&
                i !=
                DistanceMeasurementObjects.GetUpperBound(0))
            {
                RaceLength +=
                    Vector3.Distance(
                        DistanceMeasurementObjects[i].transform
                            .position,
                        DistanceMeasurementObjects[i + 1].transform
                            .position);
            }
        }

        FixDistancePointRotations(DistanceTransformContainer);

        Debug.Log("Race Length:" + RaceLength);
    }

    /// <summary>
    /// Sorts the container's children by name parsed as Int16, which throws OverflowException for
    /// names above 32767, and turns each point toward its successor.
    /// </summary>
    public static void FixDistancePointRotations(
        GameObject DistancePointContainer)
    {
        List<Component> array = new List<Component>(
            DistancePointContainer.gameObject
                .GetComponentsInChildren(typeof(Transform)));

        List<Transform> transforms = new List<Transform>();

        foreach (Component o in array)
        {
            transforms.Add((Transform) o);
        }

        transforms.Remove(DistancePointContainer.gameObject.transform);

        transforms.Sort(delegate(Transform a, Transform b)
        {
            Int16 ia = Convert.ToInt16(a.name);
            Int16 ib = Convert.ToInt16(b.name);

            return ia.CompareTo(ib);
        });
        Transform[] children = transforms.ToArray();
        for (int i = 0; i < children.Length - 1; i++)
        {
            if (children[i + 1] != null)
            {
                children[i].transform.LookAt(
                    children[i + 1].transform);
            }

            if (i == children.Length - 1)
            {
                children[i].transform.LookAt(
                    children[1].transform);
            }
        }
    }

    /// <summary>
    /// Open spline in NODE mode: step = 5 / (n - 1), so with five waypoints they sit at times 0,
    /// 1.25, 2.5, 3.75 and 5.
    /// </summary>
    private void SetupSplineInterpolator(
        SplineInterpolator interp, Transform[] trans)
    {
        bool isClosed = false;
        float wrapValue = 5f;
        eOrientationMode mode = eOrientationMode.NODE;

        interp.Reset();
        float step = isClosed
            ? wrapValue / trans.Length
            : wrapValue / (trans.Length - 1);
        int cnt = 0;
        for (; cnt < trans.Length; cnt++)
        {
            if (mode == eOrientationMode.NODE)
                interp.AddPoint(trans[cnt].position,
                    trans[cnt].rotation, step * cnt, new Vector2(0, 1));
            else if (mode == eOrientationMode.TANGENT)
            {
                Quaternion rot;
                if (cnt != trans.Length - 1)
                {
                    rot = Quaternion.LookRotation(
                        trans[cnt + 1].position - trans[cnt].position,
                        trans[cnt].up);
                }
                else
                {
                    if (isClosed)
                    {
                        rot = Quaternion.LookRotation(
                            trans[0].position - trans[cnt].position,
                            trans[cnt].up);
                    }
                    else
                    {
                        rot = trans[cnt].rotation;
                    }
                }
                interp.AddPoint(trans[cnt].position, rot, step * cnt,
                    new Vector2(0, 1));
            }
        }
        if (isClosed) interp.SetAutoCloseMode(step * cnt);
    }

    /// <summary>
    /// Returns every active descendant, not only direct children, sorted by name parsed as an int.
    /// A null root gives an empty array.
    /// </summary>
    private Transform[] GetChildTransforms(
        Transform RootTransform)
    {
        if (RootTransform == null)
        {
            return new Transform[0];
        }

        List<Component> array =
            new List<Component>(RootTransform
                .GetComponentsInChildren(typeof(Transform)));

        List<Transform> transforms = new List<Transform>();

        foreach (Component o in array)
        {
            transforms.Add((Transform) o);
        }

        transforms.Remove(RootTransform.transform);

        transforms.Sort(delegate(Transform a, Transform b)
        {
            int ia = Convert.ToInt32(a.name);
            int ib = Convert.ToInt32(b.name);

            return ia.CompareTo(ib);
        });

        return transforms.ToArray();
    }

    /// <summary>
    /// Fetches the match notice over HTTP with the match id in the query and shows the response
    /// text as it is.
    /// </summary>
    IEnumerator loadNotice()
    {
        WWW www =
            new WWW(
                webURL + "?t=getMessage=" +
                GameDataManager.getInstance().MatchID);

        yield return www;

        if (www.isDone)
        {
            notice.GetComponent<Text>().text = www.text;
        }
    }

    /// <summary>
    /// Connects to the local device link, whose config message drives everything that follows.
    /// </summary>
    private void connectToClient()
    {
        Debug.Log("connectToClient");
        NetworkManager.getInstance().ClientConnect(clientIP, clientPort);
    }

    /// <summary>
    /// Connects through the agent, whose callbacks were set up in Start. reconnect uses
    /// NetworkManager directly instead.
    /// </summary>
    private void connectToServer()
    {
        agent.ConnectToServer(serverIP, serverPort);
        Debug.Log("server ip:" + serverIP);
        Debug.Log("connecting port:" + serverPort);
    }

    private void initNetwork()
    {
        Debug.Log("initNetwork");

        connectToClient();
    }

    /// <summary>
    /// Runs after players are spawned: it shows the match state, loads the rank list at once for
    /// type 2 matches, and starts the notice download and the loading-screen finish.
    /// </summary>
    private void initGameData()
    {
        matchDataInited = true;

        ShowMatchInfo();

        if (GameDataManager.getInstance().MatchInfo.matchType == 2)
        {
            loadTopRank();
        }

        StartCoroutine(loadNotice());

        StartCoroutine(initCompleted());
    }

    /// <summary>
    /// After a second it completes the progress bar and plays the loading panel's exit animation.
    /// Single rides then start immediately; network rides only build the graph and wait for the
    /// server's start message.
    /// </summary>
    IEnumerator initCompleted()
    {
        yield return new WaitForSeconds(1f);

        radiaBehaviour.Value = 100;

        Animator anim = LoadingPane.GetComponent<Animator>();
        anim.SetBool("anim", true);

        radiaBehaviour.gameObject.SetActive(false);

        if (playType == PlayType.Single)
        {
            showMatchTime = false;
            startMatch();
        }
        else
        {
            InitMilesGraph();
        }
    }

    /// <summary>
    /// Switches from waiting to countdown, starts rank loading and builds the distance graph. The
    /// graph needs currentBiker, so the local bike must already be spawned.
    /// </summary>
    private void startMatch()
    {
        startTimer.gameObject.SetActive(true);

        MatchTimeRemind.gameObject.SetActive(false);

        gameStarted = true;
        showCountDownTime = true;

        showMatchTime = false;
        loadTopRank();

        InitMilesGraph();
    }

    private void showDialog()
    {
        networkDialog.SetActive(true);
    }

    private void showDisconnectDialog()
    {
        networkDialog.SetActive(true);
    }

    private void dismissDisconnectDialog()
    {
        networkDialog.SetActive(false);
    }

    private void showCloseDialog()
    {
        closeDialog.SetActive(true);
    }

    private void ShowInfoDialog()
    {
        infoDialogObj.showDialog("提示", NetworkErr);
    }

    private void reconnectServer()
    {
        connectToServer();
    }

    /// <summary>
    /// Single ride: the local user is placed at the inspector-set position and spawned with no
    /// server involved.
    /// </summary>
    private void addSinglePlayer()
    {
        RankUser singlePlayer =
            GameDataManager.getInstance().CurrentPlayer;
        singlePlayer.p = singlePlayerPosition;
        singlePlayer.rotation = singlePlayerRotation;
        singlePlayer.currentWaypointIndex = 0;

        spawnList.Add(singlePlayer);

        spawnPlayers();

        initGameData();
    }

    /// <summary>
    /// Sends the exit package, then either reports and quits (type 2), quits now (observer), or
    /// quits after a second on an open track. On a circular track only the server's exit message,
    /// handled by gameExitHandler or CMD_3D_GAME_EXIT, quits the app.
    /// </summary>
    protected void ExitMatch()
    {
        NetPackage exitPackage = new NetPackage();
        exitPackage.Header = 0xBD;
        exitPackage.SessionId = SessionId;
        exitPackage.MessageId = DateTime.Now.Millisecond;
        exitPackage.MessageType = (int) MessageType.CMD_3D_GAME_EXIT;
        exitPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
        byte[] sd = new byte[4];
        NetPackage.writeInt32(
            GameDataManager.getInstance().MatchID, sd, 0);
        exitPackage.ByteData = sd;
        exitPackage.populateNetPackage();
        NetworkManager.getInstance()
            .SendServerMessage(exitPackage.netPackageBytes());

        if (GameDataManager.getInstance().MatchInfo.matchType == 2)
        {
            StartCoroutine(ReportGameResult(true));
        }
        else
        {
            if (roleType == 2)
            {
                CloseNetworkAndQuit();
            }
            else
            {
                if (!IsCircular)
                {
                    StartCoroutine(CloseNetworkAndQuitLater());
                }
            }
        }
    }

    /// <summary>
    /// iOS loads scene 0 and then calls the native exit; Android calls into its activity; every
    /// other platform quits Unity.
    /// </summary>
    protected void CloseNetworkAndQuit()
    {
        NetworkManager.getInstance().Close();

        if (Application.isMobilePlatform && Application.platform ==
            RuntimePlatform.IPhonePlayer)
        {
            SceneManager.LoadSceneAsync(0);
            _iosExit();
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            androidExit();
        }
        else
        {
            Application.Quit();
        }
    }

    protected IEnumerator CloseNetworkAndQuitLater()
    {
        yield return new WaitForSeconds(1f);

        NetworkManager.getInstance().Close();

        if (Application.isMobilePlatform && Application.platform ==
            RuntimePlatform.IPhonePlayer)
        {
            SceneManager.LoadSceneAsync(0);
            _iosExit();
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            androidExit();
        }
        else
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Single rides report the result before exiting; network rides go through ExitMatch.
    /// </summary>
    public void CloseAppAction()
    {
        if (playType == PlayType.Single)
        {
            StartCoroutine(ReportGameResult(true));
        }
        else
        {
            ExitMatch();
        }
    }

    public void reconnect()
    {
        NetworkManager.getInstance()
            .ServerConnect(serverIP, serverPort);
    }

    /// <summary>
    /// Spawns every queued user on a spawn point, then sends the position report in network play.
    /// </summary>
    private void spawnPlayers()
    {
        try
        {
            Debug.Log("spawnPlayers count " + spawnList.Count);
            for (int i = 0; i < spawnList.Count; i++)
            {
                RankUser user = (RankUser) spawnList[i];

                Debug.Log("spawnPlayers name: " + user.nickname);

                RankUser new_user = user.Clone() as RankUser;

                GameDataManager.getInstance().PlayerList.Add(new_user);

                // Needs six spawn points: slots repeat every six, so the seventh user (index 6)
                // reuses slot 0. If there are fewer points, the index throws, the catch logs it,
                // and finally drops the rest of the queue.
                Transform spawnPoint = m_SPItems[i % 6];

                new_user.rotation = spawnPoint.rotation;
                new_user.forward = spawnPoint.forward;

                new_user.currentWaypointIndex = 0;

                new_user.p = spawnPoint.position;

                addPlayer(new_user, 0, 0, 0);
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.StackTrace);
        }
        finally
        {
            spawnList.Clear();
        }

        playerInited = true;

        if (playType == PlayType.Network)
        {
            SendUserPosition();
        }
    }

    /// <summary>
    /// The slot is the new PlayerList size modulo the spawn point count. With three players listed
    /// and six points, the fourth player gets slot 4. An empty spawn list divides by zero.
    /// </summary>
    private void appendSpawnPlayer(RankUser u)
    {
        Debug.Log("appendSpawnPlayer : " + u.nickname);

        RankUser new_user = u.Clone() as RankUser;

        GameDataManager.getInstance().PlayerList.Add(new_user);

        Transform spawnPoint =
            m_SPItems[GameDataManager.getInstance().PlayerList.Count %
                      m_SPItems.Count];

        new_user.p = spawnPoint.position;
        new_user.rotation = spawnPoint.rotation;
        new_user.forward = spawnPoint.forward;
        new_user.currentWaypointIndex = 0;

        addPlayer(new_user, 0, 0, 0);
    }

    /// <summary>
    /// Reads spawn points once from the SpawnPoints object's manager, in the order its
    /// GetWaypointItems returns them.
    /// </summary>
    private void GetSpawnpoints()
    {
        SpawnPointManager spManager = GameObject
            .Find("SpawnPoints")
            .GetComponent<SpawnPointManager>();

        m_SPItems = new List<Transform>();

        foreach (SpawnPointItem spItem in spManager.GetWaypointItems())
            m_SPItems.Add(spItem.transform);
    }

    /// <summary>
    /// Single rides quit by platform; network rides go through ExitMatch.
    /// </summary>
    private void closeApp()
    {
        if (playType == PlayType.Single)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                NetworkManager.getInstance().Close();

                SceneManager.LoadSceneAsync(0);
                _iosExit();
            }
            else if (Application.platform == RuntimePlatform.Android)
            {
                androidExit();
            }
            else
            {
                NetworkManager.getInstance().Close();
                Application.Quit();
            }
        }
        else
        {
            ExitMatch();
        }
    }

    public void cancleCloseApp()
    {
        closeDialog.SetActive(false);
    }

    /// <summary>
    /// Quits without telling the server. On iOS it waits for scene 0 to finish loading before the
    /// native exit.
    /// </summary>
    public void closeAppWithoutNetwork()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            NetworkManager.getInstance().Close();

            StartCoroutine(ExitiOSScene());
        }
        else if (Application.platform == RuntimePlatform.Android)
        {
            androidExit();
        }
        else
        {
            NetworkManager.getInstance().Close();

            Application.Quit();
        }
    }

    /// <summary>
    /// Becomes a racer and connects; the server's ACK then starts the sync and entry sequence.
    /// </summary>
    public void EntryWithRacer()
    {
        roleType = 1;

        connectToServer();

        roleSelector.gameObject.SetActive(false);
    }

    public void EntryWithOb()
    {
        roleType = 2;
        connectToServer();
        roleSelector.gameObject.SetActive(false);
    }

    public void ShowRoleSelector()
    {
        roleSelector.gameObject.SetActive(true);
    }

    /// <summary>
    /// Called once the device link has configured the ride. Network play joins as a racer; single
    /// play queues the local spawn for the next drain of handlerQueue.
    /// </summary>
    public void DeviceConnected()
    {
        if (playType == PlayType.Network)
        {
            EntryWithRacer();
        }
        else
        {
            doInit = true;
            handlerQueue.Enqueue(addSinglePlayer);
        }
    }

    /// <summary>
    /// Deletes every queued id, then clears the list while holding its lock.
    /// </summary>
    public void RemovePlayers()
    {
        lock (removePlayers)
        {
            int size = removePlayers.Count;

            for (int i = 0; i < size; i++)
            {
                DeletePlayer((string) removePlayers[i]);
            }

            removePlayers.Clear();
        }
    }

    /// <summary>
    /// Statuses -1 to -4 map to match-already-started, match-over, match-officially-started and
    /// match-full texts, -20 to an init-failed, please-reopen text, and any other value to
    /// network-connection-failed.
    /// </summary>
    public void NetworkErrHandler(int status)
    {
        if (status == -1)
        {
            NetworkErr = "比赛已经开始";
        }
        else if (status == -2)
        {
            NetworkErr = "比赛已经结束";
        }
        else if (status == -3)
        {
            NetworkErr = "比赛已经正式开始";
        }
        else if (status == -4)
        {
            NetworkErr = "比赛人数已满";
        }
        else if (status == -20)
        {
            NetworkErr = "初始化失败，请重新打开";
        }
        else
        {
            NetworkErr = "网络连接失败";
        }
    }

    /// <summary>
    /// Destroys every model and beacon, resets race state, panels and the countdown to their
    /// pre-race values, then sends a fresh entry request so the server's reply spawns everyone
    /// again.
    /// </summary>
    public void RestartGameProcess()
    {
        foreach (GamePlayer gamePlayer in playerTable.Values)
        {
            Destroy(gamePlayer.transform.gameObject);

            if (gamePlayer.beacon != null)
            {
                Destroy(gamePlayer.beacon.gameObject);
            }
        }

        GameDataManager.getInstance().PlayerList.Clear();

        playerTable.Clear();

        RaceTime = 0;
        racerDistance = 0;
        IsRaceStarted = false;
        IsRaceFinished = false;
        gameStarted = false;
        showCountDownTime = false;
        showMatchTime = false;

        gameInfoPanel.gameObject.SetActive(true);
        rankUserListPanel.gameObject.SetActive(true);
        gameOver.gameObject.SetActive(false);

        rankUserController.Clear();

        dashboard.CleanData();

        if (gameResultData != null)
        {
            gameResultData.gameObject.SetActive(false);
        }

        bikeScript = null;

        waitingCounter = 5;

        gameFinishedShow = false;
        topRank.Clear();

        TopRankControl finishedRankScript =
            finishedRankGrid.GetComponent<TopRankControl>();
        finishedRankScript.removeAllObj();

        rankList.Clear();
        topRankController2.removeAllObj();

        EntryGameCMD();
    }

    /// <summary>
    /// Observer only: it points the camera at the chosen rider, highlights the row and moves the
    /// highlight from the previous row. It returns false when the user is a racer or the rider is
    /// not spawned.
    /// </summary>
    public bool ChangeOb(RankUserItem item, RankUser user)
    {
        if (roleType == 2)
        {
            GamePlayer g = (GamePlayer) playerTable[user.userId + ""];

            if (g != null)
            {
                mainCameraScript.target = g.transform;
                mainCameraScript.setPlayerCamera();

                if (lastSelectedObPlayer != null)
                {
                    lastSelectedObPlayer.backgroundImage.sprite = null;
                }

                item.backgroundImage.sprite =
                    Resources.Load<Sprite>("image_player");

                lastSelectedObPlayer = item;

                selectedObPlayer = g;
                rankUserController.CurrentPlayer(selectedObPlayer.user.userId);
                rankUserController.updateDistance();

                selectedObTransform = g.transform;

                RouteManager route = g.transform.GetComponent<RouteManager>();
                raceTotalDistance = route.calRaceDistance();

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any click on the info dialog closes the connection and quits, since the dialog only reports
    /// fatal network or entry errors.
    /// </summary>
    public void OnInfoDialogClicked(object sender, InfoDialog.InfoDialogEventArgs args)
    {
        CloseNetworkAndQuit(); 
    }

    /// <summary>
    /// The dialog is built once and cached in gameResultData, and its button listeners are added
    /// only then. showCancel true gives the mid-race stats form; false gives the end-of-race form,
    /// where the restart button is shown only to the match creator.
    /// </summary>
    private void ShowGameDataInfo(bool showCancel = true)
    {
        if (gameResultData == null)
        {
            GameObject canvas = GameObject.Find("Canvas");

            GameObject dialog =
                Instantiate(gameOverPrefab, canvas.transform);

            RectTransform dialogTransform = (RectTransform) dialog.transform;

            dialogTransform.anchoredPosition = new Vector2(0.5f, 0.5f);
            dialogTransform.anchoredPosition3D = new Vector3(0.5f, 0.5f, 0);
            dialogTransform.sizeDelta = new Vector2(1669, 955);
            dialogTransform.localScale = new Vector3(1, 1, 1);

            GameResultDialog script =
                dialog.GetComponent<GameResultDialog>();

            gameResultData = dialogTransform;

            script.exitBtn.onClick.AddListener(delegate
            {
                CloseAppAction();
            });

            script.restartBtn.onClick.AddListener(delegate
            {
                RestartGame();

                gameResultData.gameObject.SetActive(false);

                SpeedZeroTime = 0;
                SpeedZeroStatus = false;
            });

            script.cancelBtn.onClick.AddListener(delegate
            {
                gameResultData.gameObject.SetActive(false);

                SpeedZeroTime = 0;
                SpeedZeroStatus = false;
            });

            if (GameDataManager.getInstance().MatchID != 0)
            {
                if (GameDataManager.getInstance().CurrentPlayer.userId ==
                    GameDataManager.getInstance().MatchInfo.userId)
                {
                    script.restartBtn.gameObject.SetActive(true);
                }
                else
                {
                    script.restartBtn.gameObject.SetActive(false);
                }
            }
            else
            {
                script.restartBtn.gameObject.SetActive(false);
            }

            script.fillGameResult(MatchJudge.getInstance().MainPlayer); 
        }
        else
        {
            gameResultData.gameObject.SetActive(true);

            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            script.fillGameResult(MatchJudge.getInstance().MainPlayer);
        }

        if (showCancel)
        {
            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            script.cancelBtn.gameObject.SetActive(true);
            script.restartBtn.gameObject.SetActive(false);
            script.titleText.text = "比赛数据";


            // Listeners are reset so the exit button triggers CloseAppAction only once per press.
            script.exitBtn.onClick.RemoveAllListeners();
            script.exitBtn.onClick.AddListener(delegate
            {
                CloseAppAction();
            });

            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                script.listTitleText.text = "排名";
            }
            else
            {
                script.listTitleText.text = "历史成绩";
            }
        }
        else
        {
            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            script.cancelBtn.gameObject.SetActive(false);
            script.restartBtn.gameObject.SetActive(false);
            script.titleText.text = "比赛结束";

            if (GameDataManager.getInstance().MatchID != 0)
            {
                if (GameDataManager.getInstance().CurrentPlayer.userId ==
                    GameDataManager.getInstance().MatchInfo.userId)
                {
                    script.restartBtn.gameObject.SetActive(true);
                }
                else
                {
                    script.restartBtn.gameObject.SetActive(false);
                }
            }
            else
            {
                script.restartBtn.gameObject.SetActive(false);
            }

            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                script.listTitleText.text = "排名列表";
            }
            else
            {
                script.listTitleText.text = "历史成绩";
            }
        }

        // The mid-race form starts live rank polling for non-type-2 matches and asks once for
        // records in type 2 matches.
        if (showCancel)
        {
            if (GameDataManager.getInstance().MatchInfo.matchType != 2)
            {
                RepeatRefreshBikerParkRank(true);
            }
            else
            {
                PlayerBikerParkRecords();
            }
        }
        else
        {
        }
    }

    /// <summary>
    /// Hides the dialog and stops both rank pollers, so no rank requests continue while it is
    /// hidden.
    /// </summary>
    private void HideGameDataInfo()
    {
        if (gameResultData != null)
        {
            gameResultData.gameObject.SetActive(false);

            RepeatRefreshMatchRank(false);
            RepeatRefreshBikerParkRank(false);
        }
    }

    /// <summary>
    /// Ticked once per second. The fourth consecutive second at zero device speed opens the stats
    /// dialog; any speed after that closes it and resets the count.
    /// </summary>
    private void CheckPlayerSpeedZero()
    {
        if (bikeScript == null)
        {
            return;
        }

        if (IsRaceFinished)
        {
            return;
        }

        if (bikeScript.deviceSpeed <= 0)
        {
            SpeedZeroTime++;
            if (SpeedZeroTime > 3 && !SpeedZeroStatus)
            {
                ShowGameDataInfo();
                SpeedZeroStatus = true;
            }
        }
        else
        {
            if (SpeedZeroStatus)
            {
                SpeedZeroStatus = false;
                SpeedZeroTime = 0;
                HideGameDataInfo();
            }
        }
    }

    /// <summary>
    /// Deletes visible players farther than 200 units from the tracked rider, never the tracked
    /// rider itself. Then it offers every listed user not in visiblePlayers to addPlayer, whose id
    /// check skips anyone already spawned.
    /// </summary>
    private void RefreshPlayersAroundMe()
    {
        Transform bikerObj = roleType == 1 ? currentBiker : selectedObTransform;

        if (bikerObj == null)
        {
            return;
        }

        int currentUserId = roleType == 1 ? currentGamePlayer.user.userId : selectedObPlayer.user.userId;

        visiblePlayers.RemoveAll(player =>
        {
            if (currentUserId == player.user.userId)
            {
                return false;
            }

            float distance =
                Vector3.Distance(player.position, bikerObj.position);

            if (distance > 200 || distance < -100)
            {
                removePlayers.Add(player.user.userId + "");
                return true;
            }

            return false;
        });

        RemovePlayers();

        bool found = false;

        for (int i = 0;
            i < GameDataManager.getInstance().PlayerList.Count;
            i++)
        {
            RankUser user = GameDataManager.getInstance().PlayerList[i];

            float distance = Vector3.Distance(user.p, bikerObj.position);

            found = false;

            for (int j = 0; j < visiblePlayers.Count; j++)
            {
                GamePlayer visiblePlayer = visiblePlayers[j];

                if (visiblePlayer.user.userId == user.userId)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                if (distance < 150 || distance > -90)
                {
                    addPlayer(user, 0, 0, 0);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes rank list distances while the race runs.
    /// </summary>
    private void Update2Seconds()
    {
        if (IsRaceStarted && !IsRaceFinished)
        {
            if (twoSeconds < 0)
            {
                rankUserController.updateDistance();
                twoSeconds = 1f;
            }

            twoSeconds -= Time.deltaTime;
        }
    }

    /// <summary>
    /// InvokeRepeating refers to methods by name, so renaming MatchPlayerFinalRank, loadRankList,
    /// MatchPlayerRank or SendTLS silently stops these timers.
    /// </summary>
    private void RepeatRefreshMatchRank(bool start)
    {
        if (start)
            InvokeRepeating("MatchPlayerFinalRank", 0f, 2F);
        else
            CancelInvoke("MatchPlayerFinalRank");
    }

    private void RepeatRefreshTopRank(bool start)
    {
        if (start)
            InvokeRepeating("loadRankList", 0f, 2F);
        else
            CancelInvoke("loadRankList");
    }

    private void RepeatRefreshBikerParkRank(bool start)
    {
        if (start)
            InvokeRepeating("MatchPlayerRank", 0f, 2F);
        else
            CancelInvoke("MatchPlayerRank");
    }

    private void RepeatTLS(bool start)
    {
        if (start)
            InvokeRepeating("SendTLS", 0f, 5F);
        else
            CancelInvoke("SendTLS");
    }

    /// <summary>
    /// Keep-alive package with no body and message type 1000. Single rides send nothing.
    /// </summary>
    private void SendTLS()
    {
        if (playType == PlayType.Single)
        {
            return;
        }

        tlsPackage.Header = 0xBD;
        tlsPackage.SessionId = SessionId;
        tlsPackage.MessageId = DateTime.Now.Millisecond;
        tlsPackage.MessageType = 1000;
        tlsPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;

        tlsPackage.populateNetPackage();

        tlsPackage.netPackageBytes(tlsBytes);

        NetworkManager.getInstance()
            .SendServerMessage(tlsBytes);
    }

    private void StartTLS()
    {
        RepeatTLS(true);
    }

    /// <summary>
    /// Server-corrected time in milliseconds, the same value SendUserData sends.
    /// </summary>
    public long CurrentUnixTimestamp()
    {
        return GetUnixTimestamp() + fixedSeconds;
    }

    /// <summary>
    /// Requests this user's records for type 2 matches; the reply fills the dialog through
    /// ShowBikerLoopRecords.
    /// </summary>
    private void PlayerBikerParkRecords()
    {
        if (GameDataManager.getInstance().MatchInfo.matchType == 2)
        {
            NetPackage recordsPackage = new NetPackage();
            recordsPackage.Header = 0xBD;
            recordsPackage.SessionId = SessionId;
            recordsPackage.MessageId = DateTime.Now.Millisecond;
            recordsPackage.MessageType = (int) MessageType.CMD_3D_GAME_RECORDS;
            recordsPackage.UserId = GameDataManager.getInstance().CurrentPlayer.userId;
            byte[] sd = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, sd, 0);
            recordsPackage.ByteData = sd;
            recordsPackage.populateNetPackage();
            NetworkManager.getInstance().SendServerMessage(recordsPackage.netPackageBytes());
        }
    }

    /// <summary>
    /// Fills the dialog with loop records and the weekly rank, but only if it exists.
    /// </summary>
    private void ShowBikerLoopRecords()
    {
        if (gameResultData != null)
        {
            GameResultDialog script =
                gameResultData.GetComponent<GameResultDialog>();
            script.fillRank(matchFinalRank, true);
            script.ShowWeekRank(weekRank);
        }
    }

    /// <summary>
    /// Calls the gameExit method on the current Android activity.
    /// </summary>
    private void androidExit()
    {
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
        jo.Call("gameExit");
    }

    /// <summary>
    /// Native exit supplied by the iOS build.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("__Internal")]
    private static extern void _iosExit();

    private int weekRank;

    /// <summary>
    /// Serialized with JsonUtility into the report's record field, so the field names become the
    /// JSON keys the server receives.
    /// </summary>
    private struct AvgData
    {
        public float avg_speed;

        public float max_speed;

        public float avg_power;

        public float max_power;

        public float avg_hr;

        public float max_hr;

        public float avg_cad;

        public float max_cad;
    }

    private WMG_Axis_Graph milesGraph;
    private WMG_Series currentPlayerSeries;
    [HideInInspector]public WMG_Series totalSeries;

    /// <summary>
    /// Plots point index against altitude plus baseHeight for the local rider's route as a white
    /// line, and adds an empty blue filled series for progress. It reads currentBiker, which must
    /// be spawned first.
    /// </summary>
    private void InitMilesGraph()
    {
        Transform graph = GameObject.Find("MilesGraph").GetComponent<Transform>();

        myBeacon = graph.Find("CurrentPlayerBeacon").GetComponent<RectTransform>();
        myBeacon.anchoredPosition = new Vector2(0.5f, 0.5f);

        milesGraph = graph.GetComponent<WMG_Axis_Graph>();

        milesGraph.deleteSeries();


        totalSeries = milesGraph.addSeries();
        totalSeries.hidePoints = true;
        totalSeries.lineColor = new Color(1,1,1,1);
        totalSeries.areaShadingType = WMG_Series.areaShadingTypes.None;
        totalSeries.areaShadingColor = new Color(1,1,1,1);

        GameObject background = graph.Find("Background").gameObject;
        background.SetActive(false);

        List<Vector2> distanceAltitudeList = new List<Vector2>();
        List<Vector2> distancesAndAltitudes = currentBiker.GetComponent<RouteManager>().distancesAndAltitudes;
        for (int point = 0; point < distancesAndAltitudes.Count; point++)
        {
            Vector2 distanceAndAltitude = distancesAndAltitudes[point];
            distanceAltitudeList.Add(new Vector2(point,distanceAndAltitude.y + baseHeight));
        }
        totalSeries.pointValues.SetList(distanceAltitudeList);
        
        currentPlayerSeries = milesGraph.addSeries();
        currentPlayerSeries.hidePoints = true;
        currentPlayerSeries.lineColor = new Color(0,123f/255f,232f / 255f,1f);
        currentPlayerSeries.areaShadingType = WMG_Series.areaShadingTypes.Solid;
        currentPlayerSeries.areaShadingColor = new Color(0,123f/255f,232f / 255f,1f);

        RefreshCurrentPlayerMiles();
    }

    /// <summary>
    /// Clears the progress series at waypoint 0 and puts the beacon 10 units above the total line's
    /// point at the current waypoint index.
    /// </summary>
    private void RefreshCurrentPlayerMiles()
    {
        if (totalSeries == null)
        {
            return;
        }

        Transform bikerObj = roleType == 1 ? currentBiker : selectedObTransform;

        if (bikerObj == null) return;

        RouteManager route = bikerObj.GetComponent<RouteManager>();

        if (route.m_CurrentWaypointIndex == 0)
        {
            currentPlayerSeries.pointValues.list.Clear();
        }

        List<Vector2> distancesAndAltitudes = route.distancesAndAltitudes;
        GameObject point = totalSeries.getPoints()[route.m_CurrentWaypointIndex];
        myBeacon.position = new Vector3(point.transform.position.x,
            point.transform.position.y + 10, point.transform.position.z);
        List<Vector3> currentPoints = new List<Vector3>();
        for (int i = 0; i < distancesAndAltitudes.Count; i++)
        {
            currentPoints.Add(new Vector3(i, distancesAndAltitudes[i].y, 0));
        }
    }

    /// <summary>
    /// Posts totals, averages, ids and a signature, then optionally exits. For example, 10,000 m in
    /// 1,200 s gives 8.33 m/s × 3.6 = 30 km/h. The uniqueid field is the lowercase hex MD5 of
    /// userId, kilometres, target id, type and timestamp followed by a fixed suffix.
    /// </summary>
    IEnumerator ReportGameResult(bool exit)
    {
        WWWForm form = new WWWForm();

        form.AddField("user_id", GameDataManager.getInstance().CurrentPlayer.userId);
        form.AddField("total_miles", currentGamePlayer.distance / 1000f + "");
     
        AvgData avg = new AvgData();
        avg.avg_speed = currentGamePlayer.distance / currentGamePlayer.raceTime * 3.6f;
        avg.max_speed = currentGamePlayer.maxSpeed;
        // Each average is the running count divided by the number of records, or 0 when the count
        // is 0.
        avg.avg_power = (currentGamePlayer.powerCount == 0 ? 0 : currentGamePlayer.powerCount / currentGamePlayer.powerRecords.Count);
        avg.max_power = currentGamePlayer.maxPower;
        avg.avg_cad = (currentGamePlayer.cadCount == 0 ? 0 : currentGamePlayer.cadCount / currentGamePlayer.cadRecords.Count);
        avg.max_cad = currentGamePlayer.maxCad;
        avg.avg_hr = (currentGamePlayer.heartCount == 0 ? 0 : currentGamePlayer.heartCount / currentGamePlayer.heartRatingRecords.Count);
        avg.max_hr = currentGamePlayer.maxHeart;
        form.AddField("record", JsonUtility.ToJson(avg));
        
        // Single rides have no match id, so the scene's build index is sent as the target.
        int target_id = GameDataManager.getInstance().MatchID == 0
            ? SceneManager.GetActiveScene().buildIndex
            : GameDataManager.getInstance().MatchID;
        
        form.AddField("target_id", target_id);

        // Type 3 is a single ride, 5 is match type 1 or 3, and 4 is any other match.
        int type = 0;

        if (GameDataManager.getInstance().MatchID == 0)
        {
            form.AddField("type", 3);
            type = 3;
        }
        else
        {
            if (GameDataManager.getInstance().MatchInfo.matchType == 1 ||
                GameDataManager.getInstance().MatchInfo.matchType == 3)
            {
                form.AddField("type", 5);
                type = 5;
            }
            else
            {
                form.AddField("type", 4);
                type = 4;
            }
        }

        long timestamp = GetUnixTimestamp();

        form.AddField("timestamp", timestamp + "");

        // The distance is formatted exactly as in the total_miles field, so the hash covers the
        // same values that are sent.
        string rawString = GameDataManager.getInstance().CurrentPlayer.userId +
                           "" + (currentGamePlayer.distance / 1000f) + "" +
                           target_id +
                           "" + type + "" + timestamp + "YOUR_SIGNING_SALT";

        System.Security.Cryptography.MD5 md5 =
            new System.Security.Cryptography.MD5CryptoServiceProvider();

        byte[] OutBytes =
            md5.ComputeHash(Encoding.UTF8.GetBytes(rawString));

        string OutString = "";

        for (int i = 0; i < OutBytes.Length; i++)
        {
            OutString += OutBytes[i].ToString("x2");
        }

        string uniqueid = OutString.ToLower();

        form.AddField("uniqueid", uniqueid);

        WWW act =
            new WWW(
                webURL + "?t=addQXRecord",
                form);

        yield return act;

        if (!string.IsNullOrEmpty(act.error))
        {
            print("Error downloading: " + act.error);
        }

        // Single rides quit by platform. Observers quit at once; racers quit after a one-second
        // delay.
        if (exit)
        {
            if (playType == PlayType.Single)
            {
                if (Application.isMobilePlatform && Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    SceneManager.LoadSceneAsync(0);
                    _iosExit();
                }
                else if (Application.platform == RuntimePlatform.Android)
                {
                    androidExit();
                }
                else
                {
                    Application.Quit();
                }
            }
            else
            {
                if (roleType == 2)
                {
                    CloseNetworkAndQuit();
                }
                else
                {
                    StartCoroutine(CloseNetworkAndQuitLater());
                }
            }
        }
    }

    /// <summary>
    /// Waits for scene 0 to finish loading before calling the native iOS exit.
    /// </summary>
    IEnumerator ExitiOSScene()
    {
        AsyncOperation op = SceneManager.LoadSceneAsync(0);
        yield return op;
        _iosExit();
    }
}
