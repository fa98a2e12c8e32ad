/*
 * Asset that forwards claiming to a tank customs asset and returns its item's claimables. It uses
 * the runtime override when that is non-null and the serialized reference otherwise.
 */
using System.Collections.Generic;

[UnityEngine.CreateAssetMenu]
public class TankCustomsFactoryData : ClaimableFactoryData, IOverridable
{
	[UnityEngine.SerializeField] private TankCustomsData _tankCustomsData;

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		return TankCustomsData.CreateItem().Claimables;
	}

	public TankCustomsData TankCustomsData { get { return _overrides.TankCustomsData ?? _tankCustomsData; } set { _overrides.TankCustomsData = value; } }

	private struct Overrides
	{
		public TankCustomsData TankCustomsData;
	}

	private Overrides _overrides;
}
