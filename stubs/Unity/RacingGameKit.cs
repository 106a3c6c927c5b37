// Stand-in for the Racing Game Kit asset (RacingGameKit, RacingGameKit.Helpers): spawn points and the spline interpolator.
using System.Collections.Generic;
using UnityEngine;

namespace RacingGameKit
{
    public class SpawnPointManager : MonoBehaviour
    {
        public List<SpawnPointItem> GetWaypointItems()
        {
            var items = new List<SpawnPointItem>();
            for (int i = 0; i < transform.childCount; i++)
            {
                SpawnPointItem item = transform.GetChild(i).GetComponent<SpawnPointItem>();
                if (item != null) items.Add(item);
            }
            return items;
        }
    }

    public class SpawnPointItem : MonoBehaviour
    {
    }
}

namespace RacingGameKit.Helpers
{
    public enum eWrapMode
    {
        ONCE
    }

    public delegate void OnEndCallback();

    public class SplineInterpolator : MonoBehaviour
    {
        private sealed class Node
        {
            public Vector3 point;
            public float time;
        }

        private List<Node> nodes = new List<Node>();
        private bool closed;

        public void Reset()
        {
            nodes.Clear();
            closed = false;
        }

        public void AddPoint(Vector3 pos, Quaternion quat, float timeInSeconds, Vector2 easeInOut)
        {
            nodes.Add(new Node { point = pos, time = timeInSeconds });
        }

        public void SetAutoCloseMode(float joiningPointTime)
        {
            closed = true;
            nodes.Add(new Node { point = nodes[0].point, time = joiningPointTime });
        }

        // The game only samples the curve (GetHermiteAtTime); nothing moves along it here.
        public void StartInterpolation(OnEndCallback endCallback, bool bRotations, eWrapMode mode)
        {
        }

        private Vector3 Point(int i)
        {
            int n = nodes.Count;
            if (closed && i < 0) return nodes[n - 2].point;
            if (closed && i >= n) return nodes[i - n + 1].point;
            return nodes[Mathf.Clamp(i, 0, n - 1)].point;
        }

        public Vector3 GetHermiteAtTime(float timeParam)
        {
            int n = nodes.Count;
            if (n == 0) return Vector3.zero;
            if (timeParam <= nodes[0].time) return nodes[0].point;
            if (timeParam >= nodes[n - 1].time) return nodes[n - 1].point;
            int i = 0;
            while (timeParam >= nodes[i + 1].time) i++;
            float u = (timeParam - nodes[i].time) / (nodes[i + 1].time - nodes[i].time);
            Vector3 p0 = Point(i - 1), p1 = nodes[i].point, p2 = nodes[i + 1].point, p3 = Point(i + 2);
            Vector3 t1 = (p2 - p0) * 0.5f, t2 = (p3 - p1) * 0.5f;
            float u2 = u * u, u3 = u2 * u;
            return p1 * (2 * u3 - 3 * u2 + 1) + p2 * (-2 * u3 + 3 * u2) + t1 * (u3 - 2 * u2 + u) + t2 * (u3 - u2);
        }
    }
}
