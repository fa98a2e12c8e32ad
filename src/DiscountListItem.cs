/*
 * Shows a store row for packs that may be discounted. Discount items also show the original pack's
 * price in the currency the store picks as best, while other items hide that price and use the
 * base setup.
 */
using UnityEngine;
using UnityEngine.UI;

public class DiscountListItem : StoreListItem
{
    [SerializeField] Text _originalPrice;
    [SerializeField] GameObject _originalPriceGroup;
    [SerializeField] GameObject _forFree;

    public override void Setup(PackItemData.Item item)
    {
        // Dispatches on the runtime type, because the override only receives the base item type.
        if (item is PackItemData.DiscountItem)
            Setup((item as PackItemData.DiscountItem));
        else
        {
            _originalPriceGroup.SetActive(false);
            base.Setup(item);
        }
    }

    public void Setup(PackItemData.DiscountItem item)
    {
        base.Setup(item);
        var currency = App.Store.GetBestCurrencyForBuyable(item);
        var info = App.Store.GetBuyableInfo(item.OriginalPackItem);
        _forFree.SetActive(false);
        _price.gameObject.SetActive(true);
        _originalPriceGroup.SetActive(true);

        // Stays empty when the original pack has no IAP id, so the IAP cases then show an empty
        // original price.
        string localPrice = string.Empty;

        if (info.IapId != null)
        {
            localPrice = App.Store.GetPrice(info.IapId);
        }

        IsIapBuyable = false;

        // A currency outside these four cases leaves the original price text unchanged.
        switch (currency)
        {
            case Store.Currency.Iap:
                IsIapBuyable = true;
                _originalPrice.text = localPrice;
                break;
            case Store.Currency.Hard:
                _originalPrice.text = info.HardCurrencyCost.Value.ToString();
                break;
            case Store.Currency.Soft:
                _originalPrice.text = info.SoftCurrencyCost.Value.ToString();
                break;
            // Shows the original price with the free marker in place of the current price.
            case Store.Currency.FreeIap:
                _originalPrice.text = localPrice;
                _forFree.SetActive(true);
                _price.gameObject.SetActive(false);
                break;
        }
    }
}
