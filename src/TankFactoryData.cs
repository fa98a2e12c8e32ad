/*
 * Asset whose claimables come from a tank factory info value. That value is taken from a nullable
 * unserialized override when one is set and from the serialized field otherwise.
 */
using System.Collections.Generic;

[UnityEngine.CreateAssetMenu]
public class TankFactoryData : ClaimableFactoryData, IOverridable
{
	[UnityEngine.SerializeField] private TankData.FactoryInfo _info;

	public TankData.FactoryInfo Info { get { return null != _overrides.Info ? (TankData.FactoryInfo)_overrides.Info : _info; } set { _overrides.Info = value; } }

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		return Info.CreateItem().Claimables;
	}

	private struct Overrides
	{
		public TankData.FactoryInfo? Info;
	}

	private Overrides _overrides;
}
