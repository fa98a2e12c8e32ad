/*
 * A home-screen side panel that keeps several timers and buttons current: countdowns for the
 * equipped pattern and decal, unlimited energy, a chest being delivered and a full piggy bank,
 * plus the choice of ad and piggy-bank button variant. Awake subscribes to server sync and ad
 * availability, and OnDestroy unsubscribes. OnEnable refreshes everything once, and Update
 * recomputes every countdown each frame against App.UserProfileData.UtcNow. Piggy state lives in
 * three fields. UpdateWatchAdsAndPiggyBank and OnPiggyBankSync write it, OpenedPiggyBankWindow
 * latches it, and UpdatePiggyTimer reads the cached expiry date.
 */
using PiggyBank;
using UnityEngine;
using UnityEngine.UI;
using Ads;

public class RightSideHomeWindow : GameScreen.Window , IPiggyEventReceiver
{
	[SerializeField] private Text _patternExpirationText;
	[SerializeField] private Text _decalExpirationText;
	[SerializeField] private GameObject _patternExpiration;
	[SerializeField] private GameObject _decalExpiration;
	[SerializeField] private GameObject _watchAdsOnlyButton;
	[SerializeField] private GameObject _piggyBankOnlyButton;
	[SerializeField] private GameObject _panelAdAndPiggyBank;
	[SerializeField] private GameObject _piggyBankOnlyButtonWithTimer;
	[SerializeField] private GameObject _panelAdAndPiggyBankWithBankTimer;
	[SerializeField] private GameObject _piggyAlertOnly;
	[SerializeField] private GameObject _piggyAlertWithAds;
	[SerializeField] private GameObject _piggyAlertOnlyWithTimer;
	[SerializeField] private GameObject _piggyAlertWithAdsWithTimer;
	[SerializeField] private Text _timerBankOnly;
	[SerializeField] private Text _timerBankAndAdsOnly;
	[SerializeField] private PlacementData _hardCurrencyAdPlacement;
	[SerializeField] private Text _unlimitedEnergyExpirationLabel;
	[SerializeField] private UnlimitedEnergyController _unlimitedEnergyController;
	[SerializeField] private Button _unlimitedEnergyButton;
	[SerializeField] private GameObject _chestsButton;
	[SerializeField] private GameObject _chestsButtonHighlight;
	[SerializeField] private GameObject _chestAlert;
	[SerializeField] Text _readyToOpen;
	[SerializeField] Text _unlock;
	[SerializeField] Text _empty;
	[SerializeField] Text _chestTimeRemaining;
	[SerializeField] RotateLerpAnimator _rotateLerp;
	
	TankCustomsData.Item _equippedPattern;
	TankCustomsData.Item _equippedDecal;

	//Piggy
	private bool _hasOpenedPiggyWindow;
	private bool _newPiggyBank;
	/// <summary>
	/// Expiry of the current bank, or null when the manager reports no bank; cached here so
	/// UpdatePiggyTimer can read it each frame without querying the manager.
	/// </summary>
	private System.DateTime? _piggyExpireDate;

	protected override void Awake()
	{
		// Both subscriptions are removed in OnDestroy; the chest event subscription is added
		// later, in UpdateCustomsInfo.
		App.ServerSyncDone += UpdateCustomsInfo;
		AdsManager.AdAvailabilityChanged += AdAvailabilityChanged;
		base.Awake();
	}

	private void OnDestroy()
	{
		// The singletons may already be destroyed during teardown, so each unsubscribe is guarded
		// by an IsValid check.
		if (Framework.Singleton<App>.IsValid)
		{
			App.ServerSyncDone -= UpdateCustomsInfo;

			if (App.UserProfile != null)
			{
				App.UserProfile.ChestSlots.EventChestsUpdated -= ChestUpdated;				
			}
		}

		if (Framework.Singleton<AdsManager>.IsValid)
		{
			AdsManager.AdAvailabilityChanged -= AdAvailabilityChanged;
		}
	}

	void AdAvailabilityChanged(PlacementData placement, bool isAvailable)
	{
		// Only the hard-currency placement drives these buttons; availability changes for any
		// other placement are ignored.
		if (placement == _hardCurrencyAdPlacement)
		{
			UpdateWatchAdsAndPiggyBank();
		}
	}

	void OnEnable()
	{		
		UpdateCustomsInfo();
		UpdateWatchAdsAndPiggyBank();
		UpdateSpecialOffer();
		// The chests button appears once the player has at least 4 battles.
		_chestsButton.SetActive(App.UserProfile.Stats.Battles >= 4);
		_chestsButtonHighlight.SetActive(!App.UserProfile.ChestsTutorialDone);
	}

