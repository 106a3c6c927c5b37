// The track's altitude points (its children, in order): the slope of each section between them.
using UnityEngine;

namespace DorvoMex.Race
{
    public class AltitudePointManager : MonoBehaviour
    {
        public float Slope(int index)
        {
            if (index < 0 || index + 1 >= transform.childCount)
            {
                return 0;
            }
            Vector3 a = transform.GetChild(index).position;
            Vector3 b = transform.GetChild(index + 1).position;
            float run = Mathf.Sqrt((b.x - a.x) * (b.x - a.x) + (b.z - a.z) * (b.z - a.z));
            return run > 0 ? (b.y - a.y) / run : 0;
        }
    }
}
