/*
 * Sets up the two capture-the-flag flags and turns their events into scoring and HUD feedback. On
 * the server, Activate creates one networked flag per team at its spawn and gives it the opposing
 * spawn as its objective. On clients, ActivateClient makes Update poll for the spawned flags, bind
 * their events, and tint team effects relative to the local player. FlagInObjective holds the
 * scoring rule: a flag brought to the other base scores only when that base's own flag is at home.
 * The score is written only by the server; clients only show a hint.
 */
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;

public class CaptureTheFlagController : MonoBehaviour
{
    /// <summary>
    /// The prefab must carry a FlagController.
    /// </summary>
    [SerializeField] private GameObject _flagPrefab;
    [SerializeField] private Transform _spawnA;
    [SerializeField] private Transform _spawnB;

    /// <summary>
    /// Renderers whose color shows own versus enemy team, set once on the client.
    /// </summary>
    [SerializeField] private MeshRenderer[] _effectsTeamA;
    [SerializeField] private MeshRenderer[] _effectsTeamB;

    [SerializeField] private Color _teamAColor;
    [SerializeField] private Color _teamBColor;

    private GameHud _hud;
    private MinimapController _minimap;

    /// <summary>
    /// Null until Activate or client discovery sets it.
    /// </summary>
    private FlagController _flagA = null;
    private FlagController _flagB = null;

    /// <summary>
    /// Set only by ActivateClient. It enables the polling in Update and disables server scoring in
    /// FlagInObjective.
    /// </summary>
    private bool _isClient;
    private bool _teamColorsApplied;

    public Vector3 SpawnAPosition
    {
        get { return _spawnA.position; }
    }
    public Vector3 SpawnBPosition
    {
        get { return _spawnB.position; }
    }
    public Vector3 FlagAPosition
    {
        // Falls back to the spawn point while the flag is unknown.
        get { return _flagA != null ? _flagA.transform.position : _spawnA.position; }
    }
    public Vector3 FlagBPosition
    {
        get { return _flagB != null ? _flagB.transform.position : _spawnB.position; }
    }

    public FlagController FlagA
    {
        get
        {
            return _flagA;
        }
    }
    public FlagController FlagB
    {
        get
        {
            return _flagB;
        }
    }
    /// <summary>
    /// Found lazily and cached once non-null.
    /// </summary>
    public GameHud Hud
    {
        get
        {
            if (_hud != null)
            {
                return _hud;
            }
            _hud = FindObjectOfType<GameHud>();
            return _hud;
        }
    }

    public MinimapController MinimapController
    {
        get
        {
            if (_minimap != null)
            {
                return _minimap;
            }
            _minimap = FindObjectOfType<MinimapController>();
            return _minimap;
        }
    }

    /// <summary>
    /// Uses NetworkServer.Spawn, so it is meant for the server. Calling it again creates another
    /// pair and replaces the stored flags.
    /// </summary>
    public void Activate()
    {
        GameObject go = Instantiate(_flagPrefab, _spawnA.position, Quaternion.identity) as GameObject;
        _flagA = go.GetComponent<FlagController>();
        _flagA.Setup(GameTeam.A);
        // On the server only objective arrivals are handled; the stolen, captured, recovered and
        // dropped HUD handlers are bound on clients.
        _flagA.EventFlagInObjective += FlagInObjective;
        _flagA.transform.parent = _spawnA;
        _flagA.transform.localPosition = Vector3.zero;
        _flagA.Spawn = _spawnA;
        // Flag A's objective is spawn B, so it scores when carried to B's base.
        _flagA.Objective = _spawnB;

        NetworkServer.Spawn(go);

        GameObject go1 = Instantiate(_flagPrefab, _spawnB.position, Quaternion.identity) as GameObject;
        _flagB = go1.GetComponent<FlagController>();
        _flagB.Setup(GameTeam.B);
        _flagB.EventFlagInObjective += FlagInObjective;
        _flagB.transform.parent = _spawnB;
        _flagB.transform.localPosition = Vector3.zero;
        _flagB.Spawn = _spawnB;
        _flagB.Objective = _spawnA;

        NetworkServer.Spawn(go1);
    }

    public void ActivateClient()
    {
        _isClient = true;
    }

