// The top-rank panel in the race: rank, nickname and lap time (showType 1) or distance and progress (2).
using System.Collections.Generic;
using TELVERIAGameKit.Entites;

public class TopRankControl2 : TopRankControl
{
    public float totalMiles;
    public int showType;

    public void addItems(List<FinalRankUser> list)
    {
        foreach (FinalRankUser user in list)
        {
            string value = showType == 1
                ? GameResultDialog.FormatTime(user.loopTime)
                : (user.distance / 1000f).ToString("0.00") + "km"
                  + (totalMiles > 0 ? " " + (user.distance / totalMiles * 100).ToString("0") + "%" : "");
            AddRow(user.rank + " " + user.nickname + " " + value);
        }
    }
}
