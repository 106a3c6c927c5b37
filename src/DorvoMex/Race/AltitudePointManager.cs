// The closed track's altitude points (its children, in order): the slope of each section between them, lap after lap.
using UnityEngine;

namespace DorvoMex.Race
{
    public class AltitudePointManager : MonoBehaviour
    {
        public float Slope(int index)
        {
            return WayPointManager.Slope(transform.GetChild(index % transform.childCount).position,
                transform.GetChild((index + 1) % transform.childCount).position);
        }
    }
}
