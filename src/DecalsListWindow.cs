/*
 * Builds the decal list once on wake, with an empty first row and then one row per purchasable
 * decal. On each enable it selects the advised decal, or else the equipped one. Row items and
 * their rect transforms are kept in parallel lists, and the scroll selection receives the rects
 * together with the chosen index.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TankNetwork;

public class DecalsListWindow : CustomsListWindow, IAdvisable<TankDecalData>
{
    TankDecalData _advised;

    protected override void Awake()
    {
        base.Awake();
        // Keeps valid decals, with limited-time offers first and then by ascending hard currency
        // cost.
        var decals = App.NetworkManager.TankDecals.Where(x => x.IsValid).OrderByDescending(x => x.IsLimitedTimeOffer).ThenBy(x => x.BaseStoreInfo.HardCurrencyCost);

        _listItems = new List<CustomsListItem>();
        _listItemsRects = new List<RectTransform>();

        // Row 0 holds a null item meaning no decal, and both FindIndex overloads return 0 for null
        // to match this row.
        var item = InstantiateListItem(_listItem, _content.transform);
        var customsItem = item.GetComponent<CustomsListItem>();
        customsItem.Setup(null);
        customsItem.EventItemSelected += CustomSelectedOnClick;
        _listItems.Add(customsItem);
        _listItemsRects.Add(customsItem.GetComponent<RectTransform>());


        foreach (TankDecalData data in decals)
        {
            TankCustomsData.Item newItem = App.UserProfile.Inventory.FirstOrCreate(data);
            // Decals the store reports as CurrencyNotAvailable get no row, so row indices do not
            // follow the decal order one to one.
            if(App.Store.CanBuy(newItem,Store.Currency.Unknown) == Store.OrderError.CurrencyNotAvailable)
            {
                continue;
            }
            item = InstantiateListItem(_listItem, _content.transform);
            customsItem = item.GetComponent<CustomsListItem>();
            customsItem.Setup(newItem);
            customsItem.EventItemSelected += CustomSelectedOnClick;
            _listItems.Add(customsItem);
            _listItemsRects.Add(customsItem.GetComponent<RectTransform>());
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
        _scrollSelection.EventTankSelected += CustomSelected;
        // FindIndex returns -1 when the equipped decal is not listed; then no row is clicked.
        var index = FindIndex(App.UserProfile.EquippedDecal);
        var target = index >= 0 ? _listItems[index] : null;
        // The equipped row is found before SetUp and clicked after it, so it still receives the
        // click handler's effects when SetUp picked an advised row.
        SetUp();
        if (target != null)
        {
            CustomSelectedOnClick(target);
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();
        _currentCustom = -1;
        _scrollSelection.EventTankSelected -= CustomSelected;
        // Clearing advice makes the next SetUp fall back to the equipped decal.
        _advised = null;
    }

    public override void SetUp()
    {
        TankDecalData.Item toEquip = null;

        if (_advised != null)
        {
            int index = FindIndex(_advised);
            // Advice that is not listed falls back to row 0, whose null item makes toEquip null,
            // so the next search returns 0 again.
            if(index < 0) { index = 0; }
            toEquip = (_listItems[index].Customs as TankDecalData.Item);
        }
        else
        {
            toEquip = App.UserProfile.EquippedDecal;
        }
        int selectedIndex = FindIndex(toEquip);
        // An equipped decal that is not in the list falls back to the first row.
        if(selectedIndex < 0) { selectedIndex = 0; }
        CustomSelected(selectedIndex);
        _scrollSelection.SetUp(_listItemsRects, selectedIndex);
    }

    /// <summary>
    /// Returns the first non-empty row whose decal UniqueId equals the given one, or -1 when none
    /// does.
    /// </summary>
    int FindIndex(TankDecalData data)
    {
        // A null decal maps to the empty row at index 0.
        if(data == null) { return 0; }
        int equippedIndex = -1;
        for (int i = 0; i < _listItems.Count; i++)
        {
            if (_listItems[i].Customs != null)
            {
                if (data.UniqueId.Equals(_listItems[i].Customs.Data.UniqueId))
                {
                    equippedIndex = i;
                    break;
                }
            }
        }
        return equippedIndex;
    }

    /// <summary>
    /// Runs the same search for an inventory item by its data's UniqueId, and null again means row
    /// 0.
    /// </summary>
    int FindIndex(TankDecalData.Item decal)
    {
        if(decal == null) { return 0; }
        int equippedIndex = -1;
        for (int i = 0; i < _listItems.Count; i++)
        {
            if (_listItems[i].Customs != null && decal.Data.UniqueId == _listItems[i].Customs.Data.UniqueId)
            {
                equippedIndex = i;
                break;
            }
        }
        return equippedIndex;
    }

    /// <summary>
    /// Narrows untyped advice step by step; anything that is not a TankDecalData is ignored and
    /// leaves earlier advice in place.
    /// </summary>
    public void TakeAdvise(object advise)
    {
        if (advise is UnityEngine.Object) { TakeAdvise(advise as UnityEngine.Object); }
    }

    public void TakeAdvise(UnityEngine.Object advised)
    {
        if (advised is TankDecalData) { TakeAdvise(advised as TankDecalData); }
    }

    public void TakeAdvise(TankDecalData advised)
    {
        // The advice is only stored here and takes effect on the next SetUp, such as the one
        // OnEnable runs.
        _advised = advised;
    }
}
