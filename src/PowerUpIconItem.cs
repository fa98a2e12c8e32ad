/*
 * Shows an active power-up's icon and bonus percentage, plus a countdown overlay that drains as
 * fixed updates move the timer toward ActiveTime.
 */
using UnityEngine;
using UnityEngine.UI;

public class PowerUpIconItem : MonoBehaviour
{
    [SerializeField]
    private Image _powerUpIcon;
    [SerializeField]
    private Text _powerUpPercentage;
    [SerializeField]
    private Image _overlayImage;

    private PowerUpData _powerUpData;
    public PowerUpData PowerUpData
    {
        get
        {
            return _powerUpData;
        }
    }

    private float _timer;
    private float _maxTimer;

    public void Init(PowerUpData powerUpData)
    {
        _powerUpData = powerUpData;
        _powerUpIcon.sprite = _powerUpData.Icon;

        switch (powerUpData.ItemType)
        {
            case Item.ItemType.DamagePowerUpItem:
                // The bonus is the distance of the scale from 1: a scale of 1.25 shows +25%, and
                // 0.8 shows +20% because of Mathf.Abs.
                _powerUpPercentage.text = "+" + (Mathf.Abs(1.0f - _powerUpData.AttributesChange.BaseDamage.Scale) * 100.0f).ToString("F0") + "%";
                break;
            case Item.ItemType.FireRatePowerUpItem:
                _powerUpPercentage.text = "+" + (Mathf.Abs(1.0f - _powerUpData.AttributesChange.RoundsPerMinute.Scale) * 100.0f).ToString("F0") + "%";
                break;
        }

        // Re-initialising resets the countdown, which lets PowerUpPanel refresh an icon that
        // already exists.
        _timer = 0;
        _maxTimer = _powerUpData.ActiveTime;
    }

    private void FixedUpdate()
    {
        _timer += Time.fixedDeltaTime;
        // The fill falls linearly from 1; with an ActiveTime of 10, it reaches 0.75 after 2.5
        // seconds.
        _overlayImage.fillAmount = (_maxTimer - _timer) / _maxTimer;
    }
}
