/*
 * Store list entry for a chest pack. Setup fills three labels from the pack's chest data. Buy runs
 * a store order, and its outcome goes to listeners, analytics and the chest rewards popup.
 */
using System;
using System.Collections;
using System.Linq;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class ChestStoreListItem : StoreListItem
{
    [SerializeField]
    private Text _cards;
    [SerializeField]
    private Text _epics;
    [SerializeField]
    private Text _rares;

    [SerializeField]
    private LocalizationKey _cardsKey;
    [SerializeField]
    private LocalizationKey _epicsKey;
    [SerializeField]
    private LocalizationKey _raresKey;

    [SerializeField]
    private ChestRewardsPopUp _storeChestPopUp;

    public override void Setup(PackItemData.Item item)
    {
        base.Setup(item);
        // Takes the first chest factory among the item's claimables. The three labels below read
        // their counts from it.
        var chestData = item.Data.ClaimablesFactories.OfType<ChestFactoryData>().FirstOrDefault();
        _cards.text = string.Format(_cardsKey.GetLocalized(), chestData.ChestData.NCards);
        _rares.text = string.Format(_raresKey.GetLocalized(), chestData.ChestData.MinRareCards);
        // Each localized string works as a format with the number at {0}. The epics label takes
        // its number from MinLegendaryCards.
        _epics.text = string.Format(_epicsKey.GetLocalized(), chestData.ChestData.MinLegendaryCards);
    }
    public override void Buy()
    {
        this.StartTask(BuyItemTask());
    }
    IEnumerator BuyItemTask()
    {
        // OnFinished calls InvokeEvents once the order settles. Yielding the wait keeps the task
        // running until then.
        var order = App.Store.Buy(_item, _currency).WaitBought().OnFinished(w => {
                    InvokeEvents(w);
                });
        yield return order;
    }
    
    void InvokeEvents(Store.Order.WaitTask wait)
    {
        _purchaseResult.Invoke(wait.Order);
        // On a fault, analytics records the failure with the exception message. Then the IAP or
        // non-IAP failure event fires, chosen by the order's currency, and the popup is told the
        // purchase failed. On success the popup shows the bought item.
        if(wait.IsFaulted)
        {
            Analytics.ItemPurchased(wait.Order, false, wait.Order.Exception.Message);
            if(wait.Order.Currency == Store.Currency.Iap)
            {
                _purchaseFailIap.Invoke();
            }
            else
            {
                _purchaseFail.Invoke();
            }
            _storeChestPopUp.Failed();
        }
        else
            _storeChestPopUp.ItemBought();
    }
}
