/*
 * Shows a player's energy slider plus nick, clan, flag, team colour, revenge icon and power-up
 * icons. SetEnergy moves the main slider at once while a second slider eases to the same fraction
 * over about a second. Visible changes also show a red or green floating number and set the
 * ignore-distance time to 5 seconds. When the maximum is still zero, the first value set becomes
 * the maximum. The visual's disabled event stops both animators and hides their texts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TankNetwork;

public class EnergyBar : WorldToScreenHudItem
{
    [SerializeField]
    Slider _slider;

    [SerializeField]
    Slider _sliderEffect;

    [SerializeField]
    Text _userNick;

    [SerializeField]
    Text _userClan;

    [SerializeField]
    Image _flag;

    [SerializeField]
    Image _rank;

    [SerializeField]
    Animator _damageAnimator, _criticalAnimator;

    [SerializeField]
    AnimationClip _damageAnimation, _criticalAnimation;

    [SerializeField]
    Text _damageText, _criticalText;

    [SerializeField]
    GameObject _revengeIcon;

    /// <summary>
    /// Eases from 0 to 1 over one unit of time, matching the effect coroutine's one-second loop.
    /// </summary>
    AnimationCurve _curve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    [SerializeField]
    List<PowerUpCardEnergyBarIcon> _powerUps;

    Canvas _canvas;
    int _maxEnergy;
    int _oldValue;
    EnergyBarVisual _energyBarVisual;

    public int MaxEnergy
    {
        get { return _maxEnergy; }
    }

    public Canvas Canvas
    {
        get
        {
            return _canvas;
        }
    }

    protected override void Start()
    {
        base.Start();
        _canvas = Visual.GetComponent<Canvas>();
        _energyBarVisual = Visual.GetComponent<EnergyBarVisual>();
        if (_energyBarVisual != null)
        {
            _energyBarVisual.EventDisabled += StopAnimator;
            _energyBarVisual.EventDisabled += StopCriticalAnimator;
        }
        // Both texts start at zero scale, the same state the stop handlers restore.
        _damageText.rectTransform.localScale = Vector3.zero;
        _criticalText.rectTransform.localScale = Vector3.zero;
    }

    public void SetUserNick(string nick)
    {
        _userNick.text = nick;
    }

    public void SetUserFlag(FlagData flag)
    {
        _flag.sprite = flag.Sprite;
    }

    public void SetUserClan(string clanName)
    {
        // A null or empty clan shows nothing; otherwise "ABC" becomes "[ABC]".
        _userClan.text = string.IsNullOrEmpty(clanName) ? string.Empty : string.Format("[{0}]", clanName);
    }

    public string GetUserNick()
    {
        return _userNick.text;
    }

    public void SetTeam(GameTeam team)
    {
        // Teams other than A to D leave the colours unchanged.
        switch (team)
        {
            case GameTeam.A:
                _userNick.color = TeamsColor.Allies;
                _slider.fillRect.GetComponent<Image>().color = TeamsColor.Allies;
                break;
            case GameTeam.B:
                _userNick.color = TeamsColor.Enemys;
                _slider.fillRect.GetComponent<Image>().color = TeamsColor.Enemys;
                break;
            case GameTeam.C:
                _userNick.color = Color.gray;
                _slider.fillRect.GetComponent<Image>().color = Color.gray;
                break;
            case GameTeam.D:
                _userNick.color = Color.yellow;
                _slider.fillRect.GetComponent<Image>().color = Color.yellow;
                break;
        }
    }

    public void SetRevengeIcon(bool revenge)
    {
        _revengeIcon.SetActive(revenge);
    }

    public void SetEnergy(int value)
    {
        // Equal values return early, so setting 0 while the old value is still 0 does nothing.
        if (_oldValue == value)
            return;

        // Floating numbers need a previous positive value and a known maximum, so the first value
        // set shows none.
        if (_visible && _oldValue > 0 && _maxEnergy > 0)
        {
            SetIgnoreDistance(5);
            // The change is old minus new: 80 to 65 gives 15, shown as red "-15", while 65 to 80
            // gives -15, shown as green "+15".
            var change = _oldValue - value;
            if (change > 0)
            {
                _damageText.text = "-" + Mathf.Abs(change).ToString();
                _damageText.color = Color.red;
                if (_damageAnimator != null && _damageAnimator.isActiveAndEnabled)
                {
                    _damageAnimator.Play(_damageAnimation.name, -1, 0);
                }
            }
            else
            {
                _damageText.text = "+" + Mathf.Abs(change).ToString();
                _damageText.color = Color.green;
                if (_damageAnimator != null && _damageAnimator.isActiveAndEnabled)
                {
                    _damageAnimator.Play(_damageAnimation.name, -1, 0);
                }
            }
        }

        _oldValue = value;
        // With no maximum set, the first value becomes it and so reads as a full bar.
        if (_maxEnergy == 0)
        {
            _maxEnergy = value;
        }

        // Coroutines cannot start on an inactive object, so when hidden or inactive the effect
        // slider snaps instead.
        if (_visible && gameObject.activeInHierarchy)
        {
            // Passes the main slider value before it is updated below, so the effect eases from
            // the old fraction.
            StartCoroutine(EnergyEffect(_slider.value, (float)value / _maxEnergy));
        }
        else
        {
            _sliderEffect.value = (float)value / _maxEnergy;
        }

        _slider.value = (float)value / _maxEnergy;
    }

    IEnumerator EnergyEffect(float oldValue, float newValue)
    {
        float timer = 0;
        // Loops about one second and exits early if the object goes inactive; either way it ends
        // on the new value.
        while (timer <= 1)
        {
            if (!gameObject.activeInHierarchy)
                break;

            timer += Time.deltaTime;
            _sliderEffect.value = Mathf.Lerp(oldValue, newValue, _curve.Evaluate(timer));
            yield return new WaitForEndOfFrame();
        }
        _sliderEffect.value = newValue;
    }

    public void SetMaxEnergy(short value)
    {
        _maxEnergy = value;
    }

    public void SetPowerUpCard(UniqueId cardId, GameObject obj)
    {
        var card = App.NetworkManager.GetPowerUpCardData(cardId);
        // Uses the first icon not active in the hierarchy; when all icons are in use, the card is
        // not shown.
        var freeIcon = _powerUps.Find(x => !x.gameObject.activeInHierarchy);
        if (freeIcon != null)
            freeIcon.Activate(obj, card);
    }

    public float EnergyPercentage()
    {
        return _slider.value;
    }

    public void PlayCriticalAnim()
    {
        if (_criticalAnimator != null && _criticalAnimator.isActiveAndEnabled)
        {
            _criticalAnimator.Play(_criticalAnimation.name, -1, 0);
        }
    }

    void StopAnimator()
    {
        if (_damageAnimator != null)
        {
            _damageAnimator.StopPlayback();
            _damageText.rectTransform.localScale = Vector3.zero;
        }
    }

    void StopCriticalAnimator()
    {
        if (_criticalAnimator != null)
        {
            _criticalAnimator.StopPlayback();
            _criticalText.rectTransform.localScale = Vector3.zero;
        }
    }

    public void SetShowDistance(GameMode gameMode)
    {
        // LastManStanding uses 100, and every other mode uses 1000.
        switch (gameMode)
        {
            case GameMode.LastManStanding:
                _showDistance = 100f;
                break;
            case GameMode.FreeForAll:
            case GameMode.DeathMatch:
            case GameMode.Conquest:
            case GameMode.CaptureTheFlag:
            case GameMode.HardcoreDeathMatch:
            default:
                _showDistance = 1000f;
                break;
        }
    }

    public void SetIgnoreDistance(float seconds)
    {
        _ignoreDistanceFor = seconds;
    }

}
