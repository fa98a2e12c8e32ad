/*
 * Drives a tutorial. Start logs the tutorial start and waits for the MapLoader scenes, then
 * LoadedBattleBase finds the HUD, joystick and input controller. It switches off the joystick,
 * turret dragging, accolades, kill feed, minimap, scope and shot buttons. Public state methods
 * turn these pieces back on or off, and two polling coroutines raise serialized events once the
 * player aims at a layer 8 object or moves the joystick. FinishedStepN methods log each step once
 * and animate its step image. ShowReward completes the tutorial and reports any currency gained.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public partial class OnboardingFlow : MonoBehaviour {
    [SerializeField]
    private UnityEngine.Events.UnityEvent _aimToEnemyEvent;

    [SerializeField]
    private UnityEngine.Events.UnityEvent _movedEvent;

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

    [SerializeField]
    private NewKillCam _killCam;

    [SerializeField]
    private Transform _killCamFrom;

    private InputController _inputController;

    private bool _angleReached;
    private bool _lockTurret;

    private VirtualJoystick _joystick;
    private GameHud _gameHud;

    private bool _step0Finished;
    private bool _step1Finished;
    private bool _step2Finished;
    private bool _step3Finished;
    private bool _step4Finished;

    /// <summary>
    /// Returns to the garage menu screen.
    /// </summary>
    public void Exit() {
		App.GotoMenus(App.MenusScreen.Garage,false);
    }

    /// <summary>
    /// Invoke looks the method up by name, so this string must match Exit; it runs after 3 seconds.
    /// </summary>
    public void ExitDelay() {
        Invoke("Exit", 3.0f);
    }

    public void ShowRewardDelay() {
        Invoke("ShowReward", 3.0f);
    }

    /// <summary>
    /// Balances are read before TutorialDone is set and FinishTutorial runs, so any change those
    /// calls make is reported as the tutorial reward. A soft balance of 100 becoming 150 reports
    /// 50. Nothing happens before LoadedBattleBase has found the HUD.
    /// </summary>
    void ShowReward() {
        if (_gameHud != null) {
            int iSCoins = App.UserProfile.SoftCurrency;
            int iHCoins = App.UserProfile.HardCurrency;
            App.UserProfile.TutorialDone = true;
            Analytics.FinishTutorial();
            int sCoinsWon = App.UserProfile.SoftCurrency - iSCoins;
            int hCoinsWon = App.UserProfile.HardCurrency - iHCoins;
            ShowHud();
            _gameHud.ShowTutorialRewardWindow();
            if (sCoinsWon > 0) {
                Analytics.CurrencyVariation(Store.Currency.Soft, "TutorialReward", sCoinsWon, App.UserProfile.SoftCurrency);
            }
            if (hCoinsWon > 0) {
                Analytics.CurrencyVariation(Store.Currency.Hard, "TutorialReward", hCoinsWon, App.UserProfile.HardCurrency);
            }
        }
    }

    /// <summary>
    /// Every canvas under the HUD is disabled, as well as the HUD's own canvas, so the whole HUD
    /// stops rendering while its objects stay active.
    /// </summary>
    public void HideHud() {
        if (_gameHud != null) {
            foreach (var item in _gameHud.GetComponentsInChildren<Canvas>()) {
                item.enabled = false;
            }
            _gameHud.GetComponent<Canvas>().enabled = false;
        }
    }

    public void ShowHud() {
        if (_gameHud != null) {
            foreach (var item in _gameHud.GetComponentsInChildren<Canvas>()) {
                item.enabled = true;
            }
            _gameHud.GetComponent<Canvas>().enabled = true;
        }
    }

    void Start() {
        Analytics.StartTutorial();
        MapLoader mapLoader = FindObjectOfType<MapLoader>();
        // Subscribing covers scenes still loading; already loaded scenes run setup immediately.
        if (!mapLoader.IsScenesLoaded) {
            mapLoader.EventFinishedLoadingScenes += LoadedBattleBase;
        } else {
            LoadedBattleBase();
        }
    }

    void LoadedBattleBase() {
        // Accolade and kill feed toggles use _gameHud without a null check, so a GameHud must
        // exist once loading finishes.
        _gameHud = FindObjectOfType<GameHud>();
        _joystick = FindObjectOfType<VirtualJoystick>();
        _inputController = FindObjectOfType<InputController>();

        //Disable components need for initial tutorial
        JoystickState(false);
        TurrentState(false);
        AccoladeState(false);
        KillFeedState(false);

        // The minimap object is deactivated here and nothing in this class reactivates it.
        FindObjectOfType<MinimapController>().gameObject.SetActive(false);

        _gameHud.HideScopeButton();
        _gameHud.HideShotButton();
        _inputController.ShotDisabled = true;
    }

    public void DisableOrbitCamera() {
        if (Camera.main != null) {
            Camera.main.GetComponent<GameCamera>().enabled = false;
        }
    }

    public void SightAimState(bool state) {
        if (_gameHud != null) {
            if (state) {
                _gameHud.ShowSightAim();
            } else {
                _gameHud.HideSightAim();
            }
        }
    }

    /// <summary>
    /// Toggles both the component and its GameObject, so the stick is hidden as well as inert.
    /// </summary>
    public void JoystickState(bool state) {
        if (_joystick != null) {
            _joystick.enabled = state;
            _joystick.gameObject.SetActive(state);
        }
    }

    public void AccoladeState(bool state) {
        if (state) {
            _gameHud.EnableAccolade();
        } else {
            _gameHud.DisableAccolade();
        }
    }

    public void KillFeedState(bool state) {
        if (state) {
            _gameHud.ShowKillFeed();
        } else {
            _gameHud.HideKillFeed();
        }
    }

    /// <summary>
    /// The whole toggle depends on the joystick having been found. ShotDisabled is the inverse of
    /// state.
    /// </summary>
    public void ShotButtonState(bool state) {
        if (_joystick != null) {
            _inputController.ShotDisabled = !state;
            if (state) {
                _gameHud.ShowShotButton();
            } else {
                _gameHud.HideShotButton();
            }
        }
    }

    /// <summary>
    /// Searches the scene on every call and silently does nothing when no TouchDrag exists.
    /// </summary>
    public void TurrentState(bool state) {
        TouchDrag tDrag = FindObjectOfType<TouchDrag>();
        if (tDrag != null) {
            tDrag.enabled = state;
        }
    }

    public void StartCheckAnimEnemy() {
        StartCoroutine(CheckAimEnemyCoroutine());
    }

    /// <summary>
    /// Polls once per frame until the HUD reports an aimed object on layer 8, then raises the event
    /// once and ends.
    /// </summary>
    IEnumerator CheckAimEnemyCoroutine() {
        bool aimToEnemy = false;
        while (!aimToEnemy) {
            GameObject go = _gameHud.AimingAt();
            aimToEnemy = go != null && go.layer == 8;
            yield return new WaitForEndOfFrame();
        }
        _aimToEnemyEvent.Invoke();
    }

    public void StartCheckMove() {
        StartCoroutine(CheckMoveCoroutine());
    }

    IEnumerator CheckMoveCoroutine() {
        // Keeps waiting while the input controller is missing or the joystick magnitude is
        // approximately zero; the first real input raises the event.
        while (!_inputController || Mathf.Approximately(_inputController.JoystickValue.magnitude, 0f)) {
            yield return new WaitForEndOfFrame();
        }
        _movedEvent.Invoke();
    }

    /// <summary>
    /// The completed colour applies at once, then the image scales along the curve over
    /// _stepScaleAnimTime seconds.
    /// </summary>
    IEnumerator AnimStepCoroutine(Image target) {
        target.color = _completedColor;
        float t = 0f;
        float per = 0;
        while (per <= 1f) {
            t += Time.deltaTime;
            per = t / _stepScaleAnimTime;
            float size = _stepScaleAnim.Evaluate(per);
            target.transform.localScale = new Vector3(size, size, size);
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// Only the hit position is kept, for StartKillCam to aim at; the normal is ignored.
    /// </summary>
    public void EnemyHitPos(Vector3 hitPos, Vector3 normal) {
        _lastEnemyHitPos = hitPos;
    }

    public void StartKillCam() {
        _killCam.StartKillCam(_killCamFrom.position, _lastEnemyHitPos);
    }

    #region Analytics

    /// <summary>
    /// Each flag makes its step report only once, however often it is triggered. Step 0 has no
    /// image to animate.
    /// </summary>
    public void FinishedStep0() {
        if (!_step0Finished) {
            _step0Finished = true;
            Analytics.TutorialStep0();
        }
    }

    public void FinishedStep1() {
        if (!_step1Finished) {
            _step1Finished = true;
            Analytics.TutorialStep1();
            StartCoroutine(AnimStepCoroutine(_steps1));
        }
    }

    public void FinishedStep2() {
        if (!_step2Finished) {
            _step2Finished = true;
            Analytics.TutorialStep2();
            StartCoroutine(AnimStepCoroutine(_steps2));
        }
    }

    public void FinishedStep3() {
        if (!_step3Finished) {
            _step3Finished = true;
            Analytics.TutorialStep3();
            StartCoroutine(AnimStepCoroutine(_steps3));
        }
    }

    public void FinishedStep4() {
        if (!_step4Finished) {
            _step4Finished = true;
            Analytics.TutorialStep4();
            StartCoroutine(AnimStepCoroutine(_steps4));
        }
    }

    #endregion Analytics
}
