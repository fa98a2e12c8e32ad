/*
 * Runs one networked tank for both the owning client and the server, with an offline mode that
 * takes both roles on one device. The owning client predicts its own movement each fixed step by
 * applying its input, storing the input with the resulting state, and sending inputs to the server
 * in batches. When the server state it receives differs from that prediction, it snaps to the
 * server state and replays the newer inputs. The server applies the queued inputs, runs reload and
 * respawn timers, and records a ring of past poses for rewinding. It serializes its state every
 * fixed step, and other clients blend toward that state. Hit areas, armor damage, assists, item
 * pickups and power-up attribute multipliers are all computed here.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System;
using Mathf = UnityEngine.Mathf;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;


[NetworkSettings(channel = 1, sendInterval = 0.1f)]
public partial class TankController : NetworkBehaviour, Controllable, ILogicSync
{
    /// <summary>
    /// Turned around world up to the turret angle on every applied input. Its position, with the
    /// height forced to 1.2, is where fire raycasts start.
    /// </summary>
    [SerializeField]
    private Transform _turretPivot = null;
    /// <summary>
    /// Awake and OnDrawGizmos take the first BoxCollider found among this group's children. That
    /// collider is the one Depenetration pushes out of walls and other tanks.
    /// </summary>
    [SerializeField]
    private Transform _colliderGroup = null;

    /// <summary>
    /// Invoked by FireEffect on every shot, for local and remote tanks alike.
    /// </summary>
    [SerializeField]
    private UnityEvent _fired = null;
    [SerializeField]
    private UnityEvent _explode = null;
    /// <summary>
    /// Invoked as the last step of ClientKilled, after the death state is set.
    /// </summary>
    [SerializeField]
    private UnityEvent _killed = null;

    /// <summary>
    /// Marks the tank controlled by this device in offline play. Most branches meant only for the
    /// local player test either isLocalPlayer or this flag.
    /// </summary>
    [SerializeField]
    private bool _offlineLocalPlayer = false;
    /// <summary>
    /// When true, ClientKilled skips Explode, so no explosion effect plays and the visual is never
    /// hidden.
    /// </summary>
    [SerializeField]
    private bool _skipKillFeedback = false;
    /// <summary>
    /// When true, DisableVisual still moves the collider layer but leaves the tank visual active.
    /// </summary>
    [SerializeField]
    private bool _skipHideTankVisual = false;

    /// <summary>
    /// Divided by _historySaveTimeSeconds and rounded up, this gives the number of history nodes.
    /// For example, 1 / 0.1 gives 10 nodes.
    /// </summary>
    [SerializeField]
    private float _historyTotalTimeSeconds = 1f;
    /// <summary>
    /// SaveState overwrites one history node each time its accumulated step time exceeds this
    /// interval.
    /// </summary>
    [SerializeField]
    private float _historySaveTimeSeconds = 0.1f;

    // how much time respawn takes
    private float _respawnTimeSeconds = 10f;

    private BoxCollider _boxCollider;
    /// <summary>
    /// Radius of the overlap sphere that Depenetration uses to collect nearby colliders. It is
    /// computed once in Awake from the box size.
    /// </summary>
    private float _collisionRadius;
    private int _comboMultiplier;
    private int _energy;
    /// <summary>
    /// For each attacker, holds the energy that attacker actually removed from this tank.
    /// ApplyDamage fills it, HandleAssist reads it, and ClearAssists empties it.
    /// </summary>
    private Dictionary<TankController, int> _damagesReceived = null;
    private TankController _assisted;
    private float _distanceDriven;
    private bool _scope;
    /// <summary>
    /// Stays -1 until ClientKilled stores the killer's UserId.
    /// </summary>
    private short _whoKilledMe = -1;

    //registered event
    public Action<TankController> EventFired;
    /// <summary>
    /// Raised from OnStartLocalPlayer, from OnStartClient and from Ready, so a listener may receive
    /// it more than once for the same tank.
    /// </summary>
    public Action<TankController> EventInitialized;
    /// <summary>
    /// Raised by ClientReceiveHit with the attacker and the area that was struck.
    /// </summary>
    public Action<TankController, TankArea> EventHitReceived;
    public Action<TankController, bool> EventConquestTrigger;

    /// <summary>
    /// CalculateHitArea picks Front, Back or Side. None stays when Fire does not hit another living
    /// tank, and ServerRegisterUserReceiveHit then applies no armor multiplier.
    /// </summary>
    public enum TankArea
    {
        None, Front, Back, Side
    }

    public short FrontHits { get; set; }
    public short SideHits { get; set; }
    public short BackHits { get; set; }

    public short WhoKilledMe {
        get { return _whoKilledMe; }
        set { _whoKilledMe = value; }
    }

    public int MaxComboMultiplier { get; set; }

    /// <summary>
    /// The setter clamps the value to 0..10 and raises MaxComboMultiplier when the clamped value
    /// exceeds it. Setting 12 stores 10. Setting -3 stores 0. ClientKilled resets the victim to 0
    /// and adds one to the killer.
    /// </summary>
    public int ComboMultiplier
    {
        get { return _comboMultiplier; }
        set
        {
            if(value > 10)
                _comboMultiplier = 10;
            else if (value < 0)
                _comboMultiplier = 0;
            else
                _comboMultiplier = value;

            if (_comboMultiplier > MaxComboMultiplier)
                MaxComboMultiplier = _comboMultiplier;
        }
    }

    public float DistanceDriven { get { return _distanceDriven; } }
    public bool Scope { get { return _scope; } }
    public bool IsAlive { get { return Energy > 0; } }

    /// <summary>
    /// The raycast mask is the bitwise complement of this constant, so every layer whose bit is set
    /// in the constant is skipped by fire rays.
    /// </summary>
    public static readonly int FireIgnoreMask = ~2622500;
    /// <summary>
    /// The setter clamps the value to 0..TotalEnergy of the current, power-up-adjusted attributes,
    /// then casts through short. Setting -30 stores 0. If TotalEnergy is 100, setting 140 stores
    /// 100.
    /// </summary>
    public int Energy
    {
        get
        {
            return _energy;
        }
        set
        {
            _energy = (short)Mathf.Clamp(value, 0, CurrentAtributes.TotalEnergy);
        }
    }

    public TankController Assisted
    {
        get
        {
            return _assisted;
        }
    }

    public float ReloadPercent
    {
        get;
        set;
    }

    /// <summary>
    /// Both conditions must hold. On a client, ReloadPercent arrives from the server, while
    /// _reloading is only cleared by ClientReloadMinDelay one second after a shot. So a client
    /// cannot refire sooner than that even if the server reports a full reload.
    /// </summary>
    public bool CanFire
    {
        get
        {
            return Mathf.Approximately(ReloadPercent, 1f) && !_reloading;
        }
    }

    public short RespawnTime { get; set; }

    public short UserId
    {
        get { return UserProfile.PlayerId; }
    }

    public TankNetwork.NetworkUserProfile UserProfile { get; set; }
    public TankNetwork.GameTeam Team { get; set; }
    public bool DontRespawn { get; set; }

    /// <summary>
    /// Setting the tank item re-caches the original attributes and recomputes the current ones.
    /// </summary>
    public TankData.Item Tank
    {
        get { return _tank; }
        set
        {
            _tank = value;
            CacheCurrentAttributes();
        }
    }

    /// <summary>
    /// Rebuilt from OriginalAtributes on every fixed step by UpdatePowerUpsAttributeModifier, so
    /// writes to it from elsewhere last at most one step.
    /// </summary>
    public TankData.Attributes CurrentAtributes { get; set; }
    public TankData.Attributes OriginalAtributes { get; set; }
    public bool IsOfflineLocalPlayer { get { return _offlineLocalPlayer; } }

    private TankData.Item _tank;
    private ITankVisual _tankBody;
    private float _currentReloadTime;
    private bool _reloading = false;
    private bool _waitingToRespawn = false;
    private float _currentRespawnTime = 0f;
    private GameHud _gameHud;
    private InputController _inputController;
    private float _turretTargetRotation;
    private float _turretVelocity;
    private Rigidbody _rigidbody;
    private float _velocity;
    private float _verticalVelocity;
    private float _turnVelocity;
    private float _rotation;
    private float _turretRotation;
    private bool _initialized = false;
    private Animation _animation;
    private bool _offlinePlay = false;
    private double _lastPacket;
    private double _packetRemaningTime;
    private double _clientNoInputCountDown = 0;
    private int _lastRespawnTick = 0;

    public ITankVisual TankVisual { get { return _tankBody; } }
    public float Velocity { get { return _velocity; } }
    public Transform TankTransform { get { return transform; } }
    public Transform TurretTransform { get { return _turretPivot; } }

    /// <summary>
    /// ApplyInput accelerates by Force * y / mass - ForwardFriction * velocity. At full forward
    /// input this reaches zero when velocity equals Force / (ForwardFriction * mass). That is the
    /// value returned here, using the tank data's mass. For example, Force 600, friction 2 and mass
    /// 30 give 10.
    /// </summary>
    public float MaxSpeed
    {
        get
        {
            return CurrentAtributes.Force / (CurrentAtributes.ForwardFriction * Tank.Data.Mass);
        }
    }

    /// <summary>
    /// The local tank smooths with a factor that depends on frame time, about 0.1 at 60 frames per
    /// second. Remote tanks get 1, which means jump straight to the target.
    /// </summary>
    public float LerpFactor
    {
        get
        {
            if (isLocalPlayer || _offlineLocalPlayer)
            {
                return Time.deltaTime * 6;
            }

            return 1;
        }
    }

    /// <summary>
    /// The visual's Init receives this controller, so assign the visual before anything that calls
    /// into _tankBody.
    /// </summary>
    public void SetVisual(ITankVisual visual)
    {
        _tankBody = visual;
        _tankBody.Init(this);
    }

    public Transform Turret
    {
        get
        {
            return _turretPivot;
        }
        set
        {
            _turretPivot = value;
        }
    }

    public UnityEvent Fired { get { return _fired; } set { _fired = value; } }

    // controller own state
    private float _sendElapsedTime;
    private float _stateBufferElapsedTime;
    /// <summary>
    /// Incremented once per local fixed step. The server copies each input's tick into its state,
    /// which lets Reconciliate match server states against predictions.
    /// </summary>
    private int _inputTicks;
    private TankNetwork.UserInput _userInput;
    /// <summary>
    /// Commands predicted but not yet confirmed by a server state. Reconciliate trims it, and
    /// RespawnLocal clears it.
    /// </summary>
    private List<UserCommand> _userCommandLocal;
    /// <summary>
    /// Inputs gathered since the last send. SendCommands sends them as one message and empties the
    /// list.
    /// </summary>
    private NetworkMessageList<TankNetwork.UserInput> _userInputMessage;
    private GameCamera _camera;

    // NOTICE: start public debug stuff
    public float HistoryTotalTimeSeconds
    {
        get
        {
            return _historyTotalTimeSeconds;
        }
        set
        {
            _historyTotalTimeSeconds = value;
        }
    }

    public float HistorySaveTimeSeconds
    {
        get
        {
            return _historySaveTimeSeconds;
        }
        set
        {
            _historySaveTimeSeconds = value;
        }
    }

    public float RespawnTimeSeconds
    {
        get
        {
            return _respawnTimeSeconds;
        }
        set
        {
            _respawnTimeSeconds = value;
        }
    }

    public bool OfflineLocalPlayer
    {
        get
        {
            return _offlineLocalPlayer;
        }
        set
        {
            _offlineLocalPlayer = value;
        }
    }

    public bool SkipKillFeedback
    {
        get
        {
            return _skipKillFeedback;
        }
        set
        {
            _skipKillFeedback = value;
        }
    }

    /// <summary>
    /// Counts input batches that ServerRegisterUserInput dropped because they arrived faster than
    /// their tick time allows.
    /// </summary>
    public int SkipPacketCount { get; set; }
    // NOTICE: end debug stuff

    // server stuff
    private CircularLinkedList<TankNetwork.UserState> _stateBuffer;
    /// <summary>
    /// Write cursor into the pose history. SaveState overwrites this node and then moves to Next.
    /// </summary>
    private CircularLinkedList<TankNetwork.UserState>.Node<TankNetwork.UserState> _bufferStateNode;
    /// <summary>
    /// Read cursor set by SaveSnaphot and moved backwards by each Rewind call.
    /// </summary>
    private CircularLinkedList<TankNetwork.UserState>.Node<TankNetwork.UserState> _rewindbufferStateNode;
    private Transform _aim;
    private bool _isDragging;
    /// <summary>
    /// Value of _rotation - _rotationOffset captured when a touch drag starts. While dragging, it
    /// is the base for turret angles.
    /// </summary>
    private float _rotationWhenPressed;
    /// <summary>
    /// Set when a drag ends so the turret base carries on from the same angle instead of jumping to
    /// the hull heading.
    /// </summary>
    private float _rotationOffset;
    /// <summary>
    /// Armor fractions keyed by short ids. Only the largest value applies, and ApplyDamage
    /// subtracts that fraction of the damage.
    /// </summary>
    private Dictionary<short, float> _powerUpArmor;
    private TankNetworkManager _tankNetworkManager;
    private Dictionary<short, float> _powerUpMovementIncrease;
    private int _uav;
    private int _emp;

    public Dictionary<short, float> PowerUpArmor
    {
        get
        {
            return _powerUpArmor;
        }
    }

    /// <summary>
    /// Returns the largest entry, not the sum. For example, {0.2, 0.5} gives 0.5. A null or empty
    /// dictionary gives 0.
    /// </summary>
    public float ActivePowerUpArmor
    {
        get
        {
            float effect = 0;
            if (PowerUpArmor == null || PowerUpArmor.Count == 0)
                return effect;

            foreach (float armor in PowerUpArmor.Values)
            {
                if (armor > effect)
                    effect = armor;
            }

            return effect;
        }
    }
    
    public Dictionary<short, float> PowerUpMovementIncrease
    {
        get
        {
            return _powerUpMovementIncrease;
        }
    }

    /// <summary>
    /// Also returns the largest entry. It raises the input clamp in ApplyInput and scales the stick
    /// vector in MoveDirection.
    /// </summary>
    public float ActivePowerUpMovementIncrease
    {
        get
        {
            float effect = 0;
            if (PowerUpMovementIncrease == null || PowerUpMovementIncrease.Count == 0)
                return effect;

            foreach (float armor in PowerUpMovementIncrease.Values)
            {
                if (armor > effect)
                    effect = armor;
            }

            return effect;
        }
    }
    /// <summary>
    /// Floored at 0, so decrementing below zero stores 0.
    /// </summary>
    public int UAV
    {
        get
        {
            return _uav;
        }
        set
        {
            _uav = Mathf.Max(0, value);
        }
    }
    public int EMP
    {
        get
        {
            return _emp;
        }
        set
        {
            _emp = Mathf.Max(0, value);
        }
    }

    public int nKills { get; set; }
    public int nCombos { get; set; }
    public int nOneShotKills { get; set; }
    public int nRevenge { get; set; }
    public int nSoftPacks { get; set; }
    public int nHardPacks { get; set; }
    public int nScorePack { get; set; }
    public int nGasPack { get; set; }
    public int nFixPacks { get; set; }
    public int nFireRatePacks { get; set; }
    public int nFirePowerPacks { get; set; }

    public int nDropsTotal { get { return nSoftPacks + nHardPacks + nScorePack + nGasPack + nFixPacks + nFireRatePacks + nFirePowerPacks; } }
    private List<TankRelatedPowerUp> _tankRelatedPowerUps;
    private Dictionary<short, TankData.AttributesChange> _cardPowerUpsAttributesChange;
    private List<PowerUpCardData> _usedCards;

    public List<TankRelatedPowerUp> TankRelatedPowerUps
    {
        get
        {
            return _tankRelatedPowerUps;
        }
    }

    public Dictionary<short, TankData.AttributesChange> CardPowerUpsAttributesChange
    {
        get
        {
            return _cardPowerUpsAttributesChange;
        }
    }

    public List<PowerUpCardData> UsedCards
    {
        get { return _usedCards; }
    }

    public bool InsideConquestArea { get; set; }

    /// <summary>
    /// Pairs one tick's input with the state predicted after applying it. Reconciliate overwrites
    /// the state when it replays inputs.
    /// </summary>
    private class UserCommand
    {
        public TankNetwork.UserInput input;
        public TankNetwork.UserState state;

        public UserCommand(TankNetwork.UserInput input, TankNetwork.UserState state)
        {
            this.input = input;
            this.state = state;
        }
    }

    /// <summary>
    /// Input ticks per second. It sets the command list's starting capacity, the warning threshold
    /// of 60 pending commands, and the 1/30 s each input is worth in ServerRegisterUserInput.
    /// </summary>
    private const int _TicsPerSec = 30;

    /// <summary>
    /// Height of the energy bar above the tank. The smaller zoom offset is used while scoped.
    /// </summary>
    private float _energyBarOffset = 5;
    private float _energyBarZoomOffset = 3.2f;

    /// <summary>
    /// Caches components and the collision radius, and decides whether this is offline play. Online
    /// tanks run InitTank here. Offline tanks run it in Start, after InitState.
    /// </summary>
    private void Awake()
    {
        _rigidbody = GetComponent<Rigidbody>();
        _boxCollider = _colliderGroup.GetComponentInChildren<BoxCollider>();

        // 0.5 * 0.5 * 16 adds 4 to each squared side. For a 3 x 5 box, a = 25 + 4 = 29 and b = 9 +
        // 4 = 13, so the radius is sqrt(42), about 6.48. That is well beyond the box's half
        // diagonal of about 2.9.
        var a = Mathf.Pow(Mathf.Max(_boxCollider.size.x, _boxCollider.size.z), 2) + (0.5f * 0.5f) * 16;
        var b = Mathf.Pow(Mathf.Min(_boxCollider.size.x, _boxCollider.size.z), 2) + (0.5f * 0.5f) * 16;
        _collisionRadius = Mathf.Sqrt(a + b);

        _tankNetworkManager = App.NetworkManager;
        // Offline play needs the client scene not ready and the manager in OfflineMode. The
        // 10-second respawn default is then replaced by the manager's value.
        _offlinePlay = !ClientScene.ready && _tankNetworkManager != null && _tankNetworkManager.OfflineMode;
        _respawnTimeSeconds = _tankNetworkManager.RespawnTimeSeconds;
        _damagesReceived = new Dictionary<TankController, int>();

        if (!_offlinePlay)
            InitTank();
    }

    /// <summary>
    /// Only one role branch runs per step: owning client, server, other clients, or neither, which
    /// is offline play. The offline reload and HUD block at the end runs after whichever branch
    /// ran.
    /// </summary>
    private void FixedUpdate()
    {
        if (isLocalPlayer)
        {
            if (_initialized && !_tankNetworkManager.StopRegisteringInputs)
            {
                UpdatePowerUpsAttributeModifier();
                // Reconciliation runs before the new tick is predicted, so that prediction and any
                // replay start from the corrected state.
                Reconciliate(_receivedStateFromServer);

                // send commands
                _userInput.tick = ++_inputTicks;

                // The clone is what gets recorded and sent. _userInput itself keeps being written
                // by MoveDirection, TurretAngle and FireButtonState between steps.
                var inputClone = _userInput.Clone() as TankNetwork.UserInput;
                ApplyInput(inputClone);

                var state = new TankNetwork.UserState(inputClone.tick, _rigidbody.position, _rotation,
                    _velocity, _turnVelocity, _turretRotation, _turretTargetRotation, Energy, ReloadPercent);

                var userCommand = new UserCommand(inputClone, state);
                _userCommandLocal.Add(userCommand);

                _userInputMessage.Add(inputClone);

                // 60 pending commands is two seconds of unconfirmed ticks at 30 per second. Only a
                // warning is logged; nothing is discarded.
                if (_userCommandLocal.Count > _TicsPerSec * 2)
                    Debug.LogWarning("taking too long to receive from server");

                // keep sending stuff...
                SendCommands();

                if(!DontRespawn)
                    RespawnCountDown();
            }
        }
        else if (isServer)
        {
            UpdatePowerUpsAttributeModifier();

            if (Energy > 0)
            {
                // Distance is added only while alive. This stops the jump to a spawn point from
                // counting; RespawnCountDown also resets _lastPosition to the spawn.
                float dist = (transform.position - _lastPosition).magnitude;
                _distanceDriven += dist;
                _lastPosition = transform.position;
            }

            // Inputs are applied in arrival order. Each one stamps its tick on the server state,
            // so the state a client receives names the last input it includes.
            foreach (var cmd in _userInputReceived)
            {
                ApplyInput(cmd);

                _currentServerState.tick = cmd.tick;
                _currentServerState.position = _rigidbody.position;
                _currentServerState.rotation = _rotation;
                _currentServerState.velocity = _velocity;
                _currentServerState.turnVelocity = _turnVelocity;
                _currentServerState.turretRotation = _turretRotation;
                _currentServerState.turretTargetRotation = _turretTargetRotation;

                // History is saved per applied input rather than per frame, so the timing of
                // history nodes follows input time.
                SaveState();
            }

            // Energy and reload are written once, after all inputs, so they show this step's final
            // values.
            _currentServerState.energy = (short)Energy;
            _currentServerState.reload = ReloadPercent;

            _userInputReceived.Clear();

            ServerUpdateReloadTime();

            if (!DontRespawn)
                RespawnCountDown();

            // The object is marked dirty on every server step, so OnSerialize sends
            // _currentServerState at each network send interval.
            SetDirtyBit(1);
        }
        else if (isClient)
        {
            // OnDeserialize resets this counter. After 40 seconds with no state from the server,
            // the manager unspawns this remote tank.
            _clientNoInputCountDown += Time.fixedDeltaTime;
            if (_clientNoInputCountDown > 40.00000f)
            {
                _tankNetworkManager.ForceUnspawn(gameObject);
            }

            // Only states with a tick later than the last respawn are followed. Otherwise a state
            // sent before the respawn would drag the tank back toward where it died.
            if (Energy > 0 && _receivedStateFromServer.tick > _lastRespawnTick)
            {
                // move towards last received state - its not fully correct but follows approximation

                var distance = Vector3.Distance(_rigidbody.position, _receivedStateFromServer.position);
                // Gaps over 20 units snap at once. Smaller gaps close by fixedDeltaTime * 2.333
                // per step, about 4.7% of the gap at a 0.02 s step.
                if (distance > 20f)
                {
                    _rigidbody.MovePosition(_receivedStateFromServer.position);
                }
                else
                {
                    _rigidbody.MovePosition(Vector3.Lerp(_rigidbody.position, _receivedStateFromServer.position
                        , Time.fixedDeltaTime * 2.333f));
                }

                _rigidbody.MoveRotation(Quaternion.Lerp(_rigidbody.rotation, Quaternion.AngleAxis(_receivedStateFromServer.rotation, Vector3.up)
                    , Time.fixedDeltaTime * 2.333f));

                _turretPivot.rotation = Quaternion.Lerp(_turretPivot.rotation, Quaternion.AngleAxis(_receivedStateFromServer.turretRotation, Vector3.up)
                    , Time.fixedDeltaTime * 2.333f);
            }
        }
        else
        {
            // Offline tanks that are not the local player apply whatever _userInput holds; Start
            // creates an empty one for them.
            UpdatePowerUpsAttributeModifier();
            if (_userInput != null)
                ApplyInput(_userInput);

            if(!DontRespawn)
                RespawnCountDown();
        }

        // Offline play has no server, so reload runs here. The previous percent is passed so the
        // HUD can compare it with the new one.
        if (_offlinePlay)
        {
            var PrevReloadPercent = ReloadPercent;
            ServerUpdateReloadTime();

            _gameHud.UpdateEnergyBar(UserId, Energy);
            if (_offlineLocalPlayer)
                _gameHud.UpdateReloadTimeSightAim(PrevReloadPercent, ReloadPercent);
        }
    }
    /// <summary>
    /// Offline setup only. Online tanks get the same state, HUD binding and start callbacks through
    /// serialization and the networking callbacks.
    /// </summary>
    private void Start()
    {
        if (_offlinePlay)
        {
            InitState();
            InitTank();

            // find the game hud and bind the player energy bar to it
            _gameHud.CreateEnergyBar(UserId, UserProfile.Nickname, UserProfile.ClanName, UserProfile.CountryFlag, transform, CurrentAtributes.TotalEnergy);
            _gameHud.SetTeam(UserId, Team);
            _gameHud.ShowEnergyBar(UserId);

            if (_offlineLocalPlayer)
                OnStartLocalPlayer();
            else
            {
                OnStartClient();
                _userInput = new TankNetwork.UserInput();
            }

        }
    }

    /// <summary>
    /// Creates one TankRelatedPowerUp component for each power-up listed by the manager, plus empty
    /// power-up and card collections. ActivatePowerUp and CalculateAttributesAndPowerUps rely on
    /// these collections. The aim object is a child that Update moves to the raycast hit point.
    /// </summary>
    private void InitTank()
    {
        _lastPosition = transform.position;
        _gameHud = Utils.FindTypeTag<GameHud>();
        _aim = new GameObject("aim").transform;
        _aim.parent = transform;

        //I need to create all powerups.
        _tankRelatedPowerUps = new List<TankRelatedPowerUp>();
        foreach (var powerUpData in _tankNetworkManager.PowerUps)
        {
            var newPowerUp = gameObject.AddComponent<TankRelatedPowerUp>();
            newPowerUp.Init(powerUpData);

            _tankRelatedPowerUps.Add(newPowerUp);
        }

        _cardPowerUpsAttributesChange = new Dictionary<short, TankData.AttributesChange>();
        _powerUpArmor = new Dictionary<short, float>();
        _powerUpMovementIncrease = new Dictionary<short, float>();
        _usedCards = new List<PowerUpCardData>();
    }

    /// <summary>
    /// Each part is toggled only when it exists. The fire input is cleared whenever an input
    /// controller exists, so a held button cannot keep firing while controls are off.
    /// </summary>
    public void SetCameraActive(bool active)
    {
        if (_camera != null)
        {
            if (active)
                _camera.EnableOrbit();
            else
                _camera.DisableOrbit();
        }

        if (Camera.main != null)
            Camera.main.enabled = active;
        
        if(_inputController != null)
        {
            _inputController.enabled = active;
            FireButtonState(false);
        }

        if (_gameHud != null)
        {
            if (active)
                _gameHud.ShowSightAim();
            else
            {
                _gameHud.HideEnergyBar(UserId);
                _gameHud.HideSightAim();

                // if exiting the battle and the player is in scope mode turn it off
                if (_scope)
                    _inputController.ScopePress();
            }
        }
    }

    /// <summary>
    /// Runs only for the tank controlled by this device. While alive, the camera writes the turret
    /// target angle through SetRotation.
    /// </summary>
    private void Update()
    {
        if ((_offlinePlay && _offlineLocalPlayer) || (isLocalPlayer && _camera != null))
        {
            if (IsAlive)
            {
                var defaultCamRot = _camera.YMinLimit;
                _camera.SetRotation(ref _turretTargetRotation, ref defaultCamRot);
            }

            if (_waitingToRespawn && !IsAlive && !DontRespawn)
                _gameHud.UpdateRespawnCountDown(_respawnTimeSeconds - _currentRespawnTime);

            RaycastHit hit;
            // The HUD's sight follows the aim object, which moves to wherever the turret's forward
            // ray hits. On a miss the aim object keeps its last position.
            if (FireInDirection(_turretPivot.forward, out hit))
                _aim.position = hit.point;
        }
    }

    /// <summary>
    /// Angle is in radians, and a positive angle turns counterclockwise. Rotating (0, 1) by pi/2
    /// gives (-1, 0), since x = 0*0 - 1*1 and y = 0*1 + 1*0.
    /// </summary>
    public Vector2 Rotate2D(Vector2 v, float angle)
    {
        float sin = Mathf.Sin(angle);
        float cos = Mathf.Cos(angle);

        float tx = v.x;
        float ty = v.y;

        return new Vector2(cos * tx - sin * ty, cos * ty + sin * tx);
    }

    /// <summary>
    /// Returns a horizontal push that moves the box out of every overlapping tank or wall at the
    /// proposed position. Each overlap adds its direction times its depth. Against another tank
    /// chassis only half the depth is added, so one tank moves half the overlap. The tank's own
    /// collider is skipped.
    /// </summary>
    private Vector3 Depenetration(Quaternion newRotation, Vector3 moveDelta)
    {
        Vector3 adepenetration = Vector3.zero;
        var newPosition = _boxCollider.transform.position + moveDelta;

        Collider myCollider = _boxCollider;

        var mask = LayerMask.GetMask("Tank", "ShortWall", "Wall");
        var touching = Physics.OverlapSphere(newPosition, _collisionRadius, mask);
        foreach (var otherCollider in touching)
        {
            if (otherCollider == myCollider)
                continue;

            Vector3 direction = Vector3.zero;
            float distance = 0f;

            // NOTE: This function can generate wyerd issues.....
            if (Physics.ComputePenetration(myCollider,
                newPosition,
                newRotation,
                otherCollider,
                otherCollider.transform.position,
                otherCollider.transform.rotation,
                out direction, out distance))
            {
                // Ignore the y
                direction.y = 0f;
                if (otherCollider.gameObject.CompareTag("GameplayTankChassis"))
                {
                    adepenetration += direction * (distance / 2);
                }
                else
                {
                    adepenetration += direction * distance;
                }
            }
        }

        return adepenetration;
    }

    private bool DepenetrateFromGround(out float depenetration)
    {
        var extraDistance = 0.005f;

        var originY = transform.position.y;

        // Heights strictly between 0 and 0.005 count as resting on the ground. This is the only
        // case that returns false.
        if (0 < originY && originY < extraDistance)
        {
            // dont depenetrate if is close to the floor?...
            depenetration = 0;
            return false;
        }

        var deltaY = 0f;

        // Above the ground band, gravity builds vertical velocity and gives this step's fall.
        if (originY > extraDistance)
        {
            _verticalVelocity += Physics.gravity.y * Time.fixedDeltaTime;
            deltaY = _verticalVelocity * Time.fixedDeltaTime;

            originY += deltaY;
        }

        // If the predicted or current height is below 0.005, the delta instead moves the tank to
        // 0.0025 and stops the fall. For example, y = -0.1 gives a delta of 0.1025. y = 0 also
        // lands here with a delta of 0.0025.
        if (originY < extraDistance)
        {
            deltaY = -transform.position.y + (extraDistance / 2);
            _verticalVelocity = 0;
        }

        depenetration = deltaY;
        return true;
    }

    /// <summary>
    /// The stick direction is taken relative to the turret, so pushing up always drives toward
    /// where the turret aims. The stick angle md is added to the turret-to-hull angle td, and
    /// rotating an up vector by the sum gives the desired direction in the hull's frame. Its x
    /// drives turning and its y drives thrust. With the stick straight up and the turret aligned
    /// with the hull, the result is (0, 1), full forward with no turn. With the turret at 90
    /// degrees to the hull, it is pure turning.
    /// </summary>
    private void ApplyInput(TankNetwork.UserInput userInput)
    {
        if (Energy <= 0)
            return;

        // The clamp allows 1 plus the movement bonus, matching how MoveDirection scaled the vector
        // before sending it.
        var direction = Vector2.ClampMagnitude(userInput.direction, 1f + ActivePowerUpMovementIncrease);

        Vector3 turretVector = Quaternion.AngleAxis(_turretTargetRotation, Vector3.up) * Vector3.forward;
        Vector3 tankVector = Quaternion.AngleAxis(_rotation, Vector3.up) * Vector3.forward;

        Vector2 turretV = new Vector2(turretVector.x, turretVector.z);
        Vector2 tankV = new Vector2(tankVector.x, tankVector.z);

        var magnitude = direction.magnitude;
        var md = 0f;
        if (magnitude > 0f)
            md = Vector2.Angle(Vector2.up, direction) * Mathf.Sign(-direction.x);

        var cross = Vector3.Cross(turretVector, tankVector);
        // The sign of the cross product's y picks which side the turret is on, so td is a signed
        // angle.
        var td = Vector2.Angle(turretV, tankV) * Mathf.Sign(cross.y);

        var angle = td + md;
        direction = Rotate2D(Vector2.up * magnitude, angle * Mathf.Deg2Rad);

        // Turn acceleration is TurnForce times lateral input over mass, minus friction times the
        // current turn velocity, integrated with one Euler step.
        var turnForce = CurrentAtributes.TurnForce * direction.x / _rigidbody.mass;
        turnForce -= CurrentAtributes.RotationFriction * _turnVelocity;

        _turnVelocity += turnForce * Time.fixedDeltaTime;
        // With no lateral component the turn stops at once instead of coasting.
        if (Mathf.Approximately(direction.x, 0f))
            _turnVelocity = 0f;

        _rotation += _turnVelocity * Time.fixedDeltaTime;

        var newRot = Quaternion.AngleAxis(_rotation, Vector3.up);
        transform.rotation = newRot;

        // Forward motion follows the same force-minus-friction pattern but is not zeroed, so the
        // tank coasts down through friction.
        var force = CurrentAtributes.Force * direction.y / _rigidbody.mass;
        force -= CurrentAtributes.ForwardFriction * _velocity;

        _velocity += force * Time.fixedDeltaTime;

        var moveDelta = newRot * Vector3.forward * _velocity * Time.fixedDeltaTime;

        // The transform is moved directly rather than through rigidbody forces. Depenetration
        // pushes back out of overlaps at the new pose.
        transform.position += moveDelta + Depenetration(newRot, moveDelta);

        float depetration;
        if (DepenetrateFromGround(out depetration))
            transform.position += Vector3.up * depetration;

        // The target angle comes straight from input. The visible turret follows with a 0.1 s
        // smooth damp, limited by TurretSpeed.
        _turretTargetRotation = userInput.turretAngle;
        _turretRotation = Mathf.SmoothDampAngle(_turretRotation, _turretTargetRotation, ref _turretVelocity, 0.1f,
            CurrentAtributes.TurretSpeed, Time.fixedDeltaTime);

        _turretPivot.rotation = Quaternion.AngleAxis(_turretRotation, Vector3.up);

        // Firing zeroes reload on every role. Only the server or offline play raises EventFired.
        // Clients also start a one-second timer before _reloading can clear.
        if (userInput.fire && CanFire)
        {
            ReloadPercent = 0;
            _currentReloadTime = 0;
            _reloading = true;

            FireEffectLocal();

            if (isServer)
            {
                if (EventFired != null)
                    EventFired(this);
            }
            else
            {
                if (_offlinePlay && EventFired != null)
                    EventFired(this);

                Invoke("ClientReloadMinDelay", 1f);
            }
        }
    }

    /// <summary>
    /// Rounds to the nearest multiple of 360 / divisions. With 8 divisions the half step is 22.5.
    /// For 30, remaining is 1 (odd), so 22.5 + 22.5 = 45. For 50, remaining is 2, giving 45. For
    /// -30 the result is -45.
    /// </summary>
    private float ClampAngle(float currAngle, int divisions = 8)
    {
        var snapAngle = (360f / divisions) / 2;
        var remaining = (int)(currAngle / snapAngle);
        var offset = Mathf.Abs(remaining) % 2 == 1 ? (Mathf.Sign(currAngle) * snapAngle) : 0f;
        currAngle = snapAngle * remaining + offset;

        return currAngle;
    }

    /// <summary>
    /// The local tank's own shot also shakes the camera, vibrates the device and plays the shoot
    /// effect from its own position.
    /// </summary>
    public void FireEffectLocal()
    {
        FireEffect(transform.position);
        if (isLocalPlayer || _offlineLocalPlayer)
        {
            _camera.ShotCamAnim();
            HapticFeedback.GenerateFeedback(HapticFeedback.FeedbackType.HEAVY);
            _tankBody.Shoot(transform.position);
        }
    }

    /// <summary>
    /// Remote tanks play their shoot effect at the given point. The local tank's own shoot effect
    /// is played by FireEffectLocal.
    /// </summary>
    public void FireEffect(Vector3 point)
    {
        _fired.Invoke();
        if (!isLocalPlayer && !_offlineLocalPlayer)
            _tankBody.Shoot(point);
    }

    /// <summary>
    /// The ray follows the current smoothed turret rotation, not the target. A tank is reported
    /// only if it is alive and is not this tank. A hit on anything else still returns its point and
    /// normal.
    /// </summary>
    public void Fire(out TankController tank, out Vector3 hitPosition, out Vector3 hitNormal, out TankArea area)
    {
        tank = null;
        hitPosition = Vector3.zero;
        hitNormal = Vector3.zero;
        area = TankArea.None;

        RaycastHit hit;

        var forward = Quaternion.AngleAxis(_turretRotation, Vector3.up) * Vector3.forward;
        if (FireInDirection(forward, out hit))
        {
            hitPosition = hit.point;
            hitNormal = hit.normal;

            var other = hit.collider.GetComponentInParent<TankController>();
            if (other && other.IsAlive && other != this)
            {
                tank = other;
                area = other.CalculateHitArea(hitPosition, hitNormal);
            }
        }
    }

    public bool FireInDirection(Vector3 direction)
    {
        RaycastHit trash;
        return FireInDirection(direction, out trash);
    }

    /// <summary>
    /// The ray starts from the turret position with its height fixed at 1.2 and reaches 1000 units.
    /// The local tank passes every result to the HUD, including misses.
    /// </summary>
    public bool FireInDirection(Vector3 direction, out RaycastHit hit)
    {
        var origin = _turretPivot.position;
        origin.y = 1.2f;
    
        var result = Physics.Raycast(origin, direction, out hit, 1000f, FireIgnoreMask);

        if (isLocalPlayer || _offlineLocalPlayer)
            _gameHud.UpdateRaycastHit(hit);

        return result;
    }

    /// <summary>
    /// True only when the first hit collider's GameObject is on layer 8.
    /// </summary>
    public bool FireHitsTank(Vector3 direction)
    {
        RaycastHit hit;

        return (FireInDirection(direction, out hit)) && (hit.collider.gameObject.layer == 8);
    }

    /// <summary>
    /// Offline play skips this because ServerUpdateReloadTime clears _reloading locally.
    /// </summary>
    private void ClientReloadMinDelay()
    {
        if (_offlinePlay)
            return;

        _reloading = false;
    }

    /// <summary>
    /// Any physics contact zeroes both speeds, so the tank stops dead instead of sliding.
    /// </summary>
    private void OnCollisionEnter(Collision col)
    {
        _velocity = 0f;
        _turnVelocity = 0f;
    }

    // is enough to only check Remote Players - Local player can be controlled in the controller directly
    public TankArea CalculateHitArea(Vector3 hitPos, Vector3 hitNormal)
    {
        var rotation = Quaternion.AngleAxis(_rotation, Vector3.up);
        Vector3 forward = rotation * Vector3.forward;

        var dot = Vector3.Dot(hitNormal, forward);
        if (dot > Trigonometry.cos60)
            return TankArea.Front;
        else if (dot < Trigonometry.negativeCos60)
            return TankArea.Back;

        return TankArea.Side;
    }

    /// <summary>
    /// Item pickups are resolved only on the server or offline, and only for a living tank. Map
    /// event triggers run on clients and offline. A host that is both server and client therefore
    /// does pickups but not map events.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        // NOTICE: Conquest trigger won't collide with the folliwing event triggers if the conquest trigger is first in the hierarchy

        if (other.tag == "ConquestController")
            return;

        if (isServer || _offlinePlay)
        {
            if (IsAlive)
            {
                var item = other.gameObject.GetComponent<Item>();
                if (item != null)
                {
                    // Destroy only takes effect at the end of the frame. The Collided flag stops a
                    // second trigger contact in the meantime from applying the same item again.
                    if (item.Collided)
                        return;

                    item.Collided = true;
                    item.ApplyEffect(this);

                    Destroy(item.gameObject);

                    var pickUpEvent = new TankNetwork.PowerUpEvent();
                    pickUpEvent.whoId = UserId;

                    // These powerUpType codes are the ones CollectedLoot branches on, so the two
                    // lists must change together.
                    switch (item.Type)
                    {
                        case Item.ItemType.FixPackItem:
                            pickUpEvent.powerUpType = 2;
                            // A repair clears the damage record, so damage taken before the repair
                            // no longer earns an assist.
                            ClearAssists();
                            nFixPacks++;
                            break;
                        case Item.ItemType.SoftCurrencyItem:
                            pickUpEvent.powerUpType = 0;
                            // Offline play calls CollectedLoot, which counts this pickup itself,
                            // so counting it here as well would count it twice.
                            if (!_offlinePlay)
                                nSoftPacks++;
                            break;
                        case Item.ItemType.HardCurrencyItem:
                            pickUpEvent.powerUpType = 1;
                            if (!_offlinePlay)
                                nHardPacks++;
                            break;
                        case Item.ItemType.DamagePowerUpItem:
                            pickUpEvent.powerUpType = 3;
                            // Damage and fire-rate pickups are counted here in every mode, because
                            // CollectedLoot activates them without counting.
                            nFirePowerPacks++;
                            break;
                        case Item.ItemType.FireRatePowerUpItem:
                            pickUpEvent.powerUpType = 4;
                            nFireRatePacks++;
                            break;
                        case Item.ItemType.ScoreItem:
                            pickUpEvent.powerUpType = 5;

                            // Score is granted on the server when the item is picked up, to both
                            // the profile and the team total.
                            var rewardDropScore = UserProfile.Profile.League.RewardDropScore;
                            UserProfile.Score += rewardDropScore;
                            if (_tankNetworkManager != null)
                                _tankNetworkManager.UpdateServerTeamScore(TankNetwork.GameMode.DeathMatch, Team, rewardDropScore);
                            if (!_offlinePlay)
                                nScorePack++;
                            break;
                        case Item.ItemType.GasItem:
                            pickUpEvent.powerUpType = 6;
                            if (!_offlinePlay)
                                nGasPack++;
                            break;
                    }

                    // The owner's client is told on channel 2 and runs CollectedLoot there.
                    // Offline play calls it directly.
                    if(connectionToClient != null)
                        connectionToClient.SendByChannel(TankNetworkManager.TankPickUpItem, pickUpEvent, 2);
                    else if (_offlinePlay)
                        CollectedLoot(pickUpEvent.powerUpType);
                }
            }
        }

        if (!isServer || _offlinePlay)
        {
            if(IsAlive)
            {
                var trigger = other.gameObject.GetComponent<MapEventTrigger>();
                if (trigger != null)
                    trigger.RunEvent(transform, _velocity);
            }
        }

    }

    /// <summary>
    /// Client-side reaction to a pickup code. It counts the currency, score and gas drops,
    /// activates the damage and fire-rate power-ups, and plays the repair effect, which also clears
    /// assists. Accolades and loot totals appear only for the local tank. The soft reward shown is
    /// rounded after the VIP multiplier; for example, 10 at 1.5 shows 15.
    /// </summary>
    public void CollectedLoot(short powerUpType)
    {
        // i get the data from PowerUpData class
        if (powerUpType == 2)
        {
            _tankBody.Pickup(Item.ItemType.FixPackItem);

            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.HealthPickUp, 0);

            ClearAssists();
        }
        else if (powerUpType == 0)
        {
            nSoftPacks++;
            var rewardDropSoft = Mathf.RoundToInt(App.UserProfile.League.RewardDropSoft * (App.UserProfile.HasVip ? App.UserProfileData.BattleRewardMultiplier : 1));
            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.CoinPickUp, rewardDropSoft);
        }
        else if (powerUpType == 1)
        {
            nHardPacks++;
            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.DiamondPickUp, App.UserProfile.League.RewardDropHard);
        }
        else if (powerUpType == 5)
        {
            nScorePack++;
            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.Score, App.UserProfile.League.RewardDropScore);
        }
        else if (powerUpType == 6)
        {
            nGasPack++;
            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.GasPickUp, App.UserProfile.League.RewardDropGas);
        }
        else if(powerUpType == 3)
        {
            ActivatePowerUp(Item.ItemType.DamagePowerUpItem);

            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.DamagePowerUp, 0);
        }
        else if (powerUpType == 4)
        {
            ActivatePowerUp(Item.ItemType.FireRatePowerUpItem);

            if (isLocalPlayer || _offlineLocalPlayer)
                _gameHud.ShowAccolade(AccoladesManager.KillAccolades.FireRatePowerUp, 0);
        }

        if (isLocalPlayer || _offlineLocalPlayer)
        {
            _gameHud.PlayPickUpItemSound();

            _gameHud.SetScoreWindowLoot(nSoftPacks, nHardPacks, nScorePack, nGasPack);
        }

    }

    /// <summary>
    /// Requires a power-up of that item type in the list built by InitTank.
    /// </summary>
    public void ActivatePowerUp(Item.ItemType powerUpType)
    {
        _tankRelatedPowerUps.Find(x => { return x.PowerUpData.ItemType == powerUpType; }).Activate();
    }

    /// <summary>
    /// Runs on the owning client. If the slot's card data exists, the card is removed from the
    /// inventory and the slot, the server is told on channel 2, and the card is recorded as used.
    /// Otherwise nothing happens.
    /// </summary>
    public void ActivateCardPowerUp(int card, Vector3 position)
    {
        //once the activation is called take off the powerup instances from the user inventory and from the slots
        TankNetwork.PowerUpCardEvent myEvent = new TankNetwork.PowerUpCardEvent();
        myEvent.whoId = UserProfile.PlayerId;
        myEvent.powerUpSlot = (short)card;
        myEvent.position = position;

        var powerUpCardData = _tankNetworkManager.GetPowerUpCardData(App.UserProfile.GetPowerUpCardIdForSlot(card));
        if (powerUpCardData != null)
        {
            //We called all logic on client, no need to use inventory on server side
            var item = App.UserProfile.Inventory.FirstOrDefault<User.Inventory.IItem, PowerUpCardData, PowerUpCardData.Item>(powerUpCardData);
            App.UserProfile.Inventory.Remove(item);
            App.UserProfile.SetPowerUpCardSlot(null, card);

            connectionToServer.SendByChannel(TankNetworkManager.ActivatePowerUpCardEvent, myEvent, 2);

            _usedCards.Add(powerUpCardData);
        }
    }

    public void Explode()
    {
        _tankBody.Explode();
        _explode.Invoke();
        StartCoroutine(DisableVisual());
    }

    /// <summary>
    /// Resets to full energy, full reload and zero speed, facing the spawn yaw with the turret
    /// aligned. The server also gives the tank a respawn shield.
    /// </summary>
    private void Respawn(Vector3 spawnPos, Quaternion spawnRot)
    {
        if (DontRespawn)
            return;

        var state = new TankNetwork.UserState(
         _inputTicks, spawnPos, spawnRot.eulerAngles.y,
         0, 0, spawnRot.eulerAngles.y, spawnRot.eulerAngles.y, CurrentAtributes.TotalEnergy, 1f);
        
        ForceState(state);

        if (!isServer)
            _gameHud.ResetAim();

        // Stopping coroutines cancels a DisableVisual still waiting its two seconds, which would
        // otherwise hide the tank after EnableVisual shows it.
        StopAllCoroutines();
        _tankBody.Respawn();
        StartCoroutine(EnableVisual());

        _verticalVelocity = 0;
        if (isServer)
            _tankNetworkManager.ActivateRespawnShield(this);
    }

    /// <summary>
    /// Sets the elapsed time to the full duration, so the next RespawnCountDown step completes the
    /// respawn.
    /// </summary>
    public void InstantRespawnTime()
    {
        if (DontRespawn)
            return;

        _currentRespawnTime = _respawnTimeSeconds;
    }

    /// <summary>
    /// The collider layer changes at once. The visual is hidden two seconds later, unless
    /// _skipHideTankVisual is set.
    /// </summary>
    private IEnumerator DisableVisual()
    {
        int layer = LayerMask.NameToLayer("IgnoreTank");
        if (_boxCollider)
            _boxCollider.gameObject.layer = layer;

        yield return new WaitForSeconds(2);

        if (!_skipHideTankVisual)
            _tankBody.Active(false);
    }

    /// <summary>
    /// Waits one fixed step and one frame so the forced spawn pose is applied before the collider
    /// returns to the Tank layer and the visual syncs to it. It waits one more frame before showing
    /// the tank.
    /// </summary>
    private IEnumerator EnableVisual()
    {
        // wait for spawn
        yield return new WaitForFixedUpdate();
        yield return null;

        int layer = LayerMask.NameToLayer("Tank");
        if (_boxCollider)
            _boxCollider.gameObject.layer = layer;

        _tankBody.InstantSync();

        yield return null;
        _tankBody.Active(true);

        if (!isLocalPlayer && !_offlineLocalPlayer && !isServer)
            _gameHud.ShowEnergyBar(UserId);
    }

    /// <summary>
    /// Energy is not taken from the state. RespawnCountDown and OnDeserialize set it themselves.
    /// Zeroing turret velocity stops the smooth damp from carrying old motion across the jump.
    /// </summary>
    private void ForceState(TankNetwork.UserState state)
    {
        _velocity = state.velocity;
        _turnVelocity = state.turnVelocity;
        _rotation = state.rotation;
        _turretRotation = state.turretRotation;
        ReloadPercent = state.reload;
        _turretVelocity = 0;

        transform.rotation = Quaternion.AngleAxis(state.rotation, Vector3.up);
        transform.position = state.position;

        _turretTargetRotation = state.turretTargetRotation;
    }

    public void InitState()
    {
        _rotation = transform.eulerAngles.y;
        _turretRotation = _rotation;
        _turretTargetRotation = _rotation;
    }

    public void ApplyCustoms()
    {
        if (_initialized)
        {
            UpdateStats();
        }
    }

    private void UpdateStats()
    {
        if (UserProfile == null) {
            Debug.Log("User profile not found");
            return;
        }

        _tankBody.ApplyDecal(UserProfile.EquippedDecal);
        _tankBody.ApplyPattern(UserProfile.EquippedPattern);
    }

    /// <summary>
    /// Two integer digits and four decimals for each axis.
    /// </summary>
    private string FormatVector(Vector3 vect)
    {
        return string.Format("{0:00.0000}, {1:00.0000}, {2:00.0000}", vect.x, vect.y, vect.z);
    }

    /// <summary>
    /// Differs when any axis differs by more than 0.001.
    /// </summary>
    private bool IsDiff(Vector3 one, Vector3 two)
    {
        var delta = two - one;
        return
           Math.Abs(delta.x) > 0.001f ||
           Math.Abs(delta.y) > 0.001f ||
           Math.Abs(delta.z) > 0.001f;
    }

    /// <summary>
    /// Finds the predicted command with the server state's tick. If position differs by more than
    /// 0.1 units, or hull or turret target angle by more than 1 degree, it snaps to the server
    /// state and replays every later input, rewriting their states. Commands up to and including
    /// the match are then dropped. For example, with ticks 10 to 14 pending and server tick 11, idx
    /// is 1: ticks 12 to 14 are replayed and two commands are removed. An unknown tick changes
    /// nothing.
    /// </summary>
    private void Reconciliate(TankNetwork.UserState receivedState)
    {
        int idx = FindInputIndex(receivedState.tick);
        if (idx != -1)
        {
            /* One big problem that arises is tank mispredictions on wall colliders chain
             * For that point we only force a state if the predition is wrong
             */

            var positionDiff = Vector3.Distance(_userCommandLocal[idx].state.position, receivedState.position) > 0.1f;
            var rotationDiff = Mathf.Abs(Mathf.DeltaAngle(_userCommandLocal[idx].state.rotation, receivedState.rotation)) > 1f;
            var turretRotationDiff = Mathf.Abs(Mathf.DeltaAngle(_userCommandLocal[idx].state.turretTargetRotation, receivedState.turretTargetRotation)) > 1f;

            // if is very diff then goto new position
            if (positionDiff || rotationDiff || turretRotationDiff)
            {
                Debug.Log("resync state");

                ForceState(receivedState);
                for (int i = idx + 1; i < _userCommandLocal.Count; i++)
                {
                    ApplyInput(_userCommandLocal[i].input);
                    _userCommandLocal[i].state = new TankNetwork.UserState(_userCommandLocal[i].input.tick, _rigidbody.position, _rotation,
                     _velocity, _turnVelocity, _turretRotation, _turretTargetRotation, Energy, ReloadPercent);
                }
            }

            _userCommandLocal.RemoveRange(0, idx + 1);
        }

    }

    /// <summary>
    /// Step time builds up until it first exceeds the network send interval. All gathered inputs
    /// then go out in one message on channel 0.
    /// </summary>
    private void SendCommands()
    {
        _sendElapsedTime += Time.fixedDeltaTime;
        if (_sendElapsedTime > GetNetworkSendInterval())
        {
            _sendElapsedTime = 0;

            connectionToServer.SendByChannel(TankNetworkManager.ClientInputs, _userInputMessage
                , 0);

            _userInputMessage.Clear();
        }
    }

    /// <summary>
    /// Every role counts down, but only the server or offline play performs the respawn. Energy is
    /// refilled before Respawn builds its state, and the spawn point is chosen for the tank's team.
    /// </summary>
    private void RespawnCountDown()
    {
        if (_waitingToRespawn && !DontRespawn)
        {
            _currentRespawnTime += Time.fixedDeltaTime;
            if (_currentRespawnTime >= _respawnTimeSeconds)
            {
                _waitingToRespawn = false;

                if (isServer || _offlinePlay)
                {
                    Energy = CurrentAtributes.TotalEnergy;

                    ResetReload();
                    var spawn = _tankNetworkManager.SelectSpawnPoint(Team);

                    Respawn(spawn.position, spawn.rotation);
                    _lastPosition = spawn.position;

                    if (_offlinePlay)
                        RespawnLocal();
                    else
                    {
                        // Overwriting the history with the spawn pose means later rewinds cannot
                        // return the tank to where it died. The RPC carries the server tick so
                        // clients can ignore older states.
                        ResetStateHistory();
                        RpcRespawn(UserId, _currentServerState.tick, spawn.position, spawn.rotation);
                    }

                }
            }
        }
    }

    /// <summary>
    /// Runs on every client's copy of this tank. The UserId check and DontRespawn decide whether
    /// that copy acts on it.
    /// </summary>
    [ClientRpc(channel = 2)]
    private void RpcRespawn(short userId, int tick, Vector3 spawnPos, Quaternion spawnRot)
    {
        // given an username who respawned we check if what the tank who is sending the rpc is supposed to do
        if (this.UserId == userId)
        {
            if(!DontRespawn)
            {
                Respawn(spawnPos, spawnRot);
                RespawnLocal();
                _lastRespawnTick = tick;
            }
        }
    }

    /// <summary>
    /// Only the tank controlled by this device reacts. Pending predictions are dropped because they
    /// belong to the pose before death, and scope is toggled off if it was on.
    /// </summary>
    private void RespawnLocal()
    {
        if (isLocalPlayer || (_offlineLocalPlayer && !DontRespawn))
        {
            _userCommandLocal.Clear();

            // Scoping lock avoidance
            if (_scope)
                _inputController.ScopePress();

            var defaultCamRot = _camera.YMinLimit;

            _camera.InstantRotation(ref _turretTargetRotation, ref defaultCamRot);
            _inputController.ForceInput();

            ResetTurret();
            _gameHud.ShowSightAim();
            _gameHud.HideRespawnWindow();
        }
    }

    #region Networking
    /// <summary>
    /// Called for the owning client. It needs _tank set already, since the camera limits come from
    /// its data. InitClientVars must run here because the local branch of FixedUpdate uses those
    /// buffers.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        _inputController = Utils.FindTypeTag<InputController>();
        _inputController.RegisterControlable(this);

        _gameHud.CreateSightAim(_aim, Team);
        _gameHud.HideEnergyBar(UserId);
        _gameHud.SetScoreWindowLoot(nSoftPacks, nHardPacks, nScorePack, nGasPack);

        _camera = Camera.main.GetComponent<GameCamera>();
        _camera.MinDistance = _tank.InGameCamera.MinDistance;
        _camera.MaxDistance = _tank.InGameCamera.MaxDistance;
        _camera.PosOffset = _tank.InGameCamera.PosOffset;
        _camera.YMinLimit = _tank.InGameCamera.MinYDistance;
        _camera.YMaxLimit = _tank.InGameCamera.MaxYDistance;

        _camera.SetTarget(_tankBody.Turret);

        var defaultCamRot = _camera.YMinLimit;
        _camera.InstantRotation(ref _turretTargetRotation, ref defaultCamRot);
        _inputController.ForceInput();
        _camera.EnableOrbit();

        InitClientVars();
        ResetTurret();

        if (EventInitialized != null)
            EventInitialized(this);
    }

    /// <summary>
    /// Each buffer is created only if missing, so calling this from both OnStartLocalPlayer and
    /// OnDeserialize is harmless.
    /// </summary>
    private void InitClientVars()
    {
        if (_userCommandLocal == null)
            _userCommandLocal = new List<UserCommand>(_TicsPerSec);
        if (_userInputMessage == null)
            _userInputMessage = new NetworkMessageList<TankNetwork.UserInput>();

        if (_userInput == null)
            _userInput = new TankNetwork.UserInput();
    }

    public void CameraFollowLocalPlayer()
    {
        if (isLocalPlayer || IsOfflineLocalPlayer)
        {
            _camera.SetTarget(_tankBody.Turret);
        }
    }

    /// <summary>
    /// TurretAngle runs before the drag fields are zeroed, so the angle it writes uses their
    /// previous values.
    /// </summary>
    private void ResetTurret()
    {
        TurretAngle(0f);
        _rotationWhenPressed = 0;
        _rotationOffset = 0;
        _isDragging = false;
    }

    public override void OnStartClient()
    {
        _gameHud.SetEnergyBarOffset(UserId, Vector3.up * _energyBarOffset);

        if (EventInitialized != null)
            EventInitialized(this);
    }

    /// <summary>
    /// Builds a ring of ceil(total / interval) history nodes, all holding the current pose. For
    /// example, 1 / 0.3 gives 4 nodes. Writing starts at the head.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();

        // save state history
        _stateBuffer = new CircularLinkedList<TankNetwork.UserState>();
        int totalIterations = Mathf.CeilToInt(_historyTotalTimeSeconds / _historySaveTimeSeconds);

        for (int i = 0; i < totalIterations; i++)
        {
            _stateBuffer.AddLast(new TankNetwork.UserState());
            _stateBuffer.Tail.Value.position = _rigidbody.position;
            _stateBuffer.Tail.Value.rotation = _rotation;
        }
        _bufferStateNode = _stateBuffer.Head;
    }

    /// <summary>
    /// Walks the same count of nodes from the write cursor, stamping the current pose into each.
    /// </summary>
    private void ResetStateHistory()
    {
        // save state history
        int totalIterations = Mathf.CeilToInt(_historyTotalTimeSeconds / _historySaveTimeSeconds);

        for (int i = 0; i < totalIterations; i++)
        {
            _bufferStateNode.Value.position = _rigidbody.position;
            _bufferStateNode.Value.rotation = _rotation;
            _bufferStateNode = _bufferStateNode.Next;
        }
    }

    private void SaveState()
    {
        _stateBufferElapsedTime += Time.fixedDeltaTime;

        if (_stateBufferElapsedTime > _historySaveTimeSeconds)
        {
            _stateBufferElapsedTime = 0;

            _bufferStateNode.Value.position = _rigidbody.position;
            _bufferStateNode.Value.rotation = _rotation;
            _bufferStateNode = _bufferStateNode.Next;
        }
    }

    private TankNetwork.UserState _stateSnapshot = new TankNetwork.UserState();
    /// <summary>
    /// Call order is SaveSnaphot, then any number of Rewind calls, then Resume. The rewind cursor
    /// starts at the most recently written node, one before the write cursor.
    /// </summary>
    public void SaveSnaphot()
    {
        _stateSnapshot.position = _rigidbody.position;
        _stateSnapshot.rotation = _rotation;
        _rewindbufferStateNode = _bufferStateNode != null ? _bufferStateNode.Previous : null;
    }

    /// <summary>
    /// Each call moves the tank to one saved pose, then steps the cursor one node further back,
    /// roughly one save interval earlier.
    /// </summary>
    public void Rewind()
    {
        if(_rewindbufferStateNode != null)
        {
            transform.rotation = Quaternion.AngleAxis(_rewindbufferStateNode.Value.rotation, Vector3.up);
            transform.position = _rewindbufferStateNode.Value.position;
            _rewindbufferStateNode = _rewindbufferStateNode.Previous;
        }
    }

    /// <summary>
    /// Restores the pose saved by SaveSnaphot, undoing every Rewind.
    /// </summary>
    public void Resume()
    {
        transform.rotation = Quaternion.AngleAxis(_stateSnapshot.rotation, Vector3.up);
        transform.position = _stateSnapshot.position;
    }

    private void OnDestroy()
    {
        if (UserProfile != null)
        {
            _gameHud.RemoveEnergyBar(UserId);
        }

        if (_tankBody != null)
            _tankBody.Destroy();
    }

    /// <summary>
    /// Called on the shooter. The local shooter already played its own shoot effect, so only the
    /// impact is shown, lifted 0.5 units along the normal.
    /// </summary>
    public void ClientFired(Vector3 point, Vector3 normal)
    {
        if (!isLocalPlayer)
        {
            FireEffect(point);
        }

        _tankBody.Hit(point + (normal * 0.5f), normal);
        _hit.Invoke(point, normal);
    }

    /// <summary>
    /// Called on the victim. For the local victim, the HUD gets the signed angle between the turret
    /// aim and the attacker, with the sign taken from the cross product's y, to show the hit
    /// direction. Other clients flag back hits on remote tanks as critical.
    /// </summary>
    public void ClientReceiveHit(TankController who, Vector3 point, Vector3 normal, TankArea hitArea)
    {
        if (EventHitReceived != null)
            EventHitReceived(who, hitArea);

        who.ClientFired(point, normal);

        if (isLocalPlayer || _offlineLocalPlayer)
        {
            Vector3 forward = Quaternion.AngleAxis(_turretTargetRotation, Vector3.up) * Vector3.forward;
            Vector3 toOther = who.transform.position - transform.position;

            Vector3 cross = Vector3.Cross(toOther, forward);
            float dot = Vector3.Angle(forward, toOther) * Mathf.Sign(cross.y);

            _gameHud.HitMe(dot);
            _camera.Shake(0.1f, 0.6f, 4f);
        }
        else if (!isServer)
        {
            if (hitArea == TankArea.Back)
                _gameHud.PlayCritical(UserProfile.PlayerId);
        }

        _hitReceived.Invoke(point, normal);
    }

    /// <summary>
    /// Finds the attacker who removed the most energy. That attacker earns the assist if their
    /// share is at least half of TotalEnergy and they are not the killer. With TotalEnergy 100,
    /// attacker A dealt 60 and killer B dealt 40, so A is assisted. Integer division makes half of
    /// 101 equal 50.
    /// </summary>
    private void HandleAssist(TankController who)
    {
        var largest = new KeyValuePair<TankController, int>(null, 0);
        foreach (var item in _damagesReceived)
            if (largest.Value < item.Value)
                largest = item;

        if (largest.Value >= CurrentAtributes.TotalEnergy / 2 && largest.Key && largest.Key.UserId != who.UserId)
            _assisted = largest.Key;
        else
            _assisted = null;
    }

    public void ClientKilled(TankController who, bool isKillCam = false)
    {
        if (who == null)
            return;
        

        // NOTICE: fix for kill cams on clients that incorrectly indicate player is out
        if (isKillCam && isClient)
            return;

        ComboMultiplier = 0;
        WhoKilledMe = who.UserId;
        who.ComboMultiplier++;

        // Assists are settled only where damage was recorded, on the server or offline, and before
        // energy is zeroed.
        if (isServer || _offlinePlay)
            HandleAssist(who);
        Energy = 0;

        // Only X and Z rotation are frozen on death.
        if (_rigidbody)
            _rigidbody.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;

        if (!_skipKillFeedback)
            Explode();

        if (!isServer)
            _gameHud.HideEnergyBar(UserId);

        if (isLocalPlayer || _offlineLocalPlayer)
        {
            // If it is local player, it should deactivate all button first
            _gameHud.DeactivatePowerUpButton();
            _gameHud.HideSightAim();

            // Destroyed exiting agro rule
            if (_scope)
                _inputController.ScopePress();

            //Defeat vibration
            HapticFeedback.GenerateFeedback(HapticFeedback.FeedbackType.FAILURE);
        }

        // If the game rules forbid respawning, the player stays out permanently and gets the
        // spectate window instead of the respawn window.
        if (App.NetworkManager.GameRules != null && !App.NetworkManager.GameRules.CanRespawn)
        {
            DontRespawn = true;
            if (isLocalPlayer || _offlineLocalPlayer)
            {
                _gameHud.HideShotButton();
                _gameHud.HideScopeButton();
                _gameHud.DeactivatePowerUpButton();
            }
        }

        if (!DontRespawn) 
        {
            _waitingToRespawn = true;
            _currentRespawnTime = 0;

            if (isLocalPlayer || _offlineLocalPlayer)
                Invoke("ShowRespawnWindow", 0.8f);
        }
        else
        {
            if (isLocalPlayer || _offlineLocalPlayer)
                Invoke("ShowSpectateWindow", 0.8f);
        }

        if (TankRelatedPowerUps != null)
        {
            foreach (var powerUp in TankRelatedPowerUps)
            {
                powerUp.Deactivate();
            }
        }

        _killed.Invoke();
    }

    private void ShowRespawnWindow()
    {
        _gameHud.ShowRespawnWindow(_respawnTimeSeconds);
    }

    private void ShowSpectateWindow()
    {
        _gameHud.ShowSpectateWindow();
    }

    /// <summary>
    /// ReloadPercent is elapsed time over ReloadTime, capped at 1. For example, with ReloadTime 2,
    /// one second gives 0.5. Reaching the cap clears _reloading.
    /// </summary>
    private void ServerUpdateReloadTime()
    {
        if (_reloading)
        {
            _currentReloadTime += Time.fixedDeltaTime;

            if (_currentReloadTime >= CurrentAtributes.ReloadTime)
            {
                _currentReloadTime = CurrentAtributes.ReloadTime;
                _reloading = false;
            }

            ReloadPercent = _currentReloadTime / CurrentAtributes.ReloadTime;
        }
    }

    /// <summary>
    /// Only the elapsed time is set to full. Respawn's state sets ReloadPercent to 1, and if a
    /// reload was running, the next update clears _reloading.
    /// </summary>
    private void ResetReload()
    {
        _currentReloadTime = CurrentAtributes.ReloadTime;
    }

    /// <summary>
    /// Each input in a batch is worth 1/30 s. A time budget grows by the time since the last batch,
    /// capped at 2 s. A batch that fits the budget is queued and its time deducted. One that does
    /// not is dropped, counted, and the budget reset. The first batch starts exactly affordable.
    /// For example, 3 inputs cost 0.1 s, so a batch arriving 0.1 s after the previous one with an
    /// empty budget is accepted.
    /// </summary>
    public void ServerRegisterUserInput(NetworkMessageList<TankNetwork.UserInput> inputMsg)
    {
        if (inputMsg != null)
        {
            //  https://technology.riotgames.com/news/fixing-network-spike
            // fragment network packet arrive if is too fast

            const double _TicsDelta = 1d / _TicsPerSec;
            var loopDelta = inputMsg.Count * _TicsDelta;

            if (_lastPacket < 0.001f)
                _lastPacket = Time.fixedTime - loopDelta;

            var packetRate = Time.fixedTime - _lastPacket;
            _packetRemaningTime += packetRate;

            if (_packetRemaningTime > 2)
                _packetRemaningTime = 2;

            if (_packetRemaningTime >= loopDelta)
            {
                _packetRemaningTime -= loopDelta;

                for (int i = 0; i < inputMsg.Count; ++i)
                {
                    RegisterNetworkInput(inputMsg[i]);
                }
            }
            else
            {
                SkipPacketCount++;
                _packetRemaningTime = 0;
            }

            _lastPacket = Time.fixedTime;
        }
    }

    private void CacheCurrentAttributes()
    {
        OriginalAtributes = Tank.CurrentAttributes;

        CurrentAtributes = CalculateAttributesAndPowerUps(this);
    }

    public void UpdatePowerUpsAttributeModifier()
    {
        CurrentAtributes = CalculateAttributesAndPowerUps(this);
    }

    /// <summary>
    /// Starts from the given tank's original attributes and multiplies in each active tank
    /// power-up, then each card change. Taking the tank as a parameter lets damage use the
    /// attacker's modifiers.
    /// </summary>
    private TankData.Attributes CalculateAttributesAndPowerUps(TankController who)
    {
        TankData.Attributes currentAtributes = who.OriginalAtributes;

        if (who.TankRelatedPowerUps != null)
        {
            foreach (var powerUp in who.TankRelatedPowerUps)
            {
                if (powerUp.IsActive)
                    currentAtributes *= powerUp.PowerUpData.AttributesChange;
            }
        }

        if (who.CardPowerUpsAttributesChange != null)
        {
            foreach (var change in who.CardPowerUpsAttributesChange.Values)
            {
                currentAtributes *= change;
            }
        }

        return currentAtributes;
    }

    /// <summary>
    /// The attacker's base damage is scaled by this tank's armor multiplier for the area and
    /// rounded up. For example, base 30 with a rear multiplier of 1.5 gives 45. The return value is
    /// before the armor power-up reduction in ApplyDamage.
    /// </summary>
    public int ServerRegisterUserReceiveHit(TankController who, Vector3 point, Vector3 normal, TankArea hitArea)
    {
        int damage = CalculateAttributesAndPowerUps(who).BaseDamage;
        switch (hitArea)
        {
            case TankArea.Front:
                damage = (short)Mathf.CeilToInt(Tank.FrontArmorMultiplier * damage);
                break;
            case TankArea.Back:
                damage = (short)Mathf.CeilToInt(Tank.RearArmorMultiplier * damage);
                break;
            case TankArea.Side:
                damage = (short)Mathf.CeilToInt(Tank.SideArmorMultiplier * damage);
                break;
        }

        ApplyDamage(damage, who);

        ClientReceiveHit(who, point, normal, hitArea);
        return damage;
    }

    public void ApplyDamage(int damage, TankController who)
    {
        // The armor fraction is rounded up before subtracting. For example, 45 with 0.5 armor
        // becomes 45 - 23 = 22.
        damage -= Mathf.CeilToInt(damage * ActivePowerUpArmor);

        // Only energy actually removed is credited, so overkill does not inflate assists. With 10
        // energy left and 22 damage, 10 is recorded.
        var energyPreQuit = Mathf.Min(Energy, damage);
        Energy -= damage;

        if (_damagesReceived.ContainsKey(who))
            _damagesReceived[who] += energyPreQuit;
        else
            _damagesReceived.Add(who, energyPreQuit);
    }

    public void ClearAssists()
    {
        _damagesReceived.Clear();
        _assisted = null;
    }

    /// <summary>
    /// In offline play ClientKilled is not called from here.
    /// </summary>
    public void ServerRegisterUserKilled(TankController who)
    {
        Energy = 0;
        ResetReload();

        if (!_offlinePlay)
            ClientKilled(who);
    }

    public void Ready()
    {
        if (EventInitialized != null)
            EventInitialized(this);
    }

    #endregion

    #region Keyboard

    /// <summary>
    /// The stick is clamped to length 1, scaled by the movement bonus, and cut to a fifth while
    /// scoped. For example, (1, 1) becomes length 1, then 1.25 with a 0.25 bonus, then 0.25 scoped.
    /// </summary>
    public void MoveDirection(Vector2 direction)
    {
        if (_userInput == null)
            return;

        direction = Vector2.ClampMagnitude(direction, 1f);
        direction *= 1f + ActivePowerUpMovementIncrease;

        if (_scope)
            direction *= 0.2f;

        _userInput.direction = direction;

        if (direction.magnitude > 0f)
            _tankBody.SetEngineState(EngineState.Accelerating);
        else
            _tankBody.SetEngineState(EngineState.Idle);
    }

    #endregion

    #region Mouse/Touch
    /// <summary>
    /// Input is relative to a base angle. While dragging, the base is the angle captured at press.
    /// Otherwise it is the hull rotation minus the stored offset.
    /// </summary>
    public void TurretAngle(float angle)
    {
        if (_userInput == null)
            return;

        _userInput.turretAngle = angle + (_isDragging ? _rotationWhenPressed : _rotation - _rotationOffset);
    }

    /// <summary>
    /// On release the offset is set so that _rotation - _rotationOffset equals
    /// _rotationWhenPressed. The base after the drag therefore matches the one during it, and the
    /// turret does not jump.
    /// </summary>
    public void TouchedScreen(bool touched)
    {
        if (!_isDragging)
        {
            if (touched)
                _rotationWhenPressed = _rotation - _rotationOffset;
        }
        else
        {
            if (!touched)
                _rotationOffset = _rotation - _rotationWhenPressed;
        }

        _isDragging = touched;
    }

    /// <summary>
    /// Fire is latched only if the gun can fire at the moment of pressing. A dead tank leaves the
    /// input unchanged.
    /// </summary>
    public void FireButtonState(bool pressed)
    {
        if (_userInput == null || !IsAlive)
            return;

        _userInput.fire = (pressed && CanFire);

        if (pressed && CanFire && _gameHud != null)
            _gameHud.FireSoundEffect();

    }

    /// <summary>
    /// Scoping hides the tank's own body, lowers every energy bar to the zoom offset, and in
    /// offline play reports tutorial analytics.
    /// </summary>
    public void ScopeButtonState(bool pressed)
    {
        _scope = pressed;

        _camera.Scope(_scope);
        _tankBody.Render(!_scope);

        _gameHud.SetAllEnergyBarOffset(UserId, Vector3.up * (_scope ? _energyBarZoomOffset : _energyBarOffset));
        _gameHud.ScopePressed(_scope);

        if (_offlineLocalPlayer)
        {
            if (pressed)
                Analytics.TutorialBattleEnterScope();
            else
                Analytics.TutorialBattleExitScope();
        }
    }
    #endregion

    /// <summary>
    /// Linear search by tick. Returns -1 when no command has that tick.
    /// </summary>
    private int FindInputIndex(int tick)
    {
        for (int i = 0; i < _userCommandLocal.Count; ++i)
        {
            if (_userCommandLocal[i].input.tick == tick)
            {
                return i;
            }
        }

        return -1;
    }

    #region Syncvar
    /// <summary>
    /// Latest server state from OnDeserialize. The owner reconciles against it, and other clients
    /// blend toward it.
    /// </summary>
    private TankNetwork.UserState _receivedStateFromServer = new TankNetwork.UserState();

    /// <summary>
    /// Filled by RegisterNetworkInput and emptied after the server applies it each fixed step.
    /// </summary>
    private LinkedList<TankNetwork.UserInput> _userInputReceived = new LinkedList<TankNetwork.UserInput>();
    private TankNetwork.UserState _currentServerState = new TankNetwork.UserState();

    /// <summary>
    /// Accepts only ticks newer than the last applied one, with at most 24 queued. Older or
    /// repeated ticks are ignored.
    /// </summary>
    public void RegisterNetworkInput(TankNetwork.UserInput input)
    {
        if (_tankNetworkManager.StopRegisteringInputs)
            return;

        if (_userInputReceived.Count < 24 && input.tick > _currentServerState.tick)
        {
            _userInputReceived.AddLast(input);
        }
    }

    /// <summary>
    /// The initial payload also carries the profile and team after the state, and OnDeserialize
    /// must read them back in that order. Returning true means every call sends data.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            InitState();
            _currentServerState.tick = 0;
            _currentServerState.position = _rigidbody.position;
            _currentServerState.rotation = _rotation;
            _currentServerState.velocity = _velocity;
            _currentServerState.turnVelocity = _turnVelocity;
            _currentServerState.turretRotation = _turretRotation;
            _currentServerState.turretTargetRotation = _turretTargetRotation;
            _currentServerState.energy = (short)Energy;
            _currentServerState.reload = ReloadPercent;
        }

        writer.Write(_currentServerState);

        if (initialState)
        {
            writer.Write(UserProfile);
            writer.Write((Int16)Team);
        }

        return true;
    }

    /// <summary>
    /// Setting Tank recomputes attributes before Energy is set, so the clamp uses this tank's
    /// TotalEnergy. A tank that joins already dead has its visual hidden.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        _receivedStateFromServer = reader.ReadMessage<TankNetwork.UserState>();
        if (initialState)
        {
            ForceState(_receivedStateFromServer);

            UserProfile = reader.ReadMessage<TankNetwork.NetworkUserProfile>();
            UserProfile.Data = App.UserProfileData;
            Tank = UserProfile.EquippedTank;
            Team = (TankNetwork.GameTeam)reader.ReadInt16();

            UpdateStats();

            // find the game hud and bind the player energy bar to it
            _gameHud.CreateEnergyBar(UserId, UserProfile.Nickname, UserProfile.ClanName, UserProfile.CountryFlag, transform, CurrentAtributes.TotalEnergy);
            _gameHud.SetTeam(UserId, Team);

            InitClientVars();
            _initialized = true;
        }

        // Energy and reload follow the server on every update, including for the owner's predicted
        // tank.
        Energy = _receivedStateFromServer.energy;
        var PrevReloadPercent = ReloadPercent;
        ReloadPercent = _receivedStateFromServer.reload;

        if(initialState)
        {
            if (!IsAlive)
                StartCoroutine(DisableVisual());
        }

        if (isLocalPlayer)
        {
            _gameHud.UpdateReloadTimeSightAim(PrevReloadPercent, ReloadPercent);
            
        }

        // just for log who received messages
        if(isClient)
            _clientNoInputCountDown = 0f;
        
        // Each remote or owned tank's HUD bar is refreshed from the received energy on every
        // update.
        _gameHud.UpdateEnergyBar(UserId, Energy);
    }

    #endregion

    /// <summary>
    /// Draws the last received server position, the turret fire ray from height 1.2, and the
    /// collider box scaled by its local scale.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireSphere(_receivedStateFromServer.position, 1);

        Vector3 origin = _turretPivot.position;
        origin.y = 1.2f;

        Gizmos.color = Color.green;
        Gizmos.DrawLine(origin, origin + _turretPivot.forward * 100f);

        Gizmos.color = Color.blue;
        var collider = _colliderGroup.GetComponentInChildren<BoxCollider>();
        var size = collider.size;
        size.Scale(collider.transform.localScale);
        Gizmos.DrawWireCube(transform.position, size);
    }
}
