/*
 * Asset that offers one claimable VIP duration with a localized title. VipChange prefers a
 * nullable unserialized override over the serialized value, and each item resolves its values
 * through Data.
 */
using System;
using System.Collections.Generic;
using User;
using BRIBEVEL.Modules;

[UnityEngine.CreateAssetMenu]
public class VipFactoryData : ClaimableFactoryData, IItemData<VipFactoryData, VipFactoryData.Item>, IOverridable, ITitled
{
	[UnityEngine.SerializeField] private LocalizationKey _title;

	[UnityEngine.SerializeField] private LocalProfile.VipChange _vipChange;

	public class Item : IDataItem<VipFactoryData, Item>, Store.IClaimable, LocalProfile.IVipChange, LocalProfile.IProfileChange
	{
		public Item(VipFactoryData data) { Data = data; }

		public VipFactoryData Data { get; private set; }

		/// <summary>
		/// Read through Data each time, so it follows overrides set later.
		/// </summary>
		public TimeSpan Duration { get { return Data.VipChange.Duration; } }

		public override string ToString() { return string.Format("{0} ({1})", Data.Name, typeof(Item)); }
	}

	public string Name { get { return name; } }

	/// <summary>
	/// The duration's Days component fills {0}. For example, 2 days and 12 hours shows 2.
	/// </summary>
	public string Title { get { return string.Format(_title.GetLocalized(), VipChange.Duration.Days); } }

	public LocalProfile.VipChange VipChange { get { return null != _overrides.VipChange ? (LocalProfile.VipChange)_overrides.VipChange : _vipChange; } set { _overrides.VipChange = value; } }

	public Item CreateItem() { return new Item(this); }

	/// <summary>
	/// Yields a new Item per enumeration.
	/// </summary>
	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	private struct Overrides
	{
		public LocalProfile.VipChange? VipChange;
	}

	private Overrides _overrides;
}
