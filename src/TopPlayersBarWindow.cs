/*
 * Rotates a leaderboard bar between three lists (best players, the weekly tournament and top
 * clans), but only once the profile has at least 4 battles. When the bar is enabled or a server
 * sync finishes, three coroutines run side by side. Each one fills its own item array and sets its
 * own loaded flag. Update counts time and, once _swapListTime has passed, hides the three
 * sub-panels and lets ChangeCurrentBar show the next list whose flag is set. InitBar clears the
 * flags and hides the panels so a reload starts from nothing.
 */
using Framework;
using HandlerResponses;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TopPlayersBarWindow : GameScreen.Window
{
	/// <summary>
	/// Which list is showing. None means no list has been shown since the last InitBar; the cycle
	/// order is TopPlayers, TournamentPlayers, Clans.
	/// </summary>
	private enum Bars
	{
		None,
		TopPlayers,
		TournamentPlayers,
		Clans
	}

	[SerializeField]
	private TopPlayerBarItem[] _topPlayers;

	[SerializeField]
	private TopPlayerBarItem[] _tournamentPlayers;

	[SerializeField]
	private TopPlayerBarItem[] _topLegions;

	[SerializeField]
	private GameObject _panel;

	[SerializeField]
	private GameObject _playerPanel;

	[SerializeField]
	private GameObject _tournamentPanel;

	[SerializeField]
	private GameObject _clanPanel;

	[SerializeField]
	private float _swapListTime;

	[SerializeField]
	private LeaderboardsWindow _leaderboardsWindow;

	/// <summary>
	/// Seconds since the current list was shown, compared against _swapListTime in Update.
	/// </summary>
	private float _timer;

	/// <summary>
	/// Each flag is set only by its matching loader and read only by ChangeCurrentBar, which skips
	/// lists that failed or came back too short.
	/// </summary>
	private bool _topPlayersLoaded;

	private bool _tournamentPlayersLoaded;

	private bool _topClansLoaded;

	private Bars _currentBar;

	protected override void Awake()
	{
		// Subscribed whatever the battle count, and removed again in OnDestroy.
		App.ServerSyncDone += ReloadBar;
		if (App.UserProfile.Stats.Battles >= 4)
		{
			InitBar();
			base.Awake();
		}
	}

	private void InitBar()
	{
		_panel.SetActive(false);
		_playerPanel.SetActive(false);
		_clanPanel.SetActive(false);
		_tournamentPanel.SetActive(false);
		_topPlayersLoaded = false;
		_tournamentPlayersLoaded = false;
		_topClansLoaded = false;
		// Starting the timer at the full swap time makes the first Update after a reset show a
		// list at once instead of waiting a whole period.
		_timer = _swapListTime;
		_currentBar = Bars.None;
	}

	private void ReloadBar()
	{
		InitBar();
		// An inactive bar is not reloaded here; OnEnable loads it when it is shown again.
		if (base.gameObject.activeInHierarchy)
		{
			LoadBar();
		}
	}

	private void OnDestroy()
	{
		App.ServerSyncDone -= ReloadBar;
	}

	private void OnEnable()
	{
		LoadBar();
	}

	private void LoadBar()
	{
		if (App.UserProfile.Stats.Battles >= 4)
		{
			StartCoroutine(LoadTopPlayers());
			StartCoroutine(LoadTournamentPlayers());
			StartCoroutine(LoadTopLegions());
		}
	}

	private IEnumerator LoadTopPlayers()
	{
		RankingWrapper rankings = null;
		Task<RankingWrapper> bestPlayers = App.GetBestPlayers(0, 2);
		yield return bestPlayers;
		if (!bestPlayers.IsFaulted)
		{
			rankings = bestPlayers.Result;
		}
		if (rankings != null)
		{
			// Gathers the user id of every ranking entry so one info request can fetch names and
			// flags for all of them.
			string[] publicUsersIds = new string[rankings.ranking.Keys.Count];
			int count = 0;
			foreach (RankingWrapper.PlayerStats value in rankings.ranking.Values)
			{
				publicUsersIds[count] = value.userId.ToString();
				count++;
			}
			// Fewer than three entries counts as a failed load, and this list is then never shown.
			if (count >= 3)
			{
				RankingWrapper.PlayerInfosInRank infos = null;
				Task<RankingWrapper.PlayerInfosInRank> infosTask = App.GetPlayersInfosRanking(publicUsersIds);
				yield return infosTask;
				if (!infosTask.IsFaulted)
				{
					infos = infosTask.Result;
					// Scores are strings parsed as integers, so "300", "120" and "90" order as
					// 300, 120, 90 rather than as text.
					IOrderedEnumerable<KeyValuePair<string, RankingWrapper.PlayerStats>> orderedRankings = from x in rankings.ranking
						orderby int.Parse(x.Value.score) descending
						select x;
					int c = 0;
					foreach (KeyValuePair<string, RankingWrapper.PlayerStats> item in orderedRankings)
					{
						// Entries whose user id has no info are skipped and take no rank, so ranks
						// stay consecutive: if the second entry has no info, the third is shown as
						// rank 2.
						RankingWrapper.PlayerInfoInRank playerInfo = infos.users.Find((RankingWrapper.PlayerInfoInRank x) => x.publicId == item.Value.userId);
						if (playerInfo != null)
						{
							_topPlayers[c].Init(playerInfo.name, playerInfo.countryFlagId, c + 1, UniqueId.Empty, UniqueId.Empty);
							c++;
						}
					}
					// Two filled slots are enough to let this list take part in the rotation.
					if (c >= 2)
					{
						_topPlayersLoaded = true;
					}
					else
					{
						_topPlayersLoaded = false;
					}
				}
				else
				{
					_topPlayersLoaded = false;
				}
			}
			else
			{
				_topPlayersLoaded = false;
			}
		}
		else
		{
			_topPlayersLoaded = false;
		}
	}

	private IEnumerator LoadTournamentPlayers()
	{
		RankingWrapper rankings = null;
		// Same flow as LoadTopPlayers, but the ranking comes from the profile's current league
		// week.
		Task<RankingWrapper> bestPlayers = App.GetWeeklyTournament(0, 2, App.UserProfile.CurrentLeagueWeek);
		yield return bestPlayers;
		if (!bestPlayers.IsFaulted)
		{
			rankings = bestPlayers.Result;
		}
		if (rankings != null)
		{
			string[] publicUsersIds = new string[rankings.ranking.Keys.Count];
			int count = 0;
			foreach (RankingWrapper.PlayerStats value in rankings.ranking.Values)
			{
				publicUsersIds[count] = value.userId.ToString();
				count++;
			}
			if (count >= 3)
			{
				RankingWrapper.PlayerInfosInRank infos = null;
				Task<RankingWrapper.PlayerInfosInRank> infosTask = App.GetPlayersInfosRanking(publicUsersIds);
				yield return infosTask;
				if (!infosTask.IsFaulted)
				{
					infos = infosTask.Result;
					IOrderedEnumerable<KeyValuePair<string, RankingWrapper.PlayerStats>> orderedRankings = from x in rankings.ranking
						orderby int.Parse(x.Value.score) descending
						select x;
					int c = 0;
					foreach (KeyValuePair<string, RankingWrapper.PlayerStats> item in orderedRankings)
					{
						RankingWrapper.PlayerInfoInRank playerInfo = infos.users.Find((RankingWrapper.PlayerInfoInRank x) => x.publicId == item.Value.userId);
						if (playerInfo != null)
						{
						    _tournamentPlayers[c].Init(playerInfo.name, playerInfo.countryFlagId, c + 1, UniqueId.Empty, UniqueId.Empty);
						    c++;
						}
					}
					if (c >= 2)
					{
						_tournamentPlayersLoaded = true;
					}
					else
					{
						_tournamentPlayersLoaded = false;
					}
				}
				else
				{
					_tournamentPlayersLoaded = false;
				}
			}
			else
			{
				_tournamentPlayersLoaded = false;
			}
		}
		else
		{
			_tournamentPlayersLoaded = false;
		}
	}

	private IEnumerator LoadTopLegions()
	{
		Task<RankingWrapper.LegionInfos> bestLegions = App.GetTopLegions(3);
		yield return bestLegions;
		// Needs more than two clans; otherwise this list is marked not loaded.
		if (!bestLegions.IsFaulted && bestLegions.Result != null && bestLegions.Result.clans != null && bestLegions.Result.clans.Count > 2)
		{
			List<RankingWrapper.LegionInfoInRank> clans = bestLegions.Result.clans;
			if (clans != null)
			{
				int i = 0;
				foreach (RankingWrapper.LegionInfoInRank clan in clans)
				{
					// Unlike the player lists, the rank shown is the clan's own rank field rather
					// than its position, and the icon background and pattern come from the clan
					// metadata.
					_topLegions[i].Init(clan.name, UniqueId.Empty, clan.rank, clan.metadata.icon.background, clan.metadata.icon.pattern);
					i++;
				}
				_topClansLoaded = true;
			}
			else
			{
				_topClansLoaded = false;
			}
		}
		else
		{
			_topClansLoaded = false;
		}
	}

	private void Update()
	{
		if (App.UserProfile.Stats.Battles >= 4)
		{
			_timer += Time.deltaTime;
			// If no list is loaded, ChangeCurrentBar leaves the timer untouched, so this retries
			// every frame until a loader sets a flag.
			if (_timer >= _swapListTime)
			{
				// Only the sub-panels are hidden; once shown, the outer _panel stays active until
				// InitBar runs.
				_clanPanel.SetActive(false);
				_playerPanel.SetActive(false);
				_tournamentPanel.SetActive(false);
				ChangeCurrentBar();
			}
		}
	}

	/// <summary>
	/// Moves to the next loaded list in the cycle, wrapping round, and falls back to the current
	/// list when it is the only one loaded. For example, with only players and clans loaded it
	/// alternates TopPlayers, Clans, TopPlayers. Each switch resets _timer to zero.
	/// </summary>
	private void ChangeCurrentBar()
	{
		if (_currentBar == Bars.None || _currentBar == Bars.Clans)
		{
			if (_topPlayersLoaded)
			{
				_panel.SetActive(true);
				_playerPanel.SetActive(true);
				_currentBar = Bars.TopPlayers;
				_timer = 0f;
			}
			else if (_tournamentPlayersLoaded)
			{
				_panel.SetActive(true);
				_tournamentPanel.SetActive(true);
				_currentBar = Bars.TournamentPlayers;
				_timer = 0f;
			}
			else if (_topClansLoaded)
			{
				_panel.SetActive(true);
				_clanPanel.SetActive(true);
				_currentBar = Bars.Clans;
				_timer = 0f;
			}
		}
		else if (_currentBar == Bars.TopPlayers)
		{
			if (_tournamentPlayersLoaded)
			{
				_panel.SetActive(true);
				_tournamentPanel.SetActive(true);
				_currentBar = Bars.TournamentPlayers;
				_timer = 0f;
			}
			else if (_topClansLoaded)
			{
				_panel.SetActive(true);
				_clanPanel.SetActive(true);
				_currentBar = Bars.Clans;
				_timer = 0f;
			}
			else if (_topPlayersLoaded)
			{
				_panel.SetActive(true);
				_playerPanel.SetActive(true);
				_currentBar = Bars.TopPlayers;
				_timer = 0f;
			}
		}
		else if (_currentBar == Bars.TournamentPlayers)
		{
			if (_topClansLoaded)
			{
				_panel.SetActive(true);
				_clanPanel.SetActive(true);
				_currentBar = Bars.Clans;
				_timer = 0f;
			}
			else if (_topPlayersLoaded)
			{
				_panel.SetActive(true);
				_playerPanel.SetActive(true);
				_currentBar = Bars.TopPlayers;
				_timer = 0f;
			}
			else if (_tournamentPlayersLoaded)
			{
				_panel.SetActive(true);
				_tournamentPanel.SetActive(true);
				_currentBar = Bars.TournamentPlayers;
				_timer = 0f;
			}
		}
	}

	/// <summary>
	/// Selects the leaderboard tab that matches the bar.
	/// </summary>
	public void ShowTopPlayers()
	{
		_leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.BestPlayers;
	}

	public void ShowTournamentPlayers()
	{
		_leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.Weekly;
	}

	public void ShowTopLegions()
	{
		_leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.BestLegions;
	}
}