	void UpdateCustomsInfo()
	{		
		_equippedPattern = App.UserProfile.EquippedPattern;
		_patternExpiration.SetActive(_equippedPattern != null);

		_equippedDecal = App.UserProfile.EquippedDecal;
		_decalExpiration.SetActive(_equippedDecal != null);

		UpdateChests();
		
		// Removing before adding keeps exactly one subscription, although this runs on every
		// OnEnable and every server sync.
		App.UserProfile.ChestSlots.EventChestsUpdated -= ChestUpdated;
		App.UserProfile.ChestSlots.EventChestsUpdated += ChestUpdated;
	}
	
	void ChestUpdated()
	{
		UpdateChests();	
	}

	void UpdateChests()
	{
		for (int i = 0; i < App.UserProfile.ChestSlots.Count; i++)
		{
			if (App.UserProfile.ChestSlots[i] == null)
			{
				continue;
			}			
		}
	}

	void Update()
	{
		// Skips all per-frame work while the app singleton or the profile is unavailable.
		if (!Framework.Singleton<App>.IsValid || App.UserProfile == null)
			return;
		
		if (_equippedPattern != null)
		{
			System.DateTime expirationDate = _equippedPattern.ExpireTime;
			System.TimeSpan expiration = expirationDate - App.UserProfileData.UtcNow;
			// An expired item shows a zero countdown rather than a negative one.
			if (expiration < System.TimeSpan.Zero)
			{
				expiration = System.TimeSpan.Zero;
			}
			_patternExpirationText.text = string.Format("{0}", Utils.FormatTimeSpanShorter(expiration));
		}

		if (_equippedDecal != null)
		{
			System.DateTime expirationDate = _equippedDecal.ExpireTime;
			System.TimeSpan expiration = expirationDate - App.UserProfileData.UtcNow;
			if (expiration < System.TimeSpan.Zero)
			{
				expiration = System.TimeSpan.Zero;
			}
			_decalExpirationText.text = string.Format("{0}", Utils.FormatTimeSpanShorter(expiration));
		}

		if (_unlimitedEnergyController.IsActive())
		{
			System.DateTime expirationDate = _unlimitedEnergyController.ExpirationDate();
			System.TimeSpan expiration = expirationDate - App.UserProfileData.UtcNow;
			if (expiration < System.TimeSpan.Zero)
			{
				expiration = System.TimeSpan.Zero;
			}
			_unlimitedEnergyExpirationLabel.text = string.Format("{0}", Utils.FormatTimeSpanShorter(expiration));
		}
		else if (_unlimitedEnergyButton.gameObject.activeInHierarchy)
		{
			// Unlimited energy has ended while its button is still visible, so UpdateSpecialOffer
			// re-evaluates and hides it.
			UpdateSpecialOffer();
		}

		// Default alert: some slot holds a chest and none is delivering; both branches below
		// overwrite this value.
		_chestAlert.SetActive(!App.UserProfile.ChestSlots.AllSlotsEmpty()
								&& !App.UserProfile.ChestSlots.IsAnyChestDelivering());

		UserChestSlots.UserChestSlot deliveringChest = App.UserProfile.ChestSlots.GetDeliveringChest();
		if (deliveringChest != null)
		{
			System.DateTime timeToDelivered = deliveringChest.DeliverTime;
			System.TimeSpan remainingTime = timeToDelivered - App.UserProfileData.UtcNow;

			// Not clamped here, because the label is hidden on the next line once the delivery
			// time has passed.
			_chestTimeRemaining.text = Utils.FormatTimeSpan(remainingTime);
			_chestTimeRemaining.gameObject.SetActive(App.UserProfileData.UtcNow < timeToDelivered);
			
			// Past the delivery time, the alert, the ready text and the rotation animation switch
			// on together; at exactly the delivery time, neither the timer nor the ready text is
			// shown.
			_chestAlert.SetActive(App.UserProfileData.UtcNow > timeToDelivered);
			_readyToOpen.gameObject.SetActive(App.UserProfileData.UtcNow > timeToDelivered);
			_rotateLerp.enabled = App.UserProfileData.UtcNow > timeToDelivered;

			_unlock.gameObject.SetActive(false);
			_empty.gameObject.SetActive(false);
		}
		else 
		{			
			_rotateLerp.enabled = false;			
			_chestAlert.SetActive(false);
			_readyToOpen.gameObject.SetActive(false);
			_chestTimeRemaining.gameObject.SetActive(false);			
			// With no chest delivering, the unlock text shows when any slot holds a chest, and the
			// empty text shows otherwise.
			_unlock.gameObject.SetActive(!App.UserProfile.ChestSlots.AllSlotsEmpty());
			_empty.gameObject.SetActive(App.UserProfile.ChestSlots.AllSlotsEmpty());
		}

		UpdatePiggyTimer();
	}

