/*
 * Fills one scroller cell summarising a past battle for the local user: mode or tournament title,
 * map thumbnail, score, local end time, and either the team outcome or the user's rank. Setup must
 * run before ItemClicked, which passes the stored battle info to EventItemClicked subscribers.
 */
using System;
using EnhancedUI.EnhancedScroller;
using HandlerResponses;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class UserBattleHistorySummary : EnhancedScrollerCellView
{
	public class UserBattleInfo
	{
		public UserBattleHistory.MatchResult MatchResult;

		public PlayData PlayData;

		public DateTime MatchEndDate;
	}

	[SerializeField]
	private Image _mapSprite;

	[SerializeField]
	private Text _matchEndDateText;

	[SerializeField]
	private Text _playerScoreText;

	[SerializeField]
	private Text _mapModeText;

	[SerializeField]
	private Text _teamBattleFinalResult;

	[SerializeField]
	private GameObject _ffaRankPanel;

	[SerializeField]
	private Text _positionText;

	[SerializeField]
	private LocalizationKey _drawLocalizationKey;

	[SerializeField]
	private LocalizationKey _winLocalizationKey;

	[SerializeField]
	private LocalizationKey _loseLocalizationKey;

	public Action<UserBattleInfo> EventItemClicked;

	private UserBattleInfo _info;

	public void Setup(UserBattleInfo info)
	{
		// The info is stored before the entry check, so a click still reports this battle even if
		// setup stops early.
		_info = info;
		UserBattleHistory.Result result = info.MatchResult.playersResults.Find((UserBattleHistory.Result r) => r.publicId == App.UserProfile.PublicId);
		// Without the user's own entry, the cell keeps whatever text it showed before.
		if (result == null)
		{
			UnityEngine.Debug.LogWarning("Player " + App.UserProfile.PublicId + " battle history should have his own entry!");
			return;
		}
		string text = string.Empty;
		// A tournament title replaces the mode title when the mode belongs to a tournament.
		text = ((!(info.PlayData.Mode.Tournament != null)) ? info.PlayData.Mode.Title : info.PlayData.Mode.Tournament.Title);
		_mapModeText.text = text;
		_mapSprite.sprite = info.PlayData.Thumbnail;
		_playerScoreText.text = result.result.battleHistoryScore.ToString();
		// Both the date and the time are converted to local time. The date therefore matches the
		// shown time, even near midnight.
		_matchEndDateText.text = $"{info.MatchEndDate.ToLocalTime().ToShortDateString()} {info.MatchEndDate.ToLocalTime().ToShortTimeString()}";
		// The team outcome is used only when team scores exist. Otherwise the rank panel is shown,
		// even for a team mode.
		bool flag = info.PlayData.Mode.IsTeam && info.MatchResult.teamsScores != null;
		if (flag)
		{
			// Scores are looked up by team index as strings, the opponent being 1 − own. A missing
			// score reads as 0, so both missing gives a draw.
			int result2 = ((int)result.result.team);
			int num = 1 - result2;
			info.MatchResult.teamsScores.TryGetValue(result2.ToString(), out int value);
			info.MatchResult.teamsScores.TryGetValue(num.ToString(), out int value2);
			if (value > value2)
			{
				_teamBattleFinalResult.text = _winLocalizationKey.GetLocalized();
			}
			else if (value < value2)
			{
				_teamBattleFinalResult.text = _loseLocalizationKey.GetLocalized();
			}
			else
			{
				_teamBattleFinalResult.text = _drawLocalizationKey.GetLocalized();
			}
		}
		else
		{
			_positionText.text = result.result.battlefieldRank.ToString();
		}
		_ffaRankPanel.SetActive(!flag);
		_teamBattleFinalResult.gameObject.SetActive(flag);
	}

	public void ItemClicked()
	{
		if (EventItemClicked != null)
		{
			EventItemClicked(_info);
		}
	}
}
