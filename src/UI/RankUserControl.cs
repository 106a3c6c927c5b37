// The rank list: one row per rider, ordered by distance (the rider's RankUser, or
// GameDataManager.CurrentPlayer for the current rider); a tap on a row follows that rider.
using System.Collections.Generic;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.UI;

public class RankUserControl : MonoBehaviour
{
    public Transform itemPrefab;

    private List<RankUserItem> items = new List<RankUserItem>();
    /// <summary>
    /// -1 stands for no current rider. updateDistance compares it with each row's userId to colour
    /// that row green.
    /// </summary>
    private int currentUserId = -1;

    /// <summary>
    /// Does not check for duplicates, so adding the same user twice gives two rows. The click
    /// lambda captures this row's item and user. Passing false for isCurrentPlayer leaves
    /// currentUserId unchanged.
    /// </summary>
    public void addItem(RankUser user, bool isCurrentPlayer, MatchScene scene)
    {
        Transform row = Instantiate(itemPrefab, transform);
        row.gameObject.name = "RankUserItem_" + user.userId;
        row.gameObject.SetActive(true);
        RankUserItem item = row.GetComponent<RankUserItem>();
        item.user = user;
        item.nameText.text = user.nickname;
        row.GetComponent<Button>().onClick.AddListener(() => scene.ChangeOb(item, user));
        items.Add(item);
        if (isCurrentPlayer)
        {
            currentUserId = user.userId;
        }
    }

    public void removeItem(string userId)
    {
        // Matches by text, so userId 42 matches "42" but not "042"; only the first matching row is
        // removed.
        RankUserItem item = items.Find(i => i.user.userId + "" == userId);
        if (item != null)
        {
            items.Remove(item);
            Destroy(item.gameObject);
        }
    }

    public void Clear()
    {
        foreach (RankUserItem item in items)
        {
            Destroy(item.gameObject);
        }
        items.Clear();
    }

    /// <summary>
    /// Sorts rows from longest to shortest distance, and the rank shown is the position in that
    /// order. For example, distances 800 and 2500 give rank 1 "2.50km" and rank 2 "0.80km".
    /// </summary>
    public void updateDistance()
    {
        GameDataManager data = GameDataManager.getInstance();
        items.Sort((a, b) => Distance(b.user, data).CompareTo(Distance(a.user, data)));
        for (int i = 0; i < items.Count; i++)
        {
            RankUserItem item = items[i];
            // Detaching and re-attaching places each row as the last child, so after the loop the
            // hierarchy order matches the sorted list.
            item.transform.SetParent(null);
            item.transform.SetParent(transform);
            item.rankText.text = (i + 1) + "";
            item.distanceText.text = (Distance(item.user, data) / 1000f).ToString("0.00") + "km";
            item.nameText.color = item.user.userId == currentUserId ? Color.green : Color.white;
        }
    }

    public void CurrentPlayer(int userId)
    {
        currentUserId = userId;
    }

    private static float Distance(RankUser user, GameDataManager data)
    {
        // The current rider's distance is taken from GameDataManager.CurrentPlayer rather than
        // from the row's own RankUser, which may hold an older copy.
        return data.CurrentPlayer != null && data.CurrentPlayer.userId == user.userId
            ? data.CurrentPlayer.distance : user.distance;
    }
}
