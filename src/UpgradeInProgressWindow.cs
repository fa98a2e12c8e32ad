/*
 * Window shown while one store order is still pending delivery and a second order's item is
 * waiting to be bought. SetOrderWaitingOn must be called first. It stores both orders, shows the
 * second item's soft-currency price and shows the hard-currency claim button. Update then
 * refreshes the claim cost and remaining delivery time every frame while the order is pending.
 * Once the order is delivered, it swaps to the plain claim button. Both claim methods delegate to
 * BuyButtonWindow and fire _orederClaimed only when the claim succeeds.
 */
using System;
using GameScreen;
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL;
using BRIBEVEL.Modules;

public class UpgradeInProgressWindow : Window {
    [SerializeField] GameObject _claimButton = null;
    [SerializeField] GameObject _claimForHCButton = null;
    [SerializeField] Text _deliveryTimeLabel = null;
    [SerializeField] Text _deliveryPriceLabelHCOnly = null;
    [SerializeField] Text _deliveryPriceLabelHC = null;
    [SerializeField] Text _buyPriceLabelSC = null;
    [SerializeField] Text _buyPriceLabelSCOnly = null;
    [SerializeField] BuyButtonWindow _buyButtonWindow = null;
    [SerializeField] UnityEngine.Events.UnityEvent _orederClaimed;
    [SerializeField] Text _msg;
    [SerializeField] LocalizationKey _msgKey;
    [SerializeField] LocalizationKey _msgDoneKey;

    Store.Order _orderWaitingOn;
    Store.Order _orderTryingToBuy;

    void Update() {
        // Nothing updates until an order is set and the hard-currency claim button is visible;
        // after the swap to _claimButton this block stops running.
        if (_claimForHCButton.activeInHierarchy && _orderWaitingOn != null) {
            if (_orderWaitingOn.State == Store.OrderState.PendingDelivery) {
                int? tankDeliveryCost = App.Store.GetOrderClaimCost(_orderWaitingOn);
                if (tankDeliveryCost != null) {
                    _deliveryPriceLabelHCOnly.text = _deliveryPriceLabelHC.text = tankDeliveryCost.Value.ToString("N0");
                }
                // DeliverTime.Value is read directly, so it must be set while the order is
                // pending; a delivery time already passed shows as zero.
                TimeSpan timeToDelivery = _orderWaitingOn.DeliverTime.Value - AppDateTime.UtcNow;
                if (timeToDelivery < TimeSpan.Zero) {
                    timeToDelivery = TimeSpan.Zero;
                }
                _deliveryTimeLabel.text = Utils.FormatTimeSpanShorter(timeToDelivery);
                _msg.text = _msgKey.GetLocalized();
            }
            if (_orderWaitingOn.State == Store.OrderState.Delivered) {
                _claimForHCButton.gameObject.SetActive(false);
                _claimButton.gameObject.SetActive(true);
                _msg.text = _msgDoneKey.GetLocalized();
            }
        }
    }

    public void SetOrderWaitingOn(Store.Order orderWaitingOn, Store.Order orderTryingToBuy) {
        _orderWaitingOn = orderWaitingOn;
        _orderTryingToBuy = orderTryingToBuy;
        var buyable = App.Store.GetBuyableInfo(_orderTryingToBuy.Buyable);
        // "N0" gives group separators and no decimals, e.g. 12500 becomes "12,500" in an English
        // culture.
        _buyPriceLabelSC.text = _buyPriceLabelSCOnly.text = buyable.SoftCurrencyCost.Value.ToString("N0");
        _claimForHCButton.SetActive(true);
        _claimButton.SetActive(false);
    }

    public void ClaimOrder() {
        if (_buyButtonWindow.ClaimOrder(_orderWaitingOn)) {
            _orederClaimed.Invoke();
        }
    }

    public void ClaimOrderAndBuyItem() {
        if (_buyButtonWindow.ClaimOrder(_orderWaitingOn)) {
            _orederClaimed.Invoke();
            // The purchase proceeds only after the waiting order was claimed successfully.
            _buyButtonWindow.BuyItem();
        }
    }
}
