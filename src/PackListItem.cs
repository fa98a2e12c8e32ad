/*
 * A store row for one pack that shows its tank, any hard-currency prize, its rank and discount,
 * and a countdown to when it expires. Setup fills the labels and reads the pack's expiration date
 * from PlayerPrefs, or stores one on first sight, so the countdown carries on across sessions.
 * Update counts down each frame and raises EventPackExpired once. Buy places a store order; a
 * Claimed order plays a success animation that ends by raising EventPackBought. Both events carry
 * the pack's UniqueId so a listener can find and remove the row.
 */
using System;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Framework;

public class PackListItem : StoreListItem
{
    [SerializeField] private Text _currencyPrizeValue;
    [SerializeField] private Text _expirationTime;
    [SerializeField] private Image _rankImage;
    /// <summary>
    /// Format string that receives the shortened time left as its single argument.
    /// </summary>
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _expirationKey;
    [SerializeField] private Text _offText;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _offKey;
    [SerializeField] private Text _tankTitle;
    [SerializeField] private Text _tankPower;
    /// <summary>
    /// Optional key for discounts above 100 percent; when unassigned, a plain "Nx" string is used
    /// instead.
    /// </summary>
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _xTimesValueKey;

    private DateTime _expirationDate;
    /// <summary>
    /// Set once the deadline has passed; from then on Update returns at once, so EventPackExpired
    /// fires a single time.
    /// </summary>
    private bool _expired;

    private PackItemData.Item _packItem;
    public PackItemData.Item Item
    {
        get
        {
            return _packItem;
        }
    }

    public Action<UniqueId> EventPackExpired;
    public Action<UniqueId> EventPackBought;

    private bool _showing;

    /// <summary>
    /// Set by Setup when a claimable tank has a medal requirement that the league reset clears;
    /// Update then caps the countdown at the next reset.
    /// </summary>
    private bool _requiresTournamentMedal;

    public override void Setup(PackItemData.Item item)
    {
        _packItem = item;

        base.Setup(_packItem);

        // Find returns the first factory of that type; with no tank factory, the tank labels keep
        // whatever text they already had.
        ClaimableFactoryData tankFactoryData = _packItem.Data.ClaimablesFactories.Find(c => c is TankFactoryData);

        if (tankFactoryData != null)
        {
            _tankTitle.text = (tankFactoryData as TankFactoryData).Info.TankData.Title;
            _tankPower.text = UIAttributes.MaxTankPower((tankFactoryData as TankFactoryData).Info.TankData.CreateItem()).ToString();
        }

        // The prize label starts hidden on every Setup, and only an Offers pack with a currency
        // factory turns it back on.
        _currencyPrizeValue.gameObject.SetActive(false);
        if(item.Category == PackItemData.PackCategory.Offers)
        {
            ClaimableFactoryData currencyFactoryData = _packItem.Data.ClaimablesFactories.Find(c => c is CurrencyFactoryData);
            if (currencyFactoryData != null)
            {
                _currencyPrizeValue.gameObject.SetActive(true);
                _currencyPrizeValue.text = (currencyFactoryData as CurrencyFactoryData).HardCurrency.ToString();
            }
        }

        // A pack with no unlocked rank falls back to the rank for score 0; that rank's title fills
        // the {0} slot in OriginalTitle.
        RankData rank = _packItem.UnlockedRank != null ? _packItem.UnlockedRank : App.Ranks.GetByScore(0);
        string title = string.Format(_packItem.OriginalTitle, rank.Title);
        _title.text = title;
        _rankImage.sprite = rank.Sprite;

        // "NOT-SET" is the default that marks a pack not seen before; its deadline becomes now
        // plus ExpirationTime and is saved at once, so later Setups reuse the same deadline.
        string expirationDateKey = App.OffersStats.GetExpirationKey(_packItem.Data);
        string expirationDateString = PlayerPrefs.GetString(expirationDateKey, "NOT-SET");
        if (expirationDateString == "NOT-SET")
        {
            _expirationDate = App.UserProfileData.UtcNow + _packItem.ExpirationTime;
            PlayerPrefs.SetString(expirationDateKey, _expirationDate.ToString());
            PlayerPrefs.Save();
        }
        else
        {
            _expirationDate = DateTime.Parse(expirationDateString);
        }

        if (item.Claimables.OfType<TankData.Item>().Any(t =>
                t.Data.MedalsRequirements != null && t.Data.MedalsRequirements.Find(x => x.ResetByLeague) != null
                ))
        {
            _requiresTournamentMedal = true;
        }

        // Values above 100 show as a multiplier through integer division: 300 gives "3x" and 250
        // gives "2x". At 100 or below, the percentage goes into the localized off format.
        if(_packItem.Data.PercentageOff > 100)
        {
            int increment = _packItem.Data.PercentageOff / 100;
            if (_xTimesValueKey != null)
            {
                _offText.text = _xTimesValueKey.GetLocalized(increment.ToString());
            }
            else
            {
                _offText.text = string.Format("{0}x", increment);
            }
        }
        else
        {
            _offText.text = string.Format(_offKey.GetLocalized(), _packItem.Data.PercentageOff);
        }
    }

    private void Update()
    {
        if(_expired)
        {
            return;
        }

        // In the frame the deadline passes, the event is raised and the negative span is still
        // formatted into the label below.
        TimeSpan timeSpan = _expirationDate - App.UserProfileData.UtcNow;
        if (timeSpan.TotalMilliseconds < 0f)
        {
            _expired = true;

            if(EventPackExpired != null)
            {
                EventPackExpired(_packItem.Data.UniqueId);
            }
        }

        // Shows the earlier of the two deadlines; for example, with 5 hours to expiry and 2 to the
        // league reset, the label shows 2 hours.
        if(_requiresTournamentMedal && LeagueController.TimeToNextReset < timeSpan)
        {
            timeSpan = LeagueController.TimeToNextReset;
        }

        _expirationTime.text = string.Format(_expirationKey.GetLocalized(), Utils.FormatTimeSpanShorter(timeSpan));
    }

    public override void Buy()
    {
        this.StartTask(BuyItemTask());
    }

    /// <summary>
    /// The order is yielded to the task runner before its state is read. The result event fires on
    /// success and failure alike, and failures are then logged with the exception message.
    /// </summary>
    private IEnumerator BuyItemTask()
    {
        Store.Order order = App.Store.Buy(_item, _currency);

        yield return order;

        _purchaseResult.Invoke(order);

        ShowPurchaseSuccesfullAnimation(order);

        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
            _purchaseFail.Invoke();
        }
    }

    public override void ShowPurchaseSuccesfullAnimation(Store.Order order)
    {
        if (order.State == Store.OrderState.Claimed)
        {
            // Waits 1 second before the animation for in-app purchases (non-null IapId) and none
            // for other currencies.
            StartCoroutine(StartAnimation(order.Buyable.BaseStoreInfo.IapId == null ? 0f : 1f));
        }
    }

    /// <summary>
    /// Shows the success object for one second, hides it, and then raises EventPackBought; a
    /// listener that destroys the row does so only after the animation.
    /// </summary>
    private IEnumerator StartAnimation(float wait)
    {
        yield return new WaitForSeconds(wait);

        _purchaseSuccesfulObject.SetActive(true);
        _purchaseSuccesfulAnim.Play("Open");

        yield return new WaitForSeconds(1f);

        _purchaseSuccesfulObject.SetActive(false);

        if (EventPackBought != null)
        {
            EventPackBought(_packItem.Data.UniqueId);
        }
    }
}
