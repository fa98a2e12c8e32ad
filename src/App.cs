/*
 * Acts as the app-wide singleton that starts the game, keeps the link to the metagame server and
 * exposes game data and server calls through static members. Awake reads the stored account id and
 * wires the server, store and ads events. Start loads asset data and then either plays an offline
 * tutorial for a fresh install or runs ClientConnectTask. ClientConnectTask retries
 * ClientStartupTask and ConnectToMetagameServerTask until the server gives a final answer. Each
 * successful connect injects the server's tuning into the serialized data objects through
 * InjectMetagame, then builds the local profile and hooks its change events so local edits are
 * sent to the server. Disconnects, store refreshes, long pauses and several server pushes lead
 * back to OnServerDisconnected, which reruns the connect flow outside battles.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using com.adjust.sdk;
using Fabric.Crashlytics;
using Framework;
using SimpleJson;
using static Store;
using TankNetwork;
using UnityEngine;
using UnityEngine.Audio;
using User;
using AssetSystem;
using GameScreen;
using HandlerResponses;
using ClanWrapper = HandlerResponses.ClanWrapper;
using TempAABB;
using PiggyBank;

using Ads;

public class App : AppBase<App>
{
	/// <summary>
	/// Names the menu screen to open. GotoMenus defaults to Garage, and LoadMenus passes the value
	/// both to the ScreenManager found in the loaded scene and to MenusLoaded listeners.
	/// </summary>
	public enum MenusScreen
	{
		Upgrades,
		Tanks,
		Garage,
		PremiumStore,
		SubscriptionStore,
		TournamentScreen,
		PiggyBank
	}

	/// <summary>
	/// Tracks which scene the app is in. GetAppStateForSceneName maps the menus, main, connection
	/// and snapshot scenes and treats any other scene as Battle. The connection scene therefore
	/// reads back as Scene, while GotoConnectionRequired sets FirstConnection directly. Battle
	/// changes how disconnects are handled, and Main or FirstConnection hide the background of the
	/// connecting screen.
	/// </summary>
	public enum AppState
	{
		None,
		Main,
		Menus,
		Battle,
		FirstConnection,
		Scene,
		Snapshot,
	}

	/// <summary>
	/// Outcome of one connect attempt. ClientConnectTask retries only InternetUnreachable; every
	/// other value ends its retry loop and decides which screen (force update, maintenance, ban) is
	/// shown.
	/// </summary>
	public enum ConnectionState
	{
		UpdateNeeded,
		InternetUnreachable,
		Connected,
		Maintenance,
		Banned,
	}

	/// <summary>
	/// Default is only an alias of Kick, so both names hold the same value. KickPlayer maps the
	/// server's reason text onto these members.
	/// </summary>
	public enum KickReason
	{
		Kick,
		MultipleConnection,
		Default = Kick,
	}

	/// <summary>
	/// Filled from the clanWars section of the metagame by InjectMetagame. The App creates one
	/// instance at construction and mutates it in place, so a reference obtained from
	/// SyncBattleConfig also sees later injections.
	/// </summary>
	public class ClanWarSyncBattleConfig
	{
		public int minPlayersPerTeam;
		public int maxBattles;
		public int winBonusPercentage;
	}

    /// <summary>
    /// Tuning values shared by the local profile. Each tunable setting pairs a serialized default
    /// with a slot in the private Overrides struct: the setter writes only the override, and the
    /// getter returns the override when it is not null, otherwise the serialized default.
    /// InjectMetagame writes server values through these setters, so the asset's own fields keep
    /// their authored values. The list properties have no setters and are cleared and refilled in
    /// place.
    /// </summary>
    [System.Serializable]
	public class UserLocalProfileData : User.LocalProfile.IData, IOverridable, User.Profile.IData
	{
		/// <summary>
		/// Pairs a cycle number, parsed from a key of the metagame chest cycle map, with the chest
		/// type given at that cycle.
		/// </summary>
		[System.Serializable]
		public struct ChestCycle
		{
			public int Cycle;
			public ChestData.Type Type;

			public ChestCycle(int cycle, ChestData.Type type)
			{
				Cycle = cycle;
				Type = type;
			}
		}

		[SerializeField]
		int _maxEnergyNormalPlayer;

		/// <summary>
		/// Example: with a serialized default of 30 and no override the getter returns 30. After
		/// InjectMetagame sets 40 through the setter, it returns 40 from then on.
		/// </summary>
		public int MaxEnergyNormalPlayer
		{
			get { return _overrides.MaxEnergyNormalPlayer ?? _maxEnergyNormalPlayer; }
			set { _overrides.MaxEnergyNormalPlayer = value; }
		}

		[SerializeField]
		int _maxEnergyPayingPlayer;

		public int MaxEnergyPayingPlayer
		{
			get { return _overrides.MaxEnergyPayingPlayer ?? _maxEnergyPayingPlayer; }
			set { _overrides.MaxEnergyPayingPlayer = value; }
		}

		[SerializeField]
		int _firstIapBonusHC;

		public int FirstIapBonusHC
		{
			get { return _overrides.FirstIapBonusHC ?? _firstIapBonusHC; }
			set { _overrides.FirstIapBonusHC = value; }
		}

		[SerializeField]
		TankPatternData _firstIapBonusPattern;

		/// <summary>
		/// Unlike the numeric settings, this one has no override slot. The setter writes the
		/// serialized field itself, so an injected pattern replaces the asset's value in memory.
		/// </summary>
		public TankPatternData FirstIapBonusPattern
		{
			get { return _firstIapBonusPattern; }
			set { _firstIapBonusPattern = value; }
		}

		[SerializeField]
		PackItemData _fullEnergyPack;

		public PackItemData FullEnergyPack
		{
			get { return _fullEnergyPack; }
		}

		[SerializeField]
		Utils.TimeSpanWrapper _timePerNextEnergy;

		/// <summary>
		/// The serialized wrapper is cast to a TimeSpan only when no override exists.
		/// InjectMetagame stores energyRechargeTimeSec here, so for example 300 becomes five
		/// minutes.
		/// </summary>
		public System.TimeSpan TimePerNextEnergy
		{
			get { return _overrides.TimePerNextEnergy ?? (System.TimeSpan)_timePerNextEnergy; }
			set { _overrides.TimePerNextEnergy = value; }
		}

		[SerializeField]
		User.LocalProfile.CurrencyChange _tutorialCurrencyRewards;

		public User.LocalProfile.CurrencyChange TutorialCurrencyRewards
		{
			get { return _overrides.TutorialCurrencyRewards ?? _tutorialCurrencyRewards; }
			set { _overrides.TutorialCurrencyRewards = value; }
		}

		/// <summary>
		/// Yields exactly one change, the tutorial currency reward, for callers that apply a
		/// sequence of profile changes.
		/// </summary>
		public IEnumerable<User.LocalProfile.IProfileChange> TutorialRewards
		{
			get
			{
				yield return TutorialCurrencyRewards;
			}
		}

		[SerializeField]
		int _instantRespawnCost;

		public int InstantRespawnCost
		{
			get { return _overrides.InstantRespawnCost ?? _instantRespawnCost; }
			set { _overrides.InstantRespawnCost = value; }
		}

		/// <summary>
		/// The default of 8 is used only until vipInfo.payerVipMinDays arrives from the metagame.
		/// </summary>
		[SerializeField]
		int _payerVipMinDays = 8;

		public int PayerVipMinDays
		{
			get { return _overrides.PayerVipMinDays ?? _payerVipMinDays; }
			set { _overrides.PayerVipMinDays = value; }
		}


		/// <summary>
		/// The default login bonuses of 1 (no VIP) and 4 (VIP) are used until vipInfo sends its own
		/// values.
		/// </summary>
		[SerializeField]
		int _loginBonusNoVip = 1;

		public int LoginBonusNoVip
		{
			get { return _overrides.LoginBonusNoVip ?? _loginBonusNoVip; }
			set { _overrides.LoginBonusNoVip = value; }
		}

		[SerializeField]
		int _loginBonusVip = 4;

		public int LoginBonusVip
		{
			get { return _overrides.LoginBonusVip ?? _loginBonusVip; }
			set { _overrides.LoginBonusVip = value; }
		}

		[SerializeField]
		int _battlesForFirstOffer;

		public int BattlesForFirstOffer
		{
			get { return _overrides.BattlesForFirstOffer ?? _battlesForFirstOffer; }
			set { _overrides.BattlesForFirstOffer = value; }
		}

		[SerializeField]
		Utils.Range _battlesForSecondAndThirdOffers;

		/// <summary>
		/// Utils.Range is tested against null with ??, so a null override means no server range has
		/// been injected yet and the serialized range is returned.
		/// </summary>
		public Utils.Range BattlesForSecondAndThirdOffers
		{
			get { return _overrides.BattlesForSecondAndThirdOffers ?? _battlesForSecondAndThirdOffers; }
			set { _overrides.BattlesForSecondAndThirdOffers = value; }
		}

		[SerializeField]
		Utils.Range _battlesForOtherOffers;

		public Utils.Range BattlesForOtherOffers
		{
			get { return _overrides.BattlesForOtherOffers ?? _battlesForOtherOffers; }
			set { _overrides.BattlesForOtherOffers = value; }
		}

		[SerializeField]
		List<AdsPlacementData> _adsPlacements;

		public List<AdsPlacementData> AdsPlacements
		{
			get { return _adsPlacements; }
		}

		[SerializeField]
		List<ChestData.Type> _chestsOrder;

		public List<ChestData.Type> ChestsOrder
		{
			get { return _chestsOrder; }
		}

		[SerializeField]
		List<ChestCycle> _chestCycles;

		public List<ChestCycle> ChestCycles
		{
			get { return _chestCycles; }
		}

		[SerializeField]
		int _chestSlots;

		public int ChestSlots
		{
			get { return _overrides.ChestSlots ?? _chestSlots; }
			set { _overrides.ChestSlots = value; }
		}

		[SerializeField]
		List<PowerUpCardData> _tutorialCards;

		public List<PowerUpCardData> TutorialCards
		{
			get { return _tutorialCards; }
		}

		[SerializeField]
		int _tutorialChestSoftAmount;

		public int TutorialChestSoftAmount
		{
			get { return _overrides.TutorialChestSoftAmount ?? _tutorialChestSoftAmount; }
			set { _overrides.TutorialChestSoftAmount = value; }
		}

		/// <summary>
		/// Reads the app's own clock rather than DateTime.UtcNow, so every profile time check uses
		/// the same time source.
		/// </summary>
		public System.DateTime UtcNow
		{
			get { return BRIBEVEL.AppDateTime.UtcNow; }
		}

		/// <summary>
		/// These properties hand the profile the live collections owned by the network manager and
		/// the App. They are read again on each access and are not cached here.
		/// </summary>
		public UniquelyIdentifiedList<PlayData> PlayDatas { get { return App.NetworkManager.PlayDatas; } }
		public UniquelyIdentifiedList<TankData> Tanks { get { return App.NetworkManager.Tanks; } }
		public UniquelyIdentifiedList<TankDecalData> TankDecals { get { return App.NetworkManager.TankDecals; } }
		public UniquelyIdentifiedList<TankPatternData> TankPatterns { get { return App.NetworkManager.TankPatterns; } }
		public UniquelyIdentifiedList<FlagData> Flags { get { return App.Flags; } }
		public UniquelyIdentifiedList<ClanBadgePatternData> ClanBadgePatterns { get { return App.ClanBadgePatterns; } }
		public UniquelyIdentifiedList<ClanBadgeBackgroundData> ClanBadgeBackgrounds { get { return App.ClanBadgeBackgrounds; } }
		public UniquelyIdentifiedList<PowerUpCardData> PowerUpCards { get { return App.NetworkManager.PowerUpCards; } }
		public RankDataCollection Ranks { get { return App.Ranks; } }
		public PlayerLevelDataCollection PlayerLevels { get { return App.PlayerLevels; } }
		public VipLevelDataCollection VipLevels { get { return App.VipLevels; } }
		public UniquelyIdentifiedList<PackCouponData> IapDiscountCoupons { get { return App.IapDiscountCoupons; } }
		public UniquelyIdentifiedList<HcRewardCouponData> HcRewardCoupons { get { return App.HcRewardCoupons; } }

		public LeagueDataCollection Leagues { get { return App.Leagues; } }
		public UniquelyIdentifiedList<PackItemData> Packs { get { return App.Packs; } }
		public UniquelyIdentifiedList<TournamentData> Tournaments { get { return App.Tournaments; } }
		public PiggyBankManager PiggyBankManager { get { return App.PiggyBankManager; } }
		/// <summary>
		/// While App.UserProfile is null, the VIP values fall back to neutral numbers: 1.0 for the
		/// multipliers and the custom bonus time, and 0 for the energy discount per battle.
		/// </summary>
		public float UpgradeSpeedMultiplier{get {return App.UserProfile != null ? UserProfile.VipLevel.UpgradeSpeedMultiplier : 1.0f;}}
		public float BattleRewardMultiplier{get {return App.UserProfile != null ? UserProfile.VipLevel.BattleRewardMultiplier : 1.0f;}}
		public float CustomBonusTime{get {return App.UserProfile != null ? UserProfile.VipLevel.CustomBonusTime : 1.0f;}}
		public float ChestSpeedMultiplier {get {return App.UserProfile != null ? UserProfile.VipLevel.ChestSpeedMultiplier : 1.0f;}}
		public int EnergyDiscountPerBattle{get {return App.UserProfile != null ? UserProfile.VipLevel.EnergyDiscountPerBattle : 0;}}
		public UniquelyIdentifiedList<ChestData> Chests {get{return App.Chests;}}
		/// <summary>
		/// Reading this property builds a delegate bound to the Store component found at that
		/// moment. Later calls of the delegate resolve IAP ids through that store.
		/// </summary>
		public System.Func<string, IapId> IapIdMap {get {return App.Store.FindIapId;}}


		/// <summary>
		/// Runtime override slots. Every field starts null, and the getters above read null as "use
		/// the serialized default".
		/// </summary>
		struct Overrides
		{
			public int? MaxEnergyNormalPlayer;
			public int? MaxEnergyPayingPlayer;
			public int? FirstIapBonusHC;
			public System.TimeSpan? TimePerNextEnergy;
			public User.LocalProfile.CurrencyChange? TutorialCurrencyRewards;
			public int? InstantRespawnCost;
			public int? PayerVipMinDays;
			public int? LoginBonusNoVip;
			public int? LoginBonusVip;
			public int? BattlesForFirstOffer;
			public Utils.Range BattlesForSecondAndThirdOffers;
			public Utils.Range BattlesForOtherOffers;
			public int? ChestSlots;
			public int? TutorialChestSoftAmount;
		}

		/// <summary>
		/// This field is private and has no SerializeField attribute, so Unity does not save it and
		/// the overrides exist only in memory.
		/// </summary>
		Overrides _overrides;
	}

	/// <summary>
	/// Scene ids. GetAppStateForSceneName compares them by asset name, and the Goto methods load
	/// them.
	/// </summary>
	[SerializeField]
	private SceneAssetId _mainScene;

	[SerializeField]
	private SceneAssetId _menusScene;

	[SerializeField]
	private SceneAssetId _connectionScene;

	[SerializeField]
	private SceneAssetId _arSnapshotScene;

	[SerializeField]
	private Loading _loading;

	[SerializeField]
	private Connecting _connecting;

	/// <summary>
	/// Alternative connecting screen. The Connecting property drives it instead of _connecting
	/// while IsResyncingAfterBattle is set.
	/// </summary>
	[SerializeField]
	private ConnectingAfterBattle _resyncingAfterBattle;

	[SerializeField]
	private GameObject _connectionError;

	[SerializeField]
	private GameObject _forceUpdate;

	[SerializeField]
	private GameObject _maintenance;

	[SerializeField]
	private GameKick _kicked;

	[SerializeField]
	private GameObject _banned;

	/// <summary>
	/// Shows the time left on a ban. BannedEndTime hides it for bans longer than a year.
	/// </summary>
	[SerializeField]
	private BRIBEVEL.Modules.LocalizedText _bannedEndTimeText;

	/// <summary>
	/// Unit words handed to Utils.SetupTimeLocalization every time the language changes, so
	/// formatted time spans follow the current language.
	/// </summary>
	[SerializeField]
	private BRIBEVEL.Modules.LocalizationKey _dayLocalized;

	[SerializeField]
	private BRIBEVEL.Modules.LocalizationKey _hourLocalized;

	[SerializeField]
	private BRIBEVEL.Modules.LocalizationKey _minuteLocalized;

	[SerializeField]
	private BRIBEVEL.Modules.LocalizationKey _secondLocalized;

	[SerializeField]
	private Processing _processing;

	/// <summary>
	/// Time in minutes that the app must spend in the background before resuming counts as a new
	/// session. OnApplicationPause multiplies it by 60 to compare it with seconds.
	/// </summary>
	[SerializeField]
	private float _pausedMinutesThreshold;

	[SerializeField]
	SystemLanguage[] _localizationLanguages;

	/// <summary>
	/// Serialized source list. Each such list has a matching collection field that its Get method
	/// builds on first access and then keeps for the App's lifetime.
	/// </summary>
	[SerializeField]
	private List<FlagData> _flags;

	private UniquelyIdentifiedList<FlagData> _flagsList;

	[SerializeField]
	private List<ClanBadgePatternData> _clanBadgePatterns;

	private UniquelyIdentifiedList<ClanBadgePatternData> _clanBadgePatternList;

	[SerializeField]
	private List<ClanBadgeBackgroundData> _clanBadgeBackgrounds;

	private UniquelyIdentifiedList<ClanBadgeBackgroundData> _clanBadgeBackgroundList;

	[SerializeField]
	private List<RankData> _ranks;

	private RankDataCollection _ranksList;

	[SerializeField]
	private List<PlayerLevelData> _playerLevels;

	private PlayerLevelDataCollection _playerLevelsList;

	[SerializeField]
	private List<PackCouponData> _iapDiscountCoupons;

	private UniquelyIdentifiedList<PackCouponData> _iapDiscountCouponsList;

	[SerializeField]
	private List<HcRewardCouponData> _hcRewardCoupons;

	private UniquelyIdentifiedList<HcRewardCouponData> _hcRewardCouponsList;

	[SerializeField]
	private List<VipLevelData> _vipLevels;

	private VipLevelDataCollection _vipLevelsList;

	[SerializeField]
	private List<LeagueData> _leagues;

	private LeagueDataCollection _leaguesList;

	[SerializeField]
	private List<PackItemData> _packs;

	private UniquelyIdentifiedList<PackItemData> _packsList;

	[SerializeField]
	private List<MissionData> _missions;

	private UniquelyIdentifiedList<MissionData> _missionsList;

	[SerializeField]
	private List<ClanMissionData> _clanMissions;

	private UniquelyIdentifiedList<ClanMissionData> _clanMissionsList;

	[SerializeField]
	private List<TournamentRewardData> _tournamentRewards;

	[SerializeField]
	private List<MedalData> _medals;

	[SerializeField]
	private List<ChestData> _chests;

	private UniquelyIdentifiedList<ChestData> _chestsList;

	[SerializeField]
	private List<TournamentData> _tournaments;

	private UniquelyIdentifiedList<TournamentData> _tournamentsList;

	/// <summary>
	/// Shared tuning object handed to every LocalProfile. InjectMetagame writes server values into
	/// it before a profile is created from server data.
	/// </summary>
	[SerializeField]
	private UserLocalProfileData _userProfileData;

	[SerializeField]
	AudioMixer _masterMixer;

	[SerializeField]
	AudioMixer _musicMasterMixer;

	[SerializeField]
	AudioClipInfo _menusMusic;

	[SerializeField]
	AudioClipInfo _battleIntroMusic;

	[SerializeField]
	AudioClipInfo _battleOutroMusic;

	/// <summary>
	/// Set from the metagame powerupShop section. ClientStartupTask passes it to
	/// PowerupShopManager.Init, so the shop starts with the values from the latest injection.
	/// </summary>
	HandlerResponses.PowerupShopStats _powerupShopStats;
	/// <summary>
	/// These component accessors call GetComponent on every access instead of caching the result.
	/// The components live on the App's own game object.
	/// </summary>
	public static PowerupShopManager PowerupShopManager {get{return Instance.GetComponent<PowerupShopManager>();}}
	public static HandlerResponses.PowerupShopStats PowerupShopStats {get{return Instance._powerupShopStats;}}
	public static MetagameCDN MetagameCDN {get{return Instance.GetComponent<MetagameCDN>();}}

	/// <summary>
	/// Set from the active scene in Start and again before each scene load; read through State.
	/// </summary>
	private AppState _appState;
	/// <summary>
	/// OnApplicationPause clears this when a long pause starts a new session.
	/// </summary>
	private bool _isFirstSession;

	[SerializeField]
	private ChestData _tutorialChestData;
	public static ChestData TutorialChestData { get {return Instance._tutorialChestData;} }

	/// <summary>
	/// Cohort flags that GetPlayerAABBGroup computes during each connect.
	/// </summary>
	public static TempAABB.AABB AABBGroup {get {return Instance._aabbGroup;}}
	public static AppState State { get { return Instance.GetAppState(); } }
	public static global::Store Store { get { return Instance.GetComponent<global::Store>(); } }
	public static RemoteOffersManager RemoteOffersManager { get { return Instance.GetComponent<RemoteOffersManager>(); } }


	public static Quality Quality { get { return Instance.GetComponent<Quality>(); } }
	public static CurrentPlayingModes PlayingModes { get { return Instance.GetComponent<CurrentPlayingModes>(); } }
	public static CameraAuthorization CameraAuth { get { return Instance.GetComponent<CameraAuthorization>(); } }
	public static ServerAcknowledger ServerAcknowledger { get { return Instance.GetComponent<ServerAcknowledger>(); } }
	public static PiggyBankManager PiggyBankManager { get { return Instance.GetComponent<PiggyBankManager>(); } }
	public static User.LocalProfile UserProfile { get { return Instance.GetUserProfileInternal(); } }
	public static bool UserKicked { get { return Instance.Kicked; } }

	/// <summary>
	/// PlayerPrefs keys for a region the player picked by hand and how many times it was picked.
	/// CalculateBestServerLocation uses the stored region once the stored count is at least 2.
	/// </summary>
	public const string kUserSelectedRegion = "kUserSelectedRegion";
	public const string kUserSelectedRegionTimes = "kUserSelectedRegionTimes";

	/// <summary>
	/// The cohort is saved in PlayerPrefs under this key as the group name, optionally followed by
	/// the separator and the testing marker. For example, subs;testingPlayer marks a new player
	/// placed on the subscription side of the test.
	/// </summary>
	private const string _aabbSubscriptionKey = "subscription.aabb";
	private const string _aabbSubscription = "subs";
	private const string _aabbIap = "iap";
	private const char _aabbSeparatator = ';';
	private const string _aabbTestingPlayer = "testingPlayer";

	public static RegionPing ServerRegion
	{
		get
		{
			return Instance.ServerRegionInternal;
		}

		set
		{
			Instance.ServerRegionInternal = value;
		}
	}

	/// <summary>
	/// Set by CalculateBestServerLocation. It stays false until pinging completes, and it is false
	/// when the fastest region is the europe one.
	/// </summary>
	private bool CanShowRegionSelectorInternal;
	public static bool CanShowRegionSelector { get { return Instance.CanShowRegionSelectorInternal; } }

	private RegionPing _serverRegionInternal;

	/// <summary>
	/// The setter raises ServerRegionUpdated on every assignment, even when the same region is
	/// assigned again.
	/// </summary>
	RegionPing ServerRegionInternal
	{
		get
		{
			return _serverRegionInternal;
		}

		set
		{
			_serverRegionInternal = value;

			if (ServerRegionUpdatedInternal != null)
			{
				ServerRegionUpdatedInternal();
			}
		}
	}

    private List<RegionPing> AvailableRegionsInternal;
    /// <summary>
    /// Before pinging has produced a list, each read returns a new empty list. Callers never get
    /// null, but anything they add to that list is not kept.
    /// </summary>
    public static List<RegionPing> AvailableRegions
    {
        get {
            return  (Instance.AvailableRegionsInternal != null) ?
                    Instance.AvailableRegionsInternal :
                    new List<RegionPing>();
        }
    }

	public static HandlerResponses.UserProfile.ClanWar ClanWar {
		get {
			return Instance.ClanWarInternal;
		}
		set {
			Instance.ClanWarInternal = value;
		}
	}

	/// <summary>
	/// Assigning a new dictionary raises ClanWarContributionsUpdated. Changing entries inside the
	/// current dictionary does not, so writers must assign a dictionary to notify listeners.
	/// </summary>
	public static Dictionary<UniqueId, HandlerResponses.ClanWrapper.ClanWarContributions> ClanWarContributionsDict {
		get {
			return Instance._clanWarContributionsDictInternal;
		}
		set {
			Instance._clanWarContributionsDictInternal = value;

			if (Instance.ClanWarContributionsUpdatedInternal != null) {
				Instance.ClanWarContributionsUpdatedInternal();
			}
		}
	}

	public static bool ClanWarParticipation {
		get {
			return 	Instance.ClanWarParticipationInternal; 
		}
		set {
			Instance.ClanWarParticipationInternal = value; 
		}
	}

	public static ClanWarSyncBattleConfig SyncBattleConfig {
		get {
			return Instance._clanWarSyncBattleConfig;
		}
	}

	public static HandlerResponses.ClanWarDate ClanWarDate {
		get {
			return Instance.ClanWarDateInternal;
		}

		set {
			Instance.ClanWarDateInternal = value;
		}
	}

	public static HandlerResponses.ClanWrapper.ClanWarRewardsSummary ClanWarRewards {		
		get {
			return Instance.ClanWarRewardsInternal;
		}

		set {
			Instance.ClanWarRewardsInternal = value;
		}
	}

	public static HandlerResponses.Metagame.ClanWarChestReward[] ClanWarChestRewards {
		get {
			return Instance.ClanWarChestRewardsInternal; 
		}
	}

	public static int LeaveClanWarPenalty {
		get {
			return Instance.LeaveClanWarPenaltyInternal; 
		}
	}

	private int LeaveClanWarPenaltyInternal {
		get {
			return _leaveClanWarPenalty;
		}
	}

	private HandlerResponses.Metagame.ClanWarChestReward[] ClanWarChestRewardsInternal {
		get {
			return _clanWarChestRewards;
		}
	}

	/// <summary>
	/// The setter raises ClanWarUpdated after storing the value. InitializeUserProfile assigns it
	/// from each server profile.
	/// </summary>
	private HandlerResponses.UserProfile.ClanWar ClanWarInternal {
		get {
			return _clanWarInternal;
		}

		set {
			_clanWarInternal = value;

			if (ClanWarUpdatedInternal != null) {
				ClanWarUpdatedInternal();
			}
		}
	}

	/// <summary>
	/// The flag is kept on the player's clan record inside the user profile, not on the App, so
	/// UserProfile.PlayerClan.Clan must be set before it is read or written. The setter raises
	/// ClanWarParticipationUpdated after writing.
	/// </summary>
	private bool ClanWarParticipationInternal {
		get {
			return UserProfile.PlayerClan.Clan.participatingInClanWar;
		}

		set
		{
			UserProfile.PlayerClan.Clan.participatingInClanWar = value;

			if (ClanWarParticipationUpdatedInternal != null)
			{
				ClanWarParticipationUpdatedInternal();
			}
		}
	}

	/// <summary>
	/// Unlike ClanWar, setting the clan war date raises no event.
	/// </summary>
	private HandlerResponses.ClanWarDate ClanWarDateInternal {
		get {
			return _clanWarDateInternal;
		}

		set {
			_clanWarDateInternal = value;
		}
	}

	/// <summary>
	/// The setter raises ClanWarRewardsUpdated after storing the summary.
	/// </summary>
	private HandlerResponses.ClanWrapper.ClanWarRewardsSummary ClanWarRewardsInternal {
		get {
			return _clanWarRewards;
		}

		set {
			_clanWarRewards = value;

			if (ClanWarRewardsUpdatedInternal != null) {
				ClanWarRewardsUpdatedInternal();
			}
		}
	}

	/// <summary>
	/// The static events forward to private instance events. Adding a handler always goes through
	/// Instance, while removing one is skipped once Singleton&lt;App&gt;.IsValid is false, so
	/// listeners that unsubscribe during teardown do not reach a destroyed App.
	/// </summary>
	public static event System.Action ClanWarUpdated {
		add {
			Instance.ClanWarUpdatedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid) {
				Instance.ClanWarUpdatedInternal -= value;
			}
		}
	}

	public static event System.Action ClanWarContributionsUpdated {
		add {
			Instance.ClanWarContributionsUpdatedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid) {
				Instance.ClanWarContributionsUpdatedInternal -= value;
			}
		}
	}

	public static event System.Action ServerRegionUpdated {
		add {
			Instance.ServerRegionUpdatedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid)
			{
				Instance.ServerRegionUpdatedInternal -= value;
			}
		}
	}

	public static event System.Action ClanWarParticipationUpdated {
		add {
			Instance.ClanWarParticipationUpdatedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid) {
				Instance.ClanWarParticipationUpdatedInternal -= value;
			}
		}
	}

	public static event System.Action ClanWarRewardsUpdated {
		add {
			Instance.ClanWarRewardsUpdatedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid) {
				Instance.ClanWarRewardsUpdatedInternal -= value;
			}
		}
	}

	/// <summary>
	/// Starts as an empty dictionary rather than null, so readers of ClanWarContributionsDict can
	/// look up keys before any contributions are loaded.
	/// </summary>
	private Dictionary<UniqueId, HandlerResponses.ClanWrapper.ClanWarContributions> _clanWarContributionsDictInternal = new Dictionary<UniqueId, HandlerResponses.ClanWrapper.ClanWarContributions>();
	private ClanWarSyncBattleConfig _clanWarSyncBattleConfig = new ClanWarSyncBattleConfig();
	private event System.Action SessionStartedInternal;
	private event System.Action ClanWarUpdatedInternal;
	private event System.Action ClanWarContributionsUpdatedInternal;
	private event System.Action ServerRegionUpdatedInternal;
	private event System.Action ClanWarParticipationUpdatedInternal;
	private event System.Action ClanWarRewardsUpdatedInternal;

	/// <summary>
	/// App raises these events itself: MenusLoaded after LoadMenus, BattleSceneLoaded once a battle
	/// scene loads, SceneLoaded from LoadScene, ServerSyncDone after a successful connect, and the
	/// party and sync-battle events from server pushes.
	/// </summary>
	public static event System.Action<MenusScreen> MenusLoaded;
	public static event System.Action<PlayData> BattleSceneLoaded;
	public static event System.Action<SceneAssetId> SceneLoaded;
	public static event System.Action ServerSyncDone;
	public static event System.Action<JsonObject> PartyUpdated;
	public static event System.Action<JsonObject> PartyStartBattle;
	public static event System.Action<JsonObject> SyncBattleStart;
	public static event System.Action<int> SyncBattleStartInSeconds;

	/// <summary>
	/// Lets other classes raise SyncBattleStartInSeconds, because an event can only be invoked from
	/// inside its own class. Nothing happens when there are no listeners.
	/// </summary>
	public static void CallSyncBattleStartInSeconds(int seconds)
	{
		if (SyncBattleStartInSeconds != null)
		{
			SyncBattleStartInSeconds(seconds);
		}
	}

	/// <summary>
	/// Setting the value saves it in PlayerPrefs and reapplies the mixer snapshots one frame later;
	/// see SetAudioEnabled.
	/// </summary>
	public static bool AudioEnabled {
		get { return Instance.GetAudioEnabled(); }
		set { Instance.SetAudioEnabled(value); }
	}

	public static bool MusicEnabled {
		get { return Instance.GetMusicEnabled(); }
		set { Instance.SetMusicEnabled(value); }
	}

	/// <summary>
	/// Seconds of real time since the current session began. StartSession moves the start point.
	/// </summary>
	public static float SessionLength {
		get { return Instance.GetSessionLength(); }
	}

	public static bool IsFirstSession {
		get { return Instance.GetIsFirstSession(); }
	}

	public static UniquelyIdentifiedList<PackItemData> Packs {
		get { return Instance.GetPacks(); }
	}
	
	public static event System.Action SessionStarted {
		add {
			Instance.SessionStartedInternal += value;
		}

		remove {
			if (Singleton<App>.IsValid) {
				Instance.SessionStartedInternal -= value;
			}
		}
	}

	public static TankNetworkManager NetworkManager { get { return Instance.GetComponent<TankNetworkManager>(); } }
	public static MissionsManager MissionsManager { get { return Instance.GetComponent<MissionsManager>(); } }
	public static OffersStatsController OffersStats { get { return Instance.GetComponent<OffersStatsController>(); } }

	public static UniquelyIdentifiedList<TournamentData> Tournaments {
		get {
			return Instance.GetTournaments();
		}
	}

	public static List<TournamentRewardData> TournamentRewards {
		get {
			return Instance._tournamentRewards;
		}
	}

	public static NotificationManager NotificationManager
	{
		get
		{
			return Instance.GetComponent<NotificationManager>();
		}
	}

	public static List<MedalData> Medals
	{
		get
		{
			return Instance._medals;
		}
	}

	public static UniquelyIdentifiedList<FlagData> Flags
	{
		get
		{
			return Instance.GetFlags();
		}
	}

	public static UniquelyIdentifiedList<ClanBadgePatternData> ClanBadgePatterns
	{
		get
		{
			return Instance.GetClanBadgePatterns();
		}
	}

	public static UniquelyIdentifiedList<ClanBadgeBackgroundData> ClanBadgeBackgrounds
	{
		get
		{
			return Instance.GetClanBadgeBackgrounds();
		}
	}

	public static RankDataCollection Ranks
	{
		get
		{
			return Instance.GetRanks();
		}
	}

	public static ClanData Clan
	{
		get
		{
			return Instance._clanData;
		}
	}

	public static PlayerLevelDataCollection PlayerLevels
	{
		get
		{
			return Instance.GetPlayerLevels();
		}
	}

	public static UniquelyIdentifiedList<PackCouponData> IapDiscountCoupons
	{
		get
		{
			return Instance.GetIapDiscountCoupons();
		}
	}

	public static UniquelyIdentifiedList<HcRewardCouponData> HcRewardCoupons
	{
		get
		{
			return Instance.GetHcRewardCoupons();
		}
	}

	public static VipLevelDataCollection VipLevels
	{
		get
		{
			return Instance.GetVipLevels();
		}
	}

	public static LeagueDataCollection Leagues
	{
		get
		{
			return Instance.GetLeagues();
		}
	}

	public static UniquelyIdentifiedList<MissionData> Missions
	{
		get
		{
			return Instance.GetMissions();
		}
	}

	public static UniquelyIdentifiedList<ClanMissionData> ClanMissions
	{
		get
		{
			return Instance.GetClanMissions();
		}
	}

	public static UniquelyIdentifiedList<ChestData> Chests
	{
		get
		{
			return Instance.GetChests();
		}
	}

	private bool _isAABBSubscriptionWindow;

	/// <summary>
	/// Each static method from here on forwards through Instance to a private method, which returns
	/// the MetagameHandlerClient task unchanged. Callers yield on that task and check IsFaulted
	/// themselves.
	/// </summary>
	public static Task<MetagameHandlerClient.NetworkHostInfo> FindMatch(UniqueId modeId, UniqueId mapId)
	{
		return Instance.FindMatchInternal(modeId, mapId);
	}

	public static Task<Dictionary<string, List<string>>> GetRoomServerIps()
	{
		return Instance.GetRoomServerIpsInternal();
	}

	public static Task<MetagameHandlerClient.NetworkHostInfo> FindPartyMatch(UniqueId partyId, UniqueId clanId)
	{
		return Instance.FindPartyMatchInternal(partyId, clanId);
	}

	public static Task<MetagameHandlerClient.NetworkHostInfo> FindTournamentMatch(UniqueId tournamentId)
	{
		return Instance.FindTournamentMatchInternal(tournamentId);
	}
	
	public static Task<MissionsWrapper> AskForMission()
	{
		return Instance.AskForMissionsInternal();
	}
	
	public static Task<FullClanMissionWrapper> AskForClanMission()
	{
		return Instance.AskForClanMissionInternal();
	}

	public static Task<DailyMissionsWrapper> CollectDailyMissionReward(UniqueId dmId)
	{
		return Instance.CollectDailyMissionRewardInternal(dmId);
	}

	public static Task<ClanMissionWrapper> CollectClanMissionReward()
	{
		return Instance.CollectClanMissionRewardInternal();
	}

	public static Task<ClanContributionWrapper> GetClanMissionContribution()
	{
		return Instance.GetClanMissionContributionsInternal();
	}

	public static Task<UserBattleHistory> GetUserBattleHistory(UniqueId publicId)
	{
		return Instance.GetUserBattleHistoryInternal(publicId);
	}

	public static Task<XmasEventBigReward> CollectXmasBigReward()
	{
		return Instance.CollectXmasBigRewardInternal();
	}

	public static Task<XmasEvent> GetXmasEvent()
	{
		return Instance.GetXmasEventInternal();
	}

	public static Task<CheckInEvent> GetCheckInRewards()
	{
		return Instance.GetCheckInRewardsInternal();
	}

	public static Task<UserProfile> GetPublicUserProfile(UniqueId userId)
	{
		return Instance.GetPublicUserProfileInternal(userId);
	}

	public static Task<RankingWrapper> GetPlayerLeague(string leagueId , int start, int end)
	{
		return Instance.GetPlayerLeagueInternal(leagueId, start, end);
	}

	public static Task<RankingWrapper> GetWeeklyTournament(int start, int end, int week)
	{
		return Instance.GetWeeklyTournamentInternal(start, end, week);
	}

	public static Task<RankingWrapper> GetBestPlayers(int start, int end)
	{
		return Instance.GetBestPlayersInternal(start, end);
	}

	public static Task<RankingWrapper.UserInRank> GetPlayerInLeague(string leagueId)
	{
		return Instance.GetPlayerInLeagueInternal(leagueId);
	}

	public static Task<RankingWrapper.UserInRank> GetPlayerInWeeklyTournament(int week)
	{
		return Instance.GetPlayerInWeeklyTournamentInternal(week);
	}

	public static Task<RankingWrapper.UserInRank> GetPlayerInBestPlayers()
	{
		return Instance.GetPlayerInBestPlayersInternal();
	}

	public static Task<RankingWrapper.PlayerInfosInRank> GetPlayersInfosRanking(string[] userIds)
	{
		return Instance.GetPlayersInfosRankingInternal(userIds);
	}

	public static Task<RankingWrapper.LegionInfos> GetTopLegions(int numberOfClans)
	{
		return Instance.GetTopLegionsInternal(numberOfClans);
	}

	public static Task<ClanWrapper.ClanWarResults> GetLastClanWarsResults(UniqueId clanId)
	{
		return Instance.GetLastClanWarsResultsInternal(clanId);
	}
		
	public static Task<RankingWrapper.LegionsExtraInfos> GetLegionsInfosRanking(string[] clanIds)
	{
		return Instance.GetLegionsInfosRankingInternal(clanIds);
	}

	public static Task<RankingWrapper.LegionInfoInRank> GetPlayerLegionInBestLegions(string clanId)
	{
		return Instance.GetPlayerLegionInBestLegionsInternal(clanId);
	}

	public static Task<ClanWrapper.CreatedClan> CreateClan(MetagameHandlerClient.ClanArguments arguments)
	{
		return Instance.CreateClanInternal(arguments);
	}

	public static Task UpdateClan(MetagameHandlerClient.ClanArguments arguments)
	{
		return Instance.UpdateClanInternal(arguments);
	}

	public static Task<ClanWrapper.UserClan> GetUserClans()
	{
		return Instance.GetUserClansInternal();
	}

	public static Task<ClanWrapper.Clan> GetClan(UniqueId clanId)
	{
		return Instance.GetClanInternal(clanId);
	}

	public static Task<ClanWrapper.SetClanWarParticipationResponse> SetClanWarParticipation(UniqueId clanId, bool response)
	{
		return Instance.SetClanWarParticipationInternal(clanId, response);
	}

	public static Task<ClanWrapper.ClanWarRewardsSummary> GetClanWarRewards()
	{
		return Instance.GetClanWarRewardsInternal();
	}

	public static Task<ClanWrapper.ClanWarRewards> ClaimClanWarRewards() {
		return Instance.ClaimClanWarRewardsInternal();
	}

	public static Task<ClanWrapper.ClanWarRewards> ClaimXmasRewards() {
		return Instance.ClaimXmasRewardsInternal();
	}

	public static Task<ClanWrapper.ClanWarRewards> ClaimCheckInRewards() {
		return Instance.ClaimCheckInRewardsInternal();
	}

	public static Task<ClanWrapper.ClanWarContributions> GetClanWarContributions(UniqueId clanId)
	{
		return Instance.GetClanWarContributionsInternal(clanId);
	}

	public static Task<UserProfile.ClanWar> GetCurrentClanWar(UniqueId clanId)
	{
		return Instance.GetCurrentClanWarInternal(clanId);
	}

	public static Task<ClanWrapper.SearchedClans> SearchClans(string term)
	{
		return Instance.SearchClansInternal(term);
	}

	public static Task<bool> ApplyForMembership(UniqueId clanId)
	{
		return Instance.ApplyForMembershipInternal(clanId);
	}

	public static Task InviteForMembership(UniqueId clanId, UniqueId inviteeId)
	{
		return Instance.InviteForMembershipInternal(clanId, inviteeId);
	}

	public static Task ApproveOrDenyMembershipApplication(UniqueId clanId, UniqueId applicantId, bool approved)
	{
		return Instance.ApproveOrDenyMembershipApplicationInternal(clanId, applicantId, approved);
	}

	public static Task ApproveOrDenyMembershipInvitation(UniqueId clanId, bool action)
	{
		return Instance.ApproveOrDenyMembershipInvitationInternal(clanId, action);
	}

	public static Task PromoteOrDemoteMember(UniqueId clanId, UniqueId playerId, bool action)
	{
		return Instance.PromoteOrDemoteMemberInternal(clanId, playerId, action);
	}

	public static Task KickMember(UniqueId clanId, UniqueId playerId)
	{
		return Instance.KickMemberInternal(clanId, playerId);
	}

	public static Task LeaveClan(UniqueId clanId)
	{
		return Instance.LeaveClanInternal(clanId);
	}

	public static Task<ClanWrapper.SuggestedClans> GetSuggestedClans(int start, int amount)
	{
		return Instance.GetSuggestedClansInternal(start, amount);
	}

	public static Task<ChestSlots> GetChestSlots()
	{
		return Instance.GetChestSlotsInternal();
	}

	public static Task<UserProfile.ChestSlot> StartOpeningChest(int slotIndex)
	{
		return Instance.StartOpeningChestInternal(slotIndex);
	}

	public static Task<ChestRewards> OpenChest(int slotIndex)
	{
		return Instance.OpenChestInternal(slotIndex);
	}

	public static Task<ChestRewards> OpenChestEarlier(int slotIndex)
	{
		return Instance.OpenChestEarlierInternal(slotIndex);
	}

	public static Task<MetagameHandlerClient.CreateFriendlyBattleResponse> CreateFriendlyBattleParty(UniqueId clanId, UniqueId modeId, UniqueId mapId)
	{
		return Instance.CreateFriendlyBattlePartyInternal(clanId, modeId, mapId);	
	}

	public static Task<MetagameHandlerClient.JoinFriendlyBattleResponse> JoinFriendlyBattleParty(UniqueId partyId, UniqueId clanId)
	{
		return Instance.JoinFriendlyBattlePartyInternal(partyId, clanId);	
	}

	public static Task<bool> LeaveFriendlyBattleParty(UniqueId partyId, UniqueId clanId)
	{
		return Instance.LeaveFriendlyBattlePartyInternal(partyId, clanId);	
	}

	public static Task<bool> ReadyOnFriendlyBattleParty(UniqueId partyId)
	{
		return Instance.ReadyOnFriendlyBattlePartyInternal(partyId);
	}

	public static Task<bool> NotReadyOnFriendlyBattleParty(UniqueId partyId)
	{
		return Instance.NotReadyOnFriendlyBattlePartyInternal(partyId);
	}

	public static Task<bool> UpdatePartyEquippedPowerUps(UniqueId partyId) {
		return Instance.UpdatePartyEquippedPowerUpsInternal(partyId);
	}

	public static Task<FriendlyBattleParty.Parties> GetPartiesForClan(UniqueId clanId)
	{
		return Instance.GetPartiesForClanInternal(clanId);
	}

	public static Task SetSyncBattleParticipation(bool ready) {
		return Instance.SetSyncBattleParticipationInternal(ready);
	}

	public static Task<bool> JoinSyncBattleLobby() {
		return Instance.JoinSyncBattleLobbyInternal();
	}

	public static Task LeaveSyncBattleLobby() {
		return Instance.LeaveSyncBattleLobbyInternal();
	}

	public static Task<bool> UpdatePartyMap(UniqueId partyId, UniqueId modeId, UniqueId mapId)
	{
		return Instance.UpdatePartyMapInternal(partyId, modeId, mapId);	
	}

	public static Task<UserTournaments> GetTournaments(UniqueId publicId)
	{
		return Instance.GetTournamentsInternal(publicId);
	}

	public static Task<UserTournament> EnterTournament(UniqueId publicId, UniqueId tournamentId)
	{
		return Instance.EnterTournamentInternal(publicId, tournamentId);
	}

	public static Task<ChestRewards> CollectTournamentRewards(UniqueId publicId, UniqueId tournamentId)
  {
    return Instance.CollectTournamentRewardsInternal(publicId, tournamentId);
  }

  /// <summary>
  /// Starts UpdatePlayerClanTask and returns at once, before the clan data in the profile has been
  /// refreshed.
  /// </summary>
  public static void UpdatePlayerClan()
  {
    Instance.UpdatePlayerClanInternal();
  }

	public static User.LocalProfile.IData UserProfileData { get { return Instance.GetUserProfileData(); } }

	public static IEnumerable<RankData.IUnlockable> AllRankUnlockablesDatas { get { return Instance.GetAllRankUnlockablesDatas(); } }

	public static IEnumerable<PlayerLevelData.IUnlockable> AllLevelUnlockablesDatas { get { return Instance.GetAllLevelUnlockablesDatas(); } }

	/// <summary>
	/// Applies a metagame payload with a do-nothing callback. The data objects are updated, but no
	/// caller is told which objects changed.
	/// </summary>
	public static void InjectMetagame(Metagame metagameJson)
	{
		Instance.InjectMetagame(metagameJson, o => {});
	}

	/// <summary>
	/// Sends the refill request without waiting for the answer and sets local energy to the maximum
	/// straight away.
	/// </summary>
	public static void RefilEnergy()
	{
		Instance.RefilEnergyInternal();
	}

	public static Task<bool> OfflineMatchEnd(MatchEndBattleHistoryInfo userInfo)
	{
		return Instance.OfflineMatchEndInternal(userInfo);
	}

	public static Task<VipLoginPoints> GetVipLoginPoints()
	{
		return Instance.GetVipLoginPointsInternal();
	}

	public static Task<HcRewardCouponInfo> ClaimHcRewardCoupon(UniqueId rewardId)
	{
		return Instance.ClaimHcRewardCouponInternal(rewardId);
	}

	/// <summary>
	/// Only stores the match result. ClientConnectTask sends it on the next successful connect.
	/// </summary>
	public static void OfflineMatchEndResend (MatchEndBattleHistoryInfo userInfo) {
		Instance.OfflineMatchEndResendInternal(userInfo);
	}

	public static System.DateTime ServerTime { get { return Instance.GetServerTime(); } }

	public static Task<MetagameHandlerClient.UrResponseCode> LinkFacebookAccount(string socialId, string token)
	{
		return Instance.LinkFacebookAccountInternal(socialId, token);
	}

	public static Task<AccountLinkData> GetUserWithFacebookId(string socialId, string token)
	{
		return Instance.GetUserWithFacebookIdInternal(socialId, token);
	}

	public static Task<MetagameHandlerClient.UrResponseCode> LinkGameCenterAccount(string socialId, string token)
	{
		return Instance.LinkGameCenterAccountInternal(socialId, token);
	}

	public static Task<AccountLinkData> GetUserWithGameCenterId(string socialId, string token)
	{
		return Instance.GetUserWithGameCenterIdInternal(socialId, token);
	}

	public static Task<MetagameHandlerClient.UrResponseCode> LinkGooglePlayAccount(string socialId, string token)
	{
		return Instance.LinkGooglePlayAccountInternal(socialId, token);
	}

	public static Task<AccountLinkData> GetUserWithGooglePlayId(string socialId, string token)
	{
		return Instance.GetUserWithGooglePlayIdInternal(socialId, token);
	}

	public static Task<bool> ReportAbuse(UniqueId offenderPublicId, 
		MetagameHandlerClient.AbuseReason? reason = null,
		JsonObject metadata = null)
	{
		return Instance.ReportAbuseInternal(offenderPublicId, reason, metadata);
	}

	public static void RestorePurchases()
	{
		Instance.RestorePurchasesInternal();
	}

	public static string BuildCaptchaHttpUrl()
	{
		return Instance.MetagameHandlerClient.BuildCaptchaHttpUrl();
	}

	public static Task<BotDetectorCaptchaAnswer> ClearBotFlag(string captchaAnswer)
	{
		return Instance.MetagameHandlerClient.ClearBotFlag(captchaAnswer);
	}

	/// <summary>
	/// Menu music loops; the battle intro and outro clips play once.
	/// </summary>
	public static void PlayMenusMusic()
	{
		PlayMusic(Instance._menusMusic, true);
	}

	public static void PlayBattleIntoMusic()
	{
		PlayMusic(Instance._battleIntroMusic, false);
	}

	public static void PlayBattleOutroMusic()
	{
		PlayMusic(Instance._battleOutroMusic, false);
	}

	/// <summary>
	/// Write-only switch for running a connect with the connecting screen in its silent form.
	/// GotoConnectionRequired turns it on before loading the connection scene.
	/// </summary>
	public static bool ConnectSilent {
		set { Instance.ConnectSilentInternal = value; }
	}

	/// <summary>
	/// Turning silent mode off reassigns Connecting to its own current value. This reruns the
	/// Connecting setter with _connectSilent now false, so the screen is shown again at the step it
	/// had reached.
	/// </summary>
	private bool ConnectSilentInternal
	{
		set
		{
			_connectSilent = value;

			if (!_connectSilent)
			{
				Connecting = Connecting;
			}
		}
	}

	private System.DateTime GetServerTime()
	{
		return _metagameHandlerClient.ServerTime;
	}

	private Task<MetagameHandlerClient.NetworkHostInfo> FindMatchInternal(UniqueId modeId, UniqueId mapId)
	{
		return _metagameHandlerClient.FindMatch(modeId, mapId);
	}

	private Task<Dictionary<string, List<string>>> GetRoomServerIpsInternal()
	{
		return _metagameHandlerClient.GetRoomServerIps();
	}

	private Task<MetagameHandlerClient.NetworkHostInfo> FindPartyMatchInternal(UniqueId partyId, UniqueId clanId)
	{
		return _metagameHandlerClient.FindPartyMatch(partyId, clanId);
	}

	private Task<MetagameHandlerClient.NetworkHostInfo> FindTournamentMatchInternal(UniqueId tournamentId)
	{
		return _metagameHandlerClient.FindTournamentMatch(tournamentId);
	}

	/// <summary>
	/// Sends the device's time zone offset in minutes, taken from GetMinutesTimeZone, along with
	/// the request.
	/// </summary>
	private Task<MissionsWrapper> AskForMissionsInternal()
	{
		return _metagameHandlerClient.AskForMissions(GetMinutesTimeZone());
	}

	private Task<FullClanMissionWrapper> AskForClanMissionInternal()
	{
		return _metagameHandlerClient.AskForClanMission();
	}

	private Task<DailyMissionsWrapper> CollectDailyMissionRewardInternal(UniqueId dmId)
	{
		return _metagameHandlerClient.CollectDailyMissionReward(dmId);
	}

	private Task<ClanMissionWrapper> CollectClanMissionRewardInternal()
	{
		return _metagameHandlerClient.CollectClanMissionReward();
	}

	private Task<ClanContributionWrapper> GetClanMissionContributionsInternal()
	{
		return _metagameHandlerClient.GetClanMissionContributions();
	}

	private Task<UserBattleHistory> GetUserBattleHistoryInternal(UniqueId publicId)
	{
		return _metagameHandlerClient.GetBattleHistory(publicId);
	}

	private bool GetIsFirstSession()
	{
		return _isFirstSession;
	}

	private bool GetAudioEnabled()
	{
		return _audioEnabled;
	}

	/// <summary>
	/// Saves the flag as 1 or 0 in PlayerPrefs at once, so it survives a restart. Awake reads it
	/// back with 1 as the default, so audio starts enabled on a fresh install.
	/// </summary>
	private void SetAudioEnabled(bool enabled)
	{
		_audioEnabled = enabled;
		PlayerPrefs.SetInt("AudioEnabled", _audioEnabled ? 1 : 0);
		PlayerPrefs.Save();
		UpdateAudioEnabled();
	}

	private void UpdateAudioEnabled()
	{
		StartCoroutine(UpdateAudioCoroutine());
	}

	/// <summary>
	/// Waits one frame, then blends the two mixer snapshots with weights of 0 and 1 and a
	/// transition time of zero, which switches at once. Audio is muted when IsAudioMuted is set or
	/// the player turned audio off. For example, audio on and not muted gives Snapshot a weight of
	/// 1 and SnapshotMuted a weight of 0.
	/// </summary>
	private IEnumerator UpdateAudioCoroutine()
	{
		yield return null;

		var snapshot = _masterMixer.FindSnapshot("Snapshot");
		var mutedSnapshot = _masterMixer.FindSnapshot("SnapshotMuted");
		bool muted = IsAudioMuted || !_audioEnabled;

		_masterMixer.TransitionToSnapshots(new AudioMixerSnapshot[] { snapshot, mutedSnapshot }, new float[] { muted ? 0f : 1f, muted ? 1f : 0f }, 0f);
	}

	private bool GetMusicEnabled()
	{
		return _musicEnabled;
	}

	private void SetMusicEnabled(bool enabled)
	{
		_musicEnabled = enabled;
		PlayerPrefs.SetInt("MusicEnabled", _musicEnabled ? 1 : 0);
		PlayerPrefs.Save();
		UpdateMusicEnabled();
	}

	private void UpdateMusicEnabled()
	{
		StartCoroutine(UpdateMusicCoroutine());
	}

	/// <summary>
	/// Performs the same instant snapshot switch on the music mixer, driven only by the music
	/// setting.
	/// </summary>
	private IEnumerator UpdateMusicCoroutine()
	{
		yield return null;

		var snapshot = _musicMasterMixer.FindSnapshot("Snapshot");
		var mutedSnapshot = _musicMasterMixer.FindSnapshot("SnapshotMuted");

		_musicMasterMixer.TransitionToSnapshots(new AudioMixerSnapshot[] { snapshot, mutedSnapshot }, new float[] { _musicEnabled ? 1f : 0f, _musicEnabled ? 0f : 1f }, 0f);
	}

	/// <summary>
	/// Reuses the App's AudioSource and adds one the first time, so starting new music replaces
	/// whatever clip is playing. A spatialBlend of 0 keeps the music fully 2D.
	/// </summary>
	private static void PlayMusic(AudioClipInfo info, bool looping)
	{
		var source = Instance.GetComponent<AudioSource>();
		if (source == null)
		{
			source = Instance.gameObject.AddComponent<AudioSource>();
		}

		source.outputAudioMixerGroup = info.OutputAudioMixerGroup;
		source.clip = info.Clip;
		source.spatialBlend = 0f;
		source.loop = looping;
		source.Play();
	}

	private AppState GetAppState()
	{
		return _appState;
	}

	private float GetSessionLength()
	{
		return Time.realtimeSinceStartup - _sessionStartTime;
	}

	/// <summary>
	/// Step number of the active connecting screen, chosen by IsResyncingAfterBattle. The connect
	/// flow uses 1 while connecting or retrying, 2 after the server answers, 3 once a final result
	/// is known and 0 to hide the screen. Any positive value shows the screen at that step, with a
	/// background except in the Main and FirstConnection states. Setting 0 hides the screen and
	/// also clears silent mode and the after-battle flag.
	/// </summary>
	private int Connecting
	{
		get
		{
			return IsResyncingAfterBattle ? _resyncingAfterBattle.Step() : _connecting.Step();
		}

		set
		{
			if (value > 0)
			{
				bool showBackground = GetAppState() != AppState.Main && GetAppState() != AppState.FirstConnection;

				if (IsResyncingAfterBattle)
				{
					_resyncingAfterBattle.Show(value, showBackground, _connectSilent);
				}
				else
				{
					_connecting.Show(value, showBackground, _connectSilent);
				}
			}
			else
			{
				if (IsResyncingAfterBattle)
				{
					_resyncingAfterBattle.Hide();
				}
				else
				{
					_connecting.Hide();
				}

				_connectSilent = false;
				IsResyncingAfterBattle = false;
			}
		}
	}

	/// <summary>
	/// Set by the singleLifeBattle.ended push and cleared by the Connecting setter when the screen
	/// is hidden.
	/// </summary>
	private bool IsResyncingAfterBattle { get; set; }

	/// <summary>
	/// Showing the error cancels silent mode, so the error and the following Connecting updates are
	/// visible.
	/// </summary>
	private bool ConnectionError
	{
		get { return _connectionError.activeInHierarchy; }
		set
		{
			_connectionError.SetActive(value);

			if (value && _connectSilent)
			{
				_connectSilent = false;
			}
		}
	}

	private bool ForceUpdate
	{
		get { return _forceUpdate.activeInHierarchy; }
		set { _forceUpdate.SetActive(value); }
	}

	private bool Maintenance
	{
		get { return _maintenance.activeInHierarchy; }
		set { _maintenance.SetActive(value); }
	}

	private bool Banned
	{
		get { return _banned.activeInHierarchy; }
		set { _banned.SetActive(value); }
	}

	/// <summary>
	/// The getter reads whether the kick screen's object is active; the setter goes through the
	/// GameKick component.
	/// </summary>
	private bool Kicked
	{
		get { return _kicked.gameObject.activeInHierarchy; }
		set { _kicked.SetActive(value); }
	}

	/// <summary>
	/// Write-only. Bans of up to 365 days show the formatted time left, and longer bans hide the
	/// label. For example, 2 days 3 hours is shown, while 400 days hides the text.
	/// </summary>
	private System.TimeSpan BannedEndTime
	{
		set
		{
			if (value.TotalDays <= 365)
			{
				_bannedEndTimeText.SetParameters(new string[] { Utils.FormatTimeSpan(value) });
				_bannedEndTimeText.gameObject.SetActive(true);
			}
			else
			{
				_bannedEndTimeText.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Builds the lookup from the serialized list on first use and returns the same instance
	/// afterwards. The other Get methods below follow this pattern, with the matching collection
	/// type for ranks, levels, VIP levels and leagues.
	/// </summary>
	private UniquelyIdentifiedList<FlagData> GetFlags()
	{
		if (_flagsList == null)
		{
			_flagsList = _flags.ToUniquelyIdentifiedList();
		}
		return _flagsList;
	}

	private UniquelyIdentifiedList<TournamentData> GetTournaments()
	{
		if (_tournamentsList == null)
		{
			_tournamentsList = _tournaments.ToUniquelyIdentifiedList();
		}
		return _tournamentsList;
	}

	private UniquelyIdentifiedList<ClanBadgePatternData> GetClanBadgePatterns()
	{
		if (_clanBadgePatternList == null)
		{
			_clanBadgePatternList = _clanBadgePatterns.ToUniquelyIdentifiedList();
		}
		return _clanBadgePatternList;
	}

	private UniquelyIdentifiedList<ChestData> GetChests()
	{
		if (_chestsList == null)
		{
			_chestsList = _chests.ToUniquelyIdentifiedList();
		}
		return _chestsList;
	}

	private UniquelyIdentifiedList<ClanBadgeBackgroundData> GetClanBadgeBackgrounds()
	{
		if (_clanBadgeBackgroundList == null)
		{
			_clanBadgeBackgroundList = _clanBadgeBackgrounds.ToUniquelyIdentifiedList();
		}
		return _clanBadgeBackgroundList;
	}

	private UniquelyIdentifiedList<PackItemData> GetPacks()
	{
		if (_packsList == null)
		{
			_packsList = _packs.ToUniquelyIdentifiedList();
		}
		return _packsList;
	}

	private RankDataCollection GetRanks()
	{
		if (_ranksList == null)
		{
			_ranksList = new RankDataCollection(_ranks);
		}
		return _ranksList;
	}

	private PlayerLevelDataCollection GetPlayerLevels()
	{
		if (_playerLevelsList == null)
		{
			_playerLevelsList = new PlayerLevelDataCollection(_playerLevels);
		}
		return _playerLevelsList;
	}

	private UniquelyIdentifiedList<PackCouponData> GetIapDiscountCoupons()
	{
		if (_iapDiscountCouponsList == null)
		{
			_iapDiscountCouponsList = _iapDiscountCoupons.ToUniquelyIdentifiedList();
		}
		return _iapDiscountCouponsList;
	}

	private UniquelyIdentifiedList<HcRewardCouponData> GetHcRewardCoupons()
	{
		if (_hcRewardCouponsList == null)
		{
			_hcRewardCouponsList = _hcRewardCoupons.ToUniquelyIdentifiedList();
		}
		return _hcRewardCouponsList;
	}

	private VipLevelDataCollection GetVipLevels()
	{
		if (_vipLevelsList == null)
		{
			_vipLevelsList = new VipLevelDataCollection(_vipLevels);
		}
		return _vipLevelsList;
	}

	private LeagueDataCollection GetLeagues()
	{
		if (_leaguesList == null)
		{
			_leaguesList = new LeagueDataCollection(_leagues);
		}
		return _leaguesList;
	}

	private UniquelyIdentifiedList<MissionData> GetMissions()
	{
		if (_missionsList == null)
		{
			_missionsList = _missions.ToUniquelyIdentifiedList();
		}
		return _missionsList;
	}

	private UniquelyIdentifiedList<ClanMissionData> GetClanMissions()
	{
		if (_clanMissionsList == null)
		{
			_clanMissionsList = _clanMissions.ToUniquelyIdentifiedList();
		}
		return _clanMissionsList;
	}

	private User.LocalProfile GetUserProfileInternal()
	{
		return _userProfile;
	}

	private User.LocalProfile.IData GetUserProfileData()
	{
		return _userProfileData;
	}

	/// <summary>
	/// Taken from the App's own game object in Awake; every server call in this class goes through
	/// it.
	/// </summary>
	private MetagameHandlerClient _metagameHandlerClient;
	private LocalizedTextsCommon _commonLocalizedTexts;
	private User.LocalProfile _userProfile;
	private ClanData _clanData;

	private bool _audioEnabled;
	private bool _musicEnabled;
	
	/// <summary>
	/// Timestamps in Time.realtimeSinceStartup seconds, used by OnApplicationPause and
	/// SessionLength.
	/// </summary>
	private float _pauseTime;
	private float _sessionStartTime;
	/// <summary>
	/// Count of retries in the current connect loop. NextRetryDelay increments it, and
	/// ClientConnectTask resets it to 0 after the loop ends.
	/// </summary>
	private float _lastRetryWait;
	
	/// <summary>
	/// Account id from the keychain. UniqueId.Empty means no account exists yet; Start then plays
	/// the offline tutorial, and ConnectToMetagameServerTask creates a user.
	/// </summary>
	private UniqueId _userGuid;
	private bool _connectSilent = false;
	private TempAABB.AABB _aabbGroup;

	/// <summary>
	/// Ads whose report to the server failed. OnWatchedAds adds to this list, and ClientConnectTask
	/// grants the rewards and resends the reports after the next connect.
	/// </summary>
	List<PlacementData> _offlineWatchedAds = new List<PlacementData>();
	/// <summary>
	/// Offline match result waiting to be sent; set by OfflineMatchEndResendInternal and cleared
	/// after a successful resend.
	/// </summary>
	MatchEndBattleHistoryInfo _resendUserInfo = null;

	int _leaveClanWarPenalty;
	HandlerResponses.Metagame.ClanWarChestReward[] _clanWarChestRewards;
	HandlerResponses.UserProfile.ClanWar _clanWarInternal;
	HandlerResponses.ClanWarDate _clanWarDateInternal;
	HandlerResponses.ClanWrapper.ClanWarRewardsSummary _clanWarRewards;

	#region Unity overloaded methods

	/// <summary>
	/// Runs the singleton setup first. It then reads the stored account id, hooks the server
	/// client's disconnect, push and profile-failure events, restores the audio settings, picks the
	/// language and subscribes to store and ads events, before starting the first session. These
	/// subscriptions are made once here and are not repeated on reconnects.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		string keychain = GetKeychain();
		// A missing or empty keychain value becomes UniqueId.Empty, which marks a fresh install.
		_userGuid = string.IsNullOrEmpty(keychain) ? UniqueId.Empty : new UniqueId(keychain);

		_metagameHandlerClient = GetComponent<MetagameHandlerClient>();
		_metagameHandlerClient.EventServerDisconnected += OnServerDisconnectedEvent;
		_metagameHandlerClient.EventPushReceived += OnServerPushReceived;
		_metagameHandlerClient.ProfileUpdateFailed += OnProfileUpdateFailed;
		_commonLocalizedTexts = GetComponent<LocalizedTextsCommon>();

		// A missing key reads as 1, so audio and music start on for a new install.
		_audioEnabled = PlayerPrefs.GetInt("AudioEnabled", 1) == 1;
		UpdateAudioEnabled();

		_musicEnabled = PlayerPrefs.GetInt("MusicEnabled", 1) == 1;
		UpdateMusicEnabled();

		SetUpLocalizationLanguage();

		Store.SyncError += OnServerDisconnected;
		Store.OrderAdded += StoreOrderAdded;
		Store.OrderFinished += StoreOrderCompleted;
		Store.WillUpdateItems += StoreWillUpdateItems;
		Store.ItemsUpdated += StoreItemsUpdated;

		Ads.AdsManager.WatchedAd += OnWatchedAds;
		_offlineWatchedAds = new List<PlacementData>();

		StartSession();
	}

	/// <summary>
	/// Registers a handler that refreshes the time-unit words on every language change, then picks
	/// a language. It tries an available language containing locale-region (for example es-MX),
	/// then one containing just the locale (es), and finally falls back to en. A language saved
	/// earlier in PlayerPrefs wins over all of these.
	/// </summary>
	void SetUpLocalizationLanguage()
	{		
		BRIBEVEL.Modules.LocalizationManager.LanguageChanged += ()=>{
			Utils.SetupTimeLocalization(_dayLocalized, _hourLocalized, _minuteLocalized, _secondLocalized);
		};
				
        string specificLang = BRIBEVEL.Region.Locale + "-" + BRIBEVEL.Region.Id;
        string genericLang = BRIBEVEL.Region.Locale;

        string bestAvailableLanguage = BRIBEVEL.Modules.LocalizationModule.LocalizationData.Data.Languages.Find(x => x.Contains(specificLang));
        if (bestAvailableLanguage == null || bestAvailableLanguage == string.Empty)
        {
            bestAvailableLanguage = BRIBEVEL.Modules.LocalizationModule.LocalizationData.Data.Languages.Find(x => x.Contains(genericLang));
        }
        if (bestAvailableLanguage == null || bestAvailableLanguage == string.Empty)
        {
            bestAvailableLanguage = "en";
        }
		string currentLanguage = PlayerPrefs.GetString(OptionsWindow.LocalizationLanguageString, bestAvailableLanguage);
        BRIBEVEL.Modules.LocalizationManager.SetPreferredLanguage(currentLanguage);
	}

	/// <summary>
	/// Runs as a coroutine after Awake, so it can wait for asset data and the whole connect flow.
	/// </summary>
	IEnumerator Start()
	{
		AssetManager.AssetsDataLoaded += Analytics.OnAssetsDataLoaded;
		AssetManager.AssetsDataLoadError += Analytics.OnAssetsDataLoadError;
		AssetManager.AssetBundleLoaded += Analytics.OnAssetBundleLoaded;
		AssetManager.AssetBundleDownloadError += Analytics.OnAssetBundleLoadError;


		// When the resources hold an assets data id, the asset manager switches to it and this
		// coroutine waits. A failed switch is only logged, and startup continues.
		var dataId = AssetSystem.AssetsDataId.LoadFromResources();
		if (dataId != AssetSystem.AssetsDataId.Invalid)
		{
			var assetSwitchTask = AssetManager.LoadAssetsDataTask(dataId);
			yield return assetSwitchTask;
			
			if (assetSwitchTask.IsFaulted)
			{
				Debug.LogWarning("AssetData switch failed :" + assetSwitchTask.Exception);
			}
		}
		else
		{
			Debug.LogWarning("No assets data id set");
		}

		//disable download until we're loaded
		AssetManager.AllowBackgroundDownloads = false;
		
		// Tank assets and battle scenes are queued while downloads are paused. They start once
		// AllowBackgroundDownloads is turned back on, either after connecting or when the menus
		// load.
		foreach (var tank in NetworkManager.Tanks)
		{
			AssetManager.QueueBackgroundDownload(tank.AssetsToDownload);
		}
		foreach (var playData in NetworkManager.PlayDatas)
		{
			AssetManager.QueueBackgroundDownload(new AssetSystem.AssetId[] { playData.SceneToDownload });
		}

		var activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
		// The scene the app starts in decides the initial state. Launching from the main scene
		// gives Main, which ClientStartupTask later uses to choose between the menus and the
		// tutorial.
		_appState = GetAppStateForSceneName(SceneAssetId.GetSceneNameFromFullPath(activeScene.path));
		PlayMenusMusic();

		// No stored account means a fresh install, so the offline tutorial plays first. A later
		// connect finds the empty id and creates the server account.
		if (_userGuid == UniqueId.Empty)
		{
			StartCoroutine(StartOfflineTutorial());
		}
		else
		{
			// Waits for the whole connect flow, retries included, before allowing background
			// downloads.
			using (var task = this.StartTask(ClientConnectTask()))
				yield return task;

			AssetManager.AllowBackgroundDownloads = true;
		}
	}

	#endregion

	/// <summary>
	/// Runs alongside the connect flow. It fetches the room server addresses for each region, pings
	/// every region and waits frame by frame until all pings are done. It keeps only the successful
	/// regions, sorted fastest first. When none succeeds, the region and the available list are
	/// left as they were.
	/// </summary>
	System.Collections.IEnumerator CalculateBestServerLocation() {
        var start = Time.time;
        var response = GetRoomServerIps();

        yield return response;

        if (response.IsFaulted || response.Result == null) {
			Debug.LogWarning("[App] CalculateBestServerLocation request failed");
			yield break;
        }

        List<RegionPing> pingList = new List<RegionPing>();

        foreach (var ip in response.Result) {
            pingList.Add(new RegionPing(ip.Key, ip.Value, 5));
        }

		bool done = false;

		while(!done)
		{
			yield return new WaitForEndOfFrame();
            done = pingList.Where(x => !x.IsDone).ToList().Count == 0;
		}

        pingList = pingList.Where(x => x.Success).OrderBy(x => x.Time).ToList();

		if (pingList.Count == 0)
		{
			Debug.LogWarning("[CalculateBestServerLocation] no available servers");
			yield break;
		}

        // record the european server if any
        RegionPing europe = pingList.Where(x => x.Region == "europe").FirstOrDefault();

        // best ping for auto-selecting serverIps
        RegionPing bestCandidate = pingList[0];

        // The region selector is offered unless the europe check below turns it off.
        CanShowRegionSelectorInternal = true;

        // Europe is preferred when it is close to the fastest region: the fastest keeps its place
        // only if its time is below 75% of europe's. For example, with europe at 100 and the
        // fastest at 80, 80 >= 75, so europe is chosen; a fastest time of 70 keeps the fastest
        // region. The selector is hidden only when the fastest region is europe itself.
        if (europe != null)
        {
            if (bestCandidate.Region == europe.Region)
            {
                CanShowRegionSelectorInternal = false;
            }
            else if (bestCandidate.Time >= 0.75f * europe.Time)
            {
                // The best candidate is close to the european one. Choose europe
				bestCandidate = europe;
            }
        }

        // Keeps every region that answered, in ping order, for the region selector.
        AvailableRegionsInternal = pingList;

        string key = PlayerPrefs.GetString (kUserSelectedRegion);
        int nTimes = PlayerPrefs.GetInt(kUserSelectedRegionTimes);

        // if user manually selected a region more than once, use that region
        if (PlayerPrefs.HasKey (kUserSelectedRegion) && PlayerPrefs.GetInt (kUserSelectedRegionTimes) >= 2)
        {
            var selectedRegionKey = PlayerPrefs.GetString(kUserSelectedRegion);
            var candidate = pingList.Where(x => x.Region == selectedRegionKey).FirstOrDefault();

            // A region picked by hand applies only if it answered this time; otherwise the
            // computed choice stands.
            if (candidate != null)
            {
                bestCandidate = candidate;
            }
        }
        // Assigning the property raises ServerRegionUpdated for listeners.
        ServerRegionInternal = bestCandidate;

		Debug.Log ("[CalculateBestServerLocation] Saving new server region: " + ServerRegionInternal + ", elapsed time: " + (Time.time - start));
	}

	/// <summary>
	/// Returns seconds since the Unix epoch. The input is converted to UTC first, so local and UTC
	/// values of the same instant give the same number; one day after the epoch gives 86400.
	/// </summary>
	static double GetUnixEpoch(System.DateTime dateTime)
	{
		var unixTime = dateTime.ToUniversalTime() - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
		return unixTime.TotalSeconds;
	}

	/// <summary>
	/// Waits two seconds, then builds a local-only profile with empty ids and a fixed nickname. It
	/// takes the first serialized flag and the first league, so both lists need at least one entry.
	/// The fixed match id starts the tutorial battle; ClientStartupTask uses the same id.
	/// </summary>
	private IEnumerator StartOfflineTutorial()
	{
		yield return new WaitForSeconds(2);

		_userProfile = new User.LocalProfile(_userProfileData, UniqueId.Empty, UniqueId.Empty, UniqueId.Empty, new System.DateTime());
		_userProfile.Nickname = "Rockie";
		_userProfile.CountryFlag = _flags[0];
		_userProfile.League = _leagues[0];

		NetworkManager.StartOfflineClient(new MatchInfo(new UniqueId("50c09edd-9a7d-b4ff-4948-45db7d222118")));
	}

	/// <summary>
	/// Each call grows the base wait by one second up to 10 and adds a random 0–4 seconds. The
	/// first retry waits 1–5 seconds, the second 2–6 seconds, and from the tenth on 10–14 seconds.
	/// </summary>
	private float NextRetryDelay()
	{
		_lastRetryWait++;
		return Random.value * 4f + Mathf.Min(_lastRetryWait, 10f);
	}

	/// <summary>
	/// Full connect flow with retries. It resets the kick and maintenance screens, shows connecting
	/// step 1, loops until the server gives a final state and then acts on that state. On success
	/// it repairs tutorial flags, replays offline ad rewards and the offline match result, and
	/// raises ServerSyncDone.
	/// </summary>
	private IEnumerator ClientConnectTask()
	{
		Kicked = false;
		Analytics.OnEnterConnectionScreen();
		Maintenance = false;
		ShowLoadingIndicator = true;
		Connecting = 1;

		// These flags are read from the profile that existed before this connect, because
		// InitializeUserProfile replaces it with the server's copy. They are reapplied below when
		// the server is behind. The chest tutorial counts only when at least 4 battles were
		// played.
		bool tutorialDone = UserProfile != null && UserProfile.TutorialDone;
		bool chestTutorialDone = UserProfile != null && UserProfile.ChestsTutorialDone && UserProfile.Stats.Battles >= 4;

		int beforeHard = 0;
		int beforeSoft = 0;
		User.Profile.BattleStats oldStats = default(User.Profile.BattleStats);
		// Currency and stats are captured only when an offline match result is waiting to be
		// resent.
		if (_resendUserInfo != null && UserProfile != null) {
			beforeHard = UserProfile.HardCurrency;
			beforeSoft = UserProfile.SoftCurrency;
			oldStats = UserProfile.Stats;
		}

		// This logic connect to the game, retrying until there is a connection, if posible
		ConnectionState result = ConnectionState.InternetUnreachable;
		// Only InternetUnreachable repeats. The error screen is shown, the step goes back to 1,
		// and the next attempt waits for NextRetryDelay.
		while (result == ConnectionState.InternetUnreachable)
		{
			var startup = this.StartTask<ConnectionState>(ClientStartupTask());
			yield return startup;
			result = startup.Result;

			Analytics.OnConnectionResult(result);

			if (result == ConnectionState.InternetUnreachable)
			{
				ConnectionError = true;
				Connecting = 1;

				yield return new WaitForSeconds(NextRetryDelay());
			}
		}

		// Resets the back-off so the next disconnect starts again from short delays.
		_lastRetryWait = 0;
		ConnectionError = false;
		Connecting = 3;

		if (result == ConnectionState.Connected)
		{
			ShowLoadingIndicator = false;
			ForceUpdate = false;

			// treat special case when the player finishes the tutorial after being logged in with no tutorial done
			if (tutorialDone && !UserProfile.TutorialFinished)
			{
				UserProfile.TutorialDone = true;
			}

			// Reports the chest tutorial to the profile when it was done locally but the server
			// profile has not recorded it.
			if (chestTutorialDone && !UserProfile.ChestsTutorialDone)
			{
				UserProfile.TutorialChestOpenHandler(0);
			}

			// Grants each queued ad reward locally and resends its report without waiting for the
			// result. The list is cleared straight after the reports are sent.
			if (_offlineWatchedAds.Count > 0)
			{
				foreach (var watchedAd in _offlineWatchedAds)
				{
					_userProfile.ApplyAdsRewards(watchedAd);
					
					_metagameHandlerClient.WatchedAd(watchedAd , BRIBEVEL.AppDateTime.UtcNow).
						OnFinished(def => def.Dispose());
				}
				
				_offlineWatchedAds.Clear();
			}

			// Sends the stored offline match result. On success the pending result is dropped, and
			// the profile's currency and stats are set to the values captured before reconnecting.
			// On failure the result stays stored for the next connect.
			if (_resendUserInfo != null)
			{
				Debug.Log("resendUserInfo");
				var resend = OfflineMatchEnd(_resendUserInfo);
				yield return resend;

				if (!resend.IsFaulted)
				{
					_resendUserInfo = null;
					UserProfile.HardCurrency = beforeHard;
					UserProfile.SoftCurrency = beforeSoft;
					UserProfile.Stats = oldStats;
				}
			}

			// Analytics is set up with the final profile before ServerSyncDone listeners run and
			// the splash is removed.
			Analytics.Init(UserProfile.Id, UserProfile.PublicId, UserProfile.Nickname);

			if (ServerSyncDone != null)
			{
				ServerSyncDone();
			}

			_loading.RemoveSplash();
		}
		else if (result == ConnectionState.UpdateNeeded)
		{
			ForceUpdate = true;
		}
		else if (result == ConnectionState.Maintenance)
		{
			Maintenance = true;
		}
		else if (result == ConnectionState.Banned)
		{
			// Hides the connecting screen and updates the ban countdown once a second from the
			// profile's own clock. When the ban runs out, it resyncs and exits before the final
			// Connecting = 0 below, which has already been applied here.
			Banned = true;
			Connecting = 0;

			while (_userProfile.IsBanned)
			{
				BannedEndTime = _userProfile.BannedUntil.Value - _userProfile.UtcNow;
				yield return new WaitForSeconds(1);
			}

			Banned = false;

			ResyncServer();

			yield break;
		}

		// Waits two frames with step 3 showing before hiding the screen, so the final step is
		// visible at least briefly.
		yield return null;
		yield return null;
		Connecting = 0;
	}

	/// <summary>
	/// Finds the pack whose IAP id, as a string, equals the store product id and creates a new
	/// buyable item for it. Packs without an IAP id are skipped, and an unknown product gives null.
	/// </summary>
	private Store.IBuyable IapBuyableFactory(string productId)
	{
		PackItemData res = _packs.FirstOrDefault(p => p.BaseStoreInfo.IapId != null && (string)p.BaseStoreInfo.IapId == productId);
		if (res != null)
		{
			return res.CreatePackItem();
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Connects and, only on Connected, sets up the store, remote offers, power-up shop, customer
	/// support and ads with the new profile. It then hooks the profile's change events to the
	/// handlers that send each change to the server, and finally reports the state.
	/// </summary>
	private IEnumerator ClientStartupTask()
	{
		// connect to metagame server
		var connect = this.StartTask<ConnectionState>(ConnectToMetagameServerTask());
		yield return connect;
		
		if (connect.Result == ConnectionState.Connected)
		{
			BRIBEVEL.PlayerProfile.PlayerId = _userGuid.ToString();
			
			{
				// Identification sent when the store is set up. Missing region values become empty
				// strings, and a missing build number becomes "0".
				var payload = new Dictionary<string, string>{ {"userId", _userProfile.Id.ToString()},
					{ "player_id", _userProfile.Id.ToString() },
					{ "protocolVersion", Application.version }, 
					{ "countryCode", BRIBEVEL.Region.Id ?? string.Empty }, 
					{ "locale", BRIBEVEL.Region.Locale ?? string.Empty }, 
					{ "platform", Application.platform.ToString() }, 
					{ "buildNumber", string.IsNullOrEmpty(BRIBEVEL.Core.BuildInfo.BuildNumber) ? "0" : BRIBEVEL.Core.BuildInfo.BuildNumber } };
				
				Store.Initialize(_userProfile, payload, ServerAcknowledger);
			}
							
			// Lookup functions are passed instead of lists, so offers resolve their ids against
			// these collections when they need them. The paying-player energy cap comes from the
			// tuning that was just injected.
			RemoteOffersManager.Initialize(Store.FindIapId,
				NetworkManager.Tanks.Get,
				NetworkManager.TankDecals.Get,
				NetworkManager.TankPatterns.Get,
				Chests.Get,
				_userProfileData.MaxEnergyPayingPlayer);

			RemoteOffersManager.RefreshOffers();
			
			PowerupShopManager.Init(PowerupShopStats);
			
			BRIBEVEL.Modules.CustomerSupport.Initialize(_userGuid.ToString());
			BRIBEVEL.Modules.CustomerSupport.SetTicketExtraData
			(
				new Dictionary<string, System.Object>
				{
					{"UserId",_userGuid},
					{"ClanId",_userProfile.ClanId},
					{"ClanName",_userProfile.ClanName}
				}
			);
			
			// These handlers are attached to the new profile on every successful connect.
			// InitializeUserProfile detaches handlers from the previous profile before replacing
			// it.
			_userProfile.NicknameChanged += UpdateUserNicknameServer;
			_userProfile.FlagChanged += UpdateUserFlagServer;
			_userProfile.EquippedTankChanged += UpdateEquippedTank;
			_userProfile.EquippedPowerUpSlotChanged += UpdatePowerUpCardSlot;
			_userProfile.TutorialDoneChanged += UpdateTutorialDone;
			_userProfile.EditUserTutorialDoneChanged += UpdateEditUserTutorialDone;
			_userProfile.CustomsTutorialDoneChanged += UpdateCustomsTutorialDone;
			_userProfile.TanksTutorialDoneChanged += UpdateTanksTutorialDone;
			_userProfile.BattleTutorialDoneChanged += UpdateBattleTutorialDone;
			_userProfile.LegionTutorialDoneChanged += UpdateLegionTutorialDone;
			_userProfile.LeagueTutorialDoneChanged += UpdateLeagueTutorialDone;
			_userProfile.PowerUpsTutorialDoneChanged += UpdatePowerUpsTutorialDone;
			_userProfile.LastLevelClanTutorialDoneChanged += UpdateLevelClanTutorialDone;
			_userProfile.ChestsTutorialDoneChanged += UpdateChestsTutorialDone;
			_userProfile.DecalChanged += UpdateEquippedDecal;
			_userProfile.PatternChanged += UpdateEquippedPattern;
			_userProfile.Orders.StateChanged += UpdateOnOrderStateChanged;
			_userProfile.ViewPurchaseRewardChanged += UpdateViewPurchaseReward;
			_userProfile.BattleStatsChanged += UpdateBattleStatsChanged;

			Ads.AdsManager.Initialize(_userProfile);

			// In the main scene, a finished tutorial leads to the menus and an unfinished one
			// starts the tutorial match. In any other scene the screen just fades in from black.
			if (_appState == AppState.Main)
			{
				if (_userProfile.TutorialDone)
				{
					yield return GotoMenusInternal(true);
				}
				else
				{
					NetworkManager.StartOfflineClient(new MatchInfo(new UniqueId("50c09edd-9a7d-b4ff-4948-45db7d222118")));
				}
			}
			else
			{
				InitialFadeFromBlack();
			}
		}
		
		// Hands the connection state back to ClientConnectTask, which reads it as the task's
		// Result.
		yield return connect.Result;
	}

	/// <summary>
	/// Listed in the component's context menu, so a resync can be started by hand while the game
	/// runs.
	/// </summary>
	[ContextMenu("Resync With Server")]
	public void ResyncWithServer()
	{
		ResyncServer();
	}

    /// <summary>
    /// Merges a server purchase entry over the client's info field by field: each value the server
    /// sends wins, and each missing one keeps the client value. For example, soft 500 with no hard
    /// cost changes only the soft cost, and deliverTime is read as seconds.
    /// </summary>
    private static Store.BuyableInfo GetBuyableInfo(Store.BuyableInfo info, Metagame.PurchaseInfo data)
    {
        return new Store.BuyableInfo(data.soft ?? info.SoftCurrencyCost,
            data.hard ?? info.HardCurrencyCost,
            info.IapId,
            System.TimeSpan.FromSeconds(data.deliverTime ?? (int)info.DeliveryTime.TotalSeconds),
            data.tankTierPriceReduction ?? info.TankTierPriceReduction,
            data.freeIap ?? info.FreeIap);
	}

	/// <summary>
	/// Builds a customs (decal or pattern) change from the server's four increases, using Scaled
	/// values. The movement increase fills both of the first two slots, while friction and turret
	/// speed keep their current values.
	/// </summary>
	private static TankData.AttributesChange GetAttributesChangeForCustoms(TankData.AttributesChange change, float armorIncrease, 
											float attackIncrease, float movementIncrease, float fireSpeedIncrease)
	{
		return new TankData.AttributesChange(
					ScaleBias.Scaled(movementIncrease),
					ScaleBias.Scaled(movementIncrease),
					change.ForwardFriction,
					change.RotationFriction,
					ScaleBias.Scaled(fireSpeedIncrease),
					change.TurretSpeed,
					ScaleBias.Scaled(armorIncrease),
					ScaleBias.Scaled(attackIncrease)
					);
	}

	/// <summary>
	/// Writes the server's upgrade levels into one tank part and reports each changed level through
	/// overriden.
	/// </summary>
	private static void InjectUpgrades(TankData data, List<Metagame.Upgrade> upgradesJson, TankData.PartCollection.Part part, System.Action<IOverridable> overriden)
	{
		// A count mismatch is only logged; the loop still applies the entries the server sent.
		if (upgradesJson.Count != part.Count)
		{
			Debug.Log("Update level count differs for " + data.Name + "(" + part.Title + ") : " + upgradesJson.Count + " expected " + part.Count);
		}
		float speedForUpgrade = data.BaseAttributes.ReloadTime;
		// Ratio used to give the turn slot a share of the movement change. For example, a turn
		// force of 300 and a force of 600 give 0.5, so the turn change is half of the hull change.
		float forceTurnToMove = data.BaseAttributes.TurnForce/data.BaseAttributes.Force;

		for (int level = 0 ; level < upgradesJson.Count ; ++level)
		{
			var upgradeData = upgradesJson[level];

			// Levels are expected 1-based and in order. An out-of-order entry is only logged,
			// because the part level is looked up by the entry's own level number.
			if (upgradeData.level != level + 1)
			{
				Debug.LogWarning("Upgrade json " + upgradeData.id + " level " + level + " out of order");
			}

			var levelData = part.Get(upgradeData.level);

			// The entry is applied only when the part has that level and the level's id matches
			// the server id; otherwise it is skipped with a warning.
			if (levelData != null && levelData.UniqueId == upgradeData.id)
			{
				float movementHull = 0;
				// Converts the server's movement increase into a force change: the increase times
				// forward friction times mass, divided by TankData.SpeedToMovement. A zero
				// increase leaves the value at 0.
				if (upgradeData.movementIncrease != 0)
				{
					movementHull = upgradeData.movementIncrease * data.BaseAttributes.ForwardFriction * data.Mass/TankData.SpeedToMovement;
				}

				// Upgrade levels use Biased values, whereas customs use Scaled ones. Friction and
				// turret speed keep the level's existing change.
				levelData.AttributesChange = 
					new TankData.AttributesChange(
						ScaleBias.Biased(movementHull * forceTurnToMove),
						ScaleBias.Biased(movementHull),
						levelData.AttributesChange.ForwardFriction,
						levelData.AttributesChange.RotationFriction,
						ScaleBias.Biased(upgradeData.fireSpeedIncrease),
						levelData.AttributesChange.TurretSpeed,
						ScaleBias.Biased(upgradeData.armorIncrease),
						ScaleBias.Biased(upgradeData.attackIncrease));
				levelData.BaseStoreInfo = GetBuyableInfo(levelData.BaseStoreInfo, upgradeData.purchaseInfo);

				overriden(levelData);
			}
			else
			{
				Debug.LogWarning("Upgrade json " + upgradeData.id + " not matched");
			}
		}
	}

	/// <summary>
	/// Returns the rank that unlocks an item, or null when the id is the first rank, meaning the
	/// item is available from the start. An id equal to Ranks[0] gives null, Ranks[2] gives that
	/// rank, and an unknown id also gives null.
	/// </summary>
	RankData GetUnlockedRankData(UniqueId id)
	{
		RankData res = Ranks.Get(id);
		if (res != null && res == Ranks[0])
		{
			res = null;
		}
		return res;
	}

	/// <summary>
	/// Same rule for player levels: the first level, or an unknown id, yields null.
	/// </summary>
	PlayerLevelData GetUnlockedLevelData(UniqueId id)
	{
		PlayerLevelData res = PlayerLevels.Get(id);
		if (res != null && res == PlayerLevels[0])
		{
			res = null;
		}
		return res;
	}

	/// <summary>
	/// Copies the server's tuning into the client's data objects in place and calls overriden with
	/// each object it changes. Most sections match objects by id and log ids the client does not
	/// know. Order matters where a later section reads an earlier result: for example, pack energy
	/// is compared with MaxEnergyPayingPlayer, which is set at the top.
	/// </summary>
	void InjectMetagame(Metagame metagameJson, System.Action<IOverridable> overriden)
	{
	
		// GetPlayerAABBGroup reads this later in the same connect. ConnectToMetagameServerTask
		// injects before it computes the cohort, so the value is current.
		_isAABBSubscriptionWindow = metagameJson.game.isSubscriptionWindow;

		_userProfileData.TimePerNextEnergy = System.TimeSpan.FromSeconds(metagameJson.game.energyRechargeTimeSec);
		_userProfileData.TutorialCurrencyRewards = new LocalProfile.CurrencyChange(metagameJson.initialUser.tutorialRewards.soft, metagameJson.initialUser.tutorialRewards.hard);
		_userProfileData.MaxEnergyNormalPlayer = metagameJson.game.maxEnergy.normalPlayer;
		_userProfileData.MaxEnergyPayingPlayer = metagameJson.game.maxEnergy.payingPlayer;
		_userProfileData.InstantRespawnCost = metagameJson.game.instantRespawnCost;

		_userProfileData.FirstIapBonusHC = metagameJson.game.firstIapBonus.hardCurrency;
		_userProfileData.FirstIapBonusPattern = NetworkManager.TankPatterns.Get(metagameJson.game.firstIapBonus.pattern, _userProfileData.FirstIapBonusPattern);

		_userProfileData.PayerVipMinDays = metagameJson.game.vipInfo.payerVipMinDays;
		_userProfileData.LoginBonusNoVip = metagameJson.game.vipInfo.loginBonusNoVip;
		_userProfileData.LoginBonusVip = metagameJson.game.vipInfo.loginBonusVip;

		_userProfileData.BattlesForFirstOffer = metagameJson.game.offers.firstOfferBattles;
		_userProfileData.BattlesForSecondAndThirdOffers = new Utils.Range(metagameJson.game.offers.battlesForSecondAndThird.minBattles,
		                                                                  metagameJson.game.offers.battlesForSecondAndThird.maxBattles);
		_userProfileData.BattlesForOtherOffers = new Utils.Range(metagameJson.game.offers.battlesForOthers.minBattles, metagameJson.game.offers.battlesForOthers.maxBattles);

		_userProfileData.ChestSlots = metagameJson.initialUser.nChestSlots;
		
		// The list settings are cleared and rebuilt, so entries from an earlier injection do not
		// pile up on reconnect.
		_userProfileData.ChestsOrder.Clear();
		_clanWarChestRewards = metagameJson.clanWars.chestRewards;
		_leaveClanWarPenalty = metagameJson.clanWars.medals.optOutPenalty;
		_powerupShopStats = metagameJson.powerupShop;
		_clanWarSyncBattleConfig.maxBattles = metagameJson.clanWars.syncBattleMaxBattles;
		_clanWarSyncBattleConfig.minPlayersPerTeam = metagameJson.clanWars.syncBattleMinPlayersPerTeam;
		_clanWarSyncBattleConfig.winBonusPercentage = metagameJson.clanWars.syncBattleWinBonusPercentage;

		// Chest ids become chest types through the serialized chest list. The type is the one the
		// chest has at this point, before the store.chest section below sets ChestType from
		// rarity.
		foreach (var chest in metagameJson.chests.order)
		{
			var chestData = Chests.Get(chest);
			_userProfileData.ChestsOrder.Add(chestData.ChestType);
		}

		_userProfileData.ChestCycles.Clear();
		_userProfileData.TutorialCards.Clear();

		foreach (var cycle in metagameJson.chests.cycle)
		{
			var chestData = Chests.Get(cycle.Value);
			// Each cycle key is a number in text: "5" parses to cycle 5, and a non-numeric key
			// makes int.Parse throw.
			_userProfileData.ChestCycles.Add(new UserLocalProfileData.ChestCycle(int.Parse(cycle.Key), chestData.ChestType));
		}

		foreach (var card in metagameJson.initialUser.powerUps)
		{
			_userProfileData.TutorialCards.Add(NetworkManager.GetPowerUpCardData(card));
		}

		_userProfileData.TutorialChestSoftAmount = metagameJson.initialUser.tutorialChestSoftAmount;

		// Ad placements are optional. Each known placement gets its cycle length in hours, a cycle
		// limit and its currency and energy rewards; unknown ids are logged.
		if (metagameJson.game.ads != null)
		{
			foreach (var adJson in metagameJson.game.ads)
			{
				var adData = _userProfileData.AdsPlacements.FirstOrDefault(pd => pd.UniqueId == adJson.Key);
				if (adData != null)
				{
					adData.CycleDuration = System.TimeSpan.FromHours(adJson.Value.cycleDurationHours);
					adData.CycleLimit = adJson.Value.cycleLimit;
					adData.CurrencyReward = new LocalProfile.CurrencyChange(adJson.Value.softCurrency, adJson.Value.hardCurrency);
					adData.EnergyReward = new LocalProfile.EnergyChange(false, adJson.Value.energy);
				}
				else
				{
					Debug.LogWarning("Ads placement data json " + adJson.Key + " not found");
				}
			}
		}

		// The profile data is reported as changed once, after all of its fields are set.
		overriden(_userProfileData);

		// Each tournament reward gets its position range, medal and hard currency reward. A medal
		// id that is not found leaves Medal null.
		foreach (var reward in metagameJson.game.tournamentRewards)
		{
			var trData = _tournamentRewards.Find(x => x.UniqueId == reward.id);
			trData.ToPosition = reward.toPosition;
			trData.FromPosition = reward.fromPosition;
			trData.Medal = _medals.Find(x => x.UniqueId == reward.medal);
			trData.HCReward = reward.hardCurrency;
			overriden(trData);
		}

		// Tournament entries update the serialized tournaments. RequiredTournament and Medal
		// become null when the referenced id is not found, and the free entry interval is read in
		// days.
		foreach (var tournament in metagameJson.game.tournaments)
		{
			var trData = Tournaments.FirstOrDefault(tour => tour.UniqueId == tournament.Key);
			if (trData != null)
			{
				trData.Tier = tournament.Value.tier;
				trData.EntryPrice = tournament.Value.entryPrice;
				trData.RewardSoft = tournament.Value.rewardSoft;
				trData.RewardCards = tournament.Value.rewardCards;
				trData.MinRewardSoft = tournament.Value.minRewardSoft;
				trData.MinRewardCards = tournament.Value.minRewardCards;
				trData.WinsNeeded = tournament.Value.winsNeeded;
				trData.MinWins = tournament.Value.minWins;
				trData.MaxLoses = tournament.Value.maxLoses;
				trData.RequiredTournament = Tournaments.FirstOrDefault(x => x.UniqueId == tournament.Value.requirement);
				trData.Medal = _medals.Find(x => x.UniqueId == tournament.Value.medal);
				trData.FreeWaitTime = System.TimeSpan.FromDays(tournament.Value.freeEntryInterval);
				
				overriden(trData);
			}
			else
			{
				Debug.LogWarning("Tournament data json " + tournament.Key + " not found");
			}
		}

		foreach (var medal in metagameJson.game.medals)
		{
			var medalData = _medals.Find((med) => med.UniqueId == medal.Key);
			if (medalData != null)
			{
				medalData.ResetByLeague = medal.Value.resetByLeague;
				overriden(medalData);
			}
			else
			{
				Debug.LogWarning("Medal data json " + medal.Key + " not found");
			}
		}

		// Builds the skip-delivery cost table in the server's order and hands it to the Store as a
		// whole.
		var scList = new List<Store.SkipDeliveryCost>();

		foreach (var skipDeliveryCost in metagameJson.game.skipDeliveryCostTable)
		{
			scList.Add(new Store.SkipDeliveryCost(System.TimeSpan.FromSeconds(skipDeliveryCost.time_sec), skipDeliveryCost.cost_seconds));
		}

		var store = GetComponent<global::Store>();
		store.SkipDeliveryCosts = scList;
		overriden(store);

		// VIP levels are matched by position, not by id, so they are applied only when the server
		// and client counts are equal. Otherwise nothing is changed and a warning is logged.
		var vipLevels = GetVipLevels();
		if (vipLevels.Count == metagameJson.game.vipInfo.numberOfLevels)
		{
			for (int i = 0 ; i < vipLevels.Count ; ++i)
			{
				var vipInfo = metagameJson.game.vipInfo.vipLevels[i];
				vipLevels[i].VipLevel = vipInfo.vipLevel;
				vipLevels[i].VipPointsNeeded = vipInfo.vipPointsNeeded;
				vipLevels[i].BattleRewardMultiplier = vipInfo.battleRewardMultiplier;
				vipLevels[i].UpgradeSpeedMultiplier = vipInfo.upgradeSpeedMultiplier;
				vipLevels[i].ChestSpeedMultiplier = vipInfo.chestSpeedMultiplier;
				vipLevels[i].CustomBonusTime = vipInfo.customBonusTime;
				vipLevels[i].EnergyDiscountPerBattle = vipInfo.energyDiscountPerBattle;
				vipLevels[i].PackReward = vipInfo.packReward;

				overriden(vipLevels[i]);
			}
		}
		else
		{
			Debug.LogWarning("Vip Levels are " + metagameJson.game.vipInfo.numberOfLevels + " at metagame while only " + vipLevels.Count + " in the client");
		}

		// Discount coupons and hard-currency reward coupons are looked up by id; known ones get
		// their values and expiry hours.
		foreach (var couponJson in metagameJson.store.iapCoupon)
		{
			var coupondata = GetIapDiscountCoupons().Get(couponJson.Key);
			if (coupondata != null)
			{
				coupondata.CouponerizingMap = couponJson.Value.couponerizingMap;
				coupondata.ExpirationHours = couponJson.Value.expirationHours;
				overriden(coupondata);
			}
			else
			{
				Debug.LogWarning("CouponData json " + couponJson.Key + " not found");
			}
		}

		foreach (var couponJson in metagameJson.store.hcVipReward)
		{
			var coupondata = GetHcRewardCoupons().Get(couponJson.Key);
			if (coupondata != null)
			{
				coupondata.HcReward = couponJson.Value.hcReward;
				coupondata.ExpirationHours = couponJson.Value.expirationHours;
				overriden(coupondata);
			}
			else
			{
				Debug.LogWarning("HcRewardData json " + couponJson.Key + " not found");
			}
		}

		// Ranks and player levels get their thresholds and rewards by id. Unknown ids are only
		// logged.
		foreach (var rankJson in metagameJson.battle.ranks)
		{
			var rankData = GetRanks().Get(rankJson.Key);
			if (rankData != null)
			{
				rankData.ScoreNeeded = rankJson.Value.scoreNeeded;
				rankData.HardCurrencyReward = rankJson.Value.hardCurrencyReward;
				overriden(rankData);
			}
			else
			{
				Debug.LogWarning("RankData json " + rankJson.Key + " not found");
			}
		}

		foreach (var playerLevelJson in metagameJson.battle.playerLevels)
		{
			var playerLevelData = GetPlayerLevels().Get(playerLevelJson.Key);
			if (playerLevelData != null)
			{
				playerLevelData.Level = playerLevelJson.Value.level;
				playerLevelData.BattlesNeeded = playerLevelJson.Value.battlesNeeded;
				playerLevelData.HardCurrencyReward = playerLevelJson.Value.hardCurrencyReward;

				overriden(playerLevelData);
			}
			else
			{
				Debug.LogWarning("RankData json " + playerLevelJson.Key + " not found");
			}
		}

		foreach (var leagueJson in metagameJson.battle.leagues)
		{
			var leagueData = GetLeagues().Get(leagueJson.Key);
			if (leagueData != null)
			{
				leagueData.Level = leagueJson.Value.level;
				leagueData.RewardWin = leagueJson.Value.rewardWin;
				leagueData.RewardLose = leagueJson.Value.rewardLose;
				leagueData.RewardDropSoft = leagueJson.Value.rewardDropSoft;
				leagueData.RewardDropHard = leagueJson.Value.rewardDropHard;
				leagueData.RewardDropScore = leagueJson.Value.rewardDropScore; 
				leagueData.RewardDropGas = leagueJson.Value.rewardDropGas; 

				overriden(leagueData);
			}
			else
			{
				Debug.LogWarning("LeagueData json " + leagueJson.Key + " not found");
			}
		}

		var networkManager = GetComponent<TankNetworkManager>();

		// Map ids that are not found are dropped silently from a mode's map list. UnlockedLevel is
		// null when the mode unlocks at the first level.
		foreach (var modeJson in metagameJson.battle.gameModes)
		{
			var modeData = networkManager.Modes.Get(modeJson.Key);
			if (modeData != null)
			{
				modeData.EnergyCost = modeJson.Value.energyCost;
				modeData.UnlockedLevel = GetUnlockedLevelData(modeJson.Value.levelUnlocked);
				modeData.Tournament = Tournaments.FirstOrDefault(x => x.UniqueId == modeJson.Value.tournament);
				modeData.BattleTimeSeconds = modeJson.Value.battleTimeSeconds;
				modeData.WaitTimeSeconds = modeJson.Value.waitTimeSeconds;

				var mapList = new List<MapSceneData>();

				foreach (var possibleMap in modeJson.Value.possibleMaps)
				{
					var map = networkManager.Maps.Get(possibleMap);
					if (map != null)
					{
						mapList.Add(map);
					}
				}

				modeData.PossibleMaps = mapList;

				overriden(modeData);
			}
			else
			{
				Debug.LogWarning("ModeData json " + modeJson.Key + " not found");
			}
		}

		foreach (var mapJson in metagameJson.battle.gameMaps)
		{
			var mapData = networkManager.Maps.Get(mapJson.Key);
			if (mapData != null)
			{
				mapData.UnlockedLevel = GetUnlockedLevelData(mapJson.Value.levelUnlocked);
				overriden(mapData);
			}
			else
			{
				Debug.LogWarning("ModeData json " + mapJson.Key + " not found");
			}
		}

		// The playing modes are reset and rebuilt from scratch on every injection.
		PlayingModes.Reset();
		foreach(var playMode in metagameJson.battle.playModes)
		{
			var item = new CurrentPlayingModes.PlayingMode(playMode);
			PlayingModes.AddPlayingMode(item);
		}

		// Decals and patterns share the customs path. Each gets a Scaled attribute change, merged
		// purchase info, an unlock rank, a duration in hours and start and end date strings.
		foreach (var decalJson in metagameJson.store.decal)
		{
			var decalData = networkManager.TankDecals.Get(decalJson.Key);
			if (decalData != null)
			{
				decalData.AttributesChange = GetAttributesChangeForCustoms(decalData.AttributesChange, decalJson.Value.armorIncrease, 
																decalJson.Value.attackIncrease
																,decalJson.Value.movementIncrease
																,decalJson.Value.fireSpeedIncrease);
				decalData.BaseStoreInfo = GetBuyableInfo(decalData.BaseStoreInfo, decalJson.Value.purchaseInfo);
				decalData.UnlockedRank = GetUnlockedRankData(decalJson.Value.rankUnlocked);

				decalData.Duration = System.TimeSpan.FromHours(decalJson.Value.durationHours);
				decalData.StartDateStr = decalJson.Value.startDate;
				decalData.EndDateStr = decalJson.Value.endDate;

				overriden(decalData);
			}
			else
			{
				Debug.LogWarning("TankDecalData json " + decalJson.Key + " not found");
			}
		}

		foreach (var patternJson in metagameJson.store.pattern)
		{
			var patternData = networkManager.TankPatterns.Get(patternJson.Key);
			if (patternData != null)
			{
				patternData.AttributesChange = GetAttributesChangeForCustoms(patternData.AttributesChange, patternJson.Value.armorIncrease, 
														patternJson.Value.attackIncrease
														,patternJson.Value.movementIncrease
														,patternJson.Value.fireSpeedIncrease);

				patternData.BaseStoreInfo = GetBuyableInfo(patternData.BaseStoreInfo, patternJson.Value.purchaseInfo);
				patternData.UnlockedRank = GetUnlockedRankData(patternJson.Value.rankUnlocked);
				
				patternData.Duration = System.TimeSpan.FromHours(patternJson.Value.durationHours);
				patternData.StartDateStr = patternJson.Value.startDate;
				patternData.EndDateStr = patternJson.Value.endDate;

				overriden(patternData);
			}
			else
			{
				Debug.LogWarning("TankPatternData json " + patternJson.Key + " not found");
			}
		}

		// BaseAttributes is replaced before InjectUpgrades runs. InjectUpgrades reads TurnForce,
		// Force and ForwardFriction from it, so the upgrade maths use the new values.
		foreach (var tankJson in metagameJson.store.tank)
		{
			var tankData = networkManager.Tanks.Get(tankJson.Key);
			if (tankData != null)
			{
				tankData.Tier = tankJson.Value.tier;
				tankData.BaseAttributes = new TankData.Attributes(tankJson.Value.turnForce,
					                          tankJson.Value.force,
					                          tankJson.Value.forwardFriction,
					                          tankJson.Value.rotationFriction,
					                          tankJson.Value.roundsPerMinute,
					                          tankJson.Value.turretSpeed,
					                          tankJson.Value.totalEnergy,
					                          tankJson.Value.baseDamage);
				tankData.FrontArmorMultiplier = tankJson.Value.frontArmorMultiplier;
				tankData.SideArmorMultiplier = tankJson.Value.sideArmorMultiplier;
				tankData.RearArmorMultiplier = tankJson.Value.rearArmorMultiplier;
				tankData.BaseStoreInfo = GetBuyableInfo(tankData.BaseStoreInfo, tankJson.Value.purchaseInfo);
				tankData.UnlockedRank = GetUnlockedRankData(tankJson.Value.rankUnlocked);
				
				// A null requirement list from the server clears the requirements. Otherwise a new
				// list keeps only the medal ids the client knows.
				if (tankJson.Value.medalsRequirements == null)
				{
					tankData.MedalsRequirements = null;
				}
				else
				{
					tankData.MedalsRequirements = new List<MedalData>();

					foreach (var req in tankJson.Value.medalsRequirements)
					{
						var medal = _medals.Find(x => x.UniqueId == req);
						if (medal != null)
						{
							tankData.MedalsRequirements.Add(medal);
						}
					}
				}

				tankData.RequiresPremium = tankJson.Value.requiresPremium;

				InjectUpgrades(tankData, tankJson.Value.upgrades.muzzle, tankData.Parts[TankData.PartName.Muzzle], overriden);
				InjectUpgrades(tankData, tankJson.Value.upgrades.turret, tankData.Parts[TankData.PartName.Turret], overriden);
				InjectUpgrades(tankData, tankJson.Value.upgrades.chassis, tankData.Parts[TankData.PartName.Chassis], overriden);
				InjectUpgrades(tankData, tankJson.Value.upgrades.track, tankData.Parts[TankData.PartName.Track], overriden);
				InjectUpgrades(tankData, tankJson.Value.upgrades.engine, tankData.Parts[TankData.PartName.Engine], overriden);

				overriden(tankData);
			}
			else
			{
				Debug.LogWarning("TankData json " + tankJson.Key + " not found");
			}
		}

		// The rarity text must match a ChestData.Type name, because Enum.Parse throws otherwise.
		// Chests unknown to the client are skipped without a warning.
		foreach (var chestJson in metagameJson.store.chest)
		{
			var chestData = GetChests().Get(chestJson.Key);
			if (chestData != null)
			{
				chestData.ChestType = (ChestData.Type)System.Enum.Parse(typeof(ChestData.Type), chestJson.Value.rarity);
				chestData.BaseStoreInfo = GetBuyableInfo(chestData.BaseStoreInfo, chestJson.Value.purchaseInfo);

				chestData.HardReward = new Utils.Range(chestJson.Value.minHardCurrency, chestJson.Value.maxHardCurrency);
				chestData.SoftReward = new Utils.Range(chestJson.Value.minSoftCurrency, chestJson.Value.maxSoftCurrency);
				chestData.MinRareCards = chestJson.Value.minRareCards;
				chestData.MinLegendaryCards = chestJson.Value.minLegendaryCards;
				chestData.NCards = chestJson.Value.nCards;

				overriden(chestData);
			}
		}

		// A pack's claimable list is rebuilt from the JSON every time. A factory already on the
		// pack for the same item is reused and updated; otherwise a new ScriptableObject is
		// created. Any factory the JSON does not name is dropped when the list is replaced at the
		// end.
		foreach (var packJson in metagameJson.store.pack)
		{
			var packData = GetPacks().Get(packJson.Key);
			if (packData != null)
			{
				packData.BaseStoreInfo = GetBuyableInfo(packData.BaseStoreInfo, packJson.Value.purchaseInfo);
				packData.UnlockedRank = GetUnlockedRankData(packJson.Value.rankUnlocked);
				packData.ExpirationTime = System.TimeSpan.FromHours(packJson.Value.expirationHours);

				var claimables = new List<ClaimableFactoryData>();

				foreach (var tankId in packJson.Value.tanks)
				{
					var tank = networkManager.Tanks.Get(tankId);
					if (tank == null)
					{
						Debug.LogWarning("TankData json " + tankId + " not found for pack " + packJson.Key);
						continue;
					}

					// SingleOrDefault allows at most one tank factory for a given tank on the
					// pack; two would make it throw.
					var existingItem = packData.ClaimablesFactories.OfType<TankFactoryData>().SingleOrDefault(tf => tf.Info.TankData.UniqueId == tankId);
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<TankFactoryData>();
						existingItem.name = tank.Name;
					}

					var newInfo = new TankData.FactoryInfo(tank, existingItem.Info.PartsUpgrades, existingItem.Info.DecalData, existingItem.Info.PatternData);
					existingItem.Info = newInfo;
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				foreach (var decalId in packJson.Value.decals)
				{
					var decal = networkManager.TankDecals.Get(decalId);
					if (decal == null)
					{
						Debug.LogWarning("TankDecalData json " + decalId + " not found for pack " + packJson.Key);
						continue;
					}

					var existingItem = packData.ClaimablesFactories.OfType<TankCustomsFactoryData>().SingleOrDefault(cf => cf.TankCustomsData.UniqueId == decalId);
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<TankCustomsFactoryData>();
						existingItem.name = decal.Name;
					}

					existingItem.TankCustomsData = decal;
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				foreach (var patternId in packJson.Value.patterns)
				{
					var pattern = networkManager.TankPatterns.Get(patternId);
					if (pattern == null)
					{
						Debug.LogWarning("TankPatternData json " + patternId + " not found for pack " + packJson.Key);
						continue;
					}

					var existingItem = packData.ClaimablesFactories.OfType<TankCustomsFactoryData>().SingleOrDefault(cf => cf.TankCustomsData.UniqueId == patternId);
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<TankCustomsFactoryData>();
						existingItem.name = pattern.Name;
					}

					existingItem.TankCustomsData = pattern;
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				// Coupons and VIP rewards are optional lists. Unknown ids in them are skipped
				// without a warning.
				if (packJson.Value.coupons != null)
				{
					foreach (var couponId in packJson.Value.coupons)
					{
						var coupon = GetIapDiscountCoupons().Get(couponId);
						if (coupon != null)
						{
							var existingItem = packData.ClaimablesFactories.OfType<PackCouponFactoryData>().SingleOrDefault(cf => cf.PackCouponData.UniqueId == couponId);
							if (existingItem == null)
							{
								existingItem = ScriptableObject.CreateInstance<PackCouponFactoryData>();
							}

							existingItem.PackCouponData = coupon;
							overriden(existingItem);

							claimables.Add(existingItem);
						}
					}
				}

				if (packJson.Value.hcVipRewards != null)
				{
					foreach (var rewardId in packJson.Value.hcVipRewards)
					{
						var reward = GetHcRewardCoupons().Get(rewardId);
						if (reward != null)
						{
							var existingItem = packData.ClaimablesFactories.OfType<HcRewardCouponFactoryData>().SingleOrDefault(cf => cf.HcRewardCouponData.UniqueId == rewardId);
							if (existingItem == null)
							{
								existingItem = ScriptableObject.CreateInstance<HcRewardCouponFactoryData>();
							}

							existingItem.HcRewardCouponData = reward;
							overriden(existingItem);

							claimables.Add(existingItem);
						}
					}
				}

				foreach (var chestId in packJson.Value.chests)
				{
					var chest = Chests.Get(chestId);
					if (chest == null)
					{
						Debug.LogWarning("ChesftFactoryData json " + chestId + " not found for pack " + packJson.Key);
						continue;
					}

					var existingItem = packData.ClaimablesFactories.OfType<ChestFactoryData>().SingleOrDefault(cf => cf.ChestData.UniqueId == chestId);
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<ChestFactoryData>();
						existingItem.name = chest.Title;
					}

					existingItem.ChestData = chest;
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				// Zero or missing days add nothing; 7 becomes a seven-day VIP change.
				if (packJson.Value.vipDays.GetValueOrDefault() != 0)
				{
					var existingItem = packData.ClaimablesFactories.OfType<VipFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<VipFactoryData>();
						existingItem.name = "Vip";
					}

					var vipTimeChange = new System.TimeSpan(packJson.Value.vipDays.Value, 0, 0, 0);
					existingItem.VipChange = new LocalProfile.VipChange(vipTimeChange);
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				// One currency factory carries both amounts, and a missing amount counts as 0. For
				// example, soft 1000 with no hard currency gives 1000 soft and 0 hard.
				if (packJson.Value.soft.GetValueOrDefault() != 0 || packJson.Value.hard.GetValueOrDefault() != 0)
				{
					var existingItem = packData.ClaimablesFactories.OfType<CurrencyFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<CurrencyFactoryData>();
						existingItem.name = "Currency";
					}

					existingItem.SoftCurrency = packJson.Value.soft.GetValueOrDefault();
					existingItem.HardCurrency = packJson.Value.hard.GetValueOrDefault();
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				if (packJson.Value.energy.GetValueOrDefault() != 0)
				{
					var existingItem = packData.ClaimablesFactories.OfType<EnergyFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<EnergyFactoryData>();
						existingItem.name = "Energy";
					}

					// Energy at or above the paying-player cap becomes a full refill. With a cap
					// of 60, 60 or 80 gives a refill, while 20 adds 20 energy.
					existingItem.EnergyChange = (packJson.Value.energy >= _userProfileData.MaxEnergyPayingPlayer) ? new LocalProfile.EnergyChange(true, 0) : new LocalProfile.EnergyChange(false, packJson.Value.energy.GetValueOrDefault());
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				// Added whenever the field is present, even with a value of 0, unlike the other
				// numeric rewards above.
				if (packJson.Value.vipPoints.HasValue)
				{
					var existingItem = packData.ClaimablesFactories.OfType<VipPointsFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<VipPointsFactoryData>();
						existingItem.name = "VipPoints";
					}

					existingItem.VipPointsChange = new LocalProfile.VipPointsChange(packJson.Value.vipPoints.Value);
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				// Zero or missing days add nothing; otherwise the days become a free-energy
				// period.
				if (packJson.Value.freeEnergyDays.GetValueOrDefault() != 0)
				{
					var existingItem = packData.ClaimablesFactories.OfType<FreeEnergyFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<FreeEnergyFactoryData>();
						existingItem.name = "FreeEnergy";
					}

					var freeEnergyChange = new System.TimeSpan(packJson.Value.freeEnergyDays.Value, 0, 0, 0);
					existingItem.FreeEnergyChange = new LocalProfile.FreeEnergyChange(freeEnergyChange);
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				if (packJson.Value.nicknameChanges.GetValueOrDefault() != 0)
				{
					var existingItem = packData.ClaimablesFactories.OfType<NicknameFactoryData>().SingleOrDefault();
					if (existingItem == null)
					{
						existingItem = ScriptableObject.CreateInstance<NicknameFactoryData>();
						existingItem.name = "ChangeNickname";
					}

					existingItem.NicknameChange = new LocalProfile.NicknameChange(packJson.Value.nicknameChanges.Value);
					overriden(existingItem);

					claimables.Add(existingItem);
				}

				packData.ClaimablesFactories = claimables;

				overriden(packData);
			}
			else
			{
				Debug.LogWarning("Packdata json " + packJson.Key + " not found");
			}
		}

		// A missing coefficient key leaves 0, because TryGetValue sets its out value to default on
		// failure.
		foreach (var clanMissionsJson in metagameJson.clanMissions.missions)
		{
			var clanMissionData = ClanMissions.Get(clanMissionsJson.Key);
			if (clanMissionData != null)
			{
				int a = 0;
				int b = 0;
				int c = 0;

				clanMissionsJson.Value.progressEquationCoefficients.TryGetValue("a", out a);
				clanMissionsJson.Value.progressEquationCoefficients.TryGetValue("b", out b);
				clanMissionsJson.Value.progressEquationCoefficients.TryGetValue("c", out c);

				clanMissionData.AProgressEquationCoefficient = a;
				clanMissionData.BProgressEquationCoefficient = b;
				clanMissionData.CProgressEquationCoefficient = c;

				// The reward coefficients come from the shared metadata, so every clan mission
				// receives the same three values.
				metagameJson.clanMissions.metadata.rewardEquationCoefficients.TryGetValue("a", out a);
				metagameJson.clanMissions.metadata.rewardEquationCoefficients.TryGetValue("b", out b);
				metagameJson.clanMissions.metadata.rewardEquationCoefficients.TryGetValue("c", out c);

				clanMissionData.ARewardEquationCoefficient = a;
				clanMissionData.BRewardEquationCoefficient = b;
				clanMissionData.CRewardEquationCoefficient = c;

				clanMissionData.BeginClaimIsoWeekday = metagameJson.clanMissions.metadata.claimBeginIsoWeekday;
				clanMissionData.MaxMissionLevel = metagameJson.clanMissions.metadata.maxLevel;

				overriden(clanMissionData);
			}
			else
			{
				Debug.LogWarning("ClanMissionData json " + clanMissionsJson.Key + " not found");
			}
		}


		foreach (var missionJson in metagameJson.dailyMissions.missions)
		{
			var missionData = Missions.Get(missionJson.Key);
			if (missionData != null)
			{
				missionData.RewardValue = missionJson.Value.hardCurrencyReward;
				overriden(missionData);
			}
			else
			{
				Debug.LogWarning("MissionData json " + missionJson.Key + " not found");
			}
		}

		// A new ClanData is built only when the payload has a clan section; otherwise the previous
		// one is kept.
		if (metagameJson.clan != null)
		{
			_clanData = new ClanData();
			_clanData.MaxMembers = metagameJson.clan.maxMembers;
			_clanData.MinLevelOffsetToDemoteMember = metagameJson.clan.minLevelOffsetToDemoteMember;
			_clanData.MinLevelOffsetToPromoteMember = metagameJson.clan.minLevelOffsetToPromoteMember;
			_clanData.MinLevelOffsetToRemoveMember = metagameJson.clan.minLevelOffsetToRemoveMember;
			_clanData.MinLevelToAcceptApplication = metagameJson.clan.minLevelToAcceptApplication;
			_clanData.MinLevelToCreateClan = metagameJson.clan.minLevelToCreateClan;
			_clanData.MinLevelToCreateInvitation = metagameJson.clan.minLevelToCreateInvitation;
			_clanData.MinLevelToJoinClan = metagameJson.clan.minLevelToJoinClan;
			_clanData.MinLevelToRemoveMember = metagameJson.clan.minLevelToRemoveMember;
			_clanData.CooldownAfterDelete = metagameJson.clan.cooldownAfterDelete;
			_clanData.CooldownAfterDeny = metagameJson.clan.cooldownAfterDeny;

			_clanData.Types = new Dictionary<int, ClanData.Type>();
			_clanData.Memberships = new Dictionary<int, BRIBEVEL.Modules.LocalizationKey>();

			// Clan types are numbered 0, 1, 2 and so on in the order the dictionary enumerates its
			// values, not by their keys.
			var idxv1 = 0;
			var localizedTextsCommon = GetComponent<LocalizedTextsCommon>();
			foreach (var type in metagameJson.clan.types.Values)
			{
				var cot = new ClanData.Type();
				cot.allowApplication = type.allowApplication;
				cot.autoJoin = type.autoJoin;

				// Open to applications with auto-join reads as "anyone", open without auto-join as
				// "needs permission", and every other combination as "no one".
				if (cot.allowApplication && cot.autoJoin)
				{
					cot.type = localizedTextsCommon.ClanTypesKeys.anyone.GetLocalized();
				}
				else if (cot.allowApplication && !cot.autoJoin)
				{
					cot.type = localizedTextsCommon.ClanTypesKeys.needPermission.GetLocalized();
				}
				else
				{
					cot.type = localizedTextsCommon.ClanTypesKeys.noOne.GetLocalized();
				}

				_clanData.Types.Add(idxv1, cot);
				idxv1++;
			}

			// The five membership levels must be different numbers, because Dictionary.Add throws
			// on a repeated key.
			_clanData.Memberships.Add(metagameJson.clan.membership.levels.Member, localizedTextsCommon.ClanMembershipsKeys.member);
			_clanData.Memberships.Add(metagameJson.clan.membership.levels.SeniorMember, localizedTextsCommon.ClanMembershipsKeys.seniorMember);
			_clanData.Memberships.Add(metagameJson.clan.membership.levels.Advisor, localizedTextsCommon.ClanMembershipsKeys.advisor);
			_clanData.Memberships.Add(metagameJson.clan.membership.levels.ViceCommander, localizedTextsCommon.ClanMembershipsKeys.viceCommander);
			_clanData.Memberships.Add(metagameJson.clan.membership.levels.Commander, localizedTextsCommon.ClanMembershipsKeys.commander);
		}

		if (metagameJson.powerUpCards != null)
		{
			// The rarity text must match a PowerUpCardData.Rarity name for Enum.Parse.
			foreach (var cardJson in metagameJson.powerUpCards.cards)
			{
				var cardData = networkManager.PowerUpCards.Get(cardJson.Key);
				cardData.Tier = cardJson.Value.tier;
				cardData.CardRarity = (PowerUpCardData.Rarity)System.Enum.Parse(typeof(PowerUpCardData.Rarity), cardJson.Value.rarity);
				overriden(cardData);
			}
		}

		// The piggy bank manager applies its own section and returns the object to report.
		if (metagameJson.store.piggyBank != null)
		{
			overriden(PiggyBankManager.InjectMetagame(metagameJson.store.piggyBank));
		}
		
		Debug.Log("Metagame injected!");
	}

    /// <summary>
    /// Re-yields the network manager's sequence lazily, so each enumeration reads the current data.
    /// </summary>
    public IEnumerable<RankData.IUnlockable> GetAllRankUnlockablesDatas()
    {
        foreach (var unlockableData in NetworkManager.AllRankUnlockablesData)
            yield return unlockableData;
    }

    public IEnumerable<PlayerLevelData.IUnlockable> GetAllLevelUnlockablesDatas()
    {
        foreach (var unlockableData in NetworkManager.AllLevelUnlockablesData)
            yield return unlockableData;
    }

    /// <summary>
    /// Connect steps in order: open the server link, start region pinging, fetch and inject the
    /// metagame, create an account if none is stored, fetch and build the profile, set a new user's
    /// flag, compute the cohort, check for a ban, and report the state.
    /// </summary>
    private IEnumerator ConnectToMetagameServerTask()
    {
        // Sends the first 8 characters of the stored account id, or an empty string when none is
        // stored.
        var connect = _metagameHandlerClient.Connect(App.KeychainToShow());
        yield return connect;

        switch (connect.Result)
        {
            case MetagameHandlerClient.ConnectionResult.ConnectionError:
                yield return ConnectionState.InternetUnreachable;
                break;

            case MetagameHandlerClient.ConnectionResult.WrongVersion:
                yield return ConnectionState.UpdateNeeded;
                break;

            case MetagameHandlerClient.ConnectionResult.Maintenance:
                yield return ConnectionState.Maintenance;
                break;
        }

        // Moves the connecting screen to step 2 and starts region pinging in parallel; pinging
        // does not hold up the rest of this flow.
        Connecting = 2;
        ConnectionError = false;
        StartCoroutine(CalculateBestServerLocation());

        var getMetagameInfo = _metagameHandlerClient.GetMetagameInfo();
        yield return getMetagameInfo;

        if (getMetagameInfo.IsFaulted)
        {
            Debug.LogWarning("Could not load metagame info");
            yield return ConnectionState.InternetUnreachable;
        }

        // Tuning is injected before the profile is built, so CreateLocal in InitializeUserProfile
        // sees the server values in _userProfileData.
        InjectMetagame(getMetagameInfo.Result, o => {});
        
        Analytics.MetagameInjected();

        bool isNewUser = false;

        // A new account id is saved to the keychain at once, so the next launch reuses it instead
        // of creating another account.
        if (_userGuid == UniqueId.Empty)
        {
            var createUser = _metagameHandlerClient.CreateUser();
            yield return createUser;

            if (!createUser.IsFaulted)
            {
                _userGuid = createUser.Result;
                SaveKeychain(_userGuid.ToString());
                isNewUser = true;
                Debug.LogWarning("Created new user");
            }
            else
            {
                Debug.LogWarning("Can't create a new user: " + createUser.Exception);
                yield return ConnectionState.InternetUnreachable;
            }
        }

        // A profile that the server answers with null is reported as UpdateNeeded rather than as a
        // network failure.
        var getUserProfile = _metagameHandlerClient.GetUserProfile(_userGuid);
        yield return getUserProfile;

        if (getUserProfile.IsFaulted)
        {
            Debug.LogWarning("Failed to get user profile: " + getUserProfile.Exception);
            yield return ConnectionState.InternetUnreachable;
        }
        else if (getUserProfile.Result == null)
        {
            Debug.LogWarning("User doesn't exists at server");
            yield return ConnectionState.UpdateNeeded;
        }

        InitializeUserProfile(getUserProfile.Result);

        // A new user's flag is guessed from the region id in upper case, so region es becomes ES.
        // The server is updated only when a flag with that id exists.
        if (isNewUser)
        {
            string countryId = BRIBEVEL.Region.Id.ToUpper();

            Debug.Log(countryId);
            _userProfile.CountryFlag = Flags.Get(countryId);
            if (_userProfile.CountryFlag != null)
            {
                UpdateUserFlagServer();
            }
        }

        _aabbGroup = GetPlayerAABBGroup(isNewUser);

        if (_userProfile.IsBanned)
        {
            yield return ConnectionState.Banned;
        }

        yield return ConnectionState.Connected;
    }

    /// <summary>
    /// Switches the account: stores the new id in the keychain and then resyncs, so the next
    /// connect loads that user's profile.
    /// </summary>
    public static void SetCurrentPlayer(UniqueId id)
    {
        Instance.SetCurrentPlayerInternal(id);
    }

    private void SetCurrentPlayerInternal(UniqueId id)
    {
        SaveKeychain(id.ToString());
        _userGuid = id;
        ResyncServer();
    }

    private void SaveKeychain(string id)
    {
        BRIBEVEL.Core.UserSpace.KeychainAccess.SaveKeychainString(id);
    }

    private string GetKeychain()
    {
        return BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString();
    }

    /// <summary>
    /// Shortened id used for display and for the connect call: the first 8 characters of the stored
    /// id, or empty when none is stored.
    /// </summary>
    private string GetKeychainToShow()
    {
        var keychain = GetKeychain();

        if (string.IsNullOrEmpty(keychain))
        {
            return string.Empty;
        }

        return keychain.Substring(0, 8);
    }

    public static string KeychainToShow()
    {
        return Instance.GetKeychainToShow();
    }

    /// <summary>
    /// Returns the player's cohort for the subscription test. A stored cohort is decoded; on first
    /// use on a device a cohort is chosen and saved.
    /// </summary>
    private TempAABB.AABB GetPlayerAABBGroup(bool isNewPlayer) 
    {
		// A/B test of subscriptions

		TempAABB.AABB group = TempAABB.AABB.None;
		// An empty stored value splits into a single empty string, so typeCohort is empty and the
		// assignment branch below runs.
		var subscriptionCohort = PlayerPrefs.GetString(_aabbSubscriptionKey, string.Empty);
		var splitCohort = subscriptionCohort.Split(_aabbSeparatator);
        var typeCohort = splitCohort[0];

		// Decoding examples: iap;testingPlayer gives TestingPlayer | IAP, and plain subs gives
		// Subscription.
		if (splitCohort.Length > 1 && splitCohort[1].Equals(_aabbTestingPlayer))
		{
			group = TempAABB.AABB.TestingPlayer;
		}
        if (typeCohort.Equals(_aabbSubscription))
		{
			group |= TempAABB.AABB.Subscription;
		}
		if (typeCohort.Equals(_aabbIap))
		{
			group |= TempAABB.AABB.IAP;
		}

		// First connect on this device: the cohort is chosen once and saved, so every later
		// connect decodes the stored value instead.
		if (typeCohort.Equals(string.Empty))
		{
			//	If the window is open, everyone goes to the subscription group
			if(_isAABBSubscriptionWindow)
			{
				group = TempAABB.AABB.Subscription;
				PlayerPrefs.SetString(_aabbSubscriptionKey, _aabbSubscription);
			}
			//	Window is closed: new players are split 50/50 (existing players stay with IAP)
			else if(isNewPlayer)
			{
				// Random.value above 0.5 puts the player in the subscription side and anything
				// else in IAP, which splits new players roughly evenly.
				float cohortRnd = Random.value;
				if (cohortRnd > 0.5f) 
				{
					group = TempAABB.AABB.TestingPlayer | TempAABB.AABB.Subscription;
					PlayerPrefs.SetString(_aabbSubscriptionKey, _aabbSubscription + _aabbSeparatator + _aabbTestingPlayer);
				}  
				else 
				{
					group = TempAABB.AABB.TestingPlayer | TempAABB.AABB.IAP;
					PlayerPrefs.SetString(_aabbSubscriptionKey, _aabbIap + _aabbSeparatator + _aabbTestingPlayer);
				}
				Analytics.AABBTestCohortEntry();
			}
			//	Default IAP group
			else
			{
				group = TempAABB.AABB.IAP;
				PlayerPrefs.SetString(_aabbSubscriptionKey, _aabbIap);
			}
		}
        return group;
    }

    /// <summary>
    /// Replaces the local profile with one built from a server snapshot and keeps the App's clan
    /// war state and the client's user reference in step with it.
    /// </summary>
    private void InitializeUserProfile(UserProfile userProfile)
    {
        if (_userProfile != null)
        {
            _userProfile.NicknameChanged -= UpdateUserNicknameServer;
            _userProfile.FlagChanged -= UpdateUserFlagServer;
            _userProfile.EquippedTankChanged -= UpdateEquippedTank;
            _userProfile.TutorialDoneChanged -= UpdateTutorialDone;
            _userProfile.EditUserTutorialDoneChanged -= UpdateEditUserTutorialDone;
            _userProfile.CustomsTutorialDoneChanged -= UpdateCustomsTutorialDone;
            _userProfile.TanksTutorialDoneChanged -= UpdateTanksTutorialDone;
            _userProfile.TanksTutorialDoneChanged -= UpdateBattleTutorialDone;
            _userProfile.LegionTutorialDoneChanged -= UpdateLegionTutorialDone;
            _userProfile.LeagueTutorialDoneChanged -= UpdateLeagueTutorialDone; 
            _userProfile.DecalChanged -= UpdateEquippedDecal;
            _userProfile.PatternChanged -= UpdateEquippedPattern;
            _userProfile.Orders.StateChanged -= UpdateOnOrderStateChanged;
            _userProfile.BattleStatsChanged -= UpdateBattleStatsChanged;
        }

        // CreateLocal combines the server snapshot with the shared tuning data. Assigning the
        // client's User points later server calls at the new profile.
        _userProfile = userProfile.CreateLocal(_userProfileData);
        ClanWarInternal = userProfile.clanWar;
        ClanWarDateInternal = userProfile.clanWarDate;
        _metagameHandlerClient.User = _userProfile;

        // Clan details are fetched only when the server lists at least one approved clan.
        if (_userProfile.PlayerClan != null && _userProfile.PlayerClan.Approved.Count > 0)
        {
            UpdatePlayerClanInternal();
        }

        Analytics.UserInitialized(userProfile.softCurrency, userProfile.hardCurrency);

        Debug.Log("User public id:" + _userProfile.PublicId);
        // The public id and a text dump of the profile are attached to crash reports.
        Fabric.Crashlytics.Crashlytics.SetUserIdentifier(_userProfile.PublicId.ToString());
        Fabric.Crashlytics.Crashlytics.SetKeyValue("LoadedLocalProfile", _userProfile.ToString("P"));
        Fabric.Crashlytics.Crashlytics.SetKeyValue("NetworkReachability",  Application.internetReachability.ToString());
    }

    /// <summary>
    /// Does nothing once the singleton is gone, so late pushes or callbacks do not start coroutines
    /// on a destroyed App.
    /// </summary>
    public void UpdatePlayerClanInternal()
    {
        if (Singleton<App>.IsValid)
        {
            StartCoroutine(UpdatePlayerClanTask());
        }
    }

    /// <summary>
    /// Refreshes the clan lists and the current clan stored in the profile, then tells the profile
    /// whether the player's clan changed.
    /// </summary>
    private IEnumerator UpdatePlayerClanTask()
    {
        // The clan id before the refresh, kept to compare with the id afterwards.
        UniqueId oldClanId = UniqueId.Empty;
        if (UserProfile.PlayerClan != null && UserProfile.PlayerClan.Clan != null)
        {
            oldClanId = UserProfile.PlayerClan.Clan.publicId;
        }

        ClanWrapper.Clan clan = null;

        // Waits frame by frame until a profile with a real id exists, for example while the first
        // connect is still running.
        while (!Singleton<App>.IsValid || UserProfile == null || UserProfile.Id == UniqueId.Empty)
        {
            yield return null;
        }

        using (var userClansResponse = GetUserClans())
        {
            yield return userClansResponse;

            UniqueId clanId = UniqueId.Empty;

            if (!userClansResponse.IsFaulted)
            {
                var userClansList = userClansResponse.Result.clans;

                // Each list the server sends replaces the local one, and a clan id that appears
                // twice is kept once. A list the server leaves null keeps the previous local list.
                if (userClansList.approved != null)
                {
                    UserProfile.PlayerClan.Approved = new List<PlayerClanData.PlayerClans>();
                    foreach (var approved in userClansList.approved)
                    {
                        if (UserProfile.PlayerClan.Approved.Find(x => x.publicId == approved.clanId) != null)
                        {
                            continue;
                        }

                        var item = new PlayerClanData.PlayerClans();
                        item.background = approved.metadata.icon.background;
                        item.pattern = approved.metadata.icon.pattern;
                        item.membershipCount = approved.membershipCount;
                        item.minimumRank = approved.metadata.minimumRank;
                        item.score = approved.metadata.score;
                        // clanId ends as the id of the last approved clan in the server's list,
                        // and it decides which clan's details are fetched.
                        clanId = item.publicId = approved.clanId;
                        item.name = approved.name;
                        UserProfile.PlayerClan.Approved.Add(item);
                    }
                }

                if (userClansList.pendingApplications != null)
                {
                    UserProfile.PlayerClan.PendingApplications = new List<PlayerClanData.PlayerClans>();
                    foreach (var approved in userClansList.pendingApplications)
                    {
                        if (UserProfile.PlayerClan.PendingApplications.Find(x => x.publicId == approved.clanId) != null)
                        {
                            continue;
                        }

                        var item = new PlayerClanData.PlayerClans();
                        item.background = approved.metadata.icon.background;
                        item.pattern = approved.metadata.icon.pattern;
                        item.membershipCount = approved.membershipCount;
                        item.minimumRank = approved.metadata.minimumRank;
                        item.score = approved.metadata.score;
                        item.publicId = approved.clanId;
                        item.name = approved.name;
                        UserProfile.PlayerClan.PendingApplications.Add(item);
                    }
                }

                if (userClansList.pendingInvites != null)
                {
                    UserProfile.PlayerClan.PendingInvites = new List<PlayerClanData.PlayerClans>();
                    foreach (var approved in userClansList.pendingInvites)
                    {
                        if (UserProfile.PlayerClan.PendingInvites.Find(x => x.publicId == approved.clanId) != null)
                        {
                            continue;
                        }

                        var item = new PlayerClanData.PlayerClans();
                        item.background = approved.metadata.icon.background;
                        item.pattern = approved.metadata.icon.pattern;
                        item.membershipCount = approved.membershipCount;
                        item.minimumRank = approved.metadata.minimumRank;
                        item.score = approved.metadata.score;
                        item.publicId = approved.clanId;
                        item.name = approved.name;
                        UserProfile.PlayerClan.PendingInvites.Add(item);
                    }
                }
            }

            // With no approved clan, or when the clan list request failed, clanId stays empty and
            // the profile's clan is cleared.
            if (clanId != UniqueId.Empty)
            {
                using (var response = GetClan(clanId))
                {
                    yield return response;

                    // A failed clan request leaves the previous clan object in place.
                    if (!response.IsFaulted)
                    {
                        clan = response.Result;
                        UserProfile.PlayerClan.Clan = new PlayerClanData.PlayerClan();
                        UserProfile.PlayerClan.Clan.name = clan.name;
                        UserProfile.PlayerClan.Clan.description = string.IsNullOrEmpty(clan.metadata.description) ? string.Empty : clan.metadata.description;
                        UserProfile.PlayerClan.Clan.pattern = clan.metadata.icon.pattern;
                        UserProfile.PlayerClan.Clan.background = clan.metadata.icon.background;
                        UserProfile.PlayerClan.Clan.minimumRank = clan.metadata.minimumRank;
                        UserProfile.PlayerClan.Clan.score = clan.metadata.score;
                        UserProfile.PlayerClan.Clan.clanType = clan.clanType;
                        UserProfile.PlayerClan.Clan.ownerPublicID = clan.owner.publicId;
                        UserProfile.PlayerClan.Clan.ownerName = clan.owner.name;
						UserProfile.PlayerClan.Clan.ownerCountryFlagId = clan.owner.metadata.countryFlagId;
						UserProfile.PlayerClan.Clan.ownerRankId = clan.owner.metadata.rankId;
						UserProfile.PlayerClan.Clan.ownerTotalScore = clan.owner.metadata.totalScore;
						UserProfile.PlayerClan.Clan.ownerLeagueScore = clan.owner.metadata.leagueScore;
						UserProfile.PlayerClan.Clan.ownerLeagueId = clan.owner.metadata.leagueId;
						UserProfile.PlayerClan.Clan.ownerSubLeague = clan.owner.metadata.subLeague;
						UserProfile.PlayerClan.Clan.ownerClanIdContributingTo = clan.owner.metadata.clanIdContributingTo;
						UserProfile.PlayerClan.Clan.ownerLastClanMissionContributionDate = clan.owner.metadata.lastClanMissionContributionDate;
                        UserProfile.PlayerClan.Clan.membershipCount = clan.membershipCount;
                        UserProfile.PlayerClan.Clan.publicId = clanId;

                        // Clan war fields are set only when the clan reports a war. Assigning
                        // ClanWarParticipation also raises its change event.
                        if (clan.clanWar != null) {
                            ClanWarParticipation = clan.clanWar.participating;
                            UserProfile.PlayerClan.Clan.isClanWarDefinitionDay = clan.clanWar.isDefinitionDay;
                            UserProfile.PlayerClan.Clan.isClanWarBattleDay = clan.clanWar.isBattleDay;
                        }

                        if (clan.roster != null)
                        {
                            UserProfile.PlayerClan.Clan.members = new List<PlayerClanData.PlayerClan.Member>();
                            foreach (var member in clan.roster)
                            {
                                var item = new PlayerClanData.PlayerClan.Member();
								item.countryFlagId = member.user.metadata.countryFlagId;
								item.level = member.level;
								item.name = member.user.name;
								item.publicId = member.user.publicId;
								item.rankId = member.user.metadata.rankId;
								item.totalScore = member.user.metadata.totalScore;
								item.leagueScore = member.user.metadata.leagueScore;
								item.leagueId = member.user.metadata.leagueId;
								item.subLeague = member.user.metadata.subLeague;
								item.clanIdContributingTo = member.user.metadata.clanIdContributingTo;
								item.lastClanMissionContributionDate = member.user.metadata.lastClanMissionContributionDate;
                                UserProfile.PlayerClan.Clan.members.Add(item);
                            }
                        }

                        // The membership lists are rebuilt only when the response includes
                        // memberships.
                        if (clan.memberships != null)
                        {
                            UserProfile.PlayerClan.Clan.pendingApplications = new List<PlayerClanData.PlayerClan.MembershipsMember>();
                            foreach (var member in clan.memberships.pendingApplications)
                            {
                                var item = new PlayerClanData.PlayerClan.MembershipsMember();
                                item.publicId = member.user.publicId;
                                item.name = member.user.name;
                                UserProfile.PlayerClan.Clan.pendingApplications.Add(item);
                            }
							
							UserProfile.PlayerClan.Clan.pendingInvites = new List<PlayerClanData.PlayerClan.MembershipsMember>();
                            foreach (var member in clan.memberships.pendingInvites)
                            {
                                var item = new PlayerClanData.PlayerClan.MembershipsMember();
                                item.publicId = member.user.publicId;
                                item.name = member.user.name;
                                UserProfile.PlayerClan.Clan.pendingInvites.Add(item);
                            }
							
							UserProfile.PlayerClan.Clan.banned = new List<PlayerClanData.PlayerClan.MembershipsMember>();
                            foreach (var member in clan.memberships.banned)
                            {
                                var item = new PlayerClanData.PlayerClan.MembershipsMember();
                                item.publicId = member.user.publicId;
                                item.name = member.user.name;
                                UserProfile.PlayerClan.Clan.banned.Add(item);
                            }
							
							UserProfile.PlayerClan.Clan.denied = new List<PlayerClanData.PlayerClan.MembershipsMember>();
                            foreach (var member in clan.memberships.denied)
                            {
                                var item = new PlayerClanData.PlayerClan.MembershipsMember();
                                item.publicId = member.user.publicId;
                                item.name = member.user.name;
                                UserProfile.PlayerClan.Clan.denied.Add(item);
                            }
                        }
                    }
                }
            }
            else
            {
                UserProfile.PlayerClan.Clan = null;
            }


            UniqueId newClanId = UniqueId.Empty;
            if (UserProfile.PlayerClan != null && UserProfile.PlayerClan.Clan != null)
            {
                newClanId = UserProfile.PlayerClan.Clan.publicId;
            }

            // Compares the ids before and after, so joining, leaving or switching clans reports
            // true, while refreshing the same clan reports false.
            bool changedClan = !newClanId.Equals(oldClanId);
            UserProfile.ClanId = newClanId;
            UserProfile.ClanFinishedUpdate(changedClan);
        }
    }

    public static void UpdateTournaments()
    {
        Instance.UpdateTournamentsInternal();
    }

    public void UpdateTournamentsInternal()
    {
        StartCoroutine(UpdateTournamentsTask());
    }

    /// <summary>
    /// A failed request keeps the previous tournaments on the profile.
    /// </summary>
    private IEnumerator UpdateTournamentsTask()
    {
        using (var tournaments = GetTournaments(UserProfile.PublicId))
        {
            yield return tournaments;
            if (!tournaments.IsFaulted)
            {
                UserProfile.Tournaments = tournaments.Result;
            }
        }
    }

	/// <summary>
	/// Ticks the local profile every frame once one exists, so its time-based state moves forward.
	/// </summary>
	public void Update()
	{
		if (_userProfile != null)
		{
			_userProfile.Update();
		}
	}

    /// <summary>
    /// Profile event handlers attached in ClientStartupTask. Each sends the current local value to
    /// the server without waiting for a reply.
    /// </summary>
    public void UpdateUserNicknameServer()
    {
        _metagameHandlerClient.SetUserNickname(_userProfile.Nickname);
    }

    public void UpdateUserFlagServer()
    {
        _metagameHandlerClient.SetUserFlag(_userProfile.CountryFlag.UniqueId);
    }

    public void UpdateEquippedTank()
    {
        _metagameHandlerClient.EquipTank(_userProfile.EquippedTank.Data.UniqueId);

        UpdateCrashlyticsTank();
    }

    /// <summary>
    /// Sends the new deck in a coroutine. If the player is in a party, it then updates the party's
    /// equipped power-ups after the deck request has finished.
    /// </summary>
    public void UpdatePowerUpCardSlot()
    {
        StartCoroutine(UpdatePowerUpCardSlotTask());

        UpdateCrashlyticsTank();
    }

    IEnumerator UpdatePowerUpCardSlotTask()
    {
        using (var response = _metagameHandlerClient.BuildDeck(_userProfile.BattleDeck))
        {
            yield return response;
        }

        if (UserProfile.CurrentParty != null) {
            UpdatePartyEquippedPowerUps(UserProfile.CurrentParty.party);
        }
    }

    /// <summary>
    /// Records the equipped tank in crash reports, or an empty string when none is equipped.
    /// </summary>
    private void UpdateCrashlyticsTank()
    {
        Crashlytics.SetKeyValue("EquippedTank", _userProfile.EquippedTank != null ? _userProfile.EquippedTank.ToString() : string.Empty);
    }

    public void UpdateEquippedDecal()
    {
        _metagameHandlerClient.EquipDecal(_userProfile.EquippedDecal != null ? _userProfile.EquippedDecal.Data.UniqueId : UniqueId.Empty);

        UpdateCrashlyticsTank();
    }

    public void UpdateEquippedPattern()
    {
        _metagameHandlerClient.EquipPattern(_userProfile.EquippedPattern != null ? _userProfile.EquippedPattern.Data.UniqueId : UniqueId.Empty);

        UpdateCrashlyticsTank();
    }

    /// <summary>
    /// Only a change to done is reported; setting the flag back to false sends nothing. The other
    /// tutorial handlers below follow the same rule.
    /// </summary>
    public void UpdateTutorialDone()
    {
        if (_userProfile.TutorialDone)
        {
            _metagameHandlerClient.FinishTutorial();
        }
    }

    public void UpdateEditUserTutorialDone()
    {
        if (_userProfile.EditUserTutorialDone)
        {
            _metagameHandlerClient.FinishEditUserTutorial();
        }
    }

    public void UpdateCustomsTutorialDone()
    {
        if (_userProfile.CustomsTutorialDone)
        {
            _metagameHandlerClient.FinishCustomsTutorial();
        }
    }

    public void UpdateTanksTutorialDone()
    {
        if (_userProfile.TanksTutorialDone)
        {
            _metagameHandlerClient.FinishTanksTutorial();
        }
    }

    public void UpdateBattleTutorialDone()
    {
        if (_userProfile.BattleTutorialDone)
        {
            _metagameHandlerClient.FinishBattleTutorial();
        }
    }

    public void UpdateLegionTutorialDone()
    {
        if (_userProfile.LegionTutorialDone)
        {
            _metagameHandlerClient.FinishLegionTutorial();
        }
    }

    public void UpdateLeagueTutorialDone()
    {
        if (_userProfile.LeagueTutorialDone)
        {
            _metagameHandlerClient.FinishLeagueTutorial();
        }
    } 

    public void UpdateChestsTutorialDone()
    {
        if (_userProfile.ChestsTutorialDone)
        {
            _metagameHandlerClient.FinishChestsTutorial();
        }
    }

    public void UpdatePowerUpsTutorialDone()
    {
        if (_userProfile.PowerUpsTutorialDone)
        {
            _metagameHandlerClient.FinishPowerUpsTutorial();
        }
    }

    /// <summary>
    /// Reported only once the stored value reaches 5.
    /// </summary>
    public void UpdateLevelClanTutorialDone()
    {
        if (_userProfile.LastLevelClanTutorialDone >= 5)
        {
            _metagameHandlerClient.UpdateLevelClanTutorialDone();
        }
    }

    public void UpdateViewPurchaseReward()
    {
        if (_userProfile.ViewPurchaseRewardDone)
        {
            _metagameHandlerClient.ViewPurchaseReward();
        }
    }

    void UpdateBattleStatsChanged()
    {
        Analytics.BattleStatsChanged();
    }

    public Task<XmasEventBigReward> CollectXmasBigRewardInternal()
    {
        return _metagameHandlerClient.CollectXmasBigReward();
    }

    public Task<XmasEvent> GetXmasEventInternal()
    {
        return _metagameHandlerClient.GetXmasEvent();
    }

    public Task<CheckInEvent> GetCheckInRewardsInternal()
    {
        return _metagameHandlerClient.GetCheckInRewards();
    }

    public Task<UserProfile> GetPublicUserProfileInternal(UniqueId userId)
    {
        return _metagameHandlerClient.GetPublicUserProfile(userId);
    }

    public Task<RankingWrapper> GetPlayerLeagueInternal(string leagueId, int start, int end)
    {
        return _metagameHandlerClient.GetPlayerLeague(leagueId, start, end);
    }

    public Task<RankingWrapper> GetWeeklyTournamentInternal(int start, int end, int week)
    {
        return _metagameHandlerClient.GetWeeklyTournament(start, end, week);
    }

    public Task<RankingWrapper> GetBestPlayersInternal(int start, int end)
    {
        return _metagameHandlerClient.GetBestPlayers(start, end);
    }

    public Task<RankingWrapper.UserInRank> GetPlayerInLeagueInternal(string leagueId)
    {
        return _metagameHandlerClient.GetPlayerInLeague(leagueId);
    }

    public Task<RankingWrapper.UserInRank> GetPlayerInWeeklyTournamentInternal(int week)
    {
        return _metagameHandlerClient.GetPlayerInWeeklyTournament(week);
    }

    public Task<RankingWrapper.UserInRank> GetPlayerInBestPlayersInternal()
    {
        return _metagameHandlerClient.GetPlayerInBestPlayers();
    }

    public Task<RankingWrapper.PlayerInfosInRank> GetPlayersInfosRankingInternal(string[] publicIds)
    {
        return _metagameHandlerClient.GetPlayersInfosRanking(publicIds);
    }

    public Task<RankingWrapper.LegionInfos> GetTopLegionsInternal(int numberOfClans)
    {
        return _metagameHandlerClient.GetTopLegions(numberOfClans);
    }

    public Task<ClanWrapper.ClanWarResults> GetLastClanWarsResultsInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.GetLastClanWarsResults(clanId);
    }

    public Task<RankingWrapper.LegionInfoInRank> GetPlayerLegionInBestLegionsInternal(string clanId)
    {
        return _metagameHandlerClient.GetPlayerLegionInBestLegions(clanId);
    }

    public Task<RankingWrapper.LegionsExtraInfos> GetLegionsInfosRankingInternal(string[] clanIds)
    {
        return _metagameHandlerClient.GetLegionsInfosRanking(clanIds);
    }
	
    public Task<ClanWrapper.CreatedClan> CreateClanInternal(MetagameHandlerClient.ClanArguments arguments)
    {
        return _metagameHandlerClient.CreateClan(arguments);
    }

    public Task UpdateClanInternal(MetagameHandlerClient.ClanArguments arguments)
    {
        return _metagameHandlerClient.UpdateClan(arguments);
    }

    public Task<ClanWrapper.UserClan> GetUserClansInternal()
    {
        return _metagameHandlerClient.GetUserClans();
    }

    public Task<ClanWrapper.Clan> GetClanInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.GetClan(clanId);
    }

    public Task<ClanWrapper.SetClanWarParticipationResponse> SetClanWarParticipationInternal(UniqueId clanId, bool participate)
    {
        return _metagameHandlerClient.SetClanWarParticipation(clanId, participate);
    }

    public Task<ClanWrapper.ClanWarRewardsSummary> GetClanWarRewardsInternal()
    {
        return _metagameHandlerClient.GetClanWarRewards();
    }

    public Task<ClanWrapper.ClanWarRewards> ClaimClanWarRewardsInternal()
    {
        return _metagameHandlerClient.ClaimClanWarRewards();
    }

    public Task<ClanWrapper.ClanWarRewards> ClaimXmasRewardsInternal()
    {
        return _metagameHandlerClient.ClaimXmasRewards();
    }

    public Task<ClanWrapper.ClanWarRewards> ClaimCheckInRewardsInternal()
    {
        return _metagameHandlerClient.ClaimCheckInRewards();
    }

    public Task<ClanWrapper.ClanWarContributions> GetClanWarContributionsInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.GetClanWarContributions(clanId);
    }

    public Task<UserProfile.ClanWar> GetCurrentClanWarInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.GetCurrentClanWar(clanId);
    }

    public Task<ClanWrapper.SearchedClans> SearchClansInternal(string term)
    {
        return _metagameHandlerClient.SearchClan(term);
    }

    public Task<bool> ApplyForMembershipInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.ApplyForMembership(clanId);
    }

    public Task InviteForMembershipInternal(UniqueId clanId, UniqueId inviteeId)
    {
        return _metagameHandlerClient.InviteForMembership(clanId, inviteeId);
    }

    public Task ApproveOrDenyMembershipApplicationInternal(UniqueId clanId, UniqueId applicantId, bool approved)
    {
        return _metagameHandlerClient.ApproveOrDenyMembershipApplication(clanId, applicantId, approved);
    }

    public Task ApproveOrDenyMembershipInvitationInternal(UniqueId clanId, bool action)
    {
        return _metagameHandlerClient.ApproveOrDenyMembershipInvitation(clanId, action);
    }

    public Task PromoteOrDemoteMemberInternal(UniqueId clanId, UniqueId playerId, bool action)
    {
        return _metagameHandlerClient.PromoteOrDemoteMember(clanId, playerId, action);
    }

    public Task KickMemberInternal(UniqueId clanId, UniqueId playerId)
    {
        return _metagameHandlerClient.KickMember(clanId, playerId);
    }

    public Task LeaveClanInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.LeaveClan(clanId);
    }

    public Task<ClanWrapper.SuggestedClans> GetSuggestedClansInternal(int start, int amount)
    {
        return _metagameHandlerClient.GetSuggestedClans(start, amount);
    }

    public Task<ChestSlots> GetChestSlotsInternal()
    {
        return _metagameHandlerClient.GetChestSlots();
    }

    public Task<UserProfile.ChestSlot> StartOpeningChestInternal(int slotIndex)
    {
        return _metagameHandlerClient.StartOpeningChest(slotIndex);
    }

    public Task<ChestRewards> OpenChestInternal(int slotIndex)
    {
        return _metagameHandlerClient.OpenChest(slotIndex);
    }

    public Task<ChestRewards> OpenChestEarlierInternal(int slotIndex)
    {
        return _metagameHandlerClient.OpenChestEarlier(slotIndex);
    }

    public Task<MetagameHandlerClient.CreateFriendlyBattleResponse> CreateFriendlyBattlePartyInternal(UniqueId clanId, UniqueId modeId, UniqueId mapId)
    {
        return _metagameHandlerClient.CreateFriendlyBattleParty(clanId, modeId, mapId);
    }

    public Task<MetagameHandlerClient.JoinFriendlyBattleResponse> JoinFriendlyBattlePartyInternal(UniqueId partyId, UniqueId clanId)
    {
        return _metagameHandlerClient.JoinFriendlyBattleParty(partyId, clanId);
    }

    public Task<bool> LeaveFriendlyBattlePartyInternal(UniqueId partyId, UniqueId clanId)
    {
        return _metagameHandlerClient.LeaveFriendlyBattleParty(partyId, clanId);
    }

    public Task<bool> ReadyOnFriendlyBattlePartyInternal(UniqueId partyId)
    {
        return _metagameHandlerClient.ReadyOnFriendlyBattleParty(partyId);
    }

    public Task<bool> NotReadyOnFriendlyBattlePartyInternal(UniqueId partyId)
    {
        return _metagameHandlerClient.NotReadyOnFriendlyBattleParty(partyId);
    }

    public Task<bool> UpdatePartyEquippedPowerUpsInternal(UniqueId partyId) {
        return _metagameHandlerClient.UpdateEquippedPowerUps(partyId);
    }

    public Task SetSyncBattleParticipationInternal(bool ready) {
        return _metagameHandlerClient.SetSyncBattleParticipation(ready);
    }

    public Task<bool> JoinSyncBattleLobbyInternal() {
        return _metagameHandlerClient.JoinSyncBattleLobby();
    }

    public Task LeaveSyncBattleLobbyInternal() {
        return _metagameHandlerClient.LeaveSyncBattleLobby();
    }

    public Task<FriendlyBattleParty.Parties> GetPartiesForClanInternal(UniqueId clanId)
    {
        return _metagameHandlerClient.GetPartiesForClan(clanId);
    }

    public Task<UserTournaments> GetTournamentsInternal(UniqueId publicId)
    {
        return _metagameHandlerClient.GetTournaments(publicId);
    }

    public Task<UserTournament> EnterTournamentInternal(UniqueId publicId, UniqueId tournamentId)
    {
        return _metagameHandlerClient.EnterTournament(publicId, tournamentId);
    }

    public Task<ChestRewards> CollectTournamentRewardsInternal(UniqueId publicId, UniqueId tournamentId)
    {
        return _metagameHandlerClient.CollectTournamentRewards(publicId, tournamentId);
    }

    public Task<bool> UpdatePartyMapInternal(UniqueId partyId, UniqueId modeId, UniqueId mapId)
    {
        return _metagameHandlerClient.UpdatePartyMap(partyId, modeId, mapId);
    }

    public Task<MetagameHandlerClient.UrResponseCode> LinkFacebookAccountInternal(string socialId, string token)
    {
        return _metagameHandlerClient.LinkFacebookAccount(socialId, token);
    }

    public Task<AccountLinkData> GetUserWithFacebookIdInternal(string socialId, string token)
    {
        return _metagameHandlerClient.GetUserWithFacebookId(socialId, token);
    }

    public Task<MetagameHandlerClient.UrResponseCode> LinkGameCenterAccountInternal(string socialId, string token)
    {
        return _metagameHandlerClient.LinkGameCenterAccount(socialId, token);
    }

    public Task<AccountLinkData> GetUserWithGameCenterIdInternal(string socialId, string token)
    {
        return _metagameHandlerClient.GetUserWithGameCenterId(socialId, token);
    }

    public Task<MetagameHandlerClient.UrResponseCode> LinkGooglePlayAccountInternal(string socialId, string token)
    {
        return _metagameHandlerClient.LinkGooglePlayAccount(socialId, token);
    }

    public Task<AccountLinkData> GetUserWithGooglePlayIdInternal(string socialId, string token)
    {
        return _metagameHandlerClient.GetUserWithGooglePlayId(socialId, token);
    }

    public Task<bool> ReportAbuseInternal(UniqueId offenderPublicId, 
		MetagameHandlerClient.AbuseReason? reason = null,
		JsonObject metadata = null)
	{
		return _metagameHandlerClient.ReportAbuse(offenderPublicId, reason, metadata);
	}

	public void RefilEnergyInternal()
	{
		_metagameHandlerClient.RefilEnergy();
		_userProfile.Energy = _userProfile.MaxEnergy;
	}

	public Task<bool> OfflineMatchEndInternal(MatchEndBattleHistoryInfo userInfo)
	{
		return _metagameHandlerClient.OfflineMatchEnd(userInfo);
	}

	/// <summary>
	/// Reads the hour offset from the first three characters of the region time zone text. For
	/// example, +05 gives 300 and -03 gives -180. Empty text or a prefix that does not parse gives
	/// 0, and any minutes after the hour are not counted.
	/// </summary>
	int GetMinutesTimeZone()
	{
		int timeZone = 0;
		var timeZoneStr = BRIBEVEL.Region.TimeZone;
		if (timeZoneStr != string.Empty && int.TryParse(timeZoneStr.Substring(0,3), out timeZone))
		{
			timeZone *= 60;
		}

		return timeZone;
	}

	/// <summary>
	/// Sends the time zone offset in minutes along with the request.
	/// </summary>
	Task<VipLoginPoints> GetVipLoginPointsInternal()
	{
		return _metagameHandlerClient.GetVipLoginPoints(GetMinutesTimeZone());
	}

	Task<HcRewardCouponInfo> ClaimHcRewardCouponInternal(UniqueId rewardId)
	{
		return _metagameHandlerClient.ClaimHcRewardCoupon(rewardId);
	}

	public void OfflineMatchEndResendInternal (MatchEndBattleHistoryInfo userInfo) {
		_resendUserInfo = userInfo;
	}

	/// <summary>
	/// Sends store orders to the server as they change state. Faulted orders are ignored.
	/// </summary>
	void UpdateOnOrderStateChanged(Store.Order order)
	{
		if (order.IsFaulted)
		{
			return;
		}

		if (order.State == OrderState.PendingDelivery)
		{
			// If pack and is iap, do not perform any order on the metagame server
			// It will be performed after the iap is successful
			Analytics.ItemPurchased(order, true);
			// Only packs bought with soft or hard currency are sent from here.
			var pack = order.Buyable as BuyablePackData.Item;
			if (pack != null)
			{
				if (order.Currency != Currency.Iap)
				{
					// When the server answers, its order id is copied onto the order. If the
					// server rolled chest contents, they are applied locally through the pack's
					// first chest factory.
					_metagameHandlerClient.BuyPack(pack.Data.UniqueId, order.Currency).
						OnFinished<Task<HandlerResponses.Order>>(t =>
						{
							if (!t.IsFaulted)
							{
								order.UniqueId = t.Result.orderId;
								
								if (t.Result.chestRewards != null)
								{
									var chestFactoryData = pack.Data.ClaimablesFactories.OfType<ChestFactoryData>().FirstOrDefault();
									if (chestFactoryData != null)
									{
										HandleChestReward(chestFactoryData.ChestData, t.Result.chestRewards);
									}
								}
							}
						});
				}
			}
			else
			{
				// Other buyables send one request for each kind of claimable they contain. Every
				// answer writes its order id onto the same order, so with several claimables the
				// answer that arrives last sets the id.
				foreach (var claimable in order.Buyable.Claimables)
				{
					var tankData = claimable as TankData.Item;
					if (tankData != null)
					{
						_metagameHandlerClient.BuyTank(tankData.Data.UniqueId, order.Currency).
							OnFinished<Task<HandlerResponses.Order>>(t =>
							{
								if (!t.IsFaulted)
								{
									order.UniqueId = t.Result.orderId;
								}
							});
					}

					var patternData = claimable as TankPatternData.Item;
					if (patternData != null)
					{
						_metagameHandlerClient.BuyPattern(patternData.Data.UniqueId, order.Currency).
							OnFinished<Task<HandlerResponses.Order>>(t =>
							{
								if (!t.IsFaulted)
								{
									order.UniqueId = t.Result.orderId;
								}
							});
					}

					var decalData = claimable as TankDecalData.Item;
					if (decalData != null)
					{
						_metagameHandlerClient.BuyDecal(decalData.Data.UniqueId, order.Currency).
							OnFinished<Task<HandlerResponses.Order>>(t =>
							{
								if (!t.IsFaulted)
								{
									order.UniqueId = t.Result.orderId;
								}
							});
					}

					var upgradeData = claimable as TankData.Item.BuyablePartUpgrade;
					if (upgradeData != null)
					{
						_metagameHandlerClient.BuyTankUpgrade(upgradeData.PartUpgrade.UniqueId, order.Currency).
							OnFinished<Task<HandlerResponses.Order>>(t =>
							{
								if (!t.IsFaulted)
								{
									order.UniqueId = t.Result.orderId;
								}
							});
					}
				}
			}
		}

		// A claim is sent with the local claim time unless the buyable is auto-claimed.
		if (order.State == OrderState.Claimed)
		{
			if (!Store.GetBuyableInfo(order.Buyable).AutoClaim)
			{
				_metagameHandlerClient.ClaimOrder(order, order.ClaimedTime.Value);
			}
			Analytics.OrderClaimed(order);
		}
	}

	/// <summary>
	/// Adds the rolled currency and cards to the profile, then lets the profile record the chest
	/// opening and reports it to analytics.
	/// </summary>
	void HandleChestReward(ChestData boughtChest, ChestRewards chestRewards)
	{
		UserProfile.SoftCurrency += chestRewards.softCurrency;
		UserProfile.HardCurrency += chestRewards.hardCurrency;
		
		foreach (var card in chestRewards.cards)
		{
			UserProfile.Inventory.Add(NetworkManager.GetPowerUpCardData(card.Key).CreateItem(), card.Value.amount);
		}
		
		UserProfile.ChestOpenedHandler(boughtChest, chestRewards);
		Analytics.OpenChest(boughtChest, 0, chestRewards);
	}

	/// <summary>
	/// Name lookup for the current or target scene. For example, a battle map scene matches none of
	/// the four stored scenes and so returns Battle.
	/// </summary>
	AppState GetAppStateForSceneName(string sceneName)
	{
		if (sceneName == AssetManager.GetAssetName(_menusScene))
		{
			return AppState.Menus;
		}

        if (sceneName == AssetManager.GetAssetName(_mainScene))
        {
			return AppState.Main;
        }

        if (sceneName == AssetManager.GetAssetName(_connectionScene))
        {
			return AppState.Scene;
        }

        if(sceneName == AssetManager.GetAssetName(_arSnapshotScene))
        {
	        return AppState.Snapshot;
        }

        return AppState.Battle;
	}

	public static void GotoSnapshot()
	{
		if (Instance.ChangingScene)
		{
			return;
		}

		Instance.GotoSnapshotInternal();
	}

	/// <summary>
	/// Ignored while a scene change is in progress. Otherwise it starts the menu music and loads
	/// the menus with a fade out. forceResync makes LoadMenus reconnect even while the client is
	/// still connected.
	/// </summary>
	public static void GotoMenus(MenusScreen screen = MenusScreen.Garage, bool forceResync = false)
	{
		if (Instance.ChangingScene)
		{
			return;
		}

		PlayMenusMusic();
		Instance.GotoMenusInternal(true, screen, forceResync);
	}

	private void OnBattleSceneLoaded(PlayData data)
	{
		_loading.LoadedScene();

        if (BattleSceneLoaded != null)
        {
            BattleSceneLoaded(data);
        }
	}

	static readonly com.adjust.sdk.AdjustEvent AdjustEventBATO = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_BATTLE_0");
	static readonly com.adjust.sdk.AdjustEvent AdjustEventBATT = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_BATTLE_9");
	static readonly com.adjust.sdk.AdjustEvent AdjustEventBATH = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_BATTLE_99");
	static readonly com.adjust.sdk.AdjustEvent AdjustEventPT = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_PURCHASE");
    static readonly com.adjust.sdk.AdjustEvent AdjustEventBAT3 = new com.adjust.sdk.AdjustEvent("ADJUST_EVENT_TOKEN_BATTLE_3");

	/// <summary>
	/// Fires a tracking event only at the exact battle counts 0, 3, 9 and 99. The count is read
	/// before the battle starts, so the event for 0 is sent when the first battle loads.
	/// </summary>
	private static void SendAdjustSDKBattleEvents(int numBattles) {
		
		if(numBattles == 0){
			com.adjust.sdk.Adjust.trackEvent(AdjustEventBATO);
		}
        else if (numBattles == 3)
        {
            com.adjust.sdk.Adjust.trackEvent(AdjustEventBAT3);
        }
        else if (numBattles == 9) {
            com.adjust.sdk.Adjust.trackEvent(AdjustEventBATT);
        }
        else if (numBattles == 99)
        {
            com.adjust.sdk.Adjust.trackEvent(AdjustEventBATH);
        }
	}
	
	/// <summary>
	/// Returns null and does nothing while a scene change is in progress. Otherwise it pauses
	/// background downloads (LoadMenus turns them back on), sets the state to Battle before loading
	/// and sets up the loading screen for a 2-second load.
	/// </summary>
	public static Coroutine GotoBattle(PlayData data)
	{
		if (Instance.ChangingScene)
		{
			return null;
		}

		AssetManager.AllowBackgroundDownloads = false;

        Crashlytics.SetKeyValue("Scene", AssetManager.GetAssetName(data.PlayScene));
		SendAdjustSDKBattleEvents(App.UserProfile.Stats.Battles);
		Instance._appState = AppState.Battle;
		PlayBattleIntoMusic();
		float loadTime = 2;
		Instance._loading.SetupLoading(data, loadTime);
		return Instance.LoadSceneAsync(data.PlayScene, () => Instance.OnBattleSceneLoaded(data), null, false, true, loadTime, true);
	}
	
	/// <summary>
	/// Turns on silent connect mode before the scene loads, so the connecting screen is shown in
	/// its silent form until an error, a hide or ConnectSilent = false clears it.
	/// </summary>
	public static void GotoConnectionRequired()
	{
		PlayMenusMusic();
        ConnectSilent = true;
		Instance.GotoConnectionRequiredInternal();
	}

	Coroutine GotoSnapshotInternal()
	{
		return StartCoroutine(LoadSnapshot());
	}

	private IEnumerator LoadSnapshot()
    {
        yield return null;
    }

	Coroutine GotoMenusInternal(bool fadeOut, MenusScreen screen = MenusScreen.Garage, bool forceResync = false)
	{
		return StartCoroutine(LoadMenus(fadeOut, screen, forceResync));
	}

	/// <summary>
	/// Sets FirstConnection before loading, so the Connecting setter shows the screen without its
	/// background.
	/// </summary>
	Coroutine GotoConnectionRequiredInternal()
	{
		if (Instance.ChangingScene)
		{
			return null;
		}

        Crashlytics.SetKeyValue("Scene", AssetManager.GetAssetName(_connectionScene));
		Instance._appState = AppState.FirstConnection;
		PlayMenusMusic();
		return Instance.LoadSceneAsync(_connectionScene, null, null, false, true, 2, true);
	}

	/// <summary>
	/// The callback runs once the scene has loaded and tells the scene's ScreenManager which screen
	/// to open first. MenusLoaded fires only after the load finishes.
	/// </summary>
	private IEnumerator LoadMenus(bool fadeOut, MenusScreen screen, bool forceResync = false)
	{
        Crashlytics.SetKeyValue("Scene", AssetManager.GetAssetName(_menusScene));

		_appState = AppState.Menus;

		yield return this.LoadSceneAsync(_menusScene, () => 
		    {
			    var screenManager = Utils.FindTypeTag<ScreenManager>();
			    if (screenManager != null)
			    {
				    screenManager.AwakeScreen = screen;
			    }
		    },
		    null, 
		    false, 
		    fadeOut, 
		    0, 
		    true);

        if (MenusLoaded != null)
        {
            MenusLoaded(screen);
        }

		// Reconnects when the server link dropped, for example during a battle, or when a resync
		// was asked for, and then lets background downloads resume.
		if (!_metagameHandlerClient.IsConnected || forceResync) {
			ResyncServer();
		}

		AssetManager.AllowBackgroundDownloads = true;
	}

	private IEnumerator LoadScene(bool fadeOut, SceneAssetId scene)
	{
		// The state is set from the scene's name before loading, so listeners see the new state
		// once SceneLoaded fires.
		_appState = GetAppStateForSceneName(AssetManager.GetAssetName(scene));

		yield return this.LoadSceneAsync(scene,
										 null, 
										 null, 
										 false, 
										 fadeOut, 
										 0, 
										 true);

		if (SceneLoaded != null)
		{
			SceneLoaded(scene);
		}
	}

	/// <summary>
	/// On pause, notes the time and adds the session length so far to the saved total. On resume,
	/// reapplies the mixer snapshots and compares the time away with the threshold: with a 5-minute
	/// threshold, 400 seconds away starts a new session, while 100 seconds continues the old one.
	/// </summary>
	private void OnApplicationPause(bool paused)
	{
		if (paused)
		{
			_pauseTime = Time.realtimeSinceStartup;
            PlayerPrefs.SetFloat("TotalSessionTimes", PlayerPrefs.GetFloat("TotalSessionTimes", 0) + App.SessionLength);
		}
		else
		{
			UpdateAudioEnabled();
			UpdateMusicEnabled();

			var delta = Time.realtimeSinceStartup - _pauseTime;

			if (delta >= _pausedMinutesThreshold * 60)
			{
				_isFirstSession = false;
				StartSession();
			}
            else
            {
                // After a short pause the session length that was added to the total at pause is
                // taken back out again, because the session continues.
                PlayerPrefs.SetFloat("TotalSessionTimes", PlayerPrefs.GetFloat("TotalSessionTimes", 0) - (_pauseTime - _sessionStartTime));
            }

			// In the menus, a dropped link or more than 60 seconds away triggers a resync.
			if (State == AppState.Menus)
			{
				if(!_metagameHandlerClient.IsConnected || delta > 60) {
                    ResyncServer();
				}
			}
		}
	}

	/// <summary>
	/// IAP orders show the processing overlay, which StoreOrderCompleted closes.
	/// </summary>
	void StoreOrderAdded(Store.Order order)
	{
		Analytics.AttemptBuyProduct(order);

		if (order.Currency == Currency.Iap)
		{
			_processing.Show(_commonLocalizedTexts.ProccessingKeys.processing.GetLocalized());
		}
	}

	/// <summary>
	/// Closes the IAP processing overlay with a message for the outcome: canceled, currency not
	/// available, any other error, or done. The first successful purchase that is not a
	/// subscription marks the player as paying.
	/// </summary>
	void StoreOrderCompleted(Store.Order order)
	{
		if (order.Currency == Currency.Iap)
		{
			if (order.IsFaulted)
			{
				var le = order.Exception as OrderException;
				if (le != null && le.Error == OrderError.Canceled)
				{
					_processing.Hide(_commonLocalizedTexts.ProccessingKeys.canceled.GetLocalized(), 1);
				}
				else
				if (le != null && le.Error == OrderError.CurrencyNotAvailable)
				{
					_processing.Hide(_commonLocalizedTexts.ProccessingKeys.iapFailed.GetLocalized(), 2);
				}
				else
				{
					_processing.Hide(_commonLocalizedTexts.ProccessingKeys.error.GetLocalized(), 1);
				}
			}
			else
			{
				com.adjust.sdk.Adjust.trackEvent(AdjustEventPT);
				_processing.Hide(_commonLocalizedTexts.ProccessingKeys.done.GetLocalized(), 1);
				if (!UserProfile.Paying)
				{
					if(order.Buyable.BaseStoreInfo.IapId.Type != IapId.IapType.Subscription)
					{
						UserProfile.BecamePayingUser();
					}
					else
					{
						Debug.Log("Ignore Subscriber for paying");
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs in a task that is disposed when it finishes. It shows the processing overlay, waits for
	/// the server restore call, then asks the store to update its items.
	/// </summary>
	void RestorePurchasesInternal()
	{
		this.StartTask(DoRestorePurchases()).OnFinished(t => t.Dispose());
	}

	System.Collections.IEnumerator DoRestorePurchases()
	{
		_processing.Show(_commonLocalizedTexts.ProccessingKeys.processing.GetLocalized());

		using (var task = _metagameHandlerClient.WillRestorePurchases())
		{
			yield return task;

			Store.UpdateItems();
		}
	}

	void StoreWillUpdateItems()
	{
		_processing.Show(_commonLocalizedTexts.ProccessingKeys.processing.GetLocalized());
	}

	/// <summary>
	/// Closes the overlay with done or error and then resyncs in both cases.
	/// </summary>
	void StoreItemsUpdated(string error)
	{
		if (string.IsNullOrEmpty(error))
		{
			_processing.Hide(_commonLocalizedTexts.ProccessingKeys.done.GetLocalized(), 1);
		}
		else
		{
			_processing.Hide(_commonLocalizedTexts.ProccessingKeys.error.GetLocalized(), 1);
		}

		ResyncServer();
	}

	/// <summary>
	/// Reuses the disconnect path: outside a battle it reconnects, and during a battle it only
	/// closes the metagame link.
	/// </summary>
	public static void ResyncServer()
	{
		Instance.OnServerDisconnected();
	}

	/// <summary>
	/// A failed profile update is handled like a disconnect, so the next connect rebuilds the
	/// profile from the server.
	/// </summary>
	void OnProfileUpdateFailed()
	{
		Debug.Log("Profile update failed");
		OnServerDisconnected();
	}

	/// <summary>
	/// A kick stops any running battle client and closes the metagame link before the kick screen
	/// appears. Any other reason goes through the normal reconnect path.
	/// </summary>
	void OnServerDisconnectedEvent(MetagameHandlerClient.DisconnectReason reason, JsonObject data)
	{
		if (Singleton<App>.IsValid)
		{
			if (reason == MetagameHandlerClient.DisconnectReason.Kicked)
			{
				if (State == AppState.Battle)
				{
					NetworkManager.StopClient();
				}

				if (_metagameHandlerClient.IsConnected)
				{
					_metagameHandlerClient.Disconnect();
				}

				KickPlayer(data);
			}
			else
			{
				OnServerDisconnected();
			}
		}
	}

	/// <summary>
	/// Reads the reason text from the push data. A missing reason is logged and treated as "kick".
	/// </summary>
	void KickPlayer(JsonObject data)
	{
		var reasonObj = data["reason"];
		var reasonStr = reasonObj as string;

		if (reasonStr == null)
		{
			reasonStr = "kick";
			Debug.LogWarning("Missing kick reason!");
		}

		// Unknown reason texts keep the Kick default. For example, "account share" maps to
		// MultipleConnection, while "timeout" stays Kick.
		var reason = KickReason.Kick;

		switch (reasonStr)
		{
		case "kick":
			reason = KickReason.Kick;
			break;
		case "account share":
			reason = KickReason.MultipleConnection;
			break;
		}

		_kicked.SetReason(reason);
		Kicked = true;
	}

	/// <summary>
	/// Outside a battle, starts one ClientConnectTask only when Connecting reads 0, so a disconnect
	/// during a connect already under way does not start a second one. During a battle it only
	/// closes the metagame link; LoadMenus reconnects after the return to the menus.
	/// </summary>
	void OnServerDisconnected()
	{
		if (Singleton<App>.IsValid)
		{
			if (State != AppState.Battle)
			{
				if (Connecting == 0)
				{
					_processing.Hide(_commonLocalizedTexts.ProccessingKeys.processing.GetLocalized(), 1);
					this.StartTask(ClientConnectTask()).OnFinished(t => t.Dispose());
				}
			}
			else
			{
				if (_metagameHandlerClient.IsConnected)
				{
					_metagameHandlerClient.Disconnect();
				}
			}
		}
	}

	/// <summary>
	/// In a battle, leaves through the HUD's exit when a GameHud exists; elsewhere it resyncs
	/// directly.
	/// </summary>
	public void TryReconnectAfterKick()
	{
		if (State == AppState.Battle)
		{
			var hud = FindObjectOfType<GameHud>();

			if (hud)
			{
				hud.Exit();
			}
		}
		else
		{
			ResyncServer();
		}
	}

	/// <summary>
	/// Dispatches server pushes by route. Clan updates refresh the clan, a new game version
	/// resyncs, and the party and sync-battle routes raise the matching static events.
	/// </summary>
	void OnServerPushReceived(string route, JsonObject json)
	{
		Debug.Log("push received " + json);

		if (route == "clan.update")
		{
            UpdatePlayerClanInternal();
		}
		else if (route == "game.newVersion")
		{
			ResyncServer();
		}
		else if (route == "party.update")
		{
			if (PartyUpdated != null)
			{
				PartyUpdated(json);
			}
		}
		else if (route == "party.startBattle")
		{
			if (PartyStartBattle != null) 
			{
				PartyStartBattle(json);
			}
		}
		else if (route == "clanwar.setParticipation")
		{
			// The value is cast directly, so the push must carry a boolean.
			var participating = (bool)json["participating"];
			ClanWarParticipation = participating;
		}
		else if (route == "syncbattle.update") {
			
			ApplySyncBattleChanges(ExtensionMethods.DeserializeObject<HandlerResponses.UserProfile.ClanWarSyncBattleState>(json["action"]));

		} else if (route == "syncBattle.start") {

			if (SyncBattleStart != null) {
				SyncBattleStart(json);
			}

		} else if (route == "singleLifeBattle.ended") {
			
			// Marks the next connect as an after-battle resync so Connecting drives
			// _resyncingAfterBattle. It records which play data the battle used from the push's
			// mapId, then resyncs; the flag is cleared when Connecting is set to 0.
			IsResyncingAfterBattle = true;
			Debug.Log((ExtensionMethods.DeserializeObject<HandlerResponses.ConnectingAfterBattle>(json["action"]) != null).ToString());
			_resyncingAfterBattle.LastBattlePlayData = NetworkManager.PlayDatas.Get(ExtensionMethods.DeserializeObject<HandlerResponses.ConnectingAfterBattle>(json["action"]).mapId);
			ResyncServer();
		}

	}

	/// <summary>
	/// Merges join states by clan id: a known clan's ready flag is updated and an unknown clan is
	/// appended. For example, current [A ready=false] with changes [A ready=true, B ready=false]
	/// gives [A ready=true, B ready=false]. The lobby is replaced as a whole and ClanWarUpdated
	/// fires. Nothing happens when no clan war is loaded.
	/// </summary>
	private void ApplySyncBattleChanges(HandlerResponses.UserProfile.ClanWarSyncBattleState changes) {
		if (ClanWar == null) {
			return;
		}
		
		foreach (var change in changes.joinStates) {
			var joinState = ClanWar.syncBattle.joinStates.Find(x => x.clanId == change.clanId);
			if (joinState != null) {
				joinState.ready = change.ready;
			} else {
				ClanWar.syncBattle.joinStates.Add(change);
			}
		}

		ClanWar.syncBattle.lobby = changes.lobby;

		if (ClanWarUpdatedInternal != null) {
			ClanWarUpdatedInternal();
		}
	}

	/// <summary>
	/// Reports a watched ad with the app-clock time. If the request fails or the server answers
	/// false, the placement is queued for ClientConnectTask to grant and resend after the next
	/// connect.
	/// </summary>
	void OnWatchedAds(PlacementData id)
	{
		_metagameHandlerClient.WatchedAd(id , BRIBEVEL.AppDateTime.UtcNow).OnFinished<Task<bool>>(t =>
		{
			if (t.IsFaulted || !t.Result)
			{
				_offlineWatchedAds.Add(id);
			}
			t.Dispose();
		});
	}

	public static MetagameHandlerClient.ChatHostInfo ChatHostInfo()
	{
		return Instance.ChatHostInfoInternal();
	}

	MetagameHandlerClient.ChatHostInfo ChatHostInfoInternal()
	{
		return _metagameHandlerClient.ChatHosts;
	}

	public static bool IsMetagameConnected
	{
		get { return Instance.IsMetagameConnectedInternal(); }
	}

	bool IsMetagameConnectedInternal()
	{
		return _metagameHandlerClient.IsConnected;
	}

	/// <summary>
	/// Called from Awake and after long pauses. It resets the start time used by SessionLength and
	/// notifies SessionStarted listeners and analytics.
	/// </summary>
	void StartSession()
	{
		_sessionStartTime = Time.realtimeSinceStartup;

		if (SessionStartedInternal != null)
		{
			SessionStartedInternal();
		}

		Analytics.StartSession();
	}

	protected override void OnApplicationQuit()
	{
		base.OnApplicationQuit();
	}

	private LocalizedTextsCommon CommonLocalizedTexts
	{
		get { return _commonLocalizedTexts; }
	}
	
	public static LocalizedTextsCommon GetCommonLocalizedTexts()
	{
		return Instance.CommonLocalizedTexts;
	}

	private MetagameHandlerClient MetagameHandlerClient
	{
        get { return _metagameHandlerClient; }
	}
}
