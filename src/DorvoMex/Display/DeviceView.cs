// The rider's device panel: shows its player's current slope.
using DorvoMex.Race;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Display
{
    public class DeviceView : MonoBehaviour
    {
        public Text slopeText;
        public GamePlayer Player;

        public void ChangeSlope()
        {
            slopeText.text = string.Format("{0}%", Mathf.RoundToInt(Player.Slope * 100));
        }
    }
}
