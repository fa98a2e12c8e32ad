/*
 * Plays a camera fly-through along a FlyPath on this object's camera, temporarily replacing the
 * gameplay camera. Setup waits for the map loader's finished-loading event, then a further two
 * seconds before Init marks the cutscene ready. StartCutscene only raises a request flag and fires
 * the started event. Update plays the cutscene on the first frame where both the request and the
 * ready flag are set, so an early request is kept rather than lost. When the path's finished event
 * fires, EndCutscene hands control back to the gameplay camera and HUD unless told not to.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(Camera))]
[RequireComponent(typeof(FlyPath))]
public class Cutscene : MonoBehaviour {

    FlyPath _flyPath;
    Camera _camera;

    GameCamera _gameCamera;

    List<Canvas> _gameCanvases;

    bool _startCutscene = false;
    bool _init = false;

	[SerializeField]
	UnityEngine.Events.UnityEvent	_cutSceneStarted;

	[SerializeField]
	UnityEngine.Events.UnityEvent	_cutSceneEnded;

    [SerializeField]
    bool _playOnStart = false;

    [SerializeField]
    bool _disablePlayerInput = true;

    [SerializeField]
    bool _startInterpolateTransaction = false;
    [SerializeField]
    bool _dontRestoreCameraOnFinish = false;

    [SerializeField]
    bool _endInterpolateTransaction = false;

    private void Start()
    {
        MapLoader mapLoader = FindObjectOfType<MapLoader>();
        mapLoader.EventFinishedLoadingScenes += LoadedBattleBase;
    }

    /// <summary>
    /// Runs after the scenes are loaded because the main camera and the tagged HUD are looked up
    /// here; the cutscene camera stays disabled until PlayCutscene switches to it.
    /// </summary>
    private void LoadedBattleBase()
    {
        _flyPath = GetComponent<FlyPath>();
        _camera = GetComponent<Camera>();

        _camera.enabled = false;

        _gameCamera = Camera.main.GetComponent<GameCamera>();

        GameHud hud = Utils.FindTypeTag<GameHud>();
        _gameCanvases = new List<Canvas>(hud.GetComponentsInChildren<Canvas>());
        _gameCanvases.Add(hud.GetComponent<Canvas>());

        _flyPath.EventFinishedPath += EndCutscene;

        // Init is called by name through Invoke after 2 seconds, so this string must match the
        // method name.
        Invoke("Init", 2);
    }

    void SetCanvasStatus(bool status)
    {
        foreach (Canvas c in _gameCanvases)
        {
            c.enabled = status;
        }
    }

    void Init()
    {
        _init = true;

        if (_playOnStart)
        {
            StartCutscene();
        }
    }

    private void SwitchCameras(Camera fromCam, Camera toCam)
    {
        toCam.enabled = true;
        fromCam.enabled = false;
    }

    public void StartCutscene()
    {
        _startCutscene = true;

		_cutSceneStarted.Invoke ();
    }

    void PlayCutscene()
    {
        if (_disablePlayerInput)
        {
            SetCanvasStatus(false);
        }

        // Appends a node at the gameplay camera's current pose, copying speed and wait time from
        // the node that GetNode(int.MaxValue) returns, so the flight ends at the player's view;
        // the path is regenerated after the change.
        if (_endInterpolateTransaction)
        {
            PathNode n = _flyPath.CreateNode();
            PathNode lastNode = _flyPath.GetNode(int.MaxValue);

            n.SpeedMultiplier = lastNode.SpeedMultiplier;
            n.WaitTime = lastNode.WaitTime;
            n.transform.position = _gameCamera.transform.position;
            n.transform.rotation = _gameCamera.transform.rotation;

            _flyPath.AddNodeLast(n);
            _flyPath.GeneratePath();
        }

        if (!_startInterpolateTransaction)
        {
            SwitchCameras(_gameCamera.GetComponent<Camera>(), _camera);
            _flyPath.Enable();
        }
        else 
        {
            SwitchCameras(_gameCamera.GetComponent<Camera>(), _camera);

            PathNode n = _flyPath.CreateNode();
            PathNode firstNode = _flyPath.GetNode(0);

            n.SpeedMultiplier = firstNode.SpeedMultiplier;
            n.WaitTime = firstNode.WaitTime;
            n.transform.position = _gameCamera.transform.position;
            n.transform.rotation = _gameCamera.transform.rotation;

            _flyPath.AddNodeFirst(n);
            _flyPath.GeneratePath();

            _flyPath.Enable();
        }
    }

    void Update()
    {
        if (_startCutscene && _init)
        {
            PlayCutscene();
            _startCutscene = false;
        }
    }

    public void EndCutscene()
    {
        if (!_dontRestoreCameraOnFinish)
        {
            SwitchCameras(_camera, _gameCamera.GetComponent<Camera>());

            if (_disablePlayerInput)
            {
                SetCanvasStatus(true);
            }
        }

        _cutSceneEnded.Invoke();
    }
}
