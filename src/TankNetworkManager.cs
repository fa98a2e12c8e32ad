/*
 * Runs tank battles on Unity's NetworkManager in three roles: room server, networked client, and
 * an offline client that plays both sides locally against bots. A server turns each client's token
 * into a Client keyed by connection id, spawns its tank in OnServerAddPlayer and, on the first
 * player, starts rules, spawners and bots in InitMatch; TankFired and CheckKill settle shots and
 * kills. Fire, hit and power-up events queue in _worldEventMessageList and FixedUpdate flushes
 * them about every 0.1 s. Clients load the battle in StartMatch after the token reply and apply
 * events to tanks and HUD; NotifyTimeout ends the match for both sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SimpleJson;
using Framework;
using AssetSystem;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.Networking;

public class TankNetworkManager : NetworkManager
{
    /// <summary>
    /// Seat count for players and bots together: IsServerFull refuses joins at this many players,
    /// SpawnBots adds bots until players plus bots reach it, team modes cap each team at half of
    /// it, and with a mode wait time W the longest bot spawn interval is W / (this − 1). With 8
    /// seats and W = 21 s that is 4 per team and 3 s.
    /// </summary>
    [SerializeField]
    private int _maxPlayers = 8;
    /// <summary>
    /// Index 0 of this list is the fallback tank visual in LoadTankVisual, each entry's
    /// PrefabAssetId gets a client spawn handler, and ServerAddBot draws bot tanks from it by tier,
    /// so it must not be empty.
    /// </summary>
    [SerializeField]
    private List<TankData> _tanks;
    [SerializeField]
    private List<TankDecalData> _tankDecals;
    [SerializeField]
    private List<TankPatternData> _tankPatterns;
    [SerializeField]
    private List<PowerUpData> _powerUps;
    [SerializeField]
    private List<PowerUpCardData> _powerUpCards;
    [SerializeField]
    private List<PlayData> _playDatas;
    [SerializeField]
    private List<MapSceneData> _maps;
    [SerializeField]
    private List<ModeData> _modes;
    /// <summary>
    /// GetPlayData returns this for its own id and also for any id found nowhere else, so it serves
    /// as the fallback battle and must be assigned.
    /// </summary>
    [SerializeField]
    private PlayData _onboardingMap;
    [SerializeField]
    private PlayData _onboardingArenaMap;
    /// <summary>The play data a room server runs; none: one of the play datas (not a tournament's) at random.</summary>
    [SerializeField]
    private PlayData _serverPlayData;
    [SerializeField]
    private float _respawnTimeSeconds;
    /// <summary>
    /// Source of bot nicknames; ServerAddBot takes one name per bot through GetName.
    /// </summary>
    [SerializeField]
    private NameDatabase _fakeNames;
    /// <summary>
    /// Card that ActivateRespawnShield plays on a tank; it is applied only when OfflineMode is
    /// false.
    /// </summary>
    [SerializeField]
    private PowerUpCardData _respawnShieldData;

    /// <summary>
    /// Seconds of fixed-update time that SendWorldEvents accumulates before it flushes the queued
    /// world events.
    /// </summary>
    private readonly float _sendEventsRate = 0.1f;

    /// <summary>
    /// Team of the local tank, set when it initializes; TankInitializedClient marks tanks on this
    /// team as friendly in the HUD and CreatePowerUpIcon uses it for its friend test. None until
    /// the local tank appears.
    /// </summary>
    private TankNetwork.GameTeam _localPlayerTeam = TankNetwork.GameTeam.None;

    /// <summary>
    /// Message type ids shared by client and server handlers. A client registers handlers for
    /// ClientToken, ServerWorldEvents, ServerHitReceived, ServerHitArea, ServerKilled,
    /// BattleFinished, TankPickUpItem and ServerPowerUpHit, while the server handles ClientToken,
    /// ClientInputs, ClientInstantRespawn and ActivatePowerUpCardEvent, so both builds must agree
    /// on these numbers. ClientToken carries the request one way and the reply back.
    /// </summary>
    public static readonly short ClientInstantRespawn = 1430;
    public static readonly short ClientToken = 1440;
    public static readonly short ClientInputs = 1450;
    public static readonly short ServerHitReceived = 1460;
    public static readonly short ServerHitArea = 1470;
    public static readonly short ServerKilled = 1480;
    public static readonly short ServerWorldEvents = 1490;
    public static readonly short BattleFinished = 1500;
    public static readonly short TankPickUpItem = 1510;
    public static readonly short ActivatePowerUpCardEvent = 1520;
    public static readonly short ServerPowerUpHit = 1540;

    /// <summary>
    /// Error codes in the token reply; OnClientTokenResult treats any code above ErrorNone as a
    /// refusal, and the client itself raises ErrorLostConnection and ErrorTimout through
    /// ConnectToServerResultEvent.
    /// </summary>
    public static readonly short ErrorInvalidToken = 1;
    public static readonly short ErrorServerNotReady = 3;
    public static readonly short ErrorTimout = 4;
    public static readonly short ErrorLostConnection = 5;

    /// <summary>
    /// Left without an initializer, so it holds the default 0; success is signalled by this value
    /// and every error code must be greater than it.
    /// </summary>
    public static readonly short ErrorNone;

    /// <summary>
    /// Values of WorldEvent.eventType. OnWorldEvents matches on the literals 2, 1 and 3 rather than
    /// these names, so the numbers must stay as they are; TankKilled travels in its own KillEvent
    /// message on ServerKilled, not in the batched list.
    /// </summary>
    public const int WorldEventType_TankKilled     = 0;
    public const int WorldEventType_TankHit        = 1;
    public const int WorldEventType_TankFired      = 2;
    public const int WorldEventType_PowerUpHit      = 3;

    public float RespawnTimeSeconds {
        get { return _respawnTimeSeconds; }
        set { _respawnTimeSeconds = value; }
    }

    /// <summary>
    /// Reports the outcome of joining a server as (success, error code): true with ErrorNone after
    /// an accepted token, false with the server's code, ErrorTimout after ten seconds without a
    /// reply, or ErrorLostConnection on a disconnect or error.
    /// </summary>
    public Action<bool, short> ConnectToServerResultEvent;
    /// <summary>
    /// Raised with the target's player id and the power-up id; PowerUpHit stores that id in the
    /// event's hitArea field, which is why hitArea is what gets passed here.
    /// </summary>
    public Action<short, short> PowerUpHitEvent;

    public Dictionary<TankNetwork.GameTeam, int> TeamScores
    {
        get { return _teamScores; }
    }
    public Dictionary<int, Client> SpawnedOnServer
    {
        get { return _spawnedOnServer; }
    }
    public List<TankController> SpawnedOnClient
    {
        get { return _spawnedOnClient; }
    }
    public PlayerStatsController StatsController { get { return _playerStatsController; } }

    /// <summary>
    /// Yields tanks, then decals, patterns and power-up cards from the serialized lists; nothing is
    /// cached, so each enumeration walks the lists again.
    /// </summary>
    public IEnumerable<RankData.IUnlockable> AllRankUnlockablesData
    {
        get
        {
            foreach (var tank in _tanks)
                yield return tank;
            foreach (var decal in _tankDecals)
                yield return decal;
            foreach (var pattern in _tankPatterns)
                yield return pattern;
            foreach (var powerUpCard in _powerUpCards)
                yield return powerUpCard;
        }
    }

    public IEnumerable<PlayerLevelData.IUnlockable> AllLevelUnlockablesData
    {
        get
        {
            foreach (var mode in _modes)
                yield return mode;
        }
    }

    /// <summary>
    /// This and the six lists after it are built from the serialized list on first access, and the
    /// same list object is returned afterwards.
    /// </summary>
    private UniquelyIdentifiedList<TankData> _tanksList;
    public UniquelyIdentifiedList<TankData> Tanks
    {
        get
        {
            if (_tanksList == null) {
                _tanksList = _tanks.ToUniquelyIdentifiedList();
            }
            return _tanksList;
        }
    }

    private UniquelyIdentifiedList<TankDecalData> _tankDecalsList;
    public UniquelyIdentifiedList<TankDecalData> TankDecals
    {
        get
        {
            if (_tankDecalsList == null) {
                _tankDecalsList = _tankDecals.ToUniquelyIdentifiedList();
            }
            return _tankDecalsList;
        }
    }

    private UniquelyIdentifiedList<TankPatternData> _tankPatternsList;
    public UniquelyIdentifiedList<TankPatternData> TankPatterns
    {
        get
        {
            if (_tankPatternsList == null) {
                _tankPatternsList = _tankPatterns.ToUniquelyIdentifiedList();
            }
            return _tankPatternsList;
        }
    }

    private UniquelyIdentifiedList<PowerUpData> _powerUpsList;
    public UniquelyIdentifiedList<PowerUpData> PowerUps
    {
        get
        {
            if (_powerUpsList == null) {
                _powerUpsList = _powerUps.ToUniquelyIdentifiedList();
            }
            return _powerUpsList;
        }
    }

    private UniquelyIdentifiedList<PowerUpCardData> _powerUpCardsList;
    public UniquelyIdentifiedList<PowerUpCardData> PowerUpCards
    {
        get
        {
            if (_powerUpCardsList == null) {
                _powerUpCardsList = _powerUpCards.ToUniquelyIdentifiedList();
            }
            return _powerUpCardsList;
        }
    }

    private UniquelyIdentifiedList<PlayData> _playDataList;
    public UniquelyIdentifiedList<PlayData> PlayDatas
    {
        get
        {
            if (_playDataList == null) {
                _playDataList = _playDatas.ToUniquelyIdentifiedList();
            }
            return _playDataList;
        }
    }

    private UniquelyIdentifiedList<ModeData> _modeList;
    public UniquelyIdentifiedList<ModeData> Modes
    {
        get
        {
            if (_modeList == null) {
                _modeList = _modes.ToUniquelyIdentifiedList();
            }
            return _modeList;
        }
    }

    private UniquelyIdentifiedList<MapSceneData> _mapList;
    public UniquelyIdentifiedList<MapSceneData> Maps
    {
        get
        {
            if (_mapList == null) {
                _mapList = _maps.ToUniquelyIdentifiedList();
            }
            return _mapList;
        }
    }

    
    
    /// <summary>
    /// Set after the battle scene has loaded: from the token reply on a client, from the caller on
    /// an offline start, or freshly on a server. Its config holds the bot upgrade exponents read by
    /// ServerAddBot.
    /// </summary>
    public TankNetwork.MatchInfo MatchInfo { get; private set; }
    /// <summary>
    /// Null until a battle's rules are read; the server answers tokens with ErrorServerNotReady
    /// while it is null, and OnStopClient clears it again.
    /// </summary>
    public TankNetwork.GameRulesInfo GameRules { get; private set; }

    public bool StopRegisteringInputs  { get; set; }
    public bool SpectatorMode { get; set; }
    /// <summary>
    /// True while a StartOfflineClient match runs; cleared by OnStartClient and OnStartServer. Many
    /// server paths branch on it: no scene object spawning, no SpawnBots coroutine, no latency
    /// compensation, and kills delivered to OnKilled directly.
    /// </summary>
    public bool OfflineMode { get; set; }

    /// <summary>
    /// Party size, passed only to the analytics calls at match start and end.
    /// </summary>
    public int PartyMembers { get; set; }

    public TournamentData Tournament { get; set; }
    /// <summary>
    /// Copied from the play data's mode when a battle starts and added to each human's end-of-match
    /// record.
    /// </summary>
    public bool ClanWarSyncBattle { get; private set; }

    /// <summary>
    /// Score per team, holding a key for every GameTeam value after ResetTeamScores;
    /// UpdateServerTeamScore and NotifyTimeout read it through the indexer, which throws on a
    /// missing key, so it must be reset right after each allocation.
    /// </summary>
    Dictionary<TankNetwork.GameTeam, int> _teamScores;
    /// <summary>
    /// Tanks this side shows. A client adds tanks from SpawnHandler; offline, the player, bots and
    /// scene tanks are added here too, so the client-side handlers can find them.
    /// </summary>
    private List<TankController> _spawnedOnClient;
    /// <summary>
    /// Server-side seat table. Keys are connection ids for joined players and 100 upward for bots;
    /// offline, SetupOfflineTank and InitOfflineTank key by network player id. Values may lack a
    /// tank until OnServerAddPlayer, so readers filter on isValid.
    /// </summary>
    private Dictionary<int, Client> _spawnedOnServer;
    /// <summary>
    /// First player of the session; its league, rank and equipped tank shape the bots built by
    /// GenerateBotUserProfile and ServerAddBot.
    /// </summary>
    private Client _firstClient;
    private NetworkMessageList<TankNetwork.WorldEvent> _worldEventMessageList;
    private float _sendElapsedTime;
    /// <summary>
    /// Next network player id; both profile generators hand out its current value and then
    /// increment it, so the first tank gets 0. ResetSession does not reset it.
    /// </summary>
    private short _totalJoined;
    private GameHud _gameHud;
    /// <summary>
    /// Bot count. ServerRemoveBot relies on bots holding keys 100 to 100 + _numBots − 1 in
    /// _spawnedOnServer.
    /// </summary>
    private int _numBots;
    /// <summary>
    /// UTC time of the last application pause, compared on resume by OnApplicationPause.
    /// </summary>
    private DateTime _pauseTime;
    private LootSpawner _lootSpawner;
    private ItemsSpawner _itemSpawner;
    private ConquestController _conquestController;
    private PlayerStatsController _playerStatsController;
    private GameStatus _gameStatus;
    private InGamePowerUpCardController _inGamePowerUpCardController;
    
    /// <summary>
    /// Set when the server has reported the match result and cleared by InitMatch;
    /// CheckIfStatsController does nothing while it is set, so a result is not reported twice.
    /// </summary>
    private bool _isMatchOver = false;
    /// <summary>
    /// Mode wait time taken when the first player joins; SpawnBots spreads bot arrivals over it.
    /// </summary>
    private float _waitTimeSeconds = 0f;

    private void Awake()
    {
        
    }

    /// <summary>
    /// Spawn candidates found in the loaded scene; SelectSpawnPoint chooses among them.
    /// </summary>
    private List<TankSpawnPoint> _spawnPoints;

    /// <summary>
    /// Starts a battle with no server: both the client and the server collections are created,
    /// because this one process spawns, simulates and displays every tank. _teamScores must exist
    /// before ResetTeamScores fills it.
    /// </summary>
    public void StartOfflineClient(TankNetwork.MatchInfo matchInfo)
    {
        OfflineMode = true;

        _spawnedOnClient = new List<TankController>(8);
        _spawnedOnServer = new Dictionary<int, Client>(8);
        _worldEventMessageList = new NetworkMessageList<TankNetwork.WorldEvent>();
        _teamScores = new Dictionary<TankNetwork.GameTeam, int>();
        ResetTeamScores();
        
        StartCoroutine(StartOfflineMatch(matchInfo));
    }

    /// <summary>
    /// Loads the battle for an offline match and, unless the scene is a scripted one with SceneTank
    /// objects, builds the player's tank, activates scene network objects, starts the match and
    /// adds seven bots.
    /// </summary>
    private IEnumerator StartOfflineMatch(TankNetwork.MatchInfo matchInfo) {
        var playData = GetPlayData(matchInfo.playDataId);

        // When the join window is open it gets a second, then the chosen map, and the load waits
        // until it reports its sorting finished.
        var joinMatch = FindObjectOfType<JoinMatchWindow>();
        if (joinMatch != null) {
            yield return new WaitForSeconds(1f);
            joinMatch.ChosenMap = playData.MapSceneId;
            while(!joinMatch.FinishedSorting)
                yield return null;
        }
        
        yield return App.GotoBattle(playData);
        
        MatchInfo = matchInfo;
        MatchInfo.config = new TankNetwork.MatchInfo.Config();
        // ServerAddBot uses exp = Max(botsUpgradesExpMax − tank tier, botsUpgradesExpMin); with
        // these values a tier 1 tank gives Max(1.5, 5.5) = 5.5, and a higher exponent pushes bot
        // part levels down.
        MatchInfo.config.botsUpgradesExpMin = 5.5f;
        MatchInfo.config.botsUpgradesExpMax = 2.5f;

        _gameHud = Utils.FindTypeTag<GameHud>();
        GameRules = playData.GetGameRulesInfo();
        _gameHud.SetGameRules(GameRules);
        if (!string.IsNullOrEmpty(playData.BattleObjectiveMessage)) {
            _gameHud.ShowAccolade(AccoladesManager.KillAccolades.BattleObjective, 0, playData.BattleObjectiveMessage);
        }

        Debug.Log("Game Rules: time: " + GameRules.TimeSeconds + " mode: " + GameRules.Mode);
        
        // True when the scene holds SceneTank objects; those tanks are set up here, and the
        // coroutine then stops before any player tank, bots or game time appear.
        var staticBattle = InitSceneTanks();

        _spawnPoints = new List<TankSpawnPoint>();
        var spawns = FindObjectsOfType<TankSpawnPoint>();
        foreach (var item in spawns)
            _spawnPoints.Add(item);

        if (staticBattle)
            yield break;

        _gameHud.ShowGameTime();
        // The player's own offline tank is built through the bot profile path, with the player's
        // nickname, tank and flag; SetupOfflineTank with isBot false then attaches the real
        // account ids.
        var botProfile = GenerateBotUserProfile(App.UserProfile.Nickname, App.UserProfile.EquippedTank, App.UserProfile.CountryFlag);
        var controller = InstantiateTank(botProfile);
        SetupOfflineTank(controller, false);
        controller.OfflineLocalPlayer = true;
        // Assigned before any bot is added, since GenerateBotUserProfile and ServerAddBot read the
        // player's league, rank and tank tier from it. The key is the tank's player id, the same
        // key SetupOfflineTank used.
        _firstClient = _spawnedOnServer[controller.UserId];

        // No server spawns scene network objects offline, so they are activated here before
        // InitMatch looks them up.
        SpawnAllNetworkOffline();

        // InitMatch does not start SpawnBots offline, so the bots come from the fixed calls below:
        // seven, for eight tanks with the player.
        InitMatch();

        ServerAddBot();
        ServerAddBot();
        ServerAddBot();

        ServerAddBot();
        ServerAddBot();
        ServerAddBot();

        ServerAddBot();

        _gameHud.BattleLogStatus(_spawnedOnClient);

        // Runs for the rest of the match and adjusts the offline bots' difficulty from the
        // player's kills and deaths.
        StartCoroutine(SwitchBotsDificult(controller));
    }

    /// <summary>
    /// Activates scene objects that carry a NetworkIdentity, standing in for server spawning.
    /// FindObjectsOfTypeAll also returns inactive objects and loaded assets, so entries with either
    /// of the two listed hide flags or with no scene id are skipped.
    /// </summary>
    private void SpawnAllNetworkOffline() {

        NetworkIdentity[] haos = Resources.FindObjectsOfTypeAll<NetworkIdentity>();
        foreach (var identity in haos) {

            if (identity.gameObject.hideFlags == HideFlags.NotEditable || identity.gameObject.hideFlags == HideFlags.HideAndDontSave)
                continue;

            if (identity.sceneId.IsEmpty())
                continue;

            if (LogFilter.logDebug) {
                Debug.Log("SpawnObjects sceneId:" + identity.sceneId +" name:" + identity.gameObject.name);
            }

            identity.gameObject.SetActive(true);

        }
    }

    /// <summary>
    /// Records an offline tank as a Client keyed by its player id and adds it to the client list.
    /// Bots, or any tank when no profile is loaded, get empty account ids. The handler is removed
    /// before it is added so a tank passed here twice is not initialized twice. The real visual is
    /// then loaded in the background.
    /// </summary>
    private void SetupOfflineTank(TankController controller, bool isBot) {
        var userId = !isBot && App.UserProfile != null ? App.UserProfile.Id : UniqueId.Empty;
        var publicId = !isBot && App.UserProfile != null ? App.UserProfile.PublicId : UniqueId.Empty;
        _spawnedOnServer[controller.UserId] = new Client(controller.UserProfile, userId, publicId, controller, isBot, TankNetwork.GameTeam.None);
        controller.EventInitialized -= TankInitializedClient;
        controller.EventInitialized += TankInitializedClient;
        _spawnedOnClient.Add(controller);
        this.StartTask(LoadTankVisual(controller.transform.position, controller, controller.Tank.Data));
    }

    /// <summary>
    /// Prepares a tank placed in the scene: a Client with empty ids and isBot false, a generated
    /// profile with the scene name and the first flag of the Other continent, full energy and
    /// reload, the given team and visual. Handlers are attached before the object is activated, so
    /// its initialization reaches them.
    /// </summary>
    private void InitOfflineTank(TankController controller, TankData.Item tank, TankNetwork.GameTeam team, string name, bool hideEnergyBar, ITankVisual visual)
    {
        var connection = GenerateBotUserProfile(name, tank, App.Flags.OfContinent(FlagData.Continent.Other).First());

        _spawnedOnServer[connection.PlayerId] = new Client(connection, UniqueId.Empty, UniqueId.Empty, controller, false, TankNetwork.GameTeam.None);
        controller.Tank = tank;
        controller.EventFired += TankFired;
        controller.UserProfile = connection;
        controller.Energy = tank.TotalEnergy;
        controller.ReloadPercent = 1f;
        controller.Team = team;
        _spawnedOnClient.Add(controller);

        controller.EventInitialized += TankInitializedClient;
        controller.SetVisual(visual);
        
        if (hideEnergyBar)
            controller.EventInitialized += (t) => _gameHud.HideEnergyBar(t.UserId);

        controller.gameObject.SetActive(true);
    }

    private bool InitSceneTanks()
    {
        var sceneTanks = Resources.FindObjectsOfTypeAll<SceneTank>();
        foreach (var tank in sceneTanks)
            InitOfflineTank(tank.GetComponent<TankController>(), tank.TankData.CreateItem(), tank.Team, tank.Name, tank.HideEnergybar, tank.Visual);
        // Reports whether the scene is a scripted battle.
        return sceneTanks.Length > 0;
    }

    /// <summary>
    /// Applies one difficulty to the AIControllerClient of each valid bot in the seat table; bots
    /// without that component are left as they are.
    /// </summary>
    private void SetAllOfflineBotsDificult(AIControllerClient.Dificult dificult)
    {
        Debug.Log("SetAllOfflineBotsDificult " + dificult);
        var otherBots = _spawnedOnServer.Where(kv => kv.Value != null && kv.Value.isValid && kv.Value.IsBot).Select(kv => kv.Value.TankController);
        if (otherBots != null) {
            foreach (var bot in otherBots) {
                var aiController = bot.gameObject.GetComponent<AIControllerClient>();
                if (aiController) {
                    aiController.SetDificult(dificult);
                }
            }
        }
    }

    /// <summary>
    /// Starts bots at Dummy, then polls once a frame: each new kill by the player raises them to
    /// Easy and each new death drops them back to Dummy. If both change in the same frame the death
    /// check runs second, so the bots end at Dummy. The loop ends only when the coroutine is
    /// stopped.
    /// </summary>
    private IEnumerator SwitchBotsDificult (TankController tc) 
    {

        SetAllOfflineBotsDificult(AIControllerClient.Dificult.Dummy);
        var kills = tc.UserProfile.Kills;
        var deaths = tc.UserProfile.Deaths;
        for (;;)
        {
            if (tc.UserProfile.Kills > kills) {
                SetAllOfflineBotsDificult(AIControllerClient.Dificult.Easy);
                kills = tc.UserProfile.Kills;
            }

            if (tc.UserProfile.Deaths > deaths) {
                SetAllOfflineBotsDificult(AIControllerClient.Dificult.Dummy);
                deaths = tc.UserProfile.Deaths;
            }

            yield return null;
        }
    }

    #region Client
    /// <summary>
    /// Client start: registers the message handlers, creates the client-side tank list and team
    /// scores, and registers a spawn handler per tank prefab so the client builds tanks itself.
    /// ConnectionTimeout fires after ten seconds unless the token reply, a disconnect or an error
    /// cancels it first.
    /// </summary>
    public override void OnStartClient(NetworkClient client)
    {
        OfflineMode = false;
        client.RegisterHandler(ClientToken, OnClientTokenResult);
        client.RegisterHandler(ServerWorldEvents, OnWorldEvents);
        client.RegisterHandler(ServerHitReceived, OnHitReceived);
        client.RegisterHandler(ServerHitArea, OnShotHit);
        client.RegisterHandler(ServerKilled, OnKilled);
        client.RegisterHandler(BattleFinished, OnBattleFinished);
        client.RegisterHandler(TankPickUpItem, OnTankLoot);
        client.RegisterHandler(ServerPowerUpHit, OnPowerUpHit);

        _spawnedOnClient = new List<TankController>(8);
        _teamScores = new Dictionary<TankNetwork.GameTeam, int>();
        ResetTeamScores();
        
        foreach (var currentTank in _tanks)
            ClientScene.RegisterSpawnHandler(currentTank.PrefabAssetId, SpawnHandler, UnspawnHandler);

        // Invoked by method name, so renaming ConnectionTimeout also needs the CancelInvoke
        // strings changed.
        Invoke("ConnectionTimeout", 10f);
    }

    public override void OnStopClient() {
        base.OnStopClient();
        GameRules = null;
    }

    /// <summary>
    /// Builds a tank the server spawned: finds the TankData by asset id, starts it with a
    /// ServerTankVisual placeholder and hooks TankInitializedClient, then replaces the visual once
    /// LoadTankVisual has loaded it.
    /// </summary>
    private GameObject SpawnHandler(Vector3 position, NetworkHash128 assetId)
    {
        var tank = _tanks.Find(t => t.PrefabAssetId.Equals(assetId));
        var tankGO = Instantiate(tank.Prefab, position, Quaternion.identity);
        var playerController = tankGO.GetComponent<TankController>();

        playerController.SetVisual(new ServerTankVisual());
        playerController.EventInitialized += TankInitializedClient;
        _spawnedOnClient.Add(playerController);

        this.StartTask(LoadTankVisual(position, playerController, tank));
        
        return tankGO;
    }

    /// <summary>
    /// Chooses the visual to load: if the tank's own visual bundle is not available locally, the
    /// first tank's visual is used at once rather than waiting on a download. If the chosen load
    /// still faults, another load of the first tank's visual is started.
    /// </summary>
    IEnumerator LoadTankVisual(Vector3 position, TankController playerTank, TankData tank)
    {
        var downloadNeeded = !AssetManager.AreAssetIdsAvailable(tank.PrefabVisual);
        var tankVisualAssetId = downloadNeeded ? _tanks[0].PrefabVisual : tank.PrefabVisual;
        using (var loadTask = this.StartTask(LoadTankVisual(position, playerTank, tankVisualAssetId))) {
            yield return loadTask;
            if (loadTask.IsFaulted) {
                this.StartTask(LoadTankVisual(position, playerTank, _tanks[0].PrefabVisual));
            }
        }
    }

    /// <summary>
    /// Loads the asset bundle and then the visual prefab; a fault in either step is rethrown so the
    /// calling task sees IsFaulted and falls back. The tank may be destroyed while loading, in
    /// which case Unity's null check on playerTank skips the setup.
    /// </summary>
    IEnumerator LoadTankVisual(Vector3 position, TankController playerTank, GameObjectId assetId)
    {
        using (var tankDownloadTask = AssetManager.LoadBundlesTask(assetId)) {
            yield return tankDownloadTask;
            if (!tankDownloadTask.IsFaulted) {
                using (var tankLoadTask = tankDownloadTask.LoadAssetTask(assetId)) {
                    yield return tankLoadTask;
                    if (!tankLoadTask.IsFaulted) {
                        if(playerTank) {
                            var tankVisualGO = (GameObject)Instantiate(tankLoadTask.Asset, position, Quaternion.identity);
                            ITankVisual tankVisual = tankVisualGO.GetComponent<TankClientVisual>();

                            playerTank.SetVisual(tankVisual);
                            tankVisual.InstantSync();
                            playerTank.CameraFollowLocalPlayer();
                            playerTank.ApplyCustoms();
                        }
                    } else {
                        tankLoadTask.Rethrow();
                    }
                }
            } else {
                tankDownloadTask.Rethrow();
            }
        }
    }

    /// <summary>
    /// Unspawn callback and manual removal: only tanks still in the list are removed and logged as
    /// having left, but the object is destroyed either way.
    /// </summary>
    void UnspawnHandler(GameObject spawned)
    {
        var tankController = spawned.GetComponent<TankController>();
        if (_spawnedOnClient.Contains(tankController))
        {
            _spawnedOnClient.Remove(tankController);
            _gameHud.BattleLogJoinedLeft(tankController, false);
        }
        Destroy(spawned);
    }

    public void ForceUnspawn(GameObject spawned) {
        UnspawnHandler(spawned);
    }

    /// <summary>
    /// Offline the local tank's respawn wait is skipped directly; online the server is asked,
    /// sending the public id it checks against the connection's seat. Tanks marked DontRespawn are
    /// not affected.
    /// </summary>
    public void SendServerInstantRespawn()
    {
        if(OfflineMode)
        {
            TankController playerTank = _spawnedOnClient.Find(tc => tc.IsOfflineLocalPlayer);
            if (playerTank != null && !playerTank.DontRespawn)
            {
                playerTank.InstantRespawnTime();
            }
        }
        else
        {
            TankController playerTank = _spawnedOnClient.Find(tc => tc.isLocalPlayer);
            if (playerTank != null && !playerTank.DontRespawn)
            {
                ClientScene.readyConnection.Send(ClientInstantRespawn , new NetworkUniqueIdMessage(App.UserProfile.PublicId));
            }
        }
    }

    /// <summary>
    /// Adds score to a team only when gameMode is the current mode. Every call in this class passes
    /// DeathMatch, so team totals move only in DeathMatch battles.
    /// </summary>
    public void UpdateServerTeamScore(TankNetwork.GameMode gameMode, TankNetwork.GameTeam gameTeam, int score)
    {
        if (_teamScores != null && gameMode == GameRules.Mode) {
            _teamScores[gameTeam] = _teamScores[gameTeam] + score;
        }
    }

    /// <summary>
    /// Adds to a tank's own score; called for kills, assists and survival bonuses.
    /// </summary>
    public void UpdatePlayerServerTeamScore(TankController controller, int score)
    {
        Debug.Log("UpdatePlayerServerTeamScore " + controller.UserProfile.Nickname + " " + score);
        controller.UserProfile.Score += score;
    }

    /// <summary>
    /// Sends the public id as the join token. The base connect handling is not run, so
    /// ClientScene.Ready and AddPlayer wait until StartMatch has loaded the battle.
    /// </summary>
    public override void OnClientConnect(NetworkConnection conn)
    {
        conn.Send(ClientToken, new NetworkUniqueIdMessage(App.UserProfile.PublicId));
        Debug.Log("send token");
    }

    /// <summary>
    /// A disconnect reports ErrorLostConnection to listeners; the pending timeout is cancelled so
    /// it does not report a second failure.
    /// </summary>
    public override void OnClientDisconnect(NetworkConnection conn)
    {
        base.OnClientDisconnect(conn);
        CancelInvoke("ConnectionTimeout");
        if (ConnectToServerResultEvent != null)
        {   
            ConnectToServerResultEvent(false, ErrorLostConnection);
        }
        Analytics.OnClientDisconnect();
    }

    public override void OnClientError(NetworkConnection conn, int errorCode)
    {
        base.OnClientError(conn, errorCode);
        CancelInvoke("ConnectionTimeout");
        if (ConnectToServerResultEvent != null)
        {
            ConnectToServerResultEvent(false, ErrorLostConnection);
        }
        Analytics.OnClientError();
    }

    /// <summary>
    /// Fires when no token reply arrived in ten seconds: stops the client and reports ErrorTimout.
    /// </summary>
    void ConnectionTimeout()
    {
        StopClient();
        if (ConnectToServerResultEvent != null)
        {
            ConnectToServerResultEvent(false, ErrorTimout);
        }
        Analytics.ConnectionTimeout();
    }

    /// <summary>
    /// Handles the server's token reply. Any code above ErrorNone stops the client and reports that
    /// code; success reports true and loads the match the reply describes, using this connection
    /// for ClientScene.Ready.
    /// </summary>
    void OnClientTokenResult(NetworkMessage netMsg)
    {
        var response = netMsg.ReadMessage<NetworkResponseMessage<TankNetwork.ConnectionResponse>>();
        CancelInvoke("ConnectionTimeout");
        if (response.ErrorCode > ErrorNone)
        {
            StopClient();
            if (ConnectToServerResultEvent != null)
            {
                ConnectToServerResultEvent(false, response.ErrorCode);
            }
            Debug.Log("Error " + response.ErrorCode);
            Analytics.StartMatchError(response.ErrorCode.ToString());
        }
        else
        {
            if (ConnectToServerResultEvent != null)
            {
                ConnectToServerResultEvent(true, ErrorNone);
            }
            
            StartCoroutine(StartMatch(response.Data.MatchInfo, netMsg.conn));
        }
    }

    /// <summary>
    /// Resolves a play data id: the two onboarding entries first, then the play data list. An
    /// unknown id yields the onboarding map, so callers get a battle to load rather than null.
    /// </summary>
    private PlayData GetPlayData(UniqueId playDataId)
    {
        if (playDataId == _onboardingMap.UniqueId)
            return _onboardingMap;
        if (playDataId == _onboardingArenaMap.UniqueId)
            return _onboardingArenaMap;

        var playData = _playDatas.Find(x => x.UniqueId == playDataId);
        if(playData == null)
        {
            return _onboardingMap;
        }
        
        return playData;
    }
    
    /// <summary>
    /// Loads the battle named by the server, looks up the HUD and the mode controllers, copies
    /// tournament and clan war flags, then signals ready. Readiness comes after the scene loads, so
    /// server spawns arrive into the battle scene.
    /// </summary>
    IEnumerator StartMatch(TankNetwork.MatchInfo info, NetworkConnection conn)
    {
        var playData = GetPlayData(info.playDataId);

        yield return App.GotoBattle(playData);
        
        MatchInfo = info;
        do {
            _gameHud = Utils.FindTypeTag<GameHud>();
        } while (_gameHud == null);

        GameRules = playData.GetGameRulesInfo();

        if (GameRules.Mode == TankNetwork.GameMode.Conquest) {
            _conquestController = Utils.FindTypeTag<ConquestController>();
            _conquestController.InitClient(this);
        }

        if (GameRules.Mode == TankNetwork.GameMode.CaptureTheFlag) {
            var captureTheFlagController = Utils.FindTypeTag<CaptureTheFlagController>();
            captureTheFlagController.ActivateClient();
        }

        Tournament = playData.Mode.Tournament;

        ClanWarSyncBattle = playData.Mode.ClanWarSyncBattle;

        // Counts a started match against the player's tournament entry.
        if (Tournament != null) {
            var matchesStarted = App.UserProfile.Tournaments.tournaments.Find(x => x.tournamentId == Tournament.UniqueId);
            // A missing tournament entry in the profile leaves nothing to count.
            if (matchesStarted != null)
                matchesStarted.matchesStarted++;
        }
        
        // Only modes with a wait time show the waiting panel.
        if(playData.Mode.WaitTimeSeconds > 0)
        {
            _gameHud.SetUpWaitingPanel(playData.Mode);
        }

        _inGamePowerUpCardController = Utils.FindTypeTag<InGamePowerUpCardController>();
        _gameHud.SetGameRules(GameRules);
        _gameHud.BattleLogStatus(_spawnedOnClient);
        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.BattleObjective, 0, PlayDatas.Get(MatchInfo.playDataId).BattleObjectiveMessage);

        // Non-spectators then request a player with controller id 0, which reaches
        // OnServerAddPlayer on the server.
        ClientScene.Ready(conn);
        
        if (SpectatorMode)
        {
            FindObjectOfType<SpectatorController>().InitSpectator();
        }
        else
        {
            ClientScene.AddPlayer(0);
        }

        Debug.Log("Game Rules: time: " + GameRules.TimeSeconds + " mode: " + GameRules.Mode);
    }
    #endregion

    /// <summary>
    /// Returns a random point on the ground plane inside the conquest area, or the origin when
    /// there is no conquest controller. The radius is half the area's x scale: a scale of 20 gives
    /// points up to 10 units from its centre, at height 0.
    /// </summary>
    public Vector3 GetConquestAreaRandomPos()
    {
        if(_conquestController)
        {
            var pos = _conquestController.transform.position;
            pos.y = 0f;
            var radius = _conquestController.transform.localScale.x * 0.5f;
            var randomPos = UnityEngine.Random.insideUnitSphere;
            randomPos.y = 0f;
            randomPos *= radius;

            return pos + randomPos;
        }

        return Vector3.zero;
    }

    /// <summary>
    /// Builds one end-of-match record from a live Client. Bots get only flag, rank and nickname
    /// plus the common fields below; humans get full stats. KillsScore removes the score-pack
    /// share: score 350 with 2 score packs at a league drop score of 50 gives 350 − 100 = 250.
    /// </summary>
    TankNetwork.MatchEndBattleHistoryInfo GenerateUserInfo(Client c, int rank, TankNetwork.GameTeam victoryTeam, short winnerId, List<short> chestIds) {
        c.UserProfile.DistanceDriven = Mathf.RoundToInt(c.TankController.DistanceDriven);
        var scorePackScore = c.TankController.nScorePack * c.TankController.UserProfile.Profile.League.RewardDropScore;

        TankNetwork.MatchEndBattleHistoryInfo result;

        if (c.IsBot) {

            result = new TankNetwork.MatchEndBotInfo {
                FlagId = c.UserProfile.CountryFlag.UniqueId,
                RankId = c.UserProfile.Rank.UniqueId,
                Nickname = c.UserProfile.Nickname
            };

        } else {
            
            // Victory is team membership in team modes and being winnerId otherwise. GainedChest
            // is false when chestIds is null, as for offline matches, and otherwise means the
            // winning team or a place in chestIds. EpicPowerupsUsed counts Legendary cards.
            var userInfo = new TankNetwork.MatchEndUserInfo {
                KillsScore = c.UserProfile.Score - scorePackScore,
                ShotsFired = c.UserProfile.ShotsFired,
                ShotsHit = c.UserProfile.ShotsHit,
                DistanceDriven = c.UserProfile.DistanceDriven,
                Victory = (GameRules.isTeams && c.TankController.Team == victoryTeam) || (!GameRules.isTeams && c.TankController.UserId == winnerId),
                SoftPacks = c.TankController.nSoftPacks,
                HardPacks = c.TankController.nHardPacks,
                ScorePacks = c.TankController.nScorePack,
                GasPacks = c.TankController.nGasPack,
                DropsTotal = c.TankController.nDropsTotal,
                CommonPowerupsUsed = c.TankController.UsedCards.Where(k => k != null && k.CardRarity == PowerUpCardData.Rarity.Common).Count(),
                RarePowerupsUsed = c.TankController.UsedCards.Where(k => k != null && k.CardRarity == PowerUpCardData.Rarity.Rare).Count(),
                EpicPowerupsUsed = c.TankController.UsedCards.Where(k => k != null && k.CardRarity == PowerUpCardData.Rarity.Legendary).Count(),
                
                HasFirstKill = c.UserProfile.HasFirstKill,
                DamageInflicted = c.UserProfile.DamageInflicted,
                HitsAtEnemyRear = c.UserProfile.HitsAtEnemyRear,
                MaxComboMultiplier = c.TankController.MaxComboMultiplier,
                FFABattlePlayed = !GameRules.isTeams,
                TeamBattlePlayed = GameRules.isTeams,
                ConquestBattlePlayed =  GameRules.Mode == TankNetwork.GameMode.Conquest,
                GainedChest = chestIds == null ? false : (GameRules.isTeams && c.TankController.Team == victoryTeam) || chestIds.Contains(c.TankController.UserId),
                Tournament = Tournament,
                ClanWarSyncBattle = ClanWarSyncBattle
            };
            // A tournament battle counts as won exactly when it earned a chest.
            userInfo.WinTournamentBattle = userInfo.Tournament != null && userInfo.GainedChest;
            result = userInfo;
        }
        
        result.UserId = c.UserId;
        result.UserPublicId = c.UserPublicId;
        result.BattlefieldRank = rank;
        result.Kills = c.UserProfile.Kills;
        result.Deaths = c.UserProfile.Deaths;
        result.BattleHistoryScore = c.UserProfile.Score;
        // FFA records carry team None whatever team the tank holds.
        result.Team = (int)(GameRules.isTeams ? c.TankController.Team : TankNetwork.GameTeam.None);
        result.IsBot = c.IsBot;
       
        return result;
    }

    /// <summary>
    /// Same record built from a PlayerStatsController entry, used when InitMatch created one for
    /// LastManStanding or HardcoreDeathMatch. It fills the common fields, taking tank values from
    /// tankControllerStats; card counts and the conquest and clan war flags are not set in this
    /// version.
    /// </summary>
    TankNetwork.MatchEndBattleHistoryInfo GenerateUserInfo(PlayerStatsController.PlayerStats c, int rank, TankNetwork.GameTeam victoryTeam, short winnerId, List<short> chestIds) {

        c.userProfile.DistanceDriven = Mathf.RoundToInt(c.tankControllerStats.distanceDriven);
        var scorePackScore = c.tankControllerStats.nScorePack * c.userProfile.Profile.League.RewardDropScore;

        TankNetwork.MatchEndBattleHistoryInfo result;

        if (c.isBot) {

            result = new TankNetwork.MatchEndBotInfo {
                FlagId = c.userProfile.CountryFlag.UniqueId,
                RankId = c.userProfile.Rank.UniqueId,
                Nickname = c.userProfile.Nickname
            };
        } else {
            result = new TankNetwork.MatchEndUserInfo {
                KillsScore = c.userProfile.Score - scorePackScore,
                ShotsFired = c.userProfile.ShotsFired,
                ShotsHit = c.userProfile.ShotsHit,
                DistanceDriven = c.userProfile.DistanceDriven,
                Victory = (GameRules.isTeams && c.tankControllerStats.Team == victoryTeam) || (!GameRules.isTeams && c.tankControllerStats.userId == winnerId),
                SoftPacks = c.tankControllerStats.nSoftPacks,
                HardPacks = c.tankControllerStats.nHardPacks,
                ScorePacks = c.tankControllerStats.nScorePack,
                GasPacks = c.tankControllerStats.nGasPack,
                DropsTotal = c.tankControllerStats.nDropsTotal,
                
                HasFirstKill = c.userProfile.HasFirstKill,
                DamageInflicted = c.userProfile.DamageInflicted,
                HitsAtEnemyRear = c.userProfile.HitsAtEnemyRear,
                MaxComboMultiplier = c.tankControllerStats.MaxComboMultiplier,
                FFABattlePlayed = !GameRules.isTeams,
                TeamBattlePlayed = GameRules.isTeams,
                GainedChest = chestIds == null ? false : (GameRules.isTeams && c.tankControllerStats.Team == victoryTeam) || chestIds.Contains(c.tankControllerStats.userId),
                Tournament = Tournament,
            };
        }
        
        result.UserId = c.UserId;
        result.UserPublicId = c.UserPublicId;
        result.BattlefieldRank = rank;
        result.Kills = c.userProfile.Kills;
        result.Deaths = c.userProfile.Deaths;
        result.BattleHistoryScore = c.userProfile.Score;
        result.Team = (int)(GameRules.isTeams ? c.tankControllerStats.Team : TankNetwork.GameTeam.None);
        result.IsBot = c.isBot;
       
        return result;
    }

    #region Server
    
    /// <summary>
    /// Ends a match. isServer true builds and reports results to the metagame and schedules
    /// disconnects; false applies the final scores to the local tanks, grants rewards and shows the
    /// end screen. finalScores is read as ranked: rank is list position plus one and the first
    /// entry is the FFA winner.
    /// </summary>
    public void NotifyTimeout(bool isServer, GameStatus.FinalScore finalScore) {
        var finalScores = new List<GameStatus.FinalPlayerScore>(finalScore.finalScores.Count);
        for (var i = 0; i < finalScore.finalScores.Count; i++) {
            finalScores.Add(finalScore.finalScores[i]);
        }
        // Team A or B wins on the higher score; equal scores leave None, so no tank wins by team.
        // Teams C and D are not compared.
        var victoryTeam = TankNetwork.GameTeam.None;
        if (finalScore.teamA > finalScore.teamB) {
            victoryTeam = TankNetwork.GameTeam.A;
        } else if (finalScore.teamB > finalScore.teamA) {
            victoryTeam = TankNetwork.GameTeam.B;
        }
        // -1 stands for no winner when the list is empty.
        var winnerId = finalScores.Count > 0 ? finalScores[0].PlayerId : (short)-1;

        // In FFA the top three earn chests: with five players the first three ids are added, with
        // two both. Team modes leave the list empty and chests go to the winning team instead.
        var chestIds = new List<short>();
        if (!GameRules.isTeams) {
            for (var i = 0; i < 3; i++) {
                if (finalScores.Count > i) {
                    chestIds.Add(finalScores[i].PlayerId);
                }
            }
        }
        

        if (isServer) {

            _isMatchOver = true;

            Debug.Log("Timeout");
            
            var matchEndInfoList = new List<TankNetwork.MatchEndBattleHistoryInfo>();
            var botsUserId = new List<UniqueId>();

            // Without a stats controller the records come from the seat table; scores whose player
            // has no seat or no valid tank are skipped.
            if (_playerStatsController == null) {
                
                var playerList = _spawnedOnServer.Values.ToList();

                foreach (var fs in finalScores) {
                    var player = playerList.Find(o => o.UserProfile.PlayerId == fs.PlayerId);
                    if (player != null && player.isValid) {
                        var matchEndInfo = GenerateUserInfo(player, finalScores.IndexOf(fs) + 1, victoryTeam, winnerId, chestIds);
                        matchEndInfoList.Add(matchEndInfo);
                        // Writes a line to standard error when a tank skipped more than 200 input
                        // packets.
                        if (player.TankController.SkipPacketCount > 200) {
                            Console.Error.WriteLine("Possible speed hack: skipped packet:" + player.TankController.SkipPacketCount + " playerId: " + player.UserId);
                        }
                    }
                }

            } else {

                var statsList = _playerStatsController.PlayerList;

                foreach (var fs in finalScores) {
                    var player = statsList.Find(o => o.userProfile.PlayerId == fs.PlayerId);
                    if (player != null) {
                        var matchEndInfo = GenerateUserInfo(player, finalScores.IndexOf(fs) + 1, victoryTeam, winnerId, chestIds);
                        matchEndInfoList.Add(matchEndInfo);
                    }
                }

                // Humans in the stats list who no longer hold a seat are collected into the id
                // list passed to MatchEnd as its third argument.
                var notMyUser = _playerStatsController.PlayerList.FindAll(x => !x.isBot && !_spawnedOnServer.Values.Any(y => y.UserId == x.UserId));
                if (notMyUser != null && notMyUser.Count > 0) {
                    foreach (var user in notMyUser) {
                        botsUserId.Add(user.UserId);
                    }
                }
            }

            // Team scores are sent only in team modes; FFA sends an empty object.
            JsonObject jsonObject = new JsonObject();
            if (GameRules.isTeams) {
                jsonObject = new JsonObject {
                {
                    string.Format("{0}", TankNetwork.GameTeam.A), finalScore.teamA 
                },
                {
                    string.Format("{0}", TankNetwork.GameTeam.B), finalScore.teamB
                }
                };
            }
            Debug.Log("result list ok");

            GetComponent<MetagameHandlerClient>().MatchEnd(PlayDatas[MatchInfo.playDataId], matchEndInfoList, botsUserId, jsonObject);
            Debug.Log("result sent");

            // Connections are closed eight seconds later through a name-based Invoke, which
            // ResetSession cancels.
            Invoke("DisconnectAll", 8f);
        }
        else
        {
            // Client side: copies each final score into its tank's profile, counts players per
            // team and settles rewards for the local tank only. Team None is counted with B, so in
            // FFA the two counts still add up to all players found.
            int teamAPlayers = 0, teamBPlayers = 0, teamAScore = _teamScores[TankNetwork.GameTeam.A], teamBScore = _teamScores[TankNetwork.GameTeam.B], reward = 0;
            bool victory = false, draw = false, gainedChest = false;
            for (int i = 0; i < finalScores.Count; i++)
            {
                var playerController = _spawnedOnClient.Find(t => t.UserId == finalScores[i].PlayerId);
                if (!playerController)
                    continue;
                playerController.UserProfile.Kills = finalScores[i].kills;
                playerController.UserProfile.Deaths = finalScores[i].deaths;
                playerController.UserProfile.Score = finalScores[i].score;
                playerController.UserProfile.ShotsFired = finalScores[i].shotsFired;
                playerController.UserProfile.ShotsHit = finalScores[i].shotsHit;
                playerController.UserProfile.DistanceDriven = finalScores[i].distanceDriven;
                playerController.UserProfile.HasFirstKill = finalScores[i].hasFirstKill;
                if(playerController.Team == TankNetwork.GameTeam.A)
                {
                    teamAPlayers++;
                }
                if(playerController.Team == TankNetwork.GameTeam.B  || playerController.Team == TankNetwork.GameTeam.None)
                {
                    teamBPlayers++;
                }

                if (playerController.isLocalPlayer || playerController.IsOfflineLocalPlayer)
                {
                    victory = (GameRules.isTeams && playerController.Team == victoryTeam) || (!GameRules.isTeams && winnerId == playerController.UserId);
                    // Offline results are clamped, reported to the metagame from this process and
                    // resent if the call faults; no chest is possible because chestIds is passed
                    // as null. Online, a chest also needs the chests tutorial done.
                    if (OfflineMode) {

                        ClampOfflineBattleResult(playerController);

                        // Offline, _spawnedOnServer is keyed by player id, so the tank's UserId
                        // finds its Client.
                        var matchEndInfo = GenerateUserInfo(_spawnedOnServer[playerController.UserId], i + 1, victoryTeam, winnerId, null);
                        ApplyBattleRewardLocal(playerController, victory, out reward, false);
                        App.OfflineMatchEnd(matchEndInfo).OnFinished(t => {
                            if (t.IsFaulted) {
                                App.OfflineMatchEndResend(matchEndInfo);
                            }
                            t.Dispose();
                        });
                        
                    } else {
                        gainedChest = ((GameRules.isTeams && playerController.Team == victoryTeam) || chestIds.Contains(playerController.UserId)) && App.UserProfile.ChestsTutorialDone;
                        ApplyBattleRewardLocal(playerController, victory, out reward, gainedChest);
                    }
                }
            }
            // Tanks whose profile has an empty public id are counted as bots for analytics.
            var allBots = _spawnedOnClient.Count(t => t && t.UserProfile != null && t.UserProfile.PublicId == UniqueId.Empty);
            // Equal team scores count as a draw; the FFA analytics branch does not use it.
            draw = finalScore.teamA == finalScore.teamB;
            MatchEndAnalytics(reward, draw, victory, teamAPlayers, teamBPlayers, teamAScore, teamBScore, gainedChest, PartyMembers, allBots);
            
            _gameHud.UpdateTeamsScore(finalScore.teamA, finalScore.teamB);
            _gameHud.ShowTimeOut();
            // The client stops here; offline, the tanks and both spawners are cleared as well.
            StopClient();

            if (OfflineMode) {
                foreach (var playerController in _spawnedOnClient) {
                    if (playerController) {
                        Destroy(playerController.gameObject);
                    }
                }
                if (_itemSpawner != null) {
                    _itemSpawner.ClearAll();
                    _itemSpawner.enabled = false;
                }
                if (_lootSpawner != null) {
                    _lootSpawner.ClearAll();
                    _lootSpawner.enabled = false;
                }
            }
        }
        Debug.Log("end timeout");
    }

    /// <summary>
    /// Caps offline results before they are reported. killsScore is taken with the unclamped
    /// score-pack count; packs are then capped at 6 and the capped share added back. Score 500 with
    /// 9 score packs at drop score 40: killsScore = 500 − 360 = 140, packs become 6, score =
    /// Min(140, 200) + 240 = 380.
    /// </summary>
    void ClampOfflineBattleResult(TankController tc) {
        var scorePackScore = Mathf.Max(0, tc.nScorePack) * tc.UserProfile.Profile.League.RewardDropScore;
        var killsScore = Mathf.Max(0, tc.UserProfile.Score) - scorePackScore;;
        
        tc.nSoftPacks = Mathf.Clamp(tc.nSoftPacks, 0, 6);
        tc.nHardPacks = Mathf.Clamp(tc.nHardPacks, 0, 6);
        tc.nGasPack = Mathf.Clamp(tc.nGasPack, 0, 6);
        tc.nScorePack = Mathf.Clamp(tc.nScorePack, 0, 6);

        scorePackScore = tc.nScorePack * tc.UserProfile.Profile.League.RewardDropScore;

        // Deaths and kills cap at 10, shots at 45, distance at 1000.
        tc.UserProfile.Deaths = Mathf.Clamp(tc.UserProfile.Deaths, 0, 10);
        tc.UserProfile.Kills = Mathf.Clamp(tc.UserProfile.Kills, 0, 10);
        tc.UserProfile.ShotsFired = Mathf.Clamp(tc.UserProfile.ShotsFired, 0, 45);
        tc.UserProfile.ShotsHit = Mathf.Clamp(tc.UserProfile.ShotsHit, 0, 45);
        tc.UserProfile.DistanceDriven = Mathf.Clamp(tc.UserProfile.DistanceDriven, 0, 1000);

        tc.UserProfile.Score = Mathf.Clamp(killsScore, 0, 200) + scorePackScore;
    }

    /// <summary>
    /// Applies a finished match to the local profile: adds the match stats, league score, the win
    /// or loss payout and the loot packs, then logs currency changes. VIP players receive the
    /// multiplied payout; the HUD is given both amounts. RewardWin 100 with BattleRewardMultiplier
    /// 1.5 pays 150 to VIP and 100 otherwise.
    /// </summary>
    private void ApplyBattleRewardLocal(TankController tankController, bool victory, out int reward, bool gainedChest)
    {
        // Stats are changed on a local and written back through the Stats setter at the end.
        var stats = App.UserProfile.Stats;
        stats.Battles++;
        stats.Deaths += tankController.UserProfile.Deaths;
        stats.Kills += tankController.UserProfile.Kills;
        stats.ShotsFired += tankController.UserProfile.ShotsFired;
        stats.ShotsHit += tankController.UserProfile.ShotsHit;
        stats.DistanceDriven += tankController.UserProfile.DistanceDriven;
        stats.Score += tankController.UserProfile.Score;

        App.UserProfile.LeagueScore += tankController.UserProfile.Score;

        if(Tournament != null)
            _gameHud.ShowTournamentFeedback(Tournament.UniqueId, gainedChest);

        // Anything other than victory, a draw included, pays RewardLose and counts as a loss.
        if (victory)
        {
            var clubVictoryReward = App.UserProfile.League.RewardWin;
            var bonusClubVictoryReward = Mathf.RoundToInt(clubVictoryReward * App.UserProfileData.BattleRewardMultiplier);
            if(App.UserProfile.HasVip)
            {
                App.UserProfile.SoftCurrency += bonusClubVictoryReward;
                reward = bonusClubVictoryReward;
            }
            else
            {
                App.UserProfile.SoftCurrency += clubVictoryReward;
                reward = clubVictoryReward;
            }
            _gameHud.SetEndGameReward(clubVictoryReward, bonusClubVictoryReward, 0, tankController.nSoftPacks, tankController.nHardPacks, tankController.nGasPack, tankController.nScorePack, gainedChest);
            stats.Wins++;
        }
        else
        {
            var clubDrawReward = App.UserProfile.League.RewardLose;
            var bonusClubDrawReward = Mathf.RoundToInt(clubDrawReward * App.UserProfileData.BattleRewardMultiplier);
            if(App.UserProfile.HasVip)
            {
                App.UserProfile.SoftCurrency += bonusClubDrawReward;
                reward = bonusClubDrawReward;
            }
            else
            {
                App.UserProfile.SoftCurrency += clubDrawReward;
                reward = clubDrawReward;
            }
            _gameHud.SetEndGameReward(clubDrawReward, bonusClubDrawReward, 0, tankController.nSoftPacks, tankController.nHardPacks, tankController.nGasPack, tankController.nScorePack, gainedChest);
            stats.Loses++;
        }

        Analytics.CurrencyVariation(Store.Currency.Soft, "BattleReward", reward, App.UserProfile.SoftCurrency);
        
        // Only soft loot is multiplied for VIP: 3 soft packs at drop soft 20 give 60, or 90 with a
        // 1.5 multiplier. Hard and gas packs use the league drop values unmultiplied.
        var lootSoftPackAmount = tankController.nSoftPacks * App.UserProfile.League.RewardDropSoft;

        if (App.UserProfile.HasVip)
        {
            lootSoftPackAmount = Mathf.RoundToInt(lootSoftPackAmount * App.UserProfileData.BattleRewardMultiplier);
        }

        var lootHardPackAmount = tankController.nHardPacks * App.UserProfile.League.RewardDropHard;
        var lootGasPackAmount = tankController.nGasPack * App.UserProfile.League.RewardDropGas;
        App.UserProfile.SoftCurrency += lootSoftPackAmount;
        App.UserProfile.HardCurrency += lootHardPackAmount;
        App.UserProfile.Energy += lootGasPackAmount;
        // Loot analytics are logged only for positive amounts.
        if(lootSoftPackAmount > 0)   
              Analytics.CurrencyVariation(Store.Currency.Soft, "BattleLoot", lootSoftPackAmount, App.UserProfile.SoftCurrency); 
        if(lootHardPackAmount > 0)
            Analytics.CurrencyVariation(Store.Currency.Hard, "BattleLoot", lootHardPackAmount, App.UserProfile.HardCurrency);

        App.UserProfile.Stats = stats;
        TankAdvisor.InjectBattleStats();
        App.PiggyBankManager.BattleDeposit(App.UserProfileData.UtcNow);
    }

    /// <summary>
    /// Picks one result event by mode, checking victory before draw before loss; FreeForAll logs
    /// without a result split, and modes with no branch here, such as LastManStanding, log only the
    /// general MatchEnd. nJandaias receives the bot count from NotifyTimeout.
    /// </summary>
    private void MatchEndAnalytics(int reward, bool draw, bool victory, int teamAPlayers, int teamBPlayers, int teamAScore, int teamBScore, bool gainedChest, int partyMembers, int nJandaias)
    {
        var who = SpawnedOnClient.Find(x => x.UserId == _gameHud.LocalPlayerId);
        if(GameRules.Mode == TankNetwork.GameMode.FreeForAll) 
        {
            Analytics.MatchResultFFA(teamAPlayers + teamBPlayers, who, MatchInfo, reward, gainedChest, Tournament);
        }
        else if (GameRules.Mode == TankNetwork.GameMode.DeathMatch && victory)
        {
            Analytics.MatchResultTeamsVictory(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if(GameRules.Mode == TankNetwork.GameMode.DeathMatch && draw)
        {
            Analytics.MatchResultTeamsDraw(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if( GameRules.Mode == TankNetwork.GameMode.DeathMatch)
        {
            Analytics.MatchResultTeamsLost(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if (GameRules.Mode == TankNetwork.GameMode.Conquest && victory)
        {
            Analytics.MatchResultConquestVictory(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if(GameRules.Mode == TankNetwork.GameMode.Conquest && draw)
        {
            Analytics.MatchResultConquestDraw(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if( GameRules.Mode == TankNetwork.GameMode.Conquest)
        {
            Analytics.MatchResultConquestLost(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if (GameRules.Mode == TankNetwork.GameMode.CaptureTheFlag && victory)
        {
            Analytics.MatchResultCTFVictory(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if(GameRules.Mode == TankNetwork.GameMode.CaptureTheFlag && draw)
        {
            Analytics.MatchResultCTFDraw(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        else if( GameRules.Mode == TankNetwork.GameMode.CaptureTheFlag)
        {
            Analytics.MatchResultCTFLost(teamAScore, teamBScore, teamAPlayers, teamBPlayers, who, MatchInfo, reward, gainedChest);
        }
        
        Analytics.MatchEnd(GameRules.isTeams, teamAPlayers, teamBPlayers, MatchInfo, GameRules.Mode, partyMembers, nJandaias, Tournament);
    }

    /// <summary>
    /// Runs when a client-side tank finishes initializing. For the local tank it logs match start,
    /// fixes its team, tells the HUD and charges the mode's energy cost unless energy is free;
    /// other tanks are logged as joining. Then each tank is marked friendly (0) or enemy (1) by
    /// comparing with the local team.
    /// </summary>
    void TankInitializedClient(TankController who)
    {
        if (who.isLocalPlayer || who.IsOfflineLocalPlayer)
        {
            Analytics.MatchStart((client != null ? client.GetRTT() : 0), MatchInfo, SpawnedOnClient.Count, GameRules.Mode, PartyMembers, Tournament);
            // InstantiateTank leaves FFA tanks at team None, so setting the local tank to A makes
            // every other tank an enemy in the HUD.
            if (!GameRules.isTeams)
            {
                who.Team = TankNetwork.GameTeam.A;
            }
            _localPlayerTeam = who.Team;
            _gameHud.SetLocalPlayer(who);
            // Offline local tanks do not pay energy, and the cost is taken only when the play data
            // is in the list.
            if(PlayDatas.Contains(MatchInfo.playDataId) && !who.IsOfflineLocalPlayer && !App.UserProfile.HasFreeEnergy)
            {
                App.UserProfile.Energy -= PlayDatas[MatchInfo.playDataId].Mode.EnergyCost;
            }
        }
        else
        {
            _gameHud.BattleLogJoinedLeft(who, true);
        }
        
        foreach (var playerTank in _spawnedOnClient)
        {
            if (playerTank != null)
                _gameHud.SetTeam(playerTank.UserId, (TankNetwork.GameTeam)(playerTank.Team == _localPlayerTeam ? 0 : 1));
        }
    }

    /// <summary>
    /// Unity's boolean test also turns a destroyed tank still in the list into null.
    /// </summary>
    public TankController TankControllerFromId(short id)
    {
        var player = _spawnedOnClient.Find(x => x.UserId == id);
        if (player) {
            return player;
        }
        return null;
    }

    void OnTankLoot(NetworkMessage netMsg)
    {
        var powerUp = netMsg.ReadMessage<TankNetwork.PowerUpEvent>();
        var playerTank = _spawnedOnClient.Find(t => t.UserId == powerUp.whoId);
        if(playerTank != null)
        {
            playerTank.CollectedLoot(powerUp.powerUpType);
        }
    }

    /// <summary>
    /// Applies a batch of world events from the server. Case 2 is a shot, case 1 a hit, case 3 a
    /// power-up hit, matching the WorldEventType constants.
    /// </summary>
    void OnWorldEvents(NetworkMessage netMsg)
    {
        var worldEventMessage = netMsg.ReadMessage<NetworkMessageList<TankNetwork.WorldEvent>>();
        if (worldEventMessage != null)
        {
            for (int i = 0; i < worldEventMessage.Count; i++)
            {
                switch (worldEventMessage[i].eventType) 
                {
                    case 2:
                    {
                        var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage[i].whoId);
                        if (who != null) 
                        {
                            who.ClientFired(worldEventMessage[i].hitPoint, worldEventMessage[i].hitNormal);
                        }
                        break;
                    }

                    case 1:
                    {
                        var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage[i].whoId);
                        var target = _spawnedOnClient.Find(t => t.UserId == worldEventMessage[i].targetId);
                        
                        if (who != null && target != null)
                        {
                            // The target's own connection is sent this hit through
                            // ServerHitReceived, so the batched copy is applied only to tanks that
                            // are not local; the battle log entry is written for every hit.
                            if (!target.isLocalPlayer) {
                                target.ClientReceiveHit(who, worldEventMessage[i].hitPoint, worldEventMessage[i].hitNormal, (TankController.TankArea)worldEventMessage[i].hitArea);
                            }
                            _gameHud.BattleLogHit(who.UserProfile.Nickname, target.UserProfile.Nickname);
                        }
                        break;
                    } 
                    case 3:
                    {
                        var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage[i].whoId);
                        var target = _spawnedOnClient.Find(t => t.UserId == worldEventMessage[i].targetId);
                        if (who != null && target != null && PowerUpHitEvent != null)
                        {
                            PowerUpHitEvent(worldEventMessage[i].targetId, worldEventMessage[i].hitArea);
                        }
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Battle end on a client: the GameStatus scoreboard gets the final list when present, then
    /// NotifyTimeout settles it as a client.
    /// </summary>
    void OnBattleFinished(NetworkMessage netMsg)
    {
        var finalResult = netMsg.ReadMessage<GameStatus.FinalScore>();

        var gameStatus = Utils.FindTypeTag<GameStatus>();
        if (gameStatus) {
            Debug.Log("Game Status OK");
            gameStatus.UpdateScores(finalResult.finalScores);            
            
        }
        NotifyTimeout(false, finalResult);
    }

    /// <summary>
    /// Direct hit notice sent to the target's connection; it applies the hit that OnWorldEvents
    /// skips for the local tank.
    /// </summary>
    void OnHitReceived(NetworkMessage netMsg)
    {
        var worldEventMessage = netMsg.ReadMessage<TankNetwork.WorldEvent>();            
        if(worldEventMessage.eventType == WorldEventType_TankHit)
        {
            var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.whoId);
            var target = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.targetId);
            if (who != null && target != null)
            {
                target.ClientReceiveHit(who, worldEventMessage.hitPoint, worldEventMessage.hitNormal, (TankController.TankArea)worldEventMessage.hitArea);
            }
        }
    }

    /// <summary>
    /// Sent to the shooter's connection after each hit; counts the struck area on the local tank.
    /// </summary>
    void OnShotHit(NetworkMessage netMsg)
    {
        var msg = netMsg.ReadMessage<TankNetwork.HitAreaEvent>();            
        var who = _spawnedOnClient.Find(t => t.isLocalPlayer);
        if(who)
        {
            switch(msg.hitArea)
            {
                case TankController.TankArea.Front:
                    who.FrontHits++;
                    break;
                
                case TankController.TankArea.Side:
                    who.SideHits++;
                    break;

                case TankController.TankArea.Back:
                    who.BackHits++;
                    break;
            }
        }
    }

    /// <summary>
    /// Shows a kill on a client. The local killer's score display mirrors CheckKill: tier kill
    /// score plus combo, one-shot and revenge bonuses, with accolades; a combo multiplier of 2
    /// shows TripleKill and adds Combo(2). The server's first blood flag is copied into ScoresMath.
    /// Offline, CheckKill calls this directly.
    /// </summary>
    void OnKilled(NetworkMessage netMsg)
    {
        var worldEventMessage = netMsg.ReadMessage<TankNetwork.KillEvent>();
        if(worldEventMessage.eventType == WorldEventType_TankKilled)
        {
            var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.whoId);
            var target = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.targetId);
            var assist = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.assistId);
            if (who != null && target != null)
            {
                ScoresMath.FirstBlood = worldEventMessage.isFirstBlood;

                if (who.isLocalPlayer || who.IsOfflineLocalPlayer)
                {
                    int score = ScoresMath.Kill(target.Tank.Tier);
                    who.nKills++;
                    if (worldEventMessage.isFirstBlood) {
                        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.FirstKill, 0, string.Empty);
                    }
                    score += ScoresMath.Combo(who.ComboMultiplier);
                    
                    if (who.ComboMultiplier > 0) {
                        who.nCombos++;
                        if (who.ComboMultiplier == 1)
                            _gameHud.ShowAccolade(AccoladesManager.KillAccolades.DoubleKill, 0, string.Empty);
                        else if (who.ComboMultiplier == 2)
                            _gameHud.ShowAccolade(AccoladesManager.KillAccolades.TripleKill, 0, string.Empty);
                        else if (who.ComboMultiplier == 3)
                            _gameHud.ShowAccolade(AccoladesManager.KillAccolades.QuadKill, 0, string.Empty);
                        else if (who.ComboMultiplier >= 4)
                            _gameHud.ShowAccolade(AccoladesManager.KillAccolades.MultiKill, 0, string.Empty);
                    }

                    if (worldEventMessage.oneShotKill) 
                    {
                        score += ScoresMath.OSKill();
                        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.OneShot, 0, string.Empty);
                        who.nOneShotKills++;
                    }

                    // Revenge applies when the victim is the tank that last killed this one; the
                    // marker and the HUD revenge icon are then cleared.
                    if (who.WhoKilledMe == target.UserId)
                    {
                        score += ScoresMath.Revenge();
                        who.nRevenge++;
                        who.WhoKilledMe = -1;
                        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.Revenge, 0, string.Empty);
                        _gameHud.SetEnergyBarsRevengeIcon(-1);
                    }
                    _gameHud.ShowAccolade(AccoladesManager.KillAccolades.Score, score, string.Empty);
                }
                else if( target.isLocalPlayer )
                {
                    // When the local tank dies, the HUD marks the killer as the revenge target.
                    _gameHud.SetEnergyBarsRevengeIcon(who.UserId);
                }
                
                target.ClientKilled(who, worldEventMessage.isKillCam);

                if (worldEventMessage.isKillCam) {
                    StartKillCam(who, target);
                }
                
                if (assist)
                {
                    if(assist.isLocalPlayer || assist.IsOfflineLocalPlayer)
                    {
                        // An assist shows half the kill score, rounded down by integer division,
                        // as CheckKill awards on the server.
                        int score = ScoresMath.Kill(target.Tank.Tier) / 2;
                        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.Assist, 0, string.Empty);
                        _gameHud.ShowAccolade(AccoladesManager.KillAccolades.Score, score, string.Empty);
                    }
                }

                _gameHud.BattleLogKilled(who, target, assist ? assist : null);
            }
        }
    }

    /// <summary>
    /// Hands the camera to the kill cam: GameCamera is disabled, and when the killer is another
    /// tank or is scoped, the camera moves 2 units above and 6 behind the killer's turret, looking
    /// at it, with a 60° field of view. The HUD stays hidden until the kill cam finishes, which
    /// also explodes the target.
    /// </summary>
    void StartKillCam(TankController who, TankController target) {

        if (Camera.main != null) {
            Camera.main.GetComponent<GameCamera>().enabled = false;
            if (!who.isLocalPlayer || who.Scope) {
                Camera.main.fieldOfView = 60f;
                _gameHud.ScopePressed(false);
                var targetPos = who.Turret.position + Vector3.up * 2 + who.Turret.forward * -6;
                Camera.main.transform.position = targetPos;
                Camera.main.transform.forward = who.Turret.position - Camera.main.transform.position;
            }
        }
        
        _gameHud.DisableCanvas();

        var newKillcam = Utils.FindTypeTag<NewKillCam>();
        newKillcam._OnFinish.AddListener(target.Explode);
        newKillcam._OnFinish.AddListener(_gameHud.EnableCanvas);
        newKillcam.StartKillCam(who.Turret.position, target.transform.position + Vector3.up * 1.2f);
    }
    
    void OnPowerUpHit(NetworkMessage netMsg)
    {
        var worldEventMessage = netMsg.ReadMessage<TankNetwork.WorldEvent>();            
        if (worldEventMessage != null)
        {
            var who = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.whoId);
            var target = _spawnedOnClient.Find(t => t.UserId == worldEventMessage.targetId);
            if (who != null && target != null && PowerUpHitEvent != null)
            {
                PowerUpHitEvent(worldEventMessage.targetId, worldEventMessage.hitArea);
            }
        }
    }
    
    /// <summary>
    /// A pause longer than 10 seconds stops the client when it resumes; shorter pauses keep the
    /// connection.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (client != null)
        {
            if (pauseStatus)
            {
                _pauseTime = DateTime.UtcNow;
            }
            else
            {
                var elapsed = (DateTime.UtcNow - _pauseTime).TotalSeconds;
                if (elapsed > 10)
                {
                    StopClient();
                }
            }
        }
    }

    /// <summary>
    /// Keeps the HUD ping current; 0 when no client runs.
    /// </summary>
    void Update()
    {
        if (_gameHud != null)
        {
            _gameHud.SetPing(client != null ? client.GetRTT() : 0);
        }
    }

    /// <summary>
    /// In team modes a caster on the local team is a friend; in FFA only the local tank's own casts
    /// are.
    /// </summary>
    public void CreatePowerUpIcon(PowerUpCardData cardData, TankController caster, Transform target)
    {
        var isFriend = GameRules.isTeams ? caster.Team == _localPlayerTeam : caster.isLocalPlayer;
        _gameHud.CreatePowerUpIcon(target, cardData.MinimapIcon, isFriend);
    }
    
    public void ActivatePowerUpCardEnergyIcon(short casterId, UniqueId cardId, GameObject powerUp)
    {
        _gameHud.PowerUpCardEnergyBar(casterId, cardId, powerUp);
    }

    #endregion

    #region Server only

    /// <summary>
    /// Linear lookup; returns null for an unknown id.
    /// </summary>
    public PowerUpCardData GetPowerUpCardData(UniqueId id)
    {
        return _powerUpCards.Find(t => t.UniqueId == id);
    }
    
    private TankNetwork.NetworkUserProfile GeneratePlayerUserProfile(HandlerResponses.UserProfile profile)
    {
        return new TankNetwork.NetworkUserProfile(_totalJoined ++, profile.Create(App.UserProfileData));
    }

    /// <summary>
    /// Builds a profile for a bot or for the offline player's tank: a default nickname when none is
    /// given, a European flag through Randomize when none is passed, three empty deck slots, and
    /// league and rank copied from a valid first client. The rank is then raised to the tank's
    /// unlock rank, so a first client ranked below it yields a bot at the unlock rank.
    /// </summary>
    private TankNetwork.NetworkUserProfile GenerateBotUserProfile(string name, TankData.Item tank, FlagData flag = null)
    {
        var bot = new User.Profile(App.UserProfileData, UniqueId.Empty);
        bot.Nickname = string.IsNullOrEmpty(name) ? "Rockie" : name;
        bot.CountryFlag = flag ?? App.Flags.OfContinent(FlagData.Continent.Europe).Randomize().First();
        bot.EquippedTank = tank;
        
        // Three null slots so ServerAddBot can fill slots 0 and 1 by index.
        bot.BattleDeck = new List<PowerUpCardData>(3);
        bot.BattleDeck.Add(null);
        bot.BattleDeck.Add(null);
        bot.BattleDeck.Add(null);

        if (_firstClient != null && _firstClient.isValid) {
            if (_firstClient.UserProfile.Profile.League != null) {
                bot.League = _firstClient.UserProfile.Profile.League;
            }
            if (_firstClient.UserProfile.Profile.Rank != null) {
                bot.Rank = _firstClient.UserProfile.Profile.Rank;
            }
        }

        if (bot.Rank == null || (tank.UnlockedRank != null && tank.UnlockedRank > bot.Rank)) {
            bot.Rank = tank.UnlockedRank;
        }
        
        return new TankNetwork.NetworkUserProfile(_totalJoined ++, bot);
    }

    /// <summary>
    /// Room server: registers the handlers for what clients send and prepares the match.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        OfflineMode = false;
        // The tables exist before the handlers and the match coroutine can use them.
        _spawnedOnServer = new Dictionary<int, Client>(8);
        _worldEventMessageList = new NetworkMessageList<TankNetwork.WorldEvent>();
        _teamScores = new Dictionary<TankNetwork.GameTeam, int>();
        ResetTeamScores();

        NetworkServer.RegisterHandler(ClientToken, OnServerReceiveToken);
        NetworkServer.RegisterHandler(ClientInputs, OnServerReceiveInputs);
        NetworkServer.RegisterHandler(ClientInstantRespawn, OnServerInstantRespawn);
        NetworkServer.RegisterHandler(ActivatePowerUpCardEvent, OnServerActivatePowerUpCard);

        StartCoroutine(StartServerMatch());
    }

    /// <summary>
    /// Loads a battle on the server's play data, or one of the play datas. Tokens are refused as not ready until the scene
    /// and the rules are in place.
    /// </summary>
    IEnumerator StartServerMatch()
    {
        // A tournament's play data is run only when given: its players come from the tournament.
        var playDatas = _playDatas.FindAll(p => p.Mode.Tournament == null);
        var playData = _serverPlayData != null ? _serverPlayData : playDatas[UnityEngine.Random.Range(0, playDatas.Count)];

        yield return App.GotoBattle(playData);

        MatchInfo = new TankNetwork.MatchInfo(playData.UniqueId);
        // Each server session gets a new battle id.
        MatchInfo.BattleId = UniqueId.Generate();
        MatchInfo.config = new TankNetwork.MatchInfo.Config();
        // With max 2.5 and min 1, ServerAddBot's exponent is 1.5 for tier 1 and 1 for tier 2 and
        // above.
        MatchInfo.config.botsUpgradesExpMax = 2.5f;
        MatchInfo.config.botsUpgradesExpMin = 1f;
        Tournament = playData.Mode.Tournament;
        ClanWarSyncBattle = playData.Mode.ClanWarSyncBattle;
        _spawnPoints = new List<TankSpawnPoint>(FindObjectsOfType<TankSpawnPoint>());
        // GameRules is assigned last because OnServerReceiveToken treats it as the ready signal;
        // tokens arriving earlier get ErrorServerNotReady.
        GameRules = playData.GetGameRulesInfo();
        Debug.Log("Server ready: time: " + GameRules.TimeSeconds + " mode: " + GameRules.Mode);
    }

    /// <summary>
    /// The token is the player's public id. The profile is fetched from the metagame and kept for
    /// OnServerAddPlayer; the client gets the match to load, or an error code.
    /// </summary>
    void OnServerReceiveToken(NetworkMessage msg)
    {
        var publicId = msg.ReadMessage<NetworkUniqueIdMessage>().Data;
        if (GameRules == null) {
            SendTokenResult(msg.conn, ErrorServerNotReady);
        } else if (publicId == UniqueId.Empty) {
            SendTokenResult(msg.conn, ErrorInvalidToken);
        } else {
            StartCoroutine(ServerAcceptToken(msg.conn, publicId));
        }
    }

    IEnumerator ServerAcceptToken(NetworkConnection conn, UniqueId publicId)
    {
        using (var profileTask = App.GetPublicUserProfile(publicId)) {
            yield return profileTask;
            // A client that left during the profile fetch is dropped without a seat.
            if (!conn.isConnected)
                yield break;
            // The fetched profile must exist and carry the same public id.
            if (profileTask.IsFaulted || profileTask.Result == null || profileTask.Result.publicId != publicId) {
                SendTokenResult(conn, ErrorInvalidToken);
                yield break;
            }
            var profile = profileTask.Result;
            // The seat is keyed by connection id and has no tank yet, so isValid stays false until
            // OnServerAddPlayer spawns one.
            _spawnedOnServer[conn.connectionId] = new Client(GeneratePlayerUserProfile(profile), profile.id, publicId, false, TankNetwork.GameTeam.None);
            SendTokenResult(conn, ErrorNone);
        }
    }

    void SendTokenResult(NetworkConnection conn, short errorCode)
    {
        // Only a successful reply carries the MatchInfo; refusals send null data with the code.
        var data = errorCode == ErrorNone ? new TankNetwork.ConnectionResponse(MatchInfo) : null;
        conn.Send(ClientToken, new NetworkResponseMessage<TankNetwork.ConnectionResponse>(data, errorCode));
    }

    /// <summary>
    /// Skips the rest of the respawn wait of the sender's tank.
    /// </summary>
    void OnServerInstantRespawn(NetworkMessage msg)
    {
        var publicId = msg.ReadMessage<NetworkUniqueIdMessage>().Data;
        Client client;
        // The sender must hold a valid seat whose public id matches the one sent.
        if (_spawnedOnServer.TryGetValue(msg.conn.connectionId, out client) && client.isValid && client.UserPublicId == publicId)
        {
            if (!client.TankController.DontRespawn)
                client.TankController.InstantRespawnTime();
        }
    }

    /// <summary>
    /// Plays the power-up card in the sender's battle deck slot. A slot is used once: the client
    /// empties it too.
    /// </summary>
    void OnServerActivatePowerUpCard(NetworkMessage msg)
    {
        var cardEvent = msg.ReadMessage<TankNetwork.PowerUpCardEvent>();
        Client client;
        if (!_spawnedOnServer.TryGetValue(msg.conn.connectionId, out client) || !client.isValid || !client.TankController.IsAlive)
            return;
        var battleDeck = client.UserProfile.Profile.BattleDeck;
        var slot = cardEvent.powerUpSlot;
        // The sender must be the card's owner and name a filled slot within the deck.
        if (cardEvent.whoId != client.UserProfile.PlayerId || slot < 0 || slot >= battleDeck.Count || battleDeck[slot] == null)
            return;
        var card = battleDeck[slot];
        // The slot is emptied before the card is played, so a repeated message finds it empty.
        battleDeck[slot] = null;
        UsePowerUp(card.UniqueId, client.TankController, cardEvent.position);
    }

    void OnServerReceiveInputs(NetworkMessage msg)
    {
        Client client;
        // Inputs from a connection without a seat, or before its tank exists, are dropped.
        if (_spawnedOnServer.TryGetValue(msg.conn.connectionId, out client))
        {
            if (client.TankController)
                client.TankController.ServerRegisterUserInput(msg.ReadMessage<NetworkMessageList<TankNetwork.UserInput>>());
        }
    }

    public void UsePowerUp(UniqueId cardId, TankController controller, Vector3 position)
    {
        var card = GetPowerUpCardData(cardId);
        // UsedCards feeds the rarity counts in the end-of-match record.
        controller.UsedCards.Add(card);
        _inGamePowerUpCardController.InitPowerUp(card, controller, position, true);
    }

    public void ActivateRespawnShield(TankController controller) {
        if (!OfflineMode) {
            _inGamePowerUpCardController.InitPowerUp(_respawnShieldData, controller, Vector3.zero, true);
        }
    }

    /// <summary>
    /// One seat in a battle: the profile and account ids of a player or bot and, once spawned, its
    /// tank. A seat is valid only while it has a profile and a tank that Unity has not destroyed.
    /// </summary>
    public class Client
    {
        public TankNetwork.NetworkUserProfile UserProfile;
        public TankController TankController;
        public bool IsBot;
        public bool ForcedDisconnect;
        /// <summary>
        /// Account ids; empty for bots and scene tanks.
        /// </summary>
        public UniqueId UserId;
        public UniqueId UserPublicId;
        public TankNetwork.GameTeam Team;

        public Client(TankNetwork.NetworkUserProfile userProfile, UniqueId userId, UniqueId userPublicId, bool isBot, TankNetwork.GameTeam team)
        {
            UserProfile = userProfile;
            UserId = userId;
            UserPublicId = userPublicId;
            IsBot = isBot;
            Team = team;
        }

        public Client(TankNetwork.NetworkUserProfile userProfile, UniqueId userId, UniqueId userPublicId, TankController tankController, bool isBot, TankNetwork.GameTeam team = TankNetwork.GameTeam.None)
        {
            UserProfile = userProfile;
            UserId = userId;
            UserPublicId = userPublicId;
            TankController = tankController;
            IsBot = isBot;
            Team = team;
        }

        public bool isValid {
            get {
                return UserProfile != null && TankController;
            }
        }
        
    }

    public interface IBattleRankable {
        int Score { get; }
        int Kills { get; }
        int Deaths { get; }
    }

    /// <summary>
    /// Disconnects, errors and removed players all free the seat through RemoveTank.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnection conn) {
        Debug.Log("OnServerDisconnect");
        base.OnServerDisconnect(conn);
        RemoveTank(conn.connectionId);
    }

    public override void OnServerError(NetworkConnection conn, int errorCode) {
        Debug.Log("OnServerError");
        base.OnServerError(conn, errorCode);
        RemoveTank(conn.connectionId);
    }

    public override void OnServerRemovePlayer(NetworkConnection conn, PlayerController player)
    {
        Debug.Log("OnServerRemovePlayer");
        base.OnServerRemovePlayer(conn, player);
        conn.Disconnect();
        RemoveTank(conn.connectionId);
    }

    /// <summary>
    /// Frees a seat. In clan war battles a human leaving awards the other team twice a kill at the
    /// leaver's tier; that goes through UpdateServerTeamScore with DeathMatch, so it counts only in
    /// DeathMatch. When no connected connection remains, the session is reset.
    /// </summary>
    private void RemoveTank(int id) {
        Client client;
        if (_spawnedOnServer.TryGetValue(id, out client)) {
            var playData = GetPlayData(MatchInfo.playDataId);
            if (playData.Mode.ClanWarSyncBattle && !client.IsBot) {
                if (client.TankController.Team == TankNetwork.GameTeam.A) {
                    UpdateServerTeamScore(TankNetwork.GameMode.DeathMatch, TankNetwork.GameTeam.B, ScoresMath.Kill(client.TankController.Tank.Tier) * 2);
                } else {
                    UpdateServerTeamScore(TankNetwork.GameMode.DeathMatch, TankNetwork.GameTeam.A, ScoresMath.Kill(client.TankController.Tank.Tier) * 2);
                }
            }
            _spawnedOnServer.Remove(id);
        }
        
        if (NetworkServer.connections == null || NetworkServer.connections.Count(n => n != null && n.isConnected) == 0) {
            ResetSession();
        }
    }

    /// <summary>
    /// Settles a one-life match still running when the session ends, in LastManStanding or
    /// HardcoreDeathMatch, once any human has died: the remaining live bots fight it out on paper,
    /// then final scores are built in GameStatus order and reported through NotifyTimeout.
    /// </summary>
    void CheckIfStatsController() {
        if(_playerStatsController != null && !_isMatchOver)
        {
            if(_playerStatsController.PlayerList.Find(x => !x.isBot && x.userProfile.Deaths > 0) != null) {
                var liveBots = _playerStatsController.PlayerList.FindAll(x => x.isBot && x.tankControllerStats.isAlive);
                if (GameRules.Mode == TankNetwork.GameMode.LastManStanding) {
                    // Bot 0 takes down bots from the end of the list: with three live bots, bot 0
                    // kills bot 2 with Combo(2) and bots 1 and 0 get survive scores for 2, then
                    // bot 0 kills bot 1 with Combo(1) and gets the survive score for 1, ending as
                    // the last survivor.
                    for (var i = liveBots.Count - 1; i > 0; i--) {
                        liveBots[0].userProfile.Kills++;
                        liveBots[i].userProfile.Deaths++;
                        var tier = liveBots[i].tankControllerStats.tier;
                        liveBots[0].userProfile.Score += ScoresMath.Kill(tier) + ScoresMath.Combo(i);
                        _playerStatsController.PlayerDied(_spawnedOnServer.Values.FirstOrDefault(x => x.TankController.UserId == liveBots[i].tankControllerStats.userId));
                        for (var j = i - 1; j >= 0; j--) {
                            liveBots[j].userProfile.Score += ScoresMath.LastManStandingSurviveScore(i, tier);
                        }
                    }
                } else if (GameRules.Mode == TankNetwork.GameMode.HardcoreDeathMatch) {
                    var teamABots = liveBots.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.A);
                    var teamBBots = liveBots.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.B);

                    // The team with more live bots wins, ties going to B; the winner's first bot
                    // is credited with each kill, the winning team scores every kill and then a
                    // victory bonus per player.
                    if (teamABots.Count > teamBBots.Count) {
                        for (var i = 0; i < teamBBots.Count; i++) {
                            teamABots[0].userProfile.Kills++;
                            teamBBots[i].userProfile.Deaths++;
                            var tier = teamBBots[i].tankControllerStats.tier;
                            teamABots[0].userProfile.Score += (ScoresMath.Kill(tier) + ScoresMath.Combo(i));
                            _playerStatsController.PlayerDied(_spawnedOnServer.Values.FirstOrDefault(x => x.TankController.UserId == teamBBots[i].tankControllerStats.userId));
                            foreach (var player in _playerStatsController.PlayerList.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.A)) {
                                player.userProfile.Score += ScoresMath.HardcoreDeathMatchKill(tier);
                            }
                        }
                        foreach (var player in _playerStatsController.PlayerList.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.A)) {
                            player.userProfile.Score += ScoresMath.HardcoreDeathMatchVictory(player.tankControllerStats.tier);
                        }
                    } else {
                        for (var i = 0; i < teamABots.Count; i++) {
                            teamBBots[0].userProfile.Kills++;
                            teamABots[i].userProfile.Deaths++;
                            var tier = teamABots[i].tankControllerStats.tier;
                            teamBBots[0].userProfile.Score += (ScoresMath.Kill(tier) + ScoresMath.Combo(i));
                            _playerStatsController.PlayerDied(_spawnedOnServer.Values.FirstOrDefault(x => x.TankController.UserId == teamABots[i].tankControllerStats.userId));
                            foreach (var player in _playerStatsController.PlayerList.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.B)) {
                                player.userProfile.Score += ScoresMath.HardcoreDeathMatchKill(tier);
                            }
                        }
                        foreach (var player in _playerStatsController.PlayerList.FindAll(x => x.tankControllerStats.Team == TankNetwork.GameTeam.B)) {
                            player.userProfile.Score += ScoresMath.HardcoreDeathMatchVictory(player.tankControllerStats.tier);
                        }
                    }
                }

                var finalScoreList = new NetworkMessageList<GameStatus.FinalPlayerScore>();
                // Scores are synced first so the list follows GameStatus order, which
                // NotifyTimeout reads as the ranking.
                _gameStatus.SyncScoresListOneLife();

                foreach (var ps in _gameStatus.Scores) {
                    var player = _playerStatsController.PlayerList.Find(o => o.tankControllerStats.userId == ps.PlayerId);
                    if (player != null) {
                        finalScoreList.Add(new GameStatus.FinalPlayerScore(player.tankControllerStats.userId, player.userProfile.Kills, player.userProfile.Deaths, player.userProfile.Score, player.userProfile.ShotsFired, player.userProfile.ShotsHit, Mathf.RoundToInt(player.tankControllerStats.distanceDriven), player.userProfile.HasFirstKill));
                    }
                }

                // Team keys that are missing leave 0.
                int scoreTeamA = 0, scoreTeamB = 0, scoreTeamC = 0, scoreTeamD = 0;
                TeamScores.TryGetValue(TankNetwork.GameTeam.A, out scoreTeamA);
                TeamScores.TryGetValue(TankNetwork.GameTeam.B, out scoreTeamB);
                TeamScores.TryGetValue(TankNetwork.GameTeam.C, out scoreTeamC);
                TeamScores.TryGetValue(TankNetwork.GameTeam.D, out scoreTeamD);

                var result = new GameStatus.FinalScore(scoreTeamA, scoreTeamB, scoreTeamC, scoreTeamD, finalScoreList);
                NotifyTimeout(true, result);
            }
        }
    }

    /// <summary>
    /// Clears a session once no connection remains. The one-life settlement runs first, while bots
    /// and seats still exist; then the pending disconnect and all coroutines, bot spawning and
    /// token checks included, are stopped, bots are removed, and scores, first blood, GameStatus,
    /// queued events, spawners and server objects are reset.
    /// </summary>
    void ResetSession()
    {
        CheckIfStatsController();

        CancelInvoke("DisconnectAll");
        StopAllCoroutines();
        RemoveAllBots();

        ResetTeamScores();

        ScoresMath.ResetFirstBlood();

        if (_gameStatus)
        {
            _gameStatus.ResetStatus(GameRules);
        }
        
        _worldEventMessageList.Clear();

        if (_itemSpawner != null) {
            _itemSpawner.ClearAll();
            _itemSpawner.enabled = false;
        }

        if (_lootSpawner != null) {
            _lootSpawner.ClearAll();
            _lootSpawner.enabled = false;
        }

        NetworkServer.ClearLocalObjects();
        NetworkServer.ResetConnectionStats();
        
        Debug.Log("Session Reset");
    }

    /// <summary>
    /// Closes each remote and local connection after the result has been sent.
    /// </summary>
    void DisconnectAll()
    {
        if (NetworkServer.connections != null) {
            foreach (var conn in NetworkServer.connections) {
                if (conn != null) {
                    conn.Dispose();
                    conn.Disconnect();
                }
            }
        }
        if (NetworkServer.localConnections != null) {
            foreach (var conn in NetworkServer.localConnections) {
                if (conn != null) {
                    conn.Dispose();
                    conn.Disconnect();
                }
            }
        }
        NetworkServer.ResetConnectionStats();
    }

    /// <summary>
    /// Sets a zero score for each GameTeam value by casting 0 to count − 1, which relies on the
    /// enum values running from 0 without gaps.
    /// </summary>
    void ResetTeamScores()
    {
        var count = Enum.GetNames(typeof(TankNetwork.GameTeam)).Length;
        for (int i = 0; i < count; ++i)
        {
            _teamScores[(TankNetwork.GameTeam)i] = 0;
        }
    }

    /// <summary>
    /// Spawns a tank for a connection holding a seat from the token step, if seats remain. Bots
    /// over the limit are removed before the player is added. For the first player the mode's wait
    /// time is read, the player becomes _firstClient and InitMatch starts the match. The tank is
    /// made ready only after it was added for its connection; any failure frees the seat and
    /// disconnects.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
    {
        Client client;
        if (_spawnedOnServer.TryGetValue(conn.connectionId, out client) && !IsServerFull())
        {
            var controller = InstantiateTank(client.UserProfile, client.Team);
            if (controller)
            {
                client.TankController = controller;
                CheckNeedRemoveBot();
                var ready = false;
                if (NetworkServer.AddPlayerForConnection(conn, controller.gameObject, playerControllerId)) {
                    ready = true;
                }

                // numPlayers reads 1 once the first connection's player is added.
                if (numPlayers == 1)
                {
                    var playData = GetPlayData(MatchInfo.playDataId);
                    _waitTimeSeconds = playData.Mode.WaitTimeSeconds;
                    _firstClient = client;

                    InitMatch();
                }

                if (ready) {
                    controller.Ready();
                }
            }
            else {
                RemoveTank(conn.connectionId);
                conn.Disconnect();
            }
        }
        else
        {
            RemoveTank(conn.connectionId);
            conn.Disconnect();
        }
    }

    /// <summary>
    /// Starts the match in the loaded scene: online it spawns scene objects, then sets up
    /// GameStatus (simulated offline), the mode's controller, a stats controller for the one-life
    /// modes, and both spawners. Bots spawn over time only online; offline callers add them.
    /// </summary>
    void InitMatch() {
        if (!OfflineMode)
            NetworkServer.SpawnObjects();

        _gameStatus = Utils.FindTypeTag<GameStatus>();
        _gameStatus.SetupGame(GameRules);
        if(OfflineMode) {
            _gameStatus.SimulateNetwork();
        }

        if (GameRules.Mode == TankNetwork.GameMode.Conquest) {
            _conquestController = Utils.FindTypeTag<ConquestController>();
            _conquestController.InitServer(this);
        }

        if (GameRules.Mode == TankNetwork.GameMode.CaptureTheFlag) {
            var captureTheFlagController = Utils.FindTypeTag<CaptureTheFlagController>();
            captureTheFlagController.Activate();
        }

        if (GameRules.Mode == TankNetwork.GameMode.LastManStanding || GameRules.Mode == TankNetwork.GameMode.HardcoreDeathMatch) {
            _playerStatsController = Utils.FindTypeTag<PlayerStatsController>();
            _playerStatsController.Init();
        }

        _itemSpawner = Utils.FindTypeTag<ItemsSpawner>();
        _itemSpawner.enabled = true;
        _lootSpawner = Utils.FindTypeTag<LootSpawner>();
        _lootSpawner.enabled = true;

        if (!OfflineMode)
            StartCoroutine(SpawnBots());
        
        _inGamePowerUpCardController = Utils.FindTypeTag<InGamePowerUpCardController>();

        _isMatchOver = false;
    }

    private TankData GetTankData(UniqueId id)
    {
        return _tanks.Find(t => t.UniqueId == id);
    }

    /// <summary>
    /// Creates a tank at a spawn point for a profile. Team modes with no team given pick the
    /// smallest team. A profile without a tank, or no spawn point, returns null, which callers
    /// treat as failure. TankFired is hooked here, so this process resolves the tank's shots.
    /// </summary>
    private TankController InstantiateTank(TankNetwork.NetworkUserProfile userProfile, TankNetwork.GameTeam team = TankNetwork.GameTeam.None)
    {
        TankController controller = null;
        var tank = userProfile.EquippedTank;
        if (tank != null)
        {
            var whichTeam = GameRules.isTeams && team == TankNetwork.GameTeam.None ? AutoBalanceTeams(userProfile) : team;
            var spawnPoint = SelectSpawnPoint(whichTeam);
            if (spawnPoint != null)
            {
                var tankGO = Instantiate(tank.Prefab, spawnPoint.position, spawnPoint.rotation);
                controller = tankGO.GetComponent<TankController>();
                controller.Tank = tank;
                controller.EventFired += TankFired;
                controller.EventInitialized += TankInitializedServer;
                controller.UserProfile = userProfile;
                controller.Energy = tank.TotalEnergy;
                controller.ReloadPercent = 1f;
                controller.Team = whichTeam;
                controller.SetVisual(new ServerTankVisual());
            }
        }

        return controller;
    }

    /// <summary>
    /// Candidates are points of the given team plus neutral points, neutral ones excluded in
    /// HardcoreDeathMatch or before rules exist. Each candidate is measured against the tanks it
    /// applies to, all tanks for neutral points and its own team's for team points; points IsInUse
    /// reports taken are passed over, and the one farthest from its nearest tank wins. Points 12
    /// and 30 units from their nearest tank, plus one in use, yield the 30 unit point.
    /// </summary>
    public Transform SelectSpawnPoint(TankNetwork.GameTeam team) {
        var spawn = _spawnPoints.FindAll(x => {
            bool isTeamA = x.Team == team;
            bool isNone = x.Team == TankNetwork.GameTeam.None;
            bool isNotHardCore = GameRules != null && GameRules.Mode != TankNetwork.GameMode.HardcoreDeathMatch;
            if (isTeamA || (isNone && isNotHardCore)) {
                return true;
            }
            return false;
        }).Randomize();

        // If every candidate is taken, the first in the list Randomize returned is used.
        TankSpawnPoint selectedSpawn = spawn.FirstOrDefault();
        float lastMinDistance = float.MinValue;
        foreach (var item in spawn) {
            var spawnDistanceToClosest = float.MaxValue;
            bool canSpawn = false;
            foreach (var user in _spawnedOnServer.ToArray()) {
                if (user.Value != null && user.Value.isValid) {
                    if (item.Team != user.Value.TankController.Team && item.Team != TankNetwork.GameTeam.None) {
                        continue;
                    }
                    var distance = 0f;
                    if (item.IsInUse(user.Value.TankController.transform.position, out distance)) {
                        canSpawn = true;
                        break;
                    }
                    spawnDistanceToClosest = Mathf.Min(distance, spawnDistanceToClosest);
                }
            }

            // canSpawn is true when the point is taken. With no tanks, the first candidate keeps
            // float.MaxValue and no later one exceeds it.
            if (!canSpawn && spawnDistanceToClosest > lastMinDistance) {
                lastMinDistance = spawnDistanceToClosest;
                selectedSpawn = item;
            }
        }

        return selectedSpawn.Pick();
    }

    private bool HasBots()
    {
        return _numBots > 0;
    }

    private bool IsServerFull()
    {
        return numPlayers >= _maxPlayers;
    }

    /// <summary>
    /// Makes room for a joining player, called before that player is added. FFA: with 8 seats, one
    /// player already in and 7 bots, 8 ≥ 8 removes one bot. Team modes count tanks including the
    /// newcomer: team A with 4 tanks plus the new one is 5 over a cap of 4, so one A bot goes.
    /// </summary>
    private void CheckNeedRemoveBot()
    {
        if (HasBots())
        {
            if (GameRules.Mode == TankNetwork.GameMode.FreeForAll && numPlayers + _numBots >= _maxPlayers)
            {
                ServerRemoveBot();
            }else if (GameRules.Mode != TankNetwork.GameMode.FreeForAll) {
                var teamA = _spawnedOnServer.Count(x => x.Value.isValid && x.Value.TankController.Team == TankNetwork.GameTeam.A);
                var teamB = _spawnedOnServer.Count(x => x.Value.isValid && x.Value.TankController.Team == TankNetwork.GameTeam.B);
                var teamMax = _maxPlayers / 2;
                var removeTeamA = teamA - teamMax;
                var removeTeamB = teamB - teamMax;
                if (removeTeamA > 0) {
                    ServerRemoveBotTeam(TankNetwork.GameTeam.A, removeTeamA);
                }
                if (removeTeamB > 0) {
                    ServerRemoveBotTeam(TankNetwork.GameTeam.B, removeTeamB);
                }
            }
        }
    }

    /// <summary>
    /// Adds bots until players plus bots fill the seats, waiting numBots² seconds clamped to a
    /// maximum. With a 21 s wait and 8 seats the maximum is 3 s, so the waits run 0, 1, 3, 3 and so
    /// on; without a wait it is 5 s. Once full the coroutine ends, so bots removed later are not
    /// replaced by it.
    /// </summary>
    IEnumerator SpawnBots()
    {
        for(;;)
        {
            var maxSpawnInterval = _waitTimeSeconds > 0 ? _waitTimeSeconds / (_maxPlayers - 1f) : 5f;
            yield return new WaitForSeconds(Mathf.Clamp(Mathf.Pow(_numBots, 2), 0, maxSpawnInterval));

            var total = numPlayers + _numBots;
            if (total < _maxPlayers)
            {
                ServerAddBot();
            }
            else
            {
                break;
            }
        }
    }
    
    /// <summary>
    /// Removes the bot with the highest key when bots hold 100 upward without gaps: three bots at
    /// 100, 101 and 102 remove 102. If that key is absent the count still drops.
    /// </summary>
    private void ServerRemoveBot()
    {
        _numBots--;
        Client client;
        int connId = 100 + _numBots;
        if (_spawnedOnServer.TryGetValue(connId, out client))
        {
            if(client.TankController)
                Destroy(client.TankController.gameObject);
            _spawnedOnServer.Remove(connId);
        }
    }

    private void ServerRemoveBotTeam(TankNetwork.GameTeam team, int amount)
    {
        for (int i = 0; i < amount; ++i)
        {
            // When no bot of the team remains, FirstOrDefault returns an empty pair and nothing is
            // removed.
            var item = _spawnedOnServer.FirstOrDefault(x => x.Value.isValid && x.Value.IsBot && x.Value.TankController.Team == team);
            if (item.Value != null) {
                _numBots--;
                if (item.Value.TankController)
                    Destroy(item.Value.TankController.gameObject);
                _spawnedOnServer.Remove(item.Key);
            }
        }
    }

    void RemoveAllBots()
    {
        while(_numBots > 0)
            ServerRemoveBot();
    }

    /// <summary>
    /// Builds and spawns one bot. Its tank is chosen near the players' average tier, or tier 1 for
    /// beginners, or the tournament tier; other bots get random upgrades, an occasional decal or
    /// pattern and up to two cards; the AI component then depends on the mode.
    /// </summary>
    private void ServerAddBot()
    {
        var maxExp = MatchInfo.config.botsUpgradesExpMax;
        var minExp = MatchInfo.config.botsUpgradesExpMin;

        var tank = _firstClient.UserProfile.EquippedTank;
        // Beginner bots apply when the first player's tank is tier 1.
        bool easyBots = _firstClient != null && tank.Tier == 1;

        var datas = new List<TankData>();
        var averageTier = TankAverageTier();
        if (OfflineMode && easyBots) {
            datas.Add(tank.Data);
        } else if (Tournament == null) {
            // Outside tournaments, tiers within 1.25 of the average qualify: an average of 2.6
            // accepts tiers 2 and 3 and rejects 1 and 4.
            datas = _tanks.Where(r => easyBots ? r.Tier == 1 && !r.RequiresPremium : Mathf.Abs(averageTier - r.Tier) < 1.25f).ToList();
        } else {
            datas = _tanks.Where(r => r.Tier == Tournament.Tier).ToList();
        }
        var tankConfig = datas[UnityEngine.Random.Range(0, datas.Count)].CreateItem();

        // Higher exponents lower upgrades and difficulty. Online, with max 2.5 and min 1, a tier 1
        // bot gets 1.5.
        var exp = Mathf.Max(maxExp - tankConfig.Tier , minExp);

        if (!easyBots) {

            foreach (var partUpgradePair in tankConfig.PartsUpgrades) {
                // Part level = random^exp × max level, rounded: with exp 1.5, a roll of 0.5 and a
                // max of 10 this gives 3.54, so level 4.
                int partLevel = Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, exp) * tankConfig.PartsUpgrades.GetMaxLevel(partUpgradePair.Name));
                tankConfig.PartsUpgrades[partUpgradePair.Name] = partLevel;
            }

            // A 10% chance each for a decal and a pattern, favouring early, cheap ones: a roll of
            // 0.8 to the fifth power is 0.33, so with 11 valid decals index 3 is taken.
            if (UnityEngine.Random.value > 0.9f)
            {
                var listOrder = _tankDecals.Where(x => x.IsValid).OrderBy(d => d.UnlockedRank).ThenBy(d => d.BaseStoreInfo.HardCurrencyCost ?? 0).ToList();
                var randomIndex = Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 5f) * (listOrder.Count - 1));
                tankConfig.EquippedDecal = listOrder[randomIndex].CreateDecalItem(); 
            }

            if (UnityEngine.Random.value > 0.9f)
            {
                var listOrder = _tankPatterns.Where(x => x.IsValid).OrderBy(d => d.UnlockedRank).ThenBy(d => d.BaseStoreInfo.HardCurrencyCost ?? 0).ToList();
                var randomIndex = Mathf.RoundToInt(Mathf.Pow(UnityEngine.Random.value, 5f) * (listOrder.Count - 1));
                tankConfig.EquippedPattern = listOrder[randomIndex].CreatePatternItem(); 
            }
        }

        var botUserProfile = GenerateBotUserProfile(_fakeNames.GetName(), tankConfig);

        if (!easyBots) {
            var tier = Mathf.RoundToInt(averageTier);
            // Deck slot 0 gets a defense card and slot 1 a support card, both at or below the
            // rounded average tier and not needing a target position.
            var defenses = _powerUpCards.Where(card => card.CardType == PowerUpCardData.Type.Defense && !card.RequiresPosition && card.Tier <= tier);
            var supports = _powerUpCards.Where(card => card.CardType == PowerUpCardData.Type.Support && !card.RequiresPosition && card.Tier <= tier);

            if(defenses.Count() > 0)
                botUserProfile.Profile.BattleDeck[0] = defenses.ElementAt(UnityEngine.Random.Range(0, defenses.Count()));
            if(supports.Count() > 0)
                botUserProfile.Profile.BattleDeck[1] = supports.ElementAt(UnityEngine.Random.Range(0, supports.Count()));
        }
        
        TankController controller = InstantiateTank(botUserProfile);
        if (controller != null)
        {
            if(OfflineMode) {

                SetupOfflineTank(controller, true);

            } else {
                NetworkServer.Spawn(controller.gameObject);
            }
        

            // The key is the lowest free one from 100, so bots take keys 100, 101, … and fill
            // any gap left by team removal.
            var botKey = 100;
            while (_spawnedOnServer.ContainsKey(botKey))
                botKey++;
            _spawnedOnServer[botKey] = new Client(botUserProfile, UniqueId.Empty, UniqueId.Empty, controller, true);
            
            _numBots ++;

            // Conquest and capture-the-flag bots get their mode AI; the rest get
            // AIControllerClient offline with a random client difficulty, or AIController online
            // with a difficulty drawn from the upgrade exponent.
            switch (GameRules.Mode)
            {
                case TankNetwork.GameMode.Conquest:
                {
                    var ai = controller.gameObject.AddComponent<AIControllerConquest>();
                    ai.RegisterControlable(controller);
                    ai.SetDificult(GetBotDificult(exp));
                    break;
                }
                case TankNetwork.GameMode.CaptureTheFlag:
                {
                    var ai = controller.gameObject.AddComponent<AIControllerCTF>();
                    ai.RegisterControlable(controller);
                    ai.SetDificult(GetBotDificult(exp));
                    break;
                }
                case TankNetwork.GameMode.LastManStanding:
                case TankNetwork.GameMode.HardcoreDeathMatch:
                case TankNetwork.GameMode.DeathMatch:
                case TankNetwork.GameMode.FreeForAll:
                default:
                    if(OfflineMode) {

                        var ai = controller.gameObject.AddComponent<AIControllerClient>();
                        ai.RegisterControlable(controller);
                        ai.SetDificult(GetBotDificultClient());
                    } else {
                        var aiController = controller.gameObject.AddComponent<AIController>();
                        aiController.RegisterControlable(controller);
                        aiController.SetDificult(GetBotDificult(exp));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Draws random^exp; a higher exponent pushes it down and toward Easy. With exp 1 the odds are
    /// 60% Hard, 30% Medium, 10% Easy; with exp 2 about 37%, 32% and 32%.
    /// </summary>
    private AIController.Dificult GetBotDificult(float exp)
    {
        var r = Mathf.Pow(UnityEngine.Random.value, exp);
        if(r > 0.4f)
        {
            return AIController.Dificult.Hard;
        }
        else if(r > 0.1f)
        {
            return AIController.Dificult.Medium;
        }
       
        return AIController.Dificult.Easy;
    }

    /// <summary>
    /// Uniform draw: 10% Hard, 40% Medium, 50% Easy.
    /// </summary>
    private AIControllerClient.Dificult GetBotDificultClient()
    {
        var r = UnityEngine.Random.value;
        if (r < 0.1f) {
            return AIControllerClient.Dificult.Hard;
        } else if (r < 0.5f) {
            return AIControllerClient.Dificult.Medium;
        }
        return AIControllerClient.Dificult.Easy;
    }

    /// <summary>
    /// Average tier of each seat with a live tank, bots included; 1 when there is none.
    /// </summary>
    private float TankAverageTier()
    {
        var playerClients = _spawnedOnServer.Where(c => c.Value != null && c.Value.isValid);
        if (playerClients != null && playerClients.Count() > 0) {
            return playerClients.Average(c => (float)c.Value.TankController.Tank.Tier);
        }
        return 1;
    }

    /// <summary>
    /// Counts live tanks per team value, looks at the first TeamsCount values and returns the
    /// lowest value holding the smallest count. With two teams at 3 and 2 tanks, the second is
    /// chosen; a tie goes to the lower value.
    /// </summary>
    private TankNetwork.GameTeam AutoBalanceTeams(TankNetwork.NetworkUserProfile profile)
    {
        var playerTankControllers = _spawnedOnServer.Where(kv => kv.Value != null && kv.Value.isValid).Select(kv => kv.Value.TankController);
        var teamCount = Enum.GetNames(typeof(TankNetwork.GameTeam)).Length;
        var total = GameRules.TeamsCount;
        int[] teams = new int[teamCount];
        foreach (var controller in playerTankControllers) {
            teams[(int)controller.Team] += 1;
        }

        var small = teams.Take(total).OrderBy(t => t).First();
        for (int i = 0; i < total; ++i) {
            if (teams[i] == small) {
                return (TankNetwork.GameTeam)i;
            }
        }

        return TankNetwork.GameTeam.A;
    }

    /// <summary>
    /// Retries a missed shot against earlier positions: every other live tank saves a snapshot,
    /// then up to 10 times the others are rewound, the shooter resumed and the shot fired again,
    /// stopping at the first hit; finally the others are resumed. The query is lazy, so each loop
    /// reads the seat table afresh.
    /// </summary>
    private void LatencyCompensation(TankController who, ref TankController target, ref Vector3 hitPoint, ref Vector3 hitNormal, ref TankController.TankArea hitArea)
    {
        var playerTankControllers = _spawnedOnServer.Where(kv => kv.Value != null && kv.Value.isValid).Select(kv => kv.Value.TankController);
        
        who.SaveSnaphot();
        foreach (var controller in playerTankControllers) {
            if (controller && controller != who)
                controller.SaveSnaphot();
        }
        for (int i = 0; i < 10; ++i)
        {
            foreach (var controller in playerTankControllers) {
                if (controller && controller != who)
                    controller.Rewind();
            }
            who.Resume();
            who.Fire(out target, out hitPoint, out hitNormal, out hitArea );
            if (target)
                break;
        }
        foreach (var controller in playerTankControllers) {
            if (controller && controller != who)
                controller.Resume();
        }
    }

    private void TankInitializedServer(TankController who)
    {
    }

    /// <summary>
    /// Resolves a shot on the server or offline. A miss, after latency compensation online, queues
    /// a fire event and plays the shot locally. A hit on an enemy, or on anyone in FFA, queues a
    /// hit event, updates stats, applies damage and notifies shooter and target. CheckKill then
    /// runs for any target hit.
    /// </summary>
    private void TankFired(TankController who)
    {
        TankController target = null;
        Vector3 hitPoint = Vector3.zero;
        Vector3 hitNormal = Vector3.zero;
        TankController.TankArea hitArea = TankController.TankArea.None;
        
        who.Fire(out target, out hitPoint, out hitNormal, out hitArea);
        who.UserProfile.ShotsFired++;

        if (!OfflineMode && target == null)
        {
            LatencyCompensation(who, ref target, ref hitPoint, ref hitNormal, ref hitArea);
        }
        
        if (target == null)
        {
            var firedMsg = new TankNetwork.WorldEvent {
                eventType = WorldEventType_TankFired,
                whoId = who.UserId,
                targetId = -1,
                hitPoint = hitPoint,
                hitNormal = hitNormal,
                hitArea = (short)TankController.TankArea.None
            };
            _worldEventMessageList.Add(firedMsg);
            who.ClientFired(hitPoint, hitNormal);
        }
        else
        {
            var score = 0;

            var friendlyFire = false;
            if (!GameRules.isTeams || ((who.Team != target.Team) && (who.Team != TankNetwork.GameTeam.None) && (target.Team != TankNetwork.GameTeam.None)))
            {

                var hitMsg = new TankNetwork.WorldEvent
                {
                    eventType = WorldEventType_TankHit,
                    whoId = who.UserId,
                    targetId = target.UserId,
                    hitPoint = hitPoint,
                    hitNormal = hitNormal,
                    hitArea = (short) hitArea
                };

                _worldEventMessageList.Add(hitMsg);

                who.UserProfile.ShotsHit++;
                who.UserProfile.HitsAtEnemyRear += hitArea == TankController.TankArea.Back ? 1 : 0;

                var damageInflicted = target.ServerRegisterUserReceiveHit(who, hitPoint, hitNormal, hitArea);
                who.UserProfile.DamageInflicted += damageInflicted;
                // friendlyFire is set when one hit deals at least the target's full energy, and
                // then adds the one-shot score.
                friendlyFire = damageInflicted >= target.Tank.CurrentAttributes.TotalEnergy;
                if (friendlyFire)
                {
                    score += ScoresMath.OSKill();
                }

                var hitAreaMsg = new TankNetwork.HitAreaEvent { hitArea = hitArea };
                if(who.connectionToClient != null)
                    who.connectionToClient.SendByChannel(ServerHitArea, hitAreaMsg, 2);
                
                // Channel 2 carries both direct notices.
                if (target.connectionToClient != null)
                    target.connectionToClient.SendByChannel(ServerHitReceived, hitMsg, 2);
            }  
            CheckKill(target, who, score);            
        }
    }

    /// <summary>
    /// Applies power-up damage from who to target. The power-up id rides in hitArea; damage is
    /// BaseDamage × multiplier rounded up, so 30 × 1.25 gives 38. CheckKill is told it is a
    /// power-up, which keeps the kill cam off.
    /// </summary>
    public void PowerUpHit(TankController who, TankController target, float damageMultiplier, short id) {
        if (who && target)
        {
            var powerUpHit = new TankNetwork.WorldEvent();
            powerUpHit.whoId = who.UserId;
            powerUpHit.targetId = target.UserId;
            powerUpHit.hitPoint = Vector3.zero;
            powerUpHit.hitNormal = Vector3.up;
            powerUpHit.hitArea = id;
            powerUpHit.eventType = WorldEventType_PowerUpHit;
            _worldEventMessageList.Add(powerUpHit);
            if (target.connectionToClient != null)
                target.connectionToClient.SendByChannel(ServerPowerUpHit, powerUpHit, 2);

            var damage = Mathf.CeilToInt(who.OriginalAtributes.BaseDamage * damageMultiplier);
            who.UserProfile.DamageInflicted += damage;
            target.ApplyDamage(damage, who);
            CheckKill(target, who, 0 , true);
        }
    }

    /// <summary>
    /// Settles a kill once the target's energy is at or below 0. Score is the caller's bonus plus
    /// the tier kill score, combo and revenge; it goes to the killer and, in DeathMatch, to the
    /// killer's team. Loot drops at the target, a half-score assist is credited, and one-life modes
    /// update the stats controller and may set the kill cam. Online the event goes to all clients;
    /// offline it is serialized and passed to OnKilled.
    /// </summary>
    void CheckKill(TankController target, TankController who, int score, bool isPowerUp = false)
    {
        if (target && who && target.Energy <= 0)
        {
            
            var killMsg = new TankNetwork.KillEvent();
            killMsg.isKillCam = false;
            killMsg.isFirstBlood = ScoresMath.FirstBlood;
            // First blood stays recorded on the killer once earned.
            who.UserProfile.HasFirstKill = who.UserProfile.HasFirstKill || ScoresMath.FirstBlood;

            score += ScoresMath.Kill(target.Tank.Tier);
            score += ScoresMath.Combo(who.ComboMultiplier);
            if (who.WhoKilledMe == target.UserId)
            {
                score += ScoresMath.Revenge();
                who.WhoKilledMe = -1;
            }
            
            UpdatePlayerServerTeamScore(who, score);
            UpdateServerTeamScore(TankNetwork.GameMode.DeathMatch, who.Team, score);

            who.UserProfile.Kills += 1;
            target.UserProfile.Deaths += 1;

            killMsg.eventType = WorldEventType_TankKilled;
            killMsg.whoId = who.UserId;
            killMsg.targetId = target.UserId;

            if (_lootSpawner != null) {
                // Loot is given the direction from the target toward the killer.
                _lootSpawner.SpawnLoot(target.transform.position, (who.transform.position - target.transform.position).normalized);
            }
            target.ServerRegisterUserKilled(who);

            killMsg.assistId = -1;
            if (target.Assisted != null && target.Assisted)
            {
                var assistScore = ScoresMath.Kill(target.Tank.Tier) / 2;
                UpdatePlayerServerTeamScore(target.Assisted, assistScore);
                // The assist half score is added to the killer's team, not the assister's.
                UpdateServerTeamScore(TankNetwork.GameMode.DeathMatch, who.Team, assistScore);
                killMsg.assistId = target.Assisted.UserId;
            }
            target.ClearAssists();

            who.nKills++;

            // In modes without respawn the target stays dead; with a stats controller the death is
            // recorded and survivors are paid.
            if(GameRules != null && GameRules.CanRespawn == false)   
            {    
                target.DontRespawn = true;

                if (_playerStatsController != null) {
                    var client = _spawnedOnServer.Values.FirstOrDefault(x =>  x != null && x.isValid && x.TankController == target);
                    if (client != null && client.isValid) {
                        _playerStatsController.PlayerDied(client);
                    }
                    
                    if (GameRules.Mode == TankNetwork.GameMode.LastManStanding) {
                        // Each surviving tank other than the target earns a score scaled by the
                        // alive count; when that count is 1 the kill cam shows, unless a power-up
                        // made the kill.
                        var alivePlayerCount = _spawnedOnServer.Values.Count(x => x != null && x.isValid && x.TankController.IsAlive);
                        foreach (var C in _spawnedOnServer.Values) {
                            if (C != null && C.isValid && C.TankController.IsAlive && C.TankController != target) {
                                UpdatePlayerServerTeamScore(C.TankController, ScoresMath.LastManStandingSurviveScore(alivePlayerCount, target.Tank.Tier));
                            }
                        }
                        if (alivePlayerCount == 1) {
                            killMsg.isKillCam = !isPowerUp;
                        }
                    } else if (GameRules.Mode == TankNetwork.GameMode.HardcoreDeathMatch) {
                        // The killer's whole team scores the kill; when the target's team has no
                        // live tank left, each of them also gets a victory bonus and the kill cam
                        // shows, unless from a power-up.
                        var alivePlayerCount = _spawnedOnServer.Values.Count(x => x != null && x.isValid && x.TankController.IsAlive && x.TankController.Team == target.Team);
                        foreach (var C in _spawnedOnServer.Values) {
                            if (C != null && C.isValid) {
                                if (C.TankController.Team == who.Team) {
                                    UpdatePlayerServerTeamScore(C.TankController, ScoresMath.HardcoreDeathMatchKill(target.Tank.Tier));
                                    if (alivePlayerCount == 0) {
                                        UpdatePlayerServerTeamScore(C.TankController, ScoresMath.HardcoreDeathMatchVictory(C.TankController.Tank.Tier));
                                    }
                                }
                            }
                        }
                        if (alivePlayerCount == 0) {
                            killMsg.isKillCam = !isPowerUp;
                        }
                    }
                }
            }

            if(!OfflineMode)
                NetworkServer.SendByChannelToAll(ServerKilled, killMsg, 2 );
            else {

                NetworkMessage nm = new NetworkMessage();
                NetworkWriter nw = new NetworkWriter();
                killMsg.Serialize(nw);
                nm.reader = new NetworkReader(nw);

                OnKilled(nm);
            }
        }
    }

    /// <summary>
    /// The list exists only after a server or offline start, so pure clients skip this.
    /// </summary>
    void FixedUpdate()
    {
        if (_worldEventMessageList != null)
        {
            SendWorldEvents();            
        }
    }

    /// <summary>
    /// Flushes queued world events unreliably to all clients once more than _sendEventsRate of
    /// fixed time has passed. The timer resets to 0 instead of carrying the remainder. Offline the
    /// queue is cleared without sending.
    /// </summary>
    void SendWorldEvents()
    {
        _sendElapsedTime += Time.fixedDeltaTime;
        if (_sendElapsedTime > _sendEventsRate)
        {
            _sendElapsedTime = 0f;
            if (!OfflineMode && _worldEventMessageList.Count > 0)
            {
                NetworkServer.SendUnreliableToAll(ServerWorldEvents, _worldEventMessageList);
            }
            _worldEventMessageList.Clear();
        }
    }

    /// <summary>
    /// Items and loot together; null unless both spawners and their lists exist.
    /// </summary>
    public IEnumerable<Transform> GetAllSpawnedItems()
    {
        if (_itemSpawner != null && _lootSpawner != null && _itemSpawner.Spawned != null && _lootSpawner.Spawned != null)
        {
            return _itemSpawner.Spawned.Concat(_lootSpawner.Spawned);
        }
        return null;
    }
    #endregion
}
