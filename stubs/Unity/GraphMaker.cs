// Stand-in for the Graph Maker asset (WMG_Axis_Graph, WMG_Series, WMG_List): series as child objects, one point object per value.
using System.Collections.Generic;
using UnityEngine;

public class WMG_Axis_Graph : MonoBehaviour
{
    public float xAxisMaxValue = 100;
    public float yAxisMaxValue = 100;
    public float xAxisLength = 100;
    public float yAxisLength = 100;
    public List<WMG_Series> lineSeries = new List<WMG_Series>();

    public WMG_Series addSeries()
    {
        GameObject go = new GameObject("Series" + lineSeries.Count);
        go.transform.SetParent(transform, false);
        WMG_Series series = go.AddComponent<WMG_Series>();
        lineSeries.Add(series);
        return series;
    }

    public void deleteSeries()
    {
        if (lineSeries.Count == 0) return;
        WMG_Series last = lineSeries[lineSeries.Count - 1];
        lineSeries.RemoveAt(lineSeries.Count - 1);
        Destroy(last.gameObject);
    }
}

public class WMG_Series : MonoBehaviour
{
    public enum areaShadingTypes
    {
        None,
        Solid
    }

    public bool hidePoints;
    public Color lineColor;
    public areaShadingTypes areaShadingType;
    public Color areaShadingColor;
    public WMG_List<Vector2> pointValues = new WMG_List<Vector2>();
    private List<GameObject> points = new List<GameObject>();

    public List<GameObject> getPoints()
    {
        WMG_Axis_Graph graph = transform.parent.GetComponent<WMG_Axis_Graph>();
        while (points.Count > pointValues.Count)
        {
            Destroy(points[points.Count - 1]);
            points.RemoveAt(points.Count - 1);
        }
        while (points.Count < pointValues.Count)
        {
            GameObject point = new GameObject("Point" + points.Count);
            point.transform.SetParent(transform, false);
            points.Add(point);
        }
        float xScale = graph.xAxisLength / graph.xAxisMaxValue;
        float yScale = graph.yAxisLength / graph.yAxisMaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            Vector2 v = pointValues[i];
            points[i].transform.position = graph.transform.position + new Vector3(v.x * xScale, v.y * yScale, 0);
        }
        return points;
    }
}

public class WMG_List<T>
{
    public List<T> list { get; private set; } = new List<T>();

    public int Count => list.Count;

    public T this[int index]
    {
        get { return list[index]; }
        set { list[index] = value; }
    }

    public void SetList(IEnumerable<T> items)
    {
        list = new List<T>(items);
    }
}
