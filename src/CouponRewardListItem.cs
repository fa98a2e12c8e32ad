/*
 * A hard-currency reward coupon row. Setup also shows the reward amount, and Collect, for VIP
 * users only, claims the coupon and plays the hard-currency reward animation.
 */
using UnityEngine;
using UnityEngine.UI;

public class CouponRewardListItem : CouponListItem<HcRewardCouponData.Item>
{
    [SerializeField]
    Text _benefit;

    [SerializeField]
    private RewardCouponClaimer _rewardCouponClaimer;

    [SerializeField]
    private DailyMissionReward _hcRewardAnim;

    public override void Setup(HcRewardCouponData.Item item, bool active)
    {
        base.Setup(item, active);
        _benefit.text = item.Data.HcReward.ToString();
    }

    public void Collect()
    {
        if (App.UserProfile.HasVip)
        {
            _rewardCouponClaimer.ClaimHcRewardCoupon();
            _hcRewardAnim.Activate(DailyMissionReward.RewardType.HardCurrency);
        }
    }
}
