// The dashboard over the race: distance, slope, race time, altitude and the exit button.
using UnityEngine;
using UnityEngine.UI;

public class HeadDashboard : MonoBehaviour
{
    public Button exitBtn;
    public Text distanceText;
    public Text slopeText;
    public Text raceTimeText;
    public Text altitudeText;

    public void RefreshDistance(float metres)
    {
        // Takes metres and shows km with two decimals, for example 1500 → "1.50km".
        distanceText.text = (metres / 1000f).ToString("0.00") + "km";
    }

    /// <summary>
    /// Race time goes through GameResultDialog.FormatTime, so the dashboard and the result dialog
    /// show the same hh:mm:ss form. Altitude is rounded to whole metres.
    /// </summary>
    public void RefreshData(int slopePercent, float raceTime, float altitude)
    {
        slopeText.text = slopePercent + "%";
        raceTimeText.text = GameResultDialog.FormatTime(raceTime);
        altitudeText.text = altitude.ToString("0") + "m";
    }

    /// <summary>
    /// Shows "0.00km", "0%", "00:00:00" and "0m".
    /// </summary>
    public void CleanData()
    {
        RefreshDistance(0);
        RefreshData(0, 0, 0);
    }
}
