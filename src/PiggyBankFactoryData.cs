/*
 * Asset whose claimable currency amounts are injected at runtime rather than serialized.
 * InjectData stores the given change only when it implements ICurrencyChange and otherwise keeps
 * the previous one; GetInjectDataType reports that type. Item reads SoftCurrency and HardCurrency
 * from the stored change on each access, so injection must happen before those are read, because
 * the field starts null.
 */
using System.Collections.Generic;
using System;
using User;

[UnityEngine.CreateAssetMenu]
public class PiggyBankFactoryData : ClaimableFactoryInjectableData, IItemData<PiggyBankFactoryData, PiggyBankFactoryData.Item>
{
	private User.LocalProfile.ICurrencyChange _currencyChange;

	public class Item : IDataItem<PiggyBankFactoryData, Item>, Store.IClaimable, LocalProfile.ICurrencyChange, LocalProfile.IProfileChange
	{
		public Item(PiggyBankFactoryData data) { Data = data; }

		public PiggyBankFactoryData Data { get; private set; }

		public int SoftCurrency { get { return Data._currencyChange.SoftCurrency; } }

		public int HardCurrency { get { return Data._currencyChange.HardCurrency; } }

		public override string ToString() { return string.Format("{0} ({1})", Data.Name, typeof(Item)); }
	}

	public string Name { get { return name; } }

	public override IEnumerable<Store.IClaimable> GetClaimables()
	{
		yield return CreateItem();
	}

	public override Type GetInjectDataType { get { return typeof(LocalProfile.ICurrencyChange); } }

	public override void InjectData(LocalProfile.IProfileChange change)
	{
		var currencyChange = change as LocalProfile.ICurrencyChange;
		if (null != currencyChange) _currencyChange = currencyChange;
	}

	public Item CreateItem() { return new Item(this); }
}
