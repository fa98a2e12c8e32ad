/*
 * Clan war screen with tabbed panels, a sync battle result bar, clan bonus percentages, lobby and
 * battle buttons, and a scroller that ranks the members of both clans. While enabled, it polls the
 * war every 60 seconds through ClanWarController. It also redraws on App's war and contribution
 * events. The scroller shows two bonus rows, one per clan, then all members of both clans: active
 * members first, each group by contribution descending. Clicking a member row opens a profile. The
 * local player goes straight to their own screen; anyone else's profile is loaded from the server
 * first.
 */
using EnhancedUI.EnhancedScroller;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarPopUpScreen : GameScreen.Window, IEnhancedScrollerDelegate
{
    [SerializeField]
    private EnhancedScroller _clanPlayersScroller;

    [SerializeField]
    private ClanWarMemberCell _clanPlayerCell;

    [SerializeField]
    private ClanWarBonusKillCell _killBonusCell;

    [SerializeField]
    private ClanWarSyncBattleBar _syncBattleBar;

    /// <summary>
    /// Tab panels. SelectPanel shows one of them by index, and index 1 holds the member scroller.
    /// </summary>
    [SerializeField]
    private GameObject[] _panels;

    [SerializeField]
    private Color _selectedTabTextColor;

    [SerializeField]
    private Color _notSelectedTabTextColor;

    [SerializeField]
    private int _selectedTabTextSize;

    [SerializeField]
    private int _notSelectedTabTextSize;

    [SerializeField]
    private float _selectedTabTopSpace;

    [SerializeField]
    private float _notSelectedTopSpace;

    /// <summary>
    /// Every scroller row takes its height from this, the member cell prefab's rect, fetched in
    /// Start.
    /// </summary>
    private RectTransform _clanPlayerRect;

    [SerializeField]
    private ClanWarController _warController;

    [SerializeField]
    private GameScreen.ScreenManager _screenManager;

    [SerializeField]
    private GameScreen.UIScreen _userScreen;

    [SerializeField]
    private LocalUserProfileWindow _localProfileWindow;

    [SerializeField]
    private LegionWindow _legionWindow;

    [SerializeField]
    private Text _maxBattlesReachedLabel;

    [SerializeField]
    private Text _waitingForNextWarLabel;

    [SerializeField]
    private Text _clanBonusLabel;

    [SerializeField]
    private Text _opponentBonusLabel;

    [SerializeField]
    private GameObject _enterLobbyButton;

    [SerializeField]
    private GameObject _startBattleButton;

    [SerializeField]
    private GameObject _awaitingLeadershipButton;

    [SerializeField]
    private GameObject _awaitingOpponentButton;

    [SerializeField]
    private Text _opponentReadyLabel;

    [SerializeField]
    private GameObject _opponentReadyBg;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _opponentReady;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _opponentNotReady;

    [SerializeField]
    private GameObject _loadingImage;

    [SerializeField]
    private UserProfileWindow _profileWindow;

    /// <summary>
    /// Both alert labels share this flag, so only one alert fade runs at a time.
    /// </summary>
    bool _animatingRankLabel;

    enum AlertType
    {
        MAX_BATTLES,
        WAITING_WAR
    }

    #region public interface

    public void SelectPanel(int index)
    {
        for(int i = 0; i < _panels.Length; i++)
        {
            _panels[i].SetActive(index == i);
        }
        // The member list is rebuilt each time its tab is selected.
        if(index == 1)
        {
            _clanPlayersScroller.ReloadData();
        }
    }
    #endregion

    #region Unity
    /// <summary>
    /// The delegate is set before any reload so the scroller can ask this screen for its rows.
    /// </summary>
    void Start()
    {
        _clanPlayerRect = _clanPlayerCell.GetComponent<RectTransform>();
        _clanPlayersScroller.Delegate = this;
        SelectPanel(0);
        App.ClanWarUpdated += UpdateSyncBattleUI;
        App.ClanWarContributionsUpdated += UpdateContributions;
    }

    void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.ClanWarUpdated -= UpdateSyncBattleUI;
            App.ClanWarContributionsUpdated -= UpdateContributions;
        }

        StopAllCoroutines();
    }

    void UpdateContributions()
    {
        // Skips reloading while the scroller is hidden. Selecting its tab reloads it anyway.
        if(_clanPlayersScroller.gameObject.activeInHierarchy)
        {
            _clanPlayersScroller.ReloadData();
        }
    }

    void OnEnable()
    {
        // Polls at once, then every 60 seconds while enabled, and OnDisable cancels it. The method
        // is found by name, so FetchClanWarUpdates must keep that name.
        InvokeRepeating("FetchClanWarUpdates", 0f, 60f);
        List<ClanWarSyncBattleCell.ResultType> results = new List<ClanWarSyncBattleCell.ResultType>();

        // Builds one slot per allowed battle. A played result 'W' becomes a victory, any other
        // character a defeat, and unplayed slots stay empty. E.g. maxBattles 5 and results "WLW"
        // give victory, defeat, victory, empty, empty. App.ClanWar must already be loaded when the
        // screen is enabled.
        for(int i = 0; i < App.SyncBattleConfig.maxBattles; i++)
        {
            if(i < App.ClanWar.syncBattle.results.Length)
            {
                results.Add(App.ClanWar.syncBattle.results[i] == 'W' ? ClanWarSyncBattleCell.ResultType.VICTORY : 
                                                                        ClanWarSyncBattleCell.ResultType.DEFEAT);
            }
            else
            {
                results.Add(ClanWarSyncBattleCell.ResultType.EMPTY);
            }
        }

        _animatingRankLabel = false;
        _maxBattlesReachedLabel.color = new Color(1f, 1f, 1f, 0f);
        _waitingForNextWarLabel.color = new Color(1f, 1f, 1f, 0f);
        _syncBattleBar.Setup(results);
        // Bonuses are multipliers shown as the percent above 1. E.g. 1.25 shows "25%" and 0.9
        // shows "-10%".
        _clanBonusLabel.text = string.Format("{0}%", Mathf.RoundToInt((App.ClanWar.ClanSyncWarBonus - 1) * 100));
        _opponentBonusLabel.text = string.Format("{0}%", Mathf.RoundToInt((App.ClanWar.OpponentSyncWarBonus - 1) * 100));
    }

    /// <summary>
    /// One timeline for either label: 0.2s fade in, 0.5s hold, 0.5s fade out. The type picks which
    /// label's alpha changes.
    /// </summary>
    IEnumerator ShowAlertLabel(AlertType type)
    {
        if (_animatingRankLabel)
            yield break;

        _animatingRankLabel = true;
        float fadeInDuration = 0.2f;
        float upDuration = 0.5f;
        float fadeOutDuration = 0.5f;

        float alpha = 0f;
        float dt = 0f;

        while (dt < fadeInDuration)
        {
            dt += Time.deltaTime;

            alpha = Mathf.Lerp(0f, 1f, dt / fadeInDuration);

            if(type == AlertType.MAX_BATTLES)
            {
                _maxBattlesReachedLabel.color = new Color(1f, 1f, 1f, alpha);
            }
            else if(type == AlertType.WAITING_WAR)
            {
                _waitingForNextWarLabel.color = new Color(1f, 1f, 1f, alpha);
            }
            
            yield return new WaitForEndOfFrame();
        }

        dt = 0f;

        while (dt < upDuration)
        {
            dt += Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }

        dt = 0f;

        while (dt < fadeOutDuration)
        {
            dt += Time.deltaTime;

            alpha = Mathf.Lerp(1f, 0f, dt / fadeOutDuration);

            if (type == AlertType.MAX_BATTLES)
            {
                _maxBattlesReachedLabel.color = new Color(1f, 1f, 1f, alpha);
            }
            else if (type == AlertType.WAITING_WAR)
            {
                _waitingForNextWarLabel.color = new Color(1f, 1f, 1f, alpha);
            }
            
            yield return new WaitForEndOfFrame();
        }

        _animatingRankLabel = false;
    }

    void OnDisable()
    {
        CancelInvoke();
        StopAllCoroutines();
    }

    /// <summary>
    /// UpdateClanWar only starts a request. Until it finishes, the redraws here use the data
    /// already stored.
    /// </summary>
    void FetchClanWarUpdates()
    {
        _warController.UpdateClanWar();
        UpdateSyncBattleUI();
        UpdateContributions();
    }

    void UpdateSyncBattleUI()
    {
        if (App.ClanWar == null || App.ClanWar.syncBattle == null)
            return;

        // The lobby button shows only for a valid war whose clan battle count is below the
        // maximum. The other battle controls are always hidden here.
        _enterLobbyButton.SetActive(App.ClanWar.valid && App.ClanWar.ClanBattleCount < App.SyncBattleConfig.maxBattles);
        _startBattleButton.SetActive(false);
        _awaitingOpponentButton.SetActive(false);
        _awaitingLeadershipButton.SetActive(false);
        _opponentReadyBg.SetActive(false);
    }

    public void Init()
    {
    }

    void Update()
    {
        
    }

    public void GoBack()
    {
        FindObjectOfType<GameScreen.ScreenManager>().Back();
    }
    #endregion

    #region IEnhancedScrollerDelegate
    public int GetNumberOfCells(EnhancedScroller scroller)
    {
        // Two fixed rows for the clan bonuses, plus one row for each contribution of every clan in
        // the dictionary.
        int count = 2;

        foreach (KeyValuePair<UniqueId, HandlerResponses.ClanWrapper.ClanWarContributions> entry in App.ClanWarContributionsDict)
        {
            count += entry.Value.contributions.Count;
        }

        return count;
    }

    /// <summary>
    /// Every row, bonus rows included, uses the member cell's height.
    /// </summary>
    public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
    {
        return _clanPlayerRect.rect.height;
    }

    public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
    {
        // Row 0 is the player's clan and row 1 the opponent. The bonus is modified score minus raw
        // score, e.g. 1200 and 1000 give 200.
        if(dataIndex < 2)
        {
            ClanWarBonusKillCell killBonus = scroller.GetCellView(_killBonusCell) as ClanWarBonusKillCell;

            long bonus = dataIndex == 0 ? (App.ClanWar.ClanModifiedScore - App.ClanWar.clanScore) : 
                                            (App.ClanWar.OpponentModifiedScore - App.ClanWar.opponentScore);
            string clanName = dataIndex == 0 ? App.ClanWar.clanName : App.ClanWar.opponentName;
            UniqueId clanBadgeBg = dataIndex == 0 ? App.ClanWar.clanBadgeBg : App.ClanWar.opponentBadgeBg;
            UniqueId clanBadgePatter = dataIndex == 0 ? App.ClanWar.clanBadgePattern : App.ClanWar.opponentBadgePattern;

            killBonus.Setup(bonus, clanName, clanBadgeBg, clanBadgePatter);
            killBonus.gameObject.SetActive(true);

            return killBonus;
        }
        else
        {
            // The merged list is rebuilt and sorted for each requested row. Both clans' entries
            // must already be in the dictionary.
            List<ClanWarMemberCell.ClanWarMemberEntry> memberEntries = new List<ClanWarMemberCell.ClanWarMemberEntry>();

            foreach (HandlerResponses.ClanWrapper.ClanWarContribution member in App.ClanWarContributionsDict[App.ClanWar.clanId].contributions)
            {
                memberEntries.Add(new ClanWarMemberCell.ClanWarMemberEntry(member, App.ClanWar.clanBadgeBg, App.ClanWar.clanBadgePattern, App.ClanWar.clanName));
            }

            foreach (HandlerResponses.ClanWrapper.ClanWarContribution member in App.ClanWarContributionsDict[App.ClanWar.opponentId].contributions)
            {
                memberEntries.Add(new ClanWarMemberCell.ClanWarMemberEntry(member, App.ClanWar.opponentBadgeBg, App.ClanWar.opponentBadgePattern, App.ClanWar.opponentName));
            }

            ClanWarMemberCell clanMember = scroller.GetCellView(_clanPlayerCell) as ClanWarMemberCell;

            // False sorts before true, so active members come first. Within each group,
            // contribution is sorted high to low. Row 2 maps to list index 0 and rank 1.
            clanMember.Setup(memberEntries
                             .OrderBy(c => c.member.timeout)
                             .ThenByDescending(c => c.member.contribution)
                             .ToList()
                             [dataIndex - 2], dataIndex - 2 + 1);
            clanMember.gameObject.SetActive(true);

            // Cells are recycled, so removing the handler before adding it leaves exactly one per
            // cell.
            clanMember.EventItemClicked -= OpenProfileWindow;
            clanMember.EventItemClicked += OpenProfileWindow;

            return clanMember;
        }
    }
    #endregion

    public void OpenRewardsPopUp()
    {
        GameScreen.ScreenManager _screenManager = FindObjectOfType<GameScreen.ScreenManager>();

        ClanWarRewardsPopUp rewardsPopUp = _screenManager.ClanWarRewardsPopUp;
        // Init gets the clan's modified score before the window is appended.
        rewardsPopUp.Init(App.ClanWar.ClanModifiedScore);

        _screenManager.AppendWindow(rewardsPopUp);
    }

    public void ShowPlayerClan()
    {
        if (App.UserProfile.PlayerClan.Clan != null)
        {
            _screenManager.ShowScreen(_userScreen);
            _localProfileWindow.ShowLegion();
        }
    }

    public void ShowOpponentClan()
    {
        _screenManager.AppendWindow(_legionWindow);
        _legionWindow.Init(App.ClanWar.opponentId);
    }

    public void SetSyncBattleParticipation()
    {
        // The limit counts both clans' wins together. E.g. 2 and 1 against a maximum of 3 shows
        // the max-battles alert.
        long totalGames = App.ClanWar.clanSyncBattleWins + App.ClanWar.opponentSyncBattleWins;

        if (totalGames >= App.SyncBattleConfig.maxBattles)
        {
            StartCoroutine(ShowAlertLabel(AlertType.MAX_BATTLES));
            return;
        }

        App.SetSyncBattleParticipation(true);
    }

    public void JoinLobby()
    {
        StartCoroutine(JoinLobbyInternal());
    }

    private IEnumerator JoinLobbyInternal()
    {
        Framework.Task<bool> response = App.JoinSyncBattleLobby();
        yield return response;

        // A fault or a false result shows the waiting-for-war alert instead of opening the lobby.
        if ( !  response.IsFaulted && response.Result)
        {
            GameScreen.ScreenManager screenManager = GameObject.FindObjectOfType<GameScreen.ScreenManager>();
            screenManager.ShowScreen(screenManager.SyncBattleLobbyScreen);
        }
        else
        {
            StartCoroutine(ShowAlertLabel(AlertType.WAITING_WAR));
        }
    }

    #region profile
    void OpenProfileWindow(UniqueId publicId)
    {
        // The loading image stays up until a profile appears. For the local player it is hidden at
        // once.
        _loadingImage.gameObject.SetActive(true);
        
        if(publicId == App.UserProfile.PublicId)
        {
            _screenManager.ShowScreen(_userScreen);
            _localProfileWindow.ShowProfile();
            _loadingImage.gameObject.SetActive(false);
        }
        else
        {
            StartCoroutine(ProfileWindow(publicId));
        }
    }

    IEnumerator ProfileWindow(UniqueId publicId)
    {
        Framework.Task<HandlerResponses.UserProfile> profile = App.GetPublicUserProfile(publicId);
        yield return profile;

        // On a fault no window opens, and only the loading image is hidden.
        if (!profile.IsFaulted)
        {
            HandlerResponses.UserProfile result = profile.Result;

            User.Profile profileResult = result.Create(App.UserProfileData);

            _profileWindow.Setup(profileResult);
            _screenManager.AppendWindow(_profileWindow);
        }

        _loadingImage.gameObject.SetActive(false);
    }
    #endregion
}
