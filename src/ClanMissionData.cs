/*
 * Describes a weekly clan mission whose progress levels and rewards follow two quadratic
 * equations, with runtime overrides layered over the serialized values. Item is built from a
 * server mission record: the constructor stores the accumulated progress, derives the level from
 * it, and then derives the progress bar span between the previous and next level targets. Its time
 * methods anchor on the Monday of the last assignment's week. Days before the claim weekday count
 * as the contribution phase and the rest of the week as the claim phase, measured against UTC now
 * shifted by ServerTimeOffset.
 */
using UnityEngine;
using System;

public class ClanMissionData : ScriptableObject, IItemData<ClanMissionData, ClanMissionData.Item>, IUniquelyIdentified, IDescripted, IOverridable
{
    [SerializeField] private UniqueId _uniqueId;
    [SerializeField] private Sprite _rewardSprite;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _description;
    /// <summary>
    /// The progress coefficients give the target for level index l as A*l*l + B*l + C, and the
    /// reward coefficients use the same shape.
    /// </summary>
    [SerializeField] private int _aProgressEquationCoefficient;
    [SerializeField] private int _bProgressEquationCoefficient;
    [SerializeField] private int _cProgressEquationCoefficient;
    [SerializeField] private int _aRewardEquationCoefficient;
    [SerializeField] private int _bRewardEquationCoefficient;
    [SerializeField] private int _cRewardEquationCoefficient;
    /// <summary>
    /// ISO weekday, from 1 = Monday to 7 = Sunday, on which the contribution phase ends and
    /// claiming begins.
    /// </summary>
    [SerializeField] private int _beginClaimIsoWeekday;
    [SerializeField] private int _maxMissionLevel;
    /// <summary>
    /// Not serialized. Each nullable field, when set, replaces the matching serialized value, and
    /// the property setters only write here, so the asset's own fields never change. In the default
    /// state every field is null, so every getter returns the serialized value.
    /// </summary>
    private Overrides _overrides;

    public UniqueId UniqueId { get { return _uniqueId; } }

    public string Description { get { return _description.GetLocalized(); } }

    public Sprite Sprite { get { return _rewardSprite; } }

    public int MaxMissionLevel { get { return (_overrides.MaxMissionLevel != null) ? _overrides.MaxMissionLevel.Value : _maxMissionLevel; } set { _overrides.MaxMissionLevel = value; } }

    public int AProgressEquationCoefficient { get { return (_overrides.AProgressEquationCoefficient != null) ? _overrides.AProgressEquationCoefficient.Value : _aProgressEquationCoefficient; } set { _overrides.AProgressEquationCoefficient = value; } }

    public int BProgressEquationCoefficient { get { return (_overrides.BProgressEquationCoefficient != null) ? _overrides.BProgressEquationCoefficient.Value : _bProgressEquationCoefficient; } set { _overrides.BProgressEquationCoefficient = value; } }

    public int CProgressEquationCoefficient { get { return (_overrides.CProgressEquationCoefficient != null) ? _overrides.CProgressEquationCoefficient.Value : _cProgressEquationCoefficient; } set { _overrides.CProgressEquationCoefficient = value; } }

    public int ARewardEquationCoefficient { get { return (_overrides.ARewardEquationCoefficient != null) ? _overrides.ARewardEquationCoefficient.Value : _aRewardEquationCoefficient; } set { _overrides.ARewardEquationCoefficient = value; } }

    public int BRewardEquationCoefficient { get { return (_overrides.BRewardEquationCoefficient != null) ? _overrides.BRewardEquationCoefficient.Value : _bRewardEquationCoefficient; } set { _overrides.BRewardEquationCoefficient = value; } }

    public int CRewardEquationCoefficient { get { return (_overrides.CRewardEquationCoefficient != null) ? _overrides.CRewardEquationCoefficient.Value : _cRewardEquationCoefficient; } set { _overrides.CRewardEquationCoefficient = value; } }

    public int BeginClaimIsoWeekday { get { return (_overrides.BeginClaimIsoWeekday != null) ? _overrides.BeginClaimIsoWeekday.Value : _beginClaimIsoWeekday; } set { _overrides.BeginClaimIsoWeekday = value; } }

    /// <summary>
    /// Builds a populated item from a server record. The parameterless overload leaves every item
    /// value at its default, which gives Level 0.
    /// </summary>
    public Item CreateItem(HandlerResponses.ClanMissionWrapper missionJson) { return new Item(this, missionJson); }

    public Item CreateItem() { return new Item(this); }

