/*
 * Shows the player's energy as an image fill that steps toward its target one energy unit at a
 * time, and switches to an out-of-energy or free-energy panel when needed. SyncEnergy subscribes
 * to the profile's energy and bonus events and sets the fill at once. After that, every change
 * goes through the Energy setter, which stores a target fraction and lets Update animate toward
 * it. The sprite shown and the one-time purchase bonus window depend on whether the profile is
 * paying.
 */
using Framework;
using GameScreen;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class GasBar : MonoBehaviour
{
    /// <summary>
    /// The time in seconds for the fill to advance by one energy unit.
    /// </summary>
    [SerializeField] private float _rechargeTimePerEnergy = 0.05f; // In seconds  

    [SerializeField] private Sprite _energy10Sprite;
    [SerializeField] private Sprite _energy12Sprite;

    [SerializeField] private Image _energyFill;
    [SerializeField] private Image _energyEmpty;
    [SerializeField] private GameObject _stepPrefab;

    [SerializeField] private GameObject _energyPanel;
    [SerializeField] private GameObject _outOfEnergyPanel;

    [SerializeField] private Text _timeForNextEnergy;
    [SerializeField] private GameObject _rechargingSprite;

    [SerializeField] private ScreenManager _screenManager;
    [SerializeField] private Window _iapBonusWindow;

    [SerializeField] private LocalizationKey _freeKey;

    /// <summary>
    /// The fill fraction from 0 to 1 that Update animates toward, not a raw energy count.
    /// </summary>
    private float _targetEnergy;
    /// <summary>
    /// Accumulates unscaled frame time, and each whole _rechargeTimePerEnergy it holds pays for one
    /// fill step.
    /// </summary>
    private float _energyDelay;

    /// <summary>
    /// Update does nothing until the first sync, since it reads the profile each frame.
    /// </summary>
    private bool _isSynced;

    private bool _wasFreeEnergy;

    private void Start()
    {
        App.ServerSyncDone += SyncEnergy;

        if (App.UserProfile != null)
        {
            SyncEnergy();
        }
    }

    private void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            if (App.UserProfile != null)
            {
                App.UserProfile.EvergyChanged -= EnergyChanged;
                App.UserProfile.EnergyBonusChanged -= UserNowPaying;
            }
            App.ServerSyncDone -= SyncEnergy;
        }
    }

    private void SyncEnergy()
    {
        // Removing each handler before adding it keeps one subscription per event across repeated
        // syncs.
        App.UserProfile.EvergyChanged -= EnergyChanged;
        App.UserProfile.EvergyChanged += EnergyChanged;
        App.UserProfile.EnergyBonusChanged -= UserNowPaying;
        App.UserProfile.EnergyBonusChanged += UserNowPaying;

        // The fill and the target are set together so a sync jumps straight to the value without
        // animating.
        _energyFill.fillAmount = (float) App.UserProfile.Energy / App.UserProfile.MaxEnergy;
        _targetEnergy = (float) App.UserProfile.Energy / App.UserProfile.MaxEnergy;

        _isSynced = true;

        _rechargingSprite.SetActive(!App.UserProfile.IsEnergyFull);

        SetBonusEnergy();

        CheckViewedPurchaseReward();
    }

    private float Energy
    {
        get { return _targetEnergy; }

        set
        {
            // A value that is effectively the same leaves the delay untouched, so an animation
            // already running is not reset.
            if (Mathf.Approximately(value, _targetEnergy))
            {
                return;
            }

            _targetEnergy = value;
            // Setting the delay to a full step makes the first step happen on the very next Update
            // instead of after a pause.
            _energyDelay = _rechargeTimePerEnergy;
        }
    }

    /// <summary>
    /// Previews the energy left after paying this mode's cost without changing the profile.
    /// ResetEnergy returns to the real value.
    /// </summary>
    public void FakeEnergyChanged(ModeData data)
    {
        Energy = (float) (App.UserProfile.Energy - data.EnergyCost) / App.UserProfile.MaxEnergy;
    }

    private void EnergyChanged()    
    {
        Energy = (float) App.UserProfile.Energy / App.UserProfile.MaxEnergy;

        _rechargingSprite.SetActive(!App.UserProfile.IsEnergyFull);
    }

    private void Update()
    {
        if (!_isSynced)
        {
            return;
        }

        if (App.UserProfile.HasFreeEnergy)
        {
            // The panel switch and the localized text are applied once when free energy begins,
            // not on every frame.
            if(!_wasFreeEnergy)
            {
                _wasFreeEnergy = true;
                _energyPanel.SetActive(false);
                _outOfEnergyPanel.SetActive(true);

                _timeForNextEnergy.text = _freeKey.GetLocalized(null);
            }
        }
        else
        {
            _wasFreeEnergy = false;

            var fillAmount = _energyFill.fillAmount;

            if (!Mathf.Approximately(fillAmount, _targetEnergy))
            {
                // One step equals one energy unit. With MaxEnergy 10 and 0.05 s per step, going
                // from 0.3 to 0.8 takes 5 steps, or about 0.25 s.
                var fillPerStep = 1f / App.UserProfile.MaxEnergy;

                

                if (!_energyPanel.activeInHierarchy)
                {
                    _energyPanel.SetActive(true);
                    _outOfEnergyPanel.SetActive(false);
                }

                // Unscaled time keeps the animation running while the game's time scale is changed
                // or paused.
                _energyDelay += Time.unscaledDeltaTime;
                while (_energyDelay >= _rechargeTimePerEnergy)
                {
                    // Each step moves toward the target and stops on it, so a long frame cannot
                    // overshoot.
                    _energyFill.fillAmount = Mathf.MoveTowards(_energyFill.fillAmount, _targetEnergy, fillPerStep);
                    _energyDelay -= _rechargeTimePerEnergy;
                }
            }
            else if (App.UserProfile.Energy == 0)
            {
                if (_energyPanel.activeInHierarchy)
                {
                    _energyPanel.SetActive(false);
                    _outOfEnergyPanel.SetActive(true);
                }
            }
            else if (_outOfEnergyPanel.activeInHierarchy)
            {
                _energyPanel.SetActive(true);
                _outOfEnergyPanel.SetActive(false);
            }

            if (_outOfEnergyPanel.activeInHierarchy)
            {
                // Builds mm:ss with zero padding, for example 3 minutes 7 seconds gives "03:07".
                // It uses the TimeSpan Minutes and Seconds components, so any hours are not shown.
                _timeForNextEnergy.text = string.Format(
                    (App.UserProfile.TimeToNextEnergy.Minutes < 10 ? "0" : string.Empty) + "{0}:" +
                    (App.UserProfile.TimeToNextEnergy.Seconds < 10 ? "0" : string.Empty) + "{1}",
                    App.UserProfile.TimeToNextEnergy.Minutes, App.UserProfile.TimeToNextEnergy.Seconds);
            }
        }
    }

    public void ResetEnergy()
    {
        Energy = (float) App.UserProfile.Energy / App.UserProfile.MaxEnergy;
    }

    private void UserNowPaying()
    {
        SetBonusEnergy();
        CheckViewedPurchaseReward();
    }

    private void SetBonusEnergy()
    {
        // Paying profiles get the 12-segment sprite and others the 10-segment one, on both the
        // fill and the empty background.
        if (App.UserProfile.Paying)
        {
            _energyFill.sprite = _energy12Sprite;
            _energyEmpty.sprite = _energy12Sprite;
        }
        else
        {
            _energyFill.sprite = _energy10Sprite;
            _energyEmpty.sprite = _energy10Sprite;
        }

        // Refreshes the target and the recharging icon after the bonus state changes.
        EnergyChanged();
    }

    private void CheckViewedPurchaseReward()
    {
        // The flag is stored on the profile, so the bonus window is queued only once per paying
        // profile.
        if(App.UserProfile.Paying && !App.UserProfile.ViewPurchaseRewardDone)
        {
            _screenManager.AppendWindow(_iapBonusWindow);
            App.UserProfile.ViewPurchaseRewardDone = true;
        }
    }

}
