/*
 * A pop-up that offers a single pack. Init fills the tank, diamond, rank, price, discount and VIP
 * labels, and loads or creates the pack's stored expiration date. Update refreshes the countdown
 * every frame. Show, Buy and DeclineOffer each send an offer analytics event, and Buy also places
 * the store order with the currency chosen in Init. The expiration key comes from the same
 * OffersStats call that store rows use, so both show the same deadline for a pack.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL.Modules;
using UnityEngine.Events;
using Framework;

public class PackOfferPopUpWindow : GameScreen.Window
{
    private PackItemData.Item _currentItem;

    [SerializeField] private PurchaseEvent _purchaseResult;
    [SerializeField] private UnityEvent _purchaseFail;

    [SerializeField] private Image _rankImage;
    [SerializeField] private Text _rankTitle;
    [SerializeField] private Text _tankName;
    [SerializeField] private Text _tankPower;
    [SerializeField] private Image _tankImage;
    [SerializeField] private Text _diamonsValue;
    [SerializeField] private Text _price;
    [SerializeField] private Text _offPercentage;
    [SerializeField] private Text _expirationTime;
    [SerializeField] private Text _vipPointsPrize;

    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _offKey;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _expirationKey;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _getIt;

    [SerializeField] private GameScreen.ScreenManager _screenManager;

    /// <summary>
    /// Chosen in Init by the store's best-currency lookup for the item and used unchanged by Buy.
    /// </summary>
    private Store.Currency _currency;
    private DateTime _expirationDate;

    public override void Show()
    {
        base.Show();

        // New A/B tests are disabled whenever this pop-up is shown, before the "Print" offer event
        // is logged.
        ABTest.DisableNewTests();
        Analytics.OfferEvent("Print", "Home", "OferPack", true);
    }

    public void Init(PackItemData.Item currentItem)
    {
        _currentItem = currentItem;
        _currency = App.Store.GetBestCurrencyForBuyable(_currentItem);

        // Each lookup takes the first factory of its type; a missing factory leaves the matching
        // labels as they were.
        ClaimableFactoryData tankFactoryData = _currentItem.Data.ClaimablesFactories.Find(c => c is TankFactoryData);

        if (tankFactoryData != null)
        {
            _tankName.text = (tankFactoryData as TankFactoryData).Info.TankData.Title;
            _tankImage.sprite = (tankFactoryData as TankFactoryData).Info.TankData.Thumbnail;
            _tankPower.text = UIAttributes.MaxTankPower((tankFactoryData as TankFactoryData).Info.TankData.CreateItem()).ToString();
        }

        ClaimableFactoryData currencyFactoryData = _currentItem.Data.ClaimablesFactories.Find(c => c is CurrencyFactoryData);
        if (currencyFactoryData != null)
        {
            _diamonsValue.text = (currencyFactoryData as CurrencyFactoryData).HardCurrency.ToString();
        }

        // Same rank fallback as the list row, but this uses Title rather than OriginalTitle as the
        // format with the rank title in {0}.
        RankData rank = _currentItem.UnlockedRank != null ? _currentItem.UnlockedRank : App.Ranks.GetByScore(0);
        string title = string.Format(_currentItem.Title, rank.Title);
        _rankTitle.text = title;
        _rankImage.sprite = rank.Sprite;

        Store.BuyableInfo info = App.Store.GetBuyableInfo(_currentItem);

        // A null or empty store price is replaced by the localized _getIt text.
        string achieved = App.Store.GetPrice(info.IapId);
        _price.text = string.IsNullOrEmpty(achieved) ? _getIt.GetLocalized() : achieved;

        string expirationDateKey = App.OffersStats.GetExpirationKey(_currentItem.Data);
        // On first sight the deadline is set to now plus ExpirationTime and saved; later calls
        // parse the saved string, so reopening the pop-up does not restart the timer.
        string expirationDateString = PlayerPrefs.GetString(expirationDateKey, "NOT-SET");
        if (expirationDateString == "NOT-SET")
        {
            _expirationDate = App.UserProfileData.UtcNow + _currentItem.ExpirationTime;
            PlayerPrefs.SetString(expirationDateKey, _expirationDate.ToString());
            PlayerPrefs.Save();
        }
        else
        {
            _expirationDate = DateTime.Parse(expirationDateString);
        }

        // Above 100 percent shows a multiplier with integer division, such as 200 giving "2x";
        // this path has no localization key.
        if(_currentItem.Data.PercentageOff > 100)
        {
            _offPercentage.text = string.Format("{0}x", _currentItem.Data.PercentageOff / 100);
        }
        else
        {
            _offPercentage.text = string.Format(_offKey.GetLocalized(), _currentItem.Data.PercentageOff);
        }

        // Optional label: hidden when the reward is 0, though its text is still written.
        if (_vipPointsPrize != null)
        {
            _vipPointsPrize.gameObject.SetActive(_currentItem.VipPointsReward != 0);
            _vipPointsPrize.text = string.Format("+{0}", _currentItem.VipPointsReward);
        }
    }

    private void Update()
    {
        // Unlike the list row, expiry raises no event here; the span is clamped to zero, so an
        // expired offer shows no time left.
        TimeSpan timeSpan = _expirationDate - App.UserProfileData.UtcNow;
        if (timeSpan.TotalMilliseconds < 0f)
        {
            timeSpan = TimeSpan.Zero;
        }

        _expirationTime.text = string.Format(_expirationKey.GetLocalized(), Utils.FormatTimeSpanShorter(timeSpan));
    }

    public void Buy()
    {
        this.StartTask(BuyItemTask());
    }

    public void DeclineOffer()
    {
        Analytics.OfferEvent("Declined", "Home", "OferPack", true);
    }

    /// <summary>
    /// Waits on the order, reports it through _purchaseResult either way, then logs a failure with
    /// its message and fires _purchaseFail, or logs the offer as accepted.
    /// </summary>
    private IEnumerator BuyItemTask()
    {
        Store.Order order = App.Store.Buy(_currentItem, _currency);

        yield return order;

        _purchaseResult.Invoke(order);

        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
            _purchaseFail.Invoke();
        }
        else
        {
            Analytics.OfferEvent("Accepted", "Home", "OferPack", true);
        }
    }
}