    public class Item : IDataItem<ClanMissionData, ClanMissionData.Item>, IProgressiveBar
    {
        /// <summary>
        /// AccumulatedProgress must be set before GetLastTarget and GetNextTarget, because both
        /// read Level, which is derived from it. Example with A=10, B=0, C=100 and max level 3: the
        /// targets are 100, 110 and 140, so progress 120 gives Level 2, last target 110, next
        /// target 140, GoalAttribute 30, CurrentAttribute 10 and Progress of about 0.33.
        /// </summary>
        public Item(ClanMissionData data, HandlerResponses.ClanMissionWrapper missionJson)
        {
            Data = data;
            // ClanId stays at its default when the App singleton or the user profile is
            // unavailable.
            if(Framework.Singleton<App>.IsValid && App.UserProfile!=null)
            {
                ClanId = App.UserProfile.ClanId;
            }
            CanClaim = missionJson.canClaim;
            RewardCollected = missionJson.claimed;
            UserContribution = missionJson.ownContribution;

            AccumulatedProgress = missionJson.mission.progress;
            var lastTarget = GetLastTarget();
            var nextTarget = GetNextTarget();
            GoalAttribute = nextTarget - lastTarget;
            // Clamps into 0..GoalAttribute so that progress outside the current level span cannot
            // push the bar past either end.
            CurrentAttribute = Mathf.Min(Mathf.Max(0, AccumulatedProgress - lastTarget), GoalAttribute);
            // At max level the last and next targets are equal, so GoalAttribute is 0 and Progress
            // is set to 0 instead of dividing by zero.
            Progress = GoalAttribute == 0 ? 0 : Mathf.Min(1, (float)CurrentAttribute / (float)GoalAttribute);
            LastAssignmentDate = missionJson.lastUpdate;
            LastReceivedMissionDate = App.ServerTime;
        }

        public Item(ClanMissionData data)
        {
            Data = data; 
        }

        public ClanMissionData Data { get; private set; }

        /// <summary>
        /// Counts how many level targets the accumulated progress has reached, capped at
        /// MaxMissionLevel. Progress of zero or below is level 0.
        /// </summary>
        public int Level
        {
            get
            {
                if (AccumulatedProgress <= 0)
                {
                    return 0;
                }

                // GetLevelTarget clamps its argument to MaxMissionLevel-1, so the targets stop
                // growing there. Without this early return, progress at or above the top target
                // would keep the loop below running forever.
                if (AccumulatedProgress >= GetLevelTarget(Data.MaxMissionLevel))
                {
                    return Data.MaxMissionLevel;
                }

                // Stops at the first level whose target exceeds the progress. For example, with
                // targets 100, 110 and 140, a progress of 105 stops at r = 1.
                int r = 0;
                while (AccumulatedProgress >= GetLevelTarget(r))
                {
                    ++r;
                }

                return Mathf.Min(Data.MaxMissionLevel, Mathf.Max(0, r));
            }
        }

        public DateTime LastAssignmentDate { get; set; }

        public DateTime LastReceivedMissionDate { get; set; }

        public bool CanClaim { get; set; }

        public int UserContribution { get; set; }

        public float Progress { get; set; }

        public int LastCurrentAttribute { get; set; }

        public int LastGoalAttribute { get; set; }

        public bool NeedHardSetup { get; set; }

        public bool ForceShow { get; set; }

        public int CurrentAttribute { get; set; }

        public int GoalAttribute { get; set; }

        public bool RewardCollected { get; set; }

        public float LastProgress { get; set; }

        public float LastProgressShown { get; set; }

        public bool CollectResponseFail { get; set; }

        public int AccumulatedProgress { get; set; }

        public UniqueId ClanId { get; private set; }

        /// <summary>
        /// Shows the bar only before the claim date and while levels remain. CanContribute applies
        /// the same test, and zero time left still counts as contribution time.
        /// </summary>
        public bool ShowProgressBar()
        {
            return IsContributionTime() && !IsComplete();
        }

        public bool UserContributed()
        {
            return UserContribution != 0;
        }

        public bool CanContribute()
        {
            return IsContributionTime() && !IsComplete();
        }

        public bool Collected()
        {
            return RewardCollected;
        }

        public bool CanCollect()
        {
            return CanClaim;
        }

        public bool HasNextLevel()
        {
            return !IsComplete();
        }

        public bool IsContributionTime()
        {
            return TimeLeftToContribute().TotalMilliseconds >= 0;
        }

        public bool IsComplete()
        {
            return (Level >= Data.MaxMissionLevel);
        }

        /// <summary>
        /// Clamps level to 0..MaxMissionLevel, then evaluates A*l*l + B*l + C with the reward
        /// coefficients. For example, A=2, B=5 and C=10 at level 3 give 18 + 15 + 10 = 43.
        /// </summary>
        private int GetReward(int level)
        {
            if (level < 0)
            {
                level = 0;
            }
            if (level > Data.MaxMissionLevel)
            {
                level = Data.MaxMissionLevel;
            }
            return Data.ARewardEquationCoefficient * level * level + Data.BRewardEquationCoefficient * level + Data.CRewardEquationCoefficient;
        }

        public int GetReward()
        {
            return GetReward(Level);
        }
		
        public int NextLevelReward()
        {
            return GetReward(Level + 1);
        }

        /// <summary>
        /// Because GetReward clamps, at max level the next reward equals the current one and this
        /// returns 0.
        /// </summary>
        public int GetCurrentLevelRewardIncrement()
        {
            return GetReward(Level + 1) - GetReward(Level);
        }

