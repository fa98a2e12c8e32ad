using System.Collections.Generic;
using static Store;
using BRIBEVEL.Modules;
using UnityEngine;

public class PackCouponData : DiscountCouponData
{
    [SerializeField]
    private IapId _iapId;

    /// <summary>
    /// Key used for pack discount coupons, this will be shown to the player.
    /// </summary>
    [SerializeField]
    private LocalizationKey _getIt;

    private Dictionary<UniqueId, UniqueId> _couponerizingMap;

    private Overrides _overrides;
    /// <summary>
    /// The localized text is the fallback; once the App singleton exists, the store price for the
    /// IAP id replaces it.
    /// </summary>
    public override string Discount
    {
        get
        {
            var discount = _getIt.GetLocalized();
            if (Framework.Singleton<App>.IsValid)
            {
                discount = App.Store.GetPrice(_iapId);
            }

            return discount;
        }
    }

    /// <summary>
    /// Couponerizing map will define which pack to show in a discounted state in place of an original
    /// </summary>
    public Dictionary<UniqueId, UniqueId> CouponerizingMap
    {
        // A map set at runtime wins over the default map; the default is not marked serialized, so
        // it may be null.
        get { return _overrides.CouponerizingMap ?? _couponerizingMap; }
        set { _overrides.CouponerizingMap = value; }
    }

    public PackCouponData.Item CreateItem()
    {
        return new PackCouponData.Item(this);
    }

    public class Item : DiscountCouponData.Item
    {
        public Item(PackCouponData data) : base(data) {
            Data = data;
        }

        public new PackCouponData Data { get; private set; }

        public string Discount
        {
            get { return Data.Discount; }
        }

        /// <summary>
        /// Returns true if this item has a discount finally and sets the discount PackItem to replace the buyable in question
        /// </summary>
        /// <param name="original"></param>
        /// <param name="discount"></param>
        /// <returns></returns>
        public override bool Couponfy(IBuyable original, out IBuyable discount)
        {
            // Out must be assigned on every path; it stays null whenever the method returns false.
            discount = null;
            var item = original as PackItemData.Item;
            if (item != null)
            {
                var discountUid = UniqueId.Empty;
                // The original pack's id is looked up to find the id of its discounted replacement
                // pack.
                if (Data.CouponerizingMap.TryGetValue(item.Data.UniqueId, out discountUid))
                {
                    var packItemData = App.Packs.Get(discountUid);
                    // A mapped id with no pack registered is treated as having no discount.
                    if (packItemData != null)
                    {
                         discount = packItemData.CreateDiscountItem(item);
                         return true;
                    }
                }
            }
            return false;
        }
    }

    private struct Overrides
    {
        public Dictionary<UniqueId, UniqueId> CouponerizingMap;
    }
}
