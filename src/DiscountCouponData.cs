/*
 * Abstract asset for a discount coupon, with an abstract nested Item that store code uses to turn
 * a purchase into its discounted form. The asset holds the id, the localized title and the expiry
 * hours, while subclasses supply the Discount text and the Item's Couponfy logic. Each Item reads
 * its Duration through the asset it was built with. ExpirationHours can be overridden at runtime
 * without touching the serialized value.
 */
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;

public abstract class DiscountCouponData : ScriptableObject, IUniquelyIdentified, IItemData<DiscountCouponData, DiscountCouponData.Item>, ITitled, IOverridable
{
    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private LocalizationKey _title;

    [SerializeField]
    private int _expirationHours;

    /// <summary>
    /// Unity does not serialize this field, so overrides live only in memory and start empty each
    /// time the asset loads.
    /// </summary>
    private Overrides _overrides;

    protected DiscountCouponData ()
    {
    }

    #region Properties

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public string Title
    {
        get
        {
            // The localized text goes through string.Format with no arguments, so it must hold no
            // {n} placeholders, and doubled braces come out single.
            return string.Format(_title.GetLocalized(), new object[0]);
        }
    }

    public abstract string Discount
    {
        get;
    }

    public int ExpirationHours
    {
        get
        {
            // A set override wins over the serialized value: with 24 serialized and 48 set, this
            // returns 48.
            return _overrides.ExpirationHours ?? _expirationHours;
        }
        set
        {
            _overrides.ExpirationHours = value;
        }
    }

    public Item CreateItem ()
    {
        return null;
    }

    #endregion

    public abstract class Item : IDataItem<DiscountCouponData, Item>, Store.ICouponizer, Store.IExpirableCoupon, Store.IClaimable
    {
        private System.DateTime _expireTime;

        public Item (DiscountCouponData data)
        {
            Data = data;
        }

        #region Properties

        public DiscountCouponData Data
        {
            get;
            private set;
        }

        public System.DateTime ExpireTime
        {
            get
            {
                return _expireTime;
            }
            set
            {
                _expireTime = value;
            }
        }

        public System.TimeSpan Duration
        {
            get
            {
                // Read on every call, so a later ExpirationHours override also changes existing
                // items; 48 hours gives a two-day span.
                return System.TimeSpan.FromHours((double)Data.ExpirationHours);
            }
        }

        #endregion

        #region IClaimable

        public System.Collections.Generic.IEnumerable<Store.IClaimable> Claimables
        {
            get
            {
                // Yields this item as its only claimable.
                yield return this;
            }
        }

        #endregion

        public abstract bool Couponfy(Store.IBuyable original, out Store.IBuyable discount);

    }

    private struct Overrides
    {
        public int? ExpirationHours;
    }
}
