/*
 * Runs the battle tutorial scene: waits for the map scenes to load, finds the HUD, joystick, input
 * controller and minimap, then hides the minimap, kill feed and scope button. Its public methods
 * toggle HUD parts and input, count a countdown down on the HUD, detect the first joystick
 * movement, report tutorial analytics steps, and schedule the reward window and exit. Several
 * methods use the cached HUD and minimap without null checks, so they rely on LoadedBattleBase
 * having run first.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using UnityEngine.Events;

public class OnboardingFlowArena : MonoBehaviour
{
    [SerializeField]
    private UnityEvent _movedEvent;

    [SerializeField]
    private UnityEvent _timeUpEvent;
    
    [SerializeField]
    private Color _completedColor;

    [SerializeField]
    private AnimationCurve _stepScaleAnim;

    [SerializeField]
    private float _stepScaleAnimTime;

    [SerializeField]
    private Image _steps1;

    [SerializeField]
    private Image _steps2;

    [SerializeField]
    private Image _steps3;

    [SerializeField]
    private Image _steps4;

    private InputController _inputController;

    private bool _angleReached;
    private bool _lockTurret;

    private VirtualJoystick _joystick;

    private GameHud _gameHud;

    private MinimapController _minimap;

    private int _teamScore = 0;

    private bool _step0Finished = false;

    private bool _step1Finished = false;

    /// <summary>
    /// Set by ShowRewardDelay. ShowReward reports FinishBattleTutorial(!_objectiveCompleted), so it
    /// passes true only when ShowReward is reached without ShowRewardDelay, for example from the
    /// time-up event.
    /// </summary>
    private bool _objectiveCompleted = false;

    /// <summary>
    /// Remaining countdown seconds; Update decrements it only while _countTime is set.
    /// </summary>
    private float _floatTime;
    private bool _countTime;

    public void Exit()
    {
        App.GotoMenus(App.MenusScreen.Garage, false);
    }

    public void ExitDelay()
    {
        App.UserProfile.BattleTutorialDone = true;
        // Invoke resolves the method by its name string, so renaming Exit or ShowReward breaks
        // these delayed calls.
        Invoke("Exit", 3f);
    }

    /// <summary>
    /// Stops the countdown at once so that _timeUpEvent can't fire during the 3 second delay.
    /// </summary>
    public void ShowRewardDelay()
    {
        _objectiveCompleted = true;
        _countTime = false;
        Invoke("ShowReward", 3f);
    }

    public void ShowReward()
    {
        _countTime = false;
        if (_gameHud != null)
        {
            Analytics.FinishBattleTutorial(!_objectiveCompleted);

            _gameHud.ShowBattleTutorialWindow();
        }
    }

    /// <summary>
    /// Disables every child canvas and the root canvas rather than deactivating the object, so the
    /// HUD components keep running.
    /// </summary>
    public void HideHud()
    {
        if (_gameHud != null)
        {
            foreach(Canvas canv in _gameHud.GetComponentsInChildren<Canvas>())
                canv.enabled = false;
            _gameHud.GetComponent<Canvas>().enabled = false;
        }
    }

    public void ShowHud()
    {
        if (_gameHud != null)
        {
            foreach (Canvas canv in _gameHud.GetComponentsInChildren<Canvas>())
                canv.enabled = true;
            _gameHud.GetComponent<Canvas>().enabled = true;
        }
    }

    private void Start()
    {
        Analytics.StartBattleTutorial();

        var mapLoader = FindObjectOfType<MapLoader>();
        // Handles both orders: subscribe if the scenes are still loading, or finish setup now if
        // they are already loaded.
        if (!mapLoader.IsScenesLoaded)
        {
            mapLoader.EventFinishedLoadingScenes += LoadedBattleBase;
        }
        else
        {
            LoadedBattleBase();
        }
    }

    private void Update()
    {
        if (_gameHud != null && _countTime)
        {

            // Fires _timeUpEvent once, because clearing _countTime stops further checks.
            if (_floatTime < 0)
            {
                _countTime = false;
                _timeUpEvent.Invoke();
            }
            else
            {
                // Shows whole seconds rounded down, e.g. 2.7 shows as 2; the Max keeps it from
                // showing a negative value.
                _gameHud.UpdateGameTime(Mathf.FloorToInt(Mathf.Max(0f, _floatTime)));
                _floatTime -= Time.deltaTime;
            }
        }
    }

    private void LoadedBattleBase()
    {
        _gameHud = FindObjectOfType<GameHud>();
        _joystick = FindObjectOfType<VirtualJoystick>();
        _inputController = FindObjectOfType<InputController>();
        _minimap = FindObjectOfType<MinimapController>();

        // These calls dereference _minimap and _gameHud directly, so both objects must exist in
        // the loaded scenes.
        MinimapState(false);
        KillFeedState(false);
        ScopeState(false);
    }

    public void StartGameTime()
    {
        // The countdown length comes from the network manager's game rules. The HUD must already
        // be cached, since _gameHud is not null-checked here.
        _floatTime = App.NetworkManager.GameRules.TimeSeconds;
        _countTime = true;
        _gameHud.ShowGameTimeOnly();
    }

    public void IncrementScore()
    {
        // Only the first team's score moves; the second is always shown as 0.
        _gameHud.UpdateTeamsScore(++_teamScore, 0);
    }

    public void DisableOrbitCamera()
    {
        if(Camera.main != null)
        {
            Camera.main.GetComponent<GameCamera>().enabled = false;
        }
    }

    public void SightAimState(bool state)
    {
        if (_gameHud != null)
        {
            if (state)
                _gameHud.ShowSightAim();
            else
                _gameHud.HideSightAim();
        }
    }

    public void JoystickState(bool state)
    {
        if (_joystick != null)
        {
            _joystick.enabled = state;
            _joystick.gameObject.SetActive(state);
        }
    }

    public void ShotButtonState(bool state)
    {
        // Gated on the joystick having been found, but it then also uses _inputController and
        // _gameHud.
        if (_joystick != null)
        {
            _inputController.ShotDisabled = !state;
            if (state)
            {
                _gameHud.ShowShotButton();
            }
            else _gameHud.HideShotButton();
        }
    }

    public void MinimapState(bool state)
    {
        _minimap.gameObject.SetActive(state);
    }

    public void ScopeState( bool state)
    {
        if (state)
            _gameHud.ShowScopeButton();
        else
            _gameHud.HideScopeButton();
    }

    public void KillFeedState( bool state)
    {
        if (state)
            _gameHud.ShowKillFeed();
        else
            _gameHud.HideKillFeed();
    }

    public void TurrentState( bool state)
    {
        TouchDrag _touchDrag = FindObjectOfType<TouchDrag>();
        if (_touchDrag != null)
        {
            _touchDrag.enabled = state;
        }
    }

    public void StartCheckMove()
    {
        StartCoroutine(CheckMoveCoroutine());
    }

    private IEnumerator CheckMoveCoroutine()
    {
        // Polls at the end of each frame until the input controller exists and the joystick
        // reports a non-zero input. It then marks the battle tutorial done and fires _movedEvent
        // once.
        while (_inputController == null || Mathf.Approximately(_inputController.JoystickValue.magnitude, 0f))
        {
            yield return new WaitForEndOfFrame();
        }

        App.UserProfile.BattleTutorialDone = true;
        _movedEvent.Invoke();
    }


    /// <summary>
    /// Tints the step image, then scales it uniformly by _stepScaleAnim sampled at elapsed /
    /// _stepScaleAnimTime each frame, stopping once that fraction passes 1.
    /// </summary>
    IEnumerator AnimStepCoroutine(Image target)
    {
        target.color = _completedColor;
        var elapsed = 0f;
        var percent = 0f;
        var scaleFactor = 0f;
        while(percent <= 1)
        {
            elapsed += Time.deltaTime;
            percent = elapsed / _stepScaleAnimTime;
            scaleFactor = _stepScaleAnim.Evaluate(percent);
            target.transform.localScale = new Vector3(scaleFactor, scaleFactor, scaleFactor);
            yield return new WaitForEndOfFrame();
        }
    }

    public void FinishedStep0()
    {
        // The flag makes each step's analytics event fire at most once per scene.
        if(!_step0Finished)
        {
            _step0Finished = true;
            Analytics.TutorialBattleStep0();
        }
    }

    public void FinishedStep1()
    {
        if(!_step1Finished)
        {
            _step1Finished = true;
            Analytics.TutorialBattleStep1();
        }
    }
}
