/*
 * Runs the pre-battle screen: LevelSelect stores the chosen playing mode, shows its energy cost
 * and sets whether the battle button is locked, and StartBattle later reads that mode to pick solo
 * matchmaking, party ready-up, party matchmaking, an out-of-energy popup or a subscription popup.
 * Profile events (party, clan, tutorial, tournaments) are subscribed in RegisterEvents and redraw
 * the party slots, the battle button and the alerts. Party server requests (create, ready, leave)
 * run as coroutines that set _inviting, _readying or _leaving while they wait, and the party entry
 * points return early while any of these is set. LevelSelect must run before StartBattle,
 * InviteParty, ReadyUp or LeaveParty's callers use _playMode, because those read
 * _playMode.ModeData.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Framework; using GameScreen; using BRIBEVEL.Modules;
using UnityEngine.Events;

public class LevelSelectController : MonoBehaviour
{
    /// <summary>
    /// Shape of the remote config entry read by GetConfig; a new instance has Enabled false, and
    /// Default is the fallback passed to RemoteConfig.Get.
    /// </summary>
    private class Config
    {
        public bool Enabled;

        public static readonly Config Default = new Config();
    }

    [SerializeField] BotDetectorController _botDetector;
    [SerializeField] private GasBar _gasBar;

    [SerializeField] private Button _battleButton;
    [SerializeField] private Text _battleButtonText;
    [SerializeField] private LocalizationKey _battleKey;
    [SerializeField] private LocalizationKey _readyKey;
    [SerializeField] private Text _energyCost;
    [SerializeField] private PackItemData _energyPackItem;
    [SerializeField] private OutOfEnergy _outOfEnergyPopUp;
    [SerializeField] private JoinMatchWindow _connectingWindow;
    [SerializeField] private StartBattleController _startBattleController;
    [SerializeField] private UnityEvent _purchaseFail;
    [SerializeField] private PurchaseEvent _purchaseEvent;
    [SerializeField] private LocalizationKey _lockedString;
    [SerializeField] private SubscriptionOfferPopUp _subscriptionPopup;
    [SerializeField] private ScreenManager _screenManager;
    [SerializeField] private ImprovementsAdvisorManager _improvementsManager;

    /// <summary>
    /// Each card's EventCardSelected is subscribed in Start and removed in OnDestroy; a press opens
    /// the quick-equip screen for that card's slot.
    /// </summary>
    [SerializeField] private EquipCardItem[] _equipCardItems;
    [SerializeField] private QuickEquipPowerUpCards _quickEquipPopUp;
    [SerializeField] private UIScreen powerUpScreen;

    [SerializeField] private GameObject _powerUpsPanel;
    [SerializeField] private GameObject _lockedPowerUpsPanel;
    [SerializeField] private GameObject _tipText;
    [SerializeField] private LocalizationKey _lockedPowerUpsKey;
    [SerializeField] private Text _lockedPowerUps;
    [SerializeField] private PlayerLevelData _unlcokPowerUpsLevel;

    [SerializeField] private GameObject _invitePanel;
    [SerializeField] private GameObject _partyPanel;
    [SerializeField] private GameObject _blockedInvitePanel;
    /// <summary>
    /// Fixed UI slots filled in order from CurrentParty.members by UpdatePartyUI; slots past the
    /// member count are drawn as Waiting.
    /// </summary>
    [SerializeField] private PartyMember[] _partyMembers;
    [SerializeField] private Color _readyColor;
    [SerializeField] private Color _notReadyColor;
    [SerializeField] private Color _waitingColor;
    [SerializeField] private LocalizationKey _readyLocalizationKey;
    [SerializeField] private LocalizationKey _notReadyLocalizationKey;
    [SerializeField] private LocalizationKey _leaderLocalizationKey;
    [SerializeField] private LocalizationKey _waitingLocalizationKey;
    /// <summary>
    /// Only its ModeId is used, as the mode of a newly created friendly party, independent of the
    /// currently selected _playMode.
    /// </summary>
    [SerializeField] private PlayData _defaultPartyMap;
    [SerializeField] private Button _leavePartyButton;
    [SerializeField] private Button _inviteButton;
    [SerializeField] private UnityEvent _partyMemberNotEnoughLevel;
    [SerializeField] private UnityEvent _notAllMembersReady;
    [SerializeField] private UnityEvent _friendlyBattleMaintanence;
    [SerializeField] private BattleInvitesMessageController _battleInvites;
    [SerializeField] private GameObject _readyUpTip;

    [SerializeField] private LevelListWindow _levelListWindow;
    [SerializeField] private TournamentList _tournamentList;
    [SerializeField] private GameObject _battlePanel;
    [SerializeField] private GameObject _tournamentPanel;
    [SerializeField] private GameObject _battleTabButton;
    [SerializeField] private GameObject _tournamentTabButton;
    [SerializeField] private GameObject _battleTabOn;
    [SerializeField] private GameObject _tournamentTabOn;
    [SerializeField] private Window _battleWindow;
    [SerializeField] private Window _partyWarning;
    [SerializeField] private GameObject _tournamentAlert;

    [SerializeField] private Image _battleButtonLocked;
    [SerializeField] private Text _battleButtonLvlToUnlock;
    [SerializeField] private LocalizationKey _lvlToUnlockKey;

    [SerializeField] private GameObject _clanBattleButton;


    /// <summary>
    /// Because this is a struct, UpdatePartyUI writes through _partyMembers[i] so the array element
    /// itself is changed; a copy in a local would lose status and publicId.
    /// </summary>
    [System.Serializable]
    public struct PartyMember
    {
        public Text name;
        public Text statusText;
        public Image profileImage;
        public Image powerUp1;
        public Image powerUp2;
        public Image powerUp3;
        public Image rank;
        public PlayerStatus status;

        /// <summary>
        /// Compared with the player's own PublicId to decide which slot drives the battle button;
        /// empty slots get UniqueId.Empty.
        /// </summary>
        public UniqueId publicId;
    }

    /// <summary>
    /// Waiting marks an empty slot; NotReady and Ready come from the member's ready flag.
    /// </summary>
    public enum PlayerStatus
    {
        Waiting,
        NotReady,
        Ready
    }


    /// <summary>
    /// Null until LevelSelect is first called; every battle, party and energy check dereferences
    /// it.
    /// </summary>
    private CurrentPlayingModes.PlayingMode _playMode;

    /// <summary>
    /// Raised at the start of every UpdatePartyUI call, including when the player has no party.
    /// </summary>
    public System.Action EventPartyMapChanged;

    /// <summary>
    /// Runs when the battle window finishes opening; if either panel is already visible the current
    /// tab is kept, otherwise the tournament tab opens when the awake screen is TournamentScreen
    /// and the battle tab opens in every other case.
    /// </summary>
    private void SelectTab(Window window)
    {
        if (_battlePanel.activeInHierarchy || _tournamentPanel.activeInHierarchy)
            return;

        if (_screenManager.AwakeScreen == App.MenusScreen.TournamentScreen)
            TournamentSelected();
        else
            BattleSelected();
    }

    /// <summary>
    /// Sets the button's lock only when HideSubscriptionPopupEarly is on; then it is locked if the
    /// mode or its map is not unlocked. Example: mode unlocked but map locked makes
    /// IsPlayerLevelUnlocked(ModeData) true, so the label shows the map's UnlockedLevel title. With
    /// the flag off the button stays interactable and StartBattle shows the subscription popup
    /// instead.
    /// </summary>
    public void LevelSelect(CurrentPlayingModes.PlayingMode playMode, bool changeParty = true)
    {
        _playMode = playMode;

        // An EnergyCost of 5 shows as "-5".
        _energyCost.text = "-" + _playMode.ModeData.EnergyCost.ToString();
        _battleButton.gameObject.SetActive(true);

        var isLocked = HideSubscriptionPopupEarly && (!App.UserProfile.IsPlayerLevelUnlocked(_playMode.ModeData) ||
            (_playMode.PlayData != null && _playMode.PlayData.MapSceneData != null && !App.UserProfile.IsPlayerLevelUnlocked(_playMode.PlayData.MapSceneData)));

        _battleButton.interactable = !isLocked;
        _battleButtonLocked.gameObject.SetActive(isLocked);

        if (isLocked)
            _battleButtonLvlToUnlock.text = string.Format(_lvlToUnlockKey.GetLocalized(), App.UserProfile.IsPlayerLevelUnlocked(_playMode.ModeData)
                ? _playMode.PlayData.MapSceneData.UnlockedLevel.Title : _playMode.ModeData.UnlockedLevel.Title);

        _energyCost.gameObject.SetActive(true);
        // No cost is shown before the first battle or while energy is free; FindMatchNow likewise
        // skips the fake gas drop when Battles is 0.
        if (App.UserProfile.Stats.Battles == 0 || App.UserProfile.HasFreeEnergy)
        {
            _energyCost.gameObject.SetActive(false);
        }

        // Passing changeParty false refreshes this view without sending the map to the party on
        // the server.
        if (App.UserProfile.CurrentParty != null && changeParty)
        {
            StartCoroutine(UpdatePartyMap(_playMode));
        }
    }

    /// <summary>
    /// Sends the mode id and the map id, or UniqueId.Empty when there is no PlayData; a false
    /// result refreshes the party list through GetParties.
    /// </summary>
    private IEnumerator UpdatePartyMap(CurrentPlayingModes.PlayingMode modeData)
    {
        var result = App.UpdatePartyMap(App.UserProfile.CurrentParty.party, modeData.ModeData.UniqueId, modeData.PlayData == null ? UniqueId.Empty : modeData.PlayData.MapSceneId);
        yield return result;
        if (!result.Result)
        {
            _battleInvites.GetParties();
        }
    }

    /// <summary>
    /// Skips the level and readiness checks StartBattle makes and goes straight to the in-flight,
    /// energy and party matchmaking steps.
    /// </summary>
    public void StartFriendlyBattleAnyway()
    {
        FindPartyMactchNow();
    }

    /// <summary>
    /// Read again on every call, so HideSubscriptionPopupEarly reflects the current remote value
    /// each time it is checked.
    /// </summary>
    static Config GetConfig()
    {
        return RemoteConfig.Get("HideSubscriptionPopupEarly", Config.Default);
    }

    bool HideSubscriptionPopupEarly => GetConfig().Enabled;

    /// <summary>
    /// In a party, a player for whom IsMemberOfParty is true readies up when energy allows, while
    /// the other player starts the party match only after level and readiness checks pass. Without
    /// a party, the mode and map levels are checked, then the improvements advisor, then FindMatch.
    /// </summary>
    public void StartBattle()
    {
        var gameScreenScreenManager = Utils.FindTypeTag<ScreenManager>();

        // Check if on battle party
        if (App.UserProfile.CurrentParty != null)
        {
            // Check if in Party
            if (App.UserProfile.IsMemberOfParty && (App.UserProfile.HasFreeEnergy ||
                App.UserProfile.Energy >= _playMode.ModeData.EnergyCost))
                ReadyUp();
            else
            {
                // Only reached by a member without free energy and below cost, so members in this
                // branch always get the out-of-energy popup.
                if ((App.UserProfile.IsMemberOfParty && App.UserProfile.Energy < _playMode.ModeData.EnergyCost))
                {
                    _outOfEnergyPopUp.OneBar = false;
                    gameScreenScreenManager.AppendWindow(_outOfEnergyPopUp);
                }
                else if (!App.UserProfile.IsMemberOfParty)
                {
                    // The mode is checked with IsPartyLevelUnlocked and the map with
                    // IsPlayerLevelUnlocked; failing either raises _partyMemberNotEnoughLevel.
                    if (App.UserProfile.IsPartyLevelUnlocked(_playMode.ModeData))
                    {
                        if(_playMode.PlayData != null && _playMode.PlayData.MapSceneData != null && !App.UserProfile.IsPlayerLevelUnlocked(_playMode.PlayData.MapSceneData))
                        {
                            _partyMemberNotEnoughLevel.Invoke();
                        }
                        else
                        {
                            // One member with ready false is enough to block the match and raise
                            // _notAllMembersReady; StartFriendlyBattleAnyway can start it
                            // regardless.
                            var notReadyPlayer = App.UserProfile.CurrentParty.members.Find(x => x.ready == false);
                            if (notReadyPlayer != null)
                            {
                                _notAllMembersReady.Invoke();
                            }
                            else
                            {
                                FindPartyMactchNow();
                            }
                        }
                    }
                    else
                    {
                        _partyMemberNotEnoughLevel.Invoke();
                    }                    
                }
            }
        }
        else
        {
            // Check Level
            if (App.UserProfile.IsPlayerLevelUnlocked(_playMode.ModeData))
            {
                // Map locked for a solo player: the popup appears only when the flag is off; with
                // it on, LevelSelect has already made the button non-interactable for this case.
                if (_playMode.PlayData != null && _playMode.PlayData.MapSceneData != null && !App.UserProfile.IsPlayerLevelUnlocked(_playMode.PlayData.MapSceneData))
                {
                    if (!HideSubscriptionPopupEarly)
                    {
                        _screenManager.AppendWindow(_subscriptionPopup);
                        _subscriptionPopup.Init(SubscriptionOfferPopUp.PopUpType.Maps, "LevelSelect", _playMode.PlayData.MapSceneData.UnlockedLevel);
                    }
                }
                else
                {
                    // A true return from the advisor stops matchmaking for this press.
                    if (!_improvementsManager.AdviseBeforeBattle())
                    {
                        FindMatch(_playMode);
                    }
                }
            }
            else
            {
                // Mode itself locked: same flag rule as the locked-map case, but the popup is set
                // up with the mode's unlock level.
                if (!HideSubscriptionPopupEarly)
                {
                    _screenManager.AppendWindow(_subscriptionPopup);
                    _subscriptionPopup.Init(SubscriptionOfferPopUp.PopUpType.Maps, "LevelSelect", _playMode.ModeData.UnlockedLevel);
                }
            }
        }
    }

    /// <summary>
    /// Free energy bypasses the cost. Example: Energy 3, cost 5, no free energy gives the
    /// out-of-energy popup; Energy 5 opens the connecting window and calls FindMatchNow.
    /// </summary>
    private void FindMatch(CurrentPlayingModes.PlayingMode data)
    {
        var gameScreenScreenManager = Utils.FindTypeTag<ScreenManager>();
        if (App.UserProfile.Energy < data.ModeData.EnergyCost && !App.UserProfile.HasFreeEnergy)
        {
            _outOfEnergyPopUp.OneBar = false;
            gameScreenScreenManager.AppendWindow(_outOfEnergyPopUp);
        }
        else
        {
            gameScreenScreenManager.AppendWindow(_connectingWindow);
            FindMatchNow(data);
        }
    }

    /// <summary>
    /// The gas bar is dropped locally before the server confirms, but only after the first battle,
    /// and LastPlay is stored before the battle controller is asked to find a match.
    /// </summary>
    private void FindMatchNow(CurrentPlayingModes.PlayingMode data)
    {
        //Fake Save Energy (Like we aldready spend and we see the gas bar drop before the server sync.
        if (App.UserProfile.Stats.Battles > 0)
            _gasBar.FakeEnergyChanged(data.ModeData);
        App.UserProfile.LastPlay = data;

        _startBattleController.OnFindMatch(data);
    }

    /// <summary>
    /// Returns silently while a party request is in flight, then applies the same energy rule as
    /// FindMatch using _playMode; unlike the solo path it neither fakes the gas drop nor sets
    /// LastPlay.
    /// </summary>
    private void FindPartyMactchNow()
    {
        if (_leaving || _readying || _inviting)
        {
            return;
        }
        var gameScreenScreenManager = Utils.FindTypeTag<ScreenManager>();
        if (App.UserProfile.Energy < _playMode.ModeData.EnergyCost && !App.UserProfile.HasFreeEnergy)
        {
            _outOfEnergyPopUp.OneBar = false;
            gameScreenScreenManager.AppendWindow(_outOfEnergyPopUp);
        }
        else
        {
            gameScreenScreenManager.AppendWindow(_connectingWindow);
            _startBattleController.FindPartyMatchNow(_playMode);
        }
    }


    /// <summary>
    /// A player whose Rank is App.Ranks[0] gets App.RefilEnergy instead of a purchase;
    /// BuyFreeEnergyPack always goes through the store.
    /// </summary>
    public void BuyEnergyPack(PackItemData pack)
    {
        if (App.UserProfile.Rank == App.Ranks[0])
            App.RefilEnergy();
        else
            StartCoroutine(BuyPackTask(pack));
    }

    public void BuyFreeEnergyPack(PackItemData pack)
    {
        StartCoroutine(BuyPackTask(pack));
    }

    /// <summary>
    /// Buys with hard currency; on a faulted order it logs the exception message to analytics and
    /// raises both _purchaseFail and _purchaseEvent, and a successful order does nothing further
    /// here.
    /// </summary>
    IEnumerator BuyPackTask(PackItemData pack)
    {
        var order = App.Store.Buy(pack.CreatePackItem(), Store.Currency.Hard);
        yield return order;
        if (order.IsFaulted)
        {
            Analytics.ItemPurchased(order, false, order.Exception.Message);
            _purchaseFail.Invoke();
            _purchaseEvent.Invoke(order);
        }
    }

    /// <summary>
    /// RegisterEvents is tied to ServerSyncDone and also called at once when the App singleton and
    /// profile already exist, so profile events are hooked whether or not a sync has already
    /// happened.
    /// </summary>
    void Start()
    {
        foreach(var card in _equipCardItems)
        card.EventCardSelected += QuickEquiPressed;
        App.ServerSyncDone += RegisterEvents;
        _battleWindow.EventOnOpenTransitionFinished += SelectTab;
        if (Singleton<App>.IsValid && App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    /// <summary>
    /// Each handler is removed before being added, so repeated calls from Start and every
    /// ServerSyncDone leave one subscription each. It then refreshes the power-up panels and party
    /// UI and requests tournaments.
    /// </summary>
    private void RegisterEvents()
    {
        if (App.UserProfile != null)
        {
            App.UserProfile.ChestsTutorialDoneChanged -= PowerUpsTutorialChanged;
            App.UserProfile.ChestsTutorialDoneChanged += PowerUpsTutorialChanged;

            App.UserProfile.CurrentPartyChanged -= UpdatePartyUI;
            App.UserProfile.CurrentPartyChanged += UpdatePartyUI;

            App.UserProfile.ClanChanged -= UpdatePartyUI;
            App.UserProfile.ClanChanged += UpdatePartyUI;

            App.UserProfile.TournamentsUpdated -= TournamentsUpdated;
            App.UserProfile.TournamentsUpdated += TournamentsUpdated;

            _lockedPowerUpsPanel.SetActive(!App.UserProfile.ChestsTutorialDone);
            _tipText.SetActive(App.UserProfile.ChestsTutorialDone);
            // The power-ups panel needs more than one battle, i.e. Battles of 2 or more.
            _powerUpsPanel.SetActive(App.UserProfile.Stats.Battles > 1);
            // The locked text is the localized format string filled with the unlock level's title.
            _lockedPowerUps.text = string.Format(_lockedPowerUpsKey.GetLocalized(), _unlcokPowerUpsLevel.Title);
            UpdatePartyUI();

            App.UpdateTournaments();
        }
    }

    /// <summary>
    /// Shows the alert if any tournament has pendingAcknowledgeEnd; a null Tournaments hides it.
    /// </summary>
    private void TournamentsUpdated()
    {
        _tournamentAlert.SetActive(App.UserProfile.Tournaments != null &&
            App.UserProfile.Tournaments.tournaments.Exists(x => x.pendingAcknowledgeEnd));
    }
    
    private void PowerUpsTutorialChanged()
    {
        _lockedPowerUpsPanel.SetActive(!App.UserProfile.ChestsTutorialDone);
        _tipText.SetActive(App.UserProfile.ChestsTutorialDone);
        _powerUpsPanel.SetActive(App.UserProfile.Stats.Battles > 1);
    }

    /// <summary>
    /// Profile handlers are removed only while the App singleton is valid and has a profile.
    /// </summary>
    void OnDestroy()
    {
        foreach (var card in _equipCardItems)
            card.EventCardSelected -= QuickEquiPressed;
        App.ServerSyncDone -= RegisterEvents;
        _battleWindow.EventOnOpenTransitionFinished -= SelectTab;
        
        if (Singleton<App>.IsValid && App.UserProfile != null)
        {
            App.UserProfile.ChestsTutorialDoneChanged -= PowerUpsTutorialChanged;
            App.UserProfile.CurrentPartyChanged -= UpdatePartyUI;
            App.UserProfile.ClanChanged -= UpdatePartyUI;
            App.UserProfile.TournamentsUpdated -= TournamentsUpdated;
        }
    }

    private void QuickEquiPressed(EquipCardItem cardItem)
    {
        _quickEquipPopUp.SetUp(cardItem.Slot);
        _screenManager.ShowScreen(powerUpScreen);
    }

    /// <summary>
    /// Highlights the card whose Slot equals slot and clears all others; a slot no card has clears
    /// every highlight.
    /// </summary>
    public void ShowHighlight( int slot)
    {
        foreach (var card in _equipCardItems)
        {
           card.ShowHighlight( card.Slot == slot);
        }
    }

    /// <summary>
    /// Redraws everything that depends on the party and clan: the clan battle button, the invite or
    /// blocked panels, the leave button, the battle button's text and interactable state, and each
    /// member slot.
    /// </summary>
    private void UpdatePartyUI()
    {
        // Clan Normal / Battle Clan
        _clanBattleButton.SetActive((App.ClanWar != null && App.ClanWar.valid && App.ClanWar.ClanBattleCount < App.SyncBattleConfig.maxBattles));

        if(EventPartyMapChanged != null)
            EventPartyMapChanged.Invoke();

        // No party: the invite panel needs a clan, otherwise the blocked panel shows, and the
        // battle button returns to battle text and is interactable.
        if (App.UserProfile.CurrentParty == null)
        {
            if (App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
            {
                _blockedInvitePanel.SetActive(true);
                _invitePanel.SetActive(false);
            }
            else
            {
                _blockedInvitePanel.SetActive(false);
                _invitePanel.SetActive(true);
            }
            _partyPanel.SetActive(false);
            _leavePartyButton.gameObject.SetActive(false);
            _battleButtonText.text = _battleKey.GetLocalized();
            _battleButton.interactable = true;
            _readyUpTip.SetActive(false);
        }
        else // Check and change settings for present party
        {
            // Having a party forces the battle tab; a player with no clan leaves and the party is
            // cleared locally.
            BattleSelected();
            if (App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
            {
                LeaveParty();
                App.UserProfile.CurrentParty = null;
            }
            else
            {
                _invitePanel.SetActive(false);
                _partyPanel.SetActive(true);
                _blockedInvitePanel.SetActive(false);
                _leavePartyButton.gameObject.SetActive(true);
                _clanBattleButton.SetActive(false);

                // A player for whom IsMemberOfParty is true sees ready text, anyone else the
                // battle text.
                if (App.UserProfile.IsMemberOfParty)
                    _battleButtonText.text = _readyKey.GetLocalized();
                else
                    _battleButtonText.text = _battleKey.GetLocalized();
                // Slot i mirrors members[i]; with 2 members and 4 slots, slots 0 and 1 are filled
                // and slots 2 and 3 become Waiting with transparent images.
                for (var i = 0; i < _partyMembers.Length; i++)
                {
                    if (i < App.UserProfile.CurrentParty.members.Count)
                    {
                        _partyMembers[i].status =
                            App.UserProfile.CurrentParty.members[i].ready
                                ? PlayerStatus.Ready
                                : PlayerStatus.NotReady;
                        _partyMembers[i].name.text = App.UserProfile.CurrentParty.members[i].name;
                        _partyMembers[i].publicId = App.UserProfile.CurrentParty.members[i].publicId;

                        // Each of the three battleDeck entries is nullable; an empty entry gives
                        // null card data, and null card data clears the sprite and sets alpha 0 so
                        // the image disappears.
                        var power1 = App.UserProfile.CurrentParty.members[i].battleDeck[0].HasValue ? App.NetworkManager.GetPowerUpCardData(App.UserProfile.CurrentParty.members[i].battleDeck[0].Value) : null;
                        var power2 = App.UserProfile.CurrentParty.members[i].battleDeck[1].HasValue ? App.NetworkManager.GetPowerUpCardData(App.UserProfile.CurrentParty.members[i].battleDeck[1].Value) : null;
                        var power3 = App.UserProfile.CurrentParty.members[i].battleDeck[2].HasValue ? App.NetworkManager.GetPowerUpCardData(App.UserProfile.CurrentParty.members[i].battleDeck[2].Value) : null;

                        _partyMembers[i].powerUp1.sprite = power1 != null ? power1.Thumbnail : null;
                        _partyMembers[i].powerUp1.color = power1 != null ? Color.white : new Color(1, 1, 1, 0);

                        _partyMembers[i].powerUp2.sprite = power2 != null ? power2.Thumbnail : null;
                        _partyMembers[i].powerUp2.color = power2 != null ? Color.white : new Color(1, 1, 1, 0);

                        _partyMembers[i].powerUp3.sprite = power3 != null ? power3.Thumbnail : null;
                        _partyMembers[i].powerUp3.color = power3 != null ? Color.white : new Color(1, 1, 1, 0);

                        _partyMembers[i].rank.sprite = App.Ranks.Get(App.UserProfile.CurrentParty.members[i].rankId, App.Ranks[0]).Sprite;
                        _partyMembers[i].rank.color = Color.white;
                    }
                    else
                    {
                        _partyMembers[i].status = PlayerStatus.Waiting;
                        _partyMembers[i].publicId = UniqueId.Empty;
                        _partyMembers[i].name.text = string.Empty;
                        _partyMembers[i].powerUp1.sprite = null;
                        _partyMembers[i].powerUp1.color = new Color(1, 1, 1, 0);
                        _partyMembers[i].powerUp2.sprite = null;
                        _partyMembers[i].powerUp2.color = new Color(1, 1, 1, 0);
                        _partyMembers[i].powerUp3.sprite = null;
                        _partyMembers[i].powerUp3.color = new Color(1, 1, 1, 0);
                        _partyMembers[i].rank.sprite = null;
                        _partyMembers[i].rank.color = new Color(1, 1, 1, 0);
                    }
                    // Only the player's own slot affects the button: NotReady enables it and shows
                    // the ready tip, Ready disables it and hides the tip.
                    switch(_partyMembers[i].status)
                    {
                        case PlayerStatus.Waiting:
                            _partyMembers[i].statusText.text = _waitingLocalizationKey.GetLocalized();
                            _partyMembers[i].statusText.color = _waitingColor;
                            _partyMembers[i].profileImage.color = _waitingColor;
                            break;
                        case PlayerStatus.NotReady:
                            _partyMembers[i].statusText.text = _notReadyLocalizationKey.GetLocalized();
                            _partyMembers[i].statusText.color = _notReadyColor;
                            _partyMembers[i].profileImage.color = _notReadyColor;
                            if (App.UserProfile.IsMemberOfParty && App.UserProfile.PublicId == _partyMembers[i].publicId)
                            {
                                _battleButton.interactable = true;
                                _readyUpTip.SetActive(true);
                            }
                            break;
                        case PlayerStatus.Ready:
                            // Slot 0 shows the leader text instead of the ready text when Ready.
                            _partyMembers[i].statusText.text = i == 0 ? _leaderLocalizationKey.GetLocalized() : _readyLocalizationKey.GetLocalized();
                            _partyMembers[i].statusText.color = _readyColor;
                            _partyMembers[i].profileImage.color = _readyColor;
                            if (App.UserProfile.IsMemberOfParty && App.UserProfile.PublicId == _partyMembers[i].publicId)
                            {
                                _battleButton.interactable = false;
                                _readyUpTip.SetActive(false);
                            }

                            break;
                    }
                    // Runs on the first iteration, so it overrides slot 0's own switch result,
                    // while later slots can still change the button and tip.
                    if (i == 0)
                    {
                        _battleButton.interactable = true;
                        _readyUpTip.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns while a party request is in flight; unlike ReadyUp and FindMatch this energy check
    /// has no free-energy exception, and without a clan nothing happens.
    /// </summary>
    public void InviteParty()
    {
        if (_leaving || _readying || _inviting)
        {
            return;
        }

        if (App.UserProfile.Energy < _playMode.ModeData.EnergyCost)
        {
            var gameScreenScreenManager = Utils.FindTypeTag<ScreenManager>();
            _outOfEnergyPopUp.OneBar = false;
            gameScreenScreenManager.AppendWindow(_outOfEnergyPopUp);
        }
        else if (App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null)
        {
            StartCoroutine(CreateFriendlyBattleParty());
        }
    }

    /// <summary>
    /// Disables the invite button while waiting. On an unsuccessful reply, a mismatch resyncs the
    /// server, a "Dynamic Config" error raises the maintenance event, a BotFlag error runs bot
    /// verification whose callback calls InviteParty again, and any other error refreshes the party
    /// list. A faulted request only restores the flag and button.
    /// </summary>
    IEnumerator CreateFriendlyBattleParty()
    {
        _inviting = true;
        _inviteButton.enabled = false;

        Analytics.CreateParty();

        var result = App.CreateFriendlyBattleParty(App.UserProfile.ClanId, _defaultPartyMap.ModeId, UniqueId.Empty);
        yield return result;
        if (!result.IsFaulted)
        {
            if (!result.Result.successful)
            {
                if (result.Result.error != null && result.Result.error.IsMismatch())
                {
                    App.ResyncServer();
                }
                else if (result.Result.error != null && result.Result.error.HasError("Dynamic Config"))
                {
                    _friendlyBattleMaintanence.Invoke();
                }
                else if (result.Result.error != null && result.Result.error.HasCustomError(HandlerErrorCode.BotFlag))
                {
                    _botDetector.VerifyPlayer(() => { InviteParty(); });
                }
                else
                {
                    _battleInvites.GetParties();
                }
            }
        }
        _inviting = false;
        _inviteButton.enabled = true;
    }

    /// <summary>
    /// Same in-flight and energy rules as FindPartyMactchNow, but it starts the ready request
    /// instead of matchmaking.
    /// </summary>
    void ReadyUp()
    {
        if (_leaving || _readying || _inviting)
        {
            return;
        }

        if (App.UserProfile.Energy < _playMode.ModeData.EnergyCost && !App.UserProfile.HasFreeEnergy)
        {
            var gameScreenScreenManager = Utils.FindTypeTag<ScreenManager>();
            _outOfEnergyPopUp.OneBar = false;
            gameScreenScreenManager.AppendWindow(_outOfEnergyPopUp);
        }
        else
        {
             StartCoroutine(ReadyOnFriendlyBattleParty());
        }
    }

    /// <summary>
    /// With no current party it refreshes the party list and stops; otherwise a false result from
    /// the ready request also refreshes the list before the flag and button are restored.
    /// </summary>
    IEnumerator ReadyOnFriendlyBattleParty()
    {
        _readying = true;
        _battleButton.enabled = false;

        if (App.UserProfile.CurrentParty == null)
        {
            _battleInvites.GetParties();
            yield break;
        }


        var result = App.ReadyOnFriendlyBattleParty(App.UserProfile.CurrentParty.party);
        yield return result;
        if (!result.IsFaulted)
        {
            if (!result.Result)
            {
                _battleInvites.GetParties();
            }
        }
        _readying = false;
        _battleButton.enabled = true;
    }

    /// <summary>
    /// Returns while another party request is in flight, so a leave triggered from UpdatePartyUI
    /// can be skipped.
    /// </summary>
    public void LeaveParty()
    {
        if (_leaving || _readying || _inviting)
        {
            return;
        }

         StartCoroutine(LeaveFriendlyBattleParty());
    }

    /// <summary>
    /// Mirrors ReadyOnFriendlyBattleParty: no party refreshes the list and stops, a false result
    /// refreshes the list, and the button is re-enabled after the request.
    /// </summary>
    IEnumerator LeaveFriendlyBattleParty()
    {
        _leaving = true;
        _leavePartyButton.enabled = false;

        if (App.UserProfile.CurrentParty == null)
        {
            _battleInvites.GetParties();
            yield break;
        }


        var result = App.LeaveFriendlyBattleParty(App.UserProfile.CurrentParty.party, App.UserProfile.ClanId);
        yield return result;
        if (!result.IsFaulted)
        {
            if (!result.Result)
            {
                _battleInvites.GetParties();
            }
        }
        _leaving = false;
        _leavePartyButton.enabled = true;
    }

    /// <summary>
    /// Each is true while its coroutine waits on the server; InviteParty, ReadyUp, LeaveParty and
    /// FindPartyMactchNow return early while any of the three is set.
    /// </summary>
    private bool _inviting;
    private bool _leaving;
    private bool _readying;

    /// <summary>
    /// Each tab's button is shown only while the other tab is active, and the On marker shows the
    /// active tab.
    /// </summary>
    public void BattleSelected()
    {
        _levelListWindow.gameObject.SetActive(true);
        _tournamentList.gameObject.SetActive(false);
        _battlePanel.SetActive(true);
        _tournamentPanel.SetActive(false);
        _battleTabButton.SetActive(false);
        _tournamentTabButton.SetActive(true);
        _battleTabOn.SetActive(true);
        _tournamentTabOn.SetActive(false);
    }

    /// <summary>
    /// Needs at least one finished battle; while in a party it shows the party warning window and
    /// keeps the battle tab.
    /// </summary>
    public void TournamentSelected()
    {
        if (App.UserProfile.Stats.Battles < 1)
            return;

        if (App.UserProfile.CurrentParty != null)
            _screenManager.AppendWindow(_partyWarning);
        else
        {
            _levelListWindow.gameObject.SetActive(false);
            _tournamentList.gameObject.SetActive(true);
            _battlePanel.SetActive(false);
            _tournamentPanel.SetActive(true);
            _battleTabButton.SetActive(true);
            _tournamentTabButton.SetActive(false);
            _battleTabOn.SetActive(false);
            _tournamentTabOn.SetActive(true);
        }
    }

    public void JoinLobby()
    {
        StartCoroutine(JoinLobbyInternal());
    }

    /// <summary>
    /// Shows the sync battle lobby only when the request is not faulted and returns true; otherwise
    /// nothing changes.
    /// </summary>
    IEnumerator JoinLobbyInternal()
    {
        var response = App.JoinSyncBattleLobby();
        yield return response;

        if (!response.IsFaulted)
        {
            if (response.Result)
            {
                _screenManager.ShowScreen(_screenManager.SyncBattleLobbyScreen);
            }
        }        
    }
}
