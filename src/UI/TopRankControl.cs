// A container of one-Text rank rows (the finished-rank grid; also used by the result dialog).
using UnityEngine;
using UnityEngine.UI;

public class TopRankControl : MonoBehaviour
{
    public void removeAllObj()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
    }

    public void AddRow(string text)
    {
        GameObject row = new GameObject(name + "Row" + (transform.childCount + 1));
        row.transform.SetParent(transform);
        row.AddComponent<Text>().text = text;
    }
}
