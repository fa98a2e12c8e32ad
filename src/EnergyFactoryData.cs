/*
 * Asset that offers one claimable energy change, read from an optional runtime override or else
 * from the serialized value. Item keeps no copy: MaxOut and Energy read through Data.EnergyChange
 * on each access, so setting the override later also changes existing items.
 */
using System.Collections.Generic;
using User;

[UnityEngine.CreateAssetMenu]
public class EnergyFactoryData : ClaimableFactoryData, IItemData<EnergyFactoryData, EnergyFactoryData.Item>, IOverridable
{
	[UnityEngine.SerializeField] private LocalProfile.EnergyChange _energyChange;

	public class Item : IDataItem<EnergyFactoryData, Item>, Store.IClaimable, LocalProfile.IEnergyChange, LocalProfile.IProfileChange
	{
		public Item(EnergyFactoryData data) { Data = data; }

		public EnergyFactoryData Data { get; private set; }

		public bool MaxOut { get { return Data.EnergyChange.MaxOut; } }

		public int Energy { get { return Data.EnergyChange.Energy; } }

		public override string ToString() { return string.Format("{0} ({1})", Data.Name, typeof(Item)); }
	}

	public string Name { get { return name; } }

	/// <summary>
	/// The override is a nullable value without SerializeField, so Unity does not save it with the
	/// asset.
	/// </summary>
	public LocalProfile.EnergyChange EnergyChange { get { return null != _overrides.EnergyChange ? (LocalProfile.EnergyChange)_overrides.EnergyChange : _energyChange; } set { _overrides.EnergyChange = value; } }

	public Item CreateItem() { return new Item(this); }

	/// <summary>
	/// Iterator: each enumeration yields a new Item.
	/// </summary>
	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	private struct Overrides
	{
		public LocalProfile.EnergyChange? EnergyChange;
	}

	private Overrides _overrides;
}
