/*
 * Runs the missions screen. It builds rows for the clan mission and for the daily missions from
 * App.MissionsManager, and it updates their countdown labels every frame. It also toggles a clan
 * contributions leaderboard that takes turns on screen with the daily missions panel. Setup is the
 * central rebuild: it runs on server sync while the object is active, when clan contributions are
 * updated, and when the garage home bar finishes opening. Each run destroys every previous daily
 * row and creates new ones. _clanContributionsOpened follows the daily missions opener's
 * transition events, and Dismiss waits on those transitions before calling the base Dismiss.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using BRIBEVEL;
using GameScreen;


public class MissionsWindow : GameScreen.Window
{
    [SerializeField]
    GameObject _dailyTimePanel;
    [SerializeField]
    GameObject _dailyMissionItem;
    [SerializeField]
    GameObject _clanTimePanel;
    [SerializeField]
    GameObject _clanMissionItem;
    [SerializeField]
    GameObject _textClanMissionRemainingTime;
    [SerializeField]
    GameObject _textTimeToNextClanMission;
    [SerializeField]
    Window _garageHomeBottonBar;

    [SerializeField]
    GameScreen.ScreenManager _screenManager;
    [SerializeField]
    GameScreen.UIScreen _missionsScreen;

    [SerializeField]
    RectTransform _contentDailyMissions;
    [SerializeField]
    GameObject _contributions;
    [SerializeField]
    GameObject _loadingPanel;
    [SerializeField]
    Window _contributionsItems;
    [SerializeField]
    Window _contributionsDescription;
    [SerializeField]
    Window _dailyMissionsOpener;
    [SerializeField]
    RectTransform _contentClanMission;
    [SerializeField]
    List<ClanMissionContributionItem> _items;
    [SerializeField]
    GameObject _notContributingPlayersPanel;
    [SerializeField]
    Text _dailyTimeLeft;
    [SerializeField]
    Text _clanTimeLeft;
    [SerializeField]
    DailyMissionReward _dailyMissionRewardAnim;
    [SerializeField]
    Button _xBackButton;
    [SerializeField]
    Button _bgBackButton;
    [SerializeField]
    UserProfileWindow _profileWindow;
    [SerializeField]
    LocalUserProfileWindow _localProfileWindow;
    [SerializeField]
    GameScreen.UIScreen _localProfileScreen;
    [SerializeField]
    XmasEventManager _xmasEventManager;
    [SerializeField]
    XmasEventWindow _xmasWindow;
    [SerializeField]
    CheckInRewardsManager _checkInManager;
    [SerializeField]
    CheckInRewardsWindow _checkInWindow;

    /// <summary>
    /// The single clan mission row. SetupClanMission creates it on first need and then reuses it
    /// across Setup calls. CleanTableHard destroys it only when the player has no clan.
    /// </summary>
    ClanMissionListItem _clanUIItem;
    /// <summary>
    /// Maps each daily mission to its row, using MissionData.Item.Comparer instead of reference
    /// equality. It is null until Init runs, and CleanTableHard replaces it with an empty table on
    /// every Setup.
    /// </summary>
    Dictionary<MissionData.Item, MissionListItem> _missionsTable;
    bool _isInitialized = false;
    /// <summary>
    /// Set to true when the daily missions opener finishes closing, which means the contributions
    /// are showing. Set to false when the opener finishes opening. It never flips at the moment
    /// Open/CloseContributions is called.
    /// </summary>
    bool _clanContributionsOpened;
    float _lastClanUpdateRequestTime;

    /// <summary>
    /// Throttle for contribution requests, in seconds of unscaled time. For example, with a request
    /// at 10.0, opening again at 10.6 sends none, while opening at 11.2 sends one and stores 11.2.
    /// </summary>
    float _clanUpdateRequestTimeThreshold = 1f;

    public void Update()
    {
        // The clan row's info button is disabled while the daily missions opener is animating, so
        // the toggle can't be pressed mid-transition.
        if(_clanUIItem)
        {
            _clanUIItem.InfoButton.interactable = !(_dailyMissionsOpener.Appearing || _dailyMissionsOpener.Dismissing);
        }

        SetupClanTimer();
        SetupDailyTimer();
    }

    private void SetupClanTimer()
    {
        // Only the clan timer checks that the App singleton is valid. SetupDailyTimer reads
        // App.MissionsManager without that check.
        if (Framework.Singleton<App>.IsValid && App.MissionsManager.ClanMission != null)
        {
            // Exactly one of the two labels is visible: the remaining-time label while
            // contributions are open, and the time-to-next-mission label otherwise.
            _textClanMissionRemainingTime.SetActive(App.MissionsManager.IsClanMissionContributionTime);
            _textTimeToNextClanMission.SetActive(!App.MissionsManager.IsClanMissionContributionTime);

            var timeLeft = App.MissionsManager.ClanMissionTimeRemaining;
            // A negative remaining time is clamped to zero, so an expired countdown shows zero
            // instead of a negative span.
            if (timeLeft.TotalMilliseconds < 0)
            {
                timeLeft = System.TimeSpan.Zero;
            }
            _clanTimeLeft.text = Utils.FormatTimeSpanShorter(timeLeft);
        }
    }

    private void SetupDailyTimer()
    {
        var timeLeft = App.MissionsManager.DailyMissionsTimeRemaining;
        if (timeLeft.TotalMilliseconds < 0)
        {
            timeLeft = System.TimeSpan.Zero;
        }
        _dailyTimeLeft.text = Utils.FormatTimeSpanShorter(timeLeft);
    }

    public override void Show()
    {
        base.Show();
        _bgBackButton.interactable = true;
        _xBackButton.interactable = true;

        // Subscribed here and removed in Dismiss, so server syncs only rebuild the list while the
        // window is shown.
        App.ServerSyncDone += OnServerSync;
    }

    public override void Dismiss()
    {
        // The back buttons are made non-interactable before the dismissal coroutine starts
        // waiting, so they can't be pressed during the wait.
        _bgBackButton.interactable = false;
        _xBackButton.interactable = false;

        App.ServerSyncDone -= OnServerSync;

        _dailyMissionRewardAnim.EnforceDeactivate();
        StartCoroutine(BaseDismissCoroutine());
    }

    /// <summary>
    /// Waits for the opener to finish dismissing. If contributions are open, it closes them and
    /// waits until the opener has reopened and cleared the flag. Only then does it call the base
    /// Dismiss, so the window never closes with the contributions panel up.
    /// </summary>
    private IEnumerator BaseDismissCoroutine()
    {
        while (_dailyMissionsOpener.Dismissing)
            yield return null;

        if (_clanContributionsOpened)
        {
            CloseContributions();
        }

        while (_clanContributionsOpened)
            yield return null;

        base.Dismiss();
    }

    void OnServerSync()
    {
        // Setup is skipped while the window is inactive in the hierarchy.
        if (gameObject.activeInHierarchy)
            Setup();
    }

    void Init()
    {
        if (!_isInitialized)
        {
            // Created only once. Setup calls this before CleanTableHard, which iterates the table
            // and would fail on null.
            _missionsTable = new Dictionary<MissionData.Item, MissionListItem>(new MissionData.Item.Comparer());
            _isInitialized = true;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        EventOnCloseTransitionFinished += OnCloseFinish;
        _dailyMissionsOpener.EventOnOpenTransitionFinished += OnDailyMissionsOpened;
        _dailyMissionsOpener.EventOnCloseTransitionFinished += OnDailyMissionsClosed;

        // Setup is subscribed to contribution updates only if the App singleton exists when Awake
        // runs.
        if(Framework.Singleton<App>.IsValid)
        {
            App.MissionsManager.UpdatedClanContributions += Setup;
        }
    }

    /// <summary>
    /// Removes every handler added in Awake, in OnGarageHomeShown and for the clan row. Removing a
    /// handler that was never added does nothing, so this is fine even when OnGarageHomeShown never
    /// ran.
    /// </summary>
    void OnDestroy()
    {
        EventOnCloseTransitionFinished -= OnCloseFinish;
        _dailyMissionsOpener.EventOnOpenTransitionFinished -= OnDailyMissionsOpened;
        _dailyMissionsOpener.EventOnCloseTransitionFinished -= OnDailyMissionsClosed;

        if (Framework.Singleton<App>.IsValid)
        {
            App.MissionsManager.UpdatedClanContributions -= Setup;
        }

        _garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
        EventOnOpenTransitionFinished -= OnThisScreenTransitionedFinished;

        if (_clanUIItem)
        {
            EventOnOpenTransitionFinished -= _clanUIItem.OnWindowOpenShowAnimation;
            Destroy(_clanUIItem.gameObject);
        }
    }

    void OnDailyMissionsOpened(Window window)
    {
        _clanContributionsOpened = false;
    }

    void OnDailyMissionsClosed(Window window)
    {
        _clanContributionsOpened = true;
    }
    /// <summary>
    /// After this window's own close transition, the contributions container is deactivated.
    /// OpenContributions reactivates it.
    /// </summary>
    void OnCloseFinish(Window window)
    {
        _contributions.SetActive(false);
    }

    public void OnPressClanMissionInfo()
    {
        if (_clanContributionsOpened)
        {
            CloseContributions();
        }
        else
        {
            OpenContributions();
        }
    }

    /// <summary>
    /// Shows the loading panel, which SetupContributions hides once Setup runs after
    /// UpdatedClanContributions fires. It then shows the contribution windows and dismisses the
    /// daily missions opener. The flag turns true only when that dismissal finishes.
    /// </summary>
    void OpenContributions()
    {
        _loadingPanel.SetActive(true);

        if (Time.unscaledTime - _lastClanUpdateRequestTime > _clanUpdateRequestTimeThreshold)
        {
            App.MissionsManager.OnNeedContributions();
            _lastClanUpdateRequestTime = Time.unscaledTime;
        }

        _contributions.SetActive(true);
        _contributionsItems.Show();
        _contributionsDescription.Show();
        _dailyMissionsOpener.Dismiss();
    }

    void CloseContributions()
    {
        // The reverse of OpenContributions. _clanContributionsOpened becomes false once the
        // opener's open transition finishes.
        _contributionsItems.Dismiss();
        _contributionsDescription.Dismiss();
        _dailyMissionsOpener.Show();
    }

    void Setup()
    {
        // Init must run first because CleanTableHard enumerates _missionsTable.
        Init();

        CleanTableHard();

        SetupClanMission();

        SetupDailyMissions();

        SetupContributions();
    }

    void SetupClanMission()
    {
        var playerHasClan = PlayerHasClan();

        // The clan section appears only when the player has a clan and the manager holds a clan
        // mission. Otherwise both clan containers are hidden and nothing else is touched.
        var hasClanMission = playerHasClan && App.MissionsManager.ClanMission != null;

        _clanTimePanel.SetActive(hasClanMission);
        _contentClanMission.gameObject.SetActive(hasClanMission);

        if (!hasClanMission)
            return;

        _clanTimePanel.transform.SetAsLastSibling();

        _textClanMissionRemainingTime.SetActive(App.MissionsManager.IsClanMissionContributionTime);
        _textTimeToNextClanMission.SetActive(!App.MissionsManager.IsClanMissionContributionTime);

        if (!_clanUIItem)
        {
            GameObject go = InstantiateListItem(_clanMissionItem, _contentClanMission.transform);

            var ui = go.GetComponent<ClanMissionListItem>();
            // The row gets this window's open-transition event. CleanTableHard and OnDestroy
            // unsubscribe it before destroying the row.
            EventOnOpenTransitionFinished += ui.OnWindowOpenShowAnimation;
            _clanUIItem = ui;
        }

        _clanUIItem.transform.SetAsLastSibling();

        _clanUIItem.Setup(App.MissionsManager.ClanMission);

        _clanUIItem.InfoButton.interactable = !(_dailyMissionsOpener.Appearing || _dailyMissionsOpener.Dismissing);
    }

    void SetupDailyMissions()
    {
        var displayDailyMissions = App.MissionsManager.DailyMissions != null;

        _dailyTimePanel.SetActive(displayDailyMissions);

        if (!displayDailyMissions)
            return;

        _dailyTimePanel.transform.SetAsLastSibling();

        // offsetMax.y moves the top edge of the daily list down by 280 when a clan mission exists,
        // leaving room above it. This depends only on ClanMission and not on whether the player
        // has a clan.
        if (App.MissionsManager.ClanMission == null)
        {
            _contentDailyMissions.offsetMax = new Vector2(0, 0);
        }
        else
        {
            _contentDailyMissions.offsetMax = new Vector2(0, -280);
        }

        // Missions are ordered by RewardValue, lowest first. Because CleanTableHard just emptied
        // the table, the lookup misses every time and a new row is instantiated for each mission.
        foreach (var item in App.MissionsManager.DailyMissions.OrderBy(k => k.Data.RewardValue))
        {
            MissionListItem ui = null;
            _missionsTable.TryGetValue(item, out ui);

            if (ui == null)
            {
                GameObject go = InstantiateListItem(_dailyMissionItem, _contentDailyMissions.transform);
                ui = go.GetComponent<MissionListItem>();

                EventOnOpenTransitionFinished += ui.OnMissionListWindowOpenFinished;
            }

            // Removing before adding avoids a duplicate-key exception. If two missions compare
            // equal, the later one takes over the same row and re-runs Setup on it.
            _missionsTable.Remove(item);
            _missionsTable.Add(item, ui);
            ui.Setup(item);
        }
    }

    void SetupContributions()
    {
        // The loading panel is hidden before the early return, so it also disappears when there is
        // no clan data.
        _loadingPanel.SetActive(false);
        if (App.UserProfile == null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            return;
        }

        // The clan owner is built as an extra Member from the clan's owner fields, with level
        // fixed at 5, and appended to the members list.
        var clanOwer = new PlayerClanData.PlayerClan.Member();
        clanOwer.level = 5;
        clanOwer.name = App.UserProfile.PlayerClan.Clan.ownerName;
        clanOwer.missionContribution = App.UserProfile.PlayerClan.Clan.ownerMissionContribution;
        clanOwer.clanIdContributingTo = App.UserProfile.PlayerClan.Clan.ownerClanIdContributingTo;
        clanOwer.lastClanMissionContributionDate = App.UserProfile.PlayerClan.Clan.ownerLastClanMissionContributionDate;
        clanOwer.publicId = App.UserProfile.PlayerClan.Clan.ownerPublicID;

        List<PlayerClanData.PlayerClan.Member> filteredMembers;
        // A null or empty members list yields a list that holds only the owner.
        if (App.UserProfile.PlayerClan.Clan.members != null && App.UserProfile.PlayerClan.Clan.members.Count > 0)
        {
            filteredMembers = new List<PlayerClanData.PlayerClan.Member>(App.UserProfile.PlayerClan.Clan.members.AsEnumerable());
        }
        else
        {
            filteredMembers = new List<PlayerClanData.PlayerClan.Member>(1);
        }

        filteredMembers.Add(clanOwer);


        // Sorted by contribution (highest first), then members who can contribute before those who
        // can't, then by level (highest first). For example, two members with 50 each are ordered
        // by eligibility.
        var orderedMembers = filteredMembers.OrderByDescending(m => m.missionContribution).
            ThenByDescending(m =>
            {
                if (CanMemberContribute(m))
                    return 1;
                return 0;
            }).
            ThenByDescending(m => m.level).ToList();

        int itemIndex = 0;
        int placementIndex = 0;
        int badContributionIndex = -1;
        // Walks the fixed _items slots. Slots past the member count are hidden, and members past
        // the slot count are not shown. Ranks passed to Setup are 1-based.
        for (; itemIndex < _items.Count; itemIndex++)
        {
            _items[itemIndex].gameObject.SetActive(placementIndex < orderedMembers.Count);

            if (placementIndex < orderedMembers.Count)
            {
                var member = orderedMembers[placementIndex];
                var contributionStatus = CanMemberContribute(member);
                // Records the list position of the first member who can't contribute. It stays -1
                // if every shown member can.
                if (!contributionStatus && badContributionIndex == -1)
                {
                    badContributionIndex = placementIndex;
                }
                _items[itemIndex].Setup(itemIndex + 1, orderedMembers[placementIndex], contributionStatus);
                placementIndex++;
            }
        }

        // The not-contributing panel is shown only when some listed member can't contribute, and
        // it is moved to that member's position. For example, if index 2 is the first ineligible
        // member, the panel takes sibling index 2.
        _notContributingPlayersPanel.SetActive(badContributionIndex != -1);
        _notContributingPlayersPanel.transform.SetSiblingIndex(badContributionIndex);

    }

    private bool CanMemberContribute(PlayerClanData.PlayerClan.Member member)
    {
        // Without profile, clan membership or clan data, no member counts as able to contribute.
        if (App.UserProfile == null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
        {
            return false;
        }

        var currentClanID = App.UserProfile.PlayerClan.Clan.publicId;
        // A member can contribute when their contribution target is this clan, when they have no
        // target (UniqueId.Empty), or when their last contribution is at least seven calendar days
        // old.
        return member.clanIdContributingTo.Equals(currentClanID) || member.clanIdContributingTo.Equals(UniqueId.Empty) || LastClanContribitionWasLongerThanAWeek(member); //Last contribution was more than 7 days ago
    }

    private bool LastClanContribitionWasLongerThanAWeek(PlayerClanData.PlayerClan.Member member)
    {
        var actualDate = App.ServerTime;
        // Only calendar days are compared; the time of day is dropped. A contribution on day 1 at
        // 23:59 checked on day 8 at 00:01 gives 7 days, so the result is true.
        var today = new System.DateTime(actualDate.Year, actualDate.Month, actualDate.Day, 0, 0, 0);
        var lastContribution = member.lastClanMissionContributionDate;
        var lastContributionDayOnly = new System.DateTime(lastContribution.Year, lastContribution.Month, lastContribution.Day, 0, 0, 0);
        return today.Subtract(lastContributionDayOnly).Days >= 7;
    }


    bool PlayerHasClan()
    {
        return App.UserProfile != null && !App.UserProfile.ClanId.Equals(UniqueId.Empty);
    }

    void CleanTableHard()
    {
        // The clan row is destroyed only when the player has left their clan. Daily rows are
        // always destroyed and unsubscribed from the open event, and then the table is replaced.
        if (!PlayerHasClan() && _clanUIItem)
        {
            EventOnOpenTransitionFinished -= _clanUIItem.OnWindowOpenShowAnimation;
            Destroy(_clanUIItem.gameObject);
        }

        foreach (KeyValuePair<MissionData.Item, MissionListItem> pair in _missionsTable)
        {
            EventOnOpenTransitionFinished -= pair.Value.OnMissionListWindowOpenFinished;
            Destroy(pair.Value.gameObject);

        }

        _missionsTable = new Dictionary<MissionData.Item, MissionListItem>(new MissionData.Item.Comparer());
    }

    public void OnGarageHomeShown()
    {
        // Removing before adding keeps exactly one subscription however often this is called.
        _garageHomeBottonBar.EventOnOpenTransitionFinished -= OnGarageHomeTransitioned;
        _garageHomeBottonBar.EventOnOpenTransitionFinished += OnGarageHomeTransitioned;

        EventOnOpenTransitionFinished -= OnThisScreenTransitionedFinished;
        EventOnOpenTransitionFinished += OnThisScreenTransitionedFinished;
    }

    private void OnThisScreenTransitionedFinished(GameScreen.Window window)
    {
        // Opening this window marks the current mission data as seen.
        App.MissionsManager.HasNewMissionData = false;
    }

    void OnGarageHomeTransitioned(Window window)
    {
        // Nothing happens unless daily missions are enabled. Otherwise the list is rebuilt every
        // time.
        if (!App.MissionsManager.DailyMissionEnabled)
            return;

        Setup();
        // The auto-open is skipped on the session's first missions when every mission has been
        // collected.
        if (App.MissionsManager.IsSessionFirstMissions && App.MissionsManager.CollectedEveryMission())
            return;

        if (App.MissionsManager.HasNewMissionData && App.MissionsManager.AutoShowDailyMissions)
        {
            // The missions screen is appended only when new data is flagged, auto-show is on, no
            // rating prompt is due, and no Christmas or check-in reward is pending. The flag is
            // then cleared so the screen does not open again.
            if (!AppRater.ShouldAskForRating(App.UserProfile.Stats.Battles) && _xmasWindow.XmasReward == null && _checkInWindow.CheckInReward == null)
            {
                _screenManager.AppendScreen(_missionsScreen);
                App.MissionsManager.HasNewMissionData = false;
            }
        }
    }

    public void OnDailyMissionsUpdated()
    {
        // If the window is already up, the new-data flag is cleared first. The list is still
        // rebuilt, but the auto-open below is skipped.
        if (Active && !Dismissing)
        {
            App.MissionsManager.HasNewMissionData = false;
        }
        OnGarageHomeTransitioned(null);
    }

    public void OpenProfileWindow(UniqueId publicId)
    {
        _loadingPanel.SetActive(true);
        // The local player's own profile opens the local profile screen straight away. Any other
        // id is fetched through the coroutine.
        if (publicId == App.UserProfile.PublicId)
        {
            _screenManager.ShowScreen(_localProfileScreen);
            _localProfileWindow.ShowProfile();
            _loadingPanel.SetActive(false);
            return;
        }
        StartCoroutine(ProfileWindow(publicId));
    }

    IEnumerator ProfileWindow(UniqueId publicId)
    {
        var profileRequest = App.GetPublicUserProfile(publicId);

        yield return profileRequest;

        // A failed request opens no window, but the loading panel is hidden in both cases.
        if (!profileRequest.IsFaulted)
        {
            var dataResponse = profileRequest.Result;
            var profile = dataResponse.Create(App.UserProfileData);

            _profileWindow.Setup(profile);
            _screenManager.AppendWindow(_profileWindow);
        }
        _loadingPanel.SetActive(false);
    }

    GameObject InstantiateListItem(GameObject item, Transform parent)
    {

        GameObject go = Instantiate(item);
        go.SetActive(true);
        // SetParent keeps the world position by default, so the local position and scale are reset
        // afterwards to put the copy at the parent's origin at unit scale.
        go.transform.SetParent(parent);
        go.transform.SetAsLastSibling();
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;
        return go;
    }
}
