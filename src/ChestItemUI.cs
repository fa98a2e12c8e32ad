/*
 * Shows one chest slot from the player's profile and keeps its widgets in step with that slot.
 * SetUp stores the slot and chest data and spawns the chest's 3D model once. If this slot holds
 * the chest just gained, SetUp hangs the model on a crane pivot and drops it into place when the
 * crane animation ends. HandleState works out a ChestState from the profile slot and the current
 * time, then sets the widgets, flags, smoke, engines and gauge arrow to match. Update runs the
 * delivery countdown, skip price and arrow, and calls HandleState again when delivery ends or VIP
 * status changes; clicks go out through EventOpenChest with the slot index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameScreen;
using UnityEngine;
using UnityEngine.UI;
using static Utils;

public class ChestItemUI : MonoBehaviour
{
	/// <summary>
	/// Empty and Premium have no chest model. Opened means the profile slot is empty but the
	/// spawned model still exists, which lasts until DestroyChest.
	/// </summary>
	private enum ChestState
	{
		Empty,
		Normal,
		Delivering,
		WaitingForClaim,
		Premium,
		Opened
	}

	[SerializeField]
	private Text _unlock;

	[SerializeField]
	private GameObject _open;

	[SerializeField]
	private GameObject _opened;

	[SerializeField]
	private GameObject _possibleAction;

    [SerializeField]
    private Text _timer;

    [SerializeField]
    private Text _hcPrice;

    [SerializeField]
    private GameObject _empty;

    [SerializeField]
    private GameObject _premium;

    [SerializeField]
    private GameObject _unlocking;

    [SerializeField]
    private Button _button;

    [SerializeField]
    private GameObject _free;

    [SerializeField]
    private GameObject _normalHighlight;

    [SerializeField]
    private SubscriptionOfferPopUp _subscriptionPopup;

    [SerializeField]
    private ScreenManager _screenManager;

    [SerializeField]
    private CraneController _craneController;

    [SerializeField]
    private Transform _arrow;

    [SerializeField]
    private Utils.Range _arrowRange;

    [SerializeField]
    private ParticleSystem _smoke;

    [SerializeField]
    private SimpleRotator[] _engines;

    private ChestData _chestItem;

    /// <summary>
    /// These two flags copy the Delivering and WaitingForClaim states so Update and ChestClicked
    /// can test them.
    /// </summary>
    private bool _delivering;

    private bool _waitingForClaim;

    private bool _isPremium;

    private int _slot;

    private ChestState _state;

    /// <summary>
    /// Stays set after the profile slot empties; HandleState reads a non-null value there as
    /// Opened.
    /// </summary>
    private ChestOpener _chest;

    /// <summary>
    /// Only written by StartChestAnimation and FinishOpeningChest and exposed through OpeningChest;
    /// nothing here reads it.
    /// </summary>
    private bool _openingChest;

	/// <summary>
	/// Receives the slot index and a flag that is true only for an idle chest while no chest
	/// anywhere is delivering.
	/// </summary>
	public Action<int, bool> EventOpenChest;

    public ChestOpener Chest
	{
		get
		{
			return _chest;
		}
	}

	public ChestData Data
	{
		get
		{
			return _chestItem;
		}
	}

	public bool OpeningChest
	{
		get
		{
			return _openingChest;
		}
	}

	/// <summary>
	/// The model is spawned only while _chest is null, so a repeat call keeps the existing model.
	/// With null data, slot 3 becomes premium for a user without VIP.
	/// </summary>
	public void SetUp(ChestData chestItem, int slot)
	{
		_slot = slot;
		_chestItem = chestItem;
		if (_chestItem != null)
		{
			if (_chest == null)
			{
				_chest = ((GameObject)UnityEngine.Object.Instantiate(_chestItem.Thumbnail3D, base.transform.position, base.transform.rotation)).GetComponent<ChestOpener>();
				if (_chest != null)
				{
					// The pivot is picked by chest type. A type outside the five cases leaves the
					// spawned model without a parent.
					if (App.UserProfile.ChestSlots.GainedChest.Key == slot)
					{
						switch (App.UserProfile.ChestSlots.GainedChest.Value.ChestType)
						{
						case ChestData.Type.Common:
							_chest.transform.SetParent(_craneController.BronzePivot);
							break;
						case ChestData.Type.Rare:
							_chest.transform.SetParent(_craneController.SilverPivot);
							break;
						case ChestData.Type.Legendary:
							_chest.transform.SetParent(_craneController.GoldPivot);
							break;
						case ChestData.Type.Platinum:
							_chest.transform.SetParent(_craneController.PlatinumPivot);
							break;
						case ChestData.Type.Diamond:
							_chest.transform.SetParent(_craneController.DiamondPivot);
							break;
						}
						_chest.transform.localPosition = Vector3.zero;
						_chest.transform.localEulerAngles = Vector3.zero;
						// Clearing the key to -1 makes the crane sequence play only once for this
						// chest.
						App.UserProfile.ChestSlots.GainedChest = new KeyValuePair<int, ChestData>(-1, null);
						_craneController.PlayAnimation(base.transform.position);
						_craneController.EventFinishedCraneAnim += DropCrate;
						_craneController.EventPlayAudio += PlayDropAudio;
					}
					else
					{
						_chest.transform.SetParent(base.transform);
					}
				}
			}
		}
		else if (_slot == 3 && !App.UserProfile.HasVip)
		{
			_isPremium = true;
		}
		HandleState();
	}

	private void HandleState()
	{
		// Example: OpenTime is set and DeliverTime is 5 minutes ahead, so the state is Delivering;
		// once DeliverTime is behind UtcNow it becomes WaitingForClaim. If DeliverTime equals
		// UtcNow exactly, neither branch runs and _state keeps its previous value.
		if (App.UserProfile.ChestSlots[_slot] == null)
		{
			if (_chest != null)
			{
				_state = ChestState.Opened;
			}
			else
			{
				_state = (_isPremium ? ChestState.Premium : ChestState.Empty);
			}
		}
		else
		{
			UserChestSlots.UserChestSlot userChestSlot = App.UserProfile.ChestSlots[_slot];
			if (!userChestSlot.OpenTime.HasValue)
			{
				_state = ChestState.Normal;
			}
			else if (userChestSlot.DeliverTime < App.UserProfile.UtcNow)
			{
				_state = ChestState.WaitingForClaim;
			}
			else if (userChestSlot.DeliverTime > App.UserProfile.UtcNow)
			{
				_state = ChestState.Delivering;
			}
		}
		// Each branch sets the whole group of widgets, so no widget keeps a setting from the
		// previous state. The Normal, Delivering and WaitingForClaim branches activate _chest and
		// need a spawned model. The arrow turns on its x axis: Min at rest, Max when the chest is
		// ready.
		if (_state == ChestState.Empty)
		{
			_unlock.gameObject.SetActive(false);
			_open.SetActive(false);
			_unlocking.SetActive(false);
			_empty.SetActive(true);
			_premium.SetActive(false);
			_opened.SetActive(false);
			_delivering = false;
			_waitingForClaim = false;
			_button.interactable = false;
			if (_normalHighlight != null)
			{
				_normalHighlight.SetActive(false);
			}
			_smoke.gameObject.SetActive(false);
			SimpleRotator[] engines = _engines;
			foreach (SimpleRotator simpleRotator in engines)
			{
				simpleRotator.enabled = false;
			}
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Min, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			_possibleAction.SetActive(false);
		}
		else if (_state == ChestState.Premium)
		{
			_unlock.gameObject.SetActive(false);
			_open.SetActive(false);
			_unlocking.SetActive(false);
			_empty.SetActive(false);
			_premium.SetActive(true);
			_opened.SetActive(false);
			_delivering = false;
			_waitingForClaim = false;
			_button.interactable = false;
			_smoke.gameObject.SetActive(false);
			SimpleRotator[] engines2 = _engines;
			foreach (SimpleRotator simpleRotator2 in engines2)
			{
				simpleRotator2.enabled = false;
			}
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Min, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			_possibleAction.SetActive(false);
		}
		else if (_state == ChestState.Normal)
		{
			_unlock.gameObject.SetActive(true);
			_open.SetActive(false);
			_unlocking.SetActive(false);
			_empty.SetActive(false);
			_premium.SetActive(false);
			_opened.SetActive(false);
			_delivering = false;
			_waitingForClaim = false;
			_chest.gameObject.SetActive(true);
			_button.interactable = true;
			// The tutorial highlight is shown only for the tutorial chest.
			if (_chestItem == App.TutorialChestData)
			{
				_normalHighlight.SetActive(true);
			}
			_smoke.gameObject.SetActive(false);
			SimpleRotator[] engines3 = _engines;
			foreach (SimpleRotator simpleRotator3 in engines3)
			{
				simpleRotator3.enabled = false;
			}
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Min, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			_possibleAction.SetActive(false);
		}
		else if (_state == ChestState.Delivering)
		{
			_unlock.gameObject.SetActive(false);
			_open.SetActive(false);
			_unlocking.SetActive(true);
			_empty.SetActive(false);
			_premium.SetActive(false);
			_opened.SetActive(false);
			_delivering = true;
			_waitingForClaim = false;
			_chest.gameObject.SetActive(true);
			_button.interactable = true;
			// The tutorial chest shows the free label instead of the hard-currency skip price.
			if (_chestItem == App.TutorialChestData)
			{
				_free.gameObject.SetActive(true);
				_hcPrice.gameObject.SetActive(false);
			}
			_smoke.gameObject.SetActive(true);
			SimpleRotator[] engines4 = _engines;
			foreach (SimpleRotator simpleRotator4 in engines4)
			{
				simpleRotator4.enabled = true;
			}
			_possibleAction.SetActive(false);
		}
		else if (_state == ChestState.WaitingForClaim)
		{
			_unlock.gameObject.SetActive(false);
			_open.SetActive(true);
			_unlocking.SetActive(false);
			_empty.SetActive(false);
			_premium.SetActive(false);
			_opened.SetActive(false);
			_delivering = false;
			_waitingForClaim = true;
			_chest.gameObject.SetActive(true);
			_button.interactable = true;
			_smoke.gameObject.SetActive(true);
			SimpleRotator[] engines5 = _engines;
			foreach (SimpleRotator simpleRotator5 in engines5)
			{
				simpleRotator5.enabled = true;
			}
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Max, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			_possibleAction.SetActive(true);
		}
		else if (_state == ChestState.Opened)
		{
			_unlock.gameObject.SetActive(false);
			_open.SetActive(false);
			_unlocking.SetActive(false);
			_empty.SetActive(false);
			_premium.SetActive(false);
			_opened.SetActive(true);
			_delivering = false;
			_waitingForClaim = false;
			_button.interactable = false;
			if (_normalHighlight != null)
			{
				_normalHighlight.SetActive(false);
			}
			_smoke.gameObject.SetActive(false);
			SimpleRotator[] engines6 = _engines;
			foreach (SimpleRotator simpleRotator6 in engines6)
			{
				simpleRotator6.enabled = false;
			}
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Min, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			_possibleAction.SetActive(false);
		}
	}

	/// <summary>
	/// Runs every frame, so the countdown, skip price and arrow follow the clock without any event.
	/// </summary>
	private void Update()
	{
		if (_delivering)
		{
			TimeSpan timeSpan = App.UserProfile.ChestSlots[_slot].DeliverTime - App.UserProfile.UtcNow;
			_timer.text = Utils.FormatTimeSpanShorter(timeSpan);
			int skipDeliveryCost = App.Store.GetSkipDeliveryCost(timeSpan);
			_hcPrice.text = skipDeliveryCost.ToString();
			// t is the fraction of delivery time still left. For example, 30 minutes left of a
			// 60-minute delivery gives t = 0.5 and the arrow sits halfway. Mathf.Lerp clamps t to
			// 0..1, so the arrow moves from Min at the start to Max when time runs out.
			float t = (float)(timeSpan.TotalSeconds / App.Chests.Get(App.UserProfile.ChestSlots[_slot].ItemId).BaseStoreInfo.DeliveryTime.TotalSeconds);
			float z = Mathf.Lerp(_arrowRange.Max, _arrowRange.Min, t);
			_arrow.transform.eulerAngles = new Vector3(z, _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
			// At zero, HandleState moves the slot to WaitingForClaim. At exact equality with
			// UtcNow it stays Delivering and tries again next frame.
			if (timeSpan.Ticks <= 0)
			{
				HandleState();
			}
		}
		// Gaining VIP unlocks the premium slot. Losing VIP locks an empty slot 3 again.
		if (_state == ChestState.Premium)
		{
			if (App.UserProfile.HasVip)
			{
				_isPremium = false;
				HandleState();
			}
		}
		else if (_state == ChestState.Empty && _slot == 3 && !_isPremium && !App.UserProfile.HasVip)
		{
			_isPremium = true;
			HandleState();
		}
		if (_state == ChestState.WaitingForClaim)
		{
			// Adds a new random offset of up to 2 degrees around Max each frame, so the arrow
			// shakes while the chest waits to be claimed.
			_arrow.transform.eulerAngles = new Vector3(_arrowRange.Max + UnityEngine.Random.Range(-2f, 2f), _arrow.transform.eulerAngles.y, _arrow.transform.eulerAngles.z);
		}
		if (_state == ChestState.Normal)
		{
			// The action hint on an idle chest shows only while no chest is delivering. Checking
			// activeInHierarchy first avoids calling SetActive every frame.
			if (!App.UserProfile.ChestSlots.IsAnyChestDelivering() && !_possibleAction.activeInHierarchy)
			{
				_possibleAction.SetActive(true);
			}
			else if (App.UserProfile.ChestSlots.IsAnyChestDelivering() && _possibleAction.activeInHierarchy)
			{
				_possibleAction.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Does nothing without chest data. It passes true only when this chest is neither delivering
	/// nor waiting and no chest anywhere is delivering; every other case passes false.
	/// </summary>
	public void ChestClicked()
	{
		if (_chestItem != null)
		{
			if (_waitingForClaim)
			{
				if (EventOpenChest != null)
				{
					EventOpenChest(_slot, false);
				}
			}
			else if (_delivering)
			{
				if (EventOpenChest != null)
				{
					EventOpenChest(_slot, false);
				}
			}
			else if (!App.UserProfile.ChestSlots.IsAnyChestDelivering())
			{
				if (EventOpenChest != null)
				{
					EventOpenChest(_slot, true);
				}
			}
			else if (EventOpenChest != null)
			{
				EventOpenChest(_slot, false);
			}
		}
	}

	/// <summary>
	/// Acts only in the Premium state; the popup is appended to the screen stack and then
	/// initialised.
	/// </summary>
	public void ShowPremiumPopup()
	{
		if (_state == ChestState.Premium)
		{
			_screenManager.AppendWindow(_subscriptionPopup);
			_subscriptionPopup.Init(SubscriptionOfferPopUp.PopUpType.Chests, "PowerUpsScreen", null);
		}
	}

	public void StartChestAnimation()
	{
		_openingChest = true;
	}

	public void FinishOpeningChest()
	{
		_openingChest = false;
	}

	private void DropCrate()
	{
		StartCoroutine(DropCrateCoroutine());
	}

	public void DisableTip()
	{
		if (_normalHighlight != null)
		{
			_normalHighlight.SetActive(false);
		}
	}

	/// <summary>
	/// SetParent keeps the world position by default, so the chest falls from where the crane left
	/// it. Speed builds with gravity each frame and the step is scaled by 5 for a quicker fall.
	/// Height is the distance above the slot along the down axis; at zero or below the chest has
	/// landed.
	/// </summary>
	private IEnumerator DropCrateCoroutine()
	{
		_chest.transform.SetParent(base.transform);
		_chest.transform.localEulerAngles = Vector3.zero;
		bool landed = false;
		Vector3 velocity = Vector3.zero;
		while (!landed)
		{
			velocity += Physics.gravity * Time.deltaTime;
			_chest.transform.position += velocity * Time.deltaTime * 5f;
			Vector3 offset = base.transform.position - _chest.transform.position;
			float height = Vector3.Dot(offset, Vector3.down);
			if (height <= 0f)
			{
				landed = true;
			}
			else
			{
				yield return null;
			}
		}
		// Snaps the chest onto the slot to remove the overshoot of the last step.
		_chest.transform.position = base.transform.position;
	}

	private void PlayDropAudio()
	{
		_chest.PlayDropAudio();
	}

	/// <summary>
	/// After DestroyImmediate, Unity's overloaded null check treats _chest as null, so HandleState
	/// gives Empty or Premium for an empty slot instead of Opened.
	/// </summary>
	public void DestroyChest()
	{
		UnityEngine.Object.DestroyImmediate(_chest.gameObject);
		HandleState();
	}
}
