/*
 * Asset that offers one claimable VIP points change. The amount comes from a nullable unserialized
 * override when one is set, and from the serialized value otherwise.
 */
using System.Collections.Generic;
using User;

[UnityEngine.CreateAssetMenu]
public class VipPointsFactoryData : ClaimableFactoryData, IItemData<VipPointsFactoryData, VipPointsFactoryData.Item>, IOverridable
{
	[UnityEngine.SerializeField] private LocalProfile.VipPointsChange _vipPointsChange;

	public class Item : IDataItem<VipPointsFactoryData, Item>, Store.IClaimable, LocalProfile.IVipPointsChange, LocalProfile.IProfileChange
	{
		public Item(VipPointsFactoryData data) { Data = data; }

		public VipPointsFactoryData Data { get; private set; }

		/// <summary>
		/// Resolved through Data on each read, so an override set after the item is built still
		/// applies.
		/// </summary>
		public int VipPoints { get { return Data.VipPointsChange.VipPoints; } }
	}

	public LocalProfile.VipPointsChange VipPointsChange { get { return null != _overrides.VipPointsChange ? (LocalProfile.VipPointsChange)_overrides.VipPointsChange : _vipPointsChange; } set { _overrides.VipPointsChange = value; } }

	public Item CreateItem() { return new Item(this); }

	/// <summary>
	/// Each enumeration yields one newly created Item.
	/// </summary>
	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	private struct Overrides
	{
		public LocalProfile.VipPointsChange? VipPointsChange;
	}

	private Overrides _overrides;
}
