/*
 * Defines one rank as an asset with a sprite, a localized title and abbreviation, the score needed
 * to reach it and a hard-currency reward. ScoreNeeded and HardCurrencyReward accept runtime
 * overrides held in memory, and their getters prefer these over the serialized values. Ranks are
 * ordered by ScoreNeeded.
 */
using UnityEngine;
using System.Collections;
using System;
using BRIBEVEL.Modules;
using System.Collections.Generic;
using User;
using static User.LocalProfile;

public class RankDataPopupAttribute : PropertyAttribute { }

public class RankData : ScriptableObject, ITitled, IUniquelyIdentified, IComparable<RankData>, IOverridable
{
	/// <summary>
	/// Implemented by data tied to a rank, such as TankCustomsData and its items.
	/// </summary>
	public interface IUnlockable 
	{
		RankData UnlockedRank {get;}
	}

	[SerializeField] private Sprite _sprite;
	[SerializeField] private UniqueId _uniqueId;

	[SerializeField] private LocalizationKey _title;
	public string Title { get { return _title.GetLocalized(); } }

	[SerializeField] private LocalizationKey _abbreviation;
	public string Abbreviation { get { return _abbreviation.GetLocalized(); } }

	[SerializeField] private int _scoreNeeded;

	[SerializeField] private int _hardCurrencyReward = 5;


	public int ScoreNeeded
	{
		get{ return _overrides.ScoreNeeded ?? _scoreNeeded; }
		set{ _overrides.ScoreNeeded = value; }
	}

	public int HardCurrencyReward
	{
		get{ return _overrides.HardCurrencyReward ?? _hardCurrencyReward; }
		set{ _overrides.HardCurrencyReward = value; }
	}

	private struct Overrides
	{
		public int? HardCurrencyReward;
		public int? ScoreNeeded;
	}

	private Overrides _overrides;


	public UniqueId UniqueId
	{
		get{ return _uniqueId; }
	}

	public Sprite Sprite
	{
		get{ return _sprite; }
	}
	public IEnumerable<IProfileChange> Rewards
	{
		get
		{
			// Because this is an iterator, it reads HardCurrencyReward when enumerated, so an
			// override set beforehand is picked up.
			yield return new CurrencyChange(0, HardCurrencyReward);
			yield return new EnergyChange(true, 0);
		}
	}



	public int CompareTo(RankData other)
	{
		// Orders by score threshold; RankDataCollection sorts with this.
		return ScoreNeeded - other.ScoreNeeded;
	}

	public static bool operator >(RankData x, RankData y)
	{
		return x.CompareTo(y) > 0;
	}

	public static bool operator >=(RankData x, RankData y)
	{
		return x.CompareTo(y) >= 0;
	}

	public static bool operator <(RankData x, RankData y)
	{
		return x.CompareTo(y) < 0;
	}

	public static bool operator <=(RankData x, RankData y)
	{
		return x.CompareTo(y) <= 0;
	}
}
