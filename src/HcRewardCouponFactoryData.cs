/*
 * Asset that forwards claiming to a reward coupon asset and returns that coupon item's claimables.
 * It uses the runtime override when that is non-null and the serialized coupon otherwise.
 */
using System.Collections.Generic;

[UnityEngine.CreateAssetMenu]
public class HcRewardCouponFactoryData : ClaimableFactoryData, IOverridable
{
	[UnityEngine.SerializeField] private HcRewardCouponData _rewardCouponData;

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		return HcRewardCouponData.CreateItem().Claimables;
	}

	public HcRewardCouponData HcRewardCouponData { get { return _overrides.HcRewardCouponData ?? _rewardCouponData; } set { _overrides.HcRewardCouponData = value; } }

	private struct Overrides
	{
		public HcRewardCouponData HcRewardCouponData;
	}

	private Overrides _overrides;
}