    private void Update()
    {
        if (_isClient)
        {
            // Polls every frame until both flags are bound and the colors are applied.
            if (_flagA == null || _flagB == null || !_teamColorsApplied)
            {

                FlagController[] flags = FindObjectsOfType<FlagController>();
                foreach (FlagController flag in flags)
                {
                    // Each team's flag is bound once; later frames skip flags that are already
                    // known.
                    if (flag.Team == GameTeam.A && _flagA == null)
                    {
                        _flagA = flag;
                        _flagA.EventFlagInObjective += FlagInObjective;
                        _flagA.EventStolen += FlagStolen;
                        _flagA.EventCaptured += FlagCaptured;
                        _flagA.EventRecovered += FlagRecovered;
                        _flagA.EventFlagDropped += FlagDropped;
                        // Parents the flag to its spawn locally, matching the server setup.
                        _flagA.transform.parent = _spawnA;
                        _flagA.transform.localPosition = Vector3.zero;
                        _flagA.Spawn = _spawnA;
                        _flagA.Objective = _spawnB;
                    }
                    else if (flag.Team == GameTeam.B && _flagB == null)
                    {
                        _flagB = flag;
                        _flagB.EventFlagInObjective += FlagInObjective;
                        _flagB.EventStolen += FlagStolen;
                        _flagB.EventCaptured += FlagCaptured;
                        _flagB.EventRecovered += FlagRecovered;
                        _flagB.EventFlagDropped += FlagDropped;
                        _flagB.transform.parent = _spawnB;
                        _flagB.transform.localPosition = Vector3.zero;
                        _flagB.Spawn = _spawnB;
                        _flagB.Objective = _spawnA;
                    }


                    // Team colors are relative to the local player, so _effectsTeamA shows the
                    // "own team" color when the local tank is on team A. This runs once per flag
                    // found, until both flags are known and the colors have been set.
                    TankController localTank = App.NetworkManager.SpawnedOnClient.Find(x => x && x.isLocalPlayer);
                    if (localTank)
                    {
                        // Set only once a local tank exists. Until then the coloring is retried on
                        // later frames.
                        _teamColorsApplied = true;
                        foreach (var t in _effectsTeamA)
                        {
                            t.material.color = localTank.Team == GameTeam.A ? _teamAColor : _teamBColor;
                        }
                        foreach (var t in _effectsTeamB)
                        {
                            t.material.color = localTank.Team == GameTeam.A ? _teamBColor : _teamAColor;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The HUD shows the steal for the stealing tank's team. Only the local player gets the score
    /// accolade.
    /// </summary>
    private void FlagStolen(TankController tank)
    {
        Hud.FlagStolen(tank.Team);
        
        if (tank.isLocalPlayer)
        {
            // show message bro !!!
            _hud.ShowAccolade(AccoladesManager.KillAccolades.Score, ScoresMath.StealFlag(), string.Empty);
        }
    }

    /// <summary>
    /// A recovery is shown as a return that was not a capture.
    /// </summary>
    private void FlagRecovered(TankController tank)
    {
        Hud.FlagReturned(tank.Team, false);

        if (tank.isLocalPlayer)
        {
            _hud.ShowAccolade(AccoladesManager.KillAccolades.Score, ScoresMath.RecoverFlag(), string.Empty);
        }
    }

    /// <summary>
    /// Passes the dropped flag on to the HUD.
    /// </summary>
    private void FlagDropped(FlagController flag)
    {
        Hud.FlagDropped(flag);
    }

    /// <summary>
    /// For example, team B carries flag A to spawn B, so the objective checked is flag B. If flag B
    /// is at base, the server adds 1 to B's team score, credits the carrier, and marks flag A
    /// captured.
    /// </summary>
    private void FlagInObjective(FlagController flag)
    {
        // If objective flag in team base, publish score!!
        FlagController objective = flag.Team == GameTeam.A ? _flagB : _flagA;
        if (objective.State == FlagController.FlagState.AtBase)
        {
            if (_isClient == false)
            {
                App.NetworkManager.UpdateServerTeamScore(TankNetwork.GameMode.CaptureTheFlag,
                    flag.CapturedBy.Team,
                    1);

                App.NetworkManager.UpdatePlayerServerTeamScore(flag.CapturedBy, ScoresMath.CaptureFlag());

                flag.FlagCaptured();
            }
        }
        else
        {
            // If the base flag is away, a client carrying the flag is told to recover its own flag
            // first.
            if (_isClient && flag.CapturedBy && flag.CapturedBy.isLocalPlayer)
            {
                Hud.RecoverFlagTipState(true);
            }
        }
    }
    /// <summary>
    /// A capture is shown as a return flagged as captured, with an accolade for the local capturer.
    /// </summary>
    private void FlagCaptured(FlagController flag, TankController tank)
    {
        Hud.FlagReturned(flag.Team, true);

        if (tank.isLocalPlayer)
        {
            _hud.ShowAccolade(AccoladesManager.KillAccolades.Score, ScoresMath.CaptureFlag(), string.Empty);
        }
    }
}
