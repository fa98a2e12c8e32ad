/*
 * Asset that forwards claiming to a pack coupon asset and returns its item's claimables. It uses
 * the runtime override when that is non-null and the serialized reference otherwise.
 */
using System.Collections.Generic;

[UnityEngine.CreateAssetMenu]
public class PackCouponFactoryData : ClaimableFactoryData, IOverridable
{
	[UnityEngine.SerializeField] private PackCouponData _packCouponData;

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		return PackCouponData.CreateItem().Claimables;
	}

	public PackCouponData PackCouponData { get { return _overrides.PackCouponData ?? _packCouponData; } set { _overrides.PackCouponData = value; } }

	private struct Overrides
	{
		public PackCouponData PackCouponData;
	}

	private Overrides _overrides;
}
