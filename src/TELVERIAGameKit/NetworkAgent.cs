// Network kit: queues the race server's messages and hands each to one handler on the caller's thread.
using System.Collections.Concurrent;
using TELVERIAGameKit.Entites;
using UnityEngine;

namespace TELVERIAGameKit
{
    /// <summary>
    /// Every delegate here receives the raw NetPackage except GameDataHandlerDelegate, which
    /// receives the already decoded Game3DData.
    /// </summary>
    public delegate void ACKDataHandlerDelegate(NetPackage packet);
    public delegate void GameSyncTimeHandlerDelegate(NetPackage packet);
    public delegate void GameLoopRankHandlerDelegate(NetPackage packet);
    public delegate void GameEntryHandlerDelegate(NetPackage packet);
    public delegate void GameExitHandlerDelegate(NetPackage packet);
    public delegate void GameGMExitHandlerDelegate(NetPackage packet);
    public delegate void GameStartHandlerDelegate(NetPackage packet);
    public delegate void GameStopHandlerDelegate(NetPackage packet);
    public delegate void GameRestartHandlerDelegate(NetPackage packet);
    public delegate void NetworkStateHandlerDelegate(NetPackage packet);
    public delegate void GameFinishedHandlerDelegate(NetPackage packet);
    public delegate void PlayerRankListHandlerDelegate(NetPackage packet);
    public delegate void GameLoopFinishedHandlerDelegate(NetPackage packet);
    public delegate void PlayerOfflineHandlerDelegate(NetPackage packet);
    public delegate void SpawnPlayerHandlerDelegate(NetPackage packet);
    public delegate void MatchRealtimeRankHandlerDelegate(NetPackage packet);
    public delegate void GameRecordsHandlerDelegate(NetPackage packet);
    public delegate void GameDataHandlerDelegate(Game3DData data);

    /// <summary>
    /// Events arrive on NetworkManager's reading threads and are queued. Update then runs the
    /// matching handler on whichever thread calls it.
    /// </summary>
    public class NetworkAgent
    {
        /// <summary>
        /// Written by the ReceivedEvent subscriber on background threads and drained by Update;
        /// ConcurrentQueue lets both sides run at the same time.
        /// </summary>
        private readonly ConcurrentQueue<NetworkManager.NetworkManagerEventArgs> queue =
            new ConcurrentQueue<NetworkManager.NetworkManagerEventArgs>();

        public event ACKDataHandlerDelegate ACKDataHandler;
        public event GameSyncTimeHandlerDelegate GameSyncTimeHandler;
        public event GameLoopRankHandlerDelegate GameLoopRankHandler;
        public event GameEntryHandlerDelegate GameEntryHandler;
        /// <summary>
        /// This uses the entry delegate type but is raised for CMD_GM_GAME_READY (707), not for
        /// CMD_3D_GAME_ENTRY.
        /// </summary>
        public event GameEntryHandlerDelegate GameGMEntryHandler;
        public event GameFinishedHandlerDelegate GameFinishedHandler;
        public event GameStartHandlerDelegate GameStartHandler;
        public event GameStopHandlerDelegate GameStopHandler;
        public event GameRestartHandlerDelegate GameRestartHandler;
        public event NetworkStateHandlerDelegate NetworkStateHandler;
        public event GameExitHandlerDelegate GameExitHandler;
        public event GameGMExitHandlerDelegate GameGMExitHandler;
        public event PlayerRankListHandlerDelegate PlayerRankListHandler;
        public event GameLoopFinishedHandlerDelegate GameLoopFinishedHandler;
        public event PlayerOfflineHandlerDelegate PlayerOfflineHandler;
        public event GameDataHandlerDelegate GameDataHandler;
        public event SpawnPlayerHandlerDelegate SpawnPlayerHandler;
        public event MatchRealtimeRankHandlerDelegate MatchRealtimeRankHandler;
        public event GameRecordsHandlerDelegate GameRecordsHandler;

        /// <summary>
        /// Each constructed agent adds its own subscription to the singleton manager, so every
        /// agent receives every server event.
        /// </summary>
        public NetworkAgent()
        {
            NetworkManager.ReceivedEvent += (sender, args) =>
            {
                // Device-link events, connection states included, are dropped here, so this agent
                // reports only race-server states.
                if (args.DataFrom == DataFrom.SERVER)
                {
                    queue.Enqueue(args);
                }
            };
        }

