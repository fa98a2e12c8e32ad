using System.Collections.Generic;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
///   \~English
///   data for a game mode's rules.
///   \~Spanish
///   Datos para las reglas de un modo de juego.
/// </summary>
public class ModeData : ScriptableObject, PlayerLevelData.IUnlockable, IOverridable, IUniquelyIdentified, ITitled
{
    /// \~Spanish Id única del modo
    /// \~English Unique id of the mode
    [SerializeField]
    private UniqueId _uniqueId;

    /// \~Spanish tipo de modo de juego
    /// \~English mode's game type
    [SerializeField]
    private TankNetwork.GameMode _gameMode;

    /// \~Spanish Reglas del modo de juego
    /// \~English Game ruled bay the game mode
    [SerializeField]
    private ModeRules _rules;

    /// \~Spanish Información del torneo
    /// \~English Tournament info
    [SerializeField]
    private TournamentData _tournament;

    /// \~Spanish Lista de mapas posibles para jugar el modo
    /// \~English Possible maps to play the game mode
    [SerializeField]
    private List<MapSceneData> _possibleMaps;

    /// \~Spanish Coste de energia de jugar
    /// \~English Energy cost of playing
    [SerializeField]
    private int _energyCost;

    /// \~English Level at which this mode is unlocked
    [SerializeField]
    [PlayerLevelDataPopup]
    private PlayerLevelData _unlockedLevel;

    /// \~English Tile of the mode
    [SerializeField]
    private LocalizationKey _title;

    /// \~English Tile of the goal
    [SerializeField]
    private LocalizationKey _goal;

    /// \~English Say if this mod is "battle mode" or for clwar arena
    [SerializeField]
    private bool _clanWarSyncBattle;

    [SerializeField]
    [FormerlySerializedAs("_thumb")]
    private Sprite _thumbnail;

    /// <summary>
    /// Runtime overrides live only in memory on this instance; they are never serialized, so the
    /// asset on disk keeps its authored values.
    /// </summary>
    private Overrides _overrides;

    public Sprite Thumbnail { get { return _thumbnail; } }

    public ModeRules Rules { get { return _rules; } }

    public UniqueId UniqueId { get { return _uniqueId; } }

    public TankNetwork.GameMode GameMode { get { return _gameMode; } }

    public bool IsTeam
    {
        get
        {
            return _gameMode == TankNetwork.GameMode.DeathMatch ||
                   _gameMode == TankNetwork.GameMode.Conquest ||
                   _gameMode == TankNetwork.GameMode.CaptureTheFlag ||
                   _gameMode == TankNetwork.GameMode.HardcoreDeathMatch;
        }
    }

    public string Title
    {
        get { return _title.GetLocalized(); }
    }

    public string Goal
    {
        get { return _goal.GetLocalized(); }
    }

    /// <summary>
    ///   \~English
    ///   Cost of playing in energy.
    ///   \~Spanish
    ///   Coste del modo en energía.
    /// </summary>
    public int EnergyCost
    {
        get
        {
            // An override replaces the authored cost before the premium discount, so the discount
            // also applies to overridden costs.
            var energyCost = _overrides.EnergyCost ?? _energyCost;
            if (App.UserProfile.HasVip)
            {
                // Clamped to the cost itself so the result never goes below zero, e.g. cost 3 with
                // discount 5 gives 0, and cost 8 with discount 5 gives 3.
                energyCost -= Mathf.Min(energyCost, App.UserProfileData.EnergyDiscountPerBattle);
            }
            return energyCost;
        }
        // The value stored is the cost before the discount; reading it back from a premium profile
        // can return less than what was set.
        set { _overrides.EnergyCost = value; }
    }

    /// <summary>
    ///   \~English
    ///   Player level at which the mode is unlocked.
    ///   \~Spanish
    ///   Nivel al que se desbloquea el modo.
    /// </summary>
    public PlayerLevelData UnlockedLevel
    {
        // A separate flag is needed because a null level can be a valid override, so null cannot
        // mean "not overridden".
        get { return _overrides.UnlockedLevelOverriden ? _overrides.UnlockedLevel : _unlockedLevel; }
        set
        {
            _overrides.UnlockedLevelOverriden = true;
            _overrides.UnlockedLevel = value;
        }
    }

    /// <summary>
    ///   \~English
    ///   Tournament information.
    ///   \~Spanish
    ///   Datos del torneo.
    /// </summary>
    public TournamentData Tournament
    {
        get { return _overrides.TournamentOverriden ? _overrides.Tournament : _tournament; }
        set
        {
            _overrides.TournamentOverriden = true;
            _overrides.Tournament = value;
        }
    }

    /// <summary>
    ///   \~English
    ///   Available maps for this mode.
    ///   \~Spanish
    ///   Mapas disponibles para este modo.
    /// </summary>
    public List<MapSceneData> PossibleMaps
    {
        get { return _overrides.PossibleMapsOverriden ? _overrides.PossibleMaps : _possibleMaps; }
        set
        {
            _overrides.PossibleMapsOverriden = true;
            _overrides.PossibleMaps = value;
        }
    }

    public int BattleTimeSeconds
    {
        // Overridden times take priority over the shared rules object, so changing the mode does
        // not change the rules asset.
        get { return _overrides.BattleTimeSeconds ?? _rules.BattleTimeSeconds; }
        set { _overrides.BattleTimeSeconds = value; }
    }

    public int WaitTimeSeconds
    {
        get { return _overrides.WaitTimeSeconds ?? _rules.WaitTimeSeconds; }
        set { _overrides.WaitTimeSeconds = value; }
    }

    public bool ClanWarSyncBattle { get { return _clanWarSyncBattle; } }

    /// <summary>
    ///   \~English
    ///   Gameplay rules.
    ///   \~Spanish
    ///   Reglas del modo.
    /// </summary>
    [System.Serializable]
    public class ModeRules
    {
        [SerializeField]
        private int _waitTimeSeconds;

        [SerializeField]
        private int _battleTimeSeconds = 180;

        /// <summary>
        /// The Range attribute only limits the inspector; assigning the value from code is not
        /// clamped.
        /// </summary>
        [Range(2, 4)]
        [SerializeField]
        private short _teams = 2;

        public int BattleTimeSeconds
        {
            get { return _battleTimeSeconds; }
            set { _battleTimeSeconds = value; }
        }

        public int WaitTimeSeconds
        {
            get { return _waitTimeSeconds; }
            set { _waitTimeSeconds = value; }
        }

        public short Teams { get { return _teams; } }
    }

    /// <summary>
    /// Reference-type overrides use explicit flags, while value types use nullables where null
    /// means "use the authored value".
    /// </summary>
    private struct Overrides
    {
        public int? EnergyCost;

        public PlayerLevelData UnlockedLevel;
        public TournamentData Tournament;
        public List<MapSceneData> PossibleMaps;

        public bool UnlockedLevelOverriden;
        public bool TournamentOverriden;
        public bool PossibleMapsOverriden;

        public int? BattleTimeSeconds;
        public int? WaitTimeSeconds;
    }
}
