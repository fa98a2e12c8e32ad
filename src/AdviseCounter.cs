/*
 * Keeps per-user pacing counters for advice prompts in PlayerPrefs, under keys of the form
 * "{userPublicId}-{key}". Recording an acceptance shortens the interval between advice and eases
 * off the refusal streak. Recording a refusal lengthens the interval and raises both refusal
 * counts. GiveBuySuggestion reads those counts. Every change is saved at once, so UserPublicId
 * should be set before anything is recorded, or the values land under another user's keys.
 */
using UnityEngine;

public class AdviseCounter
{
	public int RefusalsInARoll	{ get { return _zeroSumHistory; } }
	public int AccumulatedRefusedAdvises { get { return _refusalAccumulator; } }
	public int BattlesTillNextAdvise
	{
		get { return _battlesTillNextAdvise; }
		set
		{
			_battlesTillNextAdvise = value;
			PlayerPrefs.SetInt( GetBattlesTillNextAdvisePlayerPrefString(), _battlesTillNextAdvise );
			PlayerPrefs.Save();
		}
	}
	public int Interval
	{ 
		get { return _interval; }
		set
		{
			_interval = value;
			PlayerPrefs.SetInt( GetSuggestionIntervalPlayerPrefString(), _interval );
			PlayerPrefs.Save();
		}
	}
	/// <summary>
	/// Switching the id points every key at that user and reloads all four counters from storage.
	/// </summary>
	public string UserPublicId
	{
		get{ return _userPublicId; }
		set
		{
			_userPublicId = value;
			GetCounters();
		}
	}
	
    public AdviseCounter(string userPublicId = "")
    {
		_userPublicId = userPublicId;
		GetCounters();
    }

	/// <summary>
	/// Missing keys give interval 1, countdown 1 and both refusal counts 0.
	/// </summary>
	private void GetCounters()
	{
		_interval = PlayerPrefs.GetInt( GetSuggestionIntervalPlayerPrefString(), 1 );
		_battlesTillNextAdvise = PlayerPrefs.GetInt( GetBattlesTillNextAdvisePlayerPrefString(), 1 );
		_refusalAccumulator = (ushort)PlayerPrefs.GetInt( GetRefusalAccumulatorPlayerPrefString(), 0 );
		_zeroSumHistory = (ushort)PlayerPrefs.GetInt( GetZeroSumHistoryPlayerPrefString(), 0 );
	}

	private string GetZeroSumHistoryPlayerPrefString()
	{
		return string.Format( "{0}-{1}", _userPublicId, _zeroSumHistoryKey );
	}

	private string GetRefusalAccumulatorPlayerPrefString()
	{
		return string.Format( "{0}-{1}", _userPublicId, _refusalAccumulatorKey );
	}

	private string GetSuggestionIntervalPlayerPrefString()
	{
		return string.Format( "{0}-{1}", _userPublicId, _suggestionIntervalKey );
	}

	private string GetBattlesTillNextAdvisePlayerPrefString()
	{
		return string.Format( "{0}-{1}", _userPublicId, _battlesTillNextAdviseKey );
	}

	/// <summary>
	/// True once either refusal count reaches its cap: 2 net refusals in a row or 4 accumulated.
	/// Both are clamped to exactly those maxima on refusal.
	/// </summary>
	public bool GiveBuySuggestion()
	{
		return ( _zeroSumHistory >= 2 || _refusalAccumulator >= 4 );
	}

	/// <summary>
	/// Clears only the refusal counts; the interval and the countdown keep their values.
	/// </summary>
	public void ResetRefusalRecords()
	{
		_zeroSumHistory = 0;
		_refusalAccumulator = 0;
		PlayerPrefs.SetInt( GetZeroSumHistoryPlayerPrefString(), _zeroSumHistory );
		PlayerPrefs.SetInt( GetRefusalAccumulatorPlayerPrefString(), _refusalAccumulator );
		PlayerPrefs.Save();
	}

	/// <summary>
	/// An acceptance removes one net refusal (never below 0) and cuts the interval by 3, clamped to
	/// 1..10, then restarts the countdown from it. For example 8 becomes 5, 20 becomes 10 and 2
	/// becomes 1. The accumulated refusal count is left unchanged.
	/// </summary>
	public void RecordAdviceAcceptedInternal()
	{
		_zeroSumHistory = (ushort)Mathf.Max( _zeroSumHistory - 1, 0 );
		_interval = Mathf.Max( 1, Mathf.Min( 10, _interval - 3 ) );
		_battlesTillNextAdvise = _interval;

		PlayerPrefs.SetInt( GetSuggestionIntervalPlayerPrefString(), _interval );
		PlayerPrefs.SetInt( GetBattlesTillNextAdvisePlayerPrefString(), _interval );
		PlayerPrefs.SetInt( GetZeroSumHistoryPlayerPrefString(), _zeroSumHistory );

		PlayerPrefs.Save();
	}

	/// <summary>
	/// A refusal grows the interval by doubling it or adding 10, whichever is smaller, clamped to
	/// 3..60. So 1 becomes 3, 5 becomes 10, 30 becomes 40 and 55 becomes 60. The countdown then
	/// restarts from the new value.
	/// </summary>
	public void RecordAdviceRefusedInternal()
	{
		_refusalAccumulator = (ushort)Mathf.Min( _refusalAccumulator + 1, 4 );
		_zeroSumHistory = (ushort)Mathf.Min( _zeroSumHistory + 1, 2 );
		_interval = Mathf.Max( 3, Mathf.Min( 60, Mathf.Min( 2 * _interval, _interval + 10 ) ) ); 
		_battlesTillNextAdvise = _interval;

		PlayerPrefs.SetInt( GetSuggestionIntervalPlayerPrefString(), _interval );
		PlayerPrefs.SetInt( GetBattlesTillNextAdvisePlayerPrefString(), _interval );
		PlayerPrefs.SetInt( GetZeroSumHistoryPlayerPrefString(), _zeroSumHistory );
		PlayerPrefs.SetInt( GetRefusalAccumulatorPlayerPrefString(), _refusalAccumulator );

		PlayerPrefs.Save();
	}

	private string			_userPublicId				= "";
	/// <summary>
	/// Net consecutive refusals, kept in 0..2: raised by each refusal and lowered by each
	/// acceptance.
	/// </summary>
	private ushort			_zeroSumHistory				= 0;
	/// <summary>
	/// Accumulated refusals, kept in 0..4; only ResetRefusalRecords or reloading a stored value
	/// lowers it.
	/// </summary>
	private ushort			_refusalAccumulator			= 0;
	private int 			_battlesTillNextAdvise 		= 1;
	private int				_interval					= 1;
	private readonly string	_refusalAccumulatorKey		= "AdviseCounter.refusalAccumulator";
	private readonly string	_suggestionIntervalKey 		= "AdviseCounter.suggestionInterval";
	private readonly string	_zeroSumHistoryKey			= "AdviseCounter.zeroSumHistory";
	private readonly string _battlesTillNextAdviseKey 	= "AdviseCounter.battlesTillNextAdvise";
}
