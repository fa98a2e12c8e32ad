/*
 * Drives the step-by-step tutorial and hint highlights of the menu UI. OnScreenShown is the entry
 * point: for every screen except the hostess overlay it stops all running coroutines, clears every
 * highlight, re-enables the buttons and starts the coroutines that belong to that screen. Those
 * coroutines poll App.UserProfile (battle count, orders, inventory, battle deck and saved tutorial
 * flags) each frame, show hostess dialogs through ShowHostessWindow and wait for them to close,
 * and switch highlight objects on or off. Window events subscribed in Awake latch boolean fields
 * that the coroutines wait on, and the GameGuideAdvise methods set flags that the buy-window
 * events later consume.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections;

/// <summary>
/// Holds Inspector references to screens, windows, highlight objects and buttons, plus per-session
/// progress flags. Progress that must outlast the component is written to App.UserProfile instead.
/// </summary>
public class TutorialController : MonoBehaviour
{
	/// <summary>
	/// OnScreenShown compares its argument against these screens by reference to decide which
	/// tutorials to start.
	/// </summary>
	[SerializeField] private GameScreen.UIScreen _garageHomeScreen;
	[SerializeField] private GameScreen.UIScreen _garageScreen;
	[SerializeField] private GameScreen.UIScreen _armoryScreen;
	[SerializeField] private GameScreen.UIScreen _customsScreen;
	[SerializeField] private GameScreen.UIScreen _levelSelectScreen;
	[SerializeField] private GameScreen.UIScreen _editUserScreen;
	[SerializeField] private GameScreen.UIScreen _leaderboardsScreen;
	[SerializeField] private GameScreen.UIScreen _supplyCratesScreen;
	/// <summary>
	/// Windows whose open-transition events are subscribed in Awake; their handlers only set the
	/// matching "transition finished" flags that coroutines wait on.
	/// </summary>
	[SerializeField] private GameScreen.Window _garageStoreWindow;
	[SerializeField] private GameScreen.Window _customsStoreWindow;
	[SerializeField] private GameScreen.Window _upgradesStoreWindow;
	[SerializeField] private GameScreen.Window _editUserNameWindow;
	[SerializeField] private GameScreen.Window _garageWindow;
	[SerializeField] private GameScreen.Window _leagueInfoWindow;
	[SerializeField] private LeaderboardsWindow _leaderboardsWindow;
	[SerializeField] private GameScreen.Window _leaderboardsAnimationWindow;
	[SerializeField] private BuyButtonWindow _buyRegionWindow;

	/// <summary>
	/// Used only as on/off objects: their GameObjects are toggled with SetActive.
	/// DeactivateHighlights switches off every Animator field declared in the class, including
	/// _searchClanButtonFlashAndHighlight below.
	/// </summary>
	[SerializeField] private Animator _dailyMissionButtonFlashAndHighlight;
	[SerializeField] private Animator _buyFlashAndHighlight;
	[SerializeField] private Animator _claimFlashAndHighlight;
	[SerializeField] private Animator _claimNowFlashAndHighlight;
	[SerializeField] private Animator _armoryButtonFlashHighlight;
	[SerializeField] private Animator _backButtonFlashAndHighlight;
	[SerializeField] private Animator _profileButtonFlashAndHighlight;
	[SerializeField] private Animator _leagueButtonFlashAndHighlight;
	[SerializeField] private Animator _armoryButtonTapToUpgrade;
	[SerializeField] private Animator _backButtonTapToBack;
	[SerializeField] private Animator _profileButtonTapToEditUser;
	[SerializeField] private Animator _dailyMissionButtonTapToCheckDM;
	[SerializeField] private Animator _leagueButtonTapToCheckLeague;
	[SerializeField] private Animator _nextButtonFlashAndHighlight;
	[SerializeField] private Animator _nextButtonTapToBattle;
	[SerializeField] private Animator _battleButtonFlashAndHighlight;
	[SerializeField] private Animator _battleButtonTapToBattle;

	/// <summary>
	/// Source objects that are copied onto _blockPanel, so that a copy of the same size and
	/// position sits above the blocking overlay while the rest of the UI is covered.
	/// </summary>
	[SerializeField] private GameObject _bottonBarHomePlayButton;
	[SerializeField] private GameObject _bottonBarGarageButton;
	[SerializeField] private GameObject _bottonBarNextButton;
	[SerializeField] private GameObject _buyRegion;
	[SerializeField] private GameObject _focusBackButton;
	[SerializeField] private HostessWindow _hostessWindow;
	[SerializeField] private GameScreen.UIScreen _hostessScreen;
	/// <summary>
	/// Overlay window that is brought to the front to cover the UI during guided steps; the clones
	/// are parented to it so they stay visible above it.
	/// </summary>
	[SerializeField] private GameScreen.Window _blockPanel;
	[SerializeField] private GameScreen.ScreenManager _screenManager;
	[SerializeField] private GameObject _topBarBackButton;
	[SerializeField] private GarageTankSelectController _garageTankController;
	[SerializeField] private InputField _editUserName;

	/// <summary>
	/// Buttons whose interactable state is set as a group by the Block and Unblock helpers near the
	/// end of the class.
	/// </summary>
	[SerializeField] private Button _tanksButton;
	[SerializeField] private Button _upgradesButton;
	[SerializeField] private Button _customizeButton;
	[SerializeField] private Button _battleButton;
	[SerializeField] private Button _backButton;
	[SerializeField] private Button _storeButton;
	/// <summary>
	/// Battle and store highlight animations that HighlightButtons starts with Init or removes with
	/// RemoveAnimation.
	/// </summary>
	[SerializeField] private SetUpHighlightAnimation _highlightAnimationBattle;
	[SerializeField] private SetUpHighlightAnimation _highlightAnimationStore;

	[SerializeField] private GameObject _gameGuideFocusTip;
	[SerializeField] private LevelSelectController _levelSelectController;

	[SerializeField] private QuickEquipPowerUpCards _quickEquipPowerUpCards;
	[SerializeField] private Animator _searchClanButtonFlashAndHighlight;
	[SerializeField] private LocalUserProfileWindow _userProfileWindow;

	/// <summary>
	/// Session flags: they start false with each new component. The ones named after transitions
	/// are latched by event handlers, and the "saw" and "showed" ones keep a step from repeating
	/// when the same screen is shown again.
	/// </summary>
	private bool _homeTransitionFinished;
	private bool _hasInstantiatedNextButtonClone;
	private GameObject _nextButtonClone;

	/// <summary>
	/// Set after the FirstSession2 hostess closes and cleared once a tank is equipped;
	/// BuyUpgradesTutorialAtGarage reads it to decide whether to wait an extra frame.
	/// </summary>
	private bool _isBuyingFirstTank;
	private bool _sawLetsBuyFirstTankPart2;
	private bool _garageTransitionFinished;
	private bool _sawLetsHaveFirstBattle;
	/// <summary>
	/// Seeded from the order list in OnScreenShown each time the armory opens, so Armory2 and
	/// Armory3 are skipped once the player has reached those steps.
	/// </summary>
	private bool _upgradeTutorialSawHostess2;
	private bool _upgradeTutorialSawHostess3;
	private bool _upgradesStoreTransitionFinished;
	private GameObject _buyRegionClone;
	private bool _customsStoreTransitionFinished;
	private bool _garageTransitioned;
	private bool _tutorialTime;
	/// <summary>
	/// Info element that LeagueTutorial activates and lerps; the lerp counts as finished only when
	/// OnLerpFinished clears _lerping.
	/// </summary>
	[SerializeField] private LerpPositionAndScale _leaderboardsInfoTutorial;
	private bool _sawLeaderboardAnimationWindow;
	private bool _leaderboardsLoaded;
	private bool _lerping;
	private bool _sawHostessLeagueTutorial;
	private bool _sawLeaguePopup;
	private bool _sawLeagueIconInfo;
	private bool _showedHostess;
	/// <summary>
	/// Becomes true once the first deck slot is filled, so later visits to level select keep
	/// highlighting the remaining empty slots even though PowerUpsTutorialDone is already saved.
	/// </summary>
	private bool _keepShowingPowerUps;
	private bool _showedPowerUpsHostess;
	/// <summary>
	/// Set by JoinClanTutorial and consumed when the edit-user screen shows, where it triggers the
	/// search-clan highlight.
	/// </summary>
	private bool _showSearchClansHighlight;
	private bool _showedHostessClan;
    
	/// <summary>
	/// Game-guide tips, all set together by GameGuideAdviseInternal. Each one is cleared by a
	/// different event: the focus tip when the buy window opens, the back-button tip after a
	/// matching buy, and the battle tip in TankAdvisorBattleHint.
	/// </summary>
	private bool _showGameGuideFocusTip;
    private bool _showGameGuideBackButtonTip;
    private bool _showGameGuideGoToBattleTip;
    /// <summary>
    /// Remember which kind of item the guide advised; only a purchase of that kind brings up the
    /// back-button tip.
    /// </summary>
    private bool _advisedTank;
    private bool _advisedCustom;
    private bool _advisedClaimUpgrade;
    private bool _advisedBuyUpgrade;
	
    /// <summary>
    /// Subscribes once for the component's lifetime. Because the handlers only latch booleans, a
    /// transition that finishes before a coroutine starts waiting is still seen when the coroutine
    /// checks the flag.
    /// </summary>
    private void Awake()
    {
        _garageStoreWindow.EventOnOpenTransitionFinished += OnGarageStoreTransitioned;
        _customsStoreWindow.EventOnOpenTransitionFinished += OnCustomsStoreTransitioned;
        _upgradesStoreWindow.EventOnOpenTransitionFinished += OnUpgradesStoreTransitioned;
        _garageWindow.EventOnOpenTransitionFinished += OnGarageTransitioned;
        _leaderboardsWindow.LoadedLeaderboards += OnLeaderboardsLoaded;
        _buyRegionWindow.EventOnOpenTransitionFinished += OnBuyWindowOpened;
        _buyRegionWindow.SuccessOnBuying += OnBuyWindowSuccesOnBuying;
        _buyRegionWindow.PressedBuyButton += OnBuyWindowPressedBuy;
    }

    /// <summary>
    /// Unsubscribes only while the App singleton is still valid. Each window is null-checked
    /// because Unity's overloaded comparison also reports destroyed objects as null during
    /// teardown.
    /// </summary>
    private void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            if (_garageStoreWindow != null)
                _garageStoreWindow.EventOnOpenTransitionFinished -= OnGarageStoreTransitioned;
            if (_customsStoreWindow != null)
                _customsStoreWindow.EventOnOpenTransitionFinished -= OnCustomsStoreTransitioned;
            if (_upgradesStoreWindow != null)
                _upgradesStoreWindow.EventOnOpenTransitionFinished -= OnUpgradesStoreTransitioned;
            if (_garageWindow != null)
                _garageWindow.EventOnOpenTransitionFinished -= OnGarageTransitioned;
            if (_leaderboardsWindow != null)
                _leaderboardsWindow.LoadedLeaderboards -= OnLeaderboardsLoaded;
            if (_buyRegionWindow != null)
            {
                _buyRegionWindow.EventOnOpenTransitionFinished -= OnBuyWindowOpened;
                _buyRegionWindow.SuccessOnBuying -= OnBuyWindowSuccesOnBuying;
                _buyRegionWindow.PressedBuyButton -= OnBuyWindowPressedBuy;
            }
        }
    }

    /// <summary>
    /// Configures the hostess content for the phase and appends the hostess screen only if it is
    /// not already active, so a second call while it is open changes the content instead of
    /// stacking another screen. Callers wait for it to close by polling _hostessWindow.Active.
    /// </summary>
    private void ShowHostessWindow(TutorialPhase phase)
    {
        _hostessWindow.Setup(phase);
        if(!_hostessScreen.IsActive())
            _screenManager.AppendScreen(_hostessScreen);
    }

    /// <summary>
    /// Resets the UI to neutral before the next screen's tutorials run: every highlight object off,
    /// every guarded button interactable, and both battle and store highlight animations started.
    /// Without it, a highlight left by a coroutine that StopAllCoroutines cut short would stay on
    /// screen.
    /// </summary>
    private void DeactivateHighlights()
    {
        _leagueButtonFlashAndHighlight.gameObject.SetActive(false); 
        _leagueButtonTapToCheckLeague.gameObject.SetActive(false);
        _dailyMissionButtonTapToCheckDM.gameObject.SetActive(false);
        _dailyMissionButtonFlashAndHighlight.gameObject.SetActive(false); 
        _battleButtonFlashAndHighlight.gameObject.SetActive(false);
        _battleButtonTapToBattle.gameObject.SetActive(false);
        _backButtonTapToBack.gameObject.SetActive(false);
        _focusBackButton.gameObject.SetActive(false);
        _armoryButtonTapToUpgrade.gameObject.SetActive(false);
        _armoryButtonFlashHighlight.gameObject.SetActive(false);
        _buyFlashAndHighlight.gameObject.SetActive(false);
        _claimFlashAndHighlight.gameObject.SetActive(false);
        _claimNowFlashAndHighlight.gameObject.SetActive(false);
        _backButtonFlashAndHighlight.gameObject.SetActive(false);
        _nextButtonTapToBattle.gameObject.SetActive(false);
        _nextButtonFlashAndHighlight.gameObject.SetActive(false);
        _profileButtonFlashAndHighlight.gameObject.SetActive(false);
        _profileButtonTapToEditUser.gameObject.SetActive(false);
        _searchClanButtonFlashAndHighlight.gameObject.SetActive(false);
        UnblockBlockAllButtons();
        HighlightButtons(true, true);
    }

    /// <summary>
    /// When the hidden screen is still appended but is no longer the top of the stack, the
    /// tutorials for whatever screen is now on top are started again through OnScreenShown.
    /// </summary>
    public void OnScreenHidden(GameScreen.UIScreen screen)
    {
        if (screen.IsAppended && _screenManager.Top != screen)
            OnScreenShown(_screenManager.Top);
    }

    public void OnScreenShown(GameScreen.UIScreen screen)
    {
        // The hostess screen is the tutorials' own overlay; handling it here would stop the
        // coroutine that is waiting for that same hostess to close.
        if (screen == _hostessScreen)
            return;

        // StopAllCoroutines stops every coroutine on this MonoBehaviour, including ones started
        // for the previous screen, while the session flags they already set are kept.
        StopAllCoroutines();
        DeactivateHighlights();

        if (screen == _garageHomeScreen)
        {
            StartCoroutine (StartTutorialsAtGarage()); 
        }
        else if (screen == _garageScreen)
        {
            StartCoroutine (BuyTanksTutorial());
        }        
        else if (screen == _armoryScreen)
        {
            // The armory tutorial runs only while no tank in the inventory has an upgrade.
            // _upgradeTutorialSawHostess2 stays true once set, but _upgradeTutorialSawHostess3 is
            // recomputed from the orders on every visit.
            if (!HasMadeAnyUpgrade())
            {
                _upgradeTutorialSawHostess2 = HasBoughtAnyUpgrade() || _upgradeTutorialSawHostess2;
                _upgradeTutorialSawHostess3 = HasAnyUpgradeOrder();
                StartCoroutine(BuyUpgradesTutorial());
            }
        }
        else if (screen == _customsScreen)
        {
            // The saved profile flag keeps the customs tutorial from starting again once it has
            // finished.
            if(!App.UserProfile.CustomsTutorialDone)
                StartCoroutine (BuyCustomsTutorial());
        }
        else if (screen == _levelSelectScreen)
        {
            // Three independent coroutines run side by side here; TankAdvisorBattleHint is
            // synchronous and takes effect immediately.
            StartCoroutine(FirstBattleHint());
            StartCoroutine(SecondBattleHint());
            StartCoroutine(PowerUpsTutorial());
            TankAdvisorBattleHint();
        }
        else if (screen == _leaderboardsScreen)
        {
            StartCoroutine(LeagueTutorial());
        }
        else if (screen == _supplyCratesScreen)
        {
            StartCoroutine(ChestTutorialScreen());
        }
        else if (screen == _editUserScreen)
        {
            if(_showSearchClansHighlight)
                StartCoroutine(ShowSearchClansHighlight());
        }
    }

    /// <summary>
    /// Yields one frame at a time until the profile exists; callers nest it with yield return so
    /// they resume only after that.
    /// </summary>
    private IEnumerator WaitForUserProfileToInitialize()
    {
        while(App.UserProfile == null)
            yield return null;
    }
 
	/// <summary>
	/// Starts every garage-home tutorial as its own coroutine, and those keep running after this
	/// one ends. Each one checks its own conditions and returns at once when they do not hold; they
	/// interact only through shared flags and the single hostess window.
	/// </summary>
	private IEnumerator StartTutorialsAtGarage()
	{ 
        StartCoroutine(LetsBuyYourFirstTankTutorial());
        StartCoroutine(BuyUpgradesTutorialAtGarage());
		StartCoroutine(LetsFightOurFirstBattle());
        StartCoroutine(WhatsYourNameTutorial());
        StartCoroutine(FightSecondBattle());
        StartCoroutine(TalkAboutDailyMissions());
        StartCoroutine(LeaderboardTutorial());
		StartCoroutine(ChestTutorial());
        StartCoroutine(JoinClanTutorial());
        yield return null;
	}
    
	/// <summary>
	/// Waits for the profile, then during the first session (tutorial not done) covers the UI with
	/// the block panel and, once the home transition flag is set, places a highlighted copy of the
	/// home play button above it. _hasInstantiatedNextButtonClone limits this to one copy.
	/// </summary>
	private IEnumerator FirstSessionTutorial()
	{
        yield return WaitForUserProfileToInitialize();

        if (!_hasInstantiatedNextButtonClone && !App.UserProfile.TutorialDone)
        {
            _blockPanel.ShowAtFront();
            _homeTransitionFinished = _homeTransitionFinished || false;
            while(!_homeTransitionFinished)
                yield return null;

            _nextButtonClone = Instantiate(_bottonBarHomePlayButton);
            // SetParent with worldPositionStays false, followed by copying the size and world
            // position from the source, makes the copy line up exactly over the original.
            _nextButtonClone.transform.SetParent(_blockPanel.transform, false);
            _nextButtonClone.GetComponent<RectTransform>().SetSize(_bottonBarHomePlayButton.GetComponent<RectTransform>().GetSize());
            _nextButtonClone.transform.position = _bottonBarHomePlayButton.transform.position;
            // The true argument includes inactive children, so highlight animators that are
            // switched off on the source button are switched on in the copy.
            foreach (var animator in _nextButtonClone.GetComponentsInChildren<Animator>(true))
            {
                animator.gameObject.SetActive(true);
            }

            _hasInstantiatedNextButtonClone = true;
        }
	}

	/// <summary>
	/// After the first-session tutorial, and while no upgrade exists and the tank purchase is not
	/// already under way, removes the battle and store highlights and shows the FirstSession2
	/// hostess. _isBuyingFirstTank is set only after that dialog closes.
	/// </summary>
	private IEnumerator LetsBuyYourFirstTankTutorial()
	{
        while(!Framework.Singleton<App>.IsValid || App.UserProfile == null)
            yield return null;

        if (App.UserProfile.TutorialDone && !_isBuyingFirstTank && !HasMadeAnyUpgrade())
        {
            HighlightButtons(false, false);
            Analytics.MetagameTutorial1();
            ShowHostessWindow(TutorialPhase.FirstSession2);
            while(_hostessWindow.Active)
                yield return null;
            
            _isBuyingFirstTank = true;
            Analytics.MetagameTutorial6();
        }
	}

	/// <summary>
	/// Hides the back button so the player stays in the garage store, waits for its open transition
	/// plus one second, shows FirstSession3 once per session, and then guides the player until a
	/// tank is equipped.
	/// </summary>
	private IEnumerator LetsBuyYourFirstTankTutorialAtGarage()
	{		
	    _topBarBackButton.SetActive (false);

        _garageTransitionFinished = _garageTransitionFinished || false;
        while(!_garageTransitionFinished)
            yield return null;

        yield return new WaitForSeconds(1);

        if (!_sawLetsBuyFirstTankPart2)
		{
			Analytics.MetagameTutorial2();
			ShowHostessWindow(TutorialPhase.FirstSession3);
			_sawLetsBuyFirstTankPart2 = true;          
			while(_hostessWindow.Active)
				yield return null;
		}

        // Checked every frame so the buy highlight follows the selection: picking a tank that the
        // store would refuse hides the highlight, and picking an affordable one shows it again.
        while(DoesntHaveEquippedTank())
		{
            _buyFlashAndHighlight.gameObject.SetActive(CanBuySelectedTank());
            yield return null;
		}

		// Once a tank is equipped, the back button is restored and highlighted so the player
		// returns to the home screen.
		Analytics.MetagameTutorial3();
		_topBarBackButton.SetActive(true);
		_backButtonFlashAndHighlight.gameObject.SetActive(true);
		_backButtonTapToBack.gameObject.SetActive(true);
		_focusBackButton.gameObject.SetActive(true);
		_buyFlashAndHighlight.gameObject.SetActive(false);
		_isBuyingFirstTank = false;
	}

	/// <summary>
	/// Runs only with a tank equipped and zero battles played. The FirstSession4 hostess waits
	/// until an upgrade exists and is shown once per session; after it, the buttons are unblocked
	/// and the next button is highlighted, with the battle highlight on and the store highlight
	/// off.
	/// </summary>
	private IEnumerator LetsFightOurFirstBattle()
	{
        while(!Framework.Singleton<App>.IsValid || App.UserProfile == null)
            yield return null;

        if (App.UserProfile.EquippedTank != null)
		{
            if (App.UserProfile.Stats.Battles == 0)
			{
                if (!_sawLetsHaveFirstBattle)
                {
                    while(!HasMadeAnyUpgrade())
                        yield return null;

                    Analytics.MetagameTutorial4();
                    ShowHostessWindow(TutorialPhase.FirstSession4);

                    while(_hostessWindow.Active)
                        yield return null;

                    _sawLetsHaveFirstBattle = true;
                }

				UnblockBlockAllButtons();
				_nextButtonTapToBattle.gameObject.SetActive(true);
				_nextButtonFlashAndHighlight.gameObject.SetActive(true);
				HighlightButtons(true, false);
            }
		}
	}

    private IEnumerator FightSecondBattle()
    {
        // Also waits while the edit-user-name window is open, so the second-battle prompt appears
        // only after naming; see WhatsYourNameTutorial.
        while(!Framework.Singleton<App>.IsValid || App.UserProfile == null || _editUserNameWindow.Active)
            yield return null;
        
        if (App.UserProfile.EquippedTank != null)
        {
            // Fires only at exactly one battle played, for example after the first battle and
            // before the second.
            if (App.UserProfile.Stats.Battles == 1)
            {
                _nextButtonTapToBattle.gameObject.SetActive(true);
                _nextButtonFlashAndHighlight.gameObject.SetActive(true);
				HighlightButtons(true, false);
			}
        }
    }

	/// <summary>
	/// Level-select counterpart of LetsFightOurFirstBattle: with zero battles it waits until an
	/// upgrade exists, then highlights the battle button.
	/// </summary>
	private IEnumerator FirstBattleHint()
	{
	    if (App.UserProfile.Stats.Battles == 0)
		{
            while(!HasMadeAnyUpgrade())
                yield return null;

            HighlightButtons(true, false);
			Analytics.MetagameTutorial5();
			_battleButtonFlashAndHighlight.gameObject.SetActive(true);
			_battleButtonTapToBattle.gameObject.SetActive(true);
		}
        yield return null;
	}

    private IEnumerator SecondBattleHint()
    {
        if (App.UserProfile.Stats.Battles == 1)
        {
            HighlightButtons(true, false);
            _battleButtonFlashAndHighlight.gameObject.SetActive(true);
			_battleButtonTapToBattle.gameObject.SetActive(true);
        }
        yield return null;
    }

	/// <summary>
	/// True only when a tank is selected and the store reports OrderError.None for it; with no
	/// selection the result is false.
	/// </summary>
	private bool CanBuySelectedTank()
	{
		var selectedTank = _garageTankController.SelectedTank;		
		if (selectedTank != null)
			return App.Store.CanBuy(selectedTank) == Store.OrderError.None;
		return false;
	}

	private bool DoesntHaveEquippedTank()
	{
		return App.UserProfile.EquippedTank == null;
	}

	/// <summary>
	/// Event handlers for the transitions only latch their flags; the coroutines that wait on them
	/// do the rest.
	/// </summary>
	private void OnGarageStoreTransitioned(GameScreen.Window window)
	{
        _garageTransitionFinished = true;
    }
	
	private void OnHomeTransitioned(GameScreen.Window window)
	{
        _homeTransitionFinished = true;
    }

	/// <summary>
	/// Part 1 of the upgrade tutorial is shown only with zero battles and no upgrades. Its profile
	/// flag is saved before the hostess appears, so it is not shown again even if this coroutine is
	/// stopped while waiting. The frame wait runs only when _isBuyingFirstTank is false.
	/// </summary>
	private IEnumerator BuyUpgradesTutorialAtGarage()
	{
        while(!Framework.Singleton<App>.IsValid || App.UserProfile == null)
            yield return null;

        if (!HasMadeAnyUpgrade())
        {
            if (App.UserProfile.Stats.Battles == 0 && (!App.UserProfile.HasSeenUpgradeTutorialPart1))
            {
                HighlightButtons(false, false);
                App.UserProfile.HasSeenUpgradeTutorialPart1 = true;
                if(!_isBuyingFirstTank)
                    yield return null;
                
                ShowHostessWindow(TutorialPhase.Armory1);
                while(_hostessWindow.Active)
                    yield return null;
            }
        }

        // While part 1 has been seen and no upgrade exists, the player is funnelled toward
        // upgrades: every other guarded button is blocked and the armory button is highlighted.
        if (App.UserProfile.HasSeenUpgradeTutorialPart1 && !HasMadeAnyUpgrade())
		{
            // Resetting the flag makes BuyUpgradesTutorial wait for the next open transition of
            // the upgrades store instead of one that finished earlier.
            _upgradesStoreTransitionFinished = false;
            BlockAllButtonsExceptUpgrades();
			_armoryButtonTapToUpgrade.gameObject.SetActive(true);
			_armoryButtonFlashHighlight.gameObject.SetActive(true);
		}
    }

	/// <summary>
	/// Replaces any earlier copy with a fresh copy of the buy region on the block panel, so each
	/// call copies the real BuyButtonWindow's current state again. The copy's own Animator is
	/// disabled and its premium-store link is hidden. activateAnimators switches on its inactive
	/// child highlight animators.
	/// </summary>
	private void CloneBuyRegion(bool activateAnimators)
	{
		Destroy(_buyRegionClone);
		_buyRegionClone = Instantiate(_buyRegion);
		_buyRegionClone.transform.SetParent(_blockPanel.transform, false);
        _buyRegionClone.GetComponent<RectTransform>().SetSize(_buyRegion.GetComponent<RectTransform>().GetSize());
      	_buyRegionClone.transform.position = _buyRegion.transform.position;
		_buyRegionClone.GetComponent<Animator>().enabled = false;
		var cloneBuyRegion = _buyRegionClone.GetComponent<BuyButtonWindow>();
		cloneBuyRegion.CopyState(_buyRegion.GetComponent<BuyButtonWindow>());
		cloneBuyRegion.SetGotoPremiumStoreActive(false);
		if (activateAnimators)
		{
			foreach (var anim in _buyRegionClone.GetComponentsInChildren<Animator>(true))
		    {
			    anim.gameObject.SetActive(true);
		    }
		}
	}

    /// <summary>
    /// Guided upgrade purchase: wait for the store to open, show Armory2 once, then block the UI
    /// except for a copy of the buy region. The steps then wait for an upgrade order, show Armory3
    /// once, wait for delivery and wait for the upgrade to appear in the inventory. Finally the
    /// copy is removed and the back button is highlighted.
    /// </summary>
    private IEnumerator BuyUpgradesTutorial()
	{
        _upgradesStoreTransitionFinished = false || _upgradesStoreTransitionFinished;
        while(!_upgradesStoreTransitionFinished)
            yield return null;

        HighlightButtons(false, false);

        if (!_upgradeTutorialSawHostess2)
        {
            Analytics.MetagameTutorial7();
            _upgradeTutorialSawHostess2 = true;
            ShowHostessWindow(TutorialPhase.Armory2);
            while(_hostessWindow.Active)
                yield return null;
        }
     
        // Set again here so Armory2 also stays skipped when the branch above did not run.
        _upgradeTutorialSawHostess2 = true;

        // External dismissal stays off for the whole guided section; it is turned on only while
        // the Armory3 hostess is open and when the sequence finishes.
        _screenManager.CanDismissExternal = false;
        _blockPanel.ShowAtFront();
		CloneBuyRegion(true);

        while(!HasAnyUpgradeOrder())
            yield return null;

        yield return null; //just to be safe we wait for another unblockable frame so the user cannot skip the upgrade

        // Recreated without highlights while the Armory3 hostess explains the order that was just
        // placed.
        CloneBuyRegion(false);

        if (!_upgradeTutorialSawHostess3)
        {
            Analytics.MetagameTutorial8();
            _upgradeTutorialSawHostess3 = true;
            ShowHostessWindow(TutorialPhase.Armory3);
            _screenManager.CanDismissExternal = true;
            while(_hostessWindow.Active)
                yield return null;
            _screenManager.CanDismissExternal = false;
        }

        CloneBuyRegion(true);
        _upgradeTutorialSawHostess3 = true;

        // Waits while any upgrade order is still PendingDelivery; the copy is then rebuilt so it
        // shows the buy region's state after delivery.
        while(HasPendingDeliveryUpgrade())
            yield return null;

        CloneBuyRegion(true);

        // Finishes only when the inventory holds an upgraded tank, which is the same test that
        // keeps OnScreenShown from starting this tutorial again.
        while(!HasMadeAnyUpgrade())
            yield return null;

        Destroy(_buyRegionClone);
        _blockPanel.Dismiss();
        _screenManager.CanDismissExternal = true;

        Analytics.MetagameTutorial9();
        _backButtonFlashAndHighlight.gameObject.SetActive(true);
        _backButtonTapToBack.gameObject.SetActive(true);
		_focusBackButton.gameObject.SetActive(true);
	}

	/// <summary>
	/// Considers only part-upgrade orders; with no orders, or none pending delivery, the result is
	/// false.
	/// </summary>
	private bool HasPendingDeliveryUpgrade()
	{
		return App.UserProfile.Orders.Where (o => o.Buyable is TankData.Item.BuyablePartUpgrade).Any (or => or.State == Store.OrderState.PendingDelivery);
	}

	/// <summary>
	/// True as soon as any part-upgrade order exists, whatever its state.
	/// </summary>
	private bool HasAnyUpgradeOrder()
	{
		return App.UserProfile.Orders.Where (o => o.Buyable is TankData.Item.BuyablePartUpgrade).Any ();
	}

	/// <summary>
	/// Counts a part-upgrade order as bought when it is Delivered or PendingDelivery; orders in any
	/// other state do not count.
	/// </summary>
	private bool HasBoughtAnyUpgrade()
	{
        return App.UserProfile.Orders.Where(o => o.Buyable is TankData.Item.BuyablePartUpgrade).Any(or => or.State == Store.OrderState.Delivered || or.State == Store.OrderState.PendingDelivery);
    }

	/// <summary>
	/// Goes by the inventory, not by orders: for example, tanks with 0 and 2 total upgrades give
	/// true, and tanks that all have 0 give false.
	/// </summary>
	private bool HasMadeAnyUpgrade()
	{
        return App.UserProfile.Inventory.OfType<TankData.Item>().Where(t => t.PartsUpgrades.TotalUpgrades() > 0).Any();
    }

	/// <summary>
	/// Same store check as CanBuySelectedTank, applied to the selected upgrade.
	/// </summary>
	private bool CanBuySelectedUpgrade()
	{
		var upgrade = _garageTankController.SelectedUpgrade;
		if (upgrade != null)
			return App.Store.CanBuy(upgrade) == Store.OrderError.None;
		return false;
	}

	private void OnUpgradesStoreTransitioned(GameScreen.Window window)
	{
        _upgradesStoreTransitionFinished = true;
    }

    /// <summary>
    /// After an upgrade exists and at least one battle has been played, opens the name window once
    /// the edit-user tutorial is not done yet. It waits a frame before opening it, then waits for
    /// it to close.
    /// </summary>
    private IEnumerator WhatsYourNameTutorial()
    {
        while(!Framework.Singleton<App>.IsValid || App.UserProfile == null)
            yield return null;

        if (HasMadeAnyUpgrade())
        {
            if (!App.UserProfile.EditUserTutorialDone && App.UserProfile.Stats.Battles > 0)
            {
                yield return null;
                _screenManager.AppendWindow(_editUserNameWindow);
                while(_editUserNameWindow.Active)
                    yield return null;
            }
        }
    }

	/// <summary>
	/// Waits for the customs store to open and shows Customs1 if its profile flag is not set yet.
	/// That flag is saved before waiting, but CustomsTutorialDone is set only after the hostess
	/// closes, so an interrupted run starts again later without repeating the dialog.
	/// </summary>
	private IEnumerator BuyCustomsTutorial()
	{
        _customsStoreTransitionFinished = false || _customsStoreTransitionFinished;
        while(!_customsStoreTransitionFinished)
            yield return null;

        if (!App.UserProfile.HasSeenCustomsTutorialPart1)
         {
			ShowHostessWindow(TutorialPhase.Customs1);
			App.UserProfile.HasSeenCustomsTutorialPart1 = true; 
            while(_hostessWindow.Active)
                yield return null;
        }

        App.UserProfile.CustomsTutorialDone = true;
    }

	/// <summary>
	/// True when any inventory item is a TankCustomsData.Item.
	/// </summary>
	private bool HasCustomInInventory()
	{
		return App.UserProfile.Inventory.Where(item => item is TankCustomsData.Item).Any();
	}

	/// <summary>
	/// Same store check as CanBuySelectedTank, applied to the selected customization.
	/// </summary>
	private bool CanBuySelectedCustom()
	{
		var custom = _garageTankController.SelectedCustom;
		if (custom != null)
			return App.Store.CanBuy(custom) == Store.OrderError.None;
		return false;
	}

	private void OnCustomsStoreTransitioned(GameScreen.Window window)
	{
        _customsStoreTransitionFinished = true;
    }

	/// <summary>
	/// The profile flag is saved right after the hostess opens and before waiting, so the tanks
	/// intro appears only once even if the screen changes while it is open.
	/// </summary>
	private IEnumerator BuyTanksTutorial()
	{
        if (!App.UserProfile.TanksTutorialDone)
        {
            ShowHostessWindow (TutorialPhase.Tanks1);
            App.UserProfile.TanksTutorialDone = true;

			while (_hostessWindow.Active)
				yield return null;
		}
	}

    /// <summary>
    /// Waits for the garage window transition, then latches _tutorialTime from MissionsManager.
    /// When it holds, shows the daily-mission hostess and afterwards highlights the daily-mission
    /// button once.
    /// </summary>
    private IEnumerator TalkAboutDailyMissions()
    {
        _garageTransitioned = _garageTransitioned || false;
        while(!_garageTransitioned)
            yield return null;

        _tutorialTime = _tutorialTime || App.MissionsManager.DailyMissionTutorialTime;

        if(_tutorialTime)
            ShowHostessWindow(TutorialPhase.DailyMission);

        // This wait also covers a hostess opened by another garage tutorial, so the highlight
        // never appears under an open dialog.
        while(_hostessWindow.Active)
            yield return null;
        
        if(_tutorialTime)
        {
            _dailyMissionButtonTapToCheckDM.gameObject.SetActive(true);
            _dailyMissionButtonFlashAndHighlight.gameObject.SetActive(true);
            _tutorialTime = false;
        }
    }

    private void OnGarageTransitioned(GameScreen.Window obj)
    {
        _garageTransitioned = true;
    }

    /// <summary>
    /// Runs only at exactly three battles while the league tutorial is not done. It waits for the
    /// garage transition, plays the leaderboards animation window once per session, then highlights
    /// the league button and saves LeagueTutorialDone.
    /// </summary>
    private IEnumerator LeaderboardTutorial()
    {
        _garageTransitioned = _garageTransitioned || false;

        if (!App.UserProfile.LeagueTutorialDone)
        {
            if (App.UserProfile.Stats.Battles == 3)
            {
                while(!_garageTransitioned)
                    yield return null;
                if (!_sawLeaderboardAnimationWindow)
                    _screenManager.AppendWindow(_leaderboardsAnimationWindow);
                
                _sawLeaderboardAnimationWindow = true;

                while(_leaderboardsAnimationWindow.Active)
                    yield return null;

                _leagueButtonFlashAndHighlight.gameObject.SetActive(true);
                _leagueButtonTapToCheckLeague.gameObject.SetActive(true);
                App.UserProfile.LeagueTutorialDone = true;
            }
        }
    }

    /// <summary>
    /// Continues only if the leaderboards animation was seen this session. Each step (hostess, info
    /// lerp, info popup) has its own "saw" flag, so showing the screen again skips the steps
    /// already done and goes on to the next one.
    /// </summary>
    private IEnumerator LeagueTutorial()
    {
        while(!_leaderboardsLoaded)
            yield return null;
        
        if(_sawLeaderboardAnimationWindow)   
        {
            if(!_sawHostessLeagueTutorial)
                ShowHostessWindow(TutorialPhase.League1);

            while(_hostessWindow.Active)
                yield return null;

            _sawHostessLeagueTutorial = true;

            if(!_sawLeagueIconInfo)
            {
                _blockPanel.Show();
                _leaderboardsInfoTutorial.gameObject.SetActive(true);
                _leaderboardsInfoTutorial.StartLerp();
                _lerping = true;
            }

            _sawLeagueIconInfo = true;

            // Waits until OnLerpFinished is called; if it is never called, the tutorial stays here
            // with the block panel shown.
            while(_lerping)
                yield return null;

            if(!_sawLeaguePopup)
                _screenManager.AppendWindow(_leagueInfoWindow);

            _sawLeaguePopup = true;

            while(_leagueInfoWindow.Active)
                yield return null;
            
            _blockPanel.Dismiss();
            _leaderboardsInfoTutorial.gameObject.SetActive(false);
        }
    }

    private void OnLeaderboardsLoaded()
    {
        _leaderboardsLoaded = true;
    }

    /// <summary>
    /// Public entry point that ends the lerp wait in LeagueTutorial.
    /// </summary>
    public void OnLerpFinished()
    {
        _lerping = false;
    }

    /// <summary>
    /// From four battles on, while the chest tutorial is not done, shows the Chests hostess once
    /// per session and blocks every guarded button. The buttons stay blocked until the hostess is
    /// closed and ChestsTutorialDone is saved on the profile. At exactly four battles with chests
    /// done, the next button is highlighted.
    /// </summary>
    private IEnumerator ChestTutorial()
    {
        if (App.UserProfile.Stats.Battles >= 4 && !App.UserProfile.ChestsTutorialDone)
        {
            if(!_showedHostess)
            {
                _showedHostess = true;
                ShowHostessWindow(TutorialPhase.Chests);
            }
            BlockAllButtons();
            while (_hostessWindow.Active || !App.UserProfile.ChestsTutorialDone)
            {
                yield return null;
            }
            UnblockBlockAllButtons();
        }
        if (App.UserProfile.Stats.Battles == 4 && App.UserProfile.ChestsTutorialDone)
        {
            _nextButtonFlashAndHighlight.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// On the supply-crates screen, waits for the chest tutorial to be saved as done. At exactly
    /// four battles it then waits two seconds and highlights the back button.
    /// </summary>
    private IEnumerator ChestTutorialScreen()
    {
        while(!App.UserProfile.ChestsTutorialDone)
            yield return null;

        if (App.UserProfile.Stats.Battles == 4 && App.UserProfile.ChestsTutorialDone)
        {
            yield return new WaitForSeconds(2);
            _backButtonFlashAndHighlight.gameObject.SetActive(true);
            _backButtonTapToBack.gameObject.SetActive(true);
		    _focusBackButton.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// From four battles on, shows the PowerUps hostess once per session. Once chests are done, it
    /// highlights each empty deck slot in order and waits for it to be filled, reading BattleDeck
    /// indexes 0 to 2, so the deck needs at least three slots. For example, with deck [card, null,
    /// null] it skips slot 0, saves the tutorial as done, then highlights slot 1.
    /// </summary>
    private IEnumerator PowerUpsTutorial()
    {
        if (!_showedPowerUpsHostess)
        {
            if (App.UserProfile.Stats.Battles >= 4 && !App.UserProfile.PowerUpsTutorialDone)
            {
                _showedPowerUpsHostess = true;
                ShowHostessWindow(TutorialPhase.PowerUps);
                while(_hostessWindow.Active)
                    yield return null;
            }
        }

        if (!App.UserProfile.PowerUpsTutorialDone || _keepShowingPowerUps)
        {
            if (App.UserProfile.ChestsTutorialDone)
            {
                _quickEquipPowerUpCards.ShowFirstSlotHighlight();

                if (App.UserProfile.BattleDeck[0] == null)
                    _levelSelectController.ShowHighlight(0);

                while (App.UserProfile.BattleDeck[0] == null)
                {
                    yield return null;
                }

                // Completion is saved as soon as the first slot is filled; the remaining slots are
                // guided only through _keepShowingPowerUps.
                App.UserProfile.PowerUpsTutorialDone = true;
                _keepShowingPowerUps = true;
                Analytics.FinishPowerUpsTutorial();

                if (App.UserProfile.BattleDeck[1] == null)
                    _levelSelectController.ShowHighlight(1);

                while (App.UserProfile.BattleDeck[1] == null)
                {
                    yield return null;
                }

                if (App.UserProfile.BattleDeck[2] == null)
                    _levelSelectController.ShowHighlight(2);

                while (App.UserProfile.BattleDeck[2] == null)
                {
                    yield return null;
                }

                _quickEquipPowerUpCards.StopFirstSlotHighlight();
            }
        }
    }

    /// <summary>
    /// Requires level 5 or more and at least two levels past the last clan prompt. For example,
    /// with the last prompt at level 5, level 6 gives 6 &gt; 6 and is false, while level 7 passes.
    /// Without a clan, it shows the hostess once per session and records the level; the profile
    /// button is highlighted whenever the prompt was shown this session.
    /// </summary>
    private IEnumerator JoinClanTutorial()
    {
        if (App.UserProfile.PlayerLevel.Level >= 5 && App.UserProfile.PlayerLevel.Level > App.UserProfile.LastLevelClanTutorialDone + 1)
        {
            if ((App.UserProfile.PlayerClan == null) || (App.UserProfile.PlayerClan.Clan == null))
            {
                if (!_showedHostessClan)
                {
                    _showSearchClansHighlight = true;
                    _showedHostessClan = true;
                    App.UserProfile.LastLevelClanTutorialDone = App.UserProfile.PlayerLevel.Level;
                    ShowHostessWindow(TutorialPhase.ClanTutorial);
                    yield return null;
                }

                while(_hostessWindow.Active)
                    yield return null;
            }
        }
        
        if(_showedHostessClan)
            _profileButtonFlashAndHighlight.gameObject.SetActive(true);
    }

    /// <summary>
    /// On the edit-user screen, clears _showedHostessClan so later garage visits stop highlighting
    /// the profile button, and shows the search-clan highlight. It waits until that highlight
    /// object or one of its parents is deactivated, then marks the profile window as opened from
    /// the tutorial.
    /// </summary>
    private IEnumerator ShowSearchClansHighlight()
    {
        if(_showSearchClansHighlight)
        {
            _showedHostessClan = false;
            _searchClanButtonFlashAndHighlight.gameObject.SetActive(true);
            yield return null;

            while(_searchClanButtonFlashAndHighlight.gameObject.activeInHierarchy)
                yield return null;

            _userProfileWindow.FromTutorial = true;
            _showSearchClansHighlight = false;
            _searchClanButtonFlashAndHighlight.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the battle highlight only after the focus tip and the back-button tip have both been
    /// consumed and the battle tip is still pending; it then clears the battle tip so the highlight
    /// appears once.
    /// </summary>
    private void TankAdvisorBattleHint()
    {
        if(!_showGameGuideFocusTip && !_showGameGuideBackButtonTip && _showGameGuideGoToBattleTip)
        {
            _battleButtonFlashAndHighlight.gameObject.SetActive(true);
			_battleButtonTapToBattle.gameObject.SetActive(true);
            _showGameGuideGoToBattleTip = false;
        }
    }

    /// <summary>
    /// The first buy-window opening after any advice shows the focus tip once.
    /// </summary>
    private void OnBuyWindowOpened(GameScreen.Window window)
    {
        if(_showGameGuideFocusTip)
        {
            _gameGuideFocusTip.SetActive(true);
            _showGameGuideFocusTip = false;
        }
    }

    /// <summary>
    /// Shows the back-button tip only after the focus tip, only for the Upgrade vending kind, and
    /// only when an upgrade purchase was advised.
    /// </summary>
    private void OnBuyWindowPressedBuy(BuyButtonWindow.BuyRegionVeding vending)
    {
        if(!_showGameGuideFocusTip && _showGameGuideBackButtonTip && vending == BuyButtonWindow.BuyRegionVeding.Upgrade && _advisedBuyUpgrade)
        {
            _focusBackButton.SetActive(true);
            _backButtonFlashAndHighlight.gameObject.SetActive(true);
			_backButtonTapToBack.gameObject.SetActive(true);
            _showGameGuideBackButtonTip = false;
        }
    }

    /// <summary>
    /// Shows the back-button tip after a successful purchase whose item type matches an advised
    /// kind. For example, with only a tank advised, buying a customization leaves goToBattle false
    /// and the tip stays pending.
    /// </summary>
    private void OnBuyWindowSuccesOnBuying(Store.Order order)
    {
        if(!_showGameGuideFocusTip && _showGameGuideBackButtonTip)
        {
            bool goToBattle = false;
			if (order.Buyable as TankData.Item != null && _advisedTank)
            {
                goToBattle = true;
            }
			if (order.Buyable as TankCustomsData.Item != null && _advisedCustom)
            {
                goToBattle = true;
            }
            if (order.Buyable as TankData.Item.BuyablePartUpgrade != null && _advisedClaimUpgrade)
            {
                goToBattle = true;
            }

            if(goToBattle)
            {
                _focusBackButton.SetActive(true);
                _backButtonFlashAndHighlight.gameObject.SetActive(true);
			    _backButtonTapToBack.gameObject.SetActive(true);
                _showGameGuideBackButtonTip = false;
            }
        }
    }

    /// <summary>
    /// Each advise call sets all three tips pending again, then records which kind of item was
    /// advised.
    /// </summary>
    public void GameGuideAdviseUpgradeBuy(TankData.Item.BuyablePartUpgrade upgrade)
    {
        GameGuideAdviseInternal();
        _advisedBuyUpgrade = true;
    } 
    public void GameGuideAdviseUpgradeClaim(TankData.Item.BuyablePartUpgrade upgrade)
    {
        GameGuideAdviseInternal();
        _advisedClaimUpgrade = true;
    } 
    /// <summary>
    /// A TankData or TankCustomsData argument also records that kind; any other object only sets
    /// the tips.
    /// </summary>
    public void GameGuideAdviseObject(UnityEngine.Object obj)
    {
        GameGuideAdviseInternal();
        if(obj is TankData)
            _advisedTank = true;
        if(obj is TankCustomsData)
            _advisedCustom = true;
    }

    private void GameGuideAdviseInternal()
    {
        _showGameGuideFocusTip = true;
        _showGameGuideBackButtonTip = true;
        _showGameGuideGoToBattleTip = true;
    }

    /// <summary>
    /// Leaves only the upgrades button interactable, to lead the player into the armory.
    /// </summary>
    private void BlockAllButtonsExceptUpgrades()
    {
        _tanksButton.interactable = false;
        _upgradesButton.interactable = true;
        _customizeButton.interactable = false;
        _battleButton.interactable = false;
        _backButton.interactable = false;
        _storeButton .interactable = false;
    }

	/// <summary>
	/// Leaves only the battle button interactable.
	/// </summary>
	private void BlockAllButtonsExceptBattle()
	{
		_tanksButton.interactable = false;
		_upgradesButton.interactable = false;
		_customizeButton.interactable = false;
        _backButton.interactable = false;
        _storeButton .interactable = false;
		_battleButton.interactable = true;
	}

	private void BlockAllButtons()
	{
		_tanksButton.interactable = false;
		_upgradesButton.interactable = false;
		_customizeButton.interactable = false;
		_battleButton.interactable = false;
		_backButton.interactable = false;
		_storeButton.interactable = false;
	}

	/// <summary>
	/// Makes every guarded button interactable again; called from DeactivateHighlights and at the
	/// end of the chest and first-battle steps.
	/// </summary>
	private void UnblockBlockAllButtons()
	{
		_tanksButton.interactable = true;
		_upgradesButton.interactable = true;
		_customizeButton.interactable = true;
		_battleButton.interactable = true;
		_backButton.interactable = true;
		_storeButton.interactable = true;
	}

	/// <summary>
	/// The battle and store flags are independent: for example, (true, false), as used before a
	/// battle, starts the battle highlight and removes the store highlight.
	/// </summary>
	private void HighlightButtons(bool showBattle, bool showStore)
	{
		if(showBattle)
		{
			_highlightAnimationBattle.Init();
		}
		else
		{
			_highlightAnimationBattle.RemoveAnimation();
		}

		if(showStore)
		{
			_highlightAnimationStore.Init();
		}
		else
		{
			_highlightAnimationStore.RemoveAnimation();
		}
	}
}
