/*
 * Attack card asset holding the area, damage and timing values used by attack power-ups.
 */
using UnityEngine;

[CreateAssetMenu]
public class AttackCardData : PowerUpCardData
{
    #region inspector
    
    [SerializeField] private float _time;
    [SerializeField] private float _areaRadius;    
    [SerializeField] private float _damageIncrease;

    [SerializeField] private float _damageMultiplier;

    [SerializeField] private float _animDelay = 3;
    #endregion

    public override Type CardType { get { return PowerUpCardData.Type.Attack; } }

    public float AnimDelay { get { return _animDelay; } }

    #region properties
    /// <summary>
    /// The animation delay is added to a non-zero duration: 10 with the default delay of 3 gives
    /// 13, while a duration of about 0 stays 0.
    /// </summary>
    public float Time { get { return !Mathf.Approximately(_time, 0) ? _time + _animDelay : 0; } }

    public float AreaRadius { get { return _areaRadius; } }

    public float DamageIncrease { get { return _damageIncrease; } }

    public float DamageMultiplier { get { return _damageMultiplier; } } 
    #endregion
}
