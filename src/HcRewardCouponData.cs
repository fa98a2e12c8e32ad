/*
 * Asset for a coupon that grants an HcReward amount, with a nested Item that store code treats as
 * an expirable, claimable coupon. The reward and the expiry hours each have a runtime override
 * that takes precedence over the serialized value. Items read both values through their Data
 * reference at the moment they are asked. CreateItem gives FirstOrCreate a fresh item when no
 * existing one matches.
 */
using System;
using System.Collections.Generic;
using BRIBEVEL;
using UnityEngine;

public class HcRewardCouponData : ScriptableObject, IUniquelyIdentified, IItemData<HcRewardCouponData, HcRewardCouponData.Item>, IOverridable
{
    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private int _hcReward;

    [SerializeField]
    private int _expirationHours;

    /// <summary>
    /// This field is private and unserialized, so overrides reset to none whenever Unity loads the
    /// asset.
    /// </summary>
    Overrides _overrides;

    #region Properties

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public int ExpirationHours
    {
        get
        {
            return _overrides.ExpirationHours ?? _expirationHours;
        }
        set
        {
            _overrides.ExpirationHours = value;
        }
    }

    public int HcReward
    {
        get
        {
            // The override comes first: a serialized 50 with an override of 80 yields 80.
            return _overrides.HcReward ?? _hcReward;
        }
        set
        {
            _overrides.HcReward = value;
        }
    }

    public Item CreateItem()
    {
        return new Item(this);
    }

    #endregion

    public class Item : IDataItem<HcRewardCouponData, Item>, Store.IExpirableCoupon, Store.IClaimable
    {
        private DateTime _expireTime;

        public Item(HcRewardCouponData data)
        {
            Data = data;
        }

        #region Properties

        public HcRewardCouponData Data
        {
            get;
            private set;
        }

        public DateTime ExpireTime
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

        public TimeSpan Duration
        {
            get
            {
                // Recomputed from the asset each time; for example, 72 hours gives a three-day
                // span.
                return TimeSpan.FromHours(Data.ExpirationHours);
            }
        }

        public User.LocalProfile.ICurrencyChange Reward
        {
            get
            {
                // Builds a new CurrencyChange on every read, with 0 as the first amount and the
                // current HcReward, override included, as the second.
                return new User.LocalProfile.CurrencyChange(0, Data.HcReward);
            }
        }


        #endregion

        #region IClaimable implementation

        public IEnumerable<Store.IClaimable> Claimables
        {
            get
            {
                // Yields this item as its only claimable.
                yield return this;
            }
        }

        #endregion
    }

    private struct Overrides
    {
        public int? ExpirationHours;
        public int? HcReward;
    }
}
