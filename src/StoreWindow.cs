using System.Collections.Generic;
using UnityEngine;
using GameScreen;
using System.Linq;
using Ads;
using Framework;
using TempAABB;
using UnityEngine.UI;

/// <summary>
/// Represents a window that contains all available packs to purchase.
/// It can be shown from any screen at any time.
/// It contains multiple lists of packs that get shown/hidden as appropriate,
/// including Premium, Diamonds (red currency), Coins (gold currency), Bundles, Subscriptions.
/// </summary>
public class StoreWindow : Window
{
    // the different PackWindow objects used (one per list/tab)
    [SerializeField] private PackagesWindow _subscriptionsList;
    [SerializeField] private PackagesWindow _premiumList;
    [SerializeField] private PackagesWindow _diamondsList;
    [SerializeField] private PackagesWindow _coinsList;
    [SerializeField] private PackagesWindow _bundlesList;
    [SerializeField] private PackagesWindow _offersList;
    [SerializeField] private PackagesWindow _chestsList;

    // references to the top tab buttons, each of which contain an "On" state object and an "Off" sate object
    [SerializeField] private GameObject _coinsOn;
    [SerializeField] private GameObject _coinsOff;
    [SerializeField] private GameObject _diamondsOn;
    [SerializeField] private GameObject _diamondsOff;
    [SerializeField] private GameObject _premiumOn;
    [SerializeField] private GameObject _premiumOff;
    [SerializeField] private GameObject _bundlesOn;
    [SerializeField] private GameObject _bundlesOff;
    [SerializeField] private GameObject _subscriptionsOn;
    [SerializeField] private GameObject _subscriptionsOff;
    [SerializeField] private GameObject _offersOn;
    [SerializeField] private GameObject _offersOff;
    [SerializeField] private GameObject _chestsOn;
    [SerializeField] private GameObject _chestsOff;

    // references to the bottom tab buttons with currency and title, one for each tab
    [SerializeField] private GameObject _coinsBottom;
    [SerializeField] private GameObject _diamondsBottom;
    [SerializeField] private GameObject _premiumBottom;
    [SerializeField] private GameObject _bundlesBottom;
    [SerializeField] private GameObject _subscriptionsBottom;
    [SerializeField] private GameObject _offersBottom;
    [SerializeField] private GameObject _chestsBottom;

    [SerializeField] private Button _watchAdsButton;
    [SerializeField] private PlacementData _hardCurrencyAdPlacement;

    [SerializeField] private ScreenManager _screenManager;

    // tracks the active tab/category and the currently active PackWindow object
    private PackItemData.PackCategory _activeCategory = PackItemData.PackCategory.SoftCurrency;
    private PackagesWindow _activeWindow;

    // tracks the active bottom tab button
    private StoreBottonButton _activeButton;

    // tracked to avoid re-initializing the UI when it's enabled; reset on disable
    private bool _initializedForThisEnabling;

    protected override void Awake()
    {
        base.Awake();

        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone += OnServerSyncDone;

			if (App.UserProfile != null)
			{
				App.UserProfile.DiscountCouponChanged += RefreshPacks;
				App.UserProfile.VipEndingDateChanged += RefreshPacks;
				App.UserProfile.TankPurchased += RefreshPacks;				
			}
        }

		// on awake opens on the offers category if new offers are available, otherwise on the chests category if the powerup shop is new,
		// otherwise on the category requested by the awake screen
        List<PackItemData.Item> newOffers;
        // This is read without the Singleton<App>.IsValid check used above, so Awake depends on
        // App and its PowerupShopManager being available here.
        HandlerResponses.PowerupShop powerupShop = App.PowerupShopManager.PowerupShop;
        // Offers and new chests only take over the opening tab when the window was not opened for
        // subscriptions. A subscription request always lands on the Subscription tab, even when
        // new offers or a new powerup shop are pending.
        if (_screenManager.AwakeScreen != App.MenusScreen.SubscriptionStore
            && PackagesWindow.CheckNewOffer(out newOffers))
        {
            Init(PackItemData.PackCategory.Offers);
            return;
        }

