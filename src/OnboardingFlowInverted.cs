/*
 * Runs the first tutorial scene, in which the player learns to turn the turret. After the map
 * scenes load it disables the joystick, touch turret drag, minimap, scope and shot controls.
 * Update waits for the turret to pass -45 degrees, fires _angleReachedEvent, and holds the turret
 * at -55 degrees until ReleaseTurretLock. PlayerTankLookForward then eases the turret back to 0.
 * Other methods schedule the camera restore, the reward window and the exit, and report analytics
 * steps.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.Events;

public class OnboardingFlowInverted : MonoBehaviour
{
    [SerializeField]
    private UnityEvent _angleReachedEvent;

    [SerializeField]
    private UnityEvent _restoreCameraEvent;

    [SerializeField]
    private UnityEvent _forwardRotationFinishedEvent;

    private InputController _inputController;
    
    private bool _angleReached;
    private bool _lockTurret;

    private VirtualJoystick _joystick;

    private GameHud _gameHud;

    public void Exit()
    {
        App.GotoMenus(App.MenusScreen.Garage, false);
    }

    public void ExitDelay()
    {
        App.UserProfile.TutorialDone = true;
        Invoke("Exit", 3f);
    }

    public void ShowRewardDelay()
    {
        Invoke("ShowReward", 2f);
    }

    public void RestoreCameraDelay()
    {
        // Invoke calls private methods by their name string, so RestoreCamera and ShowReward must
        // keep these names.
        Invoke("RestoreCamera", 2f);
    }

    private void RestoreCamera()
    {
        _restoreCameraEvent.Invoke();
    }

    private void ShowReward()
    {
        if (_gameHud != null)
        {
            // Currencies are snapshotted before TutorialDone is set and FinishTutorial is called,
            // so the differences capture whatever those two steps add. Only positive changes are
            // reported as tutorial rewards.
            var softCurrencyBefore = App.UserProfile.SoftCurrency;
            var hardCurrencyBefore = App.UserProfile.HardCurrency;

            App.UserProfile.TutorialDone = true;
            Analytics.FinishTutorial();

            var softGain = App.UserProfile.SoftCurrency - softCurrencyBefore;
            var hardGain = App.UserProfile.HardCurrency - hardCurrencyBefore;

            // The canvas is re-enabled in case HideHud turned it off, so the reward window can
            // show.
            _gameHud.GetComponent<Canvas>().enabled = true;
            _gameHud.Hide();
            _gameHud.ShowTutorialRewardWindow();
            if (softGain > 0)
            {
                Analytics.CurrencyVariation(Store.Currency.Soft, "TutorialReward", softGain, App.UserProfile.SoftCurrency);
            }
            if (hardGain > 0)
            {
                Analytics.CurrencyVariation(Store.Currency.Hard, "TutorialReward", hardGain, App.UserProfile.HardCurrency);
            }
        }
    }

    public void HideHud()
    {
        if (_gameHud != null)
        {
            _gameHud.GetComponent<Canvas>().enabled = false;
        }
    }

    public void ShowHud()
    {
        if (_gameHud != null)
        {
            _gameHud.GetComponent<Canvas>().enabled = true;
        }
    }

    private void Start()
    {
        Analytics.StartTutorial();
        // Setup happens only through this event, so the scenes must finish loading after this
        // Start runs.
        FindObjectOfType<MapLoader>().EventFinishedLoadingScenes += LoadedBattleBase;
    }

    private void LoadedBattleBase()
    {
        _gameHud = FindObjectOfType<GameHud>();
        _joystick = FindObjectOfType<VirtualJoystick>();
        _inputController = FindObjectOfType<InputController>();

        JoystickState(false);
        TurrentState(false);
        FindObjectOfType<MinimapController>().gameObject.SetActive(false);
        _gameHud.HideScopeButton();
        _gameHud.HideShotButton();
        // Also blocks shooting at the input level, not just by hiding the button.
        _inputController.ShotDisabled = true;
    }

    public void PlayerTankLookForward()
    {
        ReleaseTurretLock();
        StartCoroutine(LookForwardCoroutine());
    }

    public void PlayerTankLookForwardNow()
    {
        _inputController.ForceInput(0f, false);
    }

    /// <summary>
    /// Forces the turret angle from where it is toward 0 over about one second, using LerpAngle so
    /// it takes the shorter way around. For example, starting at -55 it is forced to about -27.5
    /// after 0.5 seconds. When finished it fires _forwardRotationFinishedEvent.
    /// </summary>
    private IEnumerator LookForwardCoroutine()
    {
        var initialRot = _inputController.TurretRotation;
        var currentLerp = 0f;

        while (currentLerp < 1f)
        {
            _inputController.ForceInput(Mathf.LerpAngle(initialRot, 0f, currentLerp += Time.deltaTime), false);
            yield return new WaitForEndOfFrame();
        }

        _forwardRotationFinishedEvent.Invoke();
    }

    private void Update()
    {
        if(_angleReached == false && _inputController != null)
        {
            // The first time the turret goes past -45 degrees the angle is latched, so the event
            // fires only once.
            if(_inputController.TurretRotation < -45f)
            {
                _lockTurret = true;
                _angleReached = true;
                _angleReachedEvent.Invoke();
            }
        }

        if (_lockTurret && _angleReached && _inputController != null)
        {
            // Re-applied every frame so the player can't turn the turret away until
            // ReleaseTurretLock is called.
            _inputController.ForceInput(-55f, false);
        }
    }

    public void ReleaseTurretLock()
    {
        _lockTurret = false;
    }

    public void JoystickState(bool state)
    {
        if (_joystick != null)
        {
            _joystick.gameObject.SetActive(state);
        }
    }

    public void ShotButtonState(bool state)
    {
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

    public void TurrentState(bool state)
    {
        TouchDrag _touchDrag = FindObjectOfType<TouchDrag>();
        if (_touchDrag != null)
        {
            _touchDrag.enabled = state;
        }
    }

    public void FinishedStep1()
    {
        Analytics.TutorialStep1();
    }

    public void FinishedStep2()
    {
        Analytics.TutorialStep2();
    }

    public void FinishedStep3()
    {
        Analytics.TutorialStep3();
    }
}
