/*
 * Builds a scrollable list of tank items and keeps the selected tank in step with a scroll
 * selection component. Awake creates items for rank-unlocked tanks, and later shows append the
 * locked ones. Two parallel lists hold each item and its RectTransform under the same index. Show
 * picks the tank to focus and hands the rects and that index to the scroll selection, which
 * reports the chosen index back through TankSelected. TankSelected raises the tank-selected event,
 * marks the chosen item and may start a delayed premium offer. Dismiss scrolls back to the
 * equipped tank and clears any advised tank.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using GameScreen;
using UnityEngine.UI;
using System.Linq;
using Framework;

public class TankListWindow : GameScreen.Window, IAdvisable<TankData>
{
    [SerializeField]
    private GameObject _listItem = null;
    [SerializeField]
    private RectTransform _content = null;
    [SerializeField]
    private TankSelectEvent _tankSelected = null;

    [SerializeField]
    private ScrollViewSelection _scrollSelection = null;

    [SerializeField]
    private SubscriptionOfferPopUp _subscriptionPopUp = null;
    [SerializeField]
    private ScreenManager _screenManager;

    /// <summary>
    /// Index into both _listItems and _listItemsRects. InstantiateItems adds to the two lists
    /// together, so one index addresses a tank's item and its rect.
    /// </summary>
    private int _currentTank = 0;
    /// <summary>
    /// Set by TakeAdvise and cleared in Dismiss. While it is set, SetUp focuses this tank instead
    /// of the equipped or passed tank.
    /// </summary>
    private TankData _advised;

    List<TankItemList> _listItems;
    List<RectTransform> _listItemsRects;

    protected override void Awake()
    {
        base.Awake();

        _listItems = new List<TankItemList>(App.NetworkManager.Tanks.Count);
        _listItemsRects = new List<RectTransform>(App.NetworkManager.Tanks.Count);

        // Only tanks with an unlocked rank are created here. SetUp appends the locked ones later,
        // so unlocked tanks always come first in the list.
        InstantiateItems(App.NetworkManager.Tanks.Where((TankData td) =>
        {
            return App.UserProfile.IsRankUnlocked(td);
        }).ToUniquelyIdentifiedList());

        _scrollSelection.EventTankSelected += TankSelected;
    }

    private void InstantiateItems(UniquelyIdentifiedList<TankData> tanksList)
    {
        foreach (TankData tank in tanksList)
        {
            // Tanks already in the list are not added again.
            if (FindIndex(tank) >= 0)
            {
                continue;
            }

            // FirstOrCreate returns an inventory item even for tanks the user does not own, so
            // unowned tanks still get a list entry.
            TankData.Item item = App.UserProfile.Inventory.FirstOrCreate(tank);

            // A tank whose purchase check reports CurrencyNotAvailable gets no item at all, so
            // FindIndex returns -1 for it later.
            if (App.Store.CanBuy(item) == Store.OrderError.CurrencyNotAvailable)
            {
                continue;
            }

            GameObject tankListItem = InstantiateListItem(_listItem, _content.transform);

            TankItemList tankItemList = tankListItem.GetComponent<TankItemList>();
            tankItemList.Setup(item);
            // Clicks go through TankSelectedOnClick to the scroll selection rather than straight
            // to TankSelected.
            tankItemList.EventItemSelected += this.TankSelectedOnClick;
            _listItems.Add(tankItemList);
            _listItemsRects.Add(tankItemList.GetComponent<RectTransform>());
        }
    }

    /// <summary>
    /// Subscribed to App.ServerSyncDone in Show. It re-reads each item's inventory entry so
    /// ownership changes appear, then reselects the current index while the window is active so the
    /// event and premium check run again.
    /// </summary>
    public void RefreshList()
    {
        foreach (TankItemList tankItemList in _listItems)
        {
            tankItemList.Setup(App.UserProfile.Inventory.FirstOrCreate(tankItemList.Tank.Data));
        }

        if (Active) TankSelected(_currentTank);
    }

    private void SetUp(TankData.Item tank = null)
    {
        if (tank == null)
        {
            tank = App.UserProfile.EquippedTank;
        }

        // The advised tank overrides both the passed tank and the equipped tank. If it is not in
        // the list, the item at index 0 is used.
        if (_advised != null)
        {
            int index = FindIndex(_advised);
            if(index<0)
                index = 0;
            tank = _listItems[index].Tank;
        }

        //Adds the missing elements (should only add new ones).
        if (tank != null && _listItems.Count != App.NetworkManager.Tanks.Count)
        {
            // Appends items for tanks whose rank is not unlocked. Tanks skipped for currency never
            // get items, so the count can stay below the network count; in that case this runs on
            // each Show, and FindIndex filters out tanks already listed.
            InstantiateItems(
               App.NetworkManager.Tanks.Where((TankData td) =>
               {
                   return !App.UserProfile.IsRankUnlocked(td);
               }).ToUniquelyIdentifiedList());
        }

        // FindIndex gives 0 for a null tank and -1 when the tank is absent, and -1 is clamped to
        // 0. For example, an equipped tank missing from the list puts the focus on the first item.
        _currentTank = FindIndex(tank);
        if (_currentTank < 0)
            _currentTank = 0;

        _scrollSelection.SetUp(_listItemsRects, _currentTank);
    }

    /// <summary>
    /// The TakeAdvise overloads narrow the advice step by step to TankData. Any other type is
    /// ignored and leaves _advised unchanged.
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
        if (advised is TankData)
        {
            TakeAdvise(advised as TankData);
        }
    }

    public void TakeAdvise(TankData advised)
    {
        _advised = advised;
    }

    public override void Show()
    {
        base.Show();

        SetUp();

        // _currentTank comes from SetUp, which falls back to the first item when the tank is missing.
        TankItemList itemList = _listItems[_currentTank];
        if (itemList != null)
        {
            // Sends the initial selection through the same path as a user click.
            TankSelectedOnClick(itemList);
        }

        foreach (TankItemList il in _listItems)
        {
            il.Refresh();
        }
        // Added on each Show. It is removed in Dismiss only when App.IsValid is true.
        App.ServerSyncDone += RefreshList;
    }

    /// <summary>
    /// Prefers the first inventory item of the given tier. If there is none, it creates an item
    /// from the first network tank with that tier; First throws if no tank has that tier. The
    /// scroll is re-centred only when that tank has a list item.
    /// </summary>
    public void ShowTournamentTank(int tier)
    {
        TankData.Item tank = null;
        var avalaibleTanks = App.UserProfile.Inventory.Where(td => (td is TankData.Item && (td as TankData.Item).Data.Tier == tier));
        if (avalaibleTanks == null || avalaibleTanks.Count() == 0)
        {
            tank = App.NetworkManager.Tanks.First((td) => td.Tier == tier).CreateItem();
        }
        else
        {
            tank = avalaibleTanks.First() as TankData.Item;
        }
        int index = FindIndex(tank);
        var selector = index >= 0 ? _listItems[index] : null;
        if (selector != null)
        {
            _currentTank = index;
            _scrollSelection.SetUp(_listItemsRects, _currentTank);
        }
        foreach (TankItemList il in _listItems)
        {
            il.Refresh();
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();

        if (App.IsValid)
        {
            // Scrolls instantly so the list rests on the equipped tank after closing. The equipped
            // tank is skipped if it has no item.
            int goTo = FindIndex(App.UserProfile.EquippedTank);
            if (goTo >= 0)
                _scrollSelection.InstantScrollTo(_listItemsRects[goTo]);
            App.ServerSyncDone -= RefreshList;
        }
        _advised = null;
    }

    /// <summary>
    /// The new instance is activated, so the template itself may stay inactive. SetParent keeps the
    /// world transform by default, so local position and scale are reset afterwards to fit the
    /// content layout.
    /// </summary>
    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject instance = Instantiate(item);
        instance.SetActive(true);
        instance.transform.SetParent(parent);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localScale = Vector3.one;

        return instance;
    }

    private void TankSelected(int currentTank)
    {
        // Selections reported while the window is closing are ignored, so no tank event fires
        // during dismissal.
        if (!Dismissing)
        {
            _currentTank = currentTank;
            _tankSelected.Invoke(_listItems[currentTank].Tank);

            foreach (TankItemList il in _listItems)
            {
                // Items are compared by reference, so only the item at currentTank is flagged as
                // selected.
                il.Selected(il == _listItems[currentTank]);
            }

            ShowPremiumPopup(_listItems[currentTank]);
        }
    }
    private void TankSelectedOnClick(TankItemList itemList)
    {
        _currentTank = FindIndex(itemList.Tank);
        _scrollSelection.SelectedOnClick(_currentTank);
    }

    private void ShowPremiumPopup(TankItemList itemList)
    {
        // Cancels a pending popup before deciding again. When the user scrolls quickly, only the
        // latest qualifying tank's two-second timer survives; stopping by name works because the
        // coroutine is started by name.
        StopCoroutine("ShowPremiumPopUpCoroutine");
        // Offers a subscription only for a premium tank that a non-VIP user does not hold in
        // inventory, and only while the popup is not already open.
        if (itemList.Tank.Data.RequiresPremium && !App.UserProfile.HasVip && !App.UserProfile.Inventory.Contains(itemList.Tank) && !_subscriptionPopUp.Active)
        {
            StartCoroutine("ShowPremiumPopUpCoroutine");
        }
    }

    IEnumerator ShowPremiumPopUpCoroutine()
    {
        yield return new WaitForSeconds(2);
        _screenManager.AppendWindow(_subscriptionPopUp);
        _subscriptionPopUp.Init(SubscriptionOfferPopUp.PopUpType.Tanks, "TanksScreen");
    }

    /// <summary>
    /// Matches by UniqueId and skips items with a null Tank or Data. A null argument returns 0, not
    /// -1, so callers treat it as the first item.
    /// </summary>
    private int FindIndex(TankData data)
    {
        if (data == null)
        {
            return 0;
        }

        int result = -1;

        for (int i = 0; i < _listItems.Count; ++i)
        {
            if (_listItems[i].Tank != null && _listItems[i].Tank.Data != null)
            {
                if (data.UniqueId.Equals(_listItems[i].Tank.Data.UniqueId))
                {
                    result = i;
                    break;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Same search keyed on an inventory item, but it uses == on the ids and reads tank.Data
    /// without a null check.
    /// </summary>
    private int FindIndex(TankData.Item tank)
    {
        if (tank == null)
        {
            return 0;
        }

        int result = -1;

        for (int i = 0; i < _listItems.Count; ++i)
        {
            if (_listItems[i].Tank != null && tank.Data.UniqueId == _listItems[i].Tank.Data.UniqueId)
            {
                result = i;
                break;
            }
        }

        return result;
    }
}
