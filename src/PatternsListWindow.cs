/*
 * The tank pattern picker. Awake builds the rows: row 0 stands for no pattern, followed by each
 * valid pattern, limited-time offers first and then by hard-currency cost. Patterns whose CanBuy
 * check reports CurrencyNotAvailable are left out. OnEnable hooks the scroll selection and selects
 * the equipped pattern's row, and SetUp picks the advised pattern if one was given, otherwise the
 * equipped one, and positions the scroll there. Dismiss undoes the hook and clears the advice.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Collections.Generic;

public class PatternsListWindow : CustomsListWindow, IAdvisable<TankPatternData>
{
    /// <summary>
    /// Set through TakeAdvise, preferred over the equipped pattern in SetUp, and cleared on
    /// Dismiss.
    /// </summary>
    TankPatternData _advised = null;

    protected override void Awake()
    {
        base.Awake();

        // OrderByDescending on a bool puts limited-time offers first; ties are then ordered by
        // ascending hard-currency cost.
        var sortedList = App.NetworkManager.TankPatterns.Where(x => x.IsValid)
                                                        .OrderByDescending(x => x.IsLimitedTimeOffer)
                                                        .ThenBy(x => x.BaseStoreInfo.HardCurrencyCost);

        _listItems = new List<CustomsListItem>();
        _listItemsRects = new List<RectTransform>();

        // The empty row is always added first, which is why both FindIndex overloads map null to
        // 0.
        GameObject newListItem = InstantiateListItem(_listItem, _content.transform);
        CustomsListItem customsListItem = newListItem.GetComponent<CustomsListItem>();
        customsListItem.Setup(null);
        customsListItem.EventItemSelected += CustomSelectedOnClick;
        _listItems.Add(customsListItem);
        _listItemsRects.Add(customsListItem.GetComponent<RectTransform>());

        foreach (TankCustomsData pattern in sortedList)
        {
            // Fetches the player's inventory item for this pattern, creating it if absent, so each
            // row holds a usable item rather than the bare data.
            TankCustomsData.Item usableItem =
                App.UserProfile.Inventory.FirstOrCreate<User.Inventory.IItem, TankCustomsData, TankCustomsData.Item>(pattern);

            if (App.Store.CanBuy(usableItem, Store.Currency.Unknown) == Store.OrderError.CurrencyNotAvailable)
            {
                continue;
            }

            newListItem = InstantiateListItem(_listItem, _content.transform);
            customsListItem = newListItem.GetComponent<CustomsListItem>();
            customsListItem.Setup(usableItem);
            customsListItem.EventItemSelected += CustomSelectedOnClick;
            _listItems.Add(customsListItem);
            _listItemsRects.Add(customsListItem.GetComponent<RectTransform>());
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();

        // Subscribed here and removed in Dismiss; the two must stay paired or handlers pile up on
        // each enable.
        _scrollSelection.EventTankSelected += CustomSelected;

        // FindIndex returns 0 for a null pattern and -1 when not found; an equipped pattern that
        // is not in the list falls back to row 0.
        int index = FindIndex(App.UserProfile.EquippedPattern);

        if (index < 0) index = 0;

        CustomsListItem listItem = _listItems[index];

        SetUp();

        if (listItem != null)
        {
            CustomSelectedOnClick(listItem);
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();

        _currentCustom = -1;
        _scrollSelection.EventTankSelected -= CustomSelected;
        _advised = null;
    }

    public override void SetUp()
    {
        TankPatternData.Item patternData = null;

        // An advised pattern is resolved through its row's Customs item. When it is not listed,
        // row 0 is used instead.
        if (_advised != null)
        {
            int index = FindIndex(_advised);

            if (index < 0) index = 0;

            patternData = _listItems[index].Customs as TankPatternData.Item;
        }
        else
        {
            patternData = App.UserProfile.EquippedPattern;
        }

        int i = FindIndex(patternData);

        if (i < 0) i = 0;

        CustomSelected(i);

        _scrollSelection.SetUp(_listItemsRects, i);
    }

    private int FindIndex(TankPatternData data)
    {
        // A null pattern maps to the empty row at index 0.
        if (data == null) return 0;

        // Compares UniqueId with each row's Customs data, skips rows without Customs, and returns
        // -1 when nothing matches.
        int index = -1;

        for (int i = 0; i < _listItems.Count; i++)
        {
            var customs = _listItems[i].Customs;
            if (customs != null)
            {
                if (data.UniqueId.Equals(customs.Data.UniqueId))
                {
                    index = i;
                    break;
                }
            }

        }

        return index;
    }


    private int FindIndex(TankPatternData.Item pattern)
    {
        // Same search for an inventory item, comparing its Data.UniqueId with ==.
        if (pattern == null) return 0;

        int index = -1;

        for (int i = 0; i < _listItems.Count; i++)
        {
            if (_listItems[i].Customs != null && pattern.Data.UniqueId == _listItems[i].Customs.Data.UniqueId)
            {
                index = i;
                break;
            }
        }

        return index;
    }

    #region IAdvisable members

    /// <summary>
    /// Narrows the advice step by step to TankPatternData; advice of any other type is ignored
    /// without error.
    /// </summary>
    public void TakeAdvise(object advise)
    {
        if (advise is UnityEngine.Object)
        {
            TakeAdvise(advise as UnityEngine.Object);
        }
    }

    public void TakeAdvise(UnityEngine.Object advised)
    {
        if (advised is TankPatternData)
        {
            TakeAdvise(advised as TankPatternData);
        }
    }

    /// <summary>
    /// Only stores the advice; it takes effect the next time SetUp runs.
    /// </summary>
    public void TakeAdvise(TankPatternData advised)
    {
        _advised = advised;
    }

    #endregion
}
