/*
 * Drives the bottom action button of the garage screen by switching on one of several panel
 * regions for buy, equip, equipped, waiting delivery, claim, maxed upgrade or locked. Setup resets
 * per-item state, finds an unfinished order and the price for the selected buyable, then picks a
 * state by priority: no selection, owned item, active order, then medal, premium and rank locks.
 * Update runs each frame and refreshes delivery countdowns, claim cost and customs expiry from the
 * shared _order and expiry fields. The button handlers pass buy, equip and claim actions to the
 * tank select controller or the store, and raise events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Window of the bottom button that allows the action of buy an element
/// or equip a customization.
/// </summary>
public class BuyButtonWindow : GameScreen.Window
{

    /// <summary>
    /// Raised by Success after the flash feedback, with the order that was bought.
    /// </summary>
    public System.Action<Store.Order> SuccessOnBuying;
    /// <summary>
    /// Raised at the end of BuyItem with the current vending, after the controller's buy call has
    /// returned.
    /// </summary>
    public System.Action<BuyRegionVeding> PressedBuyButton;

    [SerializeField]
    private Sprite _scSprite;
    [SerializeField]
    private Sprite _hcSprite;
    [SerializeField]
    private AttributesInfoWindow _attributesWindow;
    [SerializeField]
    private GarageTankSelectController _tankSelectController;
    [SerializeField]
    private AlertPopupWindow _alertPopUpWindow;
    [SerializeField]
    private GameScreen.ScreenManager _screenManager;

    /// <summary>
    /// SetState shows only the region matching the chosen state. _claimForHCState belongs to
    /// WaitingDelivery and _claimState to Claim. _claimForFree and _claimForHC are sub-buttons
    /// toggled by Update from the order's claim cost.
    /// </summary>
    [Header("Buy Button Regions")]
    [SerializeField]
    private RectTransform _buyState;
    [SerializeField]
    private RectTransform _equippedState;
    [SerializeField]
    private RectTransform _equipState;
    [SerializeField]
    private RectTransform _claimForHCState;
    [SerializeField]
    private RectTransform _claimState;
    [SerializeField]
    private RectTransform _lockedState;
    [SerializeField]
    private RectTransform _maxedUpgrade;
    [SerializeField]
    private RectTransform _claimForFree;
    [SerializeField]
    private RectTransform _claimForHC;

    /// <summary>
    /// Buy-state widgets come in two layouts: a plain one with _buyText, and a premium comparison
    /// for decals and patterns showing durations with and without VIP.
    /// </summary>
    [Header("Buy Button Regions: Buy State")]
    [SerializeField]
    private GameObject _buyPremiumComparison;
    [SerializeField]
    private GameObject _buyNoPremiumComparison;
    [SerializeField]
    private Text _buyText;
    [SerializeField]
    private Text _buyTextAuxiliar;
    [SerializeField]
    private Image _buyIconAuxiliar;
    [SerializeField]
    private Text _noPremiumDurationTime;
    [SerializeField]
    private Text _withPremiumDurationTime;
    [SerializeField]
    private CanvasGroup _noPremiumCanvasGroup;
    [SerializeField]
    private CanvasGroup _withPremiumCanvasGroup;

    [Header("Buy Button Regions: Equip State")]
    [SerializeField]
    private GameObject _equipPremiumComparison;
    [SerializeField]
    private Text _equipNoPremiumDurationTime;
    [SerializeField]
    private Text _equipWithPremiumDurationTime;
    [SerializeField]
    private CanvasGroup _equipNoPremiumCanvasGroup;
    [SerializeField]
    private CanvasGroup _equipWithPremiumCanvasGroup;

    [Header("Buy Button Regions: Buyable Selected State")]
    [SerializeField]
    private Text _priceLabel;
    [SerializeField]
    private Image _currencyLabel;

    /// <summary>
    /// _deliveryTimeLabel shows the no-VIP remaining time, _deliveryTimeLabelFirstTime the store's
    /// actual remaining time, and _deliveryTimeLabelVip an estimate with VIP. Update rewrites all
    /// three every frame.
    /// </summary>
    [Header("Buy Button Regions: Order Being Delivered State")]
    [SerializeField]
    private Text _deliveryTimeLabel;
    [SerializeField]
    private CanvasGroup _deliveryTimeNoVip;
    [SerializeField]
    private Text _deliveryTimeLabelVip;
    [SerializeField]
    private CanvasGroup _deliveryTimeVip;
    [SerializeField]
    private Text _deliveryTimeLabelFirstTime;
    [SerializeField]
    private CanvasGroup _deliveryTimeNoVipFirstTime;
    [SerializeField]
    private BRIBEVEL.Modules.LocalizedText _deliveryTimeTipText;
    [SerializeField]
    private GameObject _deliveryTimeTip;
    [SerializeField]
    private Image _arrow;

    [Header("Buy Button Regions: Order Finished State")]
    [SerializeField]
    private Text _claimPrice;

    [Header("Buy Button Regions: Equip State")]
    [SerializeField]
    private Text _equipText;
    [SerializeField]
    private Text _equippedText;
    /// <summary>
    /// Setup puts the arrow back to _selectedColor each time; only the Equipped state switches it
    /// to _equippedColor.
    /// </summary>
    [SerializeField]
    private Color _selectedColor;
    [SerializeField]
    private Color _equippedColor;

    [Header("Buy Button Regions: Locked rank State")]
    [SerializeField]
    private Text _lockedRankAbbreviation;
    [SerializeField]
    private Image _lockedRankSprite;
    [SerializeField]
    private Image _lockedMedal;
    [SerializeField]
    private Text _lockedMedalTitle;
    [SerializeField]
    private Image _lockedPremium;

    [SerializeField]
    private UpgradeListWindow _upgradesList;

    [SerializeField]
    private FlashFeedback _flashFeedback;

    [SerializeField]
    private GameObject _content;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _timeLeftString;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _buyLevelString;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _ownedString;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _buyString;

    [SerializeField]
    private GarageAudio _garageAudio;

    [SerializeField]
    private Button _gotoPremiumButton;

    [SerializeField]
    private GameObject _gameGuideFocus;
    
    /// <summary>
    /// Enum of the possible buy button show/hide states
    /// </summary>
    public enum BuyRegionStates
    {
        Buy,
        Equip,
        Equipped,
        /// <summary>
        /// WaitingDelivery shows the pay-to-claim region, and Claim shows the region for a
        /// delivered order.
        /// </summary>
        WaitingDelivery,
        Claim,
        MaxedUpgrade,
        Locked
    }

    /// <summary>
    /// Enum of the vending for the buy button
    /// </summary>
    public enum BuyRegionVeding
    {
        Tank,
        Decal,
        Pattern,
        Upgrade
    }

    /// <summary>
    /// Written by SetState and the State setter. SetCustomsExpireTime reads it to decide which text
    /// label receives the remaining time.
    /// </summary>
    private BuyRegionStates _currentState;
    private BuyRegionVeding _currentVending;
    private RankData _currentLockedRank;
    /// <summary>
    /// Holds the first unfinished order for the selected buyable. Setup resets it, and Update
    /// clears it once the order is claimed.
    /// </summary>
    private Store.Order _order;
    /// <summary>
    /// DateTime.MinValue means no customs countdown; Update only refreshes expiry labels while this
    /// differs from MinValue.
    /// </summary>
    private DateTime _customExpireDate;
    private DateTime _customExpireDateNoVip;
    /// <summary>
    /// Set by BuyItem for upgrades and consumed by the next SetState call, which starts the upgrade
    /// tip coroutine.
    /// </summary>
    private bool _showTip;

    public Store.Order Order
    {
        get
        {
            return _order;
        }

        set
        {
            _order = value;
        }
    }

    public BuyRegionStates State
    {
        get
        {
            return _currentState;
        }

        set
        {
            _currentState = value;
        }
    }

    public BuyRegionVeding Vending
    {
        get
        {
            return _currentVending;
        }

        set
        {
            _currentVending = value;
        }
    }

    public RankData LockedRank
    {
        get
        {
            return _currentLockedRank;
        }

        set
        {
            _currentLockedRank = value;
        }
    }

    public DateTime ExpirationDate
    {
        get
        {
            return _customExpireDate;
        }
        set
        {
            _customExpireDate = value;
        }
    }

    /// <summary>
    /// Copies order, state, vending, locked rank and VIP expiry date through the properties. It
    /// does not call SetState, so the visible regions and labels stay as they were.
    /// </summary>
    public void CopyState(BuyButtonWindow other)
    {
        Order = other.Order;
        State = other.State;
        Vending = other.Vending;
        LockedRank = other.LockedRank;
        ExpirationDate = other.ExpirationDate;
    }

    /// <summary>
    /// Currencies other than Hard and Soft play no sound.
    /// </summary>
    public void PlayBuySound(Store.Currency currency)
    {
        switch (currency)
        {
            case Store.Currency.Hard:
                _garageAudio.PlayDiamondsBuySpendButton();
                break;
            case Store.Currency.Soft:
                _garageAudio.PlayCoinsBuySpendButton();
                break;
        }
    }
	
    public void Setup(Store.IBuyable selected, Store.IBuyable equipped, BuyRegionVeding vending)
    {
        // Sets the vending of the buy region
        _currentVending = vending;
        // Every call clears the previous item's order and expiry dates, so the branches below
        // start from a blank state.
        _order = null;
        _customExpireDate = DateTime.MinValue;
        _customExpireDateNoVip = DateTime.MinValue;
        _gameGuideFocus.SetActive(false);
        _equipPremiumComparison.SetActive(false);
        
        // Check if there is an active order for this element and generate the values for the button
        if (selected != null)
        {
            // Only the first unfinished order is kept; finished orders are skipped.
            foreach (Store.Order order in App.Store.GetOrdersForBuyable(selected))
            {
                if (!order.IsFinished)
                {
                    _order = order;
                    break;
                }

            }

            Store.BuyableInfo info = App.Store.GetBuyableInfo(selected);
            // Soft-currency cost wins whenever it is present. N0 adds group separators and no
            // decimals, so 12500 shows as "12,500" in an English culture.
            if (info.SoftCurrencyCost != null)
            {
                _priceLabel.text = String.Format("{0:N0}", info.SoftCurrencyCost); ;
                _currencyLabel.sprite = _scSprite;
            }
            else
            {
                _priceLabel.text = String.Format("{0:N0}", info.HardCurrencyCost); ;
                _currencyLabel.sprite = _hcSprite;
            }
        }

        _arrow.color = _selectedColor;

        // Setups every case with the proper states.
        // Ordered by surpassed dependency which state has over others
        if (selected == null)
        {
            // With no selection, an upgrade vending means the part is at maximum level. A tank
            // vending calls no SetState, so the regions from the previous state stay visible.
            if (_currentVending == BuyRegionVeding.Upgrade)
            {
                SetState(BuyRegionStates.MaxedUpgrade);
            }
            if (_currentVending == BuyRegionVeding.Decal || _currentVending == BuyRegionVeding.Pattern)
            {
                // selected is null here, so Equipped is chosen only when the equipped reference is
                // also null.
                if (equipped == selected)
                {
                    SetState(BuyRegionStates.Equipped);
                }
                else
                {
                    SetState(BuyRegionStates.Equip);
                }
            }

        }
        else if (App.UserProfile.Inventory.Contains(selected as User.Inventory.IItem))
        {
            // Ownership is checked before orders, so an owned item always shows Equip or Equipped.
            // The check compares references with the equipped item.
            if (equipped == selected)
            {
                SetState(BuyRegionStates.Equipped);
            }
            else
            {
                SetState(BuyRegionStates.Equip);
            }

            // Owned decals and patterns are read as TankCustomsData.Item to get their expiry
            // times. Storing a non-MinValue _customExpireDate makes Update refresh the countdown
            // every frame.
            if (_currentVending == BuyRegionVeding.Decal || _currentVending == BuyRegionVeding.Pattern)
            {
                var selectedCustoms = selected as TankCustomsData.Item;
                _customExpireDate = selectedCustoms.ExpireTime;
                _customExpireDateNoVip = selectedCustoms.ExpireTimeNoVip;
                TimeSpan customDuration = _customExpireDate - BRIBEVEL.AppDateTime.UtcNow;
                TimeSpan customDurationNoVip = _customExpireDateNoVip - BRIBEVEL.AppDateTime.UtcNow;
                SetCustomsExpireTime(customDuration, customDurationNoVip);
            }
        }
        else if (_order != null)
        {
            // An order that is neither Delivered nor PendingDelivery leaves the regions unchanged.
            if (_order.State == Store.OrderState.Delivered)
            {
                SetState(BuyRegionStates.Claim);
            }
            else if (_order.State == Store.OrderState.PendingDelivery)
            {
                SetState(BuyRegionStates.WaitingDelivery);
            }
        }
        else
        {
            // SingleOrDefault gives null when there are no claimables and throws when there is
            // more than one.
            Store.IClaimable claimable = selected.Claimables.SingleOrDefault();
            bool requiresPremium = false;
            List<MedalData> medalRequirements = null;

            // Only tanks carry medal and premium requirements; other buyables keep a null list and
            // false.
            TankData.Item tankData = selected as TankData.Item;
            if (tankData != null)
            {
                medalRequirements = tankData.Data.MedalsRequirements;
                requiresPremium = tankData.Data.RequiresPremium;
            }

            bool isAvailable = App.UserProfile.IsRankUnlocked(claimable as RankData.IUnlockable);
            bool hasMedalRequirements = App.UserProfile.HasMedalRequirements(medalRequirements);
            bool hasVip = App.UserProfile.HasVip;

            // Lock causes are checked in priority order: missing medals, then premium without VIP,
            // then rank. For example, a tank whose rank is unlocked but which needs premium, seen
            // by a non-VIP user, shows the premium lock.
            if (medalRequirements != null && !hasMedalRequirements)
            {
                _currentLockedRank = (claimable as RankData.IUnlockable).UnlockedRank;
                SetState(BuyRegionStates.Locked, null, medalRequirements);
            }
            else if (requiresPremium && !hasVip)
            {
                _currentLockedRank = (claimable as RankData.IUnlockable).UnlockedRank;
                SetState(BuyRegionStates.Locked, null, null, true);
            }
            else if (isAvailable)
            {
                _currentLockedRank = null;
                SetState(BuyRegionStates.Buy);
                if (_currentVending == BuyRegionVeding.Upgrade)
                {
                    TankData.Item.BuyablePartUpgrade upgrade = selected as TankData.Item.BuyablePartUpgrade;
                    if (upgrade != null)
                    {
                        // Shows the level that would be bought. For example, an upgrade at Level 2
                        // reads as the localized buy-level text followed by 3.
                        SetBuyText($"{this._buyLevelString.GetLocalized()} {upgrade.Level + 1}");
                    }
                }
                if (_currentVending == BuyRegionVeding.Decal || _currentVending == BuyRegionVeding.Pattern)
                {
                    TankCustomsData.Item selectedCustoms = selected as TankCustomsData.Item;
                    if (selectedCustoms != null)
                    {
                        // The VIP duration goes in as the first argument and the no-VIP duration
                        // as the second, matching SetCustomsBuyText's premium and no-premium
                        // parameters.
                        TimeSpan customDuration = App.UserProfile.GetExpirableDurationWithVip(selectedCustoms);
                        TimeSpan customDurationNoVip = App.UserProfile.GetExpirableDurationNoVip(selectedCustoms);
                        SetCustomsBuyText(Utils.FormatTimeSpanShorter(customDuration), Utils.FormatTimeSpanShorter(customDurationNoVip));
                    }
                }
            }
            else
            {
                // Rank lock: SetState reads _currentLockedRank to show the rank sprite and
                // abbreviation, so it must be assigned first.
                _currentLockedRank = (claimable as RankData.IUnlockable).UnlockedRank;
                SetState(BuyRegionStates.Locked);
            }
        }
    }

    /// <summary>
    /// Runs every frame. It refreshes a pending order's delivery labels, follows the order to
    /// Delivered or Claimed, and recomputes the customs expiry countdown.
    /// </summary>
    private void Update()
    {
        if (_order != null)
        { 
            // Update values for the order delivery process
            if (_order.State == Store.OrderState.PendingDelivery)
            {
                // A null cost leaves the claim buttons as they were; the free and paid buttons are
                // mutually exclusive when a cost is known.
                int? claimCost = App.Store.GetOrderClaimCost(_order);
                if (claimCost.HasValue)
                {
                    _claimForFree.gameObject.SetActive(claimCost.Value == 0);
                    _claimForHC.gameObject.SetActive(claimCost.Value > 0);
                    _claimPrice.text = claimCost.ToString();
                }

                // True only for a known cost of zero. It feeds the first-time layout decision
                // below.
                var claimForFreeState = claimCost.HasValue && claimCost.Value == 0;

                TimeSpan deliveryTime = App.Store.GetOrderRemainingTime(_order);
                TimeSpan deliveryTimeNoVip = App.Store.GetOrderRemainingTimeNoVip(_order);
                _deliveryTimeLabel.text = Utils.FormatTimeSpanShorterFixedSize(deliveryTimeNoVip);
                _deliveryTimeLabelFirstTime.text = Utils.FormatTimeSpanShorterFixedSize(deliveryTime);

                // A speed-up exists when the no-VIP remaining time exceeds the actual remaining
                // time by more than one second. For example, 600 s against 300 s gives true.
                bool canSpeedUp = deliveryTimeNoVip.TotalSeconds - deliveryTime.TotalSeconds > 1;
                if (canSpeedUp)
                {
                    // Estimates of 180 seconds or less show as zero. For example, 150 s shows as
                    // zero, while 400 s shows as is.
                    TimeSpan deliveryTimeVip = deliveryTime.TotalSeconds <= 180 ? TimeSpan.Zero : deliveryTime;
                    _deliveryTimeLabelVip.text = Utils.FormatTimeSpanShorterFixedSize(deliveryTimeVip);
                }
                else
                {
                    // Without a speed-up, the VIP time is estimated by dividing the no-VIP
                    // delivery duration by UpgradeSpeedMultiplier and counting from BoughtTime.
                    // For example, 3600 s at multiplier 2 gives 1800 s; 600 s after purchase, 1200
                    // s remain. BoughtTime.Value throws if the order has no bought time.
                    TimeSpan deliveryTime2 = App.Store.GetOrderNoVipDeliveryTime(_order);
                    deliveryTime2 = TimeSpan.FromMilliseconds(deliveryTime2.TotalMilliseconds / App.UserProfileData.UpgradeSpeedMultiplier);
                    deliveryTime2 = _order.BoughtTime.Value + deliveryTime2 - App.UserProfileData.UtcNow;
                    TimeSpan deliveryTimeVip2 = deliveryTime2.TotalSeconds <= 180 ? TimeSpan.Zero : deliveryTime2;
                    _deliveryTimeLabelVip.text = Utils.FormatTimeSpanShorterFixedSize(deliveryTimeVip2);
                }

                // The first-time layout is shown only to non-VIP users when a speed-up or free
                // claim exists. While it shows, both comparison groups are made invisible with
                // alpha 0.
                var showFirstTimeTip = (canSpeedUp || claimForFreeState) && !App.UserProfile.HasVip;

                _deliveryTimeNoVipFirstTime.gameObject.SetActive(showFirstTimeTip);
                if (showFirstTimeTip)
                {
                    _deliveryTimeNoVip.alpha = 0;
                    _deliveryTimeVip.alpha = 0;
                }
                else
                {
                    // The group that doesn't apply to the user is dimmed to 0.4.
                    _deliveryTimeNoVip.alpha = App.UserProfile.HasVip ? 0.4f : 1f;
                    _deliveryTimeVip.alpha = App.UserProfile.HasVip ? 1f : 0.4f;
                }
                // VIP users cannot interact with either comparison group.
                _deliveryTimeNoVip.interactable = !App.UserProfile.HasVip;
                _deliveryTimeVip.interactable = !App.UserProfile.HasVip;
            }
            // Check if order is delivered to update this state automatically
            if (_order.State == Store.OrderState.Delivered)
            {
                // Switches from the waiting region to the claim region without calling SetState,
                // so _currentState stays WaitingDelivery.
                _claimState.gameObject.SetActive(true);
                _claimForHCState.gameObject.SetActive(false);
            }
            // If the order is claimed, we get the hell out of this state, that old part isn't useful at all...
            if (_order.State == Store.OrderState.Claimed)
            {
                // Hides the claim region and drops the order, so later frames skip this block. No
                // other region is turned on here.
                _claimState.gameObject.SetActive(false);
                _order = null;
            }
        }

        // Update remaining time for the customs to be bought
        if (!_customExpireDate.Equals(DateTime.MinValue))
        { 
            // The countdown is recomputed from the stored expiry dates every frame rather than
            // decremented.
            TimeSpan customDuration = _customExpireDate - BRIBEVEL.AppDateTime.UtcNow;
            TimeSpan customDurationNoVip = _customExpireDateNoVip - BRIBEVEL.AppDateTime.UtcNow;
            SetCustomsExpireTime(customDuration, customDurationNoVip);
        }
    }

    /// <summary>
    /// Shows the delivery tip for ten seconds with the VIP speed-up as a percentage. For example, a
    /// multiplier of 1.5 gives "50". Nothing shows when there is no user profile.
    /// </summary>
    private IEnumerator ShowUpgradeTip()
    {
        if(App.UserProfile != null)
        {
            var level = App.UserProfile.VipLevel;
            var speedup = String.Format("{0}", Mathf.RoundToInt((level.UpgradeSpeedMultiplier - 1.0f) * 100.0f));
            _deliveryTimeTipText.SetParameters(new string[] { speedup});
            _deliveryTimeTip.SetActive(true);
            yield return new WaitForSeconds(10.0f);
            _deliveryTimeTip.SetActive(false);
        }
    }

    /// <summary>
    /// Buy Button controller method to redirect the user to the Vip Store.
    /// </summary>
    public void GotoVipStore()
    {
        App.GotoMenus(App.MenusScreen.PremiumStore);
    }

    /// <summary>
    /// Turns on exactly one of the seven regions and hides the first-time delivery layout and the
    /// tip. It then fills the chosen region's labels and records the state. The text argument is
    /// used only by Buy, Equip and Equipped.
    /// </summary>
    private void SetState(BuyRegionStates state, string text = null, List<MedalData> lockedByMedals = null, bool lockedByPremium = false)
    {
        _buyState.gameObject.SetActive(state == BuyRegionStates.Buy);
        _equipState.gameObject.SetActive(state == BuyRegionStates.Equip);
        _equippedState.gameObject.SetActive(state == BuyRegionStates.Equipped);
        _claimForHCState.gameObject.SetActive(state == BuyRegionStates.WaitingDelivery);
        _claimState.gameObject.SetActive(state == BuyRegionStates.Claim);
        _maxedUpgrade.gameObject.SetActive(state == BuyRegionStates.MaxedUpgrade);
        _lockedState.gameObject.SetActive(state == BuyRegionStates.Locked);
        _deliveryTimeNoVipFirstTime.gameObject.SetActive(false);
        _deliveryTimeTip.SetActive(false);

        // StopAllCoroutines keeps at most one tip timer running. The activeInHierarchy check is
        // needed because Unity cannot start a coroutine on an inactive object. The flag is cleared
        // either way, so the tip is offered once per upgrade purchase.
        if (_showTip && !App.UserProfile.HasVip && gameObject.activeInHierarchy)
        {
            StopAllCoroutines();
            StartCoroutine(ShowUpgradeTip());
        }
        _showTip = false;

        switch (state)
        {
            case BuyRegionStates.Buy:
                SetBuyText(text);
                _currentState = BuyRegionStates.Buy;
                break;
            case BuyRegionStates.Equip:
                SetEquipText(text);
                _currentState = BuyRegionStates.Equip;
                break;
            case BuyRegionStates.Equipped:
                SetEquippedText(text);
                _arrow.color = _equippedColor;
                _currentState = BuyRegionStates.Equipped;
                break;
            case BuyRegionStates.WaitingDelivery:
                _currentState = BuyRegionStates.WaitingDelivery;
                break;
            case BuyRegionStates.Claim:
                _currentState = BuyRegionStates.Claim;
                break;
            case BuyRegionStates.MaxedUpgrade:
                _currentState = BuyRegionStates.MaxedUpgrade;
                break;
            case BuyRegionStates.Locked:
                if (lockedByMedals != null)
                {
                    // Picks the first required medal whose UniqueId is not among the user's
                    // medals; its sprite and title fill the lock.
                    var medal = lockedByMedals.Find(x => App.UserProfile.Medals.Find(y => y.UniqueId == x.UniqueId) == null);

                    _lockedMedal.gameObject.SetActive(true);
                    _lockedMedal.sprite = medal.Sprite;
                    _lockedMedalTitle.text = medal.Title;
                    _lockedPremium.gameObject.SetActive(false);
                    _lockedRankSprite.gameObject.SetActive(false);
                    _lockedRankAbbreviation.gameObject.SetActive(false);
                }
                else if (lockedByPremium)
                {
                    _lockedPremium.gameObject.SetActive(true);
                    _lockedMedal.gameObject.SetActive(false);
                    _lockedRankSprite.gameObject.SetActive(false);
                    _lockedRankAbbreviation.gameObject.SetActive(false);
                }
                else
                {
                    _lockedMedal.gameObject.SetActive(false);
                    _lockedPremium.gameObject.SetActive(false);
                    _lockedRankSprite.gameObject.SetActive(true);
                    _lockedRankAbbreviation.gameObject.SetActive(true);

                    // Needs _currentLockedRank to have been set by the caller before this state is
                    // entered.
                    _lockedRankSprite.sprite = _currentLockedRank.Sprite;
                    _lockedRankAbbreviation.text = _currentLockedRank.Abbreviation;
                }
                _currentState = BuyRegionStates.Locked;
                break;
        }
    }

    /// <summary>
    /// Plain buy layout. A null or empty text falls back to the localized buy string.
    /// </summary>
    private void SetBuyText(string text=null)
    {
        _buyNoPremiumComparison.SetActive(true);
        _buyPremiumComparison.SetActive(false);

        _buyIconAuxiliar.gameObject.SetActive(false);
        _buyTextAuxiliar.gameObject.SetActive(false);

        if (String.IsNullOrEmpty(text))
        {
            _buyText.text = string.Format("{0}", _buyString.GetLocalized());
        }
        else
        {
            _buyText.text = text;
        }
    }

    /// <summary>
    /// Comparison layout for decals and patterns. hasVip counts as false when the App singleton is
    /// not valid or there is no profile. The auxiliary label repeats the no-VIP duration.
    /// </summary>
    private void SetCustomsBuyText(string premiumTime, string noPremiumTime)
    {
        var hasVip = Framework.Singleton<App>.IsValid && App.UserProfile != null && App.UserProfile.HasVip;

        _buyPremiumComparison.SetActive(true);

        _noPremiumDurationTime.text = noPremiumTime;
        _withPremiumDurationTime.text = premiumTime;
        _noPremiumCanvasGroup.alpha = hasVip ? 0.4f : 1f;
        _withPremiumCanvasGroup.alpha = hasVip ? 1f : 0.4f;
        _noPremiumCanvasGroup.interactable = !hasVip;
        _withPremiumCanvasGroup.interactable = !hasVip;

        _buyNoPremiumComparison.SetActive(false);

        _buyIconAuxiliar.gameObject.SetActive(true);
        _buyTextAuxiliar.gameObject.SetActive(true);
        _buyTextAuxiliar.text = noPremiumTime;
    }

    /// <summary>
    /// Refreshes the equip comparison labels and the Equip or Equipped text from remaining
    /// durations. Negative durations are clamped, so an item that expired 5 s ago shows zero.
    /// </summary>
    private void SetCustomsExpireTime(TimeSpan customDuration, TimeSpan customDurationNoVip)
    {
        if (customDuration < TimeSpan.Zero)
        {
            customDuration = TimeSpan.Zero;
        }
        if (customDurationNoVip < TimeSpan.Zero)
        {
            customDurationNoVip = TimeSpan.Zero;
        }

        _equipNoPremiumDurationTime.text = Utils.FormatTimeSpanShorterFixedSize(customDurationNoVip);
        // When the VIP time does not exceed the no-VIP time by over a second, the VIP figure is
        // the remaining time scaled by CustomBonusTime. For example, 1 h at 1.5 shows 1 h 30 m.
        var canSeeVip = customDuration.Subtract(customDurationNoVip).TotalSeconds > 1;
        if (canSeeVip)
        {
            _equipWithPremiumDurationTime.text = Utils.FormatTimeSpanShorterFixedSize(customDuration);
        }
        else
        {
            TimeSpan customDurationVip = TimeSpan.FromMilliseconds(customDuration.TotalMilliseconds * App.UserProfileData.CustomBonusTime);
            _equipWithPremiumDurationTime.text = Utils.FormatTimeSpanShorterFixedSize(customDurationVip);
        }

        // Two spaces are not null or empty, so SetEquipText shows a blank label instead of falling
        // back to the owned string.
        var remainingTimeText = "  ";
        // For a non-VIP user with a real VIP advantage, the comparison is hidden and the label
        // reads the localized time-left text plus the VIP remaining time.
        var noVipVisible = canSeeVip && !App.UserProfile.HasVip;
        _equipPremiumComparison.SetActive(!noVipVisible);
        if (noVipVisible)
        {
            _equipNoPremiumCanvasGroup.alpha = 0;
            _equipWithPremiumCanvasGroup.alpha = 0;
            remainingTimeText = $"{_timeLeftString.GetLocalized()} {Utils.FormatTimeSpanShorterFixedSize(customDuration)}";
        }
        else
        {
            _equipNoPremiumCanvasGroup.alpha = App.UserProfile.HasVip ? 0.4f : 1f;
            _equipWithPremiumCanvasGroup.alpha = App.UserProfile.HasVip ? 1f : 0.4f;
        }

        _equipNoPremiumCanvasGroup.interactable = !App.UserProfile.HasVip;
        _equipWithPremiumCanvasGroup.interactable = !App.UserProfile.HasVip;

        // Only Equip and Equipped show this text; other states ignore the refresh.
        if (_currentState == BuyRegionStates.Equip)
        {
            SetEquipText(remainingTimeText);
        }
        if (_currentState == BuyRegionStates.Equipped)
        {
            SetEquippedText(remainingTimeText);
        }
    }

    /// <summary>
    /// Null or empty text falls back to the localized owned string.
    /// </summary>
    private void SetEquipText(string text = null)
    {
        if (String.IsNullOrEmpty(text))
        {
            _equipText.text = string.Format("{0}", _ownedString.GetLocalized());
        }
        else
        {
            _equipText.text = text;
        }
    }

    /// <summary>
    /// Same fallback as SetEquipText, applied to the equipped label.
    /// </summary>
    private void SetEquippedText(string text = null)
    {
        if (String.IsNullOrEmpty(text))
        {
            _equippedText.text = string.Format("{0}", _ownedString.GetLocalized());
        }
        else
        {
            _equippedText.text = text;
        }
    }
    /// <summary>
    /// Buy Button controller method to buy the item.
    /// </summary>
    public void BuyItem()
    {
        // Sends the buy to the controller method for the current vending. An upgrade purchase also
        // arms _showTip so the next SetState starts the speed-up tip.
        switch (_currentVending)
        {
            case BuyRegionVeding.Tank:
                _tankSelectController.BuyTank();
                break;
            case BuyRegionVeding.Decal:
            case BuyRegionVeding.Pattern:
                _tankSelectController.BuyCustoms();
                break;
            case BuyRegionVeding.Upgrade:
                _showTip = true;
                _tankSelectController.BuyUpgrade();
                break;
        }

        PressedBuyButton?.Invoke(_currentVending);
    }

    /// <summary>
    /// Buy Button controller method to equip the item.
    /// </summary>
    public void EquipItem()
    {
        // Upgrades have no equip step, so this also calls BuyUpgrade.
        switch (_currentVending)
        {
            case BuyRegionVeding.Tank:
                _tankSelectController.EquipTank();
                break;
            case BuyRegionVeding.Decal:
                _tankSelectController.EquipDecal();
                break;
            case BuyRegionVeding.Pattern:
                _tankSelectController.EquipPattern();
                break;
            case BuyRegionVeding.Upgrade:
                _tankSelectController.BuyUpgrade();
                break;
        }
    }

    /// <summary>
    /// Buy Button controller method to claim the order
    /// </summary>
    public void ClaimOrder()
    {
        // Claim the order
        if (_order != null && !App.Store.ClaimOrder(_order))
        {
            // Maybe not enough premium currency
            // => Show alert popup
            _screenManager.AppendWindow(_alertPopUpWindow);
            // The alert window is appended first and then given the order, so it can show that
            // order's hard-currency claim cost.
            _alertPopUpWindow.SetCurrencyHC(_order);
        }
        // The upgrade list refreshes after any attempt, whether the claim succeeded, failed or had
        // no order.
        RefreshLists();
    }

    /// <summary>
    /// Returns true only when the store accepted the claim. A null order or a refused claim returns
    /// false; a refusal also opens the currency alert.
    /// </summary>
    public bool ClaimOrder(Store.Order order)
    {
        // Claim the order
        var success = false;
        if (order != null)
        {
            if (!App.Store.ClaimOrder(order))
            {
                // Maybe not enough premium currency
                // => Show alert popup
                _screenManager.AppendWindow(_alertPopUpWindow);
                _alertPopUpWindow.SetCurrencyHC(order);
            }
            else
            {
                success = true;
            }
        }
        RefreshLists();
        return success;
    }

    public void RefreshLists()
    {
        // Only the upgrade vending has a list to refresh here.
        if (_currentVending == BuyRegionVeding.Upgrade)
        {
            _upgradesList.RefreshList();
        }
    }

    /// <summary>
    /// Buy Button event fired on successful purchase of a buyable
    /// </summary>
    /// <param name="order">Order.</param>
    public void Success(Store.Order order)
    {
        // Flashes first, then notifies SuccessOnBuying listeners, if any.
        _flashFeedback.Flash();
        
        SuccessOnBuying?.Invoke(order);
    }

    /// <summary>
    /// Buy Button controller method to set the state of the content
    /// </summary>
    /// <param name="state">If set to <c>true</c> state.</param>
    public void ContentActive(bool state)
    {
        // Shows or hides the whole button content without changing the current state.
        _content.SetActive(state);
    }

    /// <summary>
    /// Buy Button controller method to set the state of the gotoPremiumButton
    /// </summary>
    /// <param name="state">If set to <c>true</c> state.</param>
    public void SetGotoPremiumStoreActive(bool state)
    {
        // Only changes whether the premium store button responds; the button stays visible either
        // way.
        _gotoPremiumButton.interactable = state;
    }
}
