/*
 * Describes a purchasable tank customization and builds the inventory items that refer back to it.
 * Attribute change, unlock rank, store info and duration can be overridden at runtime, and the
 * getters prefer these in-memory overrides to the serialized values. Item forwards every read to
 * its data, so overrides apply to items that already exist. Texture and thumbnail are loaded from
 * Resources by stored paths, while purchase state and offer timing come from the user's inventory
 * and the limited-time offer.
 */
using UnityEngine;
using static User.Inventory;
using System;
using BRIBEVEL.Modules;
using User;
using static Store;
using static Utils;
using static User.LocalProfile;

public abstract class TankCustomsData : ScriptableObject, IUniquelyIdentified, IItemData<TankCustomsData, TankCustomsData.Item>, INamed, IOverridable, RankData.IUnlockable, IThumbnail
{
	[SerializeField] private LocalizationKey _title;
	public string Title { get { return _title.GetLocalized(); } }

	public string Name { get { return name; } }
	
	[SerializeField] private UniqueId _uniqueId;
	public UniqueId UniqueId { get { return _uniqueId; } }

	[SerializeField] private TankData.AttributesChange _attributesChange;
	public TankData.AttributesChange AttributesChange { get { return _overrides.AttributesChange ?? _attributesChange; } set { _overrides.AttributesChange = value; } }

	[RankDataPopup]
	[SerializeField] private RankData _unlockedRank;
	/// <summary>
	/// Uses a separate flag because RankData is a reference type: once set, even a null rank
	/// replaces the serialized one.
	/// </summary>
	public RankData UnlockedRank { get { return _overrides.UnlockedRankOverriden ? _overrides.UnlockedRank : _unlockedRank; } set { _overrides.UnlockedRankOverriden = true; _overrides.UnlockedRank = value; } }

	[SerializeField] private BuyableInfo _storeInfo;
	public BuyableInfo BaseStoreInfo
	{
		get{ return _overrides.BaseStoreInfo ?? _storeInfo; }
		set{ _overrides.BaseStoreInfo = value; }
	}

	[SerializeField] private TimeSpanWrapper _duration;
	public TimeSpan Duration
	{
		get{ return _overrides.Duration ?? _duration; }
		set{ _overrides.Duration = value; }
	}

	[HideInInspector]
	[SerializeField] private string _texturePath;
	/// <summary>
	/// Loads on every access from a path hidden in the inspector; Resources.Load gives null when
	/// nothing is found there.
	/// </summary>
	public Texture Texture { get { return Resources.Load<Texture>(_texturePath); } }
	
	[SerializeField]
	[HideInInspector]
	private String _thumbnailPath;
	public Sprite Thumbnail { get { return Resources.Load<Sprite>(_thumbnailPath); } }


	[SerializeField] private LimitedTimeOffer _limitedTimeOffer;
	public string StartDateStr { get { return _limitedTimeOffer.StartDateStr; } set { _limitedTimeOffer.StartDateStr = value; } }
	public string EndDateStr { get { return _limitedTimeOffer.EndDateStr; } set { _limitedTimeOffer.EndDateStr = value; } }

	public bool IsLimitedTimeOffer { get { return _limitedTimeOffer.IsLimitedTimeOffer; } }
	/// <summary>
	/// An item already bought stays valid after its limited-time offer has stopped being valid.
	/// </summary>
	public bool IsValid { get { return Bought || _limitedTimeOffer.IsValid ; } }
	public bool Bought { get { return App.UserProfile.Inventory.Contains(App.UserProfile.Inventory.FirstOrCreate(this)); } }

	public TimeSpan RemainingTime { get { return _limitedTimeOffer.RemainingTime; } }

	private struct Overrides
	{
		public BuyableInfo ? BaseStoreInfo;
		public TankData.AttributesChange ? AttributesChange;
		public RankData UnlockedRank;
		public bool UnlockedRankOverriden;
		public TimeSpan? Duration;
	}

	/// <summary>
	/// Not serialized, so overrides live only in memory for the lifetime of this instance.
	/// </summary>
	private Overrides _overrides;

	/// <summary>
	/// Subclasses may override this to build a different item.
	/// </summary>
	public virtual Item CreateItem()
	{
		return new Item(this);
	}

	public class Item : IDataItem<TankCustomsData, Item>, IItem, RankData.IUnlockable, IBuyable, IClaimable, INamed, User.LocalProfile.IExpirable
	{
		/// <summary>
		/// The item keeps only a reference to its data; expiry and purchase times are its own
		/// state.
		/// </summary>
		public Item(TankCustomsData data) { Data = data; }
		public TankCustomsData Data { get; private set; }
		public string Title { get { return Data.Title; } }
		public string Name { get { return Data.Name; } }
		public Texture Texture { get { return Data.Texture; } }
		public Sprite Thumb { get { return Data.Thumbnail; } }
		public TankData.AttributesChange AttributesChange { get { return Data.AttributesChange; } }
		public RankData UnlockedRank { get { return Data.UnlockedRank; } }

		public DateTime ExpireTime { get; set; }
		public DateTime ExpireTimeNoVip { get; set; }
		public DateTime BoughtTime { get; set; }
		public TimeSpan Duration
		{
			get{ return Data.Duration; }
		}

		public bool IsLimitedTimeOffer { get { return Data.IsLimitedTimeOffer;} }
		public bool IsValid { get { return Data.IsValid ; } }

		public TimeSpan RemainingTime { get { return Data.RemainingTime; } }
		public bool Bought { get { return Data.Bought; } }

		public System.Collections.Generic.IEnumerable<IClaimable> Claimables
		{
			// An item claims only itself.
			get{ yield return this; }
		}

		public BuyableInfo BaseStoreInfo
		{
			get{ return Data.BaseStoreInfo;}
		}

		public override string ToString()
		{
			// typeof(Item) prints as TankCustomsData+Item, so the text reads, for example, Name
			// (TankCustomsData+Item) [ExpireTime=...].
			return string.Format("{0} ({1}) [ExpireTime={2}]", Data.Name, typeof(Item), ExpireTime);
		}
	}
}
