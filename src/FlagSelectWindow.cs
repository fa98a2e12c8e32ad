/*
 * Two-level flag picker. On Show it lists every continent. Choosing a continent clears the list
 * and shows that continent's flags, and choosing a flag invokes _flagSelected. _cancel records the
 * level: it is true while continents are listed, so Reset from there invokes _cancelSelection,
 * while Reset from a flag list goes back to the continents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

[Serializable]
public class FlagSelectEvent: UnityEvent<FlagData> {}

public class FlagSelectWindow : GameScreen.Window
{
    [SerializeField] private FlagSelectEvent _flagSelected;
    [SerializeField] private UnityEvent _cancelSelection;
    [SerializeField] private Transform _content;
    [SerializeField] private GameObject _listItem;
    [SerializeField] private Text _continentText;

    private bool _cancel = false;

    public override void Show()
    {
        base.Show();
        // Clearing _cancel first makes Reset rebuild the continent list instead of cancelling.
        _cancel = false;
        Reset();
    }

    public void Reset()
    {
        if (_cancel)
        {
            _cancelSelection.Invoke();
        }
        else
        {

            ClearList();
            FillContinents();
        }
    }

    public IEnumerable<T> GetEnumValues<T>()
    {
        // Values come out in the enum's declaration order.
        return Enum.GetValues(typeof(T)).Cast<T>();
    }

    private void FillContinents()
    {
        _cancel = true;
        _continentText.gameObject.SetActive(false);

        foreach (FlagData.Continent continent in GetEnumValues<FlagData.Continent>())
        {
            GameObject go = InstantiateListItem(_listItem, _content);
            FlagListItem itemList = go.GetComponent<FlagListItem>();
            itemList.Setup(continent);

            itemList.EventItemSelected += Selected;
        }
    }

    private void FillFlags(FlagData.Continent continent)
    {
        _cancel = false;
        _continentText.gameObject.SetActive(true);
        _continentText.text = FlagData.ContinentName(continent);
        IEnumerable<FlagData> flags = App.Flags.OfContinent(continent);
        
        // Sorts only by the first character, and OrderBy is stable, so names sharing a first
        // letter keep the order in which App.Flags.OfContinent returned them.
        flags = flags.OrderBy(x => x.Name[0]);

        foreach (FlagData flagData in flags)
        {
            GameObject go = InstantiateListItem(_listItem, _content);
            FlagListItem itemList = go.GetComponent<FlagListItem>();
            itemList.Setup(flagData);

            itemList.EventItemSelected += Selected;
        }
    }

    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject go = Instantiate(item);
        go.SetActive(true);
        // Reparenting happens after activation, and the local position and scale are then reset to
        // zero and one under the new parent.
        go.transform.SetParent(parent);
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;

        return go;
    }

    private void ClearList()
    {
        // Destroy takes effect at the end of the frame, so old rows still exist briefly beside the
        // newly built ones.
        foreach (Transform child in _content)
            Destroy(child.gameObject);
    }

    private void Selected(FlagListItem itemList)
    {
        // A flag row ends the selection; a continent row drills down one level.
        if (itemList.IsFlag)
        {
            _flagSelected.Invoke(itemList.FlagData);
        }
        else
        {
            ClearList();
            FillFlags(itemList.Continent);
        }
    }
}
