/*
 * Defines one player level as an asset: a localized title, the battle count needed to reach it and
 * a hard-currency reward. Level, BattlesNeeded and HardCurrencyReward can be replaced at runtime
 * through their setters, and the getters prefer those overrides to the serialized values. Levels
 * are ordered by BattlesNeeded, which is what sorts them in the level collection.
 */
using UnityEngine;
using System.Collections;
using System;
using BRIBEVEL.Modules;
using System.Collections.Generic;
using User;
using static User.LocalProfile;

public class PlayerLevelDataPopupAttribute : PropertyAttribute { }

public class PlayerLevelData : ScriptableObject, ITitled, IUniquelyIdentified, IComparable<PlayerLevelData>, IOverridable
{
	public interface IUnlockable
	{
		PlayerLevelData UnlockedLevel {get;}
	}

	[SerializeField] private UniqueId _uniqueId;

	[SerializeField] private LocalizationKey _title;
	/// <summary>
	/// The localized text is a format string whose {0} is replaced by Level.
	/// </summary>
	public string Title { get { return string.Format(_title.GetLocalized(), Level); } }

	[SerializeField] private int _level;
	
	[SerializeField] private int _battlesNeeded;

	[SerializeField] private int _hardCurrencyReward = 5;


	public int BattlesNeeded
	{
		get{ return _overrides.BattlesNeeded ?? _battlesNeeded; }
		set{ _overrides.BattlesNeeded = value; }
	}

	public int HardCurrencyReward
	{
		get{ return _overrides.HardCurrencyReward ?? _hardCurrencyReward; }
		set{ _overrides.HardCurrencyReward = value; }
	}

	public int Level
	{
		get{ return _overrides.Level ?? _level; }
		set{ _overrides.Level = value;}
	}

	private struct Overrides
	{
		public int? Level;
		public int? HardCurrencyReward;
		public int? BattlesNeeded;
	}

	/// <summary>
	/// Not marked [SerializeField], so Unity keeps overrides only in memory and never writes them
	/// to the asset.
	/// </summary>
	private Overrides _overrides;


	public UniqueId UniqueId
	{
		get{ return _uniqueId; }
	}

	public IEnumerable<IProfileChange> Rewards
	{
		get
		{
			yield return new CurrencyChange(0, HardCurrencyReward);
			yield return new EnergyChange(true, 0);
		}
	}

	public int CompareTo(PlayerLevelData other)
	{
		// Positive when this level needs more battles; for example, 10 against 4 gives 6, so the
		// first is greater.
		return BattlesNeeded - other.BattlesNeeded;
	}

	public static bool operator >(PlayerLevelData x, PlayerLevelData y)
	{
		return x.CompareTo(y) > 0;
	}

	public static bool operator >=(PlayerLevelData x, PlayerLevelData y)
	{
		return x.CompareTo(y) >= 0;
	}

	public static bool operator <(PlayerLevelData x, PlayerLevelData y)
	{
		return x.CompareTo(y) < 0;
	}

	public static bool operator <=(PlayerLevelData x, PlayerLevelData y)
	{
		return x.CompareTo(y) <= 0;
	}
}