        /// <summary>
        /// Target for level index l after clamping l to 0..MaxMissionLevel-1. Reaching target l
        /// raises Level to l+1.
        /// </summary>
        public int GetLevelTarget(int level)
        {
            level = Mathf.Min(Mathf.Max(0, level), Data.MaxMissionLevel-1);
            return level * level * Data.AProgressEquationCoefficient +
                level * Data.BProgressEquationCoefficient +
                Data.CProgressEquationCoefficient;
        }

        public int GetLastTarget()
        {
            if (Level == 0)
            {
                return 0;
            }
            return GetLevelTarget(Level - 1);
        }

        public int GetNextTarget()
        {
            return GetLevelTarget(Level);
        }

        /// <summary>
        /// True only during the first two seconds after the claim date passes, from -2000 ms up to
        /// but not including 0.
        /// </summary>
        public bool EnteredCollectionTime()
        {
            var timeToContribution = TimeLeftToContribute().TotalMilliseconds;
            return -2*1000 <= timeToContribution && timeToContribution < 0;
        }

        /// <summary>
        /// Before the claim date, returns the time left to contribute and sets the flag to true.
        /// Afterwards, returns the time until the next week's Monday and sets the flag to false.
        /// </summary>
        public TimeSpan TimeRemaining(out bool isContributionTime)
        {
            isContributionTime = true;
            var timeToContribution = TimeLeftToContribute();
            if (timeToContribution.TotalMilliseconds >= 0)
            {
                return timeToContribution;
            }
            isContributionTime = false;

            return TimeToNextMission();
        }

        private TimeSpan TimeToNextMission()
        {
            // Takes the date part of the last assignment and steps back weekday-1 days to that
            // week's Monday. For example, a Wednesday (3) goes back 2 days, and the result is
            // measured to 7 days later at midnight.
            var lastDay = new DateTime(LastAssignmentDate.Year, LastAssignmentDate.Month, LastAssignmentDate.Day, 0, 0, 0);
            var lastDayWeekday = Iso8601WeekDay(lastDay);
            var lastMondayOffset = TimeSpan.FromDays(lastDayWeekday - 1);
            var lastMonday = lastDay.Subtract(lastMondayOffset);
            var nextMonday = lastMonday.AddDays(7);
            var now = System.DateTime.UtcNow.Add(ServerTimeOffset);
            return nextMonday.Subtract(now);
        }

        private TimeSpan TimeLeftToContribute()
        {
            var lastDay = new DateTime(LastAssignmentDate.Year, LastAssignmentDate.Month, LastAssignmentDate.Day, 0, 0, 0);
            var lastDayWeekday = Iso8601WeekDay(lastDay);
            var lastMondayOffset = TimeSpan.FromDays(lastDayWeekday - 1);
            var lastMonday = lastDay.Subtract(lastMondayOffset);
            // The claim date is that Monday plus BeginClaimIsoWeekday-1 days. With weekday 5 this
            // is Friday at midnight, and the result goes negative once now passes it.
            var nextBeginDate = lastMonday.AddDays(Data.BeginClaimIsoWeekday-1);
            var now = System.DateTime.UtcNow.Add(ServerTimeOffset);
            return nextBeginDate.Subtract(now);
        }

        public bool GotMissionDataDuringGrindPhase()
        {
			// A strictly earlier weekday means the data arrived before the claim day of its week.
			// LastReceivedMissionDate is set only by the server-record constructor.
			return Iso8601WeekDay(LastReceivedMissionDate) < Data.BeginClaimIsoWeekday;
        }

        /// <summary>
        /// DayOfWeek numbers Sunday as 0 and Monday to Saturday as 1 to 6. Mapping Sunday to 7
        /// gives the ISO order 1 to 7.
        /// </summary>
        private int Iso8601WeekDay(DateTime date)
        {
            if (date.DayOfWeek == DayOfWeek.Sunday)
            {
                return 7;
            }
            return (int)date.DayOfWeek;
        }

        public System.TimeSpan ServerTimeOffset
        {
            private get; set;
        }

        public override string ToString()
        {
            return string.Format("[Item: Data={0}, Level={1}, LastAssignmentDate={2}, CanClaim={3}, UserContribution={4}, Progress={5}, LastCurrentAttribute={6}, LastGoalAttribute={7}, NeedHardSetup={8}, ForceShow={9}, CurrentAttribute={10}, GoalAttribute={11}, RewardCollected={12}, LastProgress={13}, LastProgressShown={14}, CollectResponseFail={15}, AccumulatedProgress={16}, ServerTimeOffset={17}]", Data, Level, LastAssignmentDate, CanClaim, UserContribution, Progress, LastCurrentAttribute, LastGoalAttribute, NeedHardSetup, ForceShow, CurrentAttribute, GoalAttribute, RewardCollected, LastProgress, LastProgressShown, CollectResponseFail, AccumulatedProgress, ServerTimeOffset);
        }

    }

    private struct Overrides
    {
        public int? MaxMissionLevel;
        public int? AProgressEquationCoefficient;
        public int? BProgressEquationCoefficient;
        public int? CProgressEquationCoefficient;
        public int? ARewardEquationCoefficient;
        public int? BRewardEquationCoefficient;
        public int? CRewardEquationCoefficient;
        public int? BeginClaimIsoWeekday;
    }
}
