using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// TankRelatedPowerUp.cs
/// Controles PowerUps state and ui feedback 
/// </summary>
public class TankRelatedPowerUp : MonoBehaviour
{
    private TankController _tankController;
    private GameHud _gameHud;
    private PowerUpData _powerUpData;
    public PowerUpData PowerUpData { get { return _powerUpData; } }
    private bool _active;
    public bool IsActive { get { return _active; } }
    private float _timer;
      
    // Use this for initialization
    public void Init(PowerUpData data)
    {
        _powerUpData = data;
        _active = false;
        _timer = 0;

        _tankController = GetComponent<TankController>();
        // Init must run before Activate or Deactivate, which use the controller and HUD found
        // here.
        _gameHud = Utils.FindTypeTag<GameHud>();
    }

    void FixedUpdate ()
    {
        if(_active)
        {
            // Counted in fixed steps, so the duration follows physics time and stops while time is
            // paused.
            _timer -= Time.fixedDeltaTime;
            if(_timer <= 0)
            {
                Deactivate();
            }
        }
    }

    // Activate PowerUp event
    public void Activate()
    {
        if(!_active)
        {
            // One time event like PowerUp item pick up sound effect
        }
        // Evert frame event like show HUD feedback
        if (_gameHud != null && ((_tankController.isLocalPlayer && _tankController.isClient) ||
            _tankController.IsOfflineLocalPlayer))
        {
            _gameHud.UpdatePowerUpPanel(_powerUpData, true);
        }
        _active = true;
        // Activating again while active restarts the full duration; it does not add to the time
        // left.
        _timer = _powerUpData.ActiveTime;
    }

    // Deactivate PowerUp event
    public void Deactivate()
    {
            // Always clears the HUD entry and timer, even if the power-up was not active.
            if (_gameHud != null && ((_tankController.isLocalPlayer && _tankController.isClient)||
                _tankController.IsOfflineLocalPlayer))
            {
                _gameHud.UpdatePowerUpPanel(_powerUpData, false);
            }
        _active = false;
        _timer = 0;
    }
}
