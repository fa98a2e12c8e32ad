/*
 * Holds the user's chest slots as an indexed list in which null marks an empty slot. The list is
 * built from profile response data and updated slot by slot, and each build or slot replacement
 * raises EventChestsUpdated. A slot counts as delivering once it has an open time, and its
 * delivery moments are derived from that time and the chest's delivery duration. Queries for free
 * slots hold one slot back unless the user has VIP.
 */
using System;
using System.Linq;

public class UserChestSlots 
{
	public class UserChestSlot
	{
		private UniqueId _itemId;
		private DateTime? _openTime;
		private DateTime? _deliverTime;
		private DateTime? _deliverTimeNoVip;
		private ChestData.Type _chestType;

		public UserChestSlot(UniqueId itemId, DateTime? openTime, DateTime? deliverTime, DateTime? deliverTimeNoVip, ChestData.Type type)
		{
			_itemId          = itemId;
			_openTime        = openTime;
			_deliverTime     = deliverTime;
			_deliverTimeNoVip= deliverTimeNoVip;
			_chestType       = type;
			// The duration is read from the chest's store info at construction, so delivery can be
			// computed even when the response gave no delivery time.
			DeliveryTime     = App.Chests.Get(_itemId).BaseStoreInfo.DeliveryTime;
		}

		public UniqueId ItemId
		{
			get { return _itemId; }
			set { _itemId = value; }
		}

		public ChestData.Type ChestType
		{
			get { return _chestType; }
			set { _chestType = value; }
		}

		public DateTime? OpenTime
		{
			get { return _openTime; }
		}

		public DateTime DeliverTime
		{
			get 
			{
				if (_openTime == null)
				{
					// An unopened chest reports when it would arrive if opened now.
					return App.UserProfileData.UtcNow + DeliveryTime;
				}
				// A delivery time from the response wins; otherwise, e.g. opened at 12:00 with a
				// 3-hour duration, the result is 15:00.
				return _deliverTime ?? _openTime.Value + DeliveryTime;
			}
		}

		public DateTime DeliverTimeNoVip
		{
			get 
			{
				if (_openTime == null)
				{
					return App.UserProfileData.UtcNow;
				}

				return _deliverTimeNoVip ?? _openTime.Value + DeliveryTime;
			}
		}

		public TimeSpan DeliveryTime { get; set; }
	}

	public Action EventChestsUpdated;

	private System.Collections.Generic.List<UserChestSlot> _userChestSlots;

	public System.Collections.Generic.KeyValuePair<int, ChestData> GainedChest
	{
		get { return _gainedChest; }
		set { _gainedChest = value; }
	}

	private System.Collections.Generic.KeyValuePair<int, ChestData> _gainedChest = new System.Collections.Generic.KeyValuePair<int, ChestData>(-1, null);

	public void InitializeChestSlots(System.Collections.Generic.List<HandlerResponses.UserProfile.ChestSlot> slots)
	{
		_userChestSlots  = new System.Collections.Generic.List<UserChestSlot>();

		foreach (var chestSlot in slots)
		{
            // Null entries are kept so that list indexes stay aligned with slot positions.
            if (chestSlot == null)
		    {
                _userChestSlots.Add(null);
		        continue;
		    }

			// Enum.Parse throws if the rarity string names no ChestData.Type value.
			var newSlot = new UserChestSlot(chestSlot.itemId, chestSlot.timeOpened, chestSlot.deliverTime, chestSlot.deliverTimeNoVip, (ChestData.Type) Enum.Parse(typeof (ChestData.Type), chestSlot.rarity));

			_userChestSlots.Add(newSlot);
		}
		DoChestsUpdatedEvent();
	}

	
	private void DoChestsUpdatedEvent()
	{
		if (EventChestsUpdated != null)
		{
			EventChestsUpdated();
		}
	}

	public void UpdateChestSlot(int slot, UserChestSlot chestSlot)
	{
		_userChestSlots[slot] = chestSlot;
		DoChestsUpdatedEvent();
	}

	public UserChestSlot this[int key]
	{
		get { return _userChestSlots[key]; }
		set 
		{ 
			_userChestSlots[key] = value;
			DoChestsUpdatedEvent();
		}
	}

	public int Count
	{
		get { return _userChestSlots != null ? _userChestSlots.Count : 0; }
	}

	public bool HasEmptySlot
	{
		get
		{
			if (_userChestSlots != null)
			{
				var emptySlots = _userChestSlots.FindAll(x => x == null);
				// Without VIP, more than one empty slot is needed: two nulls return true, one
				// returns false.
				var vipSlot = App.UserProfile.HasVip ? 0 : 1;
				

				if (emptySlots != null && emptySlots.Count > vipSlot)
					return true;
			}

			return false;
		}
	}

	public int GetEmpty()
	{
		// Scans only the first ChestSlots slots, minus one without VIP; e.g. 4 slots and no VIP
		// checks indexes 0 to 2.
		for (int i = 0; i < App.UserProfileData.ChestSlots - (App.UserProfile.HasVip ? 0 : 1); i++)
		{
			if (_userChestSlots[i] == null)
			{
				return i;
			}
		}

		return -1;
	}

	/// Определяет, есть ли сундук, находящийся в состоянии доставки
	public Boolean IsAnyChestDelivering()
	{
		if (_userChestSlots == null)
			return false;

		// An open time is what marks a chest as delivering; the two lookups below use the same
		// test.
		return _userChestSlots.Any(x => x != null && x.OpenTime != null);
	}

	/// Определяет, все ли слоты пусты
	public Boolean AllSlotsEmpty()
	{
		// Before initialization this reports false rather than all empty.
		if (_userChestSlots == null)
			return false;

		return ( _userChestSlots.Find(x => x != null) == null );
	}

	public UserChestSlot GetDeliveringChest()
	{
		if (_userChestSlots == null)
			return null;

		return _userChestSlots.Find(x => x != null && x.OpenTime != null);
	}

	public int GetDeliveringChestIndex()
	{
		if (_userChestSlots == null)
			return -1;

		return _userChestSlots.FindIndex(x => x != null && x.OpenTime != null);
	}



}
