/*
 * Editor-created card asset that stores the tuning values of a support power-up, such as its
 * duration, radar switches, effect radius and stat increases, and exposes each through a read-only
 * property. The values come from the serialized asset fields, and nothing here checks their
 * ranges. The card type reported to callers is fixed to Support.
 */
using UnityEngine;

[CreateAssetMenu]
public class SupportCardData : PowerUpCardData
{
    #region VARIABLES

    [SerializeField]
    private float _time;

    [SerializeField]
    private bool _showAllEnemiesOnRadar;

    [SerializeField]
    private bool _disableEnemyRadar;

    [SerializeField]
    private float _areaRadius;

    [SerializeField]
    private float _movementIncrease;

    [SerializeField]
    private float _reloadIncrease;

    [SerializeField]
    private float _damageIncrease;

    #endregion

    #region PROPERTIES

    public override PowerUpCardData.Type CardType
    {
        get { return Type.Support; }
    }

    public float Time
    {
        get { return _time; }
    }

    public bool ShowAllEnemiesOnRadar
    {
        get
        {
            return _showAllEnemiesOnRadar;
        }
    }

    public bool DisableEnemyRadar
    {
        get
        {
            return _disableEnemyRadar;
        }
    }

    public float AreaRadius
    {
        get
        {
            return _areaRadius;
        }
    }

    public float MovementIncrease
    {
        get
        {
            return _movementIncrease;
        }
    }

    public float ReloadIncrease
    {
        get
        {
            return _reloadIncrease;
        }
    }

    public float DamageIncrease
    {
        get
        {
            return _damageIncrease;
        }
    }

    #endregion
}
