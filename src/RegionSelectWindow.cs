/*
 * Lists server regions as RegionItem rows. Choosing a row fires _flagSelected, sets
 * App.ServerRegion and records in PlayerPrefs the chosen region and how many times in a row it was
 * picked; Reset raises the cancel event instead.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class RegionSelectWindow : GameScreen.Window
{
    [SerializeField]
    private RegionSelectEvent _flagSelected;

    [SerializeField]
    private UnityEvent _cancelSelection;

    [SerializeField]
    private Transform _content;

    [SerializeField]
    private GameObject _listItem;

    public override void Show()
    {
        base.Show();
    }

    public void Reset()
    {
        _cancelSelection.Invoke();
    }

    public void FillRegions(List<RegionPing> regions)
    {
        // Existing rows are removed first so repeated calls do not stack lists.
        ClearListItem();
        // iterate over regions and instantiate items
        foreach(var region in regions)
        {
            var go = InstantiateListItem(_listItem, _content);
            var item = go.GetComponent<RegionItem>();
            item.Setup(region);
            // Rows are new on each fill, so each carries a single subscription to Selected.
            item.EventItemSelected+=Selected;
        }
    }

    // private methods
	private void ClearListItem()
	{
		// Destroy takes effect at the end of the frame, so old rows are still children while new
		// ones are added in the same call.
		foreach (Transform child in _content)
            Destroy(child.gameObject);
	}

	private GameObject InstantiateListItem(GameObject item, Transform parent)
	{
		var newItem = Instantiate(item);
		newItem.SetActive(true);
		newItem.transform.SetParent(parent);
		newItem.transform.localPosition = Vector3.zero;
		newItem.transform.localScale = Vector3.one;
		return newItem;
	}

    private void Selected(RegionPing region)
    {
        // send region after selection is made.
        _flagSelected.Invoke(region);

        App.ServerRegion = region;

        // also save to pref for easily rejoining the server on next login.
        string savedRegion = PlayerPrefs.GetString("kUserSelectedRegion");
        // Choosing the saved region again raises the stored count by one (region A saved with
        // count 2, picking A gives 3); a different region is saved and the count restarts at 1.
        int timeSelected = 0;
        if(savedRegion == region.Region)
        {
            // repeated choice, track it.
            timeSelected = PlayerPrefs.GetInt("kUserSelectedRegionTimes", 0);
        }
        else
        {
            PlayerPrefs.SetString("kUserSelectedRegion", region.Region);
        }
        PlayerPrefs.SetInt("kUserSelectedRegionTimes", timeSelected+1);
        // Writes the changed prefs to disk now instead of waiting for the application to quit.
        PlayerPrefs.Save();
    }
}

/// <summary>
/// A concrete serializable subclass lets a UnityEvent carrying a RegionPing be shown and wired in
/// the Inspector.
/// </summary>
[System.Serializable]
public class RegionSelectEvent : UnityEvent<RegionPing>
{ }
