/*
 * Turns a tank's stats into four slider fills and labels, each fill scaled by a fixed divisor,
 * e.g. a BaseDamage of 250 fills the attack slider to 0.5.
 */
using UnityEngine;
using UnityEngine.UI;

public class TankInfoWindow : GameScreen.Window
{
    [SerializeField] private Slider _attackSlider;
    [SerializeField] private Slider _armorSlider;
    [SerializeField] private Slider _fireSlider;
    [SerializeField] private Slider _movementSlider;

    [SerializeField] protected Text _attack;
    [SerializeField] protected Text _armor;
    [SerializeField] protected Text _fire;
    [SerializeField] protected Text _movement;

    [SerializeField] private string rpmString;
    [SerializeField] private string kphString;

    public void Setup(TankData.Item tank, TankData.Item tank2)
    {
        _attackSlider.value = tank.BaseDamage  / 500f;
        _attack.text = tank.BaseDamage.ToString();

        _armorSlider.value = tank.TotalEnergy / 5000f;
        _armor.text = tank.TotalEnergy.ToString();

        // The reload time becomes shots per minute. A ReloadTime of 2 gives 30 rpm and a slider
        // fill of 30 / 120 = 0.25.
        float rpm = 60 / tank.ReloadTime;
        _fireSlider.value = rpm / 120;
        _fire.text = Mathf.RoundToInt(rpm) + " rpm";

        // Speed is sqrt(2 * Force) / ForwardFriction. Force 50 and ForwardFriction 1 give 10,
        // shown as 10 kph with a fill of 0.1.
        float speed = Mathf.Sqrt(2 * tank.Force) / tank.ForwardFriction;
        _movementSlider.value = speed / 100;
        _movement.text = Mathf.RoundToInt(speed) + " kph";
    }
}
