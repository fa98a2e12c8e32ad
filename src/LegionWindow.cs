/*
 * Shows one clan's header, a member leaderboard and its clan-war history, and lets the local user
 * apply to join it or answer an invitation. Init clears the lists and starts two coroutines, one
 * fetching the clan and one fetching the war results, which can finish in either order. The window
 * is the delegate of a single EnhancedScroller, and _currentTab decides whether count, row height
 * and cell views come from _memberInfos or _clanWarResults. The loading icon is shown and hidden
 * per tab, so each coroutine touches it only when its own tab is current. Profile ClanUpdated
 * events, hooked on enable and after every server sync, lead to ShowLegionScreen, which swaps to
 * the user's own legion view once the user belongs to this clan.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using GameScreen;
using HandlerResponses;
using ClanWrapper = HandlerResponses.ClanWrapper;
using BRIBEVEL.Modules;

public class LegionWindow : Window, IEnhancedScrollerDelegate
{
    /// <summary>
    /// Chooses which data set the one shared scroller lists.
    /// </summary>
    private enum Tab
    {
        MEMBERS,
        CLAN_WARS
    }

    [SerializeField]
    private Text _clanName;

    [SerializeField]
    private Text _clanDescription;

    [SerializeField]
    private BadgeItemUI _clanBadge;

    [SerializeField]
    private Text _score;

    [SerializeField]
    private Text _membersCount;

    [SerializeField]
    private Text _clanType; 

    [SerializeField]
    private EnhancedScroller _playersScroller;

    [SerializeField]
    private PlayerLeaderboardItem _playerItem;

    [SerializeField]
    private GameObject _loadingIcon;

    [SerializeField]
    private GameObject _bgPlayerPanel;

    [SerializeField]
    private GameObject _joinButton;

    [SerializeField]
    private GameObject _joinResponsePendingMessage;

    [SerializeField]
    private GameObject _acceptButton;

    [SerializeField]
    private GameObject _declineButton;

    [SerializeField]
    private ScreenManager _screenManager;

    [SerializeField]
    private UserProfileWindow _profileWindow;

    [SerializeField]
    private LocalUserProfileWindow _localProfileWindow;

    [SerializeField]
    private Text _minimumRankTitle;

    [SerializeField]
    private Image _minimumRankImage;

    [SerializeField]
    private UIScreen _userScreen;

    [SerializeField]
    private Text _cantJoinReason;

    [SerializeField]
    private LocalizationKey _closedKey;

    [SerializeField]
    private LocalizationKey _needLvlKey;

    [SerializeField]
    private LocalizationKey _needRankKey;

    [SerializeField]
    private LocalizationKey _fullKey;

    [SerializeField]
    private Text _waitTime;

    [SerializeField]
    private LocalizationKey _waitTimeKey;

    [SerializeField]
    private ClanWarCellView _clanWarCellView;

    [SerializeField]
    private ClanWarCellView _currentClanWarCellView;

    [SerializeField]
    private UIScreen _localProfileScreen;

    /// <summary>
    /// Copied from the clan type when the clan loads. ApplyForMembershipTask reads it to choose
    /// between moving straight to the legion screen and showing the pending message.
    /// </summary>
    private bool _isAutoJoin;
    private RectTransform _playerItemRect;
    private RectTransform _clanWarItemRect;
    /// <summary>
    /// Rebuilt by GetClanTask, ordered by total score, with the owner included as a row.
    /// </summary>
    private List<PlayerLeaderboardItem.PlayerLeaderboardInfo> _memberInfos;
    private UniqueId _clanId;
    /// <summary>
    /// Holds an empty battle list from Init until results arrive, so the war tab can always be
    /// counted.
    /// </summary>
    private ClanWrapper.ClanWarResults _clanWarResults;
    private Tab _currentTab;
    /// <summary>
    /// Lets GetClanTask hide the loading icon on the war tab once the war results have already
    /// arrived.
    /// </summary>
    private bool _clanWarResultsLoaded;

    /// <summary>
    /// Caches both prefab rects because GetCellViewSize reads their heights for every row, and
    /// registers this window as the scroller's delegate.
    /// </summary>
    void Start()
    {
        _playerItemRect = _playerItem.GetComponent<RectTransform>();
        _clanWarItemRect = _clanWarCellView.GetComponent<RectTransform>();
        _playersScroller.Delegate = this;
    }

    /// <summary>
    /// Subscribing to ServerSyncDone catches a profile that appears after the sync. Calling
    /// RegisterEvents directly covers a profile that already exists.
    /// </summary>
    void OnEnable()
    {
        App.ServerSyncDone += RegisterEvents;
        if (App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    /// <summary>
    /// Clears join messages that may still be showing from the last clan. GetClanTask and
    /// ApplyForMembershipTask show them again when they apply.
    /// </summary>
    public override void Show()
    {
        base.Show();
        _cantJoinReason.gameObject.SetActive(false);
        _waitTime.gameObject.SetActive(false);
    }

    public override void Dismiss()
    {
        base.Dismiss();
    }

    /// <summary>
    /// Checks App.IsValid before removing handlers from App, and unhooks ClanUpdated only when a
    /// profile exists.
    /// </summary>
    void OnDisable()
    {
        if (App.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanUpdated -= UpdateUserClan;
            }
        }
    }

    /// <summary>
    /// Removing before adding keeps a single ClanUpdated handler, even though this runs from
    /// OnEnable and again on every sync.
    /// </summary>
    private void RegisterEvents()
    {
        if (App.UserProfile != null)
        {
            App.UserProfile.ClanUpdated -= UpdateUserClan;
            App.UserProfile.ClanUpdated += UpdateUserClan;
        }
    }

    private void UpdateUserClan()
    {
        ShowLegionScreen();
    }

    /// <summary>
    /// Resets the lists and reloads the scroller before fetching, so rows from a previously shown
    /// clan disappear at once. _currentTab is not reset, so the selected tab carries over to the
    /// next clan.
    /// </summary>
    public void Init(UniqueId clanId)
    {
        _memberInfos = new List<PlayerLeaderboardItem.PlayerLeaderboardInfo>();
        _clanWarResults = new ClanWrapper.ClanWarResults();
        _clanWarResultsLoaded = false;
        // The empty list keeps GetNumberOfCells on the war tab at 0 until results arrive.
        _clanWarResults.clanWarBattles = new List<ClanWrapper.ClanWarResult>();
        _playersScroller.ReloadData();
        _clanId = clanId;
        StartCoroutine(GetClanTask(_clanId));    
        StartCoroutine(GetClanWarResults(_clanId));
    }

    /// <summary>
    /// Any scroller other than _playersScroller gets 0 rows, and it also gets size 0 and no cell
    /// view below.
    /// </summary>
    public int GetNumberOfCells(EnhancedScroller scroller)
    {
        if (scroller == _playersScroller)
        {
            if(_currentTab == Tab.MEMBERS)
            {
                return _memberInfos.Count;
            }
            else if (_currentTab == Tab.CLAN_WARS)
            {
                return _clanWarResults.clanWarBattles.Count;
            }
           
        }

        return 0;
    }

    /// <summary>
    /// Every row on a tab has the same height: the player prefab height for members, the plain war
    /// prefab height for wars.
    /// </summary>
    public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
    {
        if (scroller == _playersScroller)
        {
            if (_currentTab == Tab.MEMBERS)
            {
                return _playerItemRect.rect.height;
            }
            else if (_currentTab == Tab.CLAN_WARS)
            {
                return _clanWarItemRect.rect.height;
            }

        }


        return 0;
    }

    /// <summary>
    /// Cell views are recycled by the scroller, so each one is filled again from the row at
    /// dataIndex every time it is requested.
    /// </summary>
    public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
    {
        if (scroller == _playersScroller)
        {
            if (_currentTab == Tab.MEMBERS)
            {
                PlayerLeaderboardItem cellView = scroller.GetCellView(_playerItem) as PlayerLeaderboardItem;
                cellView.SetUp(_memberInfos[dataIndex]);
                cellView.gameObject.SetActive(true);
                // A recycled cell keeps its handlers, so removing first stops repeated requests
                // from opening the profile several times per click.
                cellView.EventItemClicked -= OpenProfileWindow;
                cellView.EventItemClicked += OpenProfileWindow;
                return cellView;
            }
            else if (_currentTab == Tab.CLAN_WARS)
            {
                ClanWrapper.ClanWarResult values = _clanWarResults.clanWarBattles[dataIndex];
                // Battles marked valid use the _currentClanWarCellView prefab and all others use
                // _clanWarCellView. The cell is drawn from the scroller's pool for that prefab.
                ClanWarCellView cellView = scroller.GetCellView((values.valid ? _currentClanWarCellView : _clanWarCellView)) as ClanWarCellView;
                cellView.Setup(values);
                cellView.gameObject.SetActive(true);
                return cellView;
            }
            
        }

        return null;
    }

    /// <summary>
    /// Fetches the last clan-war results. Only when the war tab is current does it show the loading
    /// icon and, on success, reload the list and hide the icon.
    /// </summary>
    private IEnumerator GetClanWarResults(UniqueId clanId)
    {
        if (_currentTab == Tab.CLAN_WARS)
        {
            _loadingIcon.SetActive(true);
            _bgPlayerPanel.SetActive(false);
        }
        Framework.Task<ClanWrapper.ClanWarResults> response = App.GetLastClanWarsResults(clanId);
        yield return response;

        // On a fault or a null result nothing is stored, so the list stays empty and the flag
        // stays false.
        if (!response.IsFaulted && response.Result != null)
        {
            _clanWarResults = response.Result;
            _clanWarResultsLoaded = true;

            if (_currentTab == Tab.CLAN_WARS)
            {
                _playersScroller.ReloadData();
                _loadingIcon.SetActive(false);
                _bgPlayerPanel.SetActive(true);
            }
                
               
        }
    }

    /// <summary>
    /// Fetches the clan, fills the header, builds the member rows, and sets the join, pending,
    /// invite and reason widgets from the local user's standing.
    /// </summary>
    private IEnumerator GetClanTask(UniqueId clanId)
    {
        ClanWrapper.Clan clan = null;
        if (_currentTab == Tab.MEMBERS)
        {
            _loadingIcon.SetActive(true);
            _bgPlayerPanel.SetActive(false);
        }
        Framework.Task<ClanWrapper.Clan> response = App.GetClan(clanId);

        yield return response;

        if (!response.IsFaulted && response.Result != null)
        {
            clan = response.Result;
            _clanName.text = clan.name;
            // Turns a null description into an empty string.
            _clanDescription.text = string.IsNullOrEmpty(clan.metadata.description) ? string.Empty : clan.metadata.description;
            _clanBadge.UpdateBadge(
                App.ClanBadgeBackgrounds.Get(clan.metadata.icon.background),
                App.ClanBadgePatterns.Get(clan.metadata.icon.pattern)
                );

            _clanType.text = App.Clan.Types[clan.clanType].type;
            // N0 adds group separators from the current culture and drops decimals, for example
            // 1234567 becomes "1,234,567" in English.
            _score.text = string.Format("{0:N0}", clan.metadata.score);
            // Shows members against capacity, for example "12/30" when membershipCount is 12 and
            // MaxMembers is 30.
            _membersCount.text = string.Format("{0}/{1}", clan.membershipCount, App.Clan.MaxMembers);
            _minimumRankImage.sprite = App.Ranks.Get(clan.metadata.minimumRank).Sprite;
            _minimumRankTitle.text = App.Ranks.Get(clan.metadata.minimumRank).Title;

            if (clan.roster != null)
            {
                // The roster is copied so the owner can be appended without changing the clan
                // object.
                List<ClanWrapper.Membership> memberships = new List<ClanWrapper.Membership>(clan.roster.AsEnumerable());

                // The owner is turned into a Membership so it is sorted and numbered with the
                // others.
                ClanWrapper.Membership leader = new ClanWrapper.Membership();
                leader.user = new ClanWrapper.Player();
                leader.user.metadata = new ClanWrapper.PlayerMetadata();
                leader.user.metadata.countryFlagId = clan.owner.metadata.countryFlagId;
                leader.user.name = clan.owner.name;
                leader.user.publicId = clan.owner.publicId;
                leader.user.metadata.rankId =clan.owner.metadata.rankId;
                leader.user.metadata.totalScore = clan.owner.metadata.totalScore;
                leader.user.metadata.leagueScore = clan.owner.metadata.leagueScore;
                leader.user.metadata.leagueId = clan.owner.metadata.leagueId;
                leader.user.metadata.subLeague = clan.owner.metadata.subLeague;

                // The owner always gets clan level 5, the same value as in the no-roster branch
                // below.
                leader.level = 5;

                memberships.Add(leader);

                // Ranks by total score, highest first. With scores 900, 1200 and 300, positions
                // come out as 1 for 1200, 2 for 900 and 3 for 300. Ties keep roster order, so the
                // appended owner comes last among equal scores.
                var items = memberships.OrderByDescending(x => x.user.metadata.totalScore);
                int position = 1;
                foreach (var member in items)
                {
                    PlayerLeaderboardItem.PlayerLeaderboardInfo info = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
                    // App.Flags[0] is passed to Get as the fallback flag.
                    info.flag = App.Flags.Get(member.user.metadata.countryFlagId, App.Flags[0]).Sprite;
                    info.name = member.user.name;
                    // Marks the local user's own row by comparing public ids.
                    info.isPlayer = member.user.publicId == App.UserProfile.PublicId;
                    info.rank = App.Ranks.Get(member.user.metadata.rankId).Sprite;
                    info.score = member.user.metadata.totalScore.ToString();
                    info.leagueScore = member.user.metadata.leagueScore.ToString();
                    info.leagueId = member.user.metadata.leagueId;
                    info.subLeague = member.user.metadata.subLeague;
                    info.publicId = member.user.publicId;
                    info.position = position.ToString();
                    info.levelInClan = member.level;
                    // Rows built here are read-only.
                    info.canEdit = false;
                    position += 1;
                    _memberInfos.Add(info);
                }
            }
            else
            {
                // With no roster, the owner is the only row, at position "1".
                PlayerLeaderboardItem.PlayerLeaderboardInfo info = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
                info.flag = App.Flags.Get(clan.owner.metadata.countryFlagId, App.Flags[0]).Sprite;
                info.name = clan.owner.name;
                info.isPlayer = clan.owner.publicId == App.UserProfile.PublicId;
                info.rank = App.Ranks.Get(clan.owner.metadata.rankId).Sprite;
                info.score = clan.owner.metadata.totalScore.ToString();
                info.leagueScore = clan.owner.metadata.leagueScore.ToString();
                info.leagueId = clan.owner.metadata.leagueId;
                info.subLeague = clan.owner.metadata.subLeague;
                info.publicId = clan.owner.publicId;
                info.position = "1";
                info.levelInClan = 5;
                info.canEdit = false;
                _memberInfos.Add(info);
            }

            // Score and level are checked against the clan's minimum rank and the global minimum
            // level.
            int userScore = App.UserProfile.Stats.Score;
            int playerLevel = App.UserProfile.PlayerLevel.Level;

            _isAutoJoin = App.Clan.Types[clan.clanType].autoJoin;
            bool userHasPendingJoin = clan.memberships.pendingApplications.Find(x => x.user.publicId == App.UserProfile.PublicId) != null;

            // Join is shown only when the user has no clan, meets the rank score and minimum
            // level, has no pending application, the clan type allows applications and the clan is
            // not full. Every other case hides it.
            if (App.UserProfile.PlayerClan.Clan == null && userScore >= App.Ranks.Get(clan.metadata.minimumRank).ScoreNeeded && playerLevel >= App.Clan.MinLevelToJoinClan && !userHasPendingJoin)
            {
                if (App.Clan.Types[clan.clanType].allowApplication && clan.membershipCount < App.Clan.MaxMembers)
                {
                    _joinButton.SetActive(true);
                }
                else
                {
                    _joinButton.SetActive(false);
                }
            }
            else
            {
                _joinButton.SetActive(false);
            }

            // Only the first failing check is shown, in the order level, closed clan, rank, full.
            // Already being in a clan is not one of the reasons.
            if (!userHasPendingJoin)
            {
                if (playerLevel < App.Clan.MinLevelToJoinClan)
                {
                    _cantJoinReason.text = string.Format(_needLvlKey.GetLocalized(), App.Clan.MinLevelToJoinClan);
                    _cantJoinReason.gameObject.SetActive(true);
                }
                else if (!App.Clan.Types[clan.clanType].allowApplication)
                {
                    _cantJoinReason.text = _closedKey.GetLocalized();
                    _cantJoinReason.gameObject.SetActive(true);
                }
                else if (userScore < App.Ranks.Get(clan.metadata.minimumRank).ScoreNeeded)
                {
                    _cantJoinReason.text = _needRankKey.GetLocalized();
                    _cantJoinReason.gameObject.SetActive(true);
                }
                else if (clan.membershipCount >= App.Clan.MaxMembers)
                {
                    _cantJoinReason.text = _fullKey.GetLocalized();
                    _cantJoinReason.gameObject.SetActive(true);
                }
            }

            // Mirrors whether the user already has an application waiting on this clan.
            _joinResponsePendingMessage.SetActive(userHasPendingJoin);

            // A pending invite replaces Join with accept and decline, whatever was decided above.
            ClanWrapper.Membership invitation = clan.memberships.pendingInvites.Find(x => x.user.publicId == App.UserProfile.PublicId);
            if (invitation != null)
            {
                _acceptButton.SetActive(true);
                _declineButton.SetActive(true);
                _joinButton.SetActive(false);
            }
            else
            {
                _acceptButton.SetActive(false);
                _declineButton.SetActive(false);
            }
        }
        // Runs even when the request failed. On the war tab it hides the loading icon only if war
        // results have already arrived, otherwise GetClanWarResults hides it.
        if (_currentTab == Tab.MEMBERS || _clanWarResultsLoaded)
        {
            _playersScroller.ReloadData();
            _loadingIcon.SetActive(false);
            _bgPlayerPanel.SetActive(true);
        }
        
    }

    /// <summary>
    /// Join is hidden at once to stop repeated presses while the request runs. The analytics call
    /// happens only when the local profile screen is on top and showing suggested clans.
    /// </summary>
    public void JoinClanPressed()
    {
        StartCoroutine(ApplyForMembershipTask(_clanId));
        // Stops a second press from sending another application.
        _joinButton.SetActive(false);

        if (_screenManager.Top == _localProfileScreen && _localProfileWindow.SuggestedClans)
        {
            Analytics.TryiedToJoinClanOnSuggestedClans(_localProfileWindow.FromTutorial);
        }

    }
    /// <summary>
    /// A true result means the application went through. A false result shows the wait-time message
    /// with App.Clan.CooldownAfterDelete. A faulted request changes nothing.
    /// </summary>
    private IEnumerator ApplyForMembershipTask(UniqueId clanId)
    {
        Framework.Task<bool> response = App.ApplyForMembership(_clanId);

        yield return response;

        if (!response.IsFaulted)
        {
            if (response.Result)
            {
                // ShowLegionScreen acts only if the profile's clan is already this one. It is also
                // reached through ClanUpdated, so it runs again when the clan changes.
                if (_isAutoJoin)
                {
                    App.UpdatePlayerClan();
                    ShowLegionScreen();

                }
                else
                {
                    _joinResponsePendingMessage.SetActive(true);
                }
            }
            else
            {
                _waitTime.gameObject.SetActive(true);
                _waitTime.text = string.Format(_waitTimeKey.GetLocalized(), App.Clan.CooldownAfterDelete);
            }
        }
    }

    /// <summary>
    /// Does nothing unless the user's clan is this clan. Otherwise it closes this window, shows the
    /// user screen and opens its legion section.
    /// </summary>
    private void ShowLegionScreen()
    {
        if (App.UserProfile.PlayerClan.Clan != null)
        {
            if (App.UserProfile.PlayerClan.Clan.publicId == _clanId)
            {
                _screenManager.Back();
                _screenManager.ShowScreen(_userScreen);
                _localProfileWindow.ShowLegion();
            }
        }
    }

    /// <summary>
    /// Both answer buttons are hidden right away so only one answer is sent.
    /// </summary>
    public void AcceptInvitation()
    {
        StartCoroutine(AcceptInvitationTask(_clanId));
        _acceptButton.SetActive(false);
        _declineButton.SetActive(false);
    }

    /// <summary>
    /// Does not navigate itself. Moving to the legion screen happens through the ClanUpdated
    /// handler.
    /// </summary>
    private IEnumerator AcceptInvitationTask(UniqueId clanId)
    {
        Framework.Task response = App.ApproveOrDenyMembershipInvitation(_clanId, true);

        yield return response;

        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
        }
    }

    /// <summary>
    /// Hides both answer buttons right away, like AcceptInvitation.
    /// </summary>
    public void DeclineInvitation()
    {
        StartCoroutine(DeclineInvitationTask(_clanId));
        _declineButton.SetActive(false);
        _acceptButton.SetActive(false);

    }
    /// <summary>
    /// On success it refreshes the player's clan and leaves this window with Back.
    /// </summary>
    private IEnumerator DeclineInvitationTask(UniqueId clanId)
    {
        Framework.Task response = App.ApproveOrDenyMembershipInvitation(_clanId, false);

        yield return response;

        if (!response.IsFaulted)
        {

            App.UpdatePlayerClan();
            _screenManager.Back();
            _acceptButton.SetActive(false);
            _declineButton.SetActive(false);

        }
    }

    /// <summary>
    /// The loading icon covers the public profile fetch. The local user's own row skips the fetch
    /// and goes straight to the local profile screen.
    /// </summary>
    private void OpenProfileWindow(UniqueId publicId)
    {
        _loadingIcon.gameObject.SetActive(true);
        
        if (publicId == App.UserProfile.PublicId )
        {
            _screenManager.Back();
            _screenManager.ShowScreen(_localProfileScreen);

            _localProfileWindow.ShowProfile();
            
            _loadingIcon.gameObject.SetActive(false);
            
        }
        else
        {
            StartCoroutine(ProfileWindow(publicId));
        }

    }

    /// <summary>
    /// The loading icon is hidden whether or not the fetch faulted. The window changes only on
    /// success.
    /// </summary>
    private IEnumerator ProfileWindow(UniqueId publicId)
    {
        Framework.Task<UserProfile> profile = App.GetPublicUserProfile(publicId);
        yield return profile;

        if (!profile.IsFaulted)
        {
            UserProfile response = profile.Result;
            // Builds a User.Profile from the fetched profile together with App.UserProfileData
            // before handing it to the window.
            User.Profile publicUser = response.Create(App.UserProfileData);
            _profileWindow.Setup(publicUser);
            // Back closes this window before the profile window is appended.
            _screenManager.Back();
            _screenManager.AppendWindow(_profileWindow);
        }
        _loadingIcon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Switching tabs starts no fetch. The list shows whatever has arrived so far.
    /// </summary>
    public void SelectMembersTab()
    {
        _currentTab = Tab.MEMBERS;
        _playersScroller.ReloadData();
    }

    public void SelectClanWarsTab()
    {
        _currentTab = Tab.CLAN_WARS;
        _playersScroller.ReloadData();        
    }
}
