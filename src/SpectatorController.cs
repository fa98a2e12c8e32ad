/*
 * Points the main game camera at one living tank from the network manager's client list and lets
 * the player cycle forward or backward through the living tanks. InitSpectator must run first: it
 * caches the manager and camera and picks the first living tank, and MoveToNext, MoveToPrev and
 * Update do nothing until it has succeeded. Every change of target raises EventSpectatorSelected.
 * Update moves on by itself about two seconds after the watched tank dies, and it keeps the
 * camera's rotation aligned to the target's yaw.
 */
using System;
using UnityEngine;

/// <summary>
/// Controller for spectate game for desktop version
/// </summary>
public class SpectatorController : MonoBehaviour {
	/// <summary>
	/// Linked camera
	/// </summary>
	private GameCamera _camera;

	/// <summary>
	/// Selected target
	/// </summary>
	private int _selected;

	/// <summary>
	/// Linked network manager
	/// </summary>
	private TankNetworkManager _networkManager;

	/// <summary>
	/// If true, spectator is enabled
	/// </summary>
	private bool _spectating;

	/// <summary>
	/// Current spectator
	/// </summary>
	private TankController _currentSpectator;

	/// <summary>
	/// Time to switch camera to another target
	/// </summary>
	private float _switchCameraAfterObserverKilled;

	/// <summary>
	/// Current spectator
	/// </summary>
	public TankController CurrentSpectator {
		get {
			return _currentSpectator;
		}
	}

	/// <summary>
	/// Event on spectated player changed
	/// </summary>
	public Action<TankController> EventSpectatorSelected;

	/// <summary>
	/// Initialize spectator
	/// </summary>
	public void InitSpectator() {
		_networkManager = App.NetworkManager;
		_camera = Camera.main.GetComponent<GameCamera>();
		// FindIndex returns -1 when no one is alive, and spectating does not start then.
		_selected = _networkManager.SpawnedOnClient.FindIndex(x => x && x.IsAlive);
		if (_selected < 0) {
			return;
		}
		_currentSpectator = _networkManager.SpawnedOnClient[_selected];
		_camera.SwitchTarget(_networkManager.SpawnedOnClient[_selected].Turret);
		_spectating = true;
		EventSpectatorSelected?.Invoke(_currentSpectator);
	}

	/// <summary>
	/// Stop spectate
	/// </summary>
	public void StopSpectating() {
		_spectating = false;
	}

	/// <summary>
	/// Select next spectator target
	/// </summary>
	public void MoveToNext() {
		// Nothing happens unless spectating has started and has not been stopped, and the list
		// holds at least one entry.
		if (!_spectating || _networkManager == null || _networkManager.SpawnedOnClient == null || _networkManager.SpawnedOnClient.Count == 0) {
	        return;
	    }
	    // Clamps an index that is out of date after the list shrank: for example, _selected 5 with
	    // 3 entries starts from 2.
	    int currentIndex = Math.Min(_selected, _networkManager.SpawnedOnClient.Count - 1);
	    // The search ends after one full lap back to the start index. With 3 entries and a start
	    // of 2 it tries 0, 1 and then 2, so the current target is chosen again if it is the only
	    // living one.
	    int guard = currentIndex;
	    while(_spectating && _networkManager != null && _networkManager.SpawnedOnClient != null && _networkManager.SpawnedOnClient.Count != 0) {
	        if (currentIndex < _networkManager.SpawnedOnClient.Count - 1) {
	            currentIndex++;
	        } else {
	            currentIndex = 0;
	        }
	        if (_networkManager.SpawnedOnClient.Count >= currentIndex - 1) {
	            // The Unity bool conversion of the entry skips null or destroyed tanks as well as
	            // dead ones.
	            if (_networkManager.SpawnedOnClient[currentIndex] && _networkManager.SpawnedOnClient[currentIndex].IsAlive) {
	                _selected = currentIndex;
	                _currentSpectator = _networkManager.SpawnedOnClient[_selected];
	                _camera.SetTarget(_networkManager.SpawnedOnClient[_selected].Turret);
					EventSpectatorSelected?.Invoke(_currentSpectator);
					// Resets the countdown so that Update starts a new one if this target dies
					// too.
					_switchCameraAfterObserverKilled = 0.0f;
					break;
	            }
	        }
	        if (currentIndex == guard) {
	            break;
	        }
	    }
	}

	/// <summary>
	/// Select previous spectator target
	/// </summary>
	public void MoveToPrev() {
	    if (!_spectating || _networkManager == null || _networkManager.SpawnedOnClient == null || _networkManager.SpawnedOnClient.Count == 0) {
	        return;
	    }
	    // Mirrors MoveToNext but walks backward, wrapping from index 0 to the last entry.
	    int currentIndex = Math.Min(_selected, _networkManager.SpawnedOnClient.Count - 1);
	    int guard = currentIndex;
	    while(_spectating && _networkManager != null &&  _networkManager.SpawnedOnClient != null && _networkManager.SpawnedOnClient.Count != 0) {
	        if (currentIndex > 0) {
	            currentIndex--;
	        } else {
	            currentIndex = _networkManager.SpawnedOnClient.Count - 1;
	        }
	        if (_networkManager.SpawnedOnClient.Count >= currentIndex - 1) {
	            if (_networkManager.SpawnedOnClient[currentIndex] && _networkManager.SpawnedOnClient[currentIndex].IsAlive) {
	                _selected = currentIndex;
	                _currentSpectator = _networkManager.SpawnedOnClient[_selected];
					_camera.SetTarget(_networkManager.SpawnedOnClient[_selected].Turret);
					EventSpectatorSelected?.Invoke(_currentSpectator);
					_switchCameraAfterObserverKilled = 0.0f;
					break;
				}
	        }
	        if (currentIndex == guard) {
	            break;
	        }
	    }
	}

	/// <summary>
	/// Update spectator camera
	/// </summary>
	private void Update() {
	    // This early return also stops the death countdown, even while spectating.
	    if (_networkManager == null || _networkManager.SpawnedOnClient == null || _networkManager.SpawnedOnClient.Count == 0) {
	        return;
	    }
	    if(_spectating && _camera != null && _camera.GetTarget()) {
	        if (_currentSpectator && !_currentSpectator.IsAlive) {
	            // The first frame after the watched tank is seen dead starts a 2-second countdown;
	            // later frames count it down.
	            if(_switchCameraAfterObserverKilled <= 0.0f) {
	                _switchCameraAfterObserverKilled = 2.0f;
	            } else {
	                _switchCameraAfterObserverKilled -= Time.deltaTime;
	                if(_switchCameraAfterObserverKilled <= 0.0f) {
	                    // If no living tank is found, the timer stays at or below zero. The next
	                    // frame starts a new 2-second wait, so the search repeats about every two
	                    // seconds.
	                    MoveToNext();
	                }
	            }
	        }
	        // Passes the camera's YMinLimit together with the target's current yaw, so the view
	        // turns with the watched turret.
	        var rx = _camera.YMinLimit;
	        var ry = _camera.GetTarget().eulerAngles.y;
	        _camera.SetRotation(ref ry, ref rx);
	    }
	}
}
