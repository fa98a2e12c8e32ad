/*
 * Drives the local player's profile screen, which switches between four panels: a personal profile
 * with medals, the player's own clan with its members and clan-war results, a clan search list,
 * and a battle history list. The public navigation methods either refresh the panel already
 * showing or set CurrentWindow and simulate a click on that tab's button, and the panel methods
 * fill their views from App.UserProfile and App.Clan. Network data is fetched in coroutines that
 * wait on App tasks, copy results into info lists and call ReloadData on one of three
 * EnhancedScrollers. All three scrollers share this object as their delegate, which routes each
 * callback by comparing the scroller reference, and the members scroller changes its content with
 * the selected tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EnhancedUI;
using EnhancedUI.EnhancedScroller;
using HandlerResponses;
using ClanWrapper = HandlerResponses.ClanWrapper;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UserBattleHistory = HandlerResponses.UserBattleHistory;

public class LocalUserProfileWindow : UserProfileWindow, IEnhancedScrollerDelegate
{
    /// <summary>
    /// Which panel is showing or should be shown next; ClickButton maps each value to one tab
    /// button, and ShowProfile, ShowLegion and ShowLegionSearch compare against it to choose
    /// between refreshing and switching.
    /// </summary>
    public enum LocalUserProfileWindows
    {
        Individual,
        Legion,
        SearchLegion,
        Battles
    }

    /// <summary>
    /// Selects what the shared clan members scroller lists: MEMBERS shows _clanMemeberInfos and
    /// CLAN_WARS shows _clanWarResults entries, each with its own row height. The field starts at
    /// MEMBERS.
    /// </summary>
    private enum Tab
    {
        MEMBERS,
        CLAN_WARS
    }

    [SerializeField]
    protected GameObject _editButton;

    /// <summary>
    /// Tab objects that ClickButton sends a synthetic pointer click to, one per
    /// LocalUserProfileWindows value.
    /// </summary>
    [SerializeField]
    private GameObject _individualTabOff;

    [SerializeField]
    private GameObject _legionTabOff;

    [SerializeField]
    private GameObject _searchLegionTabOff;

    [SerializeField]
    private GameObject _battlesTabOff;

    /// <summary>
    /// The four panels; each Show*Window method activates its own and deactivates the other three.
    /// </summary>
    [SerializeField]
    private GameObject _individualPanel;

    [SerializeField]
    private GameObject _legionPanel;

    [SerializeField]
    private GameObject _searchLegionPanel;

    [SerializeField]
    private GameObject _battlesPanel;

    // Search clans 

    [SerializeField]
    private InputField _searchClanInputField;

    [SerializeField]
    private Button _searchButton;

    [SerializeField]
    private EnhancedScroller _searchClansScroller;

    [SerializeField]
    private GameObject _searching;

    [SerializeField]
    private GameObject _noClansFound;

    /// <summary>
    /// Template row for the search scroller; its RectTransform height is used for every row there.
    /// </summary>
    [SerializeField]
    private ClanItem _clanItem;

    // Legion

    [SerializeField]
    private GameObject _legionMembersScroll;

    [SerializeField]
    private GameObject _legionInfoPanel;

    [SerializeField]
    private GameObject _noLegionPanel;

    [SerializeField]
    private Text _clanWindowName;

    [SerializeField]
    private BadgeItemUI _clanWindowBadge;

    [SerializeField]
    private Text _clanWindowTotalScore;

    [SerializeField]
    private Text _clanWindowMembersCount;

    [SerializeField]
    private Text _clanWindowType;

    [SerializeField]
    private EnhancedScroller _clanMembersScroller;

    [SerializeField]
    private PlayerLeaderboardItem _playerItem;

    [SerializeField]
    private Image _loadingImage;

    [SerializeField]
    private UserProfileWindow _profileWindow;

    [SerializeField]
    private GameObject _leaveButton;

    [SerializeField]
    private GameObject _editClanButton;

    [SerializeField]
    private Text _minimumRankTitle;

    [SerializeField]
    private Image _minimumRankImage;

    [SerializeField]
    private GameObject _createClanButton;

    [SerializeField]
    private GameObject _joinClanButton;

    [SerializeField]
    private GameObject _lockedCreateClanButton;

    [SerializeField]
    private GameObject _lockedJoinClanButton;

    /// <summary>
    /// The minimum level is inserted into the {0} slot of the matching localized text.
    /// </summary>
    [SerializeField]
    private Text _minLevelToCreateClan;

    [SerializeField]
    private Text _minLevelToJoinClan;

    [SerializeField]
    private LocalizationKey _levelToCreateClanString;

    [SerializeField]
    private LocalizationKey _levelToJoinClanString;

    // Battles

    [SerializeField]
    private GameObject _noUserBattleRecord;

    [SerializeField]
    private GameObject _userBattleLoadingPanel;

    [SerializeField]
    private UserBattleHistorySummary _userBattleHistoryItem;

    [SerializeField]
    private EnhancedScroller _userBattlesScroller;

    [SerializeField]
    private UserBattleHistoryScoreboard _userBattleWindow;

    // Medals

    [SerializeField]
    private Sprite _bronzeMedal;

    [SerializeField]
    private LocalizationKey _bronzeMedalKey;

    [SerializeField]
    private Sprite _silverMedal;

    [SerializeField]
    private LocalizationKey _silverMedalKey;

    [SerializeField]
    private Sprite _goldMedal;

    [SerializeField]
    private LocalizationKey _goldMedalKey;

    [SerializeField]
    private LocalizationKey _tierKey;

    [SerializeField]
    private LocalizationKey _medalKey;

    [SerializeField]
    private RectTransform _medalsContent;

    /// <summary>
    /// Prefab cloned once per displayed medal and parented under _medalsContent.
    /// </summary>
    [SerializeField]
    private GameObject _medalItem;

    [SerializeField]
    private ClanWarCellView _clanWarCellView;

    /// <summary>
    /// Template for clan-war entries whose valid flag is set; _clanWarCellView is used for the
    /// rest.
    /// </summary>
    [SerializeField]
    private ClanWarCellView _currentClanWarCellView;
    /// <summary>
    /// Template rects cached in Awake so GetCellViewSize reads heights without a GetComponent call
    /// per row.
    /// </summary>
    private RectTransform _clanItemRect;
    private RectTransform _playerItemRect;
    private RectTransform _clanWarItemRect;
    private RectTransform _userBattleHistoryRect;

    /// <summary>
    /// Public id whose battle history last loaded with a history list; ShowBattlesWindow refetches
    /// whenever this differs from the current player's id, so the unset default forces the first
    /// load.
    /// </summary>
    private UniqueId _lastBattleHistoryLocalId;
    /// <summary>
    /// Rows the search scroller shows: either a copy of the suggestions or the latest search
    /// results.
    /// </summary>
    private List<ClanItem.ClanInfo> _searchedClanInfos;
    private List<PlayerLeaderboardItem.PlayerLeaderboardInfo> _clanMemeberInfos;
    private List<UserBattleHistorySummary.UserBattleInfo> _userBattlesInfos;
    /// <summary>
    /// Null until suggestions are first requested; after that ShowSearchLeagionWindow copies this
    /// list instead of requesting again.
    /// </summary>
    private List<ClanItem.ClanInfo> _suggestedClanInfos;
    private List<MedalItem> _medalsList;
    /// <summary>
    /// True while a search request runs, so SearchClan ignores further submits.
    /// </summary>
    private bool _isSearching;
    /// <summary>
    /// Invoked after every public profile load attempt in ProfileWindow, successful or not.
    /// </summary>
    public Action FinishedLoadingPublicProfile;
    private Tab _currentTab;
    /// <summary>
    /// Given an empty battle list in Awake so the clan wars tab can count cells before any result
    /// arrives.
    /// </summary>
    private ClanWrapper.ClanWarResults _clanWarResults;

    public LocalUserProfileWindows CurrentWindow { get; set; }

    public bool FromTutorial { get; set; }

    /// <summary>
    /// Set true once a suggestion request adds at least one clan, and false when a search request
    /// succeeds.
    /// </summary>
    public bool SuggestedClans { get; set; }
    /// <summary>
    /// Lists, cached rects and scroller delegates are set up before any scroller can ask for cells.
    /// Event registration waits for ServerSyncDone, and also runs now if a profile already exists;
    /// because RegisterEvents removes its handler before adding it, running it both here and after
    /// a later sync leaves a single ClanUpdated subscription.
    /// </summary>
    private void Awake()
    {
        _userBattlesInfos = new List<UserBattleHistorySummary.UserBattleInfo>();
        _searchedClanInfos = new List<ClanItem.ClanInfo>();
        _clanItemRect = _clanItem.GetComponent<RectTransform>();
        _playerItemRect = _playerItem.GetComponent<RectTransform>();
        _clanWarItemRect = _clanWarCellView.GetComponent<RectTransform>();
        _userBattleHistoryRect = _userBattleHistoryItem.GetComponent<RectTransform>();
        _clanWarResults = new ClanWrapper.ClanWarResults();
        _clanWarResults.clanWarBattles = new List<ClanWrapper.ClanWarResult>();
        _searchClansScroller.Delegate = this;
        _clanMembersScroller.Delegate = this;
        _userBattlesScroller.Delegate = this;
        _medalsList = new List<MedalItem>();
        App.ServerSyncDone += RegisterEvents;
        if (App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    private void RegisterEvents()
    {
        App.UserProfile.ClanUpdated -= ClanUpdated; // Make sure we dont attach multiple times
        App.UserProfile.ClanUpdated += ClanUpdated;
        // Medals are rebuilt after each sync because which ones are won comes from the profile.
        SetUpMedals();
    }

    private void OnEnable()
    {
        // If we already get sync prior to OnEnable, setup the medals again
        if (App.IsValid && App.UserProfile != null)
        {
            SetUpMedals();
        }
    }

    /// <summary>
    /// Declared with new, so it hides the base method instead of overriding it. The sync handler is
    /// removed only while App.IsValid, and the clan handler only when a profile also exists.
    /// </summary>
    private new void OnDestroy()
    {
        if (App.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanUpdated -= ClanUpdated;
            }
        }
    }

    /// <summary>
    /// Redraws the clan panel only when it is the current window; any later ShowLegionWindow reads
    /// the profile again anyway.
    /// </summary>
    private void ClanUpdated()
    {
        if (CurrentWindow == LocalUserProfileWindows.Legion)
        {
            ShowLegionWindow();
        }
    }

    /// <summary>
    /// The header is filled from the local profile, and the flag and nickname handlers keep it
    /// current while open. Dismiss removes those handlers, so each Show needs one matching Dismiss
    /// to keep a single subscription each. ClickButton runs last so the tab for CurrentWindow
    /// opens.
    /// </summary>
    public override void Show()
    {
        _editButton.SetActive(true);
        Setup(App.UserProfile);
        App.UserProfile.FlagChanged += FlagChanged;
        App.UserProfile.NicknameChanged += NameChanged;
        base.Show();
        ClickButton();
    }

    /// <summary>
    /// Sends a synthetic pointer click to the tab object for CurrentWindow, so that object's click
    /// handlers run as if the user had tapped it. Values outside the four cases do nothing.
    /// </summary>
    private void ClickButton()
    {
        var Pointer = new PointerEventData(EventSystem.current);
        switch (CurrentWindow)
        {
            case LocalUserProfileWindows.Individual:
                ExecuteEvents.Execute(_individualTabOff, Pointer, ExecuteEvents.pointerClickHandler);
                break;
            case LocalUserProfileWindows.Legion:
                ExecuteEvents.Execute(_legionTabOff, Pointer, ExecuteEvents.pointerClickHandler);
                break;
            case LocalUserProfileWindows.SearchLegion:
                ExecuteEvents.Execute(_searchLegionTabOff, Pointer, ExecuteEvents.pointerClickHandler);
                break;
            case LocalUserProfileWindows.Battles:
                ExecuteEvents.Execute(_battlesTabOff, Pointer, ExecuteEvents.pointerClickHandler);
                break;
        }
    }


    public override void Dismiss()
    {
        App.UserProfile.FlagChanged -= FlagChanged;
        App.UserProfile.NicknameChanged -= NameChanged;
        base.Dismiss();
    }


    #region EnchancedScroller

    /// <summary>
    /// Counts come from whichever list backs the given scroller; the members scroller reports
    /// clan-war entries or members depending on _currentTab, and an unknown scroller gets 0.
    /// </summary>
    public int GetNumberOfCells(EnhancedScroller scroller)
    {
        if (scroller == _searchClansScroller)
        {
            return _searchedClanInfos.Count;
        }
        if (scroller == _clanMembersScroller)
        {
            if (_currentTab == Tab.CLAN_WARS)
            {
                return _clanWarResults.clanWarBattles.Count;
            }
            return _clanMemeberInfos.Count;
        }
        if (scroller == _userBattlesScroller)
        {
            return _userBattlesInfos.Count;
        }
        return 0;
    }

    /// <summary>
    /// Every row in one scroller has the same height, taken from the cached template rect, so
    /// dataIndex is not used.
    /// </summary>
    public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
    {
        if (scroller == _searchClansScroller)
        {
            return _clanItemRect.rect.height;
        }
        if (scroller == _clanMembersScroller)
        {
            if (_currentTab == Tab.CLAN_WARS)
            {
                return _clanWarItemRect.rect.height;
            }
            return _playerItemRect.rect.height;
        }
        if (scroller == _userBattlesScroller)
        {
            return _userBattleHistoryRect.rect.height;
        }
        return 0.0f;
    }
    /// <summary>
    /// Views are recycled by the scroller, so each click handler is removed before it is added; a
    /// reused view then carries one subscription rather than one per reuse.
    /// </summary>
    public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
    {
        if (scroller == _searchClansScroller)
        {
            var itemView = scroller.GetCellView(_clanItem) as ClanItem;
            itemView.SetUp(_searchedClanInfos[dataIndex]);
            itemView.gameObject.SetActive(true);
            itemView.EventItemClicked -= OpenClanWindow;
            itemView.EventItemClicked += OpenClanWindow;
            return itemView;
        }

        if (scroller == _clanMembersScroller)
        {
            if (_currentTab == Tab.CLAN_WARS)
            {
                var model = _clanWarResults.clanWarBattles[dataIndex];
                // GetCellView returns a recycled or new view of the chosen template, picked by the
                // entry's valid flag.
                var cellItem = scroller.GetCellView(model.valid ? _currentClanWarCellView : _clanWarCellView) as ClanWarCellView;
                cellItem.Setup(model);
                cellItem.gameObject.SetActive(true);
                return cellItem;
            }
            var itemView = scroller.GetCellView(_playerItem) as PlayerLeaderboardItem;
            itemView.SetUp(_clanMemeberInfos[dataIndex]);
            itemView.gameObject.SetActive(true);
            itemView.EventItemClicked -= OpenProfileWindowInternal;
            itemView.EventItemClicked += OpenProfileWindowInternal;
            return itemView;
        }

        if (scroller == _userBattlesScroller)
        {
            var itemView = scroller.GetCellView(_userBattleHistoryItem) as UserBattleHistorySummary;
            itemView.Setup(_userBattlesInfos[dataIndex]);
            itemView.gameObject.SetActive(true);
            itemView.EventItemClicked -= OpenUserBattleWindow;
            itemView.EventItemClicked += OpenUserBattleWindow;
            return itemView;
        }
        return null;
    }

    #endregion


    /// <summary>
    /// Keeps the header flag in step with the profile while the window is shown.
    /// </summary>
    private void FlagChanged()
    {
        SetFlag(App.UserProfile.CountryFlag);
    }


    /// <summary>
    /// Keeps the header name in step with the profile while the window is shown.
    /// </summary>
    private void NameChanged()
    {
        _userName.text = App.UserProfile.Nickname;
    }

    /// <summary>
    /// If the personal panel is already current it is shown directly; otherwise the new window is
    /// recorded and ClickButton triggers its tab.
    /// </summary>
    public void ShowProfile()
    {
        if (CurrentWindow == LocalUserProfileWindows.Individual)
        {
            ShowProfileWindow();
            return;
        }
        CurrentWindow = LocalUserProfileWindows.Individual;
        ClickButton();
    }

    /// <summary>
    /// Asks App to refresh the player's clan before either redrawing the clan panel or switching to
    /// it through its tab.
    /// </summary>
    public void ShowLegion()
    {
        App.UpdatePlayerClan();
        if (CurrentWindow == LocalUserProfileWindows.Legion)
        {
            ShowLegionWindow();
            return;
        }
        CurrentWindow = LocalUserProfileWindows.Legion;
        ClickButton();
    }

    public void ShowLegionSearch()
    {
        if (CurrentWindow == LocalUserProfileWindows.SearchLegion)
        {
            ShowSearchLeagionWindow();
            return;
        }
        CurrentWindow = LocalUserProfileWindows.SearchLegion;
        ClickButton();
    }

    public void ShowProfileWindow()
    {
        CurrentWindow = LocalUserProfileWindows.Individual;
        _individualPanel.SetActive(true);
        _legionPanel.SetActive(false);
        _searchLegionPanel.SetActive(false);
        _battlesPanel.SetActive(false);
    }

    /// <summary>
    /// LegionTutorialDone becomes true when the level reaches either clan threshold: level 10 with
    /// a join minimum of 8 and a create minimum of 15 gives true. With no clan, join and create are
    /// gated separately; the same example shows the join button and the locked create button.
    /// Without App.Clan both stay locked and the level texts keep their previous content.
    /// </summary>
    public void ShowLegionWindow()
    {
        if (App.Clan != null)
        {
            App.UserProfile.LegionTutorialDone = App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToJoinClan || App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToCreateClan;
        }
        CurrentWindow = LocalUserProfileWindows.Legion;
        _individualPanel.SetActive(false);
        _legionPanel.SetActive(true);
        _searchLegionPanel.SetActive(false);
        _battlesPanel.SetActive(false);

        if (App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            _noLegionPanel.SetActive(true);
            _legionMembersScroll.SetActive(false);
            _legionInfoPanel.SetActive(false);

            var allowJoining = false;
            var allowCreating = false;
            if (App.Clan != null)
            {
                allowJoining = App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToJoinClan;
                allowCreating = App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToCreateClan;
                _minLevelToCreateClan.text = string.Format(_levelToCreateClanString.GetLocalized(), App.Clan.MinLevelToCreateClan);
                _minLevelToJoinClan.text = string.Format(_levelToJoinClanString.GetLocalized(), App.Clan.MinLevelToJoinClan);
            }

            _joinClanButton.SetActive(allowJoining);
            _lockedJoinClanButton.SetActive(!allowJoining);

            _createClanButton.SetActive(allowCreating);
            _lockedCreateClanButton.SetActive(!allowCreating);
        }
        else
        {
            _noLegionPanel.SetActive(false);
            _legionMembersScroll.SetActive(true);
            _legionInfoPanel.SetActive(true);

            _clanWindowName.text = App.UserProfile.PlayerClan.Clan.name;
            _clanWindowBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(App.UserProfile.PlayerClan.Clan.background), App.ClanBadgePatterns.Get(App.UserProfile.PlayerClan.Clan.pattern));
            // N0 adds group separators and no decimals, e.g. 1234567 becomes "1,234,567" under an
            // English culture.
            _clanWindowTotalScore.text = string.Format("{0:N0}", App.UserProfile.PlayerClan.Clan.score);
            // Shown as current over maximum, e.g. "12/30".
            _clanWindowMembersCount.text = string.Format("{0}/{1}", App.UserProfile.PlayerClan.Clan.membershipCount, App.Clan.MaxMembers);
            _clanWindowType.text = App.Clan.Types[App.UserProfile.PlayerClan.Clan.clanType].type;

            // Editing is offered only for a clan role above 4; SetUpClanMembersLists gives the
            // owner level 5.
            _editClanButton.SetActive(App.UserProfile.PlayerClan.GetPlayerLevel(App.UserProfile.PublicId) > 4);
            _minimumRankTitle.text = App.Ranks.Get(App.UserProfile.PlayerClan.Clan.minimumRank).Title;
            _minimumRankImage.sprite = App.Ranks.Get(App.UserProfile.PlayerClan.Clan.minimumRank).Sprite;
            _clanDescription.text = App.UserProfile.PlayerClan.Clan.description;

            // Member rows are rebuilt every time; the scroller reloads only while its object is
            // active, otherwise the rows appear on the next reload such as a tab selection.
            SetUpClanMembersLists();
            if (_legionMembersScroll.activeInHierarchy)
            {
                _clanMembersScroller.ReloadData();
            }
            // Unity cannot start a coroutine on an inactive GameObject, so clan-war results are
            // requested only while this window is active.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(GetClanWarResults(App.UserProfile.PlayerClan.Clan.publicId));
            }
        }
    }

    /// <summary>
    /// The stored results are replaced only when the task succeeds with a non-null result;
    /// otherwise the previous ones stay. The scroller reloads only on the clan wars tab, and
    /// SelectClanWarsTab picks the new data up later.
    /// </summary>
    private IEnumerator GetClanWarResults(UniqueId clanId)
    {
        var response = App.GetLastClanWarsResults(clanId);
        yield return response;
        if (!response.IsFaulted && response.Result != null)
        {
            _clanWarResults = response.Result;
            if (_currentTab == Tab.CLAN_WARS)
            {
                _clanMembersScroller.ReloadData();
            }
        }
    }

    /// <summary>
    /// Builds the member rows: the owner is made from the clan's owner fields with level 5 and
    /// appended, then everyone is sorted by total score descending, ties by clan level ascending,
    /// and positions count from 1. Example: A with 500 at level 2, the owner with 500 and B with
    /// 300 give A "1", owner "2", B "3".
    /// </summary>
    private void SetUpClanMembersLists()
    {
        _clanMemeberInfos = new List<PlayerLeaderboardItem.PlayerLeaderboardInfo>();
        if (App.UserProfile.PlayerClan.Clan.members != null && App.UserProfile.PlayerClan.Clan.members.Count > 0)
        {
            var playerRole = App.UserProfile.PlayerClan.GetPlayerLevel(App.UserProfile.PublicId);
            var membersList = new List<PlayerClanData.PlayerClan.Member>(App.UserProfile.PlayerClan.Clan.members.AsEnumerable());
            var ownerInfo = new PlayerClanData.PlayerClan.Member();
            ownerInfo.countryFlagId = App.UserProfile.PlayerClan.Clan.ownerCountryFlagId;
            ownerInfo.name = App.UserProfile.PlayerClan.Clan.ownerName;
            ownerInfo.publicId = App.UserProfile.PlayerClan.Clan.ownerPublicID;
            ownerInfo.rankId = App.UserProfile.PlayerClan.Clan.ownerRankId;
            ownerInfo.totalScore = App.UserProfile.PlayerClan.Clan.ownerTotalScore;
            ownerInfo.leagueScore = App.UserProfile.PlayerClan.Clan.ownerLeagueScore;
            ownerInfo.leagueId = App.UserProfile.PlayerClan.Clan.ownerLeagueId;
            ownerInfo.subLeague = App.UserProfile.PlayerClan.Clan.ownerSubLeague;
            ownerInfo.clanIdContributingTo = App.UserProfile.PlayerClan.Clan.ownerClanIdContributingTo;
            ownerInfo.lastClanMissionContributionDate = App.UserProfile.PlayerClan.Clan.ownerLastClanMissionContributionDate;
            ownerInfo.level = 5;
            membersList.Add(ownerInfo);
            var sortedMembers = membersList.OrderByDescending(x => x.totalScore).ThenBy(x => x.level);

            var position = 1;
            foreach (var member in sortedMembers)
            {
                var entryLeader = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
                entryLeader.flag = App.Flags.Get(member.countryFlagId, App.Flags[0]).Sprite;
                entryLeader.name = member.name;
                entryLeader.isPlayer = member.publicId == App.UserProfile.PublicId;
                entryLeader.rank = App.Ranks.Get(member.rankId).Sprite;
                entryLeader.score = string.Format("{0}", member.totalScore);
                entryLeader.leagueScore = string.Format("{0}", member.leagueScore);
                entryLeader.leagueId = member.leagueId;
                entryLeader.subLeague = member.subLeague;
                entryLeader.publicId = member.publicId;
                entryLeader.position = position.ToString();
                entryLeader.levelInClan = member.level;
                // The local player's own row is never editable.
                if (member.publicId == App.UserProfile.PublicId)
                {
                    entryLeader.canEdit = false;
                }
                else
                {
                    // levelOffset is how many levels the local player sits above this member. Any
                    // one rule allows editing: the local player owns the clan; role at least 3
                    // with the demote offset reached; the promote offset reached; or the remove
                    // role and remove offset both reached. Example: role 4 and member level 2 give
                    // offset 2, which passes the promote rule when MinLevelOffsetToPromoteMember
                    // is 2 or less.
                    var levelOffset = playerRole - entryLeader.levelInClan;
                    entryLeader.canEdit = ownerInfo.publicId == App.UserProfile.PublicId ||
                                            (playerRole >= 3 && levelOffset >= App.Clan.MinLevelOffsetToDemoteMember) ||
                                            levelOffset >= App.Clan.MinLevelOffsetToPromoteMember ||
                                            (playerRole >= App.Clan.MinLevelToRemoveMember && levelOffset >= App.Clan.MinLevelOffsetToRemoveMember);
                }
                position++;
                _clanMemeberInfos.Add(entryLeader);
            }
        }
        else
        {
            // With no member list, a single row is made for the owner alone at position 1, at
            // level 5 and never editable.
            var ownerInfo = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
            ownerInfo.flag = App.Flags.Get(App.UserProfile.PlayerClan.Clan.ownerCountryFlagId, App.Flags[0]).Sprite;
            ownerInfo.name = App.UserProfile.PlayerClan.Clan.ownerName;
            ownerInfo.isPlayer = App.UserProfile.PlayerClan.Clan.ownerPublicID == App.UserProfile.PublicId;
            ownerInfo.rank = App.Ranks.Get(App.UserProfile.PlayerClan.Clan.ownerRankId, App.Ranks[0]).Sprite;
            ownerInfo.score = string.Format("{0}", App.UserProfile.PlayerClan.Clan.ownerTotalScore);
            ownerInfo.leagueScore = string.Format("{0}", App.UserProfile.PlayerClan.Clan.ownerLeagueScore);
            ownerInfo.leagueId = App.UserProfile.PlayerClan.Clan.ownerLeagueId;
            ownerInfo.subLeague = App.UserProfile.PlayerClan.Clan.ownerSubLeague;
            ownerInfo.publicId = App.UserProfile.PlayerClan.Clan.ownerPublicID;
            ownerInfo.position = "1";
            ownerInfo.levelInClan = 5;
            ownerInfo.canEdit = false;
            _clanMemeberInfos.Add(ownerInfo);
        }
    }

    /// <summary>
    /// The loading panel shows and history is requested only when the stored id differs from the
    /// current player's, such as on first opening or after an account change. Otherwise the cached
    /// rows stay and the no-record panel shows when the cache is empty.
    /// </summary>
    public void ShowBattlesWindow()
    {
        var userHasSwitched = _lastBattleHistoryLocalId != App.UserProfile.PublicId;
        CurrentWindow = LocalUserProfileWindows.Battles;
        _individualPanel.SetActive(false);
        _legionPanel.SetActive(false);
        _searchLegionPanel.SetActive(false);
        _battlesPanel.SetActive(true);
        _userBattleLoadingPanel.SetActive(userHasSwitched);
        _noUserBattleRecord.SetActive(!userHasSwitched && _userBattlesInfos != null && _userBattlesInfos.Count == 0);
        
        if (userHasSwitched)
        {
            StartCoroutine(GetUserBattleHistoryInternal());
        }
    }

    /// <summary>
    /// On failure the loading panel is hidden and the no-record panel shown; the stored id stays
    /// unchanged, so the next opening requests again.
    /// </summary>
    private IEnumerator GetUserBattleHistoryInternal()
    {
        var battleHistories = App.GetUserBattleHistory(App.UserProfile.PublicId);
        yield return battleHistories;
        if (!battleHistories.IsFaulted)
        {
            SetupBattlesInfo(battleHistories.Result);
        }
        else
        {
            _userBattleLoadingPanel.SetActive(false);
            _noUserBattleRecord.SetActive(true);
        }
    }

    /// <summary>
    /// Battles are ordered newest first by matchEndDate, and any whose mapId matches no entry in
    /// App.NetworkManager.PlayDatas is dropped. The stored id is updated only when the response has
    /// a history list; a null response shows the no-record panel and leaves the id, so the next
    /// opening retries. If every map is unknown the result is zero rows, and the no-record panel is
    /// not shown here.
    /// </summary>
    private void SetupBattlesInfo(UserBattleHistory json)
    {
        _userBattlesInfos = new List<UserBattleHistorySummary.UserBattleInfo>();
        _userBattleLoadingPanel.SetActive(false);
        if (json != null && json.battleHistories != null)
        {
            var sortedBattlesList = json.battleHistories.OrderByDescending(bh => bh.matchEndDate).ToList();
            foreach (var battle in sortedBattlesList)
            {
                var playData = App.NetworkManager.PlayDatas.FirstOrDefault(md => md.UniqueId == battle.mapId);
                if (playData != null)
                {
                    var mapInfo = new UserBattleHistorySummary.UserBattleInfo();
                    mapInfo.PlayData = playData;
                    mapInfo.MatchEndDate = battle.matchEndDate;
                    mapInfo.MatchResult = battle.matchResults;
                    if (mapInfo.MatchResult.botsResults == null)
                    {
                        // A match may have had no bots, so the list still has to be initialized
                        mapInfo.MatchResult.botsResults = new List<HandlerResponses.UserBattleHistory.Result>();
                    }
                    _userBattlesInfos.Add(mapInfo);
                }
            }
            _userBattlesScroller.ReloadData();
            _lastBattleHistoryLocalId = App.UserProfile.PublicId;
        }
        else
        {
            _noUserBattleRecord.SetActive(true);
        }
    }

    /// <summary>
    /// Clears the search input. The first opening creates an empty suggestions list and starts the
    /// request; because the list exists before the request finishes, reopening in the meantime
    /// copies what it holds rather than requesting again. Later openings replace any earlier search
    /// results with a copy of the suggestions.
    /// </summary>
    public void ShowSearchLeagionWindow()
    {
        CurrentWindow = LocalUserProfileWindows.SearchLegion;
        _individualPanel.SetActive(false);
        _legionPanel.SetActive(false);
        _searchLegionPanel.SetActive(true);
        _noClansFound.SetActive(false);
        _battlesPanel.SetActive(false);
        _searchClanInputField.text = string.Empty;
        if (_suggestedClanInfos == null)
        {
            _suggestedClanInfos = new List<ClanItem.ClanInfo>();
            StartCoroutine(GetSuggestedClansTask());
        }
        else
        {
            _searchedClanInfos = new List<ClanItem.ClanInfo>(_suggestedClanInfos.AsEnumerable());
            _searchClansScroller.ReloadData();
        }
    }

    /// <summary>
    /// Rows are cleared and reloaded so the spinner shows over an empty list. The player's own clan
    /// is skipped, and the spinner is hidden whether or not the request succeeded.
    /// </summary>
    private IEnumerator GetSuggestedClansTask()
    {
        _searching.SetActive(true);
        _searchedClanInfos.Clear();
        _searchClansScroller.ReloadData();
        var task = App.GetSuggestedClans(0,10);
        yield return task;
        if (!task.IsFaulted && task.Result != null)
        {
            Analytics.GetClansSuggestion(FromTutorial);
            var json = task.Result;
            foreach (var suggested in json.clans)
            {
                if (App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null && App.UserProfile.PlayerClan.Clan.publicId == suggested.publicId)
                {
                    continue;
                }
                var entry = new ClanItem.ClanInfo();
                entry.publicId = suggested.publicId;
                entry.name = suggested.name;
                entry.score = suggested.metadata.score.ToString();
                entry.members = suggested.membershipCount.ToString();
                entry.name = suggested.name;
                entry.backgroundId = suggested.metadata.icon.background;
                entry.patternId = suggested.metadata.icon.pattern;
                _suggestedClanInfos.Add(entry);
                SuggestedClans = true;
            }
            //Give a copy to the searched clans
            _searchedClanInfos = new List<ClanItem.ClanInfo>(_suggestedClanInfos.AsEnumerable());
            _searchClansScroller.ReloadData();
        }
        _searching.SetActive(false);
    }

    /// <summary>
    /// A submit is ignored while a search runs or when the term is three characters or fewer short
    /// after trimming: "ab " trims to length 2 and is rejected, "abc" passes. The untrimmed text is
    /// what gets sent.
    /// </summary>
    public void SearchClan()
    {
        var term = _searchClanInputField.text;
        if (_isSearching || string.IsNullOrEmpty(term) || term.Trim().Length <= 2)
        {
            return;
        }
        StartCoroutine(SearchClansTask(term));
    }

    /// <summary>
    /// Old rows are cleared before the request so they don't show while it runs. A faulted request,
    /// a null result or an empty clan list all end with the no-clans panel, and _isSearching is
    /// reset on every path.
    /// </summary>
    private IEnumerator SearchClansTask(string term)
    {
        _isSearching = true;
        _noClansFound.SetActive(false);
        _searching.SetActive(true);
        _searchedClanInfos.Clear();
        _searchClansScroller.ReloadData();
        HandlerResponses.ClanWrapper.SearchedClans searchedClans = null;
        var task = App.SearchClans(term);
        yield return task;
        if (!task.IsFaulted)
        {
            SuggestedClans = false;
            searchedClans = task.Result;
        }
        if (searchedClans != null && searchedClans.clans != null && searchedClans.clans.Count > 0)
        {
            foreach (var clan in searchedClans.clans)
            {
                var entry = new ClanItem.ClanInfo();
                entry.name = clan.name;
                entry.members = string.Format("{0}", clan.membershipCount);
                entry.score = clan.metadata.score.ToString();
                entry.patternId = clan.metadata.icon.pattern;
                entry.backgroundId = clan.metadata.icon.background;
                entry.publicId = clan.clanId;
                _searchedClanInfos.Add(entry);
            }
            _searchClansScroller.ReloadData();
            _searching.SetActive(false);
        }
        else
        {
            _searching.SetActive(false);
            _noClansFound.SetActive(true);
        }

        _isSearching = false;
    }

    /// <summary>
    /// The scoreboard receives the battle before it is pushed as a window.
    /// </summary>
    public void OpenUserBattleWindow(UserBattleHistorySummary.UserBattleInfo info)
    {
        _userBattleWindow.Setup(info);
        _screenManager.AppendWindow(_userBattleWindow);
    }

    /// <summary>
    /// Pushes the clan window and then initializes it with the selected clan's id.
    /// </summary>
    public void OpenClanWindow(UniqueId publicId)
    {
        _screenManager.AppendWindow(_legionWindow);
        _legionWindow.Init(publicId);
    }

    public void OpenProfileWindow(UniqueId publicId)
    {
        OpenProfileWindowInternal(publicId);
    }

    /// <summary>
    /// For the player's own id, the personal tab is clicked and the profile view set from the local
    /// profile without pushing a window; any other id shows the spinner and loads that profile.
    /// </summary>
    private void OpenProfileWindowInternal(UniqueId publicId)
    {
        if (publicId == App.UserProfile.PublicId)
        {
            var Pointer = new PointerEventData(EventSystem.current);
            ExecuteEvents.Execute(_individualTabOff, Pointer, ExecuteEvents.pointerClickHandler);
            _profileWindow.Setup(App.UserProfile);
        }
        else
        {
            _loadingImage.gameObject.SetActive(true);
            StartCoroutine(ProfileWindow(publicId));
        }
    }

    /// <summary>
    /// The response is turned into a profile through Create with App.UserProfileData, and the
    /// window is pushed only on success; the spinner is hidden and FinishedLoadingPublicProfile
    /// invoked either way.
    /// </summary>
    private IEnumerator ProfileWindow(UniqueId publicId)
    {
        var profile = App.GetPublicUserProfile(publicId);
        yield return profile;
        if (!profile.IsFaulted)
        {
            var json = profile.Result;
            var auxProfile = json.Create(App.UserProfileData);
            _profileWindow.Setup(auxProfile);
            _screenManager.AppendWindow(_profileWindow);
        }
        _loadingImage.gameObject.SetActive(false);
        if (FinishedLoadingPublicProfile != null)
        {
            FinishedLoadingPublicProfile();
        }
    }

    /// <summary>
    /// Only opens the confirmation window; ConfirmLeaveClan sends the request.
    /// </summary>
    public void LeaveClan()
    {
        _screenManager.AppendWindow(_confirmLeaveLegionWindow);
    }

    public void ConfirmLeaveClan()
    {
        StartCoroutine(LeaveClanTask());
    }

    /// <summary>
    /// Ends without a request when there is no clan. On success the local clan reference is
    /// cleared, ClanFinishedUpdate(true) is called, and the panel is switched straight to the
    /// no-legion state; on failure nothing changes.
    /// </summary>
    private IEnumerator LeaveClanTask()
    {
        if (App.UserProfile == null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            yield break;
        }
        var task = App.LeaveClan(App.UserProfile.PlayerClan.Clan.publicId);
        yield return task;
        if (!task.IsFaulted)
        {
            App.UserProfile.PlayerClan.Clan = null;
            App.UserProfile.ClanFinishedUpdate(true);
            _noLegionPanel.SetActive(true);
            _legionMembersScroll.SetActive(false);
            _legionInfoPanel.SetActive(false);
        }
        yield break;
    }

    /// <summary>
    /// Each frame while the search panel is active, the search button is enabled only for trimmed
    /// input longer than two characters, the same threshold SearchClan checks.
    /// </summary>
    private void Update()
    {
        if (_searchLegionPanel.activeInHierarchy)
        {
            _searchButton.interactable = _searchClanInputField.text.Trim().Length > 2;
        }
    }

    /// <summary>
    /// Existing medal views are destroyed before rebuilding, so repeated calls from sync and
    /// OnEnable don't duplicate them. A medal with ResetByLeague is shown only if won; others are
    /// shown won or not. The reward's ToPosition is passed, or 0 when no reward matches.
    /// </summary>
    private void SetUpMedals()
    {
        foreach (var medal in _medalsList)
        {
            Destroy(medal.gameObject);
        }
        _medalsList.Clear();
        foreach (var medalData in App.Medals)
        {
            var alreadyWon = App.UserProfile.Medals.Find(x => x.UniqueId == medalData.UniqueId) != null;
            if (medalData.ResetByLeague && !alreadyWon)
            {
                continue;
            }
            var tournamentData = App.Tournaments.SingleOrDefault(x => x.Medal.UniqueId == medalData.UniqueId);
            var rewardData = App.TournamentRewards.Find(x => x.Medal != null && x.Medal.UniqueId == medalData.UniqueId);
            var medalView = InstantiateMedal(medalData.Sprite, medalData.Title, alreadyWon, tournamentData, rewardData ? rewardData.ToPosition : 0);
            _medalsList.Add(medalView);
        }
    }

    /// <summary>
    /// SetParent keeps the world transform by default, so local position and scale are reset
    /// afterwards to place the medal at the parent's origin at scale one for layout.
    /// </summary>
    private MedalItem InstantiateMedal(Sprite sprite, String title, bool won = true, TournamentData data = null, int from = 0)
    {
        var medalItem = Instantiate(_medalItem).GetComponent<MedalItem>();
        medalItem.Setup(sprite, title, won);
        medalItem.transform.SetParent(_medalsContent);
        medalItem.transform.localPosition = Vector3.zero;
        medalItem.transform.localScale = Vector3.one;
        medalItem.gameObject.SetActive(true);
        return medalItem;
    }

    /// <summary>
    /// Reloads because the count, row height and template all depend on _currentTab.
    /// </summary>
    public void SelectMembersTab()
    {
        _currentTab = Tab.MEMBERS;
        _clanMembersScroller.ReloadData();
    }
    /// <summary>
    /// Reloads so the shared scroller switches to clan-war rows and their height.
    /// </summary>
    public void SelectClanWarsTab()
    {
        _currentTab = Tab.CLAN_WARS;
        _clanMembersScroller.ReloadData();
    }
}
