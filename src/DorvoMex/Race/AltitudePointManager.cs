// The closed track's altitude points (its children, in order): the slope of each section between them, lap after lap.
using UnityEngine;

namespace DorvoMex.Race
{
    public class AltitudePointManager : MonoBehaviour
    {
        public float Slope(int index)
        {
            Vector3 a = transform.GetChild(index % transform.childCount).position;
            Vector3 b = transform.GetChild((index + 1) % transform.childCount).position;
            float run = Mathf.Sqrt((b.x - a.x) * (b.x - a.x) + (b.z - a.z) * (b.z - a.z));
            return run > 0 ? (b.y - a.y) / run : 0;
        }
    }
}
