/*
 * Runs the in-battle HUD: Awake reads the user profile to set up the power-up card buttons, the
 * first-battle tutorials and reward hooks, and the battle and network code then pushes state in
 * through the public methods, such as energy bars keyed by user id, match time, team scores,
 * respawn countdown, flags and chat. Update polls every frame for a dropped connection and steps
 * the local damage trail, the energy-bar draw order, the chat cooldown, the flag-tip timer and the
 * alive count. SetGameRules must run before UpdateGameTime, LeaveGame or ShowTimeOut, because
 * those read _gameRules without a null check. SetLocalPlayer fixes the id and team that scores,
 * colours and chat are judged against. Every exit goes through the GoToMenus coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TankNetwork;
using BRIBEVEL.Modules;

public class GameHud : MonoBehaviour
{
    /// <summary>
    /// Raised by LeaveGame just before Exit starts the return to menus. OnDestroy clears it when
    /// the App singleton is still valid.
    /// </summary>
    public event Action PlayerWithdrewBattle;

    [SerializeField]
    private Canvas _canvas;

    [SerializeField]
    private Canvas _inputCanvas;

    [SerializeField]
    private Canvas _energyCanvas;

    [SerializeField]
    private Text _pingText;

    [SerializeField]
    private TextFeed _killFeed;
    [SerializeField]
    private TextFeed _joinLeftFeed;
    [SerializeField]
    private Animator _hitEffect;
    [SerializeField]
    private Animator _hitDirEffect;
    [SerializeField]
    private SightAim _sightAim;


    [SerializeField]
    private GameObject _energyBarCanvas;
    [SerializeField]
    private EnergyBar _energyBar;


    [SerializeField]
    private Slider _localPlayerEnergyBar;
    [SerializeField]
    private Slider _localPlayerEnergyBarEffect;
    [SerializeField]
    private Animator _playerDamageAnimator;
    [SerializeField]
    private AnimationClip _playerDamageAnimation;
    [SerializeField]
    private AnimationClip _playerHealthPickUpAnimation;
    [SerializeField]
    private Text _playerDamageText;
    [SerializeField]
    private Text _localPlayerName;
    [SerializeField]
    private Text _respawnCountDownText;


    [SerializeField]
    private GameObject _sightAimFixed;
    [SerializeField]
    private Image[] _reloadImage;
    [SerializeField]
    private Text _gameTime;

    [SerializeField]
    private Text _gameTimeAlert;
    [SerializeField]
    private Text _gameTimeAlertLabel;
    [SerializeField]
    private Animator _gameTimeAnimator;
    [SerializeField]
    private AnimationClip _gameTimeAnimation;

    [SerializeField]
    private GameObject _gameTimePanel;
    [SerializeField]
    private GameObject _gameTimeScoreButton;
    [SerializeField]
    private GameObject _gameTimeChatButton;
    [SerializeField]
    private GameObject _teamScorePanel;
    [SerializeField]
    private GameObject _scopeButton;

    [SerializeField]
    private Text _teamAScore;
    [SerializeField]
    private Text _teamBScore;

    [SerializeField]
    private MachResultScreen _timeoutScreen;
    [SerializeField]
    private BattleResultsWindow _battleRewardWindow;
    [SerializeField]
    private TutorialRewardWindow _tutorialRewardWindow;
    [SerializeField]
    private TutorialRewardWindow _tutorialBattleRewardWindow;
    [SerializeField]
    private GameObject _errorPopup;
    [SerializeField]
    private GameObject _laeveGamePopup;

    [SerializeField]
    private Image _networkStatus;

    [SerializeField]
    private Image _shotButton;
    [SerializeField]
    private Color _bulletEnabled;
    [SerializeField]
    private Color _bulletDisabled;
    [SerializeField]
    private Color _loadedColor;
    [SerializeField]
    private Color _reloadingColor;
    [SerializeField]
    private PowerUpPanel _powerUpPanel;
    [SerializeField]
    private GameObject _reloadWarning;

    [SerializeField]
    Text _zoomText;
    [SerializeField]
    Image _scopeMask;
    [SerializeField]
    Image _scopeOutHint;
    [SerializeField]
    GameObject _scoreButton;
    [SerializeField]
    GameObject _pauseButton;

    [SerializeField]
    ScoresWindow _scoresWindow;

    [SerializeField]
    LocalizationKey _msString;
    [SerializeField]
    LocalizationKey _killFeedLineString;
    [SerializeField]
    LocalizationKey _JoinFeedLineString;
    [SerializeField]
    LocalizationKey _LeftFeedLineString;

    [SerializeField]
    private List<PowerUpCardButton> _powerUpCardButtons;

    [SerializeField]
    private GameplayBattleDeck _battleDeck;

    /// <summary>
    /// Stays -1 until SetLocalPlayer runs. It keys the local energy bar, the local tank lookups and
    /// outgoing chat messages.
    /// </summary>
    private short _localPlayerId = -1;

    /// <summary>
    /// One bar per user id. CreateEnergyBar fills it, RemoveEnergyBar destroys and removes an
    /// entry, and Update re-sorts the bars' canvases every frame.
    /// </summary>
    private Dictionary<short, EnergyBar> _energyBars;
    /// <summary>
    /// Starts true and flips to false the first time Update sees the online network go inactive, so
    /// LostConnection runs at most once.
    /// </summary>
    private bool _connected;
    private TankNetworkManager _networkManager;

    private GameRulesInfo _gameRules;
    /// <summary>
    /// Cleared by LeaveGame and ShowTimeOut, so a disconnect after the player left or the match
    /// ended raises no error popup.
    /// </summary>
    private bool _playing;
    public GameTeam LocalPlayerTeam { get { return _localPlayerTeam; } }
    public short LocalPlayerId { get { return _localPlayerId; } }

    [SerializeField]
    GameObject _scopeTutorial;
    
    private GameTeam _localPlayerTeam;
    /// <summary>
    /// Scores from the local player's side, as mapped by UpdateTeamsScore. They are later handed to
    /// the timeout screen.
    /// </summary>
    private int _alliesScore;
    private int _enemiesScore;
    /// <summary>
    /// Seconds left in the trailing animation of the local energy bar. UpdateEnergyBar sets it to 3
    /// after damage and to 1 after a heal, and Update counts it down.
    /// </summary>
    private float _energyBarEffectDelay;

    /// <summary>
    /// Ensures the outro music starts only once per HUD, even though UpdateGameTime reports many
    /// times at or below 12.
    /// </summary>
    private bool _playedEndSong;
    /// <summary>
    /// True only when the profile has zero battles recorded, so the reload warning appears only in
    /// the first battle.
    /// </summary>
    private bool _shouldShowReloadWarning = false;

    private List<PowerUpMinimapIcon.PowerUpMinimapIconData> _minimapIcons;
    public List<PowerUpMinimapIcon.PowerUpMinimapIconData> MinimapIcons { get { return _minimapIcons; } }

    public BattleAudio Audio { get { return _battleAudio; } }
    public Dictionary<short, EnergyBar> EnergyBars { get { return _energyBars; } }

    [SerializeField] private List<GameObject> _disableOnEndGame;

    [SerializeField]
    private AccoladesManager _accoladesManager;

    [SerializeField]
    private SpectatorController _spectatorController;

    [SerializeField]
    private GameObject _joystick;

    [SerializeField]
    private GameObject _localLifeBar;

    [SerializeField]
    private GameObject _nextSpectatorButton;

    [SerializeField]
    private GameObject _prevSpectatorButton;

    [SerializeField]
    private GameObject _spectatorUI;

    [SerializeField]
    private Text _spectatingNickname;

    [SerializeField]
    private List<InGameChatMessageItem> _chatMessageItems;

    [SerializeField]
    private TextFeed _chatFeed;
    [SerializeField]
    private Image _blockChatButton;
    [SerializeField]
    private Button _chatButton;
    [SerializeField]
    private ChatPanelWindow _chatPanelWindow;

    /// <summary>
    /// Length of the chat cooldown. It is the divisor for the cooldown fill and is replaced by the
    /// chat controller's value in SetupChat.
    /// </summary>
    float _msgTimeStepInSec = 1f;
    /// <summary>
    /// Seconds until the next chat message is allowed. SendMessage sets it from the chat controller
    /// and Update counts it down to 0.
    /// </summary>
    float _timeToNextMsg;

    private InGameChatController _inGameChat;

    [SerializeField]
    private BattleAudio _battleAudio;

    [SerializeField]
    private PowerUpPlacement _powerUpPlacement;

    [SerializeField]
    private GameObject _hudPanel;
    [SerializeField]
    private GameObject _waitingOnPlayersPanel;
    [SerializeField]
    private GameObject _tournamentWaitingPanel;
    [SerializeField]
    private GameObject _clanWarSyncBattleWaitingPanel;
    [SerializeField]
    private BadgeItemUI _clanBadge;
    [SerializeField]
    private BadgeItemUI _opponentBadge;
    [SerializeField]
    private Text _clanName;
    [SerializeField]
    private Text _opponentName;
    [SerializeField]
    private Text _startsIn;
    [SerializeField]
    private Text _tournamentTitle;
    [SerializeField]
    private Text _tournamentTip;
    [SerializeField]
    private LocalizationKey _tournamentTipKey;
    [SerializeField]
    private Image _tournamentIcon;
    [SerializeField]
    private LocalizationKey _matchStartsIn;
    [SerializeField]
    private TournamentFeedBack _tournamentFeedback;

    [SerializeField]
    private GameObject _flagsPanel;
    [SerializeField]
    private GameObject _localTeamFlag;
    [SerializeField]
    private GameObject _localTeamEnemyFlag;
    [SerializeField]
    private GameObject _enemyTeamFlag;
    [SerializeField]
    private GameObject _enemyTeamLocalFlag;
    [SerializeField]
    private GameObject _recoverFlagTip;
    /// <summary>
    /// Refreshed to 0.25 by each RecoverFlagTipState call. Update hides the tip once it runs out.
    /// </summary>
    float _recoverTipTimer;

    [SerializeField]
    private GameObject _alivePanel;
    [SerializeField]
    private Text _aliveText;
    [SerializeField]
    private LocalizationKey _aliveKey;
    [SerializeField]
    private GameObject[] _teamAliveText;

    /// <summary>
    /// Builds HUD state once per battle scene. It assumes App.NetworkManager already exists,
    /// because Update and most public methods dereference it.
    /// </summary>
    private void Awake()
    {
        _networkManager = App.NetworkManager;

        _energyBars = new Dictionary<short, EnergyBar>();
        _connected = true;
        _playing = true;

        HideBattleStatus();
        HideGameTime();

        UpdateTeamsScore(0, 0);

        // The ping text is hidden on WebGL and PS4. SetPing still recolours the network-status
        // image there but does not write the text.
        _pingText.gameObject.SetActive(Application.platform != RuntimePlatform.WebGLPlayer && Application.platform != RuntimePlatform.PS4);

        if ( App.UserProfile != null )
        {
            // These profile subscriptions outlive the HUD unless OnDestroy removes them.
            App.UserProfile.PlayerLevelChanged += _battleRewardWindow.LeveledUp;
            App.UserProfile.RankChanged += _battleRewardWindow.RankedUp;

            // A player with no recorded battles gets the reload warning whenever the gun is not
            // loaded.
            _shouldShowReloadWarning = App.UserProfile.Stats.Battles == 0;

            if(App.UserProfile.BattleDeck != null)
            {
                // Records whether any of the first three deck slots holds a card. If all three are
                // null the whole deck UI is hidden. Slots 0 to 2 map directly to
                // _powerUpCardButtons 0 to 2, so both collections need at least three entries.
                bool cardSet = false;
                if(App.UserProfile.BattleDeck[0] != null)
                {
                    cardSet = true;
                    _powerUpCardButtons[0].Init(App.UserProfile.BattleDeck[0]);
                    _powerUpCardButtons[0].EventActivated += ActivateCardPowerUp;
                }
                else
                {
                    _powerUpCardButtons[0].Disable();
                }
                if(App.UserProfile.BattleDeck[1] != null)
                {
                    cardSet = true;
                    _powerUpCardButtons[1].Init(App.UserProfile.BattleDeck[1]);
                    _powerUpCardButtons[1].EventActivated += ActivateCardPowerUp;
                }
                else
                {
                    _powerUpCardButtons[1].Disable();
                }
                if(App.UserProfile.BattleDeck[2] != null)
                {
                    cardSet = true;
                    _powerUpCardButtons[2].Init(App.UserProfile.BattleDeck[2]);
                    _powerUpCardButtons[2].EventActivated += ActivateCardPowerUp;
                }
                else
                {
                    _powerUpCardButtons[2].Disable();
                }

                if(!cardSet)
                {
                    _battleDeck.gameObject.SetActive(false);
                }
            }
            else
            {
                _battleDeck.gameObject.SetActive(false);
            }

            // Waits for the loading screen to close before the deck is collapsed. It starts only
            // when a profile exists, which OnLoadingBarCompleted depends on.
            StartCoroutine(CheckLoadingCompleted());

            // This runs after the card check and also hides the deck while the chests tutorial is
            // not done, so a deck hidden above stays hidden.
            if (!App.UserProfile.ChestsTutorialDone)
            {
                _battleDeck.gameObject.SetActive(false);
            }
        }

        // Created unconditionally, so CreatePowerUpIcon and the MinimapIcons reader never see null
        // after Awake.
        _minimapIcons = new List<PowerUpMinimapIcon.PowerUpMinimapIconData>();

        if( null != App.UserProfile )
        {
            // The scope tutorial appears 20 seconds in, only for a player who finished the
            // tutorial but has zero battles.
            if ( App.UserProfile.TutorialDone )
            {
                if ( App.UserProfile.Stats.Battles == 0 )
                {
                    StartCoroutine(StartScopeTutorial());
                }
            }
        }
        
        // Fills the tournament title and icon early. SetUpWaitingPanel may overwrite them with
        // mode-specific values.
        if(_networkManager.Tournament != null)
        {
            _tournamentTitle.text = _networkManager.Tournament.Title;
            _tournamentIcon.sprite = _networkManager.Tournament.Thumbnail;
        }

    }

    IEnumerator StartScopeTutorial()
    {
        yield return new WaitForSeconds ( 20f );
        _scopeTutorial.SetActive(true);
    }

    /// <summary>
    /// Polls once per frame while the tagged Loading object stays active in the hierarchy. If no
    /// such object is found, it completes on the first step.
    /// </summary>
    private IEnumerator CheckLoadingCompleted()
    {
        Loading loading = Utils.FindTypeTag<Loading>();
        if ( loading )
        {
            while ( loading.gameObject.activeInHierarchy )
            {
                yield return null;
            }
        }

        // The deck is closed here rather than in Awake so the collapse happens after the loading
        // screen has gone.
        OnLoadingBarCompleted();
    }

    /// <summary>
    /// Until this runs, SendMessage does nothing and no incoming messages reach the feed. Each
    /// preset message button gets its text from the controller and is wired to SendMessage.
    /// </summary>
    public void SetupChat(InGameChatController chatController)
    {
        _inGameChat = chatController;

        _inGameChat.EventOnReceivedMessage += NewInGameMessage;

        foreach(InGameChatMessageItem item in _chatMessageItems)
        {
            item.Setup(_inGameChat.GetMessageFromType(item.MsgType));
            item.EventSendMessage += SendMessage;
        }

        _msgTimeStepInSec = _inGameChat.MessageTimeStepInSec;
    }

    /// <summary>
    /// Hides the scores window, timer, sight and respawn state, and every energy bar, without
    /// destroying any bar.
    /// </summary>
    public void Hide()
    {
        HideBattleStatus();
        HideGameTime();
        HideSightAim();
        HideRespawnWindow();

        foreach (var e in _energyBars)
        {
            e.Value.Hide();
        }
    }

    /// <summary>
    /// The error popup stays hidden when App.UserKicked is set, and the leave popup is closed so
    /// the two never overlap.
    /// </summary>
    private void LostConnection()
    {
        if (_playing)
        {
            Debug.Log("connection lost");
            _errorPopup.SetActive(!App.UserKicked);
            _laeveGamePopup.SetActive(false);
            _battleAudio.PlayPopUpOpen();
        }
    }

    /// <summary>
    /// The open chat panel always closes first. When the scores window is open outside respawn
    /// mode, the leave popup is closed next, and otherwise the scores window is toggled. In any
    /// other state, Escape toggles the leave popup.
    /// </summary>
    public void HandleEscapeButton()
    {
        if (_scoresWindow.IsOpen && !_scoresWindow.IsRespawn )
        {
            if (_chatPanelWindow.IsOpen)
            {
                ChatButtonPressed();
            }
            else if (_laeveGamePopup.activeInHierarchy)
            {
                _laeveGamePopup.SetActive(false);
            }
            else
            {
                ToggleBattleStatus();
            }
        }
        else
        {
            if (_chatPanelWindow.IsOpen)
            {
                ChatButtonPressed();
            }
            else
            {
                _laeveGamePopup.SetActive(!_laeveGamePopup.activeInHierarchy);
            }
        }
    }


    
    /// <summary>
    /// Collapses the deck only if it is still active and at least one slot holds a card. A null
    /// BattleDeck leaves the deck inactive in Awake, so Any is never reached in that case.
    /// </summary>
    private void OnLoadingBarCompleted()
    {
        if (_battleDeck && _battleDeck.isActiveAndEnabled)
        {
            if (App.UserProfile.BattleDeck.Any(x => x != null))
            {
                _battleDeck.CloseDeckAtBattleStart();
            }
        }
    }

    private void Update()
    {
        
        // Offline matches never count as a lost connection, and _connected ensures the check fires
        // only once.
        if (_networkManager.OfflineMode == false && _networkManager.isNetworkActive == false && _connected)
        {
            _connected = false;
            LostConnection();
        }

        if (_energyBarEffectDelay > 0f)
        {
            _energyBarEffectDelay -= Time.deltaTime;

            // Skips the slide while delay % 3 is above 2. After damage, delay starts at 3, so the
            // trail holds still for about the first second and then eases. A heal sets delay to 1,
            // so the trail eases at once. Lerp weight is delay × 0.5, so at delay 2 the weight is
            // 1 and the trail keeps its value, and as the delay nears 0 it meets the real bar.
            if (_energyBarEffectDelay % 3f <= 2f)
            {
                _localPlayerEnergyBarEffect.value = Mathf.Lerp(_localPlayerEnergyBar.value, _localPlayerEnergyBarEffect.value, _energyBarEffectDelay * 0.5f);
            }
        }


        // Change the order of the energy bar depending on distance to the target, the longer the back
        var test = _energyBars.Values.ToList();
        // Ascending distance, so the nearest bar gets sortingOrder 0 and the i-th nearest gets −i,
        // drawing nearer bars over farther ones.
        test.Sort((x, y) =>
        {
            return x.Distance.CompareTo(y.Distance);
        });

        for (int i = 0; i < test.Count; i++)
        {
            test[i].Canvas.sortingOrder = -i;
        }

        // Fill is remaining time over the full step, for example 0.4 s left of a 1 s step gives
        // 0.4. When the cooldown reaches zero the overlay hides and chat is re-enabled.
        if(_timeToNextMsg > 0f )
        {
            _timeToNextMsg -= Time.deltaTime;
            _blockChatButton.fillAmount = _timeToNextMsg / _msgTimeStepInSec;
            if(_timeToNextMsg <= 0f)
            {
                _timeToNextMsg = 0f;
                _blockChatButton.gameObject.SetActive(false);
                _chatButton.interactable = true;
            }
        }

        if(_gameRules != null)
        {
            if(_gameRules.Mode == GameMode.CaptureTheFlag)
            {
                // The timer only runs while the tip is visible, so the tip hides 0.25 s after the
                // last RecoverFlagTipState call. Repeated calls keep it on screen.
                if(_recoverTipTimer > 0f && _recoverFlagTip.activeInHierarchy)
                {
                    _recoverTipTimer -= Time.deltaTime;
                    if(_recoverTipTimer <= 0f)
                    {
                        _recoverTipTimer = 0f;
                        _recoverFlagTip.SetActive(false);
                    }
                }
            }
            
            if(_gameRules.Mode == GameMode.LastManStanding)
            {
                // Counts living tanks every frame and writes the count into the {0} slot of the
                // localized alive text.
                var tankCount = _networkManager.SpawnedOnClient.Count(x => x.IsAlive);
                _aliveText.text = string.Format(_aliveKey.GetLocalized(), tankCount);
            }
        }
        
    }

    /// <summary>
    /// Returns to the subscription store through the shared disconnect path.
    /// </summary>
    public void ExitToSubscriptionStore()
    {
        StartCoroutine(GoToMenus(App.MenusScreen.SubscriptionStore));
    }

   /// <summary>
   /// Returns to the premium store through the shared disconnect path.
   /// </summary>
   public void ExitToPremiumStore()
    {
        StartCoroutine(GoToMenus(App.MenusScreen.PremiumStore));
    }

    /// <summary>
    /// Returns to the piggy bank screen through the shared disconnect path.
    /// </summary>
    public void ExitToPiggyBankPopUp()
    {
        StartCoroutine(GoToMenus(App.MenusScreen.PiggyBank));
    }

    /// <summary>
    /// Tournament matches return to the tournament screen, and all others return to the garage.
    /// </summary>
    public void Exit()
    {
        if(_networkManager.Tournament == null)
        {
            StartCoroutine(GoToMenus(App.MenusScreen.Garage));
        }
        else
        {
            StartCoroutine(GoToMenus(App.MenusScreen.TournamentScreen));
        }
    }

    /// <summary>
    /// Always stops the client before loading menus. A profile whose Id equals UniqueId.Empty is
    /// sent to the connection-required screen instead of the requested one.
    /// </summary>
    IEnumerator GoToMenus(App.MenusScreen screen)
    {
        // Disconnect from the server
        if (null != ClientScene.readyConnection)
        {
            // Destroy the player because it takes a while to load the garage scene and we want to delete the player before that
            ClientScene.RemovePlayer(0);

            // Waits 1.5 seconds between removing the player and stopping the client. This delay
            // only happens when a ready connection exists.
            yield return new WaitForSeconds(1.5f);
        }

        _networkManager.StopClient();

        if (App.UserProfile.Id == UniqueId.Empty)
        {
            App.GotoConnectionRequired();
        }
        else
        {
            App.GotoMenus(screen);
        }
    }

    /// <summary>
    /// Sends leave analytics only when the local tank is found. It then stops HUD play state,
    /// notifies listeners and exits.
    /// </summary>
    public void LeaveGame()
    {
        TankController tank = _networkManager.SpawnedOnClient.Find(x => x.UserId == LocalPlayerId);
        if (tank)
        {
            // Counts tanks, not points: team A on one side, and B together with None on the other.
            var viridianScore = _networkManager.SpawnedOnClient.Count(tc => tc.Team == GameTeam.A);
            var ambarScore = _networkManager.SpawnedOnClient.Count(tc => tc.Team == GameTeam.B || tc.Team == GameTeam.None);
            // Uses the time last passed to UpdateGameTime. The match clock counts down, so this is
            // TimeSeconds minus the last reported time.
            var remainingTime = _gameRules.TimeSeconds - _currentMatchTime;

            Analytics.LeaveGame(_gameRules.isTeams, viridianScore, ambarScore, tank, _networkManager.MatchInfo, _gameRules.Mode, _connected, remainingTime, _networkManager.PartyMembers, _networkManager.Tournament);
        }

        // Cleared before Exit so the disconnect that Exit causes does not open the error popup.
        _playing = false;

        if (PlayerWithdrewBattle != null)
        {
            PlayerWithdrewBattle();
        }
        Exit();
    }

    /// <summary>
    /// Ping colour bands: above 400 is red, 201 to 400 is yellow, and 200 or less is green. For
    /// example, 250 shows yellow.
    /// </summary>
    public void SetPing(int rrt)
    {
        if (Application.platform != RuntimePlatform.WebGLPlayer && Application.platform != RuntimePlatform.PS4)
        {
            _pingText.text = rrt + " " + _msString.GetLocalized();
        }

        if (rrt > 400)
        {
            _networkStatus.color = Color.red;
        }
        else if (rrt > 200)
        {
            _networkStatus.color = Color.yellow;
        }
        else
        {
            _networkStatus.color = Color.green;
        }
    }

    public void BattleLogHit(string who, string target)
    {
    }

    /// <summary>
    /// Unity may destroy the HUD after the App singleton during shutdown, so profile and loading
    /// access is guarded by IsValid.
    /// </summary>
    void OnDestroy()
    {
        // OnDestroy is issued after app is destroyed
        if (Framework.Singleton<App>.IsValid)
        {
            Loading loading = Utils.FindTypeTag<Loading>();
            if ( loading )
            {
                loading.LoadingBarCompleted -= OnLoadingBarCompleted;
            }

            // Those main menu delegates attached to the GameHud are not removed properly by Garage so we need to removed them them when destroying GameHud
            if (_battleRewardWindow && App.UserProfile != null )
            {
                App.UserProfile.PlayerLevelChanged -= _battleRewardWindow.LeveledUp;
                App.UserProfile.RankChanged -= _battleRewardWindow.RankedUp;
            }

            // Setting the event to null drops every subscriber at once.
            PlayerWithdrewBattle = null;
        }

        // Spectator cleanup runs even when the App is gone, because it touches only the HUD's own
        // reference.
        if(_spectatorController != null)
        {
            _spectatorController.EventSpectatorSelected -= SpectatorUpdated;

            _spectatorController.StopSpectating();
        }
    }

    /// <summary>
    /// Each name is coloured ally if its team matches the local team and enemy otherwise. The line
    /// reads killer, optional " + assister", the localized kill label at size 30, then the victim.
    /// The assist colour defaults to allies but only matters when an assister exists.
    /// </summary>
    public void BattleLogKilled(TankController who, TankController target, TankController assist = null)
    {
        string wColor;
        string tColor;
        string aColor = TeamsColor.AlliesHex;

        if (who.Team == _localPlayerTeam) wColor = TeamsColor.AlliesHex; else wColor = TeamsColor.EnemysHex;
        if (target.Team == _localPlayerTeam) tColor = TeamsColor.AlliesHex; else tColor = TeamsColor.EnemysHex;
        if (assist != null)
        {
            if (assist.Team == _localPlayerTeam) aColor = TeamsColor.AlliesHex; else aColor = TeamsColor.EnemysHex;
        }

        var assistString = assist != null ? (" + " + assist.UserProfile.Nickname) : string.Empty;

        _killFeed.AddLine(string.Format("<color=\"#{0}\">{1}</color>" +
            "<color=\"#{2}\">{3}</color>" +
            " <size=30>{4}</size> " +
            "<color=\"#{5}\">{6}</color>",
            wColor,
            who.UserProfile.Nickname,
            aColor,
            assistString,
            _killFeedLineString.GetLocalized(),
            tColor,
            target.UserProfile.Nickname));
    }

    public void BattleLogJoinedLeft(TankController who, bool joined)
    {
        // Join lines use blue and leave lines use red, and the nickname is always white.
        var joinedLeftColor = joined ? "0000ff" : "ff0000";
        var joinedLeftText = joined ? _JoinFeedLineString.GetLocalized() : _LeftFeedLineString.GetLocalized();

        _joinLeftFeed.AddLine(string.Format("<color=\"#ffffff\">{0}</color> <size=30><color=\"#{1}\">{2}</color></size>",
            who.UserProfile.Nickname, joinedLeftColor, joinedLeftText));
    }

    public void HideKillFeed()
    {
        _killFeed.gameObject.SetActive(false);
    }
    public void ShowKillFeed()
    {
        _killFeed.gameObject.SetActive(true);
    }

    /// <summary>
    /// Passes the full tank list straight to the scores window.
    /// </summary>
    public void BattleLogStatus(IEnumerable<TankController> controllers)
    {
        _scoresWindow.UpdateControllers(controllers);
    }

    /// <summary>
    /// A tank with team None is treated as team A, matching how scores and analytics group None
    /// with A elsewhere. The name label is filled only if this user's energy bar already exists, so
    /// CreateEnergyBar should come first.
    /// </summary>
    public void SetLocalPlayer(TankController localPlayer)
    {
        _localPlayerTeam = localPlayer.Team == GameTeam.None ? GameTeam.A : localPlayer.Team;
        _localPlayerId = localPlayer.UserId;

        EnergyBar bar = null;
        
        if (_energyBars.TryGetValue(_localPlayerId, out bar))
        {
            _localPlayerName.text = bar.GetUserNick();
        }
    }

    /// <summary>
    /// Sums profile scores from spawned tanks. Any team other than B, including None, counts toward
    /// A.
    /// </summary>
    void UpdateTeamsScore()
    {
        var teamA = 0;
        var teamB = 0;

        foreach (var item in _networkManager.SpawnedOnClient)
        {
            if (item.Team == GameTeam.B)
            {
                teamB += item.UserProfile.Score;
            }
            else
            {
                teamA += item.UserProfile.Score;
            }
        }

        UpdateTeamsScore(teamA, teamB);
    }

    /// <summary>
    /// Maps fixed teams A/B to allies/enemies from the local side. For example, a local player on B
    /// with A = 3 and B = 5 sees allies 5 and enemies 3. The same pair feeds the HUD labels and the
    /// scores window.
    /// </summary>
    public void UpdateTeamsScore(int teamA, int teamB)
    {
        if (_localPlayerTeam == GameTeam.B)
        {
            _alliesScore = teamB;
            _enemiesScore = teamA;
        }
        else
        {
            _alliesScore = teamA;
            _enemiesScore = teamB;
        }

        _teamAScore.text = _alliesScore.ToString();
        _teamBScore.text = _enemiesScore.ToString();
        _scoresWindow.UpdateTeamsScore(_alliesScore.ToString(), _enemiesScore.ToString());
    }

    /// <summary>
    /// The window's object is activated first so Open and Close can act on it. Each direction plays
    /// its own popup sound.
    /// </summary>
    public void ToggleBattleStatus()
    {
        if (!_scoresWindow.gameObject.activeInHierarchy)
        {
            _scoresWindow.gameObject.SetActive(true);
        }

        if (_scoresWindow.IsOpen)
        {
            _scoresWindow.Close();
            _battleAudio.PlayPopUpClose();
        }
        else
        {
            _scoresWindow.Open();
            _battleAudio.PlayPopUpOpen();
        }
    }
    /// <summary>
    /// Opens only when closed, so repeated calls do not replay the open sound.
    /// </summary>
    public void ShowBattleStatus()
    {
        if (!_scoresWindow.gameObject.activeInHierarchy)
        {
            _scoresWindow.gameObject.SetActive(true);
        }
        if (!_scoresWindow.IsOpen)
        {
            _scoresWindow.Open();
            _battleAudio.PlayPopUpOpen();
        }
    }
    /// <summary>
    /// Closes only when open, so repeated calls do not replay the close sound.
    /// </summary>
    public void HideBattleStatus()
    {
        if (_scoresWindow.IsOpen)
        {
            _scoresWindow.Close();
            _battleAudio.PlayPopUpClose();
        }
    }

    public void HideScopeButton()
    {
        _scopeButton.SetActive(false);

    }

    public void ShowScopeButton()
    {
        _scopeButton.SetActive(true);
    }

    /// <summary>
    /// Resetting the directional trigger before setting it again clears any pending trigger so the
    /// flash restarts. The angle rotates the indicator's parent around the screen's z-axis.
    /// </summary>
    public void HitMe(float angle)
    {
        _hitEffect.SetTrigger("Hit");
        _hitDirEffect.ResetTrigger("Hit");
        _hitDirEffect.SetTrigger("Hit");
        _hitDirEffect.transform.parent.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
    }

    /// <summary>
    /// A user id that already has a bar is ignored, and the new nick, flag and energy are dropped.
    /// New bars are cloned from the template under the energy canvas and observed from Camera.main,
    /// so a main camera must exist. Distance display follows the network manager's rules, not
    /// _gameRules.
    /// </summary>
    public void CreateEnergyBar(short userId, string nick, string clanName, FlagData flag, Transform tank, int energy)
    {
        if (_energyBars.ContainsKey(userId) == false)
        {
            var go = (GameObject)Instantiate(_energyBar.gameObject);
            go.transform.SetParent(_energyBarCanvas.transform);

            var bar = go.GetComponent<EnergyBar>();
            bar.SetEnergy(energy);
            bar.SetTarget(tank, true);
            bar.SetObserver(Camera.main.transform);
            bar.VisibleThroughWalls = false;
            bar.SetUserNick(nick);
            bar.SetUserFlag(flag);
            bar.SetUserClan(clanName);
            bar.SetShowDistance(_networkManager.GameRules.Mode);
            _energyBars[userId] = bar;
        }
    }

    /// <summary>
    /// Only the bar whose key equals revengeId shows the icon, and all others are cleared. An id
    /// with no bar clears every icon.
    /// </summary>
    public void SetEnergyBarsRevengeIcon(short revengeId)
    {
        foreach(var entry in _energyBars)
        {
            if(entry.Value != null)
            {
                entry.Value.SetRevengeIcon(revengeId == entry.Key);
            }
        }
    }

    /// <summary>
    /// Ids without a bar are ignored.
    /// </summary>
    public void SetTeam(short userId, GameTeam team)
    {
        if (_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].SetTeam(team);
        }
    }

    /// <summary>
    /// CTF shows the flags panel with both home flags up and both carried-flag icons hidden. Last
    /// Man Standing shows the alive counter. Hardcore Deathmatch shows the per-team alive texts.
    /// Every other mode hides all three.
    /// </summary>
    public void SetGameRules(GameRulesInfo gameRules)
    {
        _teamScorePanel.SetActive(gameRules.isTeams);
        _scoresWindow.Init();

        _gameRules = gameRules;

        if(_gameRules.Mode == GameMode.CaptureTheFlag)
        {
            _flagsPanel.SetActive(true);
            _localTeamFlag.SetActive(true);
            _enemyTeamFlag.SetActive(true);
            _localTeamEnemyFlag.SetActive(false);
            _enemyTeamLocalFlag.SetActive(false);

            _alivePanel.SetActive(false);
            foreach(var text in _teamAliveText)
            {
                text.SetActive(false);
            }
        }
        else if(_gameRules.Mode == GameMode.LastManStanding)
        {
            _flagsPanel.SetActive(false);
            _alivePanel.SetActive(true);
            foreach(var text in _teamAliveText)
            {
                text.SetActive(false);
            }
        }
        else if(_gameRules.Mode == GameMode.HardcoreDeathMatch)
        {
            _flagsPanel.SetActive(false);
            _alivePanel.SetActive(false);
            foreach(var text in _teamAliveText)
            {
                text.SetActive(true);
            }
        }
        else
        {
            _flagsPanel.SetActive(false);
            _alivePanel.SetActive(false);
            foreach(var text in _teamAliveText)
            {
                text.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Timer together with its score and chat buttons.
    /// </summary>
    public void ShowGameTime()
    {
        _gameTimePanel.SetActive(true);
        _gameTimeScoreButton.SetActive(true);
        _gameTimeChatButton.SetActive(true);
    }

    /// <summary>
    /// Timer alone, used where the score and chat buttons should not be reachable.
    /// </summary>
    public void ShowGameTimeOnly()
    {
        _gameTimePanel.SetActive(true);
        _gameTimeScoreButton.SetActive(false);
        _gameTimeChatButton.SetActive(false);
    }

    public void HideGameTime()
    {
        _gameTimePanel.SetActive(false);
        _gameTimeScoreButton.SetActive(false);
        _gameTimeChatButton.SetActive(false);
    }

    int _lastHistoryTimeSent;

    int _currentMatchTime;

    /// <summary>
    /// Time counts down, and values above TimeSeconds are a pre-match countdown. For example, with
    /// TimeSeconds 300 and time 310, the HUD is hidden and the panel shows "starts in 10". Once
    /// time is 300 or less, the HUD returns.
    /// </summary>
    public void UpdateGameTime(int time)
    {
        if(time > _gameRules.TimeSeconds)
        {
            if(_hudPanel.activeInHierarchy)
            {
                _hudPanel.SetActive(false);
            }
            if(!_waitingOnPlayersPanel.activeInHierarchy)
            {
                _waitingOnPlayersPanel.SetActive(true);
            }
            _startsIn.text = string.Format(_matchStartsIn.GetLocalized(),time - _gameRules.TimeSeconds);
        }
        else
        {
            if(!_hudPanel.activeInHierarchy)
            {
                _hudPanel.SetActive(true);
            }
            if(_waitingOnPlayersPanel.activeInHierarchy)
            {
                _waitingOnPlayersPanel.SetActive(false);
            }
        }

        TimeSpan t = TimeSpan.FromSeconds(time);
        _currentMatchTime = time;
        // Only TimeSpan minutes and seconds are shown, so 3700 s renders as 01:40.
        _gameTime.text = string.Format("{0:d2}:{1:d2}", t.Minutes, t.Seconds);

        if (!_playedEndSong)
        {
            if (time <= 12)
            {
                _playedEndSong = true;
                App.PlayBattleOutroMusic();
            }
        }

        // At 10 s or less, every call rewrites the number and restarts the alert animation from
        // frame 0.
        if (time <= 10)
        {
            if (!_gameTimeAlertLabel.gameObject.activeInHierarchy) _gameTimeAlertLabel.gameObject.SetActive(true);
            _gameTimeAlert.text = time.ToString();
            _gameTimeAnimator.Play(_gameTimeAnimation.name, -1, 0);
        }

        // History is sent on each multiple of 30 except the full length, and _lastHistoryTimeSent
        // stops a repeated second from sending twice. With TimeSeconds 300 it fires at 270, 240
        // and so on down to 0, and 240 yields (300 − 240) / 30 = 2 for remainingTime. The `tc &&`
        // tests skip tanks Unity has destroyed.
        if ((time % 30 == 0) && (time != _gameRules.TimeSeconds) && (time != _lastHistoryTimeSent))
        {
            _lastHistoryTimeSent = time;

            var local = _networkManager.SpawnedOnClient.Find(x => x && x.UserId == LocalPlayerId);
            var viridianScore = _networkManager.SpawnedOnClient.Count(tc => tc && tc.Team == GameTeam.A);
            var ambarScore = _networkManager.SpawnedOnClient.Count(tc => tc && (tc.Team == GameTeam.B || tc.Team == GameTeam.None));
            var remainingTime = (_gameRules.TimeSeconds - time) / 30;
            // botCount is the number of tanks whose profile PublicId equals UniqueId.Empty.
            var botCount = _networkManager.SpawnedOnClient.Count(x => x != null && x.UserProfile != null && x.UserProfile.PublicId == UniqueId.Empty);

            if (local != null && local)
            {
                Analytics.MatchHistory(_gameRules.isTeams, viridianScore, ambarScore, local, _networkManager.MatchInfo, remainingTime, _networkManager.PartyMembers, botCount, _networkManager.Tournament);
            }
        }
    }

    /// <summary>
    /// Makes one user's bar visible through walls. Ids without a bar are ignored.
    /// </summary>
    public void SetEnergyAwaysVisible(short userId)
    {
        if (_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].VisibleThroughWalls = true;
        }
    }

    /// <summary>
    /// Points every bar at a new observer transform, for example when the camera changes.
    /// </summary>
    public void SetEneryBarsObserver(Transform observer)
    {
        foreach (var e in _energyBars)
        {
            e.Value.SetObserver(observer);
        }
    }

    public void SetEnergyBarOffset(short userId, Vector3 offset)
    {
        if (_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].SetOffset(offset);
        }
    }

    /// <summary>
    /// Applies the offset to every bar except the given user's.
    /// </summary>
    public void SetAllEnergyBarOffset(short userId, Vector3 offset)
    {
        foreach (var e in _energyBars)
        {
            if (e.Key != userId)
            {
                e.Value.SetOffset(offset);
            }
        }
    }

    public void PlayCritical(short userId)
    {
        EnergyBar bar = null;

        if (_energyBars.TryGetValue(userId, out bar))
        {
            bar.PlayCriticalAnim();
        }
    }

    /// <summary>
    /// For the local player, the difference is the old slider value minus the new percentage. For
    /// example, with MaxEnergy 200, slider 0.75 and new 0.5, the difference is 0.25, the text shows
    /// "-50", the damage animation plays and the trail delay is 3. A negative difference shows "+N"
    /// with the pickup animation and a delay of 1. Nothing is shown when the slider was 0. The
    /// slider updates last so the trail starts from the old value.
    /// </summary>
    public void UpdateEnergyBar(short userId, int energy)
    {
        EnergyBar bar = null;

        if (_energyBars.TryGetValue(userId, out bar))
        {
            bar.SetEnergy(energy);

            if (userId == _localPlayerId)
            {
                var diff = _localPlayerEnergyBar.value - bar.EnergyPercentage();

                if (Mathf.Approximately(diff, 0f) == false)
                {
                    _energyBarEffectDelay = 3f;

                    if (_localPlayerEnergyBar.value > 0)
                    {
                        if(diff > 0f)
                        {
                            _playerDamageText.text = "-" + ( (int)(Mathf.Abs(diff) * bar.MaxEnergy) ).ToString();
                            _playerDamageAnimator.Play(_playerDamageAnimation.name, -1, 0f);
                        }
                        else
                        {
                            _playerDamageText.text = "+" + ( (int)(Mathf.Abs(diff) * bar.MaxEnergy) ).ToString();
                            _playerDamageAnimator.Play(_playerHealthPickUpAnimation.name, -1, 0f);
                            _energyBarEffectDelay = 1f;
                        }
                    }
                }

                _localPlayerEnergyBar.value = bar.EnergyPercentage();
            }
        }
    }

    public void HideEnergyBar(short userId)
    {
        if (_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].Hide();
        }
    }
    public void HideAllEnergyBars()
    {
        foreach (var e in _energyBars)
        {
            e.Value.Hide();
        }
    }
    public void ShowEnergyBar(short userId)
    {
        if (_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].Show();
        }
    }

    /// <summary>
    /// Destroys the bar's GameObject when it still exists and always removes the key, so a bar
    /// destroyed elsewhere still leaves the dictionary.
    /// </summary>
    public void RemoveEnergyBar(short userId)
    {
        if (_energyBars.ContainsKey(userId))
        {
            if (_energyBars[userId] != null)
            {
                Destroy(_energyBars[userId].gameObject);
            }

            _energyBars.Remove(userId);
        }
    }

    /// <summary>
    /// Ends the match on screen: end-game objects and buttons are hidden, the scores window is
    /// deactivated but fed final data, and the reward window is set up with the local tank, or null
    /// if it is not found. UpdateGameTime(0) shows 00:00, the alert and a final history send, and
    /// then play state stops before the timeout screen opens.
    /// </summary>
    public void ShowTimeOut()
    {
        foreach (var go in _disableOnEndGame)
        {
            go.SetActive(false);
        }

        _scoreButton.SetActive(false);
        _pauseButton.SetActive(false);

        if (_scoresWindow.gameObject.activeInHierarchy)
        {
            _scoresWindow.gameObject.SetActive(false);
        }
        _scoresWindow.UpdateControllersAtTimeout(_networkManager.SpawnedOnClient);
        _battleRewardWindow.Init(_networkManager.SpawnedOnClient.Find(x => x.UserId == LocalPlayerId));

        UpdateGameTime(0);
        _playing = false;

        _timeoutScreen.Show(_alliesScore, _enemiesScore, _gameRules.isTeams);
        _spectatorController.StopSpectating();
    }

    /// <summary>
    /// Each value is scaled by its league drop multiplier, and VIP also scales soft, rounded. For
    /// example, soft 10 with RewardDropSoft 2 and a multiplier of 1.5 gives 30.
    /// </summary>
    public void SetScoreWindowLoot(int soft, int hard, int score, int gas)
    {
        soft *= App.UserProfile.League.RewardDropSoft;
        if ( App.UserProfile.HasVip )
        {
            soft = Mathf.RoundToInt( soft * ( App.UserProfile.HasVip ? App.UserProfileData.BattleRewardMultiplier : 1f ) );
        }
        hard *= App.UserProfile.League.RewardDropHard;
        score *= App.UserProfile.League.RewardDropScore;
        gas *= App.UserProfile.League.RewardDropGas;
        _scoresWindow.SetLootValues(soft, hard, score, gas);
    }

    /// <summary>
    /// Pack counts are scaled by league multipliers. A VIP-scaled soft pack count is always
    /// computed and passed next to the plain one, so the window receives both.
    /// </summary>
    public void SetEndGameReward(int softCurrency, int softCurrencyPremium, int hardCurrency = 0, int nSoftPacks = 0, int nHardPacks = 0, int nGasPacks = 0, int nScorePacks = 0, bool gainedChest = false)
    {
        nSoftPacks *= App.UserProfile.League.RewardDropSoft;
        int nSoftPacksWithVip = Mathf.RoundToInt( nSoftPacks * App.UserProfileData.BattleRewardMultiplier );
        nHardPacks *= App.UserProfile.League.RewardDropHard;
        nGasPacks *= App.UserProfile.League.RewardDropGas;
        nScorePacks *= App.UserProfile.League.RewardDropScore;

        _battleRewardWindow.SetReward(softCurrency, softCurrencyPremium, hardCurrency, nSoftPacks, nSoftPacksWithVip, nHardPacks, nGasPacks, nScorePacks, gainedChest);
    }


    public void ShowRewardWindow()
    {
        _battleRewardWindow.Show();
    }

    /// <summary>
    /// Opens the tutorial reward window with the popup sound.
    /// </summary>
    public void ShowTutorialRewardWindow()
    {
        _tutorialRewardWindow.gameObject.SetActive(true);
        _battleAudio.PlayPopUpOpen();
    }

    public void ShowBattleTutorialWindow()
    {
        _tutorialBattleRewardWindow.gameObject.SetActive(true);
        _battleAudio.PlayPopUpOpen();
    }


    /// <summary>
    /// Binds the sight to the turret and team and shows the fixed reticle.
    /// </summary>
    public void CreateSightAim(Transform turret, GameTeam team)
    {
        _sightAim.SetTarget(turret);
        _sightAim.Team = team;
        _sightAimFixed.SetActive(true);
    }

    public void ShowSightAim()
    {
        _sightAim.Show();
        _sightAimFixed.SetActive(true);        
    }

    /// <summary>
    /// Returns null when the last raycast hit nothing, which leaves Hit.transform null.
    /// </summary>
    public GameObject AimingAt()
    {
        if (_sightAim.Hit.transform != null)
        {
            return _sightAim.Hit.transform.gameObject;
        }

        return null;
    }

    /// <summary>
    /// Stores the latest raycast result for AimingAt and the sight.
    /// </summary>
    public void UpdateRaycastHit(RaycastHit hit)
    {
        _sightAim.Hit = hit;
    }

    /// <summary>
    /// Reload runs from 0 to 1 and sets the fill of every reload image. Approximately 1 counts as
    /// loaded: full colours, an opaque sight and no warning. Anything else shows reloading colours,
    /// a half-transparent sight and the first-battle warning.
    /// </summary>
    public void UpdateReloadTimeSightAim(float oldReload, float reload)
    {
        foreach (var image in _reloadImage)
        {
            image.fillAmount = reload;
        }
        if (Mathf.Approximately(reload, 1f))
        {
            _shotButton.color = _bulletEnabled;
            foreach (var image in _reloadImage)
            {
                image.color = _loadedColor;
            }
            _sightAim.AimColor = new Color(1f, 1f, 1f, 1f);
            _reloadWarning.SetActive(false);
        }
        else
        {
            _shotButton.color = _bulletDisabled;
            foreach (var image in _reloadImage)
            {
                image.color = _reloadingColor;
            }
            _sightAim.AimColor = new Color(1f, 1f, 1f, 0.5f);
            if (_shouldShowReloadWarning)
            {
                _reloadWarning.SetActive(true);
            }
        }

        // The reload sound plays only on a step from a partial value to exactly 1. Starting from 0
        // or already at 1 stays silent.
        if (oldReload > 0f && oldReload < 1f && reload == 1f)
        {
            _battleAudio.PlayReloadSound();
        }
    }

    public void HideShotButton()
    {
        _shotButton.gameObject.SetActive(false);
    }
    public void ShowShotButton()
    {
        _shotButton.gameObject.SetActive(true);
    }


    public void HideSightAim()
    {
        _sightAim.Hide();
        _sightAimFixed.SetActive(false);
    }


    public void DeactivatePowerUpButton()
    {
        _battleDeck.CloseDeckAndDeactivateButton();
    }

    /// <summary>
    /// Resets the countdown baseline to 10 so UpdateRespawnCountDown can tick on its first call. An
    /// open deck is closed through its own button path.
    /// </summary>
    public void ShowRespawnWindow(float totalTime)
    {
        _respawnCountDownText.text = totalTime.ToString();
        _scoreButton.SetActive(false);
        _scoresWindow.SetRespawnVisualConfig(true);
        ShowBattleStatus();
        _lastTotalTime = 10f;
        _powerUpPlacement.gameObject.SetActive(false);
        if(_battleDeck.Opened)
        {
            _battleDeck.PressedBattleDeckButton();
        }
    }

    /// <summary>
    /// Same layout as the respawn window but with the spectate configuration and no countdown
    /// reset.
    /// </summary>
    public void ShowSpectateWindow()
    {
        _scoreButton.SetActive(false);
        _scoresWindow.SetSpectateWindowConfig();
        ShowBattleStatus();
        _powerUpPlacement.gameObject.SetActive(false);
        if(_battleDeck.Opened)
        {
            _battleDeck.PressedBattleDeckButton();
        }
    }

    /// <summary>
    /// Plays the respawn sound, closes the scores window and restores the deck and score buttons.
    /// </summary>
    public void HideRespawnWindow()
    {
        _battleAudio.PlayRespawn();
        HideBattleStatus();
        _battleDeck.ActivateButton();
        _scoreButton.SetActive(true);
    }

    float _lastTotalTime = 10f;

    /// <summary>
    /// Adds 0.5 before rounding up, so 3.2 s shows 4. The tick sound plays when the rounded value
    /// changes, for example from 4.1 to 3.9 with ceilings 5 and 4. It does not play when the same
    /// value is reported again.
    /// </summary>
    public void UpdateRespawnCountDown(float elapsedTime)
    {
        elapsedTime += 0.5f;

        var bClocKTick = _lastTotalTime != elapsedTime;

        if (bClocKTick)
        {
            if (Mathf.CeilToInt(_lastTotalTime) != Mathf.CeilToInt(elapsedTime))
            {
                _battleAudio.PlayCountdownTime();
            }

            _lastTotalTime = elapsedTime;
        }

        _respawnCountDownText.text = (Mathf.CeilToInt(elapsedTime)).ToString();
    }

    public void ShowAccolade(AccoladesManager.KillAccolades accolade, int score = 0, string message = "")
    {
        _accoladesManager.ShowAccolade(accolade, score, message);
    }
    public void DisableAccolade()
    {
        _accoladesManager.enabled = false;
    }
    public void EnableAccolade()
    {
        _accoladesManager.enabled = true;
    }

    public void PlayPickUpItemSound()
    {
        _battleAudio.PlayPickUpItem();
    }

    /// <summary>
    /// The cost is 0 offline or at the first rank. Without enough hard currency nothing happens.
    /// Otherwise, currency is deducted locally, logged, the respawn button is made non-interactive
    /// and the server is asked to respawn.
    /// </summary>
    public void TryInstantRespawn()
    {
        var cost = App.UserProfileData.InstantRespawnCost;
        if (_networkManager.OfflineMode || App.UserProfile.Rank == App.Ranks[0])
        {
            cost = 0;
        }
        if (App.UserProfile.HardCurrency >= cost)
        {
            App.UserProfile.HardCurrency -= cost;
            Analytics.InstantRespawn(cost);
            _scoresWindow.SetRespawnButtonInteractableState(false);
            _networkManager.SendServerInstantRespawn();
        }
    }

    /// <summary>
    /// The picked-up flag chooses between starting and ending the power-up display.
    /// </summary>
    public void UpdatePowerUpPanel(PowerUpData powerUpData, bool pickedUp)
    {
        if(pickedUp == true)
        {
            _powerUpPanel.PowerUpStarted(powerUpData);
        }
        else
        {
            _powerUpPanel.PowerUpEnded(powerUpData);
        }
    }

    /// <summary>
    /// Mask, scope audio and the scope-out hint always switch together.
    /// </summary>
    public void ScopePressed(bool pressed)
    {
        if (pressed)
        {
            _scopeMask.gameObject.SetActive(true);
            _battleAudio.ToggleScope(true);
            _scopeOutHint.gameObject.SetActive(true);
        }
        else
        {
            _scopeMask.gameObject.SetActive(false);
            _battleAudio.ToggleScope(false);
            _scopeOutHint.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Does nothing before SetupChat. After posting, it asks the controller for this player's
    /// cooldown. If the cooldown is positive, the button is locked and the overlay shown until
    /// Update runs it down, and otherwise chat stays open.
    /// </summary>
    public void SendMessage(InGameChatController.InGameChatMessageType type)
    {
        if(_inGameChat)
        {
            InGameChatController.InGameChatMessage msg = new InGameChatController.InGameChatMessage();
            msg.networkId = _localPlayerId;
            msg.messageType = type;

            _inGameChat.PostMessage(msg);
            Debug.Log("SendMessage " + App.UserProfile.Nickname + " " + type);
            _timeToNextMsg = _inGameChat.TimeToNextMessage(_localPlayerId);
            if(_timeToNextMsg <= 0f)
            {
                _timeToNextMsg = 0f;
                _chatButton.interactable = true;
                _blockChatButton.gameObject.SetActive(false);
            }
            else
            {
                _chatButton.interactable = false;
                _blockChatButton.gameObject.SetActive(true);
            }
        }
    }

    void FailedToSendMessage(float timeToWait)
    {
        Debug.Log("Wait " + timeToWait);
    }

    /// <summary>
    /// Messages from an unknown network id are dropped. The sender's name is blue if on the local
    /// team and red otherwise, and the body is the preset text for the message type.
    /// </summary>
    void NewInGameMessage(InGameChatController.InGameChatMessage chatMessage)
    {
        var tc = _networkManager.TankControllerFromId(chatMessage.networkId);
        if (!tc)
        {
            return;
        }
        Debug.Log("MessageReceived  " + tc.UserProfile.Nickname + " " + chatMessage.messageType);
        if (_inGameChat)
        {
            string c = tc.Team == _localPlayerTeam ? "0000ff" : "ff0000";
            _chatFeed.AddLine(string.Format("<color=\"#{0}\">{1}</color>: <color=\"#ffffff\">{2}</color>", c, tc.UserProfile.Nickname, _inGameChat.GetMessageFromType(chatMessage.messageType)));
        }
    }

    public void ChatButtonPressed()
    {
        if(_chatPanelWindow.IsOpen)
        {
            _chatPanelWindow.Close();
            _battleAudio.PlayPopUpClose();
        }
        else
        {
            _chatPanelWindow.Open();
            _battleAudio.PlayPopUpOpen();
        }
    }

    public void ResetAim()
    {
        _sightAim.SetAimToTarget();
    }

    public void FireSoundEffect()
    {
        _battleAudio.TankFiredEffect();
    }

    /// <summary>
    /// Cards that need no position fire at once at the local tank's position. Others open the
    /// placement UI with the slot, and ActivateCardPowerUpWithPosition finishes them. Button
    /// lookups index _powerUpCardButtons by slot, so list order must match slot numbers.
    /// </summary>
    public void ActivateCardPowerUp(PowerUpCardButton card)
    {
        UniqueId cardId = App.UserProfile.GetPowerUpCardIdForSlot(card.Slot);
        if(!(_networkManager.GetPowerUpCardData(cardId).RequiresPosition))
        {
            TankController tankController = _networkManager.TankControllerFromId(_localPlayerId);
            if(tankController)
            {
                tankController.ActivateCardPowerUp(card.Slot, tankController.transform.position);
                _powerUpCardButtons[card.Slot].PowerUpActivated();
            }
        }
        else
        {
            _powerUpPlacement.gameObject.SetActive(true);
            _powerUpPlacement.Card = card.Slot;
        }
    }

    /// <summary>
    /// Finishes a placed card. Nothing happens if the local tank is not found.
    /// </summary>
    public void ActivateCardPowerUpWithPosition(int slot, Vector3 position)
    {
        TankController tankController = _networkManager.TankControllerFromId(_localPlayerId);
        if(tankController)
        {
            tankController.ActivateCardPowerUp(slot, position);
            _powerUpCardButtons[slot].PowerUpActivated();
        }
    }


    /// <summary>
    /// Appends an icon for the minimap to read through MinimapIcons. Nothing here ever removes it.
    /// </summary>
    public void CreatePowerUpIcon(Transform toFollow, Sprite icon, bool team)
    {
        PowerUpMinimapIcon.PowerUpMinimapIconData data = new PowerUpMinimapIcon.PowerUpMinimapIconData( toFollow, icon, team );
        _minimapIcons.Add(data);
    }

    /// <summary>
    /// Any user's bar shows the card. For the local player, the spawned controller goes to the
    /// first button with this card that is activated, not finished and has no controller yet.
    /// </summary>
    public void PowerUpCardEnergyBar(short userId, UniqueId powerUpCard, GameObject obj)
    {
        if(_energyBars.ContainsKey(userId))
        {
            _energyBars[userId].SetPowerUpCard( powerUpCard, obj );
        }
        if(userId == LocalPlayerId)
        {
            PowerUpCardButton card = _powerUpCardButtons.Find( x => x.CardId == powerUpCard && !x.ControllerAttached && x.Activated );
            if(card != null && !card.Finished && card.Activated)
            {
                card.AttachController( obj.GetComponent<PowerUpControllerBase>() );
            }
        }
    }

    public void ShowTournamentFeedback(UniqueId tournamentId, bool victory)
    {
        _tournamentFeedback.gameObject.SetActive(true);
        _tournamentFeedback.Setup(tournamentId, victory);
    }

    /// <summary>
    /// Tournament modes get the tournament panel with their title, thumbnail and localized tip.
    /// Clan-war sync battles get the clan panel, and badges and names fill only when App.ClanWar
    /// exists. Any other mode reuses the tournament panel with the mode title, goal and the
    /// player's rank sprite.
    /// </summary>
    public void SetUpWaitingPanel(ModeData mode)
    {
        if(mode.Tournament != null)
        {
            _tournamentTitle.text = mode.Tournament.Title;
            _tournamentIcon.sprite = mode.Tournament.Thumbnail;
            _tournamentTip.text = _tournamentTipKey.GetLocalized();
            _tournamentWaitingPanel.SetActive(true);
            _clanWarSyncBattleWaitingPanel.SetActive(false);
        }
        else if(mode.ClanWarSyncBattle)
        {
            HandlerResponses.UserProfile.ClanWar clanWar = App.ClanWar;
            if(clanWar != null)
            {
                _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(clanWar.clanBadgeBg), App.ClanBadgePatterns.Get(clanWar.clanBadgePattern));
                _opponentBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(clanWar.opponentBadgeBg), App.ClanBadgePatterns.Get(clanWar.opponentBadgePattern));

                _clanName.text = clanWar.clanName;
                _opponentName.text = clanWar.opponentName;
            }
            _tournamentWaitingPanel.SetActive(false);
            _clanWarSyncBattleWaitingPanel.SetActive(true);
        }
        else
        {
            Debug.Log(mode.Title);
            _tournamentTitle.text = mode.Title;
            _tournamentIcon.sprite = App.UserProfile.Rank.Sprite;
            _tournamentTip.text = mode.Goal;
            _tournamentWaitingPanel.SetActive(true);
            _clanWarSyncBattleWaitingPanel.SetActive(false);
        }
    }
    //CTF Methods
    public void FlagStolen(GameTeam team)
    {
        // When the team differs from the local team, the local home flag is hidden and the icon
        // for the enemy holding the local flag is shown. Otherwise the mirror pair changes.
        if(_localPlayerTeam != team)
        {
            _localTeamFlag.SetActive(false);
            _enemyTeamLocalFlag.SetActive(true);

            ShowAccolade(AccoladesManager.KillAccolades.FlagStolen, 0, TeamsColor.AlliesHex);
            _battleAudio.PlayFlagSound(false);
        }
        else
        {
            _localTeamEnemyFlag.SetActive(true);
            _enemyTeamFlag.SetActive(false);

            ShowAccolade(AccoladesManager.KillAccolades.FlagStolen, 0, TeamsColor.EnemysHex);
            _battleAudio.PlayFlagSound(true);
        }
    }

    public void FlagDropped(FlagController droppedFlag)
    {
        // A dropped local flag hides both local-flag icons, and a dropped enemy flag hides both
        // enemy-flag icons.
        if(_localPlayerTeam == droppedFlag.Team)
        {
            _localTeamFlag.SetActive(false);
            _enemyTeamLocalFlag.SetActive(false);

            ShowAccolade(AccoladesManager.KillAccolades.FlagDropped, 0, TeamsColor.AlliesHex);
            _battleAudio.PlayFlagSound(true);
        }
        else
        {
            _localTeamEnemyFlag.SetActive(false);
            _enemyTeamFlag.SetActive(false);

            ShowAccolade(AccoladesManager.KillAccolades.FlagDropped, 0, TeamsColor.EnemysHex);
            _battleAudio.PlayFlagSound(false);
        }
    }

    public void FlagReturned(GameTeam team, bool captured)
    {
        // The flag of the matching team goes back to its home icon and its carried icon is hidden.
        // The captured flag selects the capture or recover accolade.
        if(_localPlayerTeam == team)
        {
            _localTeamFlag.SetActive(true);
            _enemyTeamLocalFlag.SetActive(false);

            if(captured)
            {
                ShowAccolade(AccoladesManager.KillAccolades.FlagCaptured, 0, TeamsColor.AlliesHex);
                _battleAudio.PlayFlagSound(false);
            }
            else
            {
                ShowAccolade(AccoladesManager.KillAccolades.FlagRecovered, 0, TeamsColor.AlliesHex);
                _battleAudio.PlayFlagSound(true);
            }
        }
        else
        {
            _localTeamEnemyFlag.SetActive(false);
            _enemyTeamFlag.SetActive(true);

            if(captured)
            {
                ShowAccolade(AccoladesManager.KillAccolades.FlagCaptured, 0, TeamsColor.EnemysHex);
                _battleAudio.PlayFlagSound(true);
            }
            else
            {
                ShowAccolade(AccoladesManager.KillAccolades.FlagRecovered, 0, TeamsColor.EnemysHex);
                _battleAudio.PlayFlagSound(false);
            }
        }
    }

    /// <summary>
    /// Visibility is set directly. The 0.25 s timer means a shown tip disappears unless calls keep
    /// arriving.
    /// </summary>
    public void RecoverFlagTipState(bool show)
    {
        _recoverFlagTip.SetActive(show);
        _recoverTipTimer = 0.25f;
    }

    /// <summary>
    /// Replaces the serialized controller with the one found in the scene and subscribes to its
    /// selection, which OnDestroy undoes. Player controls, life bar and deck are hidden, and the
    /// score button stays available.
    /// </summary>
    public void SpectateGame()
    {
        _spectatorController = FindObjectOfType<SpectatorController>();
        _spectatorController.EventSpectatorSelected += SpectatorUpdated;
        _spectatorController.InitSpectator();
        _spectatorUI.SetActive(true);
        _joystick.SetActive(false);
        _localLifeBar.SetActive(false);
        HideBattleStatus();
        _battleDeck.gameObject.SetActive(false);
        _scoreButton.SetActive(true);
    }

    #region CONTROLLER INPUT 

    /// <summary>
    /// Moves the spectator camera to the next tank.
    /// </summary>
    public void MoveToNextSpectator()
    {
        _spectatorController.MoveToNext();
    }
    public void MoveToPrevSpectator()
    {
        _spectatorController.MoveToPrev();
    }

    #endregion

    /// <summary>
    /// Updates the spectated nickname whenever the controller selects a tank.
    /// </summary>
    private void SpectatorUpdated(TankController spectatedTank)
    {
        _spectatingNickname.text = spectatedTank.UserProfile.Nickname;
    }

    /// <summary>
    /// Turns off all three HUD canvases and ends spectating.
    /// </summary>
    public void DisableCanvas()
    {
        _canvas.enabled = false;
        _inputCanvas.enabled = false;
        _energyCanvas.enabled = false;
        _spectatorController.StopSpectating();
    }

    /// <summary>
    /// Re-enables the canvases but leaves timer, sight, shot and scope buttons and spectator UI
    /// hidden until other calls show them.
    /// </summary>
    public void EnableCanvas()
    {
        _canvas.enabled = true;
        _inputCanvas.enabled = true;
        _energyCanvas.enabled = true;

        HideGameTime();
        HideSightAim();
        HideShotButton();
        HideScopeButton();
        _spectatorUI.SetActive(false);
    }
}
