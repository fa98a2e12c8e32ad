/*
 * Draws a circular minimap that scrolls and rotates around the local player's tank, with pooled
 * icons for teammates, enemies, power-ups and game-mode areas. The Start coroutine waits until a
 * MapInfo exists, then sets the minimap texture and the world-to-pixel scale `_factor`, and places
 * any conquest or flag areas. Each frame, Update rebuilds the list of other tanks and handles the
 * EMP blackout, then calls UpdateMap. UpdateMap shifts the map image opposite to the player,
 * places each icon as an offset from the player clamped to the mask radius, and hides unused pool
 * entries. GetMinimapPos does the world-to-minimap conversion for all of this.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// An controller that manage image of minimap and icon
/// position in according with tanks and camera position.
/// </summary>
public partial class MinimapController : MonoBehaviour
{
    /// <summary>
    /// Source of the EMP audio, the per-user energy bars that decide enemy visibility, and the
    /// shared list of power-up icons to draw.
    /// </summary>
    [SerializeField] private GameHud _hud;

    [SerializeField] private RawImage _rawImage;

    [SerializeField] private Image _playerIcon;

    /// <summary>
    /// Fixed icon pools: one entry is used per visible tank or power-up each frame, so each array
    /// needs at least as many entries as can be shown at once.
    /// </summary>
    [SerializeField] private Image[] _teammatesIcons;
    [SerializeField] private Image[] _enemiesIcons;
    [SerializeField] private PowerUpMinimapIcon[] _powerUpIcons;

    /// <summary>
    /// The last local tank Update found; it keeps its value on frames where no local tank is found.
    /// </summary>
    private TankController _player;
    private List<TankController> _tanks;

    [SerializeField] private Transform _map;
    
    private Vector2 _mapSize ;

    private TankNetworkManager _tankNetworkManager;

    [SerializeField] private Image _conquestAreaImage;
    [SerializeField] private Color _conquestEmptyColor;
    [SerializeField] private Color _conquestTeamAColor;
    [SerializeField] private Color _conquestTeamBColor;
    [SerializeField] private GameObject _empAttackEffect;

    [SerializeField] private GameObject _uavEffect;

    [SerializeField] private Image _flagAreaA;
    [SerializeField] private Image _flagA;
    [SerializeField] private Image _flagAreaB;
    [SerializeField] private Image _flagB;

    private ConquestController _conquestController;
    
    private CaptureTheFlagController _captureTheFlagController;

    private MapInfo _mapInfo;

    private RectTransform _minimapRect;
    /// <summary>
    /// Minimap pixels per world unit on each axis, e.g. a 512-pixel-wide texture over a 256-unit
    /// map gives 2.
    /// </summary>
    private Vector2 _factor;

    private RectTransform _mask;
    /// <summary>
    /// Half the mask's width; icons further than this from the player are pinned to the rim of the
    /// mask.
    /// </summary>
    private float _maskRadius;

    /// <summary>
    /// Makes the EMP sound start and stop once per blackout instead of every frame.
    /// </summary>
    private bool _empPlaying;

    /// <summary>
    /// It is responsible for the Script initialization.
    /// </summary>
    IEnumerator Start()
    {
        _tankNetworkManager = App.NetworkManager;
        // Created before the first yield because Update starts running while this coroutine is
        // still waiting, and it clears this list every frame.
        _tanks = new List<TankController>();

        // Polls every 0.1 seconds until the map has loaded.
        while (Utils.FindTypeTag<MapInfo>() == null)
        {
            yield return new WaitForSeconds(0.1f);
        }
        _mapInfo = Utils.FindTypeTag<MapInfo>();
        _conquestController = Utils.FindTypeTag<ConquestController>();
        _captureTheFlagController = Utils.FindTypeTag<CaptureTheFlagController>();

        _mapSize = _mapInfo.MapSize ;
        _rawImage.texture = _mapInfo.MinimapImage;
        _minimapRect = _rawImage.GetComponent<RectTransform>();
        // Texture size is divided by world size, so a MapInfo with a zero map size would make this
        // factor infinite.
        _factor = new Vector2(_rawImage.mainTexture.width / _mapSize.x, _rawImage.mainTexture.height / _mapSize.y);
        _mask = GetComponent<RectTransform>();
        // Assumes the mask is a circle as wide as this object's rect.
        _maskRadius = _mask.rect.width * 0.5f;
        if (_conquestController != null)
        {
            _conquestAreaImage.gameObject.SetActive(true);
            // The conquest point is scaled by `_factor` directly; this gives the same result as
            // GetMinimapPos, which reduces to position times factor. Its x and y are used, while
            // the flag spawns below use x and z.
            _conquestImagePos = new Vector3(_mapInfo.ConquestPosition.x * _factor.x, _mapInfo.ConquestPosition.y * _factor.y, 0);
            _conquestAreaImage.rectTransform.localPosition = _conquestImagePos;
            _conquestAreaImage.rectTransform.SetSize(new Vector2(_mapInfo.ConquestRadius * _factor.x, _mapInfo.ConquestRadius * _factor.y));
        }

        if (_captureTheFlagController != null)
        {
            _flagAreaA.gameObject.SetActive(true);
            _flagAreaA.rectTransform.localPosition = _flagAreaAPos =  new Vector3(_captureTheFlagController.SpawnAPosition.x * _factor.x, _captureTheFlagController.SpawnAPosition.z * _factor.y, 0);
            _flagAreaB.gameObject.SetActive(true);
            _flagAreaB.rectTransform.localPosition = _flagAreaBPos = new Vector3(_captureTheFlagController.SpawnBPosition.x * _factor.x, _captureTheFlagController.SpawnBPosition.z * _factor.y, 0);
        }
    }

    /// <summary>
    /// Called once per frame. It find the local player and controls 
    /// the temma mte and enemy tanks icons if he are invisible.
    /// </summary>
    void Update()
    {
        // Rebuilt every frame from the client's spawned tanks, so destroyed tanks (which test
        // false) drop out.
        _tanks.Clear();

        if (_tankNetworkManager.SpawnedOnClient != null)
        {
            foreach (var tank in _tankNetworkManager.SpawnedOnClient)
            {
                if (tank)
                {
                    if (tank.isLocalPlayer || tank.IsOfflineLocalPlayer)
                    {
                        _player = tank;
                        // While EMP is active, the map is hidden and the effect is shown. The
                        // return skips the remaining tanks and UpdateMap for this frame.
                        if(_player.EMP > 0)
                        {
                            _map.gameObject.SetActive(false);
                            _empAttackEffect.SetActive(true);
                            if (!_empPlaying)
                            {
                                _hud.Audio.PlayEmp(true);
                                _empPlaying = true;
                            }
                            return;
                        }
                        else
                        {
                            // Only runs on the first frame after a blackout, when the map is still
                            // inactive, so the sound is stopped once.
                            if (!_map.gameObject.activeInHierarchy)
                            {
                                _map.gameObject.SetActive(true);
                                if (_empPlaying)
                                {
                                    _hud.Audio.PlayEmp(false);
                                    _empPlaying = false;
                                }
                                _empAttackEffect.SetActive(false);
                            }
                        }

                        _uavEffect.SetActive(_player.UAV > 0);
                    }
                    else
                    {
                        _tanks.Add(tank);
                    }
                }
            }

            // Called even if no local tank was found this frame; UpdateMap then uses the previous
            // `_player`, or returns if there is none.
            UpdateMap();
        }
    }

    /// <summary>
    /// A private method that calculate the tannks position in the minimap image.
    /// </summary>
    private void UpdateMap()
    {
        if (_player == null || Camera.main == null)
        {
            return;
        }

        Vector3 playerIconPos = GetMinimapPos(new Vector2(_player.transform.position.x, _player.transform.position.z));

        // Moving the image by the negative of the player's minimap position keeps the player at
        // the mask's centre. For example, the player at (100, -40) gives an anchored position of
        // (-100, 40).
        _minimapRect.anchoredPosition = -playerIconPos;

        float rotation = Camera.main.transform.eulerAngles.y;
        // Rotating by the camera's yaw keeps the camera's forward direction pointing up on the
        // minimap.
        _map.eulerAngles = new Vector3(0, 0, rotation);
        
        if (!_player.IsAlive && _playerIcon.gameObject.activeInHierarchy)
        {
            _playerIcon.gameObject.SetActive(false);
        }
        else if (_player.IsAlive && !_playerIcon.gameObject.activeInHierarchy)
        {
            _playerIcon.gameObject.SetActive(true);
        }

        int teammateIndex = 0;
        int enemyIndex = 0;
        foreach (var tank in _tanks)
        {
            if (tank.Team == _player.Team && tank.IsAlive)
            {
                Vector3 iconPos = GetMinimapPos(new Vector2(tank.transform.position.x, tank.transform.position.z));

                Vector3 teammatePos = iconPos - playerIconPos;
                // The offset from the player is clamped and then added back. For example, with a
                // radius of 80, an offset of (120, 0) becomes (80, 0), which pins a far teammate
                // to the rim in its true direction.
                _teammatesIcons[teammateIndex].transform.localPosition = playerIconPos + Vector3.ClampMagnitude(teammatePos, _maskRadius);

                _teammatesIcons[teammateIndex].gameObject.SetActive(true);
                teammateIndex++;
            }
            else if (tank.IsAlive)
            {
                // If there is no energy bar entry for this enemy, its icon keeps its current
                // colour but is still shown. With UAV active, or while the enemy is in view, it is
                // solid red.
                if (_hud.EnergyBars[tank.UserId] != null)
                {
                    if (_player.UAV > 0)
                    {
                        _enemiesIcons[enemyIndex].color = Color.red;
                    }
                    else if (!_hud.EnergyBars[tank.UserId].InView)
                    {
                        // An unseen enemy that is not shooting is skipped without using a pool
                        // slot, so the cleanup loop below hides its icon.
                        if (!tank.TankVisual.Shooting)
                        {
                            continue;
                        }

                        var currentColor = _enemiesIcons[enemyIndex].color;
                        // The icon fades out over the shot. For example, 0.25 elapsed of a 1.0
                        // shot time gives an alpha of 0.75.
                        currentColor.a = 1 - tank.TankVisual.ShootElapsed / tank.TankVisual.ShotTime;
                        _enemiesIcons[enemyIndex].color = currentColor;
                    }
                    else
                    {
                        _enemiesIcons[enemyIndex].color = Color.red;
                    }
                }

                Vector3 iconPos = GetMinimapPos(new Vector2(tank.transform.position.x, tank.transform.position.z));

                Vector3 enemyPos = iconPos - playerIconPos;
                _enemiesIcons[enemyIndex].transform.localPosition = playerIconPos + Vector3.ClampMagnitude(enemyPos, _maskRadius);

                _enemiesIcons[enemyIndex].gameObject.SetActive(true);
                enemyIndex++;
            }
        }

        int powerUpIndex = 0;
        // Iterates over a copy because entries whose target has been destroyed are removed from
        // the HUD's list inside the loop.
        var minimapIconsCpy = new List<PowerUpMinimapIcon.PowerUpMinimapIconData>(_hud.MinimapIcons);
        foreach (var icon in minimapIconsCpy)
        {
            if (icon.target == null)
            {
                _hud.MinimapIcons.Remove(icon);
                continue;
            }

            Vector3 iconPos = GetMinimapPos(new Vector2(icon.target.transform.position.x, icon.target.transform.position.z));

            Vector3 powerUpPos = iconPos - playerIconPos;
            _powerUpIcons[powerUpIndex].SetUp(icon);
            _powerUpIcons[powerUpIndex].transform.localPosition = playerIconPos + Vector3.ClampMagnitude(powerUpPos, _maskRadius);
            // Counter-rotates the icon by the target's yaw.
            _powerUpIcons[powerUpIndex].transform.localEulerAngles = new Vector3(0, 0, -icon.target.transform.eulerAngles.y);

            _powerUpIcons[powerUpIndex].gameObject.SetActive(true);
            powerUpIndex++;
        }

        if (_conquestController != null)
        {
            Vector3 iconPos = _conquestImagePos - playerIconPos;
            _conquestAreaImage.rectTransform.localPosition = playerIconPos + Vector3.ClampMagnitude(iconPos, _maskRadius);
        }
        
        if (_captureTheFlagController != null)
        {
            Vector3 iconPos = _flagAreaAPos - playerIconPos;
            _flagAreaA.rectTransform.localPosition = playerIconPos + Vector3.ClampMagnitude(iconPos, _maskRadius);
            iconPos = _flagAreaBPos - playerIconPos;
            _flagAreaB.rectTransform.localPosition = playerIconPos + Vector3.ClampMagnitude(iconPos, _maskRadius);

            iconPos = GetMinimapPos(new Vector2(_captureTheFlagController.FlagAPosition.x, _captureTheFlagController.FlagAPosition.z));
            iconPos = iconPos - playerIconPos;
            // The clamp distance is reduced by the flag's height so the flag stays inside the
            // circle. The world rotation is then reset so the flag stays upright while the map
            // rotates.
            _flagA.transform.localPosition = playerIconPos + Vector3.ClampMagnitude(iconPos, _maskRadius - _flagA.rectTransform.rect.height);
            _flagA.transform.eulerAngles = new Vector3(0.0f, 0.0f, 0.0f);
            _flagA.gameObject.SetActive(true);

            iconPos = GetMinimapPos(new Vector2(_captureTheFlagController.FlagBPosition.x, _captureTheFlagController.FlagBPosition.z));
            iconPos = iconPos - playerIconPos;
            _flagB.transform.localPosition = playerIconPos + Vector3.ClampMagnitude(iconPos, _maskRadius - _flagB.rectTransform.rect.height);
            _flagB.transform.eulerAngles = new Vector3(0.0f, 0.0f, 0.0f);
            _flagB.gameObject.SetActive(true);

            // The colours are relative to the player: the player's own side always gets the team A
            // colour and the opponents the team B colour.
            if (_player.Team == TankNetwork.GameTeam.A)
            {
                _flagA.color = _conquestTeamAColor;
                _flagB.color = _conquestTeamBColor;
                _flagAreaA.color = _conquestTeamAColor;
                _flagAreaB.color = _conquestTeamBColor;
            }
            else
            {
                _flagA.color = _conquestTeamBColor;
                _flagB.color = _conquestTeamAColor;
                _flagAreaA.color = _conquestTeamBColor;
                _flagAreaB.color = _conquestTeamAColor;
            }
        }

        // Hides the pool entries that were not used this frame; the counters come from the loops
        // above.
        for (int i = teammateIndex; i < _teammatesIcons.Length; i++)
        {
            _teammatesIcons[i].gameObject.SetActive(false);
        }

        for (int i = enemyIndex; i < _enemiesIcons.Length; i++)
        {
            _enemiesIcons[i].gameObject.SetActive(false);
        }

        for (int i = powerUpIndex; i < _powerUpIcons.Length; i++)
        {
            _powerUpIcons[i].gameObject.SetActive(false);
        }

        if (_conquestController != null)
        {
            // Uses the same own-side/opponent colour mapping as the flags. If no team is scoring,
            // the empty colour is shown.
            switch (_conquestController.ScoringTeam)
            {
                case TankNetwork.GameTeam.A:
                    if(_player.Team == TankNetwork.GameTeam.A)
                        _conquestAreaImage.color = _conquestTeamAColor;
                    else
                        _conquestAreaImage.color = _conquestTeamBColor;
                    break;
                case TankNetwork.GameTeam.B:
                    if (_player.Team == TankNetwork.GameTeam.A)
                        _conquestAreaImage.color = _conquestTeamBColor;
                    else
                        _conquestAreaImage.color = _conquestTeamAColor;
                    break;
                default:
                    _conquestAreaImage.color = _conquestEmptyColor;
                    break;
            }
        }
    }

    /// <summary>
    /// Return one position inside of minimap image that has a factor in 
    /// according to the map size.
    /// </summary>
    /// <param name="pos">A Vector2 with the actual tank position.</param>
    /// <returns>It return a new minimapt position image.</returns>
    private Vector3 GetMinimapPos(Vector2 pos)
    {
        // Shifts the position into the 0..1 range across the map and then back to a centred range,
        // so the result equals the position times `_factor`. For example, a map size of 200, x of
        // 50 and factor of 2 give (50+100)/200 = 0.75, then (0.75-0.5)*200*2 = 100. The z value is
        // copied from the player icon so icons share its depth.
        Vector2 outputPos = new Vector2(pos.x + _mapSize.x * 0.5f, pos.y + _mapSize.y * 0.5f);

        outputPos.x /= _mapSize.x;
        outputPos.y /= _mapSize.y;

        var minimapPos = new Vector3((outputPos.x - 0.5f) * _mapSize.x * _factor.x, (outputPos.y - 0.5f) * _mapSize.y * _factor.y, _playerIcon.rectTransform.localPosition.z);

        return minimapPos;
    }

    #region MASK
    /// <summary>
    /// A method that check if a position is inside of minimap mask.
    /// </summary>
    /// <param name="pos">A Vector2 with some position</param>
    /// <returns>It return true if the position is inside of mask, and false otherwise.</returns>
    private bool CheckIfInMask(Vector2 pos)
    {
        // Measures the distance from the map image's anchored position, which UpdateMap keeps at
        // the negative of the player's minimap position.
        Vector2 distance = pos - _minimapRect.anchoredPosition;
        return distance.magnitude < _maskRadius;
    }
    #endregion //MASK
}
