/*
 * Holds one server-defined store offer: its id, localized title, active date range, usage and
 * quantity limits, priority, and button and pop-up prefabs. Initialize fills all fields at once.
 * CreateItem wraps the data in a nested Item, which exposes these values to the store through the
 * date-range and limit interfaces.
 */
using System;
using System.Collections.Generic;
using static Store;
using BRIBEVEL.Modules;
using UnityEngine;
using AssetSystem;

public class RemoteOfferData : BuyablePackData
{
	private LocalizationKey _offerTitle;
	private UniqueId  _offerUniqueId;
	private DateTime _start;
	private DateTime _end;
	private int _maxUses;
	private int _priority;
	private int _totalQuantity;
	private GameObjectId _buttonPrefab;
	private GameObjectId _popUpPrefab;
	
	public override UniqueId UniqueId
	{
		get { return _offerUniqueId; }
	}

	public override string Title 
	{
		get 
		{
			// Returns an empty string when no title key was given.
			if (_offerTitle)
			{
				return _offerTitle.GetLocalized();
			}

			return string.Empty;
		}
	}
	
	private DateTime Start
	{
		get { return _start; }
	}

	private DateTime End
	{
		get { return _end; }
	}

	private int MaxUses
	{
		get { return _maxUses; }
	}

	private int TotalQuantity
	{
		get { return _totalQuantity; }
	}

	public DateTime StartDate
	{
		get { return _start; }
	}

	public DateTime ExpirationDate
	{
		get { return _end; }
	}

	public int Quantity
	{
		get { return _totalQuantity; }
	}

	private int Priority
	{
		get { return _priority; }
	}

	private GameObjectId ButtonPrefab
	{
		get { return _buttonPrefab; }
	}

	private GameObjectId PopUpPrefab
	{
		get { return _popUpPrefab; }
	}

	/// <summary>
	/// Yields just the button prefab, so background downloads fetch only that asset.
	/// </summary>
	public IEnumerable<AssetId> AssetsToDownload
	{
		get
		{
			yield return _buttonPrefab;
		}
	}

	public void Initialize(string name, UniqueId id, DateTime start, DateTime end, int maxUses, int totalQuantity,
						   int priority, GameObjectId buttonPrefab, GameObjectId popUpPrefab, LocalizationKey title)
	{
		// HideAndDontSave keeps the object out of the hierarchy and out of saved scenes; a null or
		// empty name falls back to "RemoteOffer".
		hideFlags = HideFlags.HideAndDontSave;
		this.name = string.IsNullOrEmpty(name) ? "RemoteOffer" : name;
		_offerUniqueId = id;
		_offerTitle = title;
		_start = start;
		_end = end;
		_maxUses = maxUses;
		_totalQuantity = totalQuantity;
		_priority = priority;
		_buttonPrefab = buttonPrefab;
		_popUpPrefab = popUpPrefab;
	}

	public Item CreateRemoteOfferItem()
	{
		return new Item(this);
	}

	public override BuyablePackData.Item CreateItem()
	{
		return CreateRemoteOfferItem();
	}

	/// <summary>
	/// Item reads the private properties of its RemoteOfferData, which a nested class may do; Start
	/// and End are nullable by interface but always have values here.
	/// </summary>
	public class Item : BuyablePackData.Item, IBuyableDateRange, IBuyableLimit
	{
		public Item(RemoteOfferData data) 
			: base(data)
		{
			Data = data;
		}

		public RemoteOfferData Data { get; private set; }

		public DateTime? Start
		{
			get { return Data.Start; }
		}

		public DateTime? End
		{
			get { return Data.End; }
		}

		public UniqueId PurchaseId
		{
			get { return Data.UniqueId; }
		}

		public int MaxPurchases
		{
			get { return Data.MaxUses; }
		}

		public int TotalQuantity
		{
			get { return Data.TotalQuantity; }
		}

		public int Priority
		{
			get { return Data.Priority; }
		}

		public GameObjectId ButtonPrefab
		{
			get { return Data.ButtonPrefab; }
		}

		public GameObjectId PopUpPrefab
		{
			get { return Data.PopUpPrefab; }
		}
	}
}
