/*
 * Defines one VIP tier as an asset: reward and speed multipliers, a per-battle energy discount, a
 * bonus time and a pack reward. Numeric properties and the pack reward read an in-memory override
 * when one is set and otherwise the serialized value. Levels are ordered by VipPointsNeeded
 * through CompareTo and the comparison operators, and VipLevelDataCollection relies on this for
 * sorting. GetCouponBenefit resolves the pack reward through the user's pack list to describe the
 * coupon it grants.
 */
using System;
using System.Linq;

using UnityEngine;


/// <summary>
/// A concrete, serializable asset id for pack items used as VIP rewards.
/// </summary>
[Serializable]
public class VipPackRewardId : AssetSystem.AssetId<PackItemData>
{
}


public class VipLevelData : ScriptableObject, ITitled, IComparable<VipLevelData>, IOverridable 
{
    [Serializable]
    public enum CouponReward
    {
        None,
        IapDiscount,
        HardCurrencyReward
    }

    public interface IUnlockable
    {
        PlayerLevelData UnlockedLevel { get; }
    }

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _title;

    [SerializeField]
    private int _vipLevel;

    [SerializeField]
    private int _vipPointsNeeded;

    [SerializeField]
    private float _battleRewardMultiplier;

    [SerializeField]
    private float _upgradeSpeedMultiplier;

    [SerializeField] 
    private float _chestSpeedMultiplier;

    [SerializeField]
    private float _customBonusTime;    

    [SerializeField]
    private int _energyDiscountPerBattle;

    [SerializeField]
    private UniqueId _packReward;

    [SerializeField]
    private CouponReward _couponReward;


    private Overrides _overrides;


    /// <summary>
    /// The localized title is a format string that receives the effective VipLevel as {0}.
    /// </summary>
    public string Title
    {
        get { return string.Format(_title.GetLocalized(), VipLevel); }
    }
    

    public int VipLevel
    {
        get { return _overrides.VipLevel ?? _vipLevel;  }
        set { _overrides.VipLevel = value; }
    }


    public int VipPointsNeeded
    {
        get { return _overrides.VipPointsNeeded ?? _vipPointsNeeded;  }
        set { _overrides.VipPointsNeeded = value; }
    }


    public float BattleRewardMultiplier
    {
        get { return _overrides.BattleRewardMultiplier ?? _battleRewardMultiplier;  }
        set { _overrides.BattleRewardMultiplier = value; }
    }


    public float UpgradeSpeedMultiplier
    {
        get { return _overrides.UpgradeSpeedMultiplier ?? _upgradeSpeedMultiplier;  }
        set { _overrides.UpgradeSpeedMultiplier = value; }
    }


    public float CustomBonusTime
    {
        get { return _overrides.CustomBonusTime ?? _customBonusTime; }
        set { _overrides.CustomBonusTime = value; }
    }
    
    
    public float ChestSpeedMultiplier
    {
        get { return _overrides.ChestSpeedMultiplier ?? _chestSpeedMultiplier;  }
        set { _overrides.ChestSpeedMultiplier = value; }
    }


    public int EnergyDiscountPerBattle
    {
        get { return _overrides.EnergyDiscountPerBattle ?? _energyDiscountPerBattle;  }
        set { _overrides.EnergyDiscountPerBattle = value; }
    }


    public UniqueId PackReward 
    {
        // UniqueId has no nullable override, so an override equal to default(UniqueId) counts as
        // unset, and setting it back to default restores the serialized id.
        get { return _overrides.PackReward != default(UniqueId) ? _overrides.PackReward : _packReward;  }
        set { _overrides.PackReward = value; } 
    }
    

    /// <summary>
    /// Returns the coupon's text and reports its kind through type, or an empty string with None
    /// when the pack is not found or grants neither coupon. The coupon check runs second, so a pack
    /// holding both factory kinds reports the IAP discount.
    /// </summary>
    public string GetCouponBenefit(out CouponReward type)
    {
        string mess = string.Empty;
        type = CouponReward.None;

        PackItemData pack = App.UserProfileData.Packs.Get(PackReward);

        if (pack != null)
        {
            HcRewardCouponFactoryData reward = pack.ClaimablesFactories.OfType<HcRewardCouponFactoryData>().FirstOrDefault();

            if (reward != null)
            {
                type = CouponReward.HardCurrencyReward;
                mess = reward.HcRewardCouponData.HcReward.ToString();
            }

            PackCouponFactoryData coupon = pack.ClaimablesFactories.OfType<PackCouponFactoryData>().FirstOrDefault();

            if (coupon != null)
            {
                type = CouponReward.IapDiscount;
                mess = coupon.PackCouponData.Discount;
            }
        }

        return mess;
    }


    /// <summary>
    /// Subtracts the thresholds, so a level needing 100 points compared with one needing 250 gives
    /// -150 and sorts first; other must not be null.
    /// </summary>
    public int CompareTo(VipLevelData other)
    {
        return VipPointsNeeded - other.VipPointsNeeded;
    }


    /// <summary>
    /// These operators defer to CompareTo, so two levels with equal thresholds satisfy both &gt;=
    /// and &lt;=.
    /// </summary>
    public static bool operator >(VipLevelData x, VipLevelData y)
    {
        bool result = x.CompareTo(y) > 0;
        return result;
    }


    public static bool operator >=(VipLevelData x, VipLevelData y)
    {
        bool result = x.CompareTo(y) >= 0;
        return result;
    }


    public static bool operator <(VipLevelData x, VipLevelData y)
    {
        bool result = x.CompareTo(y) < 0;
        return result;
    }


    public static bool operator <=(VipLevelData x, VipLevelData y)
    {
        bool result = x.CompareTo(y) <= 0;
        return result;
    }


    private struct Overrides
    {
        public int? VipLevel;
        public int? VipPointsNeeded;
        public float? BattleRewardMultiplier;
        public float? UpgradeSpeedMultiplier;
        public float? CustomBonusTime;
        public float? ChestSpeedMultiplier;
        public int? EnergyDiscountPerBattle;
        public UniqueId PackReward;
    }
}