        if (_screenManager.AwakeScreen != App.MenusScreen.SubscriptionStore && powerupShop != null && powerupShop.isNew)
        {
            Init(PackItemData.PackCategory.ChestPack);
            return;
        }
		
		switch (_screenManager.AwakeScreen)
        {
            case App.MenusScreen.PremiumStore:
                Init(PackItemData.PackCategory.Premium);
                break;
            case App.MenusScreen.SubscriptionStore:
                Init(PackItemData.PackCategory.Subscription);
                break;
            default:
                Init();
                break;
        }
    }

    private void OnDestroy()
    {
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSyncDone;

            if (App.UserProfile != null)
            {
                App.UserProfile.DiscountCouponChanged -= RefreshPacks;
                App.UserProfile.VipEndingDateChanged -= RefreshPacks;
                App.UserProfile.TankPurchased -= RefreshPacks;
            }
        }
    }

    /// <summary>
    /// Handles the case where the window was created before App.UserProfile existed, so Awake could
    /// not subscribe. It wires the profile events and rebuilds every list from the synced data.
    /// </summary>
    private void OnServerSyncDone()
    {
        // if window is created on server sync, add listeners and force refresh
        if (App.UserProfile != null)
        {
            // Removing the handlers before adding them keeps exactly one subscription per event.
            // Without this, a window whose Awake already subscribed would run RefreshPacks twice
            // for each profile change after a server sync.
            App.UserProfile.DiscountCouponChanged -= RefreshPacks;
            App.UserProfile.VipEndingDateChanged -= RefreshPacks;
            App.UserProfile.TankPurchased -= RefreshPacks;

            App.UserProfile.DiscountCouponChanged += RefreshPacks;
            App.UserProfile.VipEndingDateChanged += RefreshPacks;
            App.UserProfile.TankPurchased += RefreshPacks;

            RefreshPacks();
        }
    }

    /// <summary>
    /// Remotely configured under the key nameof(StoreWindow). When no remote value exists, Default
    /// is used, and CheapItemsFirst is then false, so every list sorts most expensive first.
    /// </summary>
    private class Config
    {
        public bool CheapItemsFirst;
        public static readonly Config Default = new Config();
    }

    private static Config GetConfig()
    {
        return BRIBEVEL.Modules.RemoteConfig.Get<Config>(nameof(StoreWindow), Config.Default);
    }

    /// <summary>
    /// Refreshes all package lists
    /// </summary>
    private void RefreshPacks()
    {
        _premiumList.Refresh(GetPacks(PackItemData.PackCategory.Premium));
        _diamondsList.Refresh(GetPacks(PackItemData.PackCategory.HardCurrency));
        _coinsList.Refresh(GetPacks(PackItemData.PackCategory.SoftCurrency));
        _bundlesList.Refresh(GetPacks(PackItemData.PackCategory.Bundle));
        _subscriptionsList.Refresh(GetPacks(PackItemData.PackCategory.Subscription, PackItemData.PackCategory.SubscriptionFreeTrial));     
        _offersList.Refresh(GetPacks(PackItemData.PackCategory.Offers));       
        _chestsList.Refresh(GetPacks(PackItemData.PackCategory.ChestPack));    
    }

    private bool HasCategory(PackItemData.PackCategory[] categories, PackItemData.PackCategory category)
    {
        if (categories.Length > 0)
        {
            for (int i = 0; i < categories.Length; i++)
            {
                if (categories[i] == category)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Creates a list of packs.
    /// If "Premium" is requested, then the list created will only contain packs bought with hard currency
    /// </summary>
    private IOrderedEnumerable<PackItemData.Item> GetPacks(params PackItemData.PackCategory[] categories)
    {
        //All packs list, filtered by category and sorted by price
        IOrderedEnumerable<PackItemData.Item> list = null;
        if (HasCategory(categories, PackItemData.PackCategory.Premium))
        {
            if (GetConfig().CheapItemsFirst)
            {
                // Premium packs are priced in hard currency, so packs with no HardCurrencyCost are
                // dropped. The rest are ordered by that cost.
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.HardCurrencyCost != null
                       select p.CreatePackItem()
                        into i
                       orderby i.BaseStoreInfo.HardCurrencyCost.Value
                       select i;
            }
            else
            {
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.HardCurrencyCost != null
                       select p.CreatePackItem()
                        into i
                       orderby i.BaseStoreInfo.HardCurrencyCost.Value descending
                       select i;
            }
        }
        else if (HasCategory(categories,PackItemData.PackCategory.Offers))
        {
            //Packs for sale list - safety filter - packs that canBuy and havent expired yet
            if (GetConfig().CheapItemsFirst)
            {
                // Offers must be real-money packs the player's rank unlocks. After the pack item
                // is created, each offer must also pass the tournament medal check, still be
                // buyable, and not have expired. Offers are ordered by the store price tier.
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId != null && App.UserProfile.IsRankUnlocked(p)
                       select p.CreatePackItem()
                       into pi
                       where App.UserProfile.IsPackUnlockedTournamentMedal(pi) && App.OffersStats.PackCanBuy(pi.Data) && !App.OffersStats.PackHasExpired(pi.Data)
                       orderby pi.BaseStoreInfo.IapId.ExpectedPriceTier
                       select pi;
            }
            else
            {
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId != null && App.UserProfile.IsRankUnlocked(p)
                       select p.CreatePackItem()
                       into pi
                       where App.UserProfile.IsPackUnlockedTournamentMedal(pi) && App.OffersStats.PackCanBuy(pi.Data) && !App.OffersStats.PackHasExpired(pi.Data)
                       orderby pi.BaseStoreInfo.IapId.ExpectedPriceTier descending
                       select pi;
            }

        }
        else if (HasCategory(categories,PackItemData.PackCategory.ChestPack))
        {
            //Chest special list
            //Applying some extra filters and different sorting
            if (GetConfig().CheapItemsFirst)
            {
                // Chests are the only list limited to packs without an IapId. They sort by hard
                // cost when one exists, otherwise by soft cost, so the two currencies share one
                // scale. For example, a 50-diamond chest sorts before a 100-coin chest when cheap
                // items come first. A chest with neither cost would fail on
                // SoftCurrencyCost.Value.
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId == null
                       select p.CreatePackItem()
                       into i
                       orderby (i.BaseStoreInfo.HardCurrencyCost != null) ? i.BaseStoreInfo.HardCurrencyCost.Value : i.BaseStoreInfo.SoftCurrencyCost.Value
                       select i;
            }
            else
            {
                list = from p in App.Packs
                       where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId == null
                       select p.CreatePackItem()
                       into i
                       orderby (i.BaseStoreInfo.HardCurrencyCost != null) ? i.BaseStoreInfo.HardCurrencyCost.Value : i.BaseStoreInfo.SoftCurrencyCost.Value descending
                       select i;
            }
        }
        else
        {
            //Diamonds, coins, bundles, subscriptions get the regular treatment
            if (GetConfig().CheapItemsFirst)
            {
                // Diamonds, coins, bundles and subscriptions keep only real-money packs, ordered
                // by store price tier. This applies to both the plain and free-trial subscription
                // categories.
                list = from p in App.Packs
                          where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId != null
                          select p.CreatePackItem()
                          into i
                          orderby i.BaseStoreInfo.IapId.ExpectedPriceTier
                          select i;
            }
            else
            {
                list = from p in App.Packs
                          where HasCategory(categories, p.Category) && p.BaseStoreInfo.IapId != null
                          select p.CreatePackItem()
                          into i
                          orderby i.BaseStoreInfo.IapId.ExpectedPriceTier descending
                          select i;
            }
        }

        return list;
    }

    /// <summary>
    /// Initializes the UI
    /// </summary>
    private void Init(PackItemData.PackCategory intialActiveCategory = PackItemData.PackCategory.SoftCurrency)
    {
        // Init runs from Awake, then again from SetActiveTab when the flag is still false, so this
        // guard makes every later call a no-op until the flag is cleared. The flag is never
        // cleared in the shown code, so after the first Init a later call with a different
        // category does not change the opening tab.
        if (_initializedForThisEnabling) //Don't re-initialize
        {
            return;
        }

        _activeCategory = intialActiveCategory;

        _premiumList.Setup(GetPacks(PackItemData.PackCategory.Premium));
        _diamondsList.Setup(GetPacks(PackItemData.PackCategory.HardCurrency));
        _coinsList.Setup(GetPacks(PackItemData.PackCategory.SoftCurrency));
        _bundlesList.Setup(GetPacks(PackItemData.PackCategory.Bundle));
        _subscriptionsList.Setup(GetPacks(PackItemData.PackCategory.Subscription, PackItemData.PackCategory.SubscriptionFreeTrial));
        _offersList.Setup(GetPacks(PackItemData.PackCategory.Offers));
        _chestsList.Setup(GetPacks(PackItemData.PackCategory.ChestPack));

        // The Offers case also marks offers as shown, which is what clears the new-offer condition
        // that Awake checks.
        switch (intialActiveCategory)
        {
            case PackItemData.PackCategory.SoftCurrency:
                _activeWindow = _coinsList;
                break;
            case PackItemData.PackCategory.HardCurrency:
                _activeWindow = _diamondsList;
                break;
            case PackItemData.PackCategory.Bundle:
                _activeWindow = _bundlesList;
                break;
            case PackItemData.PackCategory.Premium:
                _activeWindow = _premiumList;
                break;
            case PackItemData.PackCategory.Subscription:
                _activeWindow = _subscriptionsList;
                break;
            case PackItemData.PackCategory.Offers:
                _activeWindow = _offersList;
                _offersList.SetAsShown();
                break;
            case PackItemData.PackCategory.ChestPack:
                _activeWindow = _chestsList;
                break;
        }

        SetActiveTopPanel(intialActiveCategory);
        SetActiveBottomPanel(intialActiveCategory);

        _initializedForThisEnabling = true;
    }

    /// <summary>
    /// Resubscribes to window events and refreshes UI when the window get enabled
    /// </summary>
    public void OnEnable()
    {
        // When the window is enabled again after it was set up, only the stored tab is shown
        // again. The lists are not rebuilt.
        if (_initializedForThisEnabling)
        {
            // The window argument is ignored, so it can be called directly with null.
            ShowActiveWindow(null);
        }

        _premiumList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _diamondsList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _coinsList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _bundlesList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _subscriptionsList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _offersList.EventOnCloseTransitionFinished += ShowActiveWindow;
        _chestsList.EventOnCloseTransitionFinished += ShowActiveWindow;

        AdsManager.AdAvailabilityChanged += AdAvailabilityChanged;
        UpdateWatchAds();

        // The chest tab stays hidden in both states until the chests tutorial is done.
        // SetActiveTopPanel applies the same rule.
        _chestsOn.SetActive(_activeCategory == PackItemData.PackCategory.ChestPack && App.UserProfile.ChestsTutorialDone);
        _chestsOff.SetActive(_activeCategory != PackItemData.PackCategory.ChestPack && App.UserProfile.ChestsTutorialDone);
    }

    /// <summary>
    /// Unsubscribes from window events when window is disabled
    /// </summary>
    private void OnDisable()
    {
        _premiumList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _diamondsList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _coinsList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _bundlesList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _subscriptionsList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _offersList.EventOnCloseTransitionFinished -= ShowActiveWindow;
        _chestsList.EventOnCloseTransitionFinished -= ShowActiveWindow;


        if (Singleton<AdsManager>.IsValid)
        {
            AdsManager.AdAvailabilityChanged -= AdAvailabilityChanged;
        }
    }

    /// <summary>
    /// Shows the active window and its corresponding bottom panel
    /// </summary>
    public void ShowActiveWindow(GameScreen.Window window)
    {
        _activeWindow.Show();
        SetActiveBottomPanel(_activeCategory);
    }

    /// <summary>
    /// Brings up the premium section or the subscriptions section if not available
    /// <para>The section gets selected the tapped button</para>
    /// </summary>
    public void ShowPremiumFromCoins()
    {
        if (App.AABBGroup.HasFlag(TempAABB.AABB.IAP))
        {
            ShowPremium();
        }
        else if (App.AABBGroup.HasFlag(TempAABB.AABB.Subscription))
        {
            ShowSubscriptions();
        }
    }

    /// <summary>
    /// Brings up the bundles section or the subscriptions section if not available
    /// <para>The section gets selected the tapped button</para>
    /// </summary>
    public void ShowPremiumFromDiamonds()
    {
        if (App.AABBGroup.HasFlag(TempAABB.AABB.IAP))
        {
            ShowBundles();
        }
        else if (App.AABBGroup.HasFlag(TempAABB.AABB.Subscription))
        {
            ShowSubscriptions();
        }
    }

    /// <summary>
    /// Brings premium section from the top
    /// </summary>
    public void ShowPremium()
    {
        SetActiveTab(PackItemData.PackCategory.Premium);
    }
    
    /// <summary>
    /// Brings up the coins section from the top
    /// </summary>
    public void ShowSoft()
    {
        SetActiveTab(PackItemData.PackCategory.SoftCurrency);
    }

    /// <summary>
    /// Brings up the diamond section from the top
    /// </summary>
    public void ShowHard()
    {
        SetActiveTab(PackItemData.PackCategory.HardCurrency);
    }

    /// <summary>
    /// Brings up the bundles section from the top
    /// </summary>
    public void ShowBundles()
    {
        SetActiveTab(PackItemData.PackCategory.Bundle);
    }

    /// <summary>
    /// Brings up the subscription section from the top
    /// </summary>
    public void ShowSubscriptions()
    {
        SetActiveTab(PackItemData.PackCategory.Subscription);
    }

    /// <summary>
    /// Brings up the offers section from the top
    /// </summary>
    public void ShowOffers()
    {
        SetActiveTab(PackItemData.PackCategory.Offers);
    }

    /// <summary>
    /// Brings up the chests section from the top
    /// </summary>
    public void ShowChests()
    {
        SetActiveTab(PackItemData.PackCategory.ChestPack);
    }

    /// <summary>
    /// Called on a tab button press or through a prompt result
    /// <para>Sets the appropriate list active tab, window and holder panel</para>
    /// </summary>
    private void SetActiveTab(PackItemData.PackCategory category)
    {
        // A tab can be pressed before Awake has initialised the window. In that case it opens with
        // coins as the default tab, and then switches.
        if(!_initializedForThisEnabling)
        {
            Init();
        }

        // Only a real tab change dismisses the current list. Once that list's close transition
        // finishes, ShowActiveWindow shows the new list and its bottom panel. Because of this, the
        // bottom panel is not switched here.
        if (category != _activeCategory)
        {
            _activeWindow.Dismiss();
        }

        _activeCategory = category;

        switch (_activeCategory)
        {
            case PackItemData.PackCategory.Premium:
                _activeWindow = _premiumList;
                break;
            case PackItemData.PackCategory.HardCurrency:
                _activeWindow = _diamondsList;
                break;
            case PackItemData.PackCategory.SoftCurrency:
                _activeWindow = _coinsList;
                break;
            case PackItemData.PackCategory.Bundle:
                _activeWindow = _bundlesList;
                break;
            case PackItemData.PackCategory.Subscription:
                _activeWindow = _subscriptionsList;
                break;
            case PackItemData.PackCategory.Offers:
                _activeWindow = _offersList;
                _offersList.SetAsShown();
                break;
            case PackItemData.PackCategory.ChestPack:
                _activeWindow = _chestsList;
                break;
        }

        SetActiveTopPanel(category);
    }

    /// <summary>
    /// Holder for tab buttons.
    /// Enables/disables state objects based on passed in param "category".
    /// </summary>
    private void SetActiveTopPanel(PackItemData.PackCategory category)
    {
        _coinsOn.SetActive(category == PackItemData.PackCategory.SoftCurrency);
        _coinsOff.SetActive(category != PackItemData.PackCategory.SoftCurrency);

        _diamondsOn.SetActive(category == PackItemData.PackCategory.HardCurrency);
        _diamondsOff.SetActive(category != PackItemData.PackCategory.HardCurrency);

        _offersOn.SetActive(category == PackItemData.PackCategory.Offers);
        _offersOff.SetActive(category != PackItemData.PackCategory.Offers);

        _chestsOn.SetActive(category == PackItemData.PackCategory.ChestPack && App.UserProfile.ChestsTutorialDone);
        _chestsOff.SetActive(category != PackItemData.PackCategory.ChestPack && App.UserProfile.ChestsTutorialDone);

        // Bundle and premium tabs are touched only when the IAP flag is set, and subscription tabs
        // only with the Subscription flag. When a flag is missing, those objects keep whatever
        // state they had before.
        if (App.AABBGroup.HasFlag(TempAABB.AABB.IAP))
        {
            _bundlesOn.SetActive(category == PackItemData.PackCategory.Bundle);
            _bundlesOff.SetActive(category != PackItemData.PackCategory.Bundle);

            _premiumOn.SetActive(category == PackItemData.PackCategory.Premium);
            _premiumOff.SetActive(category != PackItemData.PackCategory.Premium);
        }
        
        if (App.AABBGroup.HasFlag(TempAABB.AABB.Subscription))
        {
            _subscriptionsOn.SetActive(category == PackItemData.PackCategory.Subscription);
            _subscriptionsOff.SetActive(category != PackItemData.PackCategory.Subscription);
        }
    }

    /// <summary>
    /// Holder for bottom tab buttons.
    /// Enables/disables the corresponding panel based on passed in param "category".
    /// </summary>
    private void SetActiveBottomPanel(PackItemData.PackCategory category)
    {
        _coinsBottom.SetActive(category == PackItemData.PackCategory.SoftCurrency);
        _diamondsBottom.SetActive(category == PackItemData.PackCategory.HardCurrency);
        _offersBottom.SetActive(category == PackItemData.PackCategory.Offers);
        _chestsBottom.SetActive(category == PackItemData.PackCategory.ChestPack);

        if (App.AABBGroup.HasFlag(TempAABB.AABB.IAP))
        {
            _bundlesBottom.SetActive(category == PackItemData.PackCategory.Bundle);
            _premiumBottom.SetActive(category == PackItemData.PackCategory.Premium);
        }
        
        if (App.AABBGroup.HasFlag(TempAABB.AABB.Subscription))
        {
            _subscriptionsBottom.SetActive(category == PackItemData.PackCategory.Subscription);
        }
    }

    private void AdAvailabilityChanged(PlacementData placement, bool isAvailable)
    {
        // Only availability changes for the hard-currency placement affect the button.
        if (placement == _hardCurrencyAdPlacement)
        {
            UpdateWatchAds();
        }
    }

    private void UpdateWatchAds()
    {
        _watchAdsButton.gameObject.SetActive(AdsManager.CanShowVideo(_hardCurrencyAdPlacement));
    }

    public void WatchAds()
    {
        // The video handle is disposed when it finishes, whatever the outcome.
        AdsManager.ShowVideo(_hardCurrencyAdPlacement).OnFinished(t => t.Dispose());
    }
}
