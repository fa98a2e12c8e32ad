/*
 * Defines a store pack asset whose serialized settings (claimable factories, store info, unlock
 * rank, expiration) can each be replaced at runtime through property setters, without changing the
 * serialized fields. Each getter returns the runtime value when one is set and the serialized
 * value otherwise. CreateItem builds an Item that reads the pack through these getters. The Item
 * also turns the factories into concrete claimables once, when it is constructed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using static Store;
using BRIBEVEL.Modules;

[CreateAssetMenu]
public class BuyablePackData : ScriptableObject, IUniquelyIdentified, IItemData<BuyablePackData, BuyablePackData.Item>,
	Store.INamed, IOverridable, RankData.IUnlockable
{
	/// <summary>
	/// Runtime replacements for the serialized values. A null member means no override is set, so
	/// the serialized field is used instead.
	/// </summary>
	private struct Overrides
	{
		// Claimables
		public List<ClaimableFactoryData> ClaimablesFactories;

		// Store Info
		public BuyableInfo? BaseStoreInfo;

		// Rank
		public RankData UnlockedRank;
		/// <summary>
		/// The getter checks this flag rather than a null check, because the setter accepts null as
		/// a rank override; a null check could not tell "unset" from "set to null".
		/// </summary>
		public bool UnlockedRankOverriden;

		// Expiration
		public TimeSpan? ExpirationTime;
	}

	[SerializeField]
	private LocalizationKey _title;

	[SerializeField]
	private UniqueId _uniqueId;

	[SerializeField]
	private List<ClaimableFactoryData> _claimablesFactories;

	[SerializeField]
	private BuyableInfo _storeInfo;

	[RankDataPopupAttribute]
	[SerializeField]
	private RankData _unlockedRank;

	[SerializeField]
	private Utils.TimeSpanWrapper _expirationTime;

	private Overrides _overrides;

	public string Name
	{
		get { return name; }
	}

	public virtual string Title
	{
		get
		{
			// Reads the serialized factory list, not the ClaimablesFactories override. Factories
			// that do not implement ITitled add no line, and if none do, the result is an empty
			// string.
			return string.Join("\n", _claimablesFactories.OfType<ITitled>().Select(t => t.Title).ToArray());
		}
	}

	public virtual string OriginalTitle
	{
		get
		{
			return _title.GetLocalized();
		}
	}

	public virtual UniqueId UniqueId
	{
		get { return _uniqueId; }
	}

	public List<ClaimableFactoryData> ClaimablesFactories
	{
		get { return _overrides.ClaimablesFactories ?? _claimablesFactories; }
		set { _overrides.ClaimablesFactories = value; }
	}

	public BuyableInfo BaseStoreInfo
	{
		get { return _overrides.BaseStoreInfo ?? _storeInfo; }
		set { _overrides.BaseStoreInfo = value; }
	}

	public RankData UnlockedRank
	{
		get { return _overrides.UnlockedRankOverriden ? _overrides.UnlockedRank : _unlockedRank; }
		set
		{
			_overrides.UnlockedRankOverriden = true;
			_overrides.UnlockedRank = value;
		}
	}

	public TimeSpan ExpirationTime
	{
		get { return _overrides.ExpirationTime ?? _expirationTime; }
		set { _overrides.ExpirationTime = value; }
	}

	public virtual Item CreateItem()
	{
		return new BuyablePackData.Item(this);
	}

	public class Item : IDataItem<BuyablePackData, Item>, IBuyable, RankData.IUnlockable, Store.INamed
	{
		public Item(BuyablePackData data)
		{
			Data = data;
			// The claimables are built once here, from the possibly overridden factories.
			// Overrides applied to the data afterwards do not change this item's list.
			_claimables = Data.ClaimablesFactories.SelectMany(c => c.GetClaimables()).ToList();
		}

		private List<IClaimable> _claimables;

		public BuyablePackData Data { get; private set; }

		public string Name
		{
			get { return Data.Name; }
		}

		public virtual string Title
		{
			get { return Data.Title; }
		}

		public string OriginalTitle
		{
			get
			{
				return Data.OriginalTitle;
			}
		}

		public RankData UnlockedRank
		{
			get { return Data.UnlockedRank; }
		}

		public IEnumerable<IClaimable> Claimables
		{
			get { return _claimables; }
		}

		public BuyableInfo BaseStoreInfo
		{
			get { return Data.BaseStoreInfo; }
		}

		public TimeSpan ExpirationTime
		{
			get { return Data.ExpirationTime; }
		}

		public override string ToString()
		{
			return string.Format("{0} ({1}) [{2}]",
				Data.Name,
				typeof(Item),
				string.Join(", ", _claimables.Select(c => c.ToString()).ToArray()));
		}
	}
}
