/*
 * Runs one rider's online session in a Unity race scene. It connects through NetworkAgent, turns
 * server replies into player state and NetworkPlayerEvent notifications, and sends the rider's
 * bike and body data back. The handshake is a chain of callbacks: the ACK reply stores the session
 * id and starts a time sync, and the third sync reply sends the game-entry request and starts two
 * timers, a heartbeat every 5 seconds and a data packet every second. Each frame, Update pumps the
 * agent, keeps race and lap time while the match is started, and feeds speed and cadence to
 * BikeControl, while trigger colliders drive lap counting and slope changes. OnDestroy stops both
 * timers, closes the connection and detaches every handler that Start attached.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.SceneManagement;
using DorvoMex.Race;
using DorvoMex.Display;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;

namespace DorvoMex.Player
{
    class NetworkPlayer : MonoBehaviour
    {
        /// <summary>
        /// Created in Start and dropped in OnDestroy. Every send goes through its NetworkManager,
        /// and Update calls its Update once per frame.
        /// </summary>
        private NetworkAgent agent;
        /// <summary>
        /// Each handler is kept in a field so that OnDestroy can remove the same delegate instance
        /// it added. A new anonymous delegate would not match and would stay subscribed.
        /// </summary>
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
        /// <summary>
        /// Public and subscribed to agent.GameDataHandler in Start. It receives data for every
        /// rider, not only for this one.
        /// </summary>
        public GameDataHandlerDelegate handlePlayerGameData;

        /// <summary>
        /// syncTimes counts time-sync replies, and the third reply ends the handshake. fixedSeconds
        /// holds the offset t3 - t1 from the latest reply, and it is added to each outgoing
        /// timestamp.
        /// </summary>
        private int syncTimes = 0, fixedSeconds = 0;
        /// <summary>
        /// Set only on the host, from today's date and the match start time.
        /// </summary>
        private DateTime matchTime;

        private BikeControl bikeScript;
        private RouteManager route;
        /// <summary>
        /// Seconds since the last FinishPoint crossing, counted only while the match is started.
        /// OnTriggerEnter moves it into Player.LoopTime and resets it.
        /// </summary>
        private float loopTime;
        /// <summary>
        /// Countdown in seconds that is refilled to 2 whenever game data arrives. Update zeroes the
        /// live metrics when it goes negative.
        /// </summary>
        private float playerDataSendTimer;
        /// <summary>
        /// Reused by SendUserData and SendUserPosition. Both write into the same 88-byte ByteData
        /// that Start allocates.
        /// </summary>
        private NetPackage gameDataPackage = new NetPackage();
        /// <summary>
        /// 107 bytes is the 88-byte content plus 19, the size of the heartbeat frame, which has no
        /// content.
        /// </summary>
        private byte[] dataPackage = new byte[107];

        private AltitudePointManager altitudePointManager;

        public string ServerIP = "127.0.0.1";

        /// <summary>
        /// The heartbeat packet and its fixed 19-byte output buffer are reused on every 5-second
        /// tick instead of being allocated each time.
        /// </summary>
        private NetPackage tlsPackage = new NetPackage();

        private byte[] tlsBytes = new byte[19];

        private DeviceView deviceView;

        /// <summary>
        /// Must be assigned before Start runs, because Start, Update and every send dereference it.
        /// </summary>
        public GamePlayer Player { get; set; }
        /// <summary>
        /// Zero until the ACK reply arrives. Every packet sent before that carries session id 0.
        /// </summary>
        private int SessionId { get; set; }

        /// <summary>
        /// Raised synchronously through OnRaiseEvent. For the host player, MatchJudge is subscribed
        /// in Start.
        /// </summary>
        public event EventHandler<NetworkPlayerEventArgs> NetworkPlayerEvent;

        void Awake()
        {

        }

        // Use this for initialization
        void Start()
        {
            // Requires Player.DeviceView to carry a DeviceView component and the scene to contain
            // an object named _AltitudePointManager. Otherwise these lines throw and the rest of
            // Start never runs.
            deviceView = this.Player.DeviceView.GetComponent<DeviceView>();
            altitudePointManager = GameObject.Find("_AltitudePointManager").GetComponent<AltitudePointManager>();

            // 88 bytes is exactly the SendUserData payload: 20 four-byte fields (the match id, 16
            // floats and 3 int32 values) plus one eight-byte timestamp.
            gameDataPackage.ByteData = new byte[88];

            // BikeControl and RouteManager must sit on the same GameObject as this component.
            bikeScript = GetComponent<BikeControl>();
            bikeScript.activeControl = true;
            bikeScript.Stopped = false;
            route = GetComponent<RouteManager>();

            // Handlers are attached before ConnectToServer at the end of Start, so no early reply
            // finds an empty handler.
            agent = new NetworkAgent();

            // First handshake step: the server's ACK carries the session id. It must be stored
            // before SyncTimeCMD, which stamps it into the packet.
            ackDataHandler = new ACKDataHandlerDelegate(delegate(NetPackage packet)
            {
                SessionId = packet.SessionId;
                SyncTimeCMD();
            });
            agent.ACKDataHandler += ackDataHandler;

            // Each sync reply updates the offset. The first two replies request another sync, and
            // the third starts the match traffic.
            gameSyncTimeHandler = new GameSyncTimeHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<SyncTime> syncTimeJson = JsonUtility.FromJson<ResponseData<SyncTime>>(packet.Content);
                syncTimes++;
                // Example: t1 = 1000 and t3 = 1250 give an offset of 250, which SendUserData adds
                // to GetUnixTimestamp.
                fixedSeconds = syncTimeJson.data.t3 - syncTimeJson.data.t1;
                if (this.Player.IsHostPlayer)
                {
                    GameDataManager.getInstance().FixedSeconds = fixedSeconds;
                }
                // With syncTimes counting 1, 2, 3, exactly three sync round trips happen before
                // entry. Any reply after the third would call EntryGameCMD again and start further
                // repeating timers.
                if (syncTimes < 3)
                {
                    SyncTimeCMD();
                }
                else
                {
                    // Entry is requested first. The heartbeat and the one-second data sends then
                    // begin immediately, because InvokeRepeating is given a zero delay. Data sends
                    // stay empty until MatchState becomes Started.
                    EntryGameCMD();
                    StartTLS();
                    RepeatSendData(true);
                }
            });
            agent.GameSyncTimeHandler += gameSyncTimeHandler;

            // Clears and refills the existing RankList, so other holders of that list see the new
            // contents. A null Content is ignored.
            gameLoopRankHandler = new GameLoopRankHandlerDelegate(delegate(NetPackage packet)
            {
                if (packet.Content != null)
                {
                    ResponseData<List<FinalRankUser>> rankList = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                    this.Player.RankList.Clear();
                    foreach (FinalRankUser user in rankList.data)
                    {
                        this.Player.RankList.Add(user);
                    }
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.LoopRank));
                }
            });
            agent.GameLoopRankHandler += gameLoopRankHandler;

            // The entry reply is parsed before its status is checked, so the host stores MatchInfo
            // and the match time even when the status then closes the network.
            gameEntryHandler = new GameEntryHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<EntryGameData> entryGameData = JsonUtility.FromJson<ResponseData<EntryGameData>>(packet.Content);
                if (entryGameData != null)
                {
                    if (this.Player.IsHostPlayer)
                    {
                        GameDataManager.getInstance().MatchInfo = entryGameData.data.matchInfo;
                        // Joins today's date (yyyy-MM-dd) with the server's startTime string.
                        // Convert.ToDateTime throws if startTime does not parse in that form.
                        matchTime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + GameDataManager.getInstance().MatchInfo.startTime);
                        GameDataManager.getInstance().MatchTime = matchTime;
                    }
                    // Any status other than 1 tears the connection down. CloseNetwork raises a
                    // NetworkState event with no count, and the Entry event is not raised.
                    if (entryGameData.status != 1)
                    {
                        CloseNetwork();
                        return;
                    }
                    // After a successful entry, one position packet is sent before listeners hear
                    // about the player list.
                    SendUserPosition();
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Entry, entryGameData.data.playerList));
                }
            });
            agent.GameEntryHandler += gameEntryHandler;

            // Uses the entry delegate type but parses a single RankUser. A status other than 1
            // closes the network the same way as an entry failure.
            gameGMEntryHandler = new GameEntryHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<RankUser> rankUser = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
                if (rankUser != null)
                {
                    if (rankUser.status != 1)
                    {
                        CloseNetwork();
                        return;
                    }
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.GMEntry, rankUser.data));
                }
            });
            agent.GameGMEntryHandler += gameGMEntryHandler;

            // Unlike the loop-rank handler, this one has no null check on Content or data. It
            // refills RankList in place and passes the ranking list with the event.
            gameFinishedHandler = new GameFinishedHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<GameFinishedInfo> rankList = JsonUtility.FromJson<ResponseData<GameFinishedInfo>>(packet.Content);
                this.Player.RankList.Clear();
                for (int i = 0; i < rankList.data.ranking.Count; i++)
                {
                    FinalRankUser user = rankList.data.ranking[i];
                    this.Player.RankList.Add(user);
                }
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Finished, rankList.data.ranking));
            });
            agent.GameFinishedHandler += gameFinishedHandler;

            gameStartHandler = new GameStartHandlerDelegate(delegate(NetPackage packet)
            {
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Start));
            });
            agent.GameStartHandler += gameStartHandler;

            // Setting Finished stops SendUserData from sending, and it makes UpdatePosition zero
            // speed and cadence while control is active.
            gameStopHandler = new GameStopHandlerDelegate(delegate(NetPackage packet)
            {
                this.Player.MatchState = EMatchState.Finished;
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Stop));
            });
            agent.GameStopHandler += gameStopHandler;

            gameRestartHandler = new GameRestartHandlerDelegate(delegate(NetPackage packet)
            {
                Debug.Log("Restart Game Succeed");
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Restart));
            });
            agent.GameRestartHandler += gameRestartHandler;

            // The byte payload starts with an int32, read from offset 0 and passed with the
            // NetworkState event.
            networkStateHandler = new NetworkStateHandlerDelegate(delegate(NetPackage packet)
            {
                int count = NetPackage.readInt32(packet.ByteData, 0);
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.NetworkState, count));
            });
            agent.NetworkStateHandler += networkStateHandler;

            // The plain exit and GM-exit handlers are built together but attached just below,
            // after both exist.
            gameExitHandler = new GameExitHandlerDelegate(delegate(NetPackage packet)
            {
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Exit));
            });
            gameGMExitHandler = new GameGMExitHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<RankUser> rankUser = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.GMExit, rankUser.data));
            });
            agent.GameExitHandler += gameExitHandler;
            agent.GameGMExitHandler += gameGMExitHandler;

            // Replaces the RankList reference with the parsed list instead of refilling it, so
            // code holding the old list keeps the old contents.
            playerRankListHandler = new PlayerRankListHandlerDelegate(delegate(NetPackage packet)
            {
                if (packet.Content != null)
                {
                    ResponseData<List<FinalRankUser>> rankList = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                    this.Player.RankList = rankList.data;
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Rank));
                }
            });
            agent.PlayerRankListHandler += playerRankListHandler;

            // Loop-finished and game-records replies share the LoopRecordsResp shape. Only their
            // records list reaches listeners.
            gameLoopFinishedHandler = new GameLoopFinishedHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<LoopRecordsResp> rankList = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.LoopFinished, rankList.data.records));
            });
            agent.GameLoopFinishedHandler += gameLoopFinishedHandler;

            // An offline notice carries a Game3DData for the rider who left, and it is forwarded
            // unchanged.
            playerOfflineHandler = new PlayerOfflineHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<Game3DData> data = JsonUtility.FromJson<ResponseData<Game3DData>>(packet.Content);
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Offline, data.data));
            });
            agent.PlayerOfflineHandler += playerOfflineHandler;

            // Data for any rider refills the two-second timer in Update. Only data whose userId
            // equals this player's is copied into Player and recorded, and data for any other
            // rider is forwarded as a Data event.
            handlePlayerGameData = new GameDataHandlerDelegate(delegate(Game3DData data)
            {
                playerDataSendTimer = 2;
                if (data.userId == this.Player.user.userId)
                {
                    this.Player.speed = data.speed;
                    this.Player.cadence = data.cadence;
                    this.Player.user.distance = data.distance;
                    this.Player.user.raceTime = data.raceTime;
                    this.Player.user.power = data.power;
                    this.Player.user.heart = data.heart;
                    this.Player.user.speed = data.speed;
                    this.Player.user.cadence = data.cadence;
                    this.Player.raceTime = data.raceTime;
                    this.Player.distance = data.distance;

                    // Recording happens after the fields above are copied, and only while
                    // BikeControl has active control.
                    RecordGameData(data);
                }
                else
                {
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Data, data));
                }
            });
            agent.GameDataHandler += handlePlayerGameData;

            // A spawn reply is parsed as a RankUser. A status other than 1 closes the network, and
            // a null parse result is ignored.
            spawnPlayerHandler = new SpawnPlayerHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<RankUser> rankUser = JsonUtility.FromJson<ResponseData<RankUser>>(packet.Content);
                if (rankUser != null)
                {
                    if (rankUser.status != 1)
                    {
                        CloseNetwork();
                        return;
                    }
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Spawn, rankUser.data));
                }
            });
            agent.SpawnPlayerHandler += spawnPlayerHandler;

            // Forwards the realtime ranking without touching Player.RankList.
            matchRealtimeRankHandler = new MatchRealtimeRankHandlerDelegate(delegate(NetPackage packet)
            {
                if (packet.Content != null)
                {
                    ResponseData<List<FinalRankUser>> responseData = JsonUtility.FromJson<ResponseData<List<FinalRankUser>>>(packet.Content);
                    OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.RealtimeRank, responseData.data));
                }
            });
            agent.MatchRealtimeRankHandler += matchRealtimeRankHandler;

            gameRecordsHandler = new GameRecordsHandlerDelegate(delegate(NetPackage packet)
            {
                ResponseData<LoopRecordsResp> rankList = JsonUtility.FromJson<ResponseData<LoopRecordsResp>>(packet.Content);
                OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.Records, rankList.data.records));
            });
            agent.GameRecordsHandler += gameRecordsHandler;

            // Only the host forwards its events to MatchJudge. OnDestroy removes the subscription
            // with the same condition.
            if (this.Player.IsHostPlayer)
            {
                NetworkPlayerEvent += new EventHandler<NetworkPlayerEventArgs>(MatchJudge.getInstance().NetworkPlayer_NetworkPlayerEvent);
            }

            // The connection is opened with the address and port from GameDataManager, and the
            // handshake starts once the ACK arrives.
            agent.ConnectToServer(GameDataManager.getInstance().ServerIP, GameDataManager.getInstance().ServerPort);

            // InitPlayerName also resets steer, so it must run after bikeScript is assigned.
            InitPlayerName();

            // Route events refresh the beacon. OnDestroy removes it with a new delegate, which
            // works because delegates compare by target and method.
            route.RouteManagerEvent += new EventHandler<RouteManagerEventArgs>(Route_RouteManagerEvent);
        }

        void Route_RouteManagerEvent(object sender, RouteManagerEventArgs e)
        {
            UpdatePlayerBeacon();
        }

        // Update is called once per frame
        void Update()
        {
            // Pumping the agent every frame is what lets replies reach the handlers registered in
            // Start.
            agent.Update();
            if (this.Player.MatchState == EMatchState.Started)
            {
                // The race time is taken from MatchJudge instead of being counted here, while
                // loopTime is counted locally from frame deltas.
                loopTime += Time.deltaTime;
                this.Player.user.raceTime = MatchJudge.getInstance().RaceTime;
                this.Player.raceTime = this.Player.user.raceTime;
                // The timer is set to 2 whenever data arrives. If none arrives for over two
                // seconds, the displayed speed, cadence, power and heart rate drop to zero.
                playerDataSendTimer -= Time.deltaTime;
                if (playerDataSendTimer < 0)
                {
                    this.Player.speed = 0;
                    this.Player.cadence = 0;
                    this.Player.user.speed = 0;
                    this.Player.user.cadence = 0;
                    this.Player.user.power = 0;
                    this.Player.user.heart = 0;
                }
            }
            // Runs every frame whatever the match state, because it also zeroes speed and cadence
            // when the match is not started.
            UpdatePosition();

            // 高程显示, 查看高程
            this.Player.Altitude = this.transform.position.y;
        }

        /// <summary>
        /// Teardown order matters: the timers stop before the agent is closed and nulled, so
        /// SendTLS and SendUserData never run against a null agent or Player.
        /// </summary>
        void OnDestroy()
        {
            route.RouteManagerEvent -= new EventHandler<RouteManagerEventArgs>(Route_RouteManagerEvent);

            // CancelInvoke is keyed by method name, so it stops every repeating call to SendTLS or
            // SendUserData on this component.
            RepeatTLS(false);
            RepeatSendData(false);
            agent.NetworkManager.Close();
            if (this.Player.IsHostPlayer)
            {
                NetworkPlayerEvent -= new EventHandler<NetworkPlayerEventArgs>(MatchJudge.getInstance().NetworkPlayer_NetworkPlayerEvent);
            }

            // Player is nulled after the host unsubscription above, which reads
            // Player.IsHostPlayer.
            this.Player = null;
            this.NetworkPlayerEvent = null;
            // Each -= uses the exact instance stored in Start. The fields are nulled only after
            // removal, because removing a null delegate would detach nothing.
            agent.ACKDataHandler -= ackDataHandler;
            agent.GameSyncTimeHandler -= gameSyncTimeHandler;
            agent.GameLoopRankHandler -= gameLoopRankHandler;
            agent.GameEntryHandler -= gameEntryHandler;
            agent.GameGMEntryHandler -= gameGMEntryHandler;
            agent.GameFinishedHandler -= gameFinishedHandler;
            agent.GameStartHandler -= gameStartHandler;
            agent.GameStopHandler -= gameStopHandler;
            agent.GameRestartHandler -= gameRestartHandler;
            agent.NetworkStateHandler -= networkStateHandler;
            agent.GameExitHandler -= gameExitHandler;
            agent.GameGMExitHandler -= gameGMExitHandler;
            agent.PlayerRankListHandler -= playerRankListHandler;
            agent.GameLoopFinishedHandler -= gameLoopFinishedHandler;
            agent.PlayerOfflineHandler -= playerOfflineHandler;
            agent.GameDataHandler -= handlePlayerGameData;
            agent.SpawnPlayerHandler -= spawnPlayerHandler;
            agent.MatchRealtimeRankHandler -= matchRealtimeRankHandler;
            agent.GameRecordsHandler -= gameRecordsHandler;
            agent = null;

            ackDataHandler = null;
            gameSyncTimeHandler = null;
            gameLoopRankHandler = null;
            gameEntryHandler = null;
            gameExitHandler = null;
            gameGMExitHandler = null;
            gameStartHandler = null;
            gameStopHandler = null;
            gameRestartHandler = null;
            networkStateHandler = null;
            gameFinishedHandler = null;
            playerRankListHandler = null;
            gameLoopFinishedHandler = null;
            playerOfflineHandler = null;
            gameGMEntryHandler = null;
            spawnPlayerHandler = null;
            matchRealtimeRankHandler = null;
            gameRecordsHandler = null;
            handlePlayerGameData = null;
            dataPackage = null;
            bikeScript = null;
            route = null;
            this.ServerIP = null;

            this.altitudePointManager = null;
            this.deviceView = null;
            this.gameDataPackage.ByteData = null;

            // Asks Unity to free assets that are no longer referenced, after the references above
            // are released.
            Resources.UnloadUnusedAssets();

            Debug.Log("NetworkPlayer onDestroy");
        }

        private void StartTLS()
        {
            RepeatTLS(true);
        }

        /// <summary>
        /// Starting or stopping the five-second heartbeat. Calling it with true twice would
        /// schedule two repeating calls.
        /// </summary>
        private void RepeatTLS(bool start)
        {
            if (start)
            {
                // InvokeRepeating finds the method by its string name, so renaming SendTLS would
                // silently stop the heartbeat.
                InvokeRepeating("SendTLS", 0f, 5f);
            }
            else
            {
                CancelInvoke("SendTLS");
            }
        }

        /// <summary>
        /// Heartbeat frame of message type 1000, with no content, written into the preallocated
        /// 19-byte buffer.
        /// </summary>
        void SendTLS()
        {
            tlsPackage.Header = 189;
            tlsPackage.SessionId = this.SessionId;
            // DateTime.Now.Millisecond is 0 to 999, so message ids repeat every second and are not
            // unique.
            tlsPackage.MessageId = DateTime.Now.Millisecond;
            tlsPackage.MessageType = 1000;
            tlsPackage.UserId = this.Player.user.userId;
            tlsPackage.populateNetPackage();
            tlsPackage.netPackageBytes(tlsBytes);
            agent.NetworkManager.SendServerMessage(tlsBytes);

        }

        /// <summary>
        /// Sends the local clock as an eight-byte Unix millisecond timestamp. The reply's t1 and t3
        /// give the offset stored in fixedSeconds.
        /// </summary>
        void SyncTimeCMD()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_SYNC_TIME;
            netPackage.UserId = this.Player.user.userId;
            byte[] timeBytes = new byte[8];
            long localTime = GetUnixTimestamp();
            NetPackage.writeInt64(localTime, timeBytes, 0);
            netPackage.ByteData = timeBytes;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 in UTC. A tick is 100 ns, so dividing the tick difference
        /// by 10000 gives milliseconds, and 10,000 ticks make 1 ms.
        /// </summary>
        public long GetUnixTimestamp()
        {
            DateTime epoch = new DateTime(1970, 1, 1);
            return (DateTime.UtcNow.Ticks - epoch.Ticks) / 10000;
        }

        /// <summary>
        /// The JSON body carries the match id, zero speed, cadence and steer, the device list, and
        /// playType 1 for a host role or 2 for any other role.
        /// </summary>
        private void EntryGameCMD()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_ENTRY;
            netPackage.UserId = this.Player.user.userId;
            netPackage.Content = JsonUtility.ToJson(new Game3DDataReq 
            {
                MatchId = GameDataManager.getInstance().MatchID, Speed = 0f, Cadence = 0f, Steer = 0f, 
                playType = this.Player.RoleType == ERoleType.HostPlayer ? 1 : 2, devices = this.Player.user.devices
            });
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Message type 601 carries only the four-byte match id.
        /// </summary>
        public void StartMatch()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = 601;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Called once a second by InvokeRepeating. It sends nothing unless the match is started.
        /// Field order is the wire format, and each write returns the next offset.
        /// </summary>
        public void SendUserData()
        {
            if (this.Player.MatchState != EMatchState.Started)
            {
                return;
            }
            gameDataPackage.Header = 189;
            gameDataPackage.SessionId = this.SessionId;
            gameDataPackage.MessageId = DateTime.Now.Millisecond;
            gameDataPackage.MessageType = 603;
            gameDataPackage.UserId = this.Player.user.userId;

            // Offsets: the match id at 0, 14 floats from 4 to 59, the waypoint index at 60, heart
            // at 64, race time at 68, power at 72, lap time at 76 and the timestamp at 80, ending
            // at 88.
            int index = 0;
            byte[] content = gameDataPackage.ByteData;

            index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, index);
            index = NetPackage.writeFloat(this.Player.updatedData.speed, content, index);
            index = NetPackage.writeFloat(this.Player.updatedData.cadence, content, index);
            index = NetPackage.writeFloat(bikeScript.steer, content, index);
            index = NetPackage.writeFloat(route.CurrentMiles, content, index);
            index = NetPackage.writeFloat(this.transform.position.x, content, index);
            index = NetPackage.writeFloat(this.transform.position.y, content, index);
            index = NetPackage.writeFloat(this.transform.position.z, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.x, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.y, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.z, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.w, content, index);
            index = NetPackage.writeFloat(this.transform.forward.x, content, index);
            index = NetPackage.writeFloat(this.transform.forward.y, content, index);
            index = NetPackage.writeFloat(this.transform.forward.z, content, index);
            index = NetPackage.writeInt32(this.Player.currentWaypointIndex, content, index);
            index = NetPackage.writeInt32(this.Player.updatedData.heart, content, index);
            index = NetPackage.writeFloat(MatchJudge.getInstance().RaceTime, content, index);
            index = NetPackage.writeInt32(this.Player.updatedData.power, content, index);
            index = NetPackage.writeFloat(this.Player.user.loopTime, content, index);
            // The local millisecond time is shifted by the sync offset so the server reads it on
            // its own clock. With an offset of 250, a local time of T is sent as T + 250.
            index = NetPackage.writeInt64(GetUnixTimestamp() + fixedSeconds, content, index);

            gameDataPackage.populateNetPackage();
            // Serialises into the shared 107-byte buffer, which is then sent as a whole.
            gameDataPackage.netPackageBytes(dataPackage);
            agent.NetworkManager.SendServerMessage(dataPackage);
        }

        /// <summary>
        /// Sent once after a successful entry with message type 622. It uses the same shared
        /// buffers as SendUserData but writes the user's stored speed, cadence and distance, then a
        /// final int32 of 1, which is 68 bytes of fields.
        /// </summary>
        private void SendUserPosition()
        {
            gameDataPackage.Header = 189;
            gameDataPackage.SessionId = this.SessionId;
            gameDataPackage.MessageId = DateTime.Now.Millisecond;
            gameDataPackage.MessageType = 622;
            gameDataPackage.UserId = this.Player.user.userId;

            int index = 0;
            byte[] content = gameDataPackage.ByteData;

            index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, index);
            index = NetPackage.writeFloat(this.Player.user.speed, content, index);
            index = NetPackage.writeFloat(this.Player.user.cadence, content, index);
            index = NetPackage.writeFloat(bikeScript.steer, content, index);
            index = NetPackage.writeFloat(this.Player.user.distance, content, index);
            index = NetPackage.writeFloat(this.transform.position.x, content, index);
            index = NetPackage.writeFloat(this.transform.position.y, content, index);
            index = NetPackage.writeFloat(this.transform.position.z, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.x, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.y, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.z, content, index);
            index = NetPackage.writeFloat(this.transform.rotation.w, content, index);
            index = NetPackage.writeFloat(this.transform.forward.x, content, index);
            index = NetPackage.writeFloat(this.transform.forward.y, content, index);
            index = NetPackage.writeFloat(this.transform.forward.z, content, index);
            index = NetPackage.writeInt32(this.Player.currentWaypointIndex, content, index);
            index = NetPackage.writeInt32(1, content, index);
            gameDataPackage.populateNetPackage();
            gameDataPackage.netPackageBytes(dataPackage);
            agent.NetworkManager.SendServerMessage(dataPackage);
        }

        /// <summary>
        /// Requests the records for the current match by sending only the four-byte match id.
        /// </summary>
        public void PlayerParkRecords()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_RECORDS;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Eight-byte body: the match id followed by the player's race time as a float.
        /// </summary>
        public void MatchRealtimeRank()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_RANK;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[8];
            int index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            index = NetPackage.writeFloat(this.Player.raceTime, content, index);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Sends the same eight-byte rank request as MatchRealtimeRank, with the match id and race
        /// time.
        /// </summary>
        public void PlayerMatchFinalRank()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_RANK;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[8];
            int index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            index = NetPackage.writeFloat(this.Player.raceTime, content, index);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Rank-list request carrying only the four-byte match id.
        /// </summary>
        public void ParkWeekRank()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_RANK_LIST;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Reports a completed lap. OnTriggerEnter sets Player.LoopTime just before calling this.
        /// </summary>
        public void PlayerLoopFinished()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_LOOP_FINISHED;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[8];
            int index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            index = NetPackage.writeFloat(this.Player.LoopTime, content, index);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Reports the end of the match with the match id and the player's race time.
        /// </summary>
        public void PlayerMatchFinished()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = (int)MessageType.CMD_3D_GAME_FINISHED;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[8];
            int index = NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            index = NetPackage.writeFloat(this.Player.raceTime, content, index);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
        }

        /// <summary>
        /// Message type 621 with only the match id. The reply reaches gameRestartHandler as a
        /// Restart event.
        /// </summary>
        public void RestartGame()
        {
            NetPackage netPackage = new NetPackage();
            netPackage.Header = 189;
            netPackage.SessionId = this.SessionId;
            netPackage.MessageId = DateTime.Now.Millisecond;
            netPackage.MessageType = 621;
            netPackage.UserId = this.Player.user.userId;
            byte[] content = new byte[4];
            NetPackage.writeInt32(GameDataManager.getInstance().MatchID, content, 0);
            netPackage.ByteData = content;
            netPackage.populateNetPackage();
            agent.NetworkManager.SendServerMessage(netPackage.netPackageBytes());
            Debug.Log("Send Restart Action");
        }

        /// <summary>
        /// Nothing happens when no listener is attached or args is null. Listeners run
        /// synchronously on the calling thread.
        /// </summary>
        protected void OnRaiseEvent(NetworkPlayerEventArgs args)
        {
            if (NetworkPlayerEvent != null && args != null)
            {
                NetworkPlayerEvent(this, args);
            }
        }

        /// <summary>
        /// Used when a reply has a status other than 1. It stops both timers, closes the socket and
        /// raises NetworkState without a count.
        /// </summary>
        protected void CloseNetwork()
        {
            RepeatTLS(false);
            RepeatSendData(false);
            agent.NetworkManager.Close();
            OnRaiseEvent(new NetworkPlayerEventArgs(NetworkAgentAction.NetworkState));
        }

        private void RepeatSendData(bool start)
        {
            if (start)
            {
                // Zero delay then one-second period. The method is found by its name string, so
                // SendUserData must keep that name.
                InvokeRepeating("SendUserData", 0f, 1f);      //1s
            }
            else
            {
                CancelInvoke("SendUserData");
            }
        }

        /// <summary>
        /// FinishPoint is matched by object name and altitude points by tag. Lap handling applies
        /// only while the match is started.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.name == "FinishPoint")
            {
                if (this.Player.MatchState == EMatchState.Started)
                {
                    // Each crossing counts a lap and moves the elapsed time into Player.LoopTime
                    // before the counter restarts.
                    this.Player.CurrentLoop++;
                    this.Player.LoopTime = loopTime;
                    loopTime = 0;
                    // Only laps longer than 120 seconds are reported. A 95-second lap is still
                    // counted and its time stored, but nothing is sent.
                    if (this.Player.LoopTime > 120f)
                    {
                        PlayerLoopFinished();
                    }
                    // The finish check runs on every crossing after the lap count has been
                    // increased.
                    if (MatchJudge.getInstance().CheckPlayerFinished(this.Player))
                    {
                        PlayerMatchFinished();
                    }
                }
            }
            else if (other.gameObject.tag == "AltitudePoint")
            {
                // Each altitude point applies the next slope in sequence.
                ChangeSlope();
            }
        }

        /// <summary>
        /// Derives the speed and cadence fed to BikeControl from the player's state each frame,
        /// then caps the speed before applying it.
        /// </summary>
        private void UpdatePosition()
        {
            if (bikeScript.activeControl)
            {
                if (this.Player.MatchState == EMatchState.Started)
                {
                    // Cadence is estimated only when the rider is moving and the device list
                    // exists. The device scan looks for code 11 or 22, and if neither is present
                    // cadence becomes speed times 2.5, so a speed of 20 gives a cadence of 50.
                    if (this.Player.speed > 0 && this.Player.user.devices != null)
                    {
                        bool isCadDevice = false;
                        for (int i = 0; i < this.Player.user.devices.Length; i++)
                        {
                            if (this.Player.user.devices[i] == 11 || this.Player.user.devices[i] == 22)
                            {
                                isCadDevice = true;
                                break;
                            }
                        }
                        if (!isCadDevice)
                        {
                            this.Player.cadence = this.Player.speed * 2.5f;
                        }
                    }
                }
                else
                {
                    // With control active but the match not started, the bike is held at rest
                    // every frame.
                    this.Player.speed = 0;
                    this.Player.cadence = 0;
                }
            }
            else if (this.Player.cadence == 0 && this.Player.speed > 0)
            {
                // Without active control, cadence is estimated from speed only when no cadence is
                // set, so a cadence received from data is kept.
                this.Player.cadence = this.Player.speed * 2.5f;
            }

            // Speeds above 70 are cut to 69. A speed of 75 becomes 69, and exactly 70 is left
            // unchanged.
            if (this.Player.speed > 70)
            {
                this.Player.speed = 69;
            }

            // The throttle is derived from the capped speed, and the same speed and cadence go to
            // the bike.
            bikeScript.ChangeBikeData(ConvertSpeedToThrottle(this.Player.speed), this.Player.speed, this.Player.cadence);
        }

        private float ConvertSpeedToThrottle(float speed)
        {
            // Linear, equal to 0.00144 times speed. The cap of 69 gives about 0.0994, and a speed
            // of 25 gives 0.036.
            return 0.4f * speed * 0.0036f;
        }

        private void ChangeSlope()
        {
            this.Player.Altitude = this.transform.position.y;        //切换坡度时，更改高程
            // The slope is read at the current index before the increment. So the first altitude
            // point applies slope 0, the next slope 1, and so on, lap after lap (the manager wraps
            // the index).
            this.Player.Slope = altitudePointManager.Slope(this.Player.AltitudeIndex);
            this.Player.AltitudeIndex++;
            // The view is notified after Player.Slope and the index have been updated.
            deviceView.ChangeSlope();
        }

        private void InitPlayerName()
        {
            // Needs a child named PlayerName with a TextMesh. richText must be on for the size tag
            // to render.
            TextMesh mesh = this.transform.Find("PlayerName").GetComponent<TextMesh>();
            mesh.fontSize = 26;
            mesh.richText = true;
            // Both arguments inside the size-20 span are empty, so only the nickname shows.
            mesh.text = string.Format("{0} <size=20>{1}{2}</size>", this.Player.user.nickname, string.Empty, string.Empty);

            bikeScript.steer = 0;
        }

        /// <summary>
        /// Adds one sample per own-player data packet to the session statistics, and only while
        /// BikeControl has active control.
        /// </summary>
        private void RecordGameData(Game3DData updateData)
        {
            if (!this.bikeScript.activeControl)
            {
                return;
            }
            // Speed samples and maxSpeed come from bikeScript.deviceSpeed, while speedCount adds
            // the received packet speed.
            this.Player.speedRecords.Add(bikeScript.deviceSpeed);
            this.Player.cadRecords.Add(updateData.cadence);
            this.Player.powerRecords.Add(updateData.power);
            this.Player.heartRatingRecords.Add(updateData.heart);
            // Cadence is truncated before it is summed, so 87.9 adds 87.
            this.Player.cadCount += (int)updateData.cadence;
            this.Player.powerCount += updateData.power;
            this.Player.heartCount += updateData.heart;
            this.Player.speedCount += updateData.speed;
            if (bikeScript.deviceSpeed > this.Player.maxSpeed)
            {
                this.Player.maxSpeed = bikeScript.deviceSpeed;
            }
            // The maximum cadence compares BikeControl's cad value, not the packet's cadence, and
            // stores it truncated to int.
            if (bikeScript.cad > this.Player.maxCad)
            {
                this.Player.maxCad = (int)bikeScript.cad;
            }
            if (updateData.power > this.Player.maxPower)
            {
                this.Player.maxPower = updateData.power;
            }
            if (updateData.heart > this.Player.maxHeart)
            {
                this.Player.maxHeart = updateData.heart;
            }
        }

        /// <summary>
        /// Moves the player's beacon to its progress point, raised above the point. The waypoint
        /// index must be a valid index into ProgressPoints.
        /// </summary>
        public void UpdatePlayerBeacon()
        {
            // The top player's marker sits 15 units above its point and any other player's 5 units
            // above.
            float markSpace = this.Player.IsTop ? 15 : 5;
            if (this.Player.beacon != null)
            {
                List<Vector2> points = MatchJudge.getInstance().ProgressPoints;
                // The tween runs for 0.5 seconds with z fixed at 0. A missing beacon skips the
                // move.
                this.Player.beacon.DOMove(new Vector3(points[this.Player.currentWaypointIndex].x, points[this.Player.currentWaypointIndex].y + markSpace, 0), 0.5f);
            }
        }
    }
}
