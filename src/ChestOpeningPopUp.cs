/*
 * Shows the chest in one of the user's chest slots, or the tutorial chest, with its contents,
 * delivery timers and buttons to start opening, pay hard currency to open now, or claim it once
 * ready. Init fills the view from the slot and picks a state: start mode (startOpening true),
 * countdown, or ready. While counting down, Update refreshes the timers and skip price each frame
 * and switches to the ready state when time runs out. The buy, start and claim actions wait on
 * server calls in coroutines, and tutorial branches only change local state. ShowRewards builds
 * the reward view, and the arrows move between non-empty slots through _supplyBoxes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ChestOpeningPopUp : GameScreen.Window
{
	[SerializeField] private GameObject _leftArrow;
	[SerializeField] private GameObject _rightArrow;

	[SerializeField] private Text _title;
	[SerializeField] private Text _softCurrencyRange;
	[SerializeField] private Text _cards;
	[SerializeField] private Text _epics;
	[SerializeField] private Text _rares;
	[SerializeField] private Text _price;
	[SerializeField] private Text _deliverTime;

	[SerializeField] private Text _deliverTimeVip;
	[SerializeField] private Text _deliverTimeNoVip;
	[SerializeField] private GameObject _singleTimerPanel;
    [SerializeField] private GameObject _twoTimersPanel;
	[SerializeField] private CanvasGroup _withPremiumCanvasGroup;
	[SerializeField] private CanvasGroup _noPremiumCanvasGroup;

	[SerializeField] private GameObject _timersPanel;
	[SerializeField] private GameObject _otherChestOpening;
	[SerializeField] private Button _startOpeningButton;
	[SerializeField] private Button _openNowButton;
	[SerializeField] private UnityEngine.Events.UnityEvent _purchaseFail;
	[SerializeField] private UnityEngine.Events.UnityEvent _purchaseSuccess;
	[SerializeField] private AlertPopupWindow _noCurrencyPopUp;
	[SerializeField] private GameObject _actionBlocker;
	[SerializeField] private GameObject _epicsAndRareContainer;
	[SerializeField] private GameObject _epicsContainter;
	[SerializeField] private GameObject _rareContainer;

	[SerializeField] private GameObject _container;
	[SerializeField] private GameObject _openingContainer;
	[SerializeField] private Button _openButton;
	[SerializeField] private GameObject _readyToOpenText;
	[SerializeField] private FlashFeedback _flash;

	[SerializeField] private GameObject _rewardsContainer;
	[SerializeField] private RectTransform _rewardCardsContainer;
	[SerializeField] private GameObject _cardItem;
	[SerializeField] private Text _softPrize;
	[SerializeField] private GameObject _softPanel;
	[SerializeField] private GameObject _hardPanel;
	[SerializeField] private Text _hardPrize;

	[SerializeField] GameObject _free;
	[SerializeField] GameObject _buttonHighlight;
	[SerializeField] GameObject _focusOpen;

	[SerializeField] private SupplyBoxesScreen _supplyBoxes;

	/// <summary>
	/// Set once the delivery time has passed, which stops Update from refreshing timers again.
	/// </summary>
	private bool _readyToOpen = false;
	private int _slotClicked;
	private ChestData _slotData;
	/// <summary>
	/// Hard currency cost to skip the remaining wait. Init and Update recompute it, and
	/// BuyChestEarlier deducts it locally.
	/// </summary>
	private int _priceValue;
	/// <summary>
	/// True while the popup shows a chest that has not started opening; Update does nothing in this
	/// mode.
	/// </summary>
	private bool _startOpening = false;
	/// <summary>
	/// Reward card objects built by ShowRewards, destroyed before each rebuild and on Init.
	/// </summary>
	private List<GameObject> _rewards;

	private bool _isTutorial = false;

	/// <summary>
	/// Remaining time until DeliverTime and DeliverTimeNoVip, measured from UtcNow, so both go
	/// negative once due.
	/// </summary>
	private TimeSpan _timeSpan;
	private TimeSpan _timeSpanNoVip;


	/// <summary>
	/// Description of how to open the current kind of chest
	/// </summary>
	public void Init(int slotClicked, bool startOpening = false, bool isTutorial = false)
	{
		// Hides every section first so nothing from a previously viewed slot shows while the
		// fields are refilled.
		_container.SetActive(false);
		_openingContainer.SetActive(false);
		_rewardsContainer.SetActive(false);
		_leftArrow.SetActive(false);
		_rightArrow.SetActive(false);
		_otherChestOpening.SetActive(false);
		_readyToOpenText.SetActive(false);

		_isTutorial = isTutorial;
		_readyToOpen = false;
		this._openingContainer.SetActive(true);
		this._rewardsContainer.SetActive(false);

		_buttonHighlight.SetActive(_isTutorial);

		_startOpening = startOpening;
		_slotClicked = slotClicked;

		// The tutorial always shows App.TutorialChestData, whatever the slot holds.
		_slotData = _isTutorial ? App.TutorialChestData : App.Chests.Get(App.UserProfile.ChestSlots[_slotClicked].ItemId);

		_softCurrencyRange.text = String.Format("{0} - {1}", _slotData.SoftReward.Min, _slotData.SoftReward.Max);
		_cards.text = "x" + _slotData.NCards.ToString();
		_title.text = _slotData.Title;
		// The combined container shows if either minimum is positive, e.g. MinRareCards 2 and
		// MinLegendaryCards 0 shows it and the rare row but hides the epic row.
		_epicsAndRareContainer.SetActive(_slotData.MinRareCards + _slotData.MinLegendaryCards > 0);
		_rareContainer.SetActive(_slotData.MinRareCards > 0);
		_epicsContainter.SetActive(_slotData.MinLegendaryCards > 0);
		_epics.text = "x" + _slotData.MinLegendaryCards;
		_rares.text = "x" + _slotData.MinRareCards;
		
		if (startOpening == false)
		{
			_startOpeningButton.gameObject.SetActive(false);
			_openNowButton.gameObject.SetActive(true);
			_openButton.gameObject.SetActive(false);

			// Timers show only if the slot has an OpenTime; otherwise _otherChestOpening shows
			// instead.
			_timersPanel.SetActive(App.UserProfile.ChestSlots[_slotClicked].OpenTime.HasValue);
			_otherChestOpening.SetActive(!App.UserProfile.ChestSlots[_slotClicked].OpenTime.HasValue);

			bool hasStartedOpened = App.UserProfile.ChestSlots[_slotClicked].OpenTime.HasValue;

			_timeSpan = App.UserProfile.ChestSlots[_slotClicked].DeliverTime - App.UserProfile.UtcNow;
			_timeSpanNoVip = App.UserProfile.ChestSlots[_slotClicked].DeliverTimeNoVip - App.UserProfile.UtcNow;
			// The skip price comes from the VIP remaining time, not the no-VIP one.
			_priceValue = App.Store.GetSkipDeliveryCost(_timeSpan);
			_price.text = _priceValue.ToString();
			// Price text and the _free marker are mutually exclusive: _free shows in the tutorial
			// or when the cost is 0.
			_price.gameObject.SetActive(!_isTutorial && _priceValue != 0);
			_free.SetActive(_isTutorial || _priceValue == 0);

			// Same ready transition as Update, applied at once so an already-due chest never shows
			// a timer for a frame.
			if (hasStartedOpened && _timeSpan.TotalMilliseconds <= 0)
			{
				_timersPanel.SetActive(false);
				_otherChestOpening.SetActive(false);
				_readyToOpenText.SetActive(true);
				_openNowButton.gameObject.SetActive(false);
				_openButton.gameObject.SetActive(true);
				_readyToOpen = true;
			}
		}
		else
		{
			_startOpeningButton.gameObject.SetActive(true);
			_openNowButton.gameObject.SetActive(false);
			_timersPanel.SetActive(true);
			_otherChestOpening.SetActive(false);
			_readyToOpenText.SetActive(false);
			_openButton.gameObject.SetActive(false);

			// No delivery timestamps exist yet, so the base duration is used. The VIP time is that
			// divided by ChestSpeedMultiplier, e.g. 4 h with multiplier 2 shows 2 h, and the
			// tutorial shows the base unchanged.
			TimeSpan deliverTimeNoVip = _slotData.BaseStoreInfo.DeliveryTime;
			TimeSpan timeSpan = _isTutorial ? deliverTimeNoVip : TimeSpan.FromMilliseconds(deliverTimeNoVip.TotalMilliseconds / App.UserProfileData.ChestSpeedMultiplier);
			SetDeliverTime(timeSpan, deliverTimeNoVip, deliverTimeNoVip);
		}

		// BuyChestEarlier disables this button, so each Init turns it back on.
		_openNowButton.interactable = true;



		_container.SetActive(true);
		CheckArrowStates(_slotClicked);


		// Clears prizes and reward cards left from a previous opening so the reward view starts
		// empty.
		_softPrize.text = String.Empty;
		_hardPrize.text = String.Empty;
		if (_rewards != null)
		{
			foreach (GameObject reward in _rewards)
			{
				Destroy(reward);
			}
		}

		var deliveryTime = App.UserProfile.ChestSlots[_slotClicked].DeliverTime;
		var deliveryTimeNoVip = App.UserProfile.ChestSlots[_slotClicked].DeliverTimeNoVip;
		// VIP counts as faster only if the no-VIP delivery is more than one second later.
		bool isDeliveryFasterWithVip = deliveryTimeNoVip.Subtract(deliveryTime).TotalSeconds > 1;

		// && binds tighter than ||, so this means tutorial, or VIP faster and the user lacks VIP.
		bool useSingleTimer = _isTutorial || isDeliveryFasterWithVip && !App.UserProfile.HasVip;
		_singleTimerPanel.gameObject.SetActive(useSingleTimer);
		_twoTimersPanel.gameObject.SetActive(!useSingleTimer);
	}

	/// <summary>
	/// Resets to all sections hidden so the window shows nothing until Init runs again.
	/// </summary>
	void OnDisable()
	{
		_container.SetActive(false);
		_openingContainer.SetActive(false);
		_rewardsContainer.SetActive(false);
		_leftArrow.SetActive(false);
		_rightArrow.SetActive(false);
		_otherChestOpening.SetActive(false);
		_readyToOpenText.SetActive(false);
	}

	// Update is called once per frame
	void Update()
	{
		// Runs only in countdown state. The null check matters because buying or claiming sets the
		// slot to null.
		if (
			!_startOpening
			&& _timersPanel.activeInHierarchy
			&& App.UserProfile.ChestSlots[_slotClicked] != null
			&&
			!_readyToOpen
		)
		{
			var itemInfo = App.UserProfile.ChestSlots[_slotClicked];
			_timeSpan = itemInfo.DeliverTime - App.UserProfile.UtcNow;
			_timeSpanNoVip = itemInfo.DeliverTimeNoVip - App.UserProfile.UtcNow;
			if (_timeSpan.Ticks <= 0)
			{
				_timersPanel.SetActive(false);
				_otherChestOpening.SetActive(false);
				_readyToOpenText.SetActive(true);
				_openNowButton.gameObject.SetActive(false);
				_openButton.gameObject.SetActive(true);
				_readyToOpen = true;
			}
			else if (!_readyToOpen)
			{
				// OpenTime is passed so SetDeliverTime can rebuild the VIP estimate when VIP gives
				// no speedup.
				SetDeliverTime(_timeSpan, _timeSpanNoVip, itemInfo.DeliveryTime, itemInfo.OpenTime);
				// The skip price shrinks as the remaining time falls, so it is recomputed every
				// frame.
				_priceValue = App.Store.GetSkipDeliveryCost(_timeSpan);
				_price.text = _priceValue.ToString();
				_price.gameObject.SetActive(!_isTutorial && _priceValue != 0);
				_free.SetActive(_isTutorial || _priceValue == 0);
			}

		}
	}

	/// <summary>
	/// Writes both timer texts and sets how the VIP and no-VIP rows look. The third argument is a
	/// base duration, used only when no VIP speedup is visible.
	/// </summary>
	private void SetDeliverTime(TimeSpan deliverTime, TimeSpan deliverTimeNoVip, TimeSpan deliveryTimeNoVip, DateTime? timeOpened = null)
	{
		bool isDeliverTimeFasterWithVip = (deliverTimeNoVip.TotalSeconds - deliverTime.TotalSeconds) > 1;
		// The row matching the user's VIP status is opaque and the other dimmed to 0.4. Both rows
		// are interactable only for users without VIP.
		_withPremiumCanvasGroup.alpha = App.UserProfile.HasVip ? 1 : 0.4f;
		_noPremiumCanvasGroup.alpha = App.UserProfile.HasVip ? 0.4f : 1;
		_withPremiumCanvasGroup.interactable = !App.UserProfile.HasVip;
		_noPremiumCanvasGroup.interactable = !App.UserProfile.HasVip;

		_deliverTime.text = Utils.FormatTimeSpanShorter(deliverTime);
		_deliverTimeNoVip.text = Utils.FormatTimeSpanShorter(deliverTimeNoVip);

		// When VIP is already faster, the VIP text just repeats deliverTime.
		if (isDeliverTimeFasterWithVip)
		{
			_deliverTimeVip.text = Utils.FormatTimeSpanShorter(deliverTime);
		}
		else if (timeOpened != null)
		{
			// Rebuilds the VIP due time from the open time plus base / multiplier. E.g. opened at
			// T with 6 h base and multiplier 2 gives T+3h; at T+2h58m, 120 s remain, which is
			// within 180 s, so zero shows.
			TimeSpan deliveryTimetimeSpan = TimeSpan.FromMilliseconds(deliveryTimeNoVip.TotalMilliseconds / App.UserProfileData.ChestSpeedMultiplier);
			TimeSpan remaining = timeOpened.Value + deliveryTimetimeSpan - App.UserProfileData.UtcNow;
			TimeSpan showVipEta = (remaining.TotalSeconds <= 180) ? TimeSpan.Zero : remaining;
			_deliverTimeVip.text = Utils.FormatTimeSpanShorter(showVipEta);
		}
		else
		{
			// With no open time, the VIP estimate is deliverTime divided by ChestSpeedMultiplier.
			_deliverTimeVip.text = Utils.FormatTimeSpanShorter(TimeSpan.FromMilliseconds(deliverTime.TotalMilliseconds / App.UserProfileData.ChestSpeedMultiplier));
		}
	}

	public void BuyChest()
	{
		// The tutorial skip makes no server call and charges nothing; analytics logs a price of 0.
		if (_isTutorial)
		{
			App.UserProfile.TutorialChestOpenHandler((int)_timeSpan.TotalSeconds);
			_purchaseSuccess.Invoke();
			App.UserProfile.ChestSlots[_slotClicked] = null;
			_openNowButton.interactable = false;
			_buttonHighlight.SetActive(false);
			Analytics.BuyOpenChest(_slotData, (int)_timeSpan.TotalSeconds, 0, true);
		}
		else
		{
			StartCoroutine(BuyChestEarlier());
		}
	}

	/// <summary>
	/// The action blocker and disabled button stop repeat input until the server call finishes.
	/// </summary>
	IEnumerator BuyChestEarlier()
	{
		_actionBlocker.SetActive(true);
		_openNowButton.interactable = false;
		var open = App.OpenChestEarlier(_slotClicked);
		yield return open;
		// A fault or a null result both count as failure.
		if (!open.IsFaulted && open.Result != null)
		{

			// Only the skip price shown in countdown mode is deducted; in start mode nothing is
			// taken locally.
			if (!_startOpening)
			{
				App.UserProfile.HardCurrency -= _priceValue;
			}
			App.UserProfile.SoftCurrency += open.Result.softCurrency;
			App.UserProfile.HardCurrency += open.Result.hardCurrency;
			foreach (var kvp in open.Result.cards)
			{
				App.UserProfile.Inventory.Add(App.NetworkManager.GetPowerUpCardData(kvp.Key).CreateItem(), kvp.Value.amount);
			}
			_purchaseSuccess.Invoke();
			App.UserProfile.ChestOpenedHandler(_slotClicked, open.Result);
			// Clearing the slot also stops Update from reading it.
			App.UserProfile.ChestSlots[_slotClicked] = null;
			Analytics.OpenChest(_slotData, (int)_timeSpan.TotalSeconds, open.Result);
			Analytics.BuyOpenChest(_slotData, (int)_timeSpan.TotalSeconds, _priceValue, true);
		}
		else
		{
			// Failure is shown as not enough hard currency for _priceValue, and the button is
			// re-enabled for another try.
			_noCurrencyPopUp.SetCurrencyHCForAmount(_priceValue);
			_purchaseFail.Invoke();
			Analytics.BuyOpenChest(_slotData, (int)_timeSpan.TotalSeconds, _priceValue, false);
			_openNowButton.interactable = true;
		}
		_actionBlocker.SetActive(false);
	}
	public void StartOpeningChest()
	{
		if (_isTutorial)
		{
			// Writes a local slot opened now with no delivery times. Init then redraws it in
			// countdown mode and _focusOpen points the player at the next step.
			App.UserProfile.ChestSlots.UpdateChestSlot(_slotClicked, new UserChestSlots.UserChestSlot(App.TutorialChestData.UniqueId, App.UserProfileData.UtcNow, null, null, ChestData.Type.Common));
			_purchaseSuccess.Invoke();
			Init(_slotClicked, false, _isTutorial);
			Analytics.StartedOpeningChest(_slotData);
			_flash.Flash();
			_focusOpen.SetActive(true);
		}
		else
		{
			StartCoroutine(OpenChest());
		}
	}

	IEnumerator OpenChest()
	{
		_actionBlocker.SetActive(true);
		var open = App.StartOpeningChest(_slotClicked);
		yield return open;
		if (!open.IsFaulted && open.Result != null)
		{
			// The rarity string is parsed by member name with Enum.Parse, which throws if it is
			// not a ChestData.Type name.
			App.UserProfile.ChestSlots.UpdateChestSlot(_slotClicked, new UserChestSlots.UserChestSlot(open.Result.itemId, open.Result.timeOpened, open.Result.deliverTime, open.Result.deliverTimeNoVip, (ChestData.Type)Enum.Parse(typeof(ChestData.Type), open.Result.rarity)));
			_flash.Flash();
		}
		// Runs whether or not the call succeeded, so the popup always redraws from whatever the
		// slot now holds.
		_purchaseSuccess.Invoke();
		_actionBlocker.SetActive(false);
		Init(_slotClicked, false, false);
		Analytics.StartedOpeningChest(_slotData);
	}

	public void ClaimChest()
	{
		if (_isTutorial)
		{
			App.UserProfile.TutorialChestOpenHandler(0);
			App.UserProfile.ChestSlots[_slotClicked] = null;
			// Disabling the button prevents a second claim. It is re-enabled only on failure or by
			// ShowRewards.
			_openButton.interactable = false;
			_buttonHighlight.SetActive(false);
		}
		else
		{
			StartCoroutine(ClaimChestTask());
		}
	}

	IEnumerator ClaimChestTask()
	{
		_openButton.interactable = false;
		var open = App.OpenChest(_slotClicked);
		yield return open;
		if (!open.IsFaulted && open.Result != null)
		{
			App.UserProfile.SoftCurrency += open.Result.softCurrency;
			App.UserProfile.HardCurrency += open.Result.hardCurrency;
			foreach (var kvp in open.Result.cards)
			{
				App.UserProfile.Inventory.Add(App.NetworkManager.GetPowerUpCardData(kvp.Key).CreateItem(), kvp.Value.amount);
			}
			App.UserProfile.ChestOpenedHandler(_slotClicked, open.Result);
			App.UserProfile.ChestSlots[_slotClicked] = null;
			// Analytics gets 0 seconds because a claimed chest had no remaining time.
			Analytics.OpenChest(_slotData, 0, open.Result);
		}
		else
		{
			_openButton.interactable = true;
		}
	}

	public void ShowRewards(HandlerResponses.ChestRewards rewards)
	{
		// Re-enables buttons disabled during buying or claiming, then swaps the opening view for
		// the reward view.
		_openNowButton.interactable = true;
		_openButton.interactable = true;
		_openingContainer.SetActive(false);
		_rewardsContainer.SetActive(true);

		_softPanel.SetActive(rewards.softCurrency > 0);
		_softPrize.text = rewards.softCurrency.ToString();
		_hardPanel.SetActive(rewards.hardCurrency > 0);
		_hardPrize.text = rewards.hardCurrency.ToString();
		if (_rewards != null)
		{
			foreach (GameObject reward in _rewards)
			{
				Destroy(reward);
			}
		}

		// Cards are shown from the largest CardRarity value down.
		var orderedCards = rewards.cards.OrderByDescending(x => App.NetworkManager.GetPowerUpCardData(x.Key).CardRarity);

		_rewards = new List<GameObject>();
		foreach (var card in orderedCards)
		{
			var cardItem = Instantiate(_cardItem).GetComponent<PowerUpCardRewardItem>();
			cardItem.SetUp(App.NetworkManager.GetPowerUpCardData(card.Key), card.Value.amount);
			cardItem.transform.SetParent(_rewardCardsContainer);
			// The position, scale and centred anchors are reset after parenting so each card lays
			// out the same way inside the container.
			cardItem.transform.position = Vector3.zero;
			cardItem.transform.localScale = Vector3.one;
			cardItem.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
			cardItem.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
			cardItem.gameObject.SetActive(true);
			_rewards.Add(cardItem.gameObject);
		}
		_flash.Flash();
		_buttonHighlight.SetActive(false);
	}

	public void RightArrow()
	{
		// Finds the nearest non-empty slot after the current one. With none, nothing changes.
		int slotToView = -1;
		for (int i = 0; i < App.UserProfile.ChestSlots.Count; i++)
		{
			if (App.UserProfile.ChestSlots[i] != null && i > _slotClicked)
			{
				slotToView = i;
				break;
			}
		}

		if (slotToView >= 0)
		{
			// This popup's own sections are hidden because _supplyBoxes takes over showing the
			// chosen slot.
			_supplyBoxes.ViewBox(slotToView);
			_openingContainer.SetActive(false);
			_rewardsContainer.SetActive(false);
			_container.SetActive(false);
		}
	}

	public void LeftArrow()
	{
		// Mirrors RightArrow, scanning downward for the nearest non-empty slot before the current
		// one.
		int slotToView = -1;
		for (int i = App.UserProfile.ChestSlots.Count - 1; i >= 0; i--)
		{
			if (App.UserProfile.ChestSlots[i] != null && i < _slotClicked)
			{
				slotToView = i;
				break;
			}
		}

		if (slotToView >= 0)
		{
			_supplyBoxes.ViewBox(slotToView);
			_openingContainer.SetActive(false);
			_rewardsContainer.SetActive(false);
			_container.SetActive(false);
		}
	}

	/// <summary>
	/// An arrow shows only when a non-empty slot exists on that side, matching what the arrow
	/// handlers can reach.
	/// </summary>
	void CheckArrowStates(int slot)
	{
		_leftArrow.SetActive(false);
		_rightArrow.SetActive(false);
		for (int i = 0; i < App.UserProfile.ChestSlots.Count; i++)
		{
			if (App.UserProfile.ChestSlots[i] != null)
			{
				if (i < slot)
				{
					_leftArrow.SetActive(true);
				}
				if (i > slot)
				{
					_rightArrow.SetActive(true);
				}
			}
		}
	}
}
