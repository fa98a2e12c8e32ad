/*
 * Builds the rank list once in Awake with one row per App.Ranks entry, remembers the row of the
 * player's current rank, and scrolls to it a frame later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class RankListWindow : GameScreen.Window
{
    [SerializeField]
    private GameObject _listItem;
    [SerializeField]
    private RectTransform _content;
    [SerializeField]
    private ScrollRect _scrollRect;

    protected override void Awake()
    {
        base.Awake();

        RectTransform selectedItem = null;

        foreach (var rank in App.Ranks)
        {
            var go = InstantiateListItem(_listItem, _content.transform);
            var item = go.GetComponent<RankListItem>();

            RectTransform selected = null;
            selected = item.SetUp(rank);
            // Keeps the last non-null result; if no row matches, selectedItem stays null.
            if (selected != null) selectedItem = selected;
        }
        StartCoroutine(SnapTo(selectedItem));
    }

    private IEnumerator SnapTo(RectTransform to)
    {
        // Waiting a frame and forcing a canvas update gives the new rows their layout positions
        // before they are read.
        yield return null;
        Canvas.ForceUpdateCanvases();
        // The difference between the content's and the target's points in scroll-rect space is the
        // offset that brings a point half the row height above the row's position to the scroll
        // rect's origin.
        _content.anchoredPosition = (Vector2)_scrollRect.transform.InverseTransformPoint(_content.position)
         - (Vector2)_scrollRect.transform.InverseTransformPoint(to.position + (Vector3.up * to.rect.height * .5f));
    }
    
    /// <summary>
    /// Local position and scale are reset after reparenting so the row takes its place and size
    /// inside the list.
    /// </summary>
    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        var newItem = Instantiate(item);
        newItem.SetActive(true);
        newItem.transform.SetParent(parent);
        newItem.transform.localPosition = Vector3.zero;
        newItem.transform.localScale = Vector3.one;
        return newItem;
    }
}
