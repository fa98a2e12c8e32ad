/*
 * Fills a store tile for a bundle pack. It first runs the base setup. If the item's category is
 * Bundle and its claimable factories include a currency factory, it shows that factory's
 * hard-currency amount. It then builds the title from the localized singular or plural format,
 * using the VIP day count and coin count read from the same factory list.
 */
using System;
using BRIBEVEL;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Store list item logic for the bundle category
/// </summary>
public class BundleListItem : StoreListItem
{
    #region Inspector variables

    [SerializeField]
    private Text _currencyPrizeValue;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _tileStringSingluar;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _tileStringPlural;

    #endregion

    #region Public interface

    public override void Setup(PackItemData.Item item)
    {
        // Runs before SetTitle, which reads the inherited _item and writes the inherited _title.
        base.Setup(item);

        // Hide and show properly the currency label
        _currencyPrizeValue.gameObject.SetActive(false);

        if (item.Category == PackItemData.PackCategory.Bundle)
        {
            // Find returns the first currency factory in list order; any later ones are ignored.
            var currency = item.Data.ClaimablesFactories.Find(c => c is CurrencyFactoryData);
            if (currency != null)
            {
                _currencyPrizeValue.gameObject.SetActive(true);
                _currencyPrizeValue.text = ((CurrencyFactoryData)currency).HardCurrency.ToString();
            }
        }

        SetTitle();
    }

    #endregion

    #region Private methods

    private void SetTitle()
    {
        // Empty strings are used when a factory is absent, so the format receives "" in place of
        // that count.
        var numCoins = string.Empty;
        var numDays = string.Empty;
        
        var currency = _item.Data.ClaimablesFactories.Find(c => c is CurrencyFactoryData);
        if(currency != null)
        {
            numCoins = ((CurrencyFactoryData)currency).HardCurrency.ToString();
        }
        var vip = _item.Data.ClaimablesFactories.Find(c => c is VipFactoryData);
        if (vip != null)
        {
            numDays = ((VipFactoryData)vip).VipChange.Duration.Days.ToString();
        }

        // The singular format is chosen only when the day string is exactly "1". Zero days, 2
        // days, or no VIP factory (empty string) all use the plural format. Argument {0} is days
        // and {1} is coins.
        if (numDays.Equals("1"))
        {
            _title.text = string.Format(_tileStringSingluar.GetLocalized(), numDays, numCoins);
        }
        else
        {
            _title.text = string.Format(_tileStringPlural.GetLocalized(), numDays, numCoins);
        }

    }

    #endregion
}
