/*
 * Draws a minimap around the local player's tank and lets the user pick a target point on it for a
 * power-up card. That point is turned back into world space when the card is activated. Start
 * waits until a MapInfo can be found, then works out the world-to-minimap scale that GetMinimapPos
 * and GetWorldPosition share. Each frame, Update rebuilds the list of other tanks, hides the map
 * under EMP, redraws icons through UpdateMap and eases the target marker toward _powerUpPos. Drag
 * and click handlers move _powerUpPos through PlacePowerUpPositio, and ActivatePowerUp passes the
 * card and the world point to the HUD.
 */
using System.Collections;
using System.Collections.Generic;
using TankNetwork;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PowerUpPlacement : MonoBehaviour
{
	[SerializeField]
    private GameHud _hud;

	[SerializeField]
	private RawImage _rawImage;
	[SerializeField]
	private Image _playerIcon;

	[SerializeField]
	private Image[] _teammatesIcons;
	[SerializeField]
	private Image[] _enemiesIcons;

	[SerializeField]
	private Transform _map;

	[SerializeField]
	private Image _conquestAreaImage;
	[SerializeField]
	private Color _conquestEmptyColor;
	[SerializeField]
	private Color _conquestTeamAColor;
	[SerializeField]
	private Color _conquestTeamBColor;

	[SerializeField]
	private Image _targetArea;
	[SerializeField]
	private RectTransform _placementArea;
	[SerializeField]
	private Canvas _activeCanvas;

	[SerializeField]
	private RectTransform _indicatorHorizontal;
	[SerializeField]
	private RectTransform _indicatorVertical;
	[SerializeField]
	private RectTransform _powerUpPos;

	private TankController _player;
	/// <summary>
	/// Stays null until Start has found the map, and Update does nothing until then; after that it
	/// is cleared and refilled every frame.
	/// </summary>
	private List<TankController> _tanks;

	private Vector2 _mapSize;

	private TankNetworkManager _tankNetworkManager;

	private ConquestController _conquestController;
	private MapInfo _mapInfo;

	private RectTransform _minimapRect;
	/// <summary>
	/// Minimap units per world unit on each axis; a minimap 200 wide over a map 400 wide gives 0.5.
	/// </summary>
	private Vector2 _factor;
	private RectTransform _mask;
	private float _maskRadius;
    public int Card { get; set; }

    private bool _startPositionPlaced = false;

    IEnumerator Start()
    {
    	_tankNetworkManager = App.NetworkManager;

    	while(Utils.FindTypeTag<MapInfo>() == null)
		{
			yield return new WaitForSeconds(0.1f);
		}

		_mapInfo = Utils.FindTypeTag<MapInfo>();
		_conquestController = Utils.FindTypeTag<ConquestController>();

    	_tanks = new List<TankController> ();

    	_mapSize = _mapInfo.MapSize;

    	_rawImage.texture = _mapInfo.MinimapImage;
    	_minimapRect = _rawImage.GetComponent<RectTransform> ();

		_factor = new Vector2 (_minimapRect.rect.width / _mapSize.x, _minimapRect.rect.height / _mapSize.y);

		_mask = GetComponent<RectTransform> ();
		_maskRadius = _mask.rect.width * 0.5f;

		if(_conquestController != null)
		{
			_conquestAreaImage.gameObject.SetActive (true);
			_conquestImagePos = new Vector3(_mapInfo.ConquestPosition.x * _factor.x, _mapInfo.ConquestPosition.y * _factor.y, 0f);
			_conquestAreaImage.rectTransform.localPosition = _conquestImagePos;
			_conquestAreaImage.rectTransform.SetSize(new Vector2(_mapInfo.ConquestRadius * _factor.x, _mapInfo.ConquestRadius * _factor.y));
		}
    }

    private void Update ()
	{
		if (_tanks == null)
		{
			return;
		}
		_tanks.Clear ();

		if(_tankNetworkManager.SpawnedOnClient != null)
		{
			foreach (TankController itank in _tankNetworkManager.SpawnedOnClient)
			{
				if (itank != null && (itank.isLocalPlayer || itank.IsOfflineLocalPlayer)) {
					_player = itank;

					// While EMP is active the whole map is hidden and Update returns at once, so
					// UpdateMap and the target easing are skipped for that frame.
					if (_player.EMP > 0)
					{
						_map.gameObject.SetActive (false);
						return;
					}
					else
					{
						if (!_map.gameObject.activeInHierarchy)
						{
							_map.gameObject.SetActive (true);
						}
					}
				}
				else if(itank) {
					_tanks.Add (itank);
				}
			}

			UpdateMap ();
		}

		UpdateTargetPosition();
	}

	private void UpdateMap ()
	{
		if(_player == null || Camera.main == null)
		{
			return;
		}
		var playerPos = GetMinimapPos(new Vector2(_player.transform.position.x, _player.transform.position.z));
		_playerIcon.rectTransform.anchoredPosition = playerPos;

		var angles = Camera.main.transform.eulerAngles;

		var rot = angles.y;

		// The camera yaw is negated because a UI rotation about z turns the opposite way to a
		// world rotation about y seen from above.
		_playerIcon.rectTransform.eulerAngles = new Vector3 (0f, 0f, -rot);

		if (!_startPositionPlaced)
		{
			_startPositionPlaced = true;
			// This places the default target 80 canvas units ahead of where the icon points; if
			// that point is outside the placement area it is ignored, and it is not tried again
			// until OnDisable.
			var upper =  new Vector2(_playerIcon.rectTransform.up.x, _playerIcon.rectTransform.up.y) * 80f;
			var posUpper =  _playerIcon.rectTransform.anchoredPosition + upper;
			PlacePowerUpPositio (posUpper);
		}

		if(!_player.IsAlive && _playerIcon.gameObject.activeInHierarchy)
		{
			_playerIcon.gameObject.SetActive (false);
		}
		else if(_player.IsAlive && !_playerIcon.gameObject.activeInHierarchy)
		{
			_playerIcon.gameObject.SetActive (true);
		}

		int teamMembersCount = 0;
		int enemyMembersCount = 0;

		// Icons are handed out in order, so each icon array needs at least as many entries as
		// there are living teammates or enemies.
		foreach(var tank in _tanks)
		{
			if(tank.Team == _player.Team && tank.IsAlive)
			{
				var fpjPos = GetMinimapPos(new Vector2(tank.transform.position.x, tank.transform.position.z));
				var fpjDir = fpjPos - playerPos;
				// Far tanks stay on the edge: a tank 300 units right of the player with a radius
				// of 100 is drawn 100 units right of the player icon.
				_teammatesIcons[teamMembersCount].transform.localPosition = playerPos + Vector3.ClampMagnitude(fpjDir, _maskRadius);

				_teammatesIcons[teamMembersCount].gameObject.SetActive(true);

				teamMembersCount++;
			}
			else if(tank.IsAlive)
			{
				if (_hud.EnergyBars[tank.UserId] != null)
				{
					if (_player.UAV > 0)
					{
						_enemiesIcons[enemyMembersCount].color = Color.red;
					}
					else if (!_hud.EnergyBars[tank.UserId].InView)
					{
						// An enemy out of view is shown only while shooting; otherwise its slot is
						// left for the next enemy or hidden by the loops below.
						if (!tank.TankVisual.Shooting)
						{
							continue;
						}
						var temp = _enemiesIcons[enemyMembersCount].color;
						// The icon fades as the shot ages: 0.25 elapsed of a 1.0 shot time gives
						// alpha 0.75.
						temp.a = 1f - tank.TankVisual.ShootElapsed / tank.TankVisual.ShotTime;
						_enemiesIcons[enemyMembersCount].color = temp;
					}
					else
					{
						_enemiesIcons[enemyMembersCount].color = Color.red;
					}
				}
				var enemyPos = GetMinimapPos(new Vector2(tank.transform.position.x, tank.transform.position.z));
				var enemyDir = enemyPos - playerPos;
				_enemiesIcons[enemyMembersCount].transform.localPosition = playerPos + Vector3.ClampMagnitude(enemyDir, _maskRadius);

				_enemiesIcons[enemyMembersCount].gameObject.SetActive(true);

				enemyMembersCount++;
			}
		}

		if(_conquestController != null)
		{
			var fpjDir = _conquestImagePos - playerPos;
			_conquestAreaImage.rectTransform.localPosition = playerPos + Vector3.ClampMagnitude(fpjDir, _maskRadius);
		}

		for(var i = teamMembersCount; i < _teammatesIcons.Length; i++)
		{
			_teammatesIcons[i].gameObject.SetActive(false);
		}
		for(var i = enemyMembersCount; i < _enemiesIcons.Length; i++)
		{
			_enemiesIcons[i].gameObject.SetActive(false);
		}

		if(_conquestController != null)
		{
			// Colors are relative to the local player: the team A color means the player's own
			// team is scoring, and the team B color means the other team is; any other team, or
			// none, gets the empty color.
			switch(_conquestController.ScoringTeam)
			{
				case GameTeam.A:
					if (_player.Team == GameTeam.A)
					{
						_conquestAreaImage.color = _conquestTeamAColor;
					}
					else
					{
						_conquestAreaImage.color = _conquestTeamBColor;
					}
					break;
				case GameTeam.B:
					if (_player.Team == GameTeam.A)
					{
						_conquestAreaImage.color = _conquestTeamBColor;
					}
					else
					{
						_conquestAreaImage.color = _conquestTeamAColor;
					}
					break;
				case GameTeam.C:
					goto default;
				case GameTeam.D:
					goto default;
				case GameTeam.None:
					goto default;
				default:
					_conquestAreaImage.color = _conquestEmptyColor;
					break;
			}
			
		}
	}

	private void UpdateTargetPosition ()
	{
		// Covers a share of the remaining distance each frame, about 0.25 at 60 fps; Lerp clamps
		// the share to 1 on slow frames.
		_targetArea.rectTransform.anchoredPosition = Vector3.Lerp(_targetArea.rectTransform.anchoredPosition, new Vector3(_powerUpPos.anchoredPosition.x, _powerUpPos.anchoredPosition.y, 0f), 15f * Time.deltaTime);
	}

	/// <summary>
	/// The offsets cancel out, so the result is the world x/z times _factor: x = 100 with a factor
	/// of 0.5 gives 50. The z is taken from the player icon.
	/// </summary>
	Vector3 GetMinimapPos (Vector2 pos)
	{
		var mp = new Vector2(pos.x + _mapSize.x * 0.5f, pos.y + _mapSize.y * 0.5f);
		mp.x /= _mapSize.x;
		mp.y /= _mapSize.y;
		return new Vector3((mp.x - 0.5f) * _mapSize.x * _factor.x, (mp.y - 0.5f) * _mapSize.y * _factor.y, _playerIcon.rectTransform.localPosition.z);
	}

	/// <summary>
	/// The inverse of GetMinimapPos: the minimap point divided by _factor, at world height 0, so 50
	/// with a factor of 0.5 gives 100.
	/// </summary>
	Vector3 GetWorldPosition (Vector2 pos)
	{
		var wp = new Vector3(pos.x/_factor.x/_mapSize.x + 0.5f, 0, pos.y/_factor.y/_mapSize.y + 0.5f);
		wp.x *= _mapSize.x;
		wp.z *= _mapSize.y;

		wp.x -= _mapSize.x * 0.5f;
		wp.z -= _mapSize.y * 0.5f;
		return wp;
	}

	public void OnDragPowerUpPlacement(BaseEventData eventData)
	{
		// The pointer delta is divided by the canvas scale factor to turn screen pixels into
		// canvas units.
		var delta = ((PointerEventData)eventData).delta / _activeCanvas.scaleFactor;
		PlacePowerUpPositio (_powerUpPos.anchoredPosition + delta);
	}

	public void OnClickPowerUpPlacement(BaseEventData eventData)
	{
		var pointerData = eventData as PointerEventData;
		Vector2 mousePos = ((PointerEventData)eventData).position;

		Vector2 corner = mousePos - new Vector2(_placementArea.position.x, _placementArea.position.y);

		Vector2 relativePosition = corner / _activeCanvas.scaleFactor;
		// Only a press released where it began counts as a click, so ending a drag does not make
		// the marker jump.
		if(pointerData.pressPosition == pointerData.position)
		{
			PlacePowerUpPositio (relativePosition);
		}
	}

	private void PlacePowerUpPositio(Vector2 relativePosition)
	{ 
		// Points on or outside the area's edges are ignored, and the marker and the indicators
		// stay where they were.
		if (CheckIfInbounds (relativePosition, _placementArea.rect))
		{
			_powerUpPos.anchoredPosition = relativePosition;

			_indicatorHorizontal.position = new Vector2(_indicatorHorizontal.position.x, _powerUpPos.position.y);
			_indicatorVertical.position = new Vector2(_powerUpPos.position.x, _indicatorVertical.position.y);
		}
	}

	private bool CheckIfInbounds(Vector2 pos, Rect rect)
	{
		return pos.x > rect.xMin && pos.x < rect.xMax && pos.y > rect.yMin && pos.y < rect.yMax; 
	}

	public void ActivatePowerUp()
	{
        _hud.ActivateCardPowerUpWithPosition(Card, GetWorldPosition(_powerUpPos.anchoredPosition));
	}

    private void OnDisable()
    {
        _startPositionPlaced = false;
    }
}
