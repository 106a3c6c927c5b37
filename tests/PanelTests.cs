// UI panel tests: the result dialog's figures from a rider's records; rank rows ordered and removed.
using System.Collections;
using System.Linq;
using DorvoMex.Race;
using TELVERIAGameKit;
using TELVERIAGameKit.Entites;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("engine")]
public class PanelTests
{
    /// <summary>
    /// Each Text sits on its own child GameObject under the given parent, as the panels expect.
    /// </summary>
    private static Text NewText(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent);
        return go.AddComponent<Text>();
    }

    private static GameResultDialog NewDialog()
    {
        // The ten Text fields are assigned directly, so fillGameResult can write into them without
        // a scene hierarchy.
        GameResultDialog d = new GameObject("Result").AddComponent<GameResultDialog>();
        Transform t = d.transform;
        d.distanceText = NewText("Distance", t); d.raceTimeText = NewText("Time", t);
        d.avgSpeedText = NewText("AvgSpeed", t); d.maxSpeedText = NewText("MaxSpeed", t);
        d.avgCadText = NewText("AvgCad", t); d.maxCadText = NewText("MaxCad", t);
        d.avgPowerText = NewText("AvgPower", t); d.maxPowerText = NewText("MaxPower", t);
        d.avgHeartText = NewText("AvgHeart", t); d.maxHeartText = NewText("MaxHeart", t);
        return d;
    }

    [Fact]
    public void FillGameResultShowsAveragesAndMaxima()
    {
        // Engine.objects, which GameObject.Find and FindObjectOfType scan, is shared by every
        // test, so Reset runs before anything is built.
        Engine.Reset();
        GameResultDialog d = NewDialog();
        // Worked figures: 1500 m shows as 1.50 km, and 83 s as 00:01:23. The speed average is
        // (20+30)/2 = 25.0, cadence (80+90)/2 = 85, power (100+200+300)/3 = 200 and heart rate
        // (120+140)/2 = 130. The maxima are printed as given.
        GamePlayer p = new GamePlayer { distance = 1500, raceTime = 83, maxSpeed = 32.5f, maxCad = 95, maxPower = 250, maxHeart = 160 };
        p.speedRecords = new ArrayList { 20f, 30f }; p.cadRecords = new ArrayList { 80, 90 };
        p.powerRecords = new ArrayList { 100, 200, 300 }; p.heartRatingRecords = new ArrayList { 120, 140 };
        d.fillGameResult(p);
        Assert.Equal("1.50km", d.distanceText.text); Assert.Equal("00:01:23", d.raceTimeText.text);
        Assert.Equal("25.0km/h", d.avgSpeedText.text); Assert.Equal("32.5km/h", d.maxSpeedText.text);
        Assert.Equal("85rpm", d.avgCadText.text); Assert.Equal("95rpm", d.maxCadText.text);
        Assert.Equal("200W", d.avgPowerText.text); Assert.Equal("250W", d.maxPowerText.text);
        Assert.Equal("130bpm", d.avgHeartText.text); Assert.Equal("160bpm", d.maxHeartText.text);

        // With empty record lists the averages must come out as zero rather than failing on a
        // divide by zero. maxHeart is left at its default of 0.
        GamePlayer empty = new GamePlayer { speedRecords = new ArrayList(), cadRecords = new ArrayList(), powerRecords = new ArrayList(), heartRatingRecords = new ArrayList() };
        d.fillGameResult(empty);
        Assert.Equal("0.0km/h", d.avgSpeedText.text); Assert.Equal("0rpm", d.avgCadText.text);
        Assert.Equal("0W", d.avgPowerText.text); Assert.Equal("0bpm", d.maxHeartText.text);
    }

    [Fact]
    public void RankRowsOrderByDistanceAndRemove()
    {
        Engine.Reset();
        // The data manager is a singleton shared across tests, so its current player is cleared
        // before any rows are built.
        GameDataManager.getInstance().CurrentPlayer = null;
        GameObject prefab = new GameObject("RowPrefab");
        RankUserItem row = prefab.AddComponent<RankUserItem>();
        prefab.AddComponent<Button>();
        row.backgroundImage = prefab.AddComponent<Image>();
        row.rankText = NewText("Rank", prefab.transform); row.nameText = NewText("Name", prefab.transform);
        row.distanceText = NewText("Distance", prefab.transform);
        // The prefab is made inactive so that GameObject.Find and FindObjectOfType skip it. Its
        // own behaviours are not awoken, because AddComponent only sends Awake to active objects
        // in a scene.
        prefab.SetActive(false);
        RankUserControl list = new GameObject("RankList").AddComponent<RankUserControl>();
        list.itemPrefab = prefab.transform;
        // Distances 100, 2500 and 700 go to riders R1, R2 and R3. After updateDistance the rows
        // must be in descending distance order: R2, R3, R1. R2's row shows 2.50 km and R1's row is
        // ranked 3.
        float[] distances = { 100, 2500, 700 };
        for (int i = 0; i < 3; i++)
            list.addItem(new RankUser { userId = i + 1, nickname = "R" + (i + 1), distance = distances[i] }, false, null);
        list.updateDistance();
        Assert.Equal(new[] { "R2", "R3", "R1" }, Names(list.transform));
        Assert.Equal("2.50km", list.transform.GetChild(0).GetComponent<RankUserItem>().distanceText.text);
        Assert.Equal("3", list.transform.GetChild(2).GetComponent<RankUserItem>().rankText.text);
        // removeItem takes the user id as a string. After R3 is removed, R1 moves up to rank 2.
        // Its row is found by the name RankUserItem_1, which carries the user id.
        list.removeItem("3");
        list.updateDistance();
        Assert.Equal(new[] { "R2", "R1" }, Names(list.transform));
        Assert.Equal("2", GameObject.Find("RankUserItem_1").GetComponent<RankUserItem>().rankText.text);
    }

    /// <summary>
    /// Reads each row's name in sibling order, so the result shows the order that updateDistance
    /// left the rows in.
    /// </summary>
    private static string[] Names(Transform t)
    {
        return Enumerable.Range(0, t.childCount).Select(i => t.GetChild(i).GetComponent<RankUserItem>().nameText.text).ToArray();
    }
}
