/*
 * Runs a capture-the-flag flag whose state the server alone decides and that clients mirror and
 * react to. On the server, Update checks every valid spawned tank within _radius while the flag is
 * at spawn or dropped, and CollidedWith lets an enemy steal it or a teammate return a dropped
 * flag. While the flag is stolen, it follows its carrier and reports when the carrier is near
 * Objective; it drops if the carrier dies or disappears. Update marks the object dirty every
 * server frame, so OnSerialize sends carrier id, recoverer id, spawn flag and state. OnDeserialize
 * on clients turns those ids back into tanks, compares the new state with the previous one, moves
 * the flag and raises the matching events. LateUpdate keeps the client-side flag on the carrier's
 * mount point.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;

/// <summary>
/// Represents a Flag in a CampaignGame, be it offline or online.
/// If in offline mode FlagController is instatiated by the GameController and spawned and small Server is not active.
/// However if in online mode the Flag is defined in 3DCampaignNetworkControllerPrefab and this object is only spawned after server boots.
/// </summary>
[NetworkSettings(channel = 1, sendInterval = 0.1f)]
public class FlagController : NetworkBehaviour
{
    /// <summary>
    /// Tinted on clients once the local player is found: team A colour if the flag's team matches
    /// the local player's team, otherwise team B colour.
    /// </summary>
    [SerializeField] private MeshRenderer[] _renderers;
    [SerializeField] private Color _teamAColor;
    [SerializeField] private Color _teamBColor;
    /// <summary>
    /// Activated in OnDeserialize only after the local player has been found, so the flag is not
    /// shown before it is coloured.
    /// </summary>
    [SerializeField] private GameObject _model;

    // Events
    public Action<TankController> EventStolen;
    /// <summary>
    /// Raised only in OnDeserialize on a Dropped to InSpawn transition; the argument is the tank
    /// matching the recoverer id, or null if none is found locally.
    /// </summary>
    public Action<TankController> EventRecovered;
    /// <summary>
    /// Raised every server frame while the carrier is within _radius of Objective, and on clients
    /// at each update while within 0.6 of that radius.
    /// </summary>
    public Action<FlagController> EventFlagInObjective;
    /// <summary>
    /// Raised on clients on a Stolen to InSpawn transition, only if the previous carrier can still
    /// be found.
    /// </summary>
    public Action<FlagController, TankController> EventCaptured;
    /// <summary>
    /// Raised on clients only on a Stolen to Dropped transition.
    /// </summary>
    public Action<FlagController> EventFlagDropped;
    /// <summary>
    /// Invoked by CollidedWith, FlagDropped and FlagCaptured whenever they change the state,
    /// without any arguments.
    /// </summary>
    public Action EventStateChanged;

    /// <summary>
    /// Stays None until Setup runs; it reaches clients only in the initial serialization, as the
    /// enum name.
    /// </summary>
    private TankNetwork.GameTeam _team = TankNetwork.GameTeam.None;
    public TankNetwork.GameTeam Team
    {
        get { return _team; }
    }
    private Transform _spawn;
    /// <summary>
    /// Must be assigned before the flag is stolen, because both server Update and OnDeserialize
    /// read its position while a carrier holds it.
    /// </summary>
    private Transform _objective;
    /// <summary>
    /// On the server this is set by CollidedWith; on clients it is rebuilt from _capturedById on
    /// each deserialize.
    /// </summary>
    private TankController _capturedBy;
    public TankController CapturedBy
    {
        get { return _capturedBy; }
    }

    /// <summary>
    /// User ids are synced as Int16 and -1 means no tank; a -1 id makes the client-side lookups
    /// return null.
    /// </summary>
    private short _capturedById = -1;
    private short _recoveredById = -1;
    private bool _inSpawn = true;

    /// <summary>
    /// This flag is in the spawn area.
    /// </summary>
    public bool InSpawn
    {
        get { return _inSpawn; }
    }

    /// <summary>
    /// AtBase is an alias with the same value as InSpawn, so both serialize as 0 when cast to int.
    /// </summary>
    public enum FlagState
    {
        InSpawn,
        Stolen,
        Dropped,
        AtBase = InSpawn
    };

    public Transform Spawn
    {
        get { return _spawn; }
        set { _spawn = value; }
    }

    public Transform Objective
    {
        get { return _objective; }
        set { _objective = value; }
    }

    private FlagState _flagState = FlagState.InSpawn;

    public FlagState State
    {
        get { return _flagState; }
        set { _flagState = value; }
    }

    private TankController _localPlayer;

    /// <summary>
    /// Used as the pickup distance in IsInsideArea and as the objective distance on the server;
    /// clients use 0.6 of it, which is 3 units.
    /// </summary>
    private float _radius = 5.0f;

    /// <summary>
    /// Call before the object is spawned, so the first serialization carries the correct team.
    /// </summary>
    public void Setup(TankNetwork.GameTeam team)
    {
        _team = team;
    }

    /// <summary>
    /// Acts only on the server for a live tank while the flag is InSpawn or Dropped. An enemy
    /// steals it from either state. A teammate only returns a Dropped flag; a teammate touching a
    /// flag already at spawn changes nothing.
    /// </summary>
    public void CollidedWith(TankController controller)
    {
        if (isServer && controller && controller.IsAlive)
        {
            if (_flagState == FlagState.InSpawn || _flagState == FlagState.Dropped)
            {
                Debug.Log(controller.UserProfile.Nickname + _flagState);
                if (controller.Team != _team)
                {
                    _capturedBy = controller;
                    _capturedById = controller.UserId;
                    // Clears any earlier recoverer so clients do not report a stale recovery after
                    // the steal.
                    _recoveredById = -1;
                    transform.position = _capturedBy.transform.position;
                    // The 0.6 scale marks a carried flag; FlagDropped and the return branch
                    // restore scale 1.
                    transform.localScale = Vector3.one * 0.6f;

                    _inSpawn = false;
                    _flagState = FlagState.Stolen;

                    if (EventStateChanged != null)
                    {
                        EventStateChanged();
                    }
                    
                    // New Scores Counter
                    App.NetworkManager.UpdatePlayerServerTeamScore(controller, ScoresMath.StealFlag());
                }
                else if (_flagState == FlagState.Dropped)
                {
                    // Zeroing the local transform puts the flag back at its parent's origin.
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                    transform.localScale = Vector3.one;

                    _recoveredById = controller.UserId;
                    _inSpawn = true;
                    _flagState = FlagState.InSpawn;

                    if (EventStateChanged != null)
                    {
                        EventStateChanged();
                    }
                    
                    // New Scores Counter
                    App.NetworkManager.UpdatePlayerServerTeamScore(controller, ScoresMath.RecoverFlag());
                }
            }
        }
    }

    private void Update()
    {
        if (isServer)
        {
            // A Stolen flag is skipped here, so a second tank cannot take it straight from its
            // carrier.
            if (_flagState == FlagState.InSpawn || _flagState == FlagState.Dropped)
            {
                // Flag inside area bounds to update state
                foreach (TankNetworkManager.Client controller in App.NetworkManager.SpawnedOnServer.Values)
                {
                    if (controller.isValid && IsInsideArea(controller.TankController))
                    {
                        FlagState stateBefore = _flagState;
                        CollidedWith(controller.TankController);
                        // The loop stops at the first tank that changes the state, so only one
                        // tank can steal or return the flag in a given frame.
                        if (_flagState != stateBefore)
                        {
                            break;
                        }
                    }
                }
            }

            if (_capturedBy)
            {
                // The else branch also runs if the carrier is set but the state is no longer
                // Stolen.
                if (_capturedBy.IsAlive && _flagState == FlagState.Stolen)
                {
                    // Keep the flag it attached to the player
                    transform.position = _capturedBy.transform.position;

                    // For example, a carrier 3 units from Objective is under the 5-unit radius, so
                    // the event fires, and it keeps firing each frame while the carrier stays that
                    // close.
                    float distance = (_capturedBy.transform.position - _objective.position).magnitude;
                    if (distance < _radius)
                    {
                        if (EventFlagInObjective != null)
                        {
                            EventFlagInObjective(this);
                        }
                    }
                }
                else
                {
                    FlagDropped();
                }
            }
            else if (_flagState == FlagState.Stolen)
            {
                FlagDropped();
            }

            // Marking the object dirty every frame makes OnSerialize run at each send interval of
            // 0.1 s, even if nothing has changed.
            SetDirtyBit(1);
        }
    }

    /// <summary>
    /// Only visual: it moves the client-side flag to the carrier's TankBody FlagPosition when there
    /// is one, and to the tank's own transform otherwise.
    /// </summary>
    private void LateUpdate()
    {
        if (isClient)
        {
            if ( _capturedBy && _capturedBy.IsAlive && _flagState == FlagState.Stolen)
            {
                Transform flagPosition;
                if (_capturedBy.TankVisual != null && _capturedBy.TankVisual is TankBody)
                {
                    TankBody tankBody = (TankBody) _capturedBy.TankVisual;
                    flagPosition = tankBody.FlagPosition;
                }
                else
                {
                    flagPosition = _capturedBy.transform;
                }

                transform.position = flagPosition.position;
                transform.rotation = flagPosition.rotation;
            }
        }
    }

    /// <summary>
    /// Flag got dropped, store position. Game goes on.
    /// </summary>
    public void FlagDropped()
    {
        // Clears both ids so the next serialization reports no carrier and no recoverer.
        _capturedBy = null;
        _capturedById = -1;
        _recoveredById = -1;
        // The flag is left where it is but placed on the ground plane at y 0.
        transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
        transform.rotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        _flagState = FlagState.Dropped;

        if (EventStateChanged != null)
        {
            EventStateChanged();
        }
    }

    /// <summary>
    /// Only the server changes state here: the flag goes back to local zero and InSpawn, and
    /// clients turn the Stolen to InSpawn transition into EventCaptured.
    /// </summary>
    public void FlagCaptured()
    {
        if (isServer)
        {
            transform.localPosition = Vector3.zero;
            _inSpawn = true;
            _capturedBy = null;
            _capturedById = -1;
            _recoveredById = -1;
            _flagState = FlagState.InSpawn;

            if (EventStateChanged != null)
            {
                EventStateChanged();
            }
        }
    }

    /// <summary>
    /// Function called to serialize server stateCaptured data.
    /// </summary>
    /// <param name="writer"></param>
    /// <param name="initialState"></param>
    /// <returns></returns>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        // The write order must match OnDeserialize exactly: team string (initial only), capturer
        // Int16, recoverer Int16, bool, then state as Int32. Returning true always sends the data.
        if (initialState)
        {
            writer.Write(_team.ToString());
        }
        writer.Write(_capturedById);
        writer.Write(_recoveredById);
        writer.Write(_inSpawn);
        writer.Write((int)_flagState);

        return true;
    }

    /// <summary>
    /// Function called to deserialize server stateCaptured data.
    /// </summary>
    /// <param name="reader"></param>
    /// <param name="initialState"></param>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            // Enum.Parse throws if the received name is not a GameTeam member.
            _team = (TankNetwork.GameTeam)Enum.Parse(typeof(TankNetwork.GameTeam), reader.ReadString());
        }

        // Find Local Player
        if (!_localPlayer)
        {
            // The lookup is repeated on every deserialize until a local player exists; after that,
            // colours and model activation are not applied again.
            _localPlayer = App.NetworkManager.SpawnedOnClient.Find(x => x && x.isLocalPlayer);
            if (_localPlayer)
            {
                foreach (var flagRenderer in _renderers)
                {
                    flagRenderer.material.SetColor("_Color", _team == _localPlayer.Team ? _teamAColor : _teamBColor);
                }
                _model.SetActive(true);
            }
        }

        // The old state and old capturer id are saved before the new values are read, so the
        // switch below can detect transitions.
        FlagState oldstateFlag = _flagState;
        short oldcapturedById = _capturedById;

        _capturedById = reader.ReadInt16();
        _recoveredById = reader.ReadInt16();
        _inSpawn = reader.ReadBoolean();
        _flagState = (FlagState)reader.ReadInt32();

        // Resolves the previous carrier from its old id, for the capture and drop transitions.
        TankController oldCapturedBy = App.NetworkManager.SpawnedOnClient.Find(x => oldcapturedById != -1 && x && x.UserId == oldcapturedById);
        _capturedBy = App.NetworkManager.SpawnedOnClient.Find(x => _capturedById != -1 && x && x.UserId == _capturedById);
        TankController _recoveredBy = App.NetworkManager.SpawnedOnClient.Find(x => _recoveredById != -1 && x && x.UserId == _recoveredById);

        // Only a change from the saved state triggers movement and events, except in Stolen, which
        // also checks for a change of carrier and the objective distance on every update.
        switch (_flagState)
        {
            case FlagState.InSpawn:
                // Dropped to InSpawn means a teammate returned the flag.
                if (oldstateFlag == FlagState.Dropped)
                {
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                    transform.localScale = Vector3.one;
                    if (EventRecovered != null)
                    {
                        EventRecovered(_recoveredBy);
                    }
                }
                else if (oldstateFlag == FlagState.Stolen)
                {
                    // Stolen to InSpawn means the carrier scored, because FlagCaptured resets the
                    // flag without going through Dropped.
                    transform.localPosition = Vector3.zero;
                    transform.localRotation = Quaternion.identity;
                    transform.localScale = Vector3.one;
                    if (EventCaptured != null && oldCapturedBy)
                    {
                        EventCaptured(this, oldCapturedBy);
                    }
                }
                break;

            case FlagState.Stolen:
                // A fresh steal only moves the flag and raises the event if the carrier tank is
                // found on this client.
                if (oldstateFlag == FlagState.Dropped || oldstateFlag == FlagState.InSpawn)
                {
                    if (_capturedBy)
                    {
                        // The flag is placed at the TankBody's FlagPosition when TankVisual is a
                        // TankBody, otherwise at the tank transform.
                        transform.position = _capturedBy.TankVisual != null && _capturedBy.TankVisual as TankBody ? _capturedBy.TankVisual.FlagPosition.position : _capturedBy.transform.position;
                        transform.rotation = _capturedBy.TankVisual != null && _capturedBy.TankVisual as TankBody ? _capturedBy.TankVisual.FlagPosition.rotation : _capturedBy.transform.rotation;
                        transform.localScale = Vector3.one * 0.6f;
                        if (EventStolen != null)
                        {
                            EventStolen(_capturedBy);
                        }
                    }
                }
                // Covers a carrier change that arrives with no Dropped update in between, for
                // example id 4 followed by id 7 while both updates read Stolen.
                if (oldstateFlag == FlagState.Stolen && _capturedById != oldcapturedById && _capturedBy)
                {
                    transform.position = _capturedBy.TankVisual != null && _capturedBy.TankVisual as TankBody ? _capturedBy.TankVisual.FlagPosition.position : _capturedBy.transform.position;
                    transform.rotation = _capturedBy.TankVisual != null && _capturedBy.TankVisual as TankBody ? _capturedBy.TankVisual.FlagPosition.rotation : _capturedBy.transform.rotation;
                    transform.localScale = Vector3.one * 0.6f;
                    if (EventStolen != null)
                    {
                        EventStolen(_capturedBy);
                    }
                }

                // Update flag position
                if (_capturedBy && _capturedBy.IsAlive)
                {
                    float distance = (_capturedBy.transform.position - _objective.position).magnitude;
                    // With _radius 5 the client threshold is 3 units, stricter than the server's
                    // 5.
                    if (distance < _radius*0.6f)  // test from player closer to position
                    {
                        if (EventFlagInObjective != null)
                        {
                            EventFlagInObjective(this);
                        }
                    }
                }
                break;

            case FlagState.Dropped:
                // Stolen to Dropped: the flag lands at the old carrier's x and z with y 0, or at
                // its own position if that tank is gone.
                if (oldstateFlag == FlagState.Stolen)
                {
                    // Falls back to the flag's own position when the previous carrier can no
                    // longer be found.
                    var newPosotion = oldCapturedBy ? oldCapturedBy.transform.position : transform.position;
                    transform.position = new Vector3(newPosotion.x, 0f, newPosotion.z);
                    transform.rotation = Quaternion.identity;
                    transform.localScale = Vector3.one;
                    if (EventFlagDropped != null)
                    {
                        EventFlagDropped(this);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// A missing, destroyed or dead tank is never inside the area. The test is a sphere, inclusive
    /// at exactly _radius.
    /// </summary>
    private bool IsInsideArea(TankController controller)
    {
        if(!controller || controller.transform == null || !controller.IsAlive)
        {
            return false;
        }
        Vector3 deltaDistance = transform.position - controller.transform.position;
        float distance = deltaDistance.magnitude;

        return distance <= _radius;
    }

    private void UNetVersion()
    {
    }

    /// <summary>
    /// Matches channel 1 in the NetworkSettings attribute on the class.
    /// </summary>
    public override int GetNetworkChannel()
    {
        return 1;
    }
}
