/*
 * Keeps the player's daily missions and clan mission in step with the server, claims their
 * rewards, and tells the UI when either changes. Menu loads, server syncs, claimed part-upgrade
 * orders and clan updates only raise "need to ask" flags. Each frame Update refreshes expiry
 * timers and may raise more flags, then AskForMissions starts at most one fetch coroutine. Fetched
 * data is validated, unwrapped into a MissionsSet or a ClanMissionData.Item, and the clan item
 * goes to ClanMissionHelper, which compares it with the previous one to choose a UI Transition.
 * Coroutines set the "might invoke" flags, and Update turns them into one DailyMissionsUpdated
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Framework;
using static Store;
using UnityEngine;

public class MissionsManager : MonoBehaviour
{
    /// <summary>
    /// Raised from Update for both daily and clan changes, and only while at least one handler is
    /// attached.
    /// </summary>
    public event Action DailyMissionsUpdated;
    /// <summary>
    /// Raised by SetContributions after per-member contribution values have been written into the
    /// clan data.
    /// </summary>
    public event Action UpdatedClanContributions;

    /// <summary>
    /// The DailyMissions setter sets this to true on the first assignment of the session and to
    /// false on later ones; the public setter can override it.
    /// </summary>
    private bool _isSessionFirstMissions = true;
    private bool _hasNewDailyMissionData;
    private bool _hasNewClanMissionData;
    private ClanMissionHelper _clanMissionHelper;
    private ClanMissionData.Item _clanMission;
    private MissionsSet _dailyMissions;

    /// <summary>
    /// Battle count seen by the previous DailyMissionTutorialTime read; -1 until the first read
    /// that finds a profile.
    /// </summary>
    private int _battles = -1;

    /// <summary>
    /// Request flags, cleared by AskForMissions when it starts the matching coroutine and set again
    /// by failed fetches so they retry.
    /// </summary>
    private bool _needToAskForClanMission;
    private bool _needToAskForDailyMission;
    /// <summary>
    /// Set when new data should reach the UI; Update fires the event and clears both together.
    /// </summary>
    private bool _mightInvokeDailyMissionUpdatedEvent;
    private bool _mightInvokeClanMissionUpdatedEvent;

    /// <summary>
    /// Used both as the minimum gap between expiry-triggered re-requests and as the delay before
    /// any failed fetch or claim retries.
    /// </summary>
    private float _dmCheckExpireSecondsThreshold = 2f;
    /// <summary>
    /// Shared by the daily and clan expiry checks, so a re-request from one also restarts the
    /// other's waiting period. While it holds the default value, neither check re-requests;
    /// OnServerSyncDone sets it first.
    /// </summary>
    private DateTime _lastDMCheckExpireTime;

    /// <summary>
    /// Reads true if either source has new data; writing sets both flags to the same value.
    /// </summary>
    public bool HasNewMissionData
    {
        get { return _hasNewDailyMissionData || _hasNewClanMissionData;}
        set { _hasNewClanMissionData = value; _hasNewDailyMissionData = value; }
    }

    public TimeSpan DailyMissionsTimeRemaining { get; private set; }
    public TimeSpan ClanMissionTimeRemaining { get; private set; }

    public bool IsClanMissionContributionTime { get; private set; }
    public bool IsSessionFirstMissions
    {
        get { return _isSessionFirstMissions; }
        set { _isSessionFirstMissions = value; }
    }

    /// <summary>
    /// Reading has a side effect: it stores the current battle count. It is true only when the
    /// previous read saw 1 battle and this one sees 2, so after a read at 1, the first read at 2
    /// returns true and any further read at 2 returns false.
    /// </summary>
    public bool DailyMissionTutorialTime
    {
        get
        {
            if (App.UserProfile != null)
            {
                bool answer = _battles == 1 && App.UserProfile.Stats.Battles == 2;
                _battles = App.UserProfile.Stats.Battles;
                return answer;
            }
            return false;
        }
    }

    /// <summary>
    /// Gates all of Update, so nothing is fetched or checked before the player's second battle.
    /// </summary>
    public bool DailyMissionEnabled
    {
        get
        {
            if (App.UserProfile != null)
            {
                return App.UserProfile.Stats.Battles > 1;
            }
            return false;
        }
    }

    /// <summary>
    /// Example: 3 battles gives true; 5 battles with the chests tutorial unfinished gives false; 1
    /// or 2 battles give false.
    /// </summary>
    public bool AutoShowDailyMissions
    {
        get
        {
            if (App.UserProfile != null)
            {
                if (App.UserProfile.Stats.Battles >= 4 && !App.UserProfile.ChestsTutorialDone)
                {
                    return false;
                }
                return App.UserProfile.Stats.Battles > 2;
            }
            return false;
        }
    }

    private bool MightInvokeUpdatedEvent
    {
        get { return _mightInvokeDailyMissionUpdatedEvent || _mightInvokeClanMissionUpdatedEvent; }
    }

    /// <summary>
    /// Profile events are hooked here only when a profile already exists; otherwise
    /// OnServerSyncDone hooks them later.
    /// </summary>
    private void Start()
    {
        _clanMissionHelper = new ClanMissionHelper();
        App.MenusLoaded += OnMenuLoaded;
        App.ServerSyncDone += OnServerSyncDone;
        if (App.UserProfile != null)
        {
            RegisterProfileEvents();
        }
    }

    /// <summary>
    /// Stopping coroutines ends any pending retry loops. Unsubscribing is skipped when the App
    /// singleton is already gone.
    /// </summary>
    private void OnDestroy()
    {
        StopAllCoroutines();
        if (!Singleton<App>.IsValid) return;
        App.MenusLoaded -= OnMenuLoaded;
        App.ServerSyncDone -= OnServerSyncDone;
        if (App.UserProfile != null)
        {
            UnregisterProfileEvents();
        }
    }

    /// <summary>
    /// Sync also sets the expiry timestamp, which is what allows the expiry checks to re-request
    /// missions at all.
    /// </summary>
    private void OnServerSyncDone()
    {
        RegisterProfileEvents();
        _needToAskForDailyMission = true;
        _lastDMCheckExpireTime = App.UserProfileData.UtcNow;
    }

    private void RegisterProfileEvents()
    {
        // Removing the handlers first keeps each one subscribed once even though this runs from
        // Start and again on every sync.
        UnregisterProfileEvents();
        if (App.UserProfile != null)
        {
            App.UserProfile.ClanUpdated += OnClanUpdate;
            App.UserProfile.Orders.StateChanged += OnOrderStatusChanged;
        }
    }

    private void UnregisterProfileEvents()
    {
        if (App.UserProfile != null)
        {
            App.UserProfile.ClanUpdated -= OnClanUpdate;
            App.UserProfile.Orders.StateChanged -= OnOrderStatusChanged;
        }
    }

    private void OnMenuLoaded(App.MenusScreen screen)
    {
        _needToAskForDailyMission = true;
    }

    /// <summary>
    /// Only a claimed order whose item is a part upgrade triggers a daily mission refresh.
    /// </summary>
    private void OnOrderStatusChanged(Order order)
    {
        if (order.State == OrderState.Claimed)
        {
            var partOrder = order.Buyable as TankData.Item.BuyablePartUpgrade;
            if (partOrder != null)
            {
                _needToAskForDailyMission = true;
            }
        }
    }

    public void OnNeedContributions()
    {
        _needToAskForClanMission = true;
    }

    public void OnClanUpdate()
    {
        _needToAskForClanMission = true;
    }

    /// <summary>
    /// Runs each frame to refresh the remaining time and the contribution-phase flag. When the
    /// mission has entered its collection time, or its deadline has passed outside contribution
    /// time, it asks for the clan mission again. This is throttled by the shared timestamp,
    /// comparing the seconds component of the elapsed time with the threshold. It also sets
    /// GrindOrClaimEnd, so the next helper update reports ClaimPhaseBegin.
    /// </summary>
    private void CheckClanMissionExpiration()
    {
        if (_clanMissionHelper != null && _clanMissionHelper.CurrentItem != null)
        {
            bool inContribution;
            this.ClanMissionTimeRemaining = _clanMissionHelper.CurrentItem.TimeRemaining(out inContribution);
            this.IsClanMissionContributionTime = inContribution;

            bool enteredCollection = _clanMissionHelper.CurrentItem.EnteredCollectionTime();
            bool passedDeadline = !inContribution && this.ClanMissionTimeRemaining.TotalMilliseconds < 0;
            if (enteredCollection || passedDeadline)
            {
                if (!_lastDMCheckExpireTime.Equals(default(DateTime)) && (App.UserProfileData.UtcNow.Subtract(_lastDMCheckExpireTime)).Seconds > _dmCheckExpireSecondsThreshold)
                {
                    _lastDMCheckExpireTime = App.UserProfileData.UtcNow;
                    _needToAskForClanMission = true;
                    _clanMissionHelper.GrindOrClaimEnd = true;
                }
            }
        }
    }

    /// <summary>
    /// Once the remaining time has gone negative, it asks for daily missions again, throttled by
    /// the same shared timestamp as the clan check.
    /// </summary>
    private void CheckDailyMissionExpiration()
    {
        if (_dailyMissions != null)
        {
            DailyMissionsTimeRemaining = _dailyMissions.TimeRemainingToExpire();

            if (DailyMissionsTimeRemaining.Seconds < 0)
            {
                if (!_lastDMCheckExpireTime.Equals(default(DateTime)) && (App.UserProfileData.UtcNow.Subtract(_lastDMCheckExpireTime)).Seconds > _dmCheckExpireSecondsThreshold)
                {
                    _lastDMCheckExpireTime = App.UserProfileData.UtcNow;
                    _needToAskForDailyMission = true;
                }
            }
        }
    }

    private void Update()
    {
        // Expiry checks run before AskForMissions, so flags they raise are acted on in the same
        // frame. With no event subscriber, the might-invoke flags stay set until one attaches.
        if (Singleton<App>.IsValid && App.UserProfile != null && DailyMissionEnabled)
        {
            CheckDailyMissionExpiration();
            CheckClanMissionExpiration();

            AskForMissions();

            if (MightInvokeUpdatedEvent && DailyMissionsUpdated != null)
            {
                DailyMissionsUpdated();
                _mightInvokeDailyMissionUpdatedEvent = false;
                _mightInvokeClanMissionUpdatedEvent = false;
            }
        }
    }

    /// <summary>
    /// At most one request starts per call, and the daily request comes first; a pending clan
    /// request waits for a later frame. Flags are cleared before starting, so an in-flight request
    /// is not started again on the next frame.
    /// </summary>
    private void AskForMissions()
    {
        if (Singleton<App>.IsValid && App.UserProfile != null)
        {
            if (_needToAskForDailyMission)
            {
                _needToAskForDailyMission = false;
                StartCoroutine(AskForMissionsInternal());
            }
            else if (_needToAskForClanMission)
            {
                _needToAskForClanMission = false;
                StartCoroutine(AskForClanMissionInternal());
            }
        }
    }

    /// <summary>
    /// Fetches daily and clan data together. A faulted result is dropped with no retry. If either
    /// wrapper is invalid, the coroutine waits the threshold and raises the daily flag, so Update
    /// asks again. On success, the DailyMissions setter ignores unchanged sets, and the helper
    /// updates the clan new-data and invoke flags through its ref parameters.
    /// </summary>
    private IEnumerator AskForMissionsInternal()
    {
        var missions = App.AskForMission();
        yield return missions;

		if ( !missions.IsFaulted )
		{
	        if (IsValidDailyMissionWrapper(missions.Result.dailyMissions) && IsValidClanMissionWrapper(missions.Result.clanMission))
	        {
	            this.DailyMissions = UnwrapDailyMissions(missions.Result.dailyMissions);
	            var clanMission = this.UnwrapClanMission(missions.Result.clanMission);
	            // The daily new-data flag is passed so the helper can keep small clan progress
	            // quiet unless daily data is also new.
	            _clanMissionHelper.SetCurrentMission(clanMission, ref this._hasNewClanMissionData, ref this._mightInvokeClanMissionUpdatedEvent, this._hasNewDailyMissionData);
	        }
	        else
	        {
	            yield return new WaitForSeconds(_dmCheckExpireSecondsThreshold);
	            _needToAskForDailyMission = true;
	        }
    	}
    }

    /// <summary>
    /// Members absent from the dictionary get 0, because TryGetValue outputs the default int. The
    /// owner's contribution is stored in a separate field. The event fires whenever a clan and the
    /// dictionary exist, even if the member list is empty.
    /// </summary>
    private void SetContributions(Dictionary<UniqueId, int> contributions)
    {
        var playerClan = App.UserProfile;
        if (playerClan != null &&playerClan.PlayerClan !=null && playerClan.PlayerClan.Clan !=null && contributions != null)
        {
            if (playerClan.PlayerClan.Clan.members != null && playerClan.PlayerClan.Clan.members.Count > 0)
            {
                playerClan.PlayerClan.Clan.members.ForEach(m =>
                    {
                        int missionContribution;
                        contributions.TryGetValue(m.publicId, out missionContribution);
                        m.missionContribution = missionContribution;
                    });
            }
            int ownerMissionContribution;
            contributions.TryGetValue(playerClan.PlayerClan.Clan.ownerPublicID, out ownerMissionContribution);
            playerClan.PlayerClan.Clan.ownerMissionContribution = ownerMissionContribution;

            if (UpdatedClanContributions != null)
            {
                UpdatedClanContributions();
            }
        }
	}

    /// <summary>
    /// Clan-only fetch that also refreshes member contributions. A null result or an invalid
    /// wrapper leads to a delayed retry, while a faulted fetch is dropped.
    /// </summary>
    private IEnumerator AskForClanMissionInternal()
    {
        var clanMission = App.AskForClanMission();
        yield return clanMission;

	    if ( !clanMission.IsFaulted )
	    {
	    	if (clanMission.Result != null && IsValidClanMissionWrapper(clanMission.Result.clanMission))
	        {
	            var newClanMission = UnwrapClanMission(clanMission.Result.clanMission);
	            _clanMissionHelper.SetCurrentMission(newClanMission, ref this._hasNewClanMissionData,
	                                                 ref this._mightInvokeClanMissionUpdatedEvent,
	                                                 this._hasNewDailyMissionData);
                SetContributions(clanMission.Result.contributions);
	        }
	        else
	        {
	            yield return new WaitForSeconds(_dmCheckExpireSecondsThreshold);
	            _needToAskForClanMission = true;
	        }
    	}
    }

    /// <summary>
    /// Each retry calls this again, which starts a fresh coroutine, not a loop inside the old one.
    /// </summary>
    public void CollectClanMissionReward()
    {
        StartCoroutine(CollectClanMissionRewardInternal());
    }

    /// <summary>
    /// Retries every threshold interval until ClaimClanMission reports success or the component is
    /// destroyed; each failed try also marks the clan data for a UI update. On success, the
    /// server's returned mission replaces the helper's current item.
    /// </summary>
    IEnumerator CollectClanMissionRewardInternal()
    {
        var mission = App.CollectClanMissionReward();
        yield return mission;

		if ( !mission.IsFaulted )
		{
    		bool collected = false;
    		// valid is true without a clan, and ClaimClanMission then returns true when there is
    		// no current item, so the claim does not retry.
    		var valid = IsValidClanMissionWrapper(mission.Result);
            if (valid)
            {
                collected = ClaimClanMission(mission.Result);
            }
            if (!collected || !valid)
            {
                this._mightInvokeClanMissionUpdatedEvent = true;
                yield return new WaitForSeconds(_dmCheckExpireSecondsThreshold);
                this.CollectClanMissionReward();
            }
            else
            {
                var newClanMission = UnwrapClanMission(mission.Result);
                _clanMissionHelper.SetCurrentMission(newClanMission, ref this._hasNewClanMissionData,
                                                     ref this._mightInvokeClanMissionUpdatedEvent,
                                                     this._hasNewDailyMissionData);
            }
        }
    }

    public void CollectDailyMissionReward(UniqueId dmId)
    {
        StartCoroutine(CollectDailyMissionRewardInternal(dmId));
    }

    /// <summary>
    /// If the local set already marks this mission collected, nothing is credited and no retry
    /// happens. Otherwise the server result must be valid and must show the transition to
    /// collected; if not, the claim is retried after the threshold.
    /// </summary>
    IEnumerator CollectDailyMissionRewardInternal(UniqueId dmId)
    {
        var missions = App.CollectDailyMissionReward(dmId);
        yield return missions;

		if ( !missions.IsFaulted )
		{
    		var newMissions = UnwrapDailyMissions(missions.Result);
            bool collected = CollectedMission(dmId) ||
                             (IsValidDailyMissionWrapper(missions.Result) && ClaimMission(newMissions, dmId));
            if (!collected)
            {
                this._mightInvokeDailyMissionUpdatedEvent = true;
                yield return new WaitForSeconds(_dmCheckExpireSecondsThreshold);
                this.CollectDailyMissionReward(dmId);
            }
        }
    }

    /// <summary>
    /// Returns false when no daily set has been received yet, so the claim then depends on the
    /// server response.
    /// </summary>
    private bool CollectedMission(UniqueId id)
    {
        if (_dailyMissions == null) return false;
        var answer = _dailyMissions.Any(m => m.Data.UniqueId.Equals(id) && m.RewardCollected);
        return answer;
    }

    /// <summary>
    /// Without a current item, it succeeds only when the user has no clan, since there is then
    /// nothing to claim. An already collected item also succeeds without paying again. Otherwise
    /// hard currency is added only when the server marks the claim as done.
    /// </summary>
    private bool ClaimClanMission(HandlerResponses.ClanMissionWrapper wrapper)
    {
        if (_clanMissionHelper.CurrentItem == null)
        {
            return !UserHasClan();
        }
        if (_clanMissionHelper.CurrentItem.RewardCollected)
        {
            return true;
        }
        var answer = false;

        if (wrapper.claimed && App.UserProfile != null)
        {
            App.UserProfile.HardCurrency += _clanMissionHelper.CurrentItem.GetReward();
            Analytics.ClainClanMission(_clanMissionHelper.CurrentItem);
            answer = true;
            _mightInvokeClanMissionUpdatedEvent = true;
        }
        return answer;
    }

    /// <summary>
    /// Pays only on the transition from not collected locally to collected on the server, so
    /// repeated responses for the same mission don't pay twice. The server's copy then replaces the
    /// local entry, after last progress is carried across with UpdateLastProgress.
    /// </summary>
    private bool ClaimMission(MissionsSet newMissions, UniqueId claimed)
    {
        if (newMissions == null || _dailyMissions == null) return false;

        var answer = false;
        var claimedMission = newMissions.FirstOrDefault(m => m.Data.UniqueId.Equals(claimed));
        var missionToClaim = DailyMissions.FirstOrDefault(m => m.Data.UniqueId.Equals(claimed));

        if (missionToClaim != null && claimedMission != null && !missionToClaim.RewardCollected && claimedMission.RewardCollected
            && App.UserProfile != null)
        {
            App.UserProfile.HardCurrency += claimedMission.Data.RewardValue;
            Analytics.ClaimMission(claimedMission);
            MissionData.Item.UpdateLastProgress(missionToClaim, claimedMission);
            _dailyMissions.Remove(missionToClaim);
            _dailyMissions.Add(claimedMission);
            answer = true;
            _mightInvokeDailyMissionUpdatedEvent = true;
        }
        return answer;
    }

    /// <summary>
    /// Null when there is no helper, no transition data yet, or no clan, so stale data from a
    /// former clan is not shown.
    /// </summary>
    public ClanMissionHelper.UIData ClanMission
    {
        get { 
            return _clanMissionHelper == null || _clanMissionHelper.NextUITransitionData == null || !UserHasClan() ? 
            null : _clanMissionHelper.NextUITransitionData; }
    }

    public MissionsSet DailyMissions
    {
        get { return _dailyMissions; }
        // A null value is ignored, so a failed unwrap keeps the old set. A set equal to the
        // current one is also ignored, so no event fires. During a battle the new set is stored,
        // but it is not flagged as new and does not trigger the event.
        private set
        {
            if (value == null)
            {
                return;
            }
            var oldMissions = _dailyMissions;

            if (value != null && value.Equals(oldMissions))
            {
                return;
            }
            _dailyMissions = value;
            IsSessionFirstMissions = oldMissions == null;
            _hasNewDailyMissionData = !(App.State == App.AppState.Battle);
            _mightInvokeDailyMissionUpdatedEvent = !(App.State == App.AppState.Battle);
        }
    }

    /// <summary>
    /// Returns null for an invalid wrapper. Missions whose id is unknown to App.Missions are
    /// skipped. Example: progress 3 with target 5 gives Progress 0.6, current 3 and goal 5.
    /// Progress 7 with target 5 caps at 1.0, with current 5.
    /// </summary>
    private MissionsSet UnwrapDailyMissions(HandlerResponses.DailyMissionsWrapper missionsJson)
    {
        if (!IsValidDailyMissionWrapper(missionsJson))
        {
            return null;
        }
        var missions = new MissionsSet(missionsJson.lastUpdate, missionsJson.utcOffset, new MissionData.Item.EqualityComparer());
        missions.ServerTimeOffset = missionsJson.serverTimeOffset;
        foreach (var missionWrapper in missionsJson.missions)
        {
            var data = App.Missions.Get(missionWrapper.Value.missionId, null);
            if (data != null)
            {
                var mission = data.CreateItem();
                mission.Progress = Mathf.Min(1.0f, missionWrapper.Value.progress / (float)missionWrapper.Value.targetValue);
                mission.CurrentAttribute = Mathf.Min(missionWrapper.Value.progress, missionWrapper.Value.targetValue);
                mission.GoalAttribute = missionWrapper.Value.targetValue;
                mission.RewardCollected = missionWrapper.Value.rewardCollected;
                // One-time missions collapse to 0 or 1 by truncating Progress, so 0.6 becomes 0
                // and only a full 1.0 counts as done.
                if (data.ProgressionType == MissionData.Progression.OneTime)
                {
                    mission.CurrentAttribute = (int)mission.Progress;
                    mission.GoalAttribute = 1;
                    mission.Progress = (int)mission.Progress;
                }
                missions.Add(mission);
            }
        }
        return missions;
    }

    /// <summary>
    /// Returns null when the user has no clan or the mission id is unknown to App.ClanMissions.
    /// </summary>
    private ClanMissionData.Item UnwrapClanMission(HandlerResponses.ClanMissionWrapper missionJson)
    {
        ClanMissionData.Item answer = null;
        if (UserHasClan())
        {
            var data = App.ClanMissions.Get(missionJson.mission.missionId, null);
            if (data != null)
            {
                var newMission = data.CreateItem(missionJson);
                newMission.ServerTimeOffset = missionJson.serverTimeOffset;
                answer = newMission;
            }
        }
        return answer;
    }

    /// <summary>
    /// Counts as collected when there is no clan or no clan mission, so it never blocks
    /// CollectedEveryMission in those cases.
    /// </summary>
    private bool CollectedClanMission()
    {
        if(UserHasClan() && ClanMission != null && ClanMission.mission != null)
        {
            return ClanMission.mission.Collected();
        }
        return true;
    }

    /// <summary>
    /// False until a daily set exists. An empty daily set counts as fully collected, and then the
    /// clan mission alone decides.
    /// </summary>
    public bool CollectedEveryMission()
    {
        if (_dailyMissions == null) return false;
        var anyNotCollected = _dailyMissions.Any(item => !item.RewardCollected);
        return !anyNotCollected && CollectedClanMission();
    }

    /// <summary>
    /// An empty missions list still passes; only a null wrapper, a default lastUpdate or a null
    /// list fails.
    /// </summary>
    private bool IsValidDailyMissionWrapper(HandlerResponses.DailyMissionsWrapper missionsJson)
    {
        var invalid = missionsJson == null || missionsJson.lastUpdate == new DateTime() || missionsJson == null || missionsJson.missions == null;
        return !invalid;
    }

    /// <summary>
    /// Without a clan, any wrapper passes, including null.
    /// </summary>
    private bool IsValidClanMissionWrapper(HandlerResponses.ClanMissionWrapper json)
    {
        var invalid = false;
        if (UserHasClan())
        {
            invalid = json == null || json.mission == null;
        }

        return !invalid;
    }

    private bool UserHasClan()
    {
        return Singleton<App>.IsValid && App.UserProfile != null && !App.UserProfile.ClanId.Equals(UniqueId.Empty);
    }
}

/// <summary>
/// Holds the current and the previous clan mission items. On each SetCurrentMission it decides
/// whether the data counts as new and which Transition the UI should show.
/// </summary>
public class ClanMissionHelper
{
    public enum Transition
    {
        None,
        NewMission,
        Progressed,
        Progressed10Percent,
        LeveledUp,
        ClaimPhaseBegin
    }
    /// <summary>
    /// Replaced on every SetCurrentMission, even when the new item is null.
    /// </summary>
    public UIData NextUITransitionData;

    private ClanMissionData.Item _lastItem;
    private ClanMissionData.Item _currentItem;

    public ClanMissionData.Item CurrentItem
    {
        get
        {
            return _currentItem;
        }
    }

    /// <summary>
    /// Set from outside when a phase ends. The next update that is not a new mission clears it and
    /// turns into ClaimPhaseBegin; a new mission leaves it set.
    /// </summary>
    public bool GrindOrClaimEnd { private get; set; }

    public bool HasMission()
    {
        return !(_currentItem == null);
    }

    public void SetCurrentMission(ClanMissionData.Item newItem, ref bool hasNewData, ref bool invokeUI, bool hasNewDailyMissionData)
    {
        // True only before any mission has ever been set, so the first non-null item always counts
        // as new.
        bool missionEquality = _lastItem == null && _currentItem == null;
        bool sameMission = false;
        bool progressed = false;
        bool progressed10Percent = false;
        bool leveledUp = false;
        bool newMission = false;
        bool claimPhaseBegin = false;
        bool clanChanged = false;

        // The comparisons need both items. A changed assignment date counts as a new mission even
        // when the id is the same.
        if (newItem != null && _currentItem != null)
        {
            sameMission = newItem.Data.UniqueId.Equals(_currentItem.Data.UniqueId);
            newMission = !newItem.LastAssignmentDate.Equals(_currentItem.LastAssignmentDate);

            progressed = sameMission && !newMission && newItem.AccumulatedProgress > _currentItem.AccumulatedProgress;
            // True only when progress crosses a tenth: 0.25 to 0.34 goes from floor 2 to floor 3
            // and counts, while 0.31 to 0.38 stays at floor 3 and does not.
            progressed10Percent = progressed && Mathf.Floor(newItem.Progress / 0.1f) > Mathf.Floor(_currentItem.Progress / 0.1f);
            leveledUp = sameMission && !newMission && newItem.Level > _currentItem.Level;

            clanChanged = !newItem.ClanId.Equals(_currentItem.ClanId);
            claimPhaseBegin = _currentItem.GotMissionDataDuringGrindPhase() && !newItem.GotMissionDataDuringGrindPhase();
        }
        // The ref flags are changed only on a significant change, and during a battle they are set
        // to false. Progress that crosses no tenth and gains no level leaves invokeUI set, but
        // clears hasNewData unless daily data is also new.
        if (newItem != null && ((_currentItem == null || progressed || leveledUp || newMission || missionEquality || claimPhaseBegin || clanChanged)))
        {
            hasNewData = !(App.State == App.AppState.Battle);
            invokeUI = !(App.State == App.AppState.Battle);
            if(progressed && !progressed10Percent && !leveledUp && !hasNewDailyMissionData)
            {
                hasNewData = false;
            }
        }

        // Shifting the current item into _lastItem first is what makes the last* values below
        // describe the previous item.
        _lastItem = _currentItem;
        _currentItem = newItem;
        UIData data = new UIData();

        if (_currentItem != null)
        {
            data.currentAttribute = _currentItem.CurrentAttribute;
            data.currentGoal = _currentItem.GoalAttribute;
            data.currentLevel = _currentItem.Level;
            data.currentProgress = _currentItem.Progress;
            data.maxLevel = _currentItem.Data.MaxMissionLevel;
            data.rewardValue = _currentItem.GetReward();
        }

        // Precedence: NewMission wins outright. Otherwise Progressed or Progressed10Percent is
        // set, then overridden by LeveledUp. Because && binds tighter than ||, the result becomes
        // None when there was neither progress nor a level-up, or when the clan changed. A pending
        // claim-phase signal overrides all of these.
        if(newMission)
        {
            data.type = Transition.NewMission;
        }
        else
        {
            if(progressed)
            {
                data.type = Transition.Progressed;

                data.lastAttribute = _lastItem.CurrentAttribute;
                data.lastGoal = _lastItem.GoalAttribute;
                data.lastProgress = _lastItem.Progress;

                if (progressed10Percent)
                {
                    data.type = Transition.Progressed10Percent;
                }
            }

            if(leveledUp)
            {
                data.type = Transition.LeveledUp;
                data.lastLevel = _lastItem.Level;
            }

            if(!progressed && !leveledUp || clanChanged)
            {
                data.type = Transition.None;
            }

            if(GrindOrClaimEnd || claimPhaseBegin)
            {
                data.type = Transition.ClaimPhaseBegin;
                GrindOrClaimEnd = false;
            }
        }

        data.mission = _currentItem;
        this.NextUITransitionData = data;
    }

    public class UIData
    {
        public Transition type { get; set; }
        public int currentGoal { get; set; }
        public int currentAttribute { get; set; }
        public float currentProgress { get; set; }
        public float currentLevel { get; set; }
        public float maxLevel { get; set; }
        public int rewardValue { get; set; }
        public int lastGoal { get; set; }
        public int lastAttribute { get; set; }
        public float lastProgress { get; set; }
        public float lastLevel { get; set; }
        public ClanMissionData.Item mission { get; set; }

        /// <summary>
        /// Compares the numeric fields and the type but ignores the mission reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            UIData otherData = obj as UIData;
            if (otherData == null)
            {
                return false;
            }
            return this.currentAttribute == otherData.currentAttribute &&
                this.currentGoal == otherData.currentGoal &&
                this.currentLevel == otherData.currentLevel &&
                this.currentProgress == otherData.currentProgress &&
                this.lastAttribute == otherData.lastAttribute &&
                this.lastGoal == otherData.lastGoal &&
                this.lastLevel == otherData.lastLevel &&
                this.lastProgress == otherData.lastProgress &&
                this.maxLevel == otherData.maxLevel &&
                this.rewardValue == otherData.rewardValue &&
                this.type == otherData.type;
        }

        public override string ToString()
        {
            return string.Format("[UIData: type={0}, currentGoal={1}, currentAttribute={2}, currentProgress={3}, currentLevel={4}, maxLevel={5}, rewardValue={6}, lastGoal={7}, lastAttribute={8}, lastProgress={9}, lastLevel={10}, mission={11}]",
                                 type,
                                 currentGoal,
                                 currentAttribute,
                                 currentProgress,
                                 currentLevel,
                                 maxLevel,
                                 rewardValue,
                                 lastGoal,
                                 lastAttribute,
                                 lastProgress,
                                 lastLevel,
                                 mission);
        }
    }
}
