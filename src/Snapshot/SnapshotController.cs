/*
 * Runs the snapshot scene: loads the player's equipped tank, spawns it with a controller, and
 * switches between joystick and pose control. Start runs LoadStageRoutine, which waits on a task
 * wrapping LoadTankTask and then spawns at the origin at scale 1; ARSnapshotController may call
 * SpawnTank again for an AR plane. VSSHAREController's screenshot events disable all controllers
 * before the shot and restore the current mode afterwards. TankSpawned announces each new tank,
 * and OnDestroying tells listeners this object is going away.
 */
using UnityEngine;
using Framework;
using AssetSystem;
using System.Collections;
using System;
using System.Collections.Generic;

namespace Snapshot {
public class SnapshotController : MonoBehaviour {
    public Action<SnapshotTankController> TankSpawned;
    public Action OnDestroying;

    [SerializeField] GameObject _joystick;
	[SerializeField] UnityEngine.Object _tankControllerAsset;
    [SerializeField] SceneAssetId _arSnapStage;
        
	[SerializeField] PoseController _poseController;
	[SerializeField] InputController _inputController;
	[SerializeField] VSSHAREController _vsshareController;

    SnapshotTankController _tankController;
	GameObject _loadedTankAsset;
	TankBody _tankBody;

    /// <summary>
    /// False selects pose control: the pose controller is on, and the joystick, input and tank
    /// controllers are off.
    /// </summary>
    bool _controllingWithJoystick = false;

    void Awake() {
		_vsshareController.HideUI();
		_vsshareController.BeforeScreenshot += DeactivateControllers;
		_vsshareController.ScreenshotTaken += ActivateController;
    }

    void OnDestroy() {
        _vsshareController.BeforeScreenshot -= DeactivateControllers;
        _vsshareController.ScreenshotTaken -= ActivateController;

        if (OnDestroying != null) {
            OnDestroying();
        }
    }

    void Start() {
        StartCoroutine(LoadStageRoutine());
    }

    IEnumerator LoadStageRoutine() {
        bool spawnTank = true;

        // The tank is loaded before the spawn.
        var tankLoadTask = LoadTank(App.UserProfile.EquippedTank);
        yield return tankLoadTask;

        // On a failed load _loadedTankAsset stays unset, and SpawnTank then returns false on every
        // call.
        if (tankLoadTask.Result) {
            _loadedTankAsset = tankLoadTask.Result;
        }

        if (spawnTank) {
            SpawnTank(Vector3.zero, 1); 
        }
    }

    Task<GameObject> LoadTank(TankData.Item tank) {
        return this.StartTask<GameObject>(LoadTankTask(tank));
    }

    IEnumerator LoadTankTask(TankData.Item tank) {
        bool downloadNeeded = !AssetManager.AreAssetIdsAvailable(tank.PrefabVisual);
        
        // Polls each frame until the bundle task for PrefabVisual finishes. If it faulted, the
        // exception is logged and the routine ends without yielding an asset.
        using (var tankDownloadTask = AssetManager.LoadBundlesTask(tank.PrefabVisual)) {
            while (!tankDownloadTask.IsFinished) {
                yield return null;
            }

            if (tankDownloadTask.IsFaulted) {
                Debug.LogWarning(tankDownloadTask.Exception);
                yield break;
            }
        
            using (var loadTankTask = tankDownloadTask.LoadAssetTask<GameObject>((AssetId<GameObject>)tank.PrefabVisual)) {
                yield return loadTankTask;
                // The asset is the routine's final yielded value, read by LoadStageRoutine as the
                // task's Result.
                yield return loadTankTask.Asset;
            }
        }
    }

    /// <summary>
    /// Called once at stage start and again from the first AR plane. Returns false, spawning
    /// nothing, while the tank asset is still loading.
    /// </summary>
    public bool SpawnTank(Vector3 spawnPosition, float scale) {
        if (!_loadedTankAsset) {
            return false;
        }
        // A respawn replaces the previous controller and body.
        if (_tankController) {
            Destroy(_tankController.gameObject);
        }
        if (_tankBody) {
            Destroy(_tankBody.gameObject);
        }
		_vsshareController.ShowHiddenUI(true);
        var tankBody = SpawnTankVisual(_loadedTankAsset, spawnPosition);
        _tankBody = tankBody;

        var tankControllerObj = Instantiate(_tankControllerAsset, spawnPosition, Quaternion.identity) as GameObject;
        var tankController = tankControllerObj.GetComponent<SnapshotTankController>();

        // A prefab without a TankBody still gets a controller, only with no body linked.
        if(tankBody) {
            tankController.TankBody = tankBody;
            tankBody.Init(tankController);
            tankBody.SetSmokeState(false);
        }
        // Scale is 1 from the stage start and 0.1 from the first AR plane.
        tankController.SetLocalScale(scale);
        _tankController = tankController;

        if (TankSpawned != null) {
            TankSpawned(tankController);
        }
        return true;
    }
   
    TankBody SpawnTankVisual(UnityEngine.Object prefab, Vector3 spawnPosition) {
        var tankGO = Instantiate(prefab, spawnPosition, Quaternion.identity) as GameObject;

        var playerCustoms = tankGO.GetComponent<TankVisualCustoms>();
		TankPatternData.Item pattern = App.UserProfile.EquippedTank.EquippedPattern;
		TankDecalData.Item decal = App.UserProfile.EquippedTank.EquippedDecal;

		playerCustoms.ApplyPattern (pattern);
		playerCustoms.ApplyDecal (decal);

        return tankGO.GetComponent<TankBody>();
    }

    public void Exit() {
        App.GotoMenus(App.MenusScreen.Garage, false);
    }

    void DeactivateControllers() {
		_inputController.enabled = false;
		_poseController.enabled = false;
		_tankController.enabled = false;

		_joystick.GetComponentInChildren<VirtualJoystick>().StopTracking();
        _joystick.SetActive(false);
    }

    /// <summary>
    /// Restores the mode last set by ToogleControllerMode; does nothing before a tank has spawned.
    /// </summary>
    void ActivateController() {
        if (_tankController) {
            _joystick.SetActive(_controllingWithJoystick);

			_inputController.enabled = _controllingWithJoystick;
			_tankController.enabled = _controllingWithJoystick;

			_poseController.enabled = !_controllingWithJoystick;
        }
    }

    /// <summary>
    /// Flips between joystick and pose control, enabling one side and disabling the other.
    /// </summary>
    public void ToogleControllerMode() {
        if(_tankController) {
            _controllingWithJoystick = !_controllingWithJoystick;

            _joystick.SetActive(_controllingWithJoystick);

			_inputController.enabled = _controllingWithJoystick;
			_tankController.enabled = _controllingWithJoystick;

			_poseController.enabled = !_controllingWithJoystick;
        } 
    }
 }
}
