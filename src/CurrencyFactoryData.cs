/*
 * Asset describing a soft and hard currency grant that the store claims as a single Item. Each
 * amount can be overridden at runtime through its setter; the override lives in a private struct
 * that Unity does not serialize, so the asset's fields stay unchanged. Item reads the amounts
 * through Data on each access, so overrides made after an Item is created still show.
 */
using System.Collections.Generic;
using BRIBEVEL.Modules;
using UnityEngine;
using User;

[CreateAssetMenu]
public class CurrencyFactoryData : ClaimableFactoryData,
    IItemData<CurrencyFactoryData, CurrencyFactoryData.Item>, IOverridable, ITitled
{
    private Overrides _overrides;

    [SerializeField]
    private LocalizationKey _title;

    [SerializeField]
    private int _softCurrency;

    [SerializeField]
    private int _hardCurrency;

    public string Name
    {
        get { return name; }
    }

    public string Title
    {
        // The localized text is a format template: {0} receives the soft amount and {1} the hard
        // amount, e.g. 100 and 5.
        get { return string.Format(_title.GetLocalized(null), SoftCurrency, HardCurrency); }
    }

    public int SoftCurrency
    {
        // A null override means none is set, so the serialized value is used.
        get { return _overrides.SoftCurrency ?? _softCurrency; }
        set { _overrides.SoftCurrency = value; }
    }

    public int HardCurrency
    {
        get { return _overrides.HardCurrency ?? _hardCurrency; }
        set { _overrides.HardCurrency = value; }
    }

    public override string ToString()
    {
        return string.Format("{0} ({1}) [SoftCurrency={2}, HardCurrency={3}]", Name, typeof (CurrencyFactoryData),
            SoftCurrency, HardCurrency);
    }

    public Item CreateItem()
    {
        return new Item(this);
    }

    public override IEnumerable<Store.IClaimable> GetClaimables()
    {
        yield return CreateItem();
    }

    public class Item : IDataItem<CurrencyFactoryData, Item>, Store.IClaimable, LocalProfile.ICurrencyChange,
        LocalProfile.IProfileChange
    {
        public Item(CurrencyFactoryData data)
        {
            Data = data;
        }

        public CurrencyFactoryData Data { get; private set; }

        public int SoftCurrency
        {
            get { return Data.SoftCurrency; }
        }

        public int HardCurrency
        {
            get { return Data.HardCurrency; }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Data.Name, typeof (Item));
        }
    }

    private struct Overrides
    {
        public int? SoftCurrency;
        public int? HardCurrency;
    }
}
