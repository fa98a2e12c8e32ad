/*
 * Asset that offers one claimable free-energy duration with a localized title. The duration comes
 * from an unserialized runtime override when one is set, and from the serialized field otherwise.
 */
using System;
using System.Collections.Generic;
using User;
using BRIBEVEL.Modules;

[UnityEngine.CreateAssetMenu]
public class FreeEnergyFactoryData : ClaimableFactoryData, IItemData<FreeEnergyFactoryData, FreeEnergyFactoryData.Item>, IOverridable, ITitled
{
	[UnityEngine.SerializeField] private LocalizationKey _title;

	[UnityEngine.SerializeField] private LocalProfile.FreeEnergyChange _freeEnergyChange;

	public class Item : IDataItem<FreeEnergyFactoryData, Item>, Store.IClaimable, LocalProfile.IFreeEnergyChange, LocalProfile.IProfileChange
	{
		public Item(FreeEnergyFactoryData data) { Data = data; }

		public FreeEnergyFactoryData Data { get; private set; }

		/// <summary>
		/// Not cached, so an override set after the item is built also changes this value.
		/// </summary>
		public TimeSpan Duration { get { return Data.FreeEnergyChange.Duration; } }

		public override string ToString() { return string.Format("{0} ({1})", Data.Name, typeof(Item)); }
	}

	public string Name { get { return name; } }

	/// <summary>
	/// Inserts the duration's Days component as {0}, so a 36-hour duration shows 1.
	/// </summary>
	public string Title { get { return string.Format(_title.GetLocalized(), FreeEnergyChange.Duration.Days); } }

	public LocalProfile.FreeEnergyChange FreeEnergyChange { get { return null != _overrides.FreeEnergyChange ? (LocalProfile.FreeEnergyChange)_overrides.FreeEnergyChange : _freeEnergyChange; } set { _overrides.FreeEnergyChange = value; } }

	public Item CreateItem() { return new Item(this); }

	/// <summary>
	/// Yields one fresh Item each time the sequence is enumerated.
	/// </summary>
	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	private struct Overrides
	{
		public LocalProfile.FreeEnergyChange? FreeEnergyChange;
	}

	private Overrides _overrides;
}
