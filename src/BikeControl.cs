// A rider's bike: rides kinematically along _WayPointManager's loop at the device speed (km/h).
using System.Collections.Generic;
using UnityEngine;

public class BikeControl : MonoBehaviour
{
    public bool activeControl;
    public bool Stopped = true;
    public bool gameStarted = true;
    public float steer;
    public float speed;
    public float throttle;
    public float deviceSpeed;
    public float cad;
    public float slope;

    private List<Transform> points;
    /// <summary>
    /// Index of the section the bike is on, running from waypoint section to section + 1, modulo
    /// the count.
    /// </summary>
    private int section;

    void Start()
    {
        // The waypoints must exist by Start; the first section is found from wherever the bike was
        // spawned.
        points = GameObject.Find("_WayPointManager").GetComponent<WayPointManager>().GetWaypoints();
        section = WayPointManager.SectionIndex(points, transform.position);
    }

    public void ChangeBikeData(float throttle, float speed, float cadence)
    {
        this.throttle = throttle;
        deviceSpeed = speed;
        cad = cadence;
    }

    void Update()
    {
        if (!activeControl)
        {
            // Without active control the section follows wherever something else has placed the
            // transform.
            section = WayPointManager.SectionIndex(points, transform.position);
        }
        speed = activeControl && !Stopped && gameStarted ? deviceSpeed : 0;
        Vector3 position = transform.position;
        // km/h to m/s, then metres for this frame: 36 km/h over 0.02 s is 10 m/s × 0.02 = 0.2 m.
        float step = speed / 3.6f * Time.deltaTime;
        // A step longer than the gap to the next waypoint puts the bike on it, moves to the next
        // section and carries the rest of the step on from there.
        while (step > 0)
        {
            Vector3 next = points[(section + 1) % points.Count].position;
            float left = Vector3.Distance(position, next);
            if (left > step)
            {
                position = Vector3.MoveTowards(position, next, step);
                break;
            }
            position = next;
            step -= left;
            section = (section + 1) % points.Count;
        }
        Vector3 from = points[section].position, to = points[(section + 1) % points.Count].position;
        slope = WayPointManager.Slope(from, to);
        // At zero speed the transform stays put, but the slope is still refreshed for the current
        // section.
        if (speed > 0)
        {
            transform.position = position;
            transform.forward = to - from;
        }
    }
}