        /// <summary>
        /// Every access returns the same singleton, so the constructor's subscription and
        /// ConnectToServer act on one manager.
        /// </summary>
        public NetworkManager NetworkManager
        {
            get { return NetworkManager.getInstance(); }
        }

        /// <summary>
        /// Returns before the connection is made. The result arrives later as a STATE event, handed
        /// out by Update to NetworkStateHandler.
        /// </summary>
        public void ConnectToServer(string ip, int port)
        {
            NetworkManager.ServerConnect(ip, port);
        }

        /// <summary>
        /// Handlers fire only from here, so this must be called repeatedly on the thread that
        /// should run them. The loop keeps draining until the queue is empty, including items added
        /// while it runs.
        /// </summary>
        public void Update()
        {
            NetworkManager.NetworkManagerEventArgs args;
            while (queue.TryDequeue(out args))
            {
                if (args.DataType == DataType.STATE)
                {
                    // For example, LOSTCONNECTED (4) becomes ByteData 00 00 00 04. MessageType
                    // stays 0 and Length 0, because populateNetPackage is not called, so handlers
                    // must read the state with readInt32(ByteData, 0).
                    NetPackage state = new NetPackage();
                    state.ByteData = new byte[4];
                    NetPackage.writeInt32((int)args.NetworkState, state.ByteData, 0);
                    NetworkStateHandler?.Invoke(state);
                }
                else
                {
                    Dispatch(args.ServerPacket);
                }
            }
        }

        /// <summary>
        /// Message types without a case, such as CMD_3D_GAME_FINISHED and
        /// CMD_GM_GAME_REFRESH_PLAYERS, are dropped with no handler called.
        /// </summary>
        private void Dispatch(NetPackage p)
        {
            switch ((MessageType)p.MessageType)
            {
                case MessageType.CMD_GM_ACK: ACKDataHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_SYNC_TIME: GameSyncTimeHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_ENTRY: GameEntryHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_READY: GameGMEntryHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_FINISHED: GameFinishedHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_START: GameStartHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_STOP: GameStopHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_RESTART: GameRestartHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_EXIT: GameExitHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_EXIT: GameGMExitHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_RANK_LIST: PlayerRankListHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_LOOP_RANK: GameLoopRankHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_LOOP_FINISHED: GameLoopFinishedHandler?.Invoke(p); break;
                case MessageType.CMD_GM_GAME_OFFLINE: PlayerOfflineHandler?.Invoke(p); break;
                // Because of ?., ReadGameData is not evaluated when no handler is subscribed, so
                // the payload is decoded only when someone listens.
                case MessageType.CMD_GM_GAME_DATA: GameDataHandler?.Invoke(ReadGameData(p.ByteData)); break;
                case MessageType.CMD_GM_GAME_SPAWN: SpawnPlayerHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_RANK: MatchRealtimeRankHandler?.Invoke(p); break;
                case MessageType.CMD_3D_GAME_RECORDS: GameRecordsHandler?.Invoke(p); break;
            }
        }

        // GM DATA payload: userId, speed, cadence, steer, distance, position, forward, waypoint, way manager, heart, raceTime, power.
        private static Game3DData ReadGameData(byte[] b)
        {
            // Sixteen 4-byte big-endian values sit at offsets 0 to 60, so the payload needs at
            // least 64 bytes. A shorter one throws out of Update, and anything still queued waits
            // for the next call. rotation is not among the values read and keeps its default.
            Game3DData d = new Game3DData();
            d.userId = NetPackage.readInt32(b, 0);
            d.speed = NetPackage.readFloat(b, 4);
            d.cadence = NetPackage.readFloat(b, 8);
            d.steer = NetPackage.readFloat(b, 12);
            d.distance = NetPackage.readFloat(b, 16);
            d.position = new Vector3(NetPackage.readFloat(b, 20), NetPackage.readFloat(b, 24), NetPackage.readFloat(b, 28));
            d.forward = new Vector3(NetPackage.readFloat(b, 32), NetPackage.readFloat(b, 36), NetPackage.readFloat(b, 40));
            d.wayPointIndex = NetPackage.readInt32(b, 44);
            d.wayManagerIndex = NetPackage.readInt32(b, 48);
            d.heart = NetPackage.readInt32(b, 52);
            d.raceTime = NetPackage.readFloat(b, 56);
            d.power = NetPackage.readInt32(b, 60);
            return d;
        }
    }
}
