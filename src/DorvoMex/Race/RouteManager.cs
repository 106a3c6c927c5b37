// A rider's place on the route of _WayPointManager: waypoint passed, distance ridden, lap time.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorvoMex.Race
{
    public class RouteManagerEventArgs : EventArgs
    {
    }

    public class RouteManager : MonoBehaviour
    {
        public event EventHandler<RouteManagerEventArgs> RouteManagerEvent;

        public GamePlayer gamePlayer;
        /// <summary>
        /// Both grow by every metre the transform moves, whatever moved it.
        /// </summary>
        public float CurrentMiles;
        public float distance;
        public float loopTime;
        public int wayManagerIndex;
        public int m_CurrentWaypointIndex;
        public List<Vector2> distancesAndAltitudes;

        private List<Transform> points;
        private float loopLength;
        private Vector3 lastPosition;
        private BikeControl bike;

        void Awake()
        {
            // Waypoints and loop length are read in Awake, so _WayPointManager must already be in
            // the scene then.
            WayPointManager manager = GameObject.Find("_WayPointManager").GetComponent<WayPointManager>();
            points = manager.GetWaypoints();
            loopLength = manager.TotalMiles();
            distancesAndAltitudes = new List<Vector2>();
            float d = 0;
            // Cumulative distance to each waypoint, paired with its height: (0, 0, 0) then (40, 2,
            // 0) give (0, 0) and (about 40.05, 2).
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0)
                {
                    d += Vector3.Distance(points[i - 1].position, points[i].position);
                }
                distancesAndAltitudes.Add(new Vector2(d, points[i].position.y));
            }
            bike = GetComponent<BikeControl>();
        }

        void Start()
        {
            // Seeded in Start so the first Update measures only movement since spawning, not the
            // jump from the origin.
            lastPosition = transform.position;
        }

        void Update()
        {
            Vector3 position = transform.position;
            float moved = Vector3.Distance(lastPosition, position);
            lastPosition = position;
            CurrentMiles += moved;
            distance += moved;
            // Lap time runs only while the bike is not stopped; without a BikeControl it never
            // runs.
            if (bike != null && !bike.Stopped)
            {
                loopTime += Time.deltaTime;
            }

            // Pass every waypoint after which the rider is nearer the next section than its own.
            for (int i = 0; i < points.Count; i++)
            {
                int next = (m_CurrentWaypointIndex + 1) % points.Count;
                // Stops as soon as the rider is at least as near its current section as the next
                // one.
                if (WayPointManager.SectionDistance(points, next, position) >= WayPointManager.SectionDistance(points, m_CurrentWaypointIndex, position))
                {
                    break;
                }
                // Stepping into section 0 means waypoint 0 was crossed, so the lap time starts
                // again.
                if (next == 0)
                {
                    loopTime = 0;
                }
                SetIndex(next);
                if (RouteManagerEvent != null)
                {
                    RouteManagerEvent(this, new RouteManagerEventArgs());
                }
            }
        }

        private void SetIndex(int index)
        {
            m_CurrentWaypointIndex = index;
            if (gamePlayer != null)
            {
                gamePlayer.currentWaypointIndex = index;
            }
        }

        public void CalCurrentIndex()
        {
            // Finds the section from the position alone, for example after the rider has been
            // moved.
            SetIndex(WayPointManager.SectionIndex(points, transform.position));
        }

        public void OnGroundCheck()
        {
            Vector3 a = points[m_CurrentWaypointIndex].position;
            Vector3 b = points[(m_CurrentWaypointIndex + 1) % points.Count].position;
            Vector3 position = transform.position;
            // Height comes from the section seen from above: the position is projected onto a→b
            // using x and z only, clamped to the section, and y is blended between the two
            // waypoint heights. Midway between (0, 0, 0) and (40, 2, 0), t is 0.5 and y becomes 1.
            float run = (b.x - a.x) * (b.x - a.x) + (b.z - a.z) * (b.z - a.z);
            // A section with no horizontal run gives t = 0, so the height of a.
            float t = run > 0 ? Mathf.Clamp01(((position.x - a.x) * (b.x - a.x) + (position.z - a.z) * (b.z - a.z)) / run) : 0;
            position.y = Mathf.Lerp(a.y, b.y, t);
            transform.position = position;
        }

        public float calRaceDistance()
        {
            // Cumulative distance to the current waypoint plus the straight 3D distance from it.
            return distancesAndAltitudes[m_CurrentWaypointIndex].x + Vector3.Distance(points[m_CurrentWaypointIndex].position, transform.position);
        }

        public float calRemindDistance()
        {
            // loopLength comes from WayPointManager.TotalMiles, read in Awake.
            return loopLength - calRaceDistance();
        }
    }
}
