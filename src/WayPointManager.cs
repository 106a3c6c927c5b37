// The track: its children named "0".."N" are the waypoints of a closed loop, in number order.
using System.Collections.Generic;
using UnityEngine;

public class WayPointManager : MonoBehaviour
{
    public List<Transform> GetWaypoints()
    {
        List<Transform> points = new List<Transform>();
        for (int i = 0; i < transform.childCount; i++)
        {
            points.Add(transform.GetChild(i));
        }
        points.Sort((a, b) => int.Parse(a.name).CompareTo(int.Parse(b.name)));
        return points;
    }

    // The section (waypoint i to i + 1, the last one back to 0) nearest to a position.
    public static int SectionIndex(List<Transform> points, Vector3 position)
    {
        int n = 0;
        for (int i = 1; i < points.Count; i++)
        {
            if (SectionDistance(points, i, position) < SectionDistance(points, n, position))
            {
                n = i;
            }
        }
        return n;
    }

    public static float SectionDistance(List<Transform> points, int section, Vector3 position)
    {
        Vector3 a = points[section].position;
        Vector3 way = points[(section + 1) % points.Count].position - a;
        float t = way.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(position - a, way) / way.sqrMagnitude) : 0;
        return Vector3.Distance(position, a + way * t);
    }

    // The rise over the horizontal run from a to b (0 when b is straight above a).
    public static float Slope(Vector3 a, Vector3 b)
    {
        float run = Mathf.Sqrt((b.x - a.x) * (b.x - a.x) + (b.z - a.z) * (b.z - a.z));
        return run > 0 ? (b.y - a.y) / run : 0;
    }

    public float TotalMiles()
    {
        List<Transform> points = GetWaypoints();
        return OpenTrackMiles() + Vector3.Distance(points[points.Count - 1].position, points[0].position);
    }

    public float OpenTrackMiles()
    {
        List<Transform> points = GetWaypoints();
        float length = 0;
        for (int i = 1; i < points.Count; i++)
        {
            length += Vector3.Distance(points[i - 1].position, points[i].position);
        }
        return length;
    }
}
