/*
 * Defense card asset holding the shield, duration, radius and per-second energy recovery values
 * for defense power-ups.
 */
using UnityEngine;

[CreateAssetMenu]
public class DefenseCardData : PowerUpCardData
{
	#region inspector

	[SerializeField] private float _shieldProtection;
	[SerializeField] private float _time;
	[SerializeField] private float _areaRadius;
	[SerializeField] private float _healthRecoverFraction;

	#endregion

	public override Type CardType { get { return Type.Defense; } }

	#region properties

	public float ShieldProtection { get { return _shieldProtection; } }

	/// <summary>
	/// Unlike AttackCardData.Time, this is returned as stored, with no animation delay added.
	/// </summary>
	public float Time { get { return _time; } }

	public float AreaRadius { get { return _areaRadius; } }

	public float HealthRecoverFraction { get { return _healthRecoverFraction; } }

	#endregion
}