	private void UpdateSpecialOffer()
	{
		_unlimitedEnergyButton.gameObject.SetActive(!App.UserProfile.HasFreeEnergy && _unlimitedEnergyController.IsActive());
	}

	public void WatchAds()
	{
		AdsManager.ShowVideo(_hardCurrencyAdPlacement)
			.OnFinished(t => t.Dispose());
	}

	void UpdateWatchAdsAndPiggyBank() 
	{
		var info = App.PiggyBankManager.GetCurrentBankInfo();

		if (info != null)
		{
			_piggyExpireDate = info.Value.ExpiringDate;
		} 
		else 
		{
			_piggyExpireDate = null;
		}

		bool hasAdsAvailable = AdsManager.CanShowVideo(_hardCurrencyAdPlacement);
		bool hasPiggy = App.PiggyBankManager.CanShowBankAtGarage();
		// A full bank counts only when bank info exists; with no bank, isBankFull is false.
		bool isBankFull = info != null && _piggyExpireDate != null ? info.Value.IsFull : false;
		
		// Exactly one layout is active. Ads only shows the watch button, piggy only shows the bank
		// button, and both together show the combined panel; a full bank swaps the last two for
		// their timer variants. For example, ads available, piggy shown and bank full leaves only
		// _panelAdAndPiggyBankWithBankTimer on, and with neither, all are hidden.
		bool adsButton = hasAdsAvailable && !hasPiggy;
		bool bankButton = !hasAdsAvailable && hasPiggy;
		bool bankAndAds = hasAdsAvailable && hasPiggy;

		_watchAdsOnlyButton.SetActive(adsButton);
		_piggyBankOnlyButton.SetActive(bankButton && !isBankFull);
		_panelAdAndPiggyBank.SetActive(bankAndAds && !isBankFull);
		_piggyBankOnlyButtonWithTimer.SetActive(bankButton && isBankFull);
		_panelAdAndPiggyBankWithBankTimer.SetActive(bankAndAds && isBankFull);

		// The alert shows for a new or full bank until OpenedPiggyBankWindow sets the latch; all
		// four alert objects get the same flag.
		bool showAlert = (_newPiggyBank || isBankFull) && !_hasOpenedPiggyWindow;

		_piggyAlertOnly.SetActive(showAlert);
		_piggyAlertWithAds.SetActive(showAlert);
		_piggyAlertOnlyWithTimer.SetActive(showAlert);
		_piggyAlertWithAdsWithTimer.SetActive(showAlert);

		if (isBankFull)
		{
			UpdatePiggyTimer();
		}
	}

	/// <summary>
	/// Hides every alert and sets the latch, so later calls to UpdateWatchAdsAndPiggyBank keep them
	/// hidden.
	/// </summary>
	public void OpenedPiggyBankWindow() 
	{
		_piggyAlertOnly.SetActive(false);
		_piggyAlertWithAds.SetActive(false);
		_piggyAlertOnlyWithTimer.SetActive(false);
		_piggyAlertWithAdsWithTimer.SetActive(false);
		_hasOpenedPiggyWindow = true;
	}

	void UpdatePiggyTimer() 
	{
		// A default TimeSpan is zero, so with no bank both timer labels show a zero duration.
		var waitTime = new System.TimeSpan();
		if (_piggyExpireDate != null)
		{
			waitTime = _piggyExpireDate.Value - App.UserProfileData.UtcNow;
			// An expired bank is clamped to zero instead of a negative span.
			waitTime = waitTime.TotalMilliseconds < 0d ? new System.TimeSpan() : waitTime;
		}

		_timerBankOnly.text = Utils.FormatTimeSpanShorter(waitTime);
		_timerBankAndAdsOnly.text = Utils.FormatTimeSpanShorter(waitTime);
	}

	#region IPiggyEventReceiver implementation

	/// <summary>
	/// Deposit events are not handled here, so no delegate is supplied.
	/// </summary>
	public DepositEvent DepositDelegate => null;

	public SyncEvent SyncDelegate => OnPiggyBankSync;

	void OnPiggyBankSync(PiggyEvent type)
	{
		// NewBank sets a flag that stays set and feeds the alert in UpdateWatchAdsAndPiggyBank.
		if (type == PiggyEvent.NewBank)
		{
			_newPiggyBank = true;
		}

		UpdateWatchAdsAndPiggyBank();
	}

	#endregion
}
