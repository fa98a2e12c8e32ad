/*
 * Window listing the part upgrade rows, with a scroll selection kept in step with the current row.
 * Awake routes row clicks and scroll changes to the window. Show refreshes the rows, picks a
 * starting row, selects it and subscribes to server sync until Dismiss unsubscribes. An advised
 * upgrade wins the start choice, else a row with a delivered order. TakeAdvise must run before
 * Show to count. Each selection raises _upgradeSelected with the row's buyable upgrade and part.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using GameScreen;


public class UpgradeListWindow : Window, IAdvisable<TankData.Item.BuyablePartUpgrade>, IAdvisable
{
    [SerializeField] RectTransform _content = null;
    [SerializeField] List<UpgradeItemList> _listItems = null;
    [SerializeField] ScrollViewSelection _scrollSelection = null;
    [SerializeField] UpgradeSelectEvent _upgradeSelected;

    int _currentUpgrade = 0;
    List<RectTransform> _listItemsRects;

    TankData.Item.BuyablePartUpgrade _advised;


    #region UnityMonoFunctions
    protected override void Awake()
    {
        base.Awake();

        // This rect list is index-aligned with _listItems, so scroll indices map directly to rows.
        _listItemsRects = new List<RectTransform>(5);
        foreach(UpgradeItemList upgradeItemList in _listItems)
        {
            upgradeItemList.EventItemSelected += UpgradeSelectedOnClick;
            _listItemsRects.Add(upgradeItemList.GetComponent<RectTransform>());
        }
        _scrollSelection.EventTankSelected += UpgradeSelected;
    }
    #endregion

    #region Functions
    public void RefreshList()
    {
        foreach (UpgradeItemList upgradeItemList in _listItems)
        {
            upgradeItemList.RefreshItem();
        }

        // Selection is re-applied only while the window is active; a sync while hidden just
        // refreshes the rows.
        if (Active)
            UpgradeSelected(_currentUpgrade);
    }

    void SetUp()
    {
        // Walks rows from last to first. A row matching the advised level, tank data and part wins
        // immediately. Otherwise the lowest-index row with a delivered warning is chosen, e.g.
        // warnings on rows 1 and 3 leave 1. With no match, _currentUpgrade keeps its previous
        // value.
        for (int i = _listItems.Count - 1; i >= 0; --i)
        {
            TankData.Item.BuyablePartUpgrade upgrade = _listItems[i].BuyableUpgrade;
            if (_advised != null 
                && upgrade != null 
                && upgrade.Level == _advised.Level
                && upgrade.Tank.Data == _advised.Tank.Data
                && upgrade.PartName == _advised.PartName)
            {
                _currentUpgrade = i;
                break;
            }

            if (_listItems[i].CheckDeliveredWarning())
            {
                _currentUpgrade = i;
            }
        }
        _scrollSelection.SetUp(_listItemsRects, _currentUpgrade);
    }
    #endregion

    #region Public Functions
    public override void Show()
    {
        base.Show();
        RefreshList();
        SetUp();
        // The starting row is selected as if clicked, which routes the choice through the scroll
        // selection.
        UpgradeItemList item = _listItems[_currentUpgrade];
        if (item != null)
            UpgradeSelectedOnClick(item);
        App.ServerSyncDone += RefreshList;
    }

    public override void Dismiss()
    {
        base.Dismiss();
        App.ServerSyncDone -= RefreshList;
    }

    int FindUpgradeIndex(TankData.PartName type)
    {
        // Only the first five rows are searched, and an unmatched type falls back to row 0.
        for (int i = 0; i < 5; i++)
        {
            UpgradeItemList item = _listItems[i];
            if (item.Type == type)
            {
                return i;
            }
        }
        return 0;
    }
    #endregion

    #region TransformEvents
    GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        // Clones a template row, activates it and places it under the parent at zero local
        // position and unit scale.
        GameObject itemInstantiated = Instantiate(item);

        itemInstantiated.SetActive(true);
        itemInstantiated.transform.SetParent(parent);
        itemInstantiated.transform.localPosition = Vector3.zero;
        itemInstantiated.transform.localScale = Vector3.one;
        return itemInstantiated;
    }

    void UpgradeSelected(int current)
    {
        // While dismissing only the event is suppressed; the highlight and _currentUpgrade still
        // update.
        if (!Dismissing)
            _upgradeSelected.Invoke(_listItems[current].BuyableUpgrade, _listItems[current].Type);
        _currentUpgrade = current;
        foreach (UpgradeItemList itemList in _listItems)
        {
            itemList.Selected(itemList == _listItems[current]);
        }
    }

    void UpgradeSelectedOnClick(UpgradeItemList itemList)
    {
        _currentUpgrade = FindUpgradeIndex(itemList.Type);
        _scrollSelection.SelectedOnClick(_currentUpgrade);
    }
    #endregion


    public void TakeAdvise(TankData.Item.BuyablePartUpgrade advised)
    {
        _advised = advised;
    }

    /// <summary>
    /// Advice of any other type is ignored; only part upgrades are kept for SetUp.
    /// </summary>
    public void TakeAdvise(object advised)
    {
        if (advised is TankData.Item.BuyablePartUpgrade)
            TakeAdvise(advised as TankData.Item.BuyablePartUpgrade);
    }
}
