/*
 * Resolves an ad placement's currency and energy rewards. Each is read from an in-memory override
 * once one has been set, and from the serialized value otherwise.
 */
using System.Collections.Generic;
using UnityEngine;
using User;

public class AdsPlacementData : Ads.PlacementData, IOverridable, LocalProfile.IRewards
{
	[SerializeField]
	private LocalProfile.CurrencyChange	_currencyReward;

	[SerializeField]
	private LocalProfile.EnergyChange	_energyReward;

	/// <summary>
	/// Yields exactly two entries, currency first and then energy, each already resolved through
	/// its override.
	/// </summary>
	public IEnumerable<LocalProfile.IProfileChange> Rewards
	{
		get
		{
			yield return CurrencyReward;
			yield return EnergyReward;
		}
	}

	public LocalProfile.CurrencyChange CurrencyReward
	{
		get { return _overrides.CurrencyReward ?? _currencyReward; }
		set { _overrides.CurrencyReward = value; }
	}

	public LocalProfile.EnergyChange EnergyReward
	{
		get { return _overrides.EnergyReward ?? _energyReward; }
		set { _overrides.EnergyReward = value; }
	}

	/// <summary>
	/// Overrides kept in memory only; a field left null makes its getter fall back to the
	/// serialized value.
	/// </summary>
	private struct Overrides
	{
		public LocalProfile.CurrencyChange?	CurrencyReward;
		public LocalProfile.EnergyChange?	EnergyReward;
		public System.TimeSpan?				CycleDuration;
		public int?							CycleLimit;
	}
	
	private	Overrides	_overrides	= new Overrides();
}
