// The result dialog: the rider's figures from the records, the ranking rows and the week rank.
using System;
using System.Collections;
using System.Collections.Generic;
using DorvoMex.Race;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.UI;

public class GameResultDialog : MonoBehaviour
{
    public Button exitBtn;
    public Button restartBtn;
    public Button cancelBtn;
    public Text titleText;
    public Text listTitleText;
    public Text distanceText;
    public Text raceTimeText;
    public Text avgSpeedText;
    public Text maxSpeedText;
    public Text avgCadText;
    public Text maxCadText;
    public Text avgPowerText;
    public Text maxPowerText;
    public Text avgHeartText;
    public Text maxHeartText;
    public Text weekRankText;
    public TopRankControl rankList;

    /// <summary>
    /// Distance is in metres and shown in km, for example 12345 → "12.35km". The averages come from
    /// Average over the player's record lists.
    /// </summary>
    public void fillGameResult(GamePlayer player)
    {
        distanceText.text = (player.distance / 1000f).ToString("0.00") + "km";
        raceTimeText.text = FormatTime(player.raceTime);
        avgSpeedText.text = Average(player.speedRecords).ToString("0.0") + "km/h";
        maxSpeedText.text = player.maxSpeed.ToString("0.0") + "km/h";
        avgCadText.text = Average(player.cadRecords).ToString("0") + "rpm";
        maxCadText.text = player.maxCad + "rpm";
        avgPowerText.text = Average(player.powerRecords).ToString("0") + "W";
        maxPowerText.text = player.maxPower + "W";
        avgHeartText.text = Average(player.heartRatingRecords).ToString("0") + "bpm";
        maxHeartText.text = player.maxHeart + "bpm";
    }

    /// <summary>
    /// Clears old rows first. Rows follow the list order, while the number shown is user.rank.
    /// Outside loop mode, for example raceTime 3725 and distance 20500 give "01:02:05 20.50km".
    /// </summary>
    public void fillRank(List<FinalRankUser> ranking, bool isLoop)
    {
        rankList.removeAllObj();
        foreach (FinalRankUser user in ranking)
        {
            string value = isLoop ? FormatTime(user.loopTime)
                : FormatTime(user.raceTime) + " " + (user.distance / 1000f).ToString("0.00") + "km";
            rankList.AddRow(user.rank + " " + user.nickname + " " + value);
        }
    }

    public void ShowWeekRank(int rank)
    {
        weekRankText.text = "周排名: " + rank;
    }

    /// <summary>
    /// Fractions of a second are dropped and hh leaves out whole days: 3725.9 → "01:02:05", but
    /// 90000 s (1 day 1 h) → "01:00:00".
    /// </summary>
    public static string FormatTime(float seconds)
    {
        return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Convert.ToSingle accepts boxed ints or floats alike, and an element that cannot be converted
    /// throws. An empty list yields 0 instead of NaN from dividing by zero.
    /// </summary>
    private static float Average(ArrayList records)
    {
        float sum = 0;
        foreach (object value in records)
        {
            sum += Convert.ToSingle(value);
        }
        return records.Count == 0 ? 0 : sum / records.Count;
    }
}
