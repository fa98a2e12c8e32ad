/*
 * Shows the scoreboard for one past battle from the local user's history. Setup creates eight row
 * views once and reuses them. It asks OrderPlayers to build the row list from the match result:
 * player and bot entries, padded with empty slots up to eight, with the owner's team first.
 * OpenProfileWindow shows a loading panel that is hidden when the profile window raises
 * FinishedLoadingPublicProfile. For the user's own profile, the panel is hidden right away
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameScreen;
using TankNetwork;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using static HandlerResponses.UserBattleHistory;

public class UserBattleHistoryScoreboard : Window
{
	public class ResultInfo : Result
	{
		/// <summary>
		/// Set only for the entry whose publicId matches the user whose history is shown.
		/// </summary>
		public bool isHistoryOwner;

		public bool isAlly;

		public bool isEmptyResult;

		/// <summary>
		/// The parameterless form builds its own result object. The nested initializer in
		/// AddEmptyResults can then assign result.team and battlefieldRank on it without a null
		/// reference.
		/// </summary>
		public ResultInfo()
		{
			base.publicId = UniqueId.Empty;
			base.result = new PlayerBattleHistoryInfo();
		}

		public ResultInfo(Result r)
		{
			base.result = r.result;
			base.publicId = r.publicId;
		}
	}

	[SerializeField]
	private GameObject _playerInfo;

	[SerializeField]
	private GameObject _teamModeDivision;

	[SerializeField]
	private RectTransform _content;

	[SerializeField]
	private GameObject _teamAScore;

	[SerializeField]
	private GameObject _teamBScore;

	[SerializeField]
	private Text _teamAScoreText;

	[SerializeField]
	private Text _teamBScoreText;

	[SerializeField]
	private Text _modeNameText;

	[SerializeField]
	private GameObject _loadingPanel;

	[SerializeField]
	private LocalUserProfileWindow _userProfileWindow;

	[SerializeField]
	private LocalizationKey _ffaLocalizationKey;

	[SerializeField]
	private LocalizationKey _teamLocalizationKey;

	[SerializeField]
	private LocalizationKey _conquestLocalizationKey;

	[SerializeField]
	private LocalizationKey _ctfLocalizationKey;

	[SerializeField]
	private LocalizationKey _lastTankStandingKey;

	[SerializeField]
	private LocalizationKey _htdLocalizationKey;

	[SerializeField]
	private ScreenManager _screenManager;

	private List<BattleStatusPlayerHistory> _playersInfo;

	protected override void Awake()
	{
		_userProfileWindow.FinishedLoadingPublicProfile += OnFinishedLoadingProfileWindow;
		base.Awake();
	}

	/// <summary>
	/// The profile window is a Unity object, so the bool check skips unsubscribing when it has
	/// already been destroyed.
	/// </summary>
	private void OnDestroy()
	{
		if ((bool)_userProfileWindow)
		{
			_userProfileWindow.FinishedLoadingPublicProfile -= OnFinishedLoadingProfileWindow;
		}
	}

	/// <summary>
	/// Adds one placeholder per missing slot, from playersInTeam up to playersPerTeam. None are
	/// added when the team is already full or over full. The rank is nOfTeams * playersPerTeam + 1,
	/// which is 9 for both 2×4 and 1×8. Placeholders therefore sort after entries of their team
	/// with ranks up to 8.
	/// </summary>
	private void AddEmptyResults(List<ResultInfo> results, int team, int playersInTeam, int playersPerTeam, int nOfTeams)
	{
		for (int i = playersInTeam; i < playersPerTeam; i++)
		{
			ResultInfo item = new ResultInfo
			{
				isEmptyResult = true,
				result = 
				{
					team = team,
					battlefieldRank = nOfTeams * playersPerTeam + 1
				}
			};
			results.Add(item);
		}
	}

	private bool IsAlly(bool isTeamBattle, int allyTeam, int team)
	{
		return isTeamBattle && allyTeam == team;
	}

	/// <summary>
	/// The history owner always counts as an ally, even outside team battles where the first
	/// overload returns false.
	/// </summary>
	private bool IsAlly(bool isTeamBattle, int allyTeam, int team, UniqueId playerId, UniqueId id)
	{
		return IsAlly(isTeamBattle, allyTeam, team) || playerId == id;
	}

	private List<ResultInfo> OrderPlayers(UserBattleHistorySummary.UserBattleInfo info, UniqueId playerId)
	{
		List<ResultInfo> list = new List<ResultInfo>(8);
		switch (info.PlayData.Mode.GameMode)
		{
		case GameMode.DeathMatch:
			_modeNameText.text = _teamLocalizationKey.GetLocalized();
			break;
		case GameMode.Conquest:
			_modeNameText.text = _conquestLocalizationKey.GetLocalized();
			break;
		case GameMode.CaptureTheFlag:
			_modeNameText.text = _ctfLocalizationKey.GetLocalized();
			break;
		case GameMode.FreeForAll:
			_modeNameText.text = _ffaLocalizationKey.GetLocalized();
			break;
		case GameMode.LastManStanding:
			_modeNameText.text = _lastTankStandingKey.GetLocalized();
			break;
		case GameMode.HardcoreDeathMatch:
			_modeNameText.text = _htdLocalizationKey.GetLocalized();
			break;
		}
		// If the viewing user has no entry, the list stays empty and only the mode title is
		// updated.
		Result playerResult = info.MatchResult.playersResults.Find((Result r) => r.publicId == playerId);
		if (playerResult != null)
		{
			bool isTeamBattle = info.PlayData.Mode.IsTeam;
			bool flag = isTeamBattle && info.MatchResult.teamsScores != null;
			_teamAScore.SetActive(flag);
			_teamBScore.SetActive(flag);
			if (flag)
			{
				// Team indices are treated as 0 and 1, with the opponent at 1 − own. The
				// dictionary keys are their string forms. A missing key leaves the score at 0, and
				// Team A always shows the owner's team.
				int result = ((int)playerResult.result.team);
				int num = 1 - result;
				info.MatchResult.teamsScores.TryGetValue(result.ToString(), out var value);
				info.MatchResult.teamsScores.TryGetValue(num.ToString(), out var value2);
				_teamAScoreText.text = value.ToString();
				_teamBScoreText.text = value2.ToString();
			}
			list.AddRange(from r in info.MatchResult.playersResults
				select new ResultInfo(r)
				{
					isAlly = IsAlly(isTeamBattle, playerResult.result.team, r.result.team, playerResult.publicId, r.publicId),
					isHistoryOwner = (playerResult.publicId == r.publicId)
				});
			// Bots use the overload without ids, so a bot is never marked as the history owner. In
			// a non-team battle a bot is never an ally.
			list.AddRange(from r in info.MatchResult.botsResults
				select new ResultInfo(r)
				{
					isAlly = IsAlly(isTeamBattle, playerResult.result.team, r.result.team)
				});
			if (list.Count < 8)
			{
				if (Enum.GetNames(typeof(GameTeam)).Length != 5)
				{
					UnityEngine.Debug.LogWarning("Watch out! You should have 5 teams at teams enum");
				}
				// The counts are indexed by the team enum value. The array size must match the
				// five names checked above, or indexing could go out of range.
				int[] playersInTeams = new int[5];
				list.ForEach(delegate(ResultInfo r)
				{
					playersInTeams[(int)r.result.team]++;
				});
				// Team battles fill teams 0 and 1 to four each; other modes fill team 4 to eight.
				// For example, owner's team 1 with 3 entries and team 0 with 4 gets one
				// placeholder with rank 9 on team 1.
				if (info.PlayData.Mode.IsTeam)
				{
					AddEmptyResults(list, 0, playersInTeams[0], 4, 2);
					AddEmptyResults(list, 1, playersInTeams[1], 4, 2);
				}
				else
				{
					AddEmptyResults(list, 4, playersInTeams[4], 8, 1);
				}
			}
			// Entries on the owner's team get key −1, so that team comes first. Other teams follow
			// in enum order, each sorted by battlefieldRank.
			list = (from item in list
				orderby (item.result.team != playerResult.result.team) ? ((int)item.result.team) : (-1), item.result.battlefieldRank
				select item).ToList();
		}
		return list;
	}

	public void Setup(UserBattleHistorySummary.UserBattleInfo info)
	{
		if (!(App.UserProfile == null) && info != null)
		{
			// The eight rows are instantiated only on the first call. Entries beyond eight are not
			// shown.
			if (_playersInfo == null)
			{
				_playersInfo = new List<BattleStatusPlayerHistory>(8);
				for (int i = 0; i < 8; i++)
				{
					GameObject gameObject = InstantiatePlayerInfo(_playerInfo, _content);
					_playersInfo.Add(gameObject.GetComponent<BattleStatusPlayerHistory>());
				}
			}
			bool isTeam = info.PlayData.Mode.IsTeam;
			List<ResultInfo> list = OrderPlayers(info, App.UserProfile.PublicId);
			for (int j = 0; j < list.Count; j++)
			{
				if (j < _playersInfo.Count)
				{
					_playersInfo[j].Setup(list[j], isTeam, j);
				}
			}
			_teamModeDivision.SetActive(info.PlayData.Mode.IsTeam);
			// Index 4 places the divider after the first four siblings of its parent, matching
			// four slots per team.
			_teamModeDivision.transform.SetSiblingIndex(4);
		}
	}

	public void OpenProfileWindow(UniqueId playerPublicId)
	{
		_loadingPanel.SetActive(true);
		_userProfileWindow.OpenProfileWindow(playerPublicId);
		// Viewing one's own profile navigates back and hides the panel at once, without waiting
		// for the load event.
		if (playerPublicId == App.UserProfile.PublicId)
		{
			_screenManager.Back();
			_loadingPanel.SetActive(false);
		}
	}

	private void OnFinishedLoadingProfileWindow()
	{
		// The panel is left untouched if the scoreboard is no longer active when loading finishes.
		if (base.gameObject.activeInHierarchy)
		{
			_loadingPanel.SetActive(false);
		}
	}

	private GameObject InstantiatePlayerInfo(GameObject item, Transform parent)
	{
		GameObject gameObject = UnityEngine.Object.Instantiate(item);
		gameObject.SetActive(true);
		gameObject.transform.SetParent(parent);
		gameObject.transform.localPosition = Vector3.zero;
		gameObject.transform.localScale = Vector3.one;
		return gameObject;
	}
}
