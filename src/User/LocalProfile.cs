/*
 * Holds the signed-in player's mutable state on top of Profile: currencies, energy, VIP status and
 * points, tutorial flags, inventory, store orders, coupons, chest slots, medals, party and
 * tournaments. Property setters compare old and new values, apply side effects such as level-up
 * rewards or VIP recalculation, and raise the matching change event only when something really
 * changed. Purchases go through CanBuy and Buy. These sort each claimable into inventory items,
 * part upgrades, coupons or IProfileChange records, and ApplyChange routes the records to the
 * specific Apply methods. Update must be called periodically to refill energy, drop expired items
 * and rotate expired reward coupons. StartInventoryMonitor must be called so that added items get
 * expiry times and are equipped automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ads;
using static FriendlyBattleParty;
using PiggyBank;
using UnityEngine;
using static Store;

namespace User
{
    public partial class LocalProfile : Profile, IBuyer, AdsManager.IUserProfile, MetagameHandlerClient.IUser
    {
        /// <summary>
        /// PlayerPrefs keys that the NextLeagueReset setter reads and rewrites to detect whether
        /// the sub-league or league differs from the one stored at the previous reset.
        /// </summary>
        public static string SavedSubLeagueKey = "savedSubLeague";
        public static string SavedLeagueKey = "savedLeagueId";

        /// <summary>
        /// PlayerPrefs key written by the LastPlay setter, holding a play-data id when one is
        /// known, otherwise a mode id.
        /// </summary>
        private readonly string LastLevelKey = "LastLevelID";
        /// <summary>
        /// Written by the League setter with the id of the league being left, not the one being
        /// entered.
        /// </summary>
        public readonly string LastLeagueKey = "LastLeagueID";

        /// <summary>
        /// Seconds accumulated from Time.deltaTime by CheckIfApplicationAccepted; reset to zero
        /// each time it passes 10 and triggers a clan refresh.
        /// </summary>
        private float _timer;

        private readonly IData Data;
        /// <summary>
        /// Wraps the inventory comparer; shared by the order collection and by CanBuy's duplicate
        /// check, so both decide claimable equality by the same rules.
        /// </summary>
        private IEqualityComparer<IClaimable> _claimableComparer;

        private int _softCurrency;
        private int _hardCurrency;
        private OrderCollection _orders;

        private DateTime _vipEndingDate;

        private DiscountCouponData.Item activeDiscountCoupon;
        private HcRewardCouponData.Item activeHcRewardCoupon;

        private VipLevelData _vipLevel;

        private int _energy;
        private bool _paying;
        private bool _accountSynced;
        private DateTime _nextEnergyTime;
        private DateTime _nextLeagueReset;

        private bool _viewPurchaseRewardDone;

        private bool _tutorialDone;
        private bool _tutorialFinished;
        private bool _customsTutorialDone;
        private bool _tanksTutorialDone;
        private bool _battleTutorialDone;
        private bool _legionTutorialDone;
        private bool _leagueTutorialDone;
        private bool _chestsTutorialDone;
        private bool _powerUpsTutorialDone;
        private bool _editUserTutorialDone;
        private int _lastLevelClanTutorialDone;
        private bool _leagueChanged;

        private int _firstIapBonusHC;
        private UniqueId _firstIapBonusPattern;

        /// <summary>
        /// -1 marks a value not yet assigned: the first assignment through VipPoints raises no
        /// VipPointsChanged event, later ones raise it whenever the value differs.
        /// </summary>
        private int _vipPoints = -1;

        private int _nChestReceived;
        private UserChestSlots _chestSlots;

        private int _avaiableNicknameChanges;

        private List<AdsManager.PlacementState> _adsPlacementStates;

        private DateTime? _bannedUntil;
        private DateTime? _bannedFromChatUntil;

        private Dictionary<UniqueId, int> _purchaseCounts;

        private FriendlyBattleParty.Party _currentParty;
        private HandlerResponses.UserTournaments _tournaments;

        /// <summary>
        /// Id is the private identifier, while publicId goes to the base Profile. The inventory
        /// comparer is created first because ClaimableComparer and OrderCollection wrap it. One
        /// placement state is created per configured ads placement. Inventory events are not hooked
        /// here; StartInventoryMonitor does that.
        /// </summary>
        public LocalProfile(IData data, UniqueId id, UniqueId publicId, UniqueId clanIdContributingTo, DateTime lastClanContribution) : base(data, publicId)
        {
            Id = id;
            ClanIdContributingTo = clanIdContributingTo;
            LastClanMissionContributionDate = lastClanContribution;
            Data = data;
            Inventory = new Inventory(new InventoryItemComparer());
            _claimableComparer = new ClaimableComparer(Inventory.Comparer);
            _orders = new OrderCollection(_claimableComparer);
            _adsPlacementStates = new List<AdsManager.PlacementState>(data.AdsPlacements.Select(d => new AdsManager.PlacementState(d)));
            _purchaseCounts = new Dictionary<UniqueId, int>();
        }

        /// <summary>
        /// After this, added items get expiry times and are auto-equipped, and removed items are
        /// unequipped. Each call adds another subscription, because event += does not skip handlers
        /// already attached.
        /// </summary>
        public void StartInventoryMonitor()
        {
            Inventory.Added += OnInventoryItemAdded;
            Inventory.Removed += OnInventoryItemRemoved;
        }

        public event Action SoftCurrencyChanged;
        public event Action HardCurrencyChanged;
        public event Action VipEndingDateChanged;
        public event Action NicknameChanged;
        public event Action AvaiableNicknameChanged;
        public event Action FlagChanged;
        public event Action EquippedTankChanged;
        public event Action EquippedPowerUpSlotChanged;
        public event Action DecalChanged;
        public event Action PatternChanged;
        public event Action TutorialDoneChanged;
        public event Action CustomsTutorialDoneChanged;
        public event Action TanksTutorialDoneChanged;
        public event Action BattleTutorialDoneChanged;
        public event Action LegionTutorialDoneChanged;
        public event Action LeagueTutorialDoneChanged;
        public event Action PowerUpsTutorialDoneChanged;
        public event Action LastLevelClanTutorialDoneChanged;
        public event Action ChestsTutorialDoneChanged;
        public event Action EditUserTutorialDoneChanged;
        public event Action ViewPurchaseRewardChanged;
        public event Action EvergyChanged;
        public event Action EnergyBonusChanged;
        public event Action RankChanged;
        public event Action PlayerLevelChanged;
        public event Action VipLevelChanged;
        public event Action<int, int> VipPointsChanged;
        public event Action<IExpirable> ItemExpired;
        public event Action ClanUpdated;
        public event Action ClanChanged;
        public event Action<int, HandlerResponses.ChestRewards> ChestOpened;
        public event Action<ChestData, HandlerResponses.ChestRewards> StoreChestOpened;
        public event Action CurrentPartyChanged;
        public event Action DiscountCouponChanged;
        public event Action HcRewardCouponChanged;
        public event Action TournamentsUpdated;
        public event Action BattleStatsChanged;
        public event Action MedalsChanged;
        public event Action TankPurchased;

        public UniqueId Id { get; private set; }

        public UniqueId ClanIdContributingTo { get; private set; }
        public DateTime LastClanMissionContributionDate { get; private set; }

        /// <summary>
        /// False without a clan. Otherwise true when the contribution target is the current clan or
        /// empty, or when at least 7 calendar days separate the two dates. Both dates are cut to
        /// midnight before subtracting, so a contribution on day 1 at 23:00 and a server time of
        /// day 8 at 00:05 count as 7 days and return true.
        /// </summary>
        public bool ContributingToClan
        {
            get
            {
                if (ClanId.Equals(UniqueId.Empty) || PlayerClan == null || PlayerClan.Clan == null) { return false; }

                var dateTime = App.ServerTime;
                var lastMidnight = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);

                var lastClanContribution = LastClanMissionContributionDate;
                var lastClanContributionMidnight =
                    new DateTime(lastClanContribution.Year, lastClanContribution.Month, lastClanContribution.Day);

                var has7DaysPassed = lastMidnight.Subtract(lastClanContributionMidnight).Days >= 7;
                return (ClanIdContributingTo.Equals(PlayerClan.Clan.publicId) || ClanIdContributingTo.Equals(UniqueId.Empty)) || has7DaysPassed;
            }
        }

        /// <summary>
        /// Each effective rename uses up one available nickname change; assigning the current name
        /// leaves the count and the event untouched. The count is decremented with no lower bound.
        /// </summary>
        public override string Nickname
        {
            set
            {
                var old = Nickname;
                base.Nickname = value;
                if (Nickname != old)
                {
                    AvaiableNicknameChanges--;
                    if (NicknameChanged != null) { NicknameChanged(); }
                }
            }
        }

        /// <summary>
        /// When the rank moves, the rewards of every rank after the old one up to and including the
        /// new one are applied, so going from index 2 to 5 grants ranks 3, 4 and 5. A drop in rank
        /// grants nothing but still raises RankChanged.
        /// </summary>
        public override RankData Rank
        {
            set
            {
                var old = Rank;
                base.Rank = value;
                if (Rank != old)
                {
                    for (var index = Data.Ranks.IndexOf(old) + 1; index <= Data.Ranks.IndexOf(Rank); ++index)
                    {
                        ApplyChanges(Data.Ranks[index].Rewards);
                    }
                    if (RankChanged != null) { RankChanged(); }
                }
            }
        }

        /// <summary>
        /// Null is ignored. The first assignment, when the old level is null, stores the value with
        /// no rewards or event; later increases grant the rewards of each level passed, as Rank
        /// does.
        /// </summary>
        public override PlayerLevelData PlayerLevel
        {
            set
            {
                if (value == null) { return; }
                var old = PlayerLevel;
                base.PlayerLevel = value;
                if (PlayerLevel != old && old != null)
                {
                    for (var index = Data.PlayerLevels.IndexOf(old) + 1; index <= Data.PlayerLevels.IndexOf(PlayerLevel); ++index)
                    {
                        ApplyChanges(Data.PlayerLevels[index].Rewards);
                    }
                    if (PlayerLevelChanged != null) { PlayerLevelChanged(); }
                }
            }
        }

        /// <summary>
        /// Null clears only an existing coupon, and a non-null value replaces the active one only
        /// when it is a different instance. Both cases raise DiscountCouponChanged; assigning the
        /// same value is silent.
        /// </summary>
        public DiscountCouponData.Item DiscountCoupon
        {
            get { return activeDiscountCoupon; }
            set
            {
                if (activeDiscountCoupon != null && value == null)
                {
                    activeDiscountCoupon = null;
                    if (DiscountCouponChanged != null) { DiscountCouponChanged(); }
                }
                else if (value != null && activeDiscountCoupon != value)
                {
                    activeDiscountCoupon = value;
                    if (DiscountCouponChanged != null) { DiscountCouponChanged(); }
                }
            }
        }

        /// <summary>
        /// Not created in this class; Buy enqueues discount coupons into it, so it has to be
        /// assigned before a pack containing a discount coupon is bought.
        /// </summary>
        public ExpirableCouponQueue PendingDiscountCoupons { get; set; }

        /// <summary>
        /// Follows the same rules as DiscountCoupon; both Buy and CheckRewardCoupons write it.
        /// </summary>
        public HcRewardCouponData.Item HcRewardCoupon
        {
            get { return activeHcRewardCoupon; }
            set
            {
                if (activeHcRewardCoupon != null && value == null)
                {
                    activeHcRewardCoupon = null;
                    if (HcRewardCouponChanged != null) { HcRewardCouponChanged(); }
                }
                else if (value != null && activeHcRewardCoupon != value)
                {
                    activeHcRewardCoupon = value;
                    if (HcRewardCouponChanged != null) { HcRewardCouponChanged(); }
                }
            }
        }

        public ExpirableCouponQueue PendingHcRewardCoupons { get; set; }

        /// <summary>
        /// The event receives the old and new totals, so listeners can show the difference.
        /// </summary>
        public int VipPoints
        {
            get
            {
                return _vipPoints;
            }
            set
            {
                int oldValue = _vipPoints;
                _vipPoints = value;

                if (oldValue != -1 && oldValue != value && VipPointsChanged != null) { VipPointsChanged(oldValue, _vipPoints); }
            }
        }

        public DateTime LastLoginDate { get; set; }

        public DateTime LastVipLoginDate { get; set; }

        /// <summary>
        /// The getter falls back to the first configured level while none is stored. In the setter
        /// null means that first level, and levels lower than the current one or absent from the
        /// collection are ignored, so the level only rises. A first assignment grants nothing;
        /// after that, each level past the old one up to the new one has its PackReward bought. For
        /// example, going from 1 to 3 buys the packs of levels 2 and 3, then benefits are
        /// recalculated.
        /// </summary>
        public VipLevelData VipLevel
        {
            get { return (_vipLevel == null ? Data.VipLevels[0] : _vipLevel); }
            set
            {
                value = (value == null ? Data.VipLevels[0] : value);
                if (value < VipLevel || !Data.VipLevels.Contains(value))
                { return; }

                VipLevelData oldValue = _vipLevel;
                _vipLevel = value;
                if (value != oldValue && oldValue != null)
                {
                    VipLevelData nextVipLevel = Data.VipLevels.GetNext(oldValue);
                    while (nextVipLevel != null && nextVipLevel.VipLevel <= value.VipLevel)
                    {
                        PackItemData pack = Data.Packs.Get(nextVipLevel.PackReward);
                        if (pack != null) Buy(pack.CreatePackItem());
                        nextVipLevel = Data.VipLevels.GetNext(nextVipLevel);
                    }

                    UpdateVipBenefits();

                    Analytics.VipLevelUp(_vipLevel.VipLevel);
                    if (VipLevelChanged != null) { VipLevelChanged(); }
                }
            }
        }

        /// <summary>
        /// Null is ignored. On a change, the id of the league just left is saved under
        /// LastLeagueKey and flushed to disk.
        /// </summary>
        public override LeagueData League
        {
            set
            {
                if (value == null) { return; }
                var old = League;
                base.League = value;
                if (League != old)
                {
                    PlayerPrefs.SetString(LastLeagueKey, old.UniqueId.ToString());
                    PlayerPrefs.Save();
                }
            }
        }

        /// <summary>
        /// A null lock or a lock with no rank counts as unlocked, so callers can pass the result of
        /// an 'as' cast straight in.
        /// </summary>
        public bool IsRankUnlocked(RankData.IUnlockable rankLock)
        {
            return rankLock == null || rankLock.UnlockedRank == null || Rank >= rankLock.UnlockedRank;
        }

        /// <summary>
        /// Looks for the one tank in the pack that has medal requirements; SingleOrDefault throws
        /// if the pack holds more than one such tank. A pack with none is unlocked.
        /// </summary>
        public bool IsPackUnlockedTournamentMedal(PackItemData.Item item)
        {
            var tank = item.Claimables.OfType<TankData.Item>().SingleOrDefault(t => t.Data.MedalsRequirements != null);
            if (tank != null)
            {
                return HasMedalRequirements(tank.Data.MedalsRequirements);
            }

            return true;
        }

        /// <summary>
        /// A required medal is met when the player owns it or owns any medal listed in its
        /// ParentMedals. A null or empty list is always met.
        /// </summary>
        public bool HasMedalRequirements(List<MedalData> medals)
        {
            if (medals != null)
            {
                foreach (var medal in medals)
                {
                    if (Medals.Find(x => x.UniqueId == medal.UniqueId || medal.ParentMedals.Find(y => y.UniqueId == x.UniqueId) != null) == null)
                    { return false; }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the catalogue medal from App.Medals only when the player lacks it and the id is
        /// known there; returns true only in that case, after raising MedalsChanged.
        /// </summary>
        public bool AddMedal(UniqueId medalId)
        {
            var medal = Medals.Find(x => x.UniqueId == medalId);
            var medalRef = App.Medals.Find(x => x.UniqueId == medalId);

            if (medal == null && medalRef != null)
            {
                Medals.Add(medalRef);

                if (MedalsChanged != null) { MedalsChanged(); }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Active VIP bypasses every level lock.
        /// </summary>
        public bool IsPlayerLevelUnlocked(PlayerLevelData.IUnlockable playerLevelLock)
        {
            if (HasVip)
                return true;

            return playerLevelLock == null || playerLevelLock.UnlockedLevel == null || PlayerLevel >= playerLevelLock.UnlockedLevel;
        }

        /// <summary>
        /// Uses the lowest level among party members, skipping those with all maps unlocked. An
        /// unknown level id falls back to the last entry of App.PlayerLevels. If every member is
        /// skipped or the party is empty, the lock counts as met. CurrentParty must be set before
        /// calling.
        /// </summary>
        public bool IsPartyLevelUnlocked(PlayerLevelData.IUnlockable playerLevelLock)
        {
            PlayerLevelData lowestPlayerLevel = null;
            foreach (var member in CurrentParty.members)
            {
                if (member.isAllMapsUnlocked)
                    continue;

                var memberPlayerLevel = App.PlayerLevels.Get(member.levelId, App.PlayerLevels[App.PlayerLevels.Count - 1]);

                if (lowestPlayerLevel == null)
                    lowestPlayerLevel = memberPlayerLevel;
                else if (lowestPlayerLevel > memberPlayerLevel)
                    lowestPlayerLevel = memberPlayerLevel;
            }

            return playerLevelLock == null || playerLevelLock.UnlockedLevel == null || lowestPlayerLevel == null || lowestPlayerLevel >= playerLevelLock.UnlockedLevel;
        }

        public override FlagData CountryFlag
        {
            set
            {
                var old = CountryFlag;
                base.CountryFlag = value;
                if (CountryFlag != old)
                {
                    if (FlagChanged != null) { FlagChanged(); }
                }
            }
        }

        /// <summary>
        /// On a real change, the previous tank's pattern and decal are copied onto the new tank
        /// when there was a previous one.
        /// </summary>
        public override TankData.Item EquippedTank
        {
            set
            {
                var old = EquippedTank;
                base.EquippedTank = value;
                if (EquippedTank != old)
                {
                    if (old != null)
                    {
                        EquippedTank.EquippedPattern = old.EquippedPattern;
                        EquippedTank.EquippedDecal = old.EquippedDecal;
                    }

                    if (EquippedTankChanged != null) { EquippedTankChanged(); }
                }
            }
        }

        /// <summary>
        /// Raises EquippedPowerUpSlotChanged when there was no previous deck or any slot differs
        /// from the old deck at the same index. Only indices of the new deck are compared.
        /// </summary>
        public override List<PowerUpCardData> BattleDeck
        {
            set
            {
                var old = BattleDeck;
                base.BattleDeck = value;

                bool changed = false;
                for (int c = 0; c < BattleDeck.Count; c++)
                {
                    if (old == null || old[c] != BattleDeck[c])
                        changed = true;
                }

                if (EquippedPowerUpSlotChanged != null && changed)
                    EquippedPowerUpSlotChanged();
            }
        }

        /// <summary>
        /// Writes into the existing deck list in place, so the BattleDeck setter and its comparison
        /// are skipped; the event fires only when notifiyServer is true.
        /// </summary>
        public void SetPowerUpCardSlot(PowerUpCardData cardData, int slot, bool notifiyServer = true)
        {
            BattleDeck[slot] = cardData;
            if (EquippedPowerUpSlotChanged != null && notifiyServer)
                EquippedPowerUpSlotChanged();
        }

        public override TankDecalData.Item EquippedDecal
        {
            set
            {
                var old = EquippedDecal;
                base.EquippedDecal = value;
                if (EquippedDecal != old && DecalChanged != null) { DecalChanged(); }
            }
        }

        public override TankPatternData.Item EquippedPattern
        {
            set
            {
                var old = EquippedPattern;
                base.EquippedPattern = value;
                if (EquippedPattern != old && PatternChanged != null) { PatternChanged(); }
            }
        }

        /// <summary>
        /// Returns null when nothing is stored. The stored id is matched first against play-data
        /// ids, then against mode ids, so either kind written by the setter can be resolved.
        /// </summary>
        public CurrentPlayingModes.PlayingMode LastPlay
        {
            get
            {
                var keyValue = PlayerPrefs.GetString(LastLevelKey);
                if (string.IsNullOrEmpty(keyValue)) { return null; }

                var lastUniqueId = new UniqueId(keyValue);
                var lastPlayingMode =
                    App.PlayingModes.PlayingModes.Find(
                        x => (x.PlayData != null && x.PlayData.UniqueId == lastUniqueId));
                if (lastPlayingMode == null)
                {
                    lastPlayingMode =
                        App.PlayingModes.PlayingModes.Find(
                            x => x.ModeData.UniqueId == lastUniqueId);
                }

                return lastPlayingMode;
            }
            set
            {
                // Null deletes the key. Otherwise the play-data id is stored if the network
                // manager knows it, else the mode id if known. If neither is known, the earlier
                // stored value stays.
                if (value == null)
                {
                    PlayerPrefs.DeleteKey(LastLevelKey);
                    PlayerPrefs.Save();
                    return;
                }

                if (value.PlayData != null &&
                    App.NetworkManager.PlayDatas.Contains(value.PlayData.UniqueId))
                {
                    PlayerPrefs.SetString(LastLevelKey, value.PlayData.UniqueId.ToString());
                    PlayerPrefs.Save();
                }
                else if (App.NetworkManager.Modes.Contains(value.ModeData.UniqueId))
                {
                    PlayerPrefs.SetString(LastLevelKey, value.ModeData.UniqueId.ToString());
                    PlayerPrefs.Save();
                }
            }
        }

        /// <summary>
        /// Clamped to 0..MaxEnergy, and an unchanged result exits early. Leaving a full bar
        /// restarts the recharge countdown: with MaxEnergy 5, going from 5 to 4 sets NextEnergyTime
        /// to now plus one TimePerNextEnergy.
        /// </summary>
        public int Energy
        {
            get { return _energy; }
            set
            {
                var oldValue = _energy;
                _energy = Mathf.Clamp(value, 0, MaxEnergy);
                if (_energy == oldValue) { return; }

                if (oldValue >= MaxEnergy)
                {
                    NextEnergyTime = Data.UtcNow + Data.TimePerNextEnergy;
                }
                if (EvergyChanged != null) { EvergyChanged(); }
            }
        }

        /// <summary>
        /// Depends on Paying, so Paying has to be set before energy is refilled to the higher cap.
        /// </summary>
        public int MaxEnergy
        {
            get { return (Paying ? Data.MaxEnergyPayingPlayer : Data.MaxEnergyNormalPlayer); }
        }

        public bool Paying
        {
            get
            {
                return _paying;
            }
            set
            {
                if (_paying != value)
                {
                    _paying = value;
                }
            }
        }

        public bool AccountSynced
        {
            get
            {
                return _accountSynced;
            }
            set
            {
                _accountSynced = value;
            }
        }

        /// <summary>
        /// Paying is set first so that MaxEnergy already returns the paying-player cap when energy
        /// is refilled. Also grants the first-purchase hard currency and pattern, then raises
        /// EnergyBonusChanged unconditionally.
        /// </summary>
        public void BecamePayingUser()
        {
            Paying = true;
            Energy = MaxEnergy;
            HardCurrency += Data.FirstIapBonusHC;
            Inventory.Add(Data.FirstIapBonusPattern.CreateItem());

			if (EnergyBonusChanged != null) { EnergyBonusChanged(); }
        }

        public bool IsEnergyFull
        {
            get { return (_energy == MaxEnergy); }
        }

        public int AvaiableNicknameChanges
        {
            get { return _avaiableNicknameChanges; }
            set
            {
                int oldValue = _avaiableNicknameChanges;
                _avaiableNicknameChanges = value;

                if (oldValue != _avaiableNicknameChanges && AvaiableNicknameChanged != null)
                    AvaiableNicknameChanged();
            }
        }

        /// <summary>
        /// Reports the current time while energy is full, since no recharge is pending then.
        /// </summary>
        public DateTime NextEnergyTime
        {
            get { return (IsEnergyFull ? Data.UtcNow : _nextEnergyTime); }
            set { _nextEnergyTime = value; }
        }

        /// <summary>
        /// Besides storing the reset time, compares the saved sub-league and league with the
        /// current ones to set NewLeagueStarted and LeagueChanged, then saves the current values.
        /// When nothing was saved, both flags end false, so the first run never reports a change.
        /// SubLeague and League must already be set.
        /// </summary>
        public DateTime NextLeagueReset
        {
            get { return _nextLeagueReset; }
            set
            {
                string savedSubLeague = PlayerPrefs.GetString(SavedSubLeagueKey, string.Empty);
                NewLeagueStarted = savedSubLeague != string.Empty && !SubLeague.Equals(savedSubLeague);
                PlayerPrefs.SetString(SavedSubLeagueKey, SubLeague);

                string savedLeague = PlayerPrefs.GetString(SavedLeagueKey, string.Empty);

                LeagueChanged = false;

                UniqueId savedLeagueId;
                if (savedLeague != string.Empty && UniqueId.TryParse(savedLeague, out savedLeagueId) && League.UniqueId != savedLeagueId)
                {
                    LeagueChanged = true;
                }

                PlayerPrefs.SetString(SavedLeagueKey, League.UniqueId.ToString());
                PlayerPrefs.Save();

                _nextLeagueReset = value;
            }
        }

        public bool LeagueChanged
        {
            get { return _leagueChanged; }
            set { _leagueChanged = value; }
        }

        public bool NewLeagueStarted { get; set; }

        /// <summary>
        /// Zero when full; otherwise the remaining time, which goes negative once an interval has
        /// passed that Update has not yet credited.
        /// </summary>
        public TimeSpan TimeToNextEnergy
        {
            get { return (IsEnergyFull ? TimeSpan.Zero : _nextEnergyTime - Data.UtcNow); }
        }

        /// <summary>
        /// _nextEnergyTime is when the next single point arrives, and each further point adds one
        /// interval. With Energy 3 and amount 5, it starts at the time of point 4; the loop runs
        /// once for i = 3 and adds one interval for point 5. Returns now when energy already
        /// reaches amount.
        /// </summary>
        public DateTime GetRechargeEnergyTime(int amount)
        {
            if (Energy >= amount) { return Data.UtcNow; }

            DateTime reachEnergyTime = _nextEnergyTime;

            for (int i = Energy; i < amount - 1; i++)
            {
                reachEnergyTime += Data.TimePerNextEnergy;
            }

            return reachEnergyTime;
        }

        /// <summary>
        /// Returns zero when energy exceeds amount; otherwise subtracts now from
        /// GetRechargeEnergyTime, which itself gives now when energy equals amount.
        /// </summary>
        public TimeSpan GetTimeToRechargeEnergy(int amount)
        {
            if (Energy > amount) { return TimeSpan.Zero; }
            return GetRechargeEnergyTime(amount) - Data.UtcNow;
        }

        public DateTime FullRechargeEnergyTime
        {
            get { return GetRechargeEnergyTime(MaxEnergy); }
        }

        public TimeSpan TimeToFullRechargeEnergy
        {
            get { return GetTimeToRechargeEnergy(MaxEnergy); }
        }

        /// <summary>
        /// Serializable reward records that ApplyChange dispatches by interface; each holds just
        /// the value its Apply method reads.
        /// </summary>
        [Serializable]
        public struct VipChange : IVipChange
        {
            [SerializeField]
            private Utils.TimeSpanWrapper _duration;

            public VipChange(TimeSpan duration)
            {
                _duration = duration;
            }

            public TimeSpan Duration { get { return _duration; } }

            public override string ToString()
            {
                return string.Format("{0} [Duration={1}]", typeof(VipChange), Duration);
            }
        }

        [Serializable]
        public struct VipPointsChange : IVipPointsChange
        {
            [SerializeField]
            private int _vipPoints;

            public VipPointsChange(int vipPoints)
            {
                _vipPoints = vipPoints;
            }

            public int VipPoints { get { return _vipPoints; } }
        }

        /// <summary>
        /// Read by ApplyFreeEnergyChange, which starts the period from the current time.
        /// </summary>
        [Serializable]
        public struct FreeEnergyChange : IFreeEnergyChange
        {
            [SerializeField]
            private Utils.TimeSpanWrapper _duration;

            public FreeEnergyChange(TimeSpan duration)
            {
                _duration = duration;
            }

            public TimeSpan Duration { get { return _duration; } }

            public override string ToString()
            {
                return string.Format("{0} [Duration={1}]", typeof(FreeEnergyChange), Duration);
            }
        }

        [Serializable]
        public struct NicknameChange : INicknameChange
        {
            [SerializeField]
            private int _amount;

            public NicknameChange(int amount)
            {
                _amount = amount;
            }

            public override string ToString()
            {
                return string.Format("{0} [Amount={1}]", typeof(NicknameChange), _amount);
            }
        }

        /// <summary>
        /// Both amounts are added as signed values, so a negative amount withdraws currency.
        /// </summary>
        [Serializable]
        public struct CurrencyChange : ICurrencyChange
        {
            [SerializeField]
            private int _softCurrency;
            [SerializeField]
            private int _hardCurrency;

            public CurrencyChange(int softCurrency, int hardCurrency)
            {
                _softCurrency = softCurrency;
                _hardCurrency = hardCurrency;
            }

            public int SoftCurrency { get { return _softCurrency; } }

            public int HardCurrency { get { return _hardCurrency; } }

            public override string ToString()
            {
                return string.Format("{0} [SoftCurrency={1}, HardCurrency={2}]", typeof(CurrencyChange), SoftCurrency, HardCurrency);
            }
        }

        /// <summary>
        /// When MaxOut is set, energy is refilled to the cap before Energy is added; energy
        /// defaults to 0.
        /// </summary>
        [Serializable]
        public struct EnergyChange : IEnergyChange
        {
            [SerializeField]
            private bool _maxOut;

            [SerializeField]
            private int _energy;

            public EnergyChange(bool maxOut, int energy = 0)
            {
                _maxOut = maxOut;
                _energy = energy;
            }

            public bool MaxOut { get { return _maxOut; } }

            public int Energy { get { return _energy; } }

            public override string ToString()
            {
                return string.Format("{0} [MaxOut={1}, Energy={2}]", typeof(EnergyChange), MaxOut, Energy);
            }
        }

        /// <summary>
        /// Tanks, customs and power-up cards are equal when they share the same Data, so owning one
        /// instance counts as owning that kind. Other items fall back to their own Equals and
        /// GetHashCode. Hash codes follow the same split to stay consistent with Equals.
        /// </summary>
        private class InventoryItemComparer : Inventory.IItemComparer
        {
            public bool Equals(Inventory.IItem x, Inventory.IItem y)
            {
                if (x is TankData.Item && y is TankData.Item)
                {
                    return ((TankData.Item)x).Data == ((TankData.Item)y).Data;
                }
                else if (x is TankCustomsData.Item && y is TankCustomsData.Item)
                {
                    return ((TankCustomsData.Item)x).Data == ((TankCustomsData.Item)y).Data;
                }
                else if (x is PowerUpCardData.Item && y is PowerUpCardData.Item)
                {
                    return ((PowerUpCardData.Item)x).Data == ((PowerUpCardData.Item)y).Data;
                }

                return x.Equals(y);
            }

            public int GetHashCode(Inventory.IItem obj)
            {
                if (obj is TankData.Item)
                {
                    return ((TankData.Item)obj).Data.GetHashCode();
                }
                else if (obj is TankCustomsData.Item)
                {
                    return ((TankCustomsData.Item)obj).Data.GetHashCode();
                }
                else if (obj is PowerUpCardData.Item)
                {
                    return ((PowerUpCardData.Item)obj).Data.GetHashCode();
                }

                return obj.GetHashCode();
            }

            /// <summary>
            /// Power-up cards stack without limit; every other item is capped at one.
            /// </summary>
            public int GetMaxAmount(Inventory.IItem item)
            {
                if (item is PowerUpCardData.Item) { return int.MaxValue; }
                return 1;
            }
        }

        /// <summary>
        /// Inventory items use the inventory rules. Part upgrades are equal when they target the
        /// same tank data and the same PartUpgrade, and they hash by the PartUpgrade id, which
        /// equal upgrades share. Any other pairing returns false, even for the same object, so such
        /// claimables are never counted as duplicates.
        /// </summary>
        private class ClaimableComparer : IEqualityComparer<IClaimable>
        {
            private readonly IEqualityComparer<Inventory.IItem> InventoryComparer;

            public ClaimableComparer(IEqualityComparer<Inventory.IItem> comparer)
            {
                InventoryComparer = comparer;
            }

            public bool Equals(IClaimable x, IClaimable y)
            {
                if (x is Inventory.IItem && y is Inventory.IItem)
                {
                    return InventoryComparer.Equals((Inventory.IItem)x, (Inventory.IItem)y);
                }
                else if (x is TankData.Item.BuyablePartUpgrade && y is TankData.Item.BuyablePartUpgrade)
                {
                    var first = (TankData.Item.BuyablePartUpgrade)x;
                    var second = (TankData.Item.BuyablePartUpgrade)y;
                    return first.Tank.Data == second.Tank.Data && first.PartUpgrade == second.PartUpgrade;
                }

                return false;
            }

            public int GetHashCode(IClaimable obj)
            {
                if (obj is Inventory.IItem)
                {
                    return InventoryComparer.GetHashCode((Inventory.IItem)obj);
                }
                else if (obj is TankData.Item.BuyablePartUpgrade)
                {
                    return ((TankData.Item.BuyablePartUpgrade)obj).PartUpgrade.UniqueId.GetHashCode();
                }

                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Per-tick work: credits recharged energy, removes expired inventory items, then swaps an
        /// expired HC reward coupon for the next valid one.
        /// </summary>
        public void Update()
        {
            CheckEnergyRecharge();
            CheckExpiringItems();
            CheckRewardCoupons();
        }

        /// <summary>
        /// First caps _nextEnergyTime at one interval from now, so a time set further ahead cannot
        /// delay recharge. Then one point is added per elapsed interval. With a 10 minute interval,
        /// a next time of 12:00, now 12:25, energy 2 and cap 5, points at 12:00, 12:10 and 12:20
        /// bring energy to 5, and the loop stops at the cap.
        /// </summary>
        private void CheckEnergyRecharge()
        {
            int newEnergy = Energy;
            var now = Data.UtcNow;

            var nextValidEnergyTime = now + Data.TimePerNextEnergy;
            if (_nextEnergyTime > nextValidEnergyTime)
            {
                _nextEnergyTime = nextValidEnergyTime;
            }

            while (newEnergy < MaxEnergy)
            {
                if (now < _nextEnergyTime)
                {
                    break;
                }

                ++newEnergy;
                _nextEnergyTime += Data.TimePerNextEnergy;
            }

            Energy = newEnergy;
        }

        /// <summary>
        /// Removes every IExpirable whose ExpireTime has passed, raising ItemExpired for each one
        /// inside the predicate, before it is removed.
        /// </summary>
        private void CheckExpiringItems()
        {
            Inventory.RemoveAllWhere(i =>
            {
                if (i is IExpirable)
                {
                    var expirable = (IExpirable)i;
                    var expired = Data.UtcNow > expirable.ExpireTime;

                    if (expired && ItemExpired != null) { ItemExpired(expirable); }

                    return expired;
                }

                return false;
            });
        }

        /// <summary>
        /// When the active HC reward coupon has expired and a queue exists, asks the queue for the
        /// next valid coupon. A null result clears the active coupon and raises
        /// HcRewardCouponChanged.
        /// </summary>
        private void CheckRewardCoupons()
        {
            if (HcRewardCoupon != null && Data.UtcNow > HcRewardCoupon.ExpireTime && PendingHcRewardCoupons != null)
                HcRewardCoupon = PendingHcRewardCoupons.DequeNextValid(Data.UtcNow, HcRewardCoupon) as HcRewardCouponData.Item;
        }

        /// <summary>
        /// While the clan has pending applications, refreshes the player clan each time more than
        /// 10 seconds of frame time have built up.
        /// </summary>
        private void CheckIfApplicationAccepted()
        {
            if (PlayerClan != null && PlayerClan.PendingApplications != null && PlayerClan.PendingApplications.Count > 0)
            {
                _timer += Time.deltaTime;

                if (_timer > 10)
                {
                    _timer = 0;
                    App.UpdatePlayerClan();
                }
            }
        }

        /// <summary>
        /// The first switch to true grants TutorialRewards once. The grant is guarded by
        /// _tutorialFinished, so setting the flag again pays nothing.
        /// </summary>
        public bool TutorialDone
        {
            get
            {
                return _tutorialDone;
            }
            set
            {
                if (_tutorialDone == value) { return; }
                _tutorialDone = value;

                if (_tutorialDone && !_tutorialFinished)
                {
                    ApplyChanges(Data.TutorialRewards);
                    _tutorialFinished = true;
                }

                if (TutorialDoneChanged != null) { TutorialDoneChanged(); }
            }
        }

        /// <summary>
        /// Sets both flags together, with no rewards and no event, so afterwards the TutorialDone
        /// setter grants nothing.
        /// </summary>
        public bool TutorialFinished
        {
            get
            {
                return _tutorialFinished;
            }
            set
            {
                _tutorialFinished = value;
                _tutorialDone = _tutorialFinished;
            }
        }

        public bool CustomsTutorialDone
        {
            get
            {
                return _customsTutorialDone;
            }
            set
            {
                if (_customsTutorialDone == value) { return; }
                _customsTutorialDone = value;

                if (CustomsTutorialDoneChanged != null) { CustomsTutorialDoneChanged(); }
            }
        }

        /// <summary>
        /// Writes the same flag as CustomsTutorialDone without raising its event. The other
        /// Finished setters below do the same for their Done counterparts, whose setters raise
        /// events only on a real change.
        /// </summary>
        public bool CustomsTutorialFinished
        {
            set
            {
                _customsTutorialDone = value;
            }
        }

        public bool TanksTutorialFinished
        {
            set
            {
                _tanksTutorialDone = value;
            }
        }

        public bool TanksTutorialDone
        {
            get
            {
                return _tanksTutorialDone;
            }
            set
            {
                if (_tanksTutorialDone == value) { return; }
                _tanksTutorialDone = value;

                if (TanksTutorialDoneChanged != null) { TanksTutorialDoneChanged(); }
            }
        }

        public bool BattleTutorialFinished
        {
            set
            {
                _battleTutorialDone = value;
            }
        }

        public bool BattleTutorialDone
        {
            get
            {
                return _battleTutorialDone;
            }
            set
            {
                if (_battleTutorialDone == value) { return; }
                _battleTutorialDone = value;

                if (BattleTutorialDoneChanged != null) { BattleTutorialDoneChanged(); }
            }
        }

        public bool LegionTutorialFinished
        {
            set
            {
                _legionTutorialDone = value;
            }
        }

        public bool LegionTutorialDone
        {
            get
            {
                return _legionTutorialDone;
            }
            set
            {
                if (_legionTutorialDone == value) { return; }
                _legionTutorialDone = value;

                if (LegionTutorialDoneChanged != null) { LegionTutorialDoneChanged(); }
            }
        }

        public bool LeagueTutorialFinished
        {
            set
            {
                _leagueTutorialDone = value;
            }
        }

        public bool LeagueTutorialDone
        {
            get
            {
                return _leagueTutorialDone;
            }
            set
            {
                if (_leagueTutorialDone == value) { return; }
                _leagueTutorialDone = value;

                if (LeagueTutorialDoneChanged != null) { LeagueTutorialDoneChanged(); }
            }
        }

        public bool ChestsTutorialFinished
        {
            set
            {
                _chestsTutorialDone = value;
            }
        }

        public bool ChestsTutorialDone
        {
            get
            {
                return _chestsTutorialDone;
            }
            set
            {
                if (_chestsTutorialDone == value) { return; }
                _chestsTutorialDone = value;

                if (ChestsTutorialDoneChanged != null) { ChestsTutorialDoneChanged(); }
            }
        }

        public bool PowerUpsTutorialFinished
        {
            set
            {
                _powerUpsTutorialDone = value;
            }
        }

        public bool PowerUpsTutorialDone
        {
            get
            {
                return _powerUpsTutorialDone;
            }
            set
            {
                if (_powerUpsTutorialDone == value) { return; }
                _powerUpsTutorialDone = value;

                if (PowerUpsTutorialDoneChanged != null) { PowerUpsTutorialDoneChanged(); }
            }
        }

        /// <summary>
        /// Unlike the other tutorial flags this one is an int, compared by value, so its event
        /// fires only when the stored level differs.
        /// </summary>
        public int LastLevelClanTutorialFinished
        {
            set
            {
                _lastLevelClanTutorialDone = value;
            }
        }

        public int LastLevelClanTutorialDone
        {
            get
            {
                return _lastLevelClanTutorialDone;
            }
            set
            {
                if (_lastLevelClanTutorialDone == value) { return; }
                _lastLevelClanTutorialDone = value;

                if (LastLevelClanTutorialDoneChanged != null) { LastLevelClanTutorialDoneChanged(); }
            }
        }

        public bool EditUserTutorialDone
        {
            get
            {
                return _editUserTutorialDone;
            }
            set
            {
                if (_editUserTutorialDone == value) { return; }
                _editUserTutorialDone = value;

                if (EditUserTutorialDoneChanged != null) { EditUserTutorialDoneChanged(); }
            }
        }

        public bool EditUserTutorialFinished
        {
            set
            {
                _editUserTutorialDone = value;
            }
        }

        public bool ViewPurchaseRewardDone
        {
            get
            {
                return _viewPurchaseRewardDone;
            }
            set
            {
                if (_viewPurchaseRewardDone == value) { return; }
                _viewPurchaseRewardDone = value;

                if (ViewPurchaseRewardChanged != null) { ViewPurchaseRewardChanged(); }
            }
        }

        public bool ViewPurchaseRewardFinished
        {
            set
            {
                _viewPurchaseRewardDone = value;
            }
        }

        public bool HasSeenUpgradeTutorialPart1 { get; set; }

        public bool HasSeenCustomsTutorialPart1 { get; set; }

        public bool HasSeenCustomsTutorialPart2 { get; set; }

        public Inventory Inventory { get; private set; }

        /// <summary>
        /// Rank and PlayerLevel are recomputed from the new score and battle count before
        /// base.Stats is replaced, so their rewards and events run while Stats still holds the old
        /// values. Identical stats do nothing.
        /// </summary>
        public override Profile.BattleStats Stats
        {
            set
            {
                if (Stats.Equals(value)) { return; }

                if (Stats.Score != value.Score)
                    Rank = Data.Ranks.GetByScore(value.Score);

                if (Stats.Battles != value.Battles)
                    PlayerLevel = Data.PlayerLevels.GetByBattles(value.Battles);

                base.Stats = value;
                if (BattleStatsChanged != null) { BattleStatsChanged(); }
            }
        }

        /// <summary>
        /// No lower bound is applied, so a subtraction can leave a negative balance, which HasDebt
        /// reports.
        /// </summary>
        public int SoftCurrency
        {
            get { return _softCurrency; }
            set
            {
                if (_softCurrency == value) { return; }
                _softCurrency = value;
                if (SoftCurrencyChanged != null) { SoftCurrencyChanged(); }
            }
        }

        public int HardCurrency
        {
            get { return _hardCurrency; }
            set
            {
                if (_hardCurrency == value) { return; }
                _hardCurrency = value;
                if (HardCurrencyChanged != null) { HardCurrencyChanged(); }
            }
        }

        public bool HasDebt
        {
            get { return _softCurrency < 0 || _hardCurrency < 0; }
        }

        public DateTime VipInitialDate { get; set; }

        public DateTime FreeEnergyEndingDate { get; set; }

        /// <summary>
        /// Negative once the free-energy period has ended.
        /// </summary>
        public TimeSpan FreeEnergyTimeLeft { get { return FreeEnergyEndingDate - UtcNow; } }

        /// <summary>
        /// VipInitialDate is stamped with the current time on the first assignment, even if the
        /// value equals the old one, because that check comes before the equality exit. A real
        /// change recalculates VIP benefits before raising the event.
        /// </summary>
        public DateTime VipEndingDate
        {
            get { return _vipEndingDate; }
            set
            {
                var old = _vipEndingDate;
                _vipEndingDate = value;

                if (VipInitialDate == DateTime.MinValue)
                {
                    VipInitialDate = UtcNow;
                }

                if (_vipEndingDate == old) { return; }

                UpdateVipBenefits();

                if (VipEndingDateChanged != null) { VipEndingDateChanged(); }
            }
        }

        /// <summary>
        /// Acts only while VIP is active. Store recomputes pending deliveries from their deliver,
        /// no-VIP and bought times.
        /// </summary>
        private void UpdateVipBenefits()
        {
            if (HasVip)
            {
                if (_orders != null)
                {
                    foreach (var order in _orders)
                    {
                        if (order.State == OrderState.PendingDelivery)
                        {
                            order.DeliverTime = Store.CalculateDeliverTimeVip(order.DeliverTime.Value, order.DeliverTimeNoVip.Value, order.BoughtTime.Value);
                        }
                    }
                }

                // Customs lifetimes are rebuilt from the no-VIP span. Bought at 10:00 with
                // ExpireTimeNoVip 12:00 and a CustomBonusTime of 1.5, ExpireTime becomes 13:00. A
                // negative span is clamped to zero. The items are read from a list copy of the
                // inventory.
                if (Inventory != null)
                {
                    var itemsList = new List<Inventory.IItem>(Inventory);
                    itemsList.OfType<TankCustomsData.Item>().ToList().ForEach(custom =>
                    {
                        TimeSpan noVipDuration = custom.ExpireTimeNoVip - custom.BoughtTime;
                        if (noVipDuration < TimeSpan.Zero)
                            noVipDuration = TimeSpan.Zero;

                        TimeSpan newDuration = TimeSpan.FromMilliseconds(noVipDuration.TotalMilliseconds * App.UserProfileData.CustomBonusTime);

                        custom.ExpireTime = custom.BoughtTime.Add(newDuration);
                        Debug.Log("custom.ExpireTime " + custom.ExpireTime);
                    });
                }

                // Only the chest now delivering is shortened. Opened at 10:00 with
                // DeliverTimeNoVip 14:00 and a ChestSpeedMultiplier of 2, the new deliver time is
                // 12:00. The slot is replaced with a new record carrying that time.
                if (ChestSlots != null)
                {
                    var deliveringIndex = ChestSlots.GetDeliveringChestIndex();
                    if (deliveringIndex != -1)
                    {
                        if (ChestSlots[deliveringIndex].OpenTime.HasValue)
                        {
                            var deliveringSlot = ChestSlots[deliveringIndex];
                            var noVipDuration = (deliveringSlot.DeliverTimeNoVip - deliveringSlot.OpenTime.Value);
                            if (noVipDuration < TimeSpan.Zero)
                                noVipDuration = TimeSpan.Zero;

                            var deliveryTime = TimeSpan.FromMilliseconds(noVipDuration.TotalMilliseconds / App.UserProfileData.ChestSpeedMultiplier);
                            var newDeliverTime = deliveringSlot.OpenTime.Value.Add(deliveryTime);
                            ChestSlots.UpdateChestSlot(deliveringIndex, new UserChestSlots.UserChestSlot(deliveringSlot.ItemId, deliveringSlot.OpenTime, newDeliverTime, deliveringSlot.DeliverTimeNoVip, deliveringSlot.ChestType));
                        }
                    }
                }
            }
        }

        public bool HasVip
        {
            // VIP ends exactly at VipEndingDate, and DateTime.MinValue means it was never granted.
            get { return Data.UtcNow < VipEndingDate; }
        }

        public bool HasBeenVip
        {
            get { return VipEndingDate != DateTime.MinValue; }
        }

        /// <summary>
        /// Counts in days the whole span from the first VIP grant to the current ending date, not
        /// the time still left.
        /// </summary>
        public bool IsPayerVIP
        {
            get { return (VipEndingDate - VipInitialDate).TotalDays >= App.UserProfileData.PayerVipMinDays; }
        }

        public bool HasFreeEnergy
        {
            get { return Data.UtcNow < FreeEnergyEndingDate; }
        }

        /// <summary>
        /// Always raises ClanUpdated. Analytics for leaving or joining are sent only when
        /// changedClan is true and ClanChanged has a subscriber; a null Clan after the update means
        /// the player left.
        /// </summary>
        public void ClanFinishedUpdate(bool changedClan)
        {
            if (ClanUpdated != null) { ClanUpdated(); }

            if (changedClan && ClanChanged != null)
            {
                var leftClan = PlayerClan.Clan == null;
                if (leftClan) { Analytics.LeftClan(); }
                else { Analytics.JoinedClan(PlayerClan.Clan); }

                ClanChanged();
            }
        }

        public OrderCollection Orders { get { return _orders; } }

        /// <summary>
        /// Customs cost scales with the highest owned tank tier, so a soft cost of 100 with a
        /// tier-3 tank gives 300. A missing cost stays null. Other buyables return their base info.
        /// </summary>
        public BuyableInfo GetBuyableInfo(IBuyable buyable)
        {
            if (buyable is TankCustomsData.Item)
            {
                var item = ((TankCustomsData.Item)buyable).BaseStoreInfo;
                return new BuyableInfo(item.SoftCurrencyCost.HasValue ? item.SoftCurrencyCost.Value * MaxTankTier : (int?)null, item.HardCurrencyCost.HasValue ? item.HardCurrencyCost.Value * MaxTankTier : (int?)null, item.IapId, item.DeliveryTime, false, false);
            }

            return buyable.BaseStoreInfo;
        }

        /// <summary>
        /// Each claimable is checked against every case separately, so an object matching several
        /// kinds gets each treatment. Inventory additions run OnInventoryItemAdded once the monitor
        /// has started. Part upgrades also upgrade the piggy bank deposit.
        /// </summary>
        public void Buy(IBuyable buyable)
        {
            foreach (var claimable in buyable.Claimables)
            {
                Inventory.IItem item = claimable as Inventory.IItem;
                if (item != null)
                {
                    Inventory.Add(item);

                    if (item is TankData.Item && TankPurchased != null)
                    {
                        Debug.Log("Tank Bought");

                        TankPurchased();
                    }
                }

                var partUpgrade = claimable as TankData.Item.BuyablePartUpgrade;
                if (partUpgrade != null)
                {
                    partUpgrade.Upgrade();
                    App.UserProfileData.PiggyBankManager.UpgradeDeposit(App.UserProfileData.UtcNow);
                }

                var profChange = claimable as IProfileChange;
                if (profChange != null)
                {
                    ApplyChange(profChange);
                }

                // Coupons go through their pending queue, which may make the new coupon active or
                // keep the current one. The result is written back through the property so change
                // events fire. The queue must exist.
                var discount = claimable as DiscountCouponData.Item;
                if (discount != null)
                {
                    IExpirableCoupon current = DiscountCoupon;
                    PendingDiscountCoupons.Enqueue(Data.UtcNow, ref current, discount);
                    DiscountCoupon = current as DiscountCouponData.Item;
                }

                var hcReward = claimable as HcRewardCouponData.Item;
                if (hcReward != null)
                {
                    IExpirableCoupon current = HcRewardCoupon;
                    PendingHcRewardCoupons.Enqueue(Data.UtcNow, ref current, hcReward);
                    HcRewardCoupon = current as HcRewardCouponData.Item;
                }
            }
        }
        /// <summary>
        /// Rejects a buyable that is rank-locked or holds claimables the comparer treats as
        /// duplicates. Each claimable must then be one of: one whose own rank lock is unmet
        /// (skipped), an inventory item not yet owned, an upgrade the owned tank can take with no
        /// other unclaimed order upgrading that tank, or a profile change. Anything else, such as
        /// an already owned tank, makes the whole buyable unbuyable.
        /// </summary>
        public bool CanBuy(IBuyable buyable)
        {
            if (!IsRankUnlocked(buyable as RankData.IUnlockable)) { return false; }

            IEnumerable<IClaimable> claimables = buyable.Claimables;

            var hashSet = new HashSet<IClaimable>(claimables, _claimableComparer);
            if (hashSet.Count != claimables.Count()) { return false; }

            foreach (var claimable in claimables)
            {
                if (!IsRankUnlocked(claimable as RankData.IUnlockable))
                {
                    continue;
                }

                var item = claimable as Inventory.IItem;
                if (item != null && !Inventory.Contains(item))
                {
                    continue;
                }
                else
                {
                    var partUpgrade = claimable as TankData.Item.BuyablePartUpgrade;
                    if (partUpgrade != null && Inventory.Contains(partUpgrade.Tank) && partUpgrade.CanUpgrade)
                    {
                        // Looks for any order not yet claimed that holds a different part upgrade
                        // for the same tank instance.
                        bool hasPendingUpgrade = Orders.Any(o => o.Buyable.Claimables.OfType<TankData.Item.BuyablePartUpgrade>().Any(pu => pu != partUpgrade && pu.Tank == partUpgrade.Tank && o.State != OrderState.Claimed));
                        if (!hasPendingUpgrade)
                        {
                            continue;
                        }
                    }
                }

                if (claimable is IProfileChange) { continue; }

                return false;
            }

            return true;
        }
        /// <summary>
        /// Dispatches by interface, in the order listed. A change implementing several interfaces
        /// has each applied, and kinds not listed are ignored.
        /// </summary>
        public void ApplyChange(IProfileChange change)
        {
            var energyChange = change as IEnergyChange;
            if (energyChange != null) ApplyEnergyChange(energyChange);

            var currencyChange = change as ICurrencyChange;
            if (currencyChange != null) ApplyCurrencyChange(currencyChange);

            var vipChange = change as IVipChange;
            if (vipChange != null) ApplyVipChange(vipChange);

            var vipPointsChange = change as IVipPointsChange;
            if (vipPointsChange != null) ApplyVipPointsChange(vipPointsChange);

            var freeEnergyChange = change as IFreeEnergyChange;
            if (freeEnergyChange != null) ApplyFreeEnergyChange(freeEnergyChange);

            var nicknameChange = change as INicknameChange;
            if (nicknameChange != null) ApplyNicknameChange(nicknameChange);
        }

        public void ApplyChanges(IEnumerable<IProfileChange> changes)
        {
            foreach (var change in changes)
            {
                ApplyChange(change);
            }
        }

        /// <summary>
        /// MaxOut refills first and Energy is added afterwards, but the Energy setter clamps, so
        /// any amount past the cap is lost.
        /// </summary>
        public void ApplyEnergyChange(IEnergyChange energyChange)
        {
            if (energyChange.MaxOut) { Energy = MaxEnergy; }
            Energy += energyChange.Energy;
        }

        public void ApplyCurrencyChange(ICurrencyChange currencyChange)
        {
            SoftCurrency += currencyChange.SoftCurrency;
            HardCurrency += currencyChange.HardCurrency;
        }

        /// <summary>
        /// Extends from the current ending date while VIP is active, otherwise from now. Two days
        /// left plus 7 gives 9 days from now; an expired VIP plus 7 gives now plus 7.
        /// </summary>
        public void ApplyVipChange(IVipChange vipChange)
        {
            VipEndingDate = (VipEndingDate > Data.UtcNow ? VipEndingDate + vipChange.Duration : Data.UtcNow + vipChange.Duration);
        }

        /// <summary>
        /// The level is found from the new total before VipPoints is updated, so VIP level-up packs
        /// are bought before VipPointsChanged fires.
        /// </summary>
        public void ApplyVipPointsChange(IVipPointsChange change)
        {
            VipLevel = Data.VipLevels.GetByVipPoints(VipPoints + change.VipPoints);
            VipPoints += change.VipPoints;

            Debug.Log("VipPoinsVariation " + change.VipPoints + " " + VipPoints);
            Analytics.VipPoinsVariation(change.VipPoints, VipPoints);
        }

        /// <summary>
        /// Replaces any free-energy period still running rather than extending it.
        /// </summary>
        public void ApplyFreeEnergyChange(IFreeEnergyChange freeEnergyChange)
        {
            FreeEnergyEndingDate = Data.UtcNow + freeEnergyChange.Duration;
        }

        public void ApplyNicknameChange(INicknameChange nicknameChange)
        {
            AvaiableNicknameChanges++;
        }

        private string GetFieldsString(bool hideId)
        {
            return base.GetFieldsString() + string.Format(", Id={0}, SoftCurrency={1}, HardCurrency={2}, Energy={3}, NextEnergyTime={4}, TutorialDone={5}, CustomsTutorialDone={6}, EditUserTutorialDone={7}, Inventory={8}, Orders={9}", (hideId ? UniqueId.Empty : Id), SoftCurrency, HardCurrency, Energy, NextEnergyTime, TutorialDone, CustomsTutorialDone, EditUserTutorialDone, Inventory, Orders);
        }

        public override string ToString()
        {
            return string.Format("{0} [{1}]", typeof(LocalProfile), GetFieldsString(false));
        }

        /// <summary>
        /// Null or empty uses the plain form. P or p prints UniqueId.Empty in place of Id. Any
        /// other format throws FormatException.
        /// </summary>
        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format)) { return ToString(); }

            if (format == "P" || format == "p") { return string.Format("{0} [{1}]", typeof(LocalProfile), GetFieldsString(true)); }

            throw new FormatException("Unsupported format");
        }

        /// <summary>
        /// Highest tier among owned tanks, or 1 with none.
        /// </summary>
        public int MaxTankTier
        {
            get { return Inventory.OfType<TankData.Item>().Select(t => t.Tier).DefaultIfEmpty(1).Max(); }
        }

        public AdsManager.PlacementState GetAdsPlacementState(Ads.PlacementData data)
        {
            return _adsPlacementStates.FirstOrDefault(p => p.Data == data);
        }

        public AdsManager.PlacementState GetAdsPlacementStateByUniqueId(UniqueId id)
        {
            return _adsPlacementStates.FirstOrDefault(p => p.Data.UniqueId == id);
        }

        /// <summary>
        /// Ads become eligible after more than two battles or once the rank is above the first
        /// configured rank.
        /// </summary>
        public bool CanShowAds { get { return Stats.Battles > 2 || Rank > Data.Ranks[0]; } }

        public int ChestsReceived { get { return _nChestReceived; } set { _nChestReceived = value; } }

        public UserChestSlots ChestSlots { get { return _chestSlots; } set { _chestSlots = value; } }

        /// <summary>
        /// Builds the reward record locally: one of each tutorial card plus the tutorial soft
        /// amount, both added to App.UserProfile's inventory and balance. The chest is reported as
        /// slot 0, the chests tutorial is marked done and analytics are sent for the tutorial
        /// chest.
        /// </summary>
        public void TutorialChestOpenHandler(int timeElapsed)
        {
            var chestRewards = new HandlerResponses.ChestRewards();
            chestRewards.cards = new Dictionary<UniqueId, HandlerResponses.Amount>();
            foreach (var item in App.UserProfileData.TutorialCards)
            {
                var reward = new HandlerResponses.Amount();
                reward.amount = 1;
                chestRewards.cards.Add(item.UniqueId, reward);

                chestRewards.softCurrency = App.UserProfileData.TutorialChestSoftAmount;
                App.UserProfile.Inventory.Add(App.NetworkManager.GetPowerUpCardData(item.UniqueId).CreateItem(), reward.amount);
            }
            App.UserProfile.SoftCurrency += App.UserProfileData.TutorialChestSoftAmount;

            if (ChestOpened != null) ChestOpened(0, chestRewards);
            ChestsTutorialDone = true;

            Analytics.OpenChest(App.TutorialChestData, timeElapsed, chestRewards);
        }

        public void ChestOpenedHandler(int slot, HandlerResponses.ChestRewards chestRewards)
        {
            if (ChestOpened != null) ChestOpened(slot, chestRewards);
        }

        public void ChestOpenedHandler(ChestData chest, HandlerResponses.ChestRewards chestRewards)
        {
            if (StoreChestOpened != null) StoreChestOpened(chest, chestRewards);
        }

        /// <summary>
        /// The next chest is the one for the count after one more chest is received; the last chest
        /// uses the current count.
        /// </summary>
        public ChestData GetNextChest()
        {
            return GetChest(_nChestReceived + 1);
        }

        public ChestData GetLastChest()
        {
            return GetChest(_nChestReceived);
        }

        /// <summary>
        /// Cycles are tried from the longest. A count that is a multiple of the cycle times the
        /// order length gives that cycle's chest; otherwise the regular order is followed. With an
        /// order of 4 and cycles 2 and 5, count 20 hits cycle 5, count 8 hits cycle 2 and count 6
        /// gives order index 1.
        /// </summary>
        private ChestData GetChest(int count)
        {
            var cycles = Data.ChestCycles.OrderByDescending(x => x.Cycle);

            foreach (var cycle in cycles)
            {
                if (count != 0 && count % (cycle.Cycle * Data.ChestsOrder.Count) == 0)
                {
                    return App.Chests.First(x => x.ChestType == cycle.Type);
                }
            }

            var index = (count - 1) % Data.ChestsOrder.Count;

            return App.Chests.First(x => x.ChestType == Data.ChestsOrder[index]);
        }

        public DateTime UtcNow
        {
            get { return Data.UtcNow; }
        }

        /// <summary>
        /// Does nothing for a placement with no state here. Currency is measured on App.UserProfile
        /// before and after the rewards are applied, and only positive gains go to analytics.
        /// </summary>
        public void ApplyAdsRewards(Ads.PlacementData data)
        {
            var state = GetAdsPlacementState(data);
            if (state == null) { return; }

            var rewards = state.Data as IRewards;
            if (rewards != null)
            {
                int initSoft = App.UserProfile.SoftCurrency;
                int initHard = App.UserProfile.HardCurrency;

                ApplyChanges(rewards.Rewards);

                int finalSoft = App.UserProfile.SoftCurrency - initSoft;
                int finalHard = App.UserProfile.HardCurrency - initHard;

                if (finalSoft > 0) Analytics.CurrencyVariation(Currency.Soft, "AdVideoReward", finalSoft, App.UserProfile.SoftCurrency);
                if (finalHard > 0) Analytics.CurrencyVariation(Currency.Hard, "AdVideoReward", finalHard, App.UserProfile.HardCurrency);
            }
        }

        public IEnumerable<Ads.PlacementData> AdsPlacements
        {
            get { return Data.AdsPlacements.Cast<Ads.PlacementData>(); }
        }

        public DateTime? BannedUntil { get { return _bannedUntil; } set { _bannedUntil = value; } }

        public DateTime? BannedFromChatUntil { get { return _bannedFromChatUntil; } set { _bannedFromChatUntil = value; } }

        /// <summary>
        /// A null or past date means not banned; the chat ban below follows the same rule.
        /// </summary>
        public bool IsBanned { get { return _bannedUntil.HasValue && _bannedUntil.Value > Data.UtcNow; } }

        public bool IsBannedFromChat { get { return _bannedFromChatUntil.HasValue && _bannedFromChatUntil.Value > Data.UtcNow; } }

        public Dictionary<UniqueId, int> PurchaseCounts { get { return _purchaseCounts; } }

        /// <summary>
        /// Raises CurrentPartyChanged on every assignment, even of the same party.
        /// </summary>
        public FriendlyBattleParty.Party CurrentParty
        {
            get { return _currentParty; }
            set
            {
                _currentParty = value;

                if (CurrentPartyChanged != null) { CurrentPartyChanged(); }
            }
        }

        /// <summary>
        /// True only when the player's public id is found at an index above zero in members; index
        /// 0 or no match gives false.
        /// </summary>
        public bool IsMemberOfParty
        {
            get
            {
                if (CurrentParty == null) { return false; }

                var memberIndex = CurrentParty.members.FindIndex(x => x.publicId == PublicId);

                return memberIndex > 0;
            }
        }

        public HandlerResponses.UserTournaments Tournaments
        {
            get { return _tournaments; }
            set
            {
                _tournaments = value;

                if (TournamentsUpdated != null) { TournamentsUpdated(); }
            }
        }

        /// <summary>
        /// Replaces the entry with the same tournamentId or appends a new one, then raises
        /// TournamentsUpdated. Tournaments must already be set.
        /// </summary>
        public void UpdateTournament(HandlerResponses.UserTournament tournament)
        {
            HandlerResponses.UserTournament old = null;
            if (_tournaments.tournaments.Count() > 0)
            {
                old = _tournaments.tournaments.Find(x => x.tournamentId == tournament.tournamentId);
            }

            if (old != null) _tournaments.tournaments.Remove(old);
            _tournaments.tournaments.Add(tournament);

            if (TournamentsUpdated != null) { TournamentsUpdated(); }
        }

        public TimeSpan GetExpirableDurationNoVip(IExpirable expirable)
        {
            return TimeSpan.FromMilliseconds(expirable.Duration.TotalMilliseconds);
        }

        /// <summary>
        /// Always applies the current VIP level's CustomBonusTime, whether or not VIP is active;
        /// the no-VIP version returns the base duration unchanged.
        /// </summary>
        public TimeSpan GetExpirableDurationWithVip(IExpirable expirable)
        {
            return TimeSpan.FromMilliseconds(expirable.Duration.TotalMilliseconds * VipLevel.CustomBonusTime);
        }

        /// <summary>
        /// Only customs get the bonus, and only while VIP is active; every other expirable keeps
        /// its base duration.
        /// </summary>
        private TimeSpan GetExpirableDuration(IExpirable expirable)
        {
            float durationMultiplier = 1;

            if (expirable is TankCustomsData.Item)
            {
                durationMultiplier = HasVip ? VipLevel.CustomBonusTime : 1;
            }

            return TimeSpan.FromMilliseconds(expirable.Duration.TotalMilliseconds * durationMultiplier);
        }

        private DateTime GetExpirableExpireTimeNoVip(IExpirable expirable)
        {
            return Data.UtcNow + GetExpirableDurationNoVip(expirable);
        }

        private DateTime GetExpirableExpireTime(IExpirable expirable)
        {
            return Data.UtcNow + GetExpirableDuration(expirable);
        }

        /// <summary>
        /// Expiry is counted from the moment the item is added. Customs also record their bought
        /// time and a no-VIP expiry, which UpdateVipBenefits later rescales.
        /// </summary>
        private void OnInventoryItemAdded(Inventory.IItem item)
        {
            var expirable = item as IExpirable;
            if (expirable != null) {
                expirable.ExpireTime = GetExpirableExpireTime(expirable);
            }

            var customs = item as TankCustomsData.Item;
            if (customs != null)
            {
                customs.BoughtTime = Data.UtcNow;
                customs.ExpireTimeNoVip = GetExpirableExpireTimeNoVip(customs);
            }

            // A new tank is equipped at once, with decal and pattern cleared first. Decals and
            // patterns are equipped automatically only when some tank is equipped.
            var tank = item as TankData.Item;
            if (tank != null)
            {
                EquippedDecal = null;
                EquippedPattern = null;
                EquippedTank = tank;
            }

            if (EquippedTank != null)
            {
                var decals = item as TankDecalData.Item;
                if (decals != null)
                {
                    EquippedDecal = decals;
                }

                var pattern = item as TankPatternData.Item;
                if (pattern != null)
                {
                    EquippedPattern = pattern;
                }
            }
        }

        /// <summary>
        /// Unequips the removed item if it is the equipped one; removing the equipped tank also
        /// clears its decal and pattern.
        /// </summary>
        private void OnInventoryItemRemoved(Inventory.IItem item)
        {
            var tank = item as TankData.Item;
            if (tank != null && EquippedTank == tank)
            {
                EquippedDecal = null;
                EquippedPattern = null;
                EquippedTank = null;
            }

            var decal = item as TankDecalData.Item;
            if (decal != null && EquippedDecal == decal)
            {
                EquippedDecal = null;
            }

            var pattern = item as TankPatternData.Item;
            if (pattern != null && EquippedPattern == pattern)
            {
                EquippedPattern = null;
            }
        }

        /// <summary>
        /// Configuration and clock the profile depends on; UtcNow drives the energy, VIP, ban,
        /// coupon and expiry checks.
        /// </summary>
        public interface IData : Profile.IData
        {
            DateTime UtcNow { get; }
            int MaxEnergyNormalPlayer { get; }
            int MaxEnergyPayingPlayer { get; }
            int FirstIapBonusHC { get; }
            TankPatternData FirstIapBonusPattern { get; }
            PackItemData FullEnergyPack { get; }
            TimeSpan TimePerNextEnergy { get; }
            IEnumerable<IProfileChange> TutorialRewards { get; }
            UniquelyIdentifiedList<PlayData> PlayDatas { get; }
            int InstantRespawnCost { get; }
            float UpgradeSpeedMultiplier { get; }
            float BattleRewardMultiplier { get; }
            float CustomBonusTime { get; }
            float ChestSpeedMultiplier { get; }
            int EnergyDiscountPerBattle { get; }
            int PayerVipMinDays { get; }
            int LoginBonusNoVip { get; }
            int LoginBonusVip { get; }
            int BattlesForFirstOffer { get; }
            Utils.Range BattlesForSecondAndThirdOffers { get; }
            Utils.Range BattlesForOtherOffers { get; }
            List<AdsPlacementData> AdsPlacements { get; }
            List<ChestData.Type> ChestsOrder { get; }
            List<App.UserLocalProfileData.ChestCycle> ChestCycles { get; }
            int ChestSlots { get; }
            List<PowerUpCardData> TutorialCards { get; }
            int TutorialChestSoftAmount { get; }
            PiggyBankManager PiggyBankManager { get; }
            VipLevelDataCollection VipLevels { get; }
            UniquelyIdentifiedList<PackCouponData> IapDiscountCoupons { get; }
            UniquelyIdentifiedList<HcRewardCouponData> HcRewardCoupons { get; }
            Func<string, IapId> IapIdMap { get; }
            UniquelyIdentifiedList<ChestData> Chests { get; }
        }

        public interface IRewards
        {
            IEnumerable<IProfileChange> Rewards { get; }
        }

        public interface IVipChange : IProfileChange
        {
            TimeSpan Duration { get; }
        }

        public interface IVipPointsChange : IProfileChange
        {
            int VipPoints { get; }
        }

        public interface IFreeEnergyChange : IProfileChange
        {
            TimeSpan Duration { get; }
        }

        public interface ICurrencyChange : IProfileChange
        {
            int SoftCurrency { get; }
            int HardCurrency { get; }
        }

        public interface IEnergyChange : IProfileChange
        {
            bool MaxOut { get; }
            int Energy { get; }
        }

        /// <summary>
        /// ExpireTime is written by OnInventoryItemAdded from Duration and read by
        /// CheckExpiringItems.
        /// </summary>
        public interface IExpirable
        {
            DateTime ExpireTime { get; set; }
            TimeSpan Duration { get; }
        }
    }
}
