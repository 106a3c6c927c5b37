// The rider scene's start: takes the device link's hello, creates the host rider with its
// NetworkPlayer and hands the link's readings to it.
using System;
using System.Collections.Generic;
using DorvoMex.Display;
using DorvoMex.Player;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;

namespace DorvoMex.Race
{
    public class RiderScene : MonoBehaviour
    {
        public string ServerIP = "127.0.0.1";
        public int ServerPort = 8084;
        /// <summary>
        /// Address of the device link this scene connects to as a client; ServerIP and ServerPort
        /// are only passed on to GameDataManager.
        /// </summary>
        public string clientIP = "127.0.0.1";
        public int clientPort = 8721;
        public GameObject riderPrefab;
        public GameObject deviceView;
        public RectTransform beacon;
        /// <summary>
        /// Size in world units that GraphPoints spreads the route over.
        /// </summary>
        public float graphWidth = 200f;
        public float graphHeight = 50f;

        /// <summary>
        /// Guards hello and reading, which the link's thread writes and Update takes.
        /// </summary>
        private readonly object sync = new object();
        private MessageData hello;
        private SPD reading;
        private GamePlayer host;

        void Start()
        {
            // The handler is subscribed before connecting, so a packet arriving right after the
            // connection is not missed.
            NetworkManager.getInstance().ReceivedEvent += OnNetworkManagerEvent;
            NetworkManager.getInstance().ClientConnect(clientIP, clientPort);
        }

        void OnDestroy()
        {
            // Removes the handler from the shared NetworkManager so that it stops calling into a
            // destroyed component.
            NetworkManager.getInstance().ReceivedEvent -= OnNetworkManagerEvent;
        }

        // Called on the link's thread: keep what came, Update uses it.
        void OnNetworkManagerEvent(object sender, NetworkManager.NetworkManagerEventArgs args)
        {
            // Only data packets from the client side are handled; anything else is dropped.
            if (args.DataFrom != DataFrom.CLIENT || args.DataType != DataType.DATA)
            {
                return;
            }
            ClientPacket packet = args.ClientPacket;
            // Type 1 is the hello, whose user, match id and devices go into GameDataManager right
            // here on the link's thread along with this scene's server address; type 2 is a
            // reading; other types are ignored.
            if (packet.type == 1)
            {
                MessageData md = JsonUtility.FromJson<MessageData>(packet.data);
                GameDataManager.getInstance().CurrentPlayer = md.user;
                GameDataManager.getInstance().MatchID = md.matchId;
                GameDataManager.getInstance().Devices = md.devices;
                GameDataManager.getInstance().ServerIP = ServerIP;
                GameDataManager.getInstance().ServerPort = ServerPort;
                lock (sync)
                {
                    // Only the newest hello and reading are kept; a newer one replaces any that
                    // Update has not yet taken.
                    hello = md;
                }
            }
            else if (packet.type == 2)
            {
                SPD spd = JsonUtility.FromJson<SPD>(packet.data);
                lock (sync)
                {
                    reading = spd;
                }
            }
        }

        void Update()
        {
            MessageData md;
            SPD spd;
            // Both are taken and cleared under the lock, so each is handled once and the lock is
            // held only for the swap.
            lock (sync)
            {
                md = hello;
                spd = reading;
                hello = null;
                reading = null;
            }
            // A hello arriving after the rider exists is dropped, so this scene creates at most
            // one rider.
            if (md != null && host == null)
            {
                CreateRider(md.user);
            }
            // Readings that arrive before the rider exists are dropped, not buffered.
            if (spd != null && host != null)
            {
                host.updatedData.speed = spd.speed;
                host.updatedData.cadence = spd.cadence;
                host.updatedData.heart = spd.heart;
                host.updatedData.power = spd.power;
            }
        }

        /// <summary>
        /// Creates the host GamePlayer, ties it to the device panel, spawns the rider on waypoint 0
        /// facing waypoint 1, and registers it and its graph points with MatchJudge.
        /// </summary>
        private void CreateRider(RankUser user)
        {
            host = new GamePlayer();
            host.user = user;
            host.RoleType = ERoleType.HostPlayer;
            host.DeviceView = deviceView;
            host.beacon = beacon;
            deviceView.GetComponent<DeviceView>().Player = host;

            List<Transform> points = GameObject.Find("_WayPointManager").GetComponent<WayPointManager>().GetWaypoints();
            Vector3 start = points[0].position;
            // Needs at least two waypoints.
            GameObject rider = Instantiate(riderPrefab, start, Quaternion.LookRotation(points[1].position - start));
            host.transform = rider.transform;
            host.position = start;
            rider.GetComponent<NetworkPlayer>().Player = host;
            RouteManager route = rider.GetComponent<RouteManager>();
            route.gamePlayer = host;

            MatchJudge.getInstance().MainPlayer = host;
            // Relies on RouteManager's Awake having filled distancesAndAltitudes during
            // Instantiate.
            MatchJudge.getInstance().ProgressPoints = GraphPoints(route.distancesAndAltitudes);
        }

        // The route's (distance, altitude) points as world positions on the progress graph (beacon's parent).
        private List<Vector2> GraphPoints(List<Vector2> route)
        {
            // length is the last point's distance, which ends at the last waypoint rather than
            // back at the first; low and high bound the altitudes.
            float length = route[route.Count - 1].x, low = route[0].y, high = route[0].y;
            foreach (Vector2 p in route)
            {
                low = Mathf.Min(low, p.y);
                high = Mathf.Max(high, p.y);
            }
            Vector3 origin = beacon.parent.position;
            List<Vector2> points = new List<Vector2>();
            foreach (Vector2 p in route)
            {
                // x spreads distance over graphWidth and y spreads altitude above the lowest point
                // over graphHeight; Max(…, 1) keeps a flat or zero-length route from dividing by
                // zero. With length 360, altitudes 0 to 6 and a 200 × 50 graph, a point at 120 m
                // and 6 m lands 66.7 right and 50 up from the origin.
                points.Add(new Vector2(origin.x + p.x / Mathf.Max(length, 1f) * graphWidth,
                    origin.y + (p.y - low) / Mathf.Max(high - low, 1f) * graphHeight));
            }
            return points;
        }
    }
}
