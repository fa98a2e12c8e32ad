/*
 * Offer window for unlimited energy. Init takes the pack item, fills the price label from the
 * store and caches the offer end date from the controller. Update then redraws the countdown each
 * frame, so Init must run first. Buy starts a task that waits on the store order and fires the
 * success or fail event. Analytics events are sent for show, decline and accept.
 */
using System;
using System.Collections;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using GameScreen;

public class UnlimitedEnergyWindow : Window
{
    PackItemData.Item _currentItem;
    [SerializeField] UnityEvent _purchaseSuccess;
    [SerializeField] UnityEvent _purchaseFail;

    [SerializeField] Text _price;
    [SerializeField] Text _expirationTime;

    [SerializeField] LocalizationKey _expirationKey;
    [SerializeField] LocalizationKey _getIt;
    [SerializeField] UnlimitedEnergyController _unlimitedEnergyController;

    DateTime _expirationDate;

    public override void Show()
    {
        base.Show();

        Analytics.OfferEvent("Print", "Home", "UnlimitedEnergyOffer", false, false);
    }

    public void Init(PackItemData.Item currentItem)
    {
        _currentItem = currentItem;
        Store.BuyableInfo info = App.Store.GetBuyableInfo(_currentItem);
        string price = App.Store.GetPrice(info.IapId);
        // When the store gives a null or empty price string, the localized _getIt text is shown
        // instead.
        _price.text = string.IsNullOrEmpty(price) ? _getIt.GetLocalized() : price;
        _expirationDate = _unlimitedEnergyController.ExpirationDate();
    }

    void Update()
    {
        TimeSpan timeLeft = (_expirationDate - App.UserProfileData.UtcNow);
        // After expiration the countdown is clamped to zero rather than shown as negative.
        if (timeLeft.TotalMilliseconds < 0)
            timeLeft = TimeSpan.Zero;
        _expirationTime.text = string.Format(_expirationKey.GetLocalized(), Utils.FormatTimeSpanShorter(timeLeft));
    }

    public void Buy()
    {
        this.StartTask(BuyItemTask());
    }

    public void DeclineOffer()
    {
        Analytics.OfferEvent("Declined", "Home", "UnlimitedEnergyOffer", false, false);
    }

    IEnumerator BuyItemTask()
    {
        Store.Order order = App.Store.Buy(_currentItem, Store.Currency.Iap, null);
        // Yielding the order resumes the task once the store finishes it; a faulted order reports
        // its exception message to analytics.
        yield return order;
        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
            _purchaseFail.Invoke();
        }
        else
        {
            _purchaseSuccess.Invoke();
            Analytics.OfferEvent("Accepted", "Home", "UnlimitedEnergyOffer", false, false);
        }
    }
}
