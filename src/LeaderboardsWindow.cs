/*
 * Shows four leaderboards in one EnhancedScroller: the player's sub-league, the weekly tournament,
 * the best players and the top legions. The window acts as the scroller's delegate for cell count,
 * size and views. Enabling the window, or a server sync while it is enabled, calls Init, which
 * resets the tab buttons and starts GetLeaderboardsFromServer. That coroutine loads the current
 * tab's list first, then the other three in parallel, and each FillUp coroutine sets its own
 * _filledUp flag when it ends. The Show*Co coroutines wait on that flag, reload the scroller and
 * aim it near the local entry's row, and each frame Update pins a separate local player or legion
 * row while that row is out of view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using Framework;
using GameScreen;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SystemObject = System.Object;

/// <summary>
/// As the IEnhancedScrollerDelegate, it answers GetNumberOfCells, GetCellViewSize and GetCellView
/// whenever the scroller reloads; the count and view methods branch on which tab's On object is
/// active in the hierarchy, not on CurrentTab.
/// </summary>
public class LeaderboardsWindow : Window, IEnhancedScrollerDelegate
{
	/// <summary>
	/// CurrentTab chooses which list GetLeaderboardsFromServer loads first and which flag
	/// CurrentFilledUpList reports; Weekly maps to the tournament list and its controls.
	/// </summary>
	public enum LeaderboardTabs
	{
		League,
		Weekly,
		BestPlayers,
		BestLegions,
	}

	// LISTENERS
	public System.Action LoadedLeaderboards;

	[SerializeField] Image _leagueIcon;
	[SerializeField] Image _leagueDisplayNumber;

	[SerializeField] Image _nextLeagueIcon;
	[SerializeField] Image _nextLeagueDisplayNumber;
	[SerializeField] GameObject _nextLeagueIndication;
	[SerializeField] GameObject _highestLeague;

	[SerializeField] Text _leagueReward;
	[SerializeField] Text _timeLeft;

	[SerializeField] GameObject _playerItem;
	[SerializeField] GameObject _clanItem;
	[SerializeField] RectTransform _content;
	[SerializeField] ScrollRect _scrollRect;

	/// <summary>
	/// Pinned rows outside the scroller that repeat the local player's or legion's entry; the
	/// Show*Co coroutines fill them and Update shows or hides them.
	/// </summary>
	[SerializeField] PlayerLeaderboardItem _localPlayerItem;
	[SerializeField] ClanItem _localLegionItem;

	[SerializeField] UserProfileWindow _profileWindow;
	[SerializeField] LegionWindow _legionWindow;
	[SerializeField] LocalUserProfileWindow _localProfileWindow;

	[SerializeField] Image _loadingImage;

	// PANELS
	[SerializeField] Button _myLeagueOff;
	/// <summary>
	/// Each tab has an Off button and an On object; Init shows every Off button and hides every On
	/// object, and the cell methods and visibility handler treat whichever On object is active as
	/// the shown tab.
	/// </summary>
	[SerializeField] Button _bestPlayersOff;
	[SerializeField] Button _tournamentPlayersOff;
	[SerializeField] Button _bestLegionsOff;

	[SerializeField] GameObject _myLeagueOn;
	[SerializeField] GameObject _bestPlayersOn;
	[SerializeField] GameObject _tournamentPlayersOn;
	[SerializeField] GameObject _bestLegionsOn;

	[SerializeField] RectTransform _boardsPanel;

	[SerializeField] EnhancedScroller _scroller;

	[SerializeField] GameObject _leagueInfo;
	[SerializeField] GameObject _tournamentInfo;
	[SerializeField] Text _bestPlayersLabel;

	[SerializeField] LocalizationKey _tournamentString;
	[SerializeField] LocalizationKey _bestPlayersString;
	[SerializeField] LocalizationKey _bestLegionsString;

	[SerializeField] GameObject[] _playerItemLabels;
	[SerializeField] GameObject[] _legionItemLabels;

	[SerializeField] private ScreenManager _screenManager;
	[SerializeField] private UIScreen _userScreen;

	[SerializeField] Text _tournamentMedalRange;
	[SerializeField] Text _tournamentMedalSilverRange;
	[SerializeField] Text _tournamentMedalBronzeRange;
	[SerializeField] Text _hcTier1Range;
	[SerializeField] Text _hcTier1Prize;
	[SerializeField] Text _hcTier2Range;
	[SerializeField] Text _hcTier2Prize;
	[SerializeField] Text _hcTier3Range;
	[SerializeField] Text _hcTier3Prize;

	[SerializeField] Text _timeLeftTournament;

	//Item data lists
	private List<PlayerLeaderboardItem.PlayerLeaderboardInfo> _leaguePlayers;
	/// <summary>
	/// Each list is replaced whenever its FillUp coroutine gets data; FillUpList may append one
	/// blank offset entry after a full list that lacks the local player.
	/// </summary>
	private List<PlayerLeaderboardItem.PlayerLeaderboardInfo> _bestPlayers;
	private List<PlayerLeaderboardItem.PlayerLeaderboardInfo> _tournamentPlayers;
	private List<ClanItem.ClanInfo> _bestLegions;

	/// <summary>
	/// Local entries for each list, taken from the list itself or built from a separate server
	/// lookup when the player is not in it; Init clears all four.
	/// </summary>
	private PlayerLeaderboardItem.PlayerLeaderboardInfo _localLeaguePlayer;
	private PlayerLeaderboardItem.PlayerLeaderboardInfo _localBestPlayer;
	private PlayerLeaderboardItem.PlayerLeaderboardInfo _localTournamentPlayer;
	private ClanItem.ClanInfo _localBestLegionPlayer;

	private RectTransform _localPlayerItemRect;
	private RectTransform _localLegionItemRect;

	/// <summary>
	/// Set false at the start of every load and true at the end of each FillUp coroutine whether or
	/// not its requests succeeded, so a failed request still ends the waiting loops.
	/// </summary>
	private bool _filledUpLeague;
	private bool _filledUpTournament;
	private bool _filledUpBest;
	private bool _filledUpBestLegions;

	/// <summary>
	/// Whether the scroller currently shows a cell holding the local entry; kept by
	/// HandleCellViewVisibilityChangedDelegate and read by Update.
	/// </summary>
	private bool _playerCellVisible;
	/// <summary>
	/// Top offset of the local entry's cell in each list, computed as index times
	/// _cellSizePlusSpacing, or -1 when the list was built without it. Example: index 5 with a 100
	/// px row and 10 px spacing gives 550.
	/// </summary>
	private float _playerInPlacePositionLeague;
	private float _playerInPlacePositionBest;
	private float _playerInPlacePositionTournament;
	private float _legionClanInPlaceBestLegions;

	/// <summary>
	/// _playerPos is the offset for the shown tab, copied from one of the fields above by the
	/// Show*Co coroutines; _scrollPosition is set there and then replaced by each scroller scroll
	/// event.
	/// </summary>
	private float _playerPos;
	private float _scrollPosition;

	/// <summary>
	/// Row pitch, computed once in Awake from the pinned player row's height plus the scroller
	/// spacing; all row offsets and scroll targets use it.
	/// </summary>
	private float _cellSizePlusSpacing;

	/// <summary>
	/// Set by the public Show methods; Init does not reset it, so a later enable loads the last
	/// selected tab first.
	/// </summary>
	public LeaderboardTabs CurrentTab { get; set; }

	/// <summary>
	/// True only once all four lists have finished loading.
	/// </summary>
	private bool FilledUpLists
	{
		get { return _filledUpLeague && _filledUpTournament && _filledUpBest && _filledUpBestLegions; }
	}

	/// <summary>
	/// Load flag for the tab named by CurrentTab; while it is false the scroller gets zero cells
	/// and Update leaves the pinned rows alone. Any other enum value yields false.
	/// </summary>
	private bool CurrentFilledUpList
	{
		get
		{
			switch (CurrentTab)
			{
				case LeaderboardTabs.League:
					return _filledUpLeague;
				case LeaderboardTabs.Weekly:
					return _filledUpTournament;
				case LeaderboardTabs.BestPlayers:
					return _filledUpBest;
				case LeaderboardTabs.BestLegions:
					return _filledUpBestLegions;
			}

			return false;
		}
	}
	/// <summary>
	/// Set when the player's clan appears in the top-legions list or is found by the fallback
	/// lookup; neither Init nor the start of a load resets it.
	/// </summary>
	private bool _foundPlayerClan = false;
	#region AWAKE, DESTROY, GET CELL VIEW, NUMBER OF CELLS, CELL SIZE

	/// <summary>
	/// Unity Awake.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		// Registering as delegate and hooking the events here means they are in place before any
		// reload. Scroll events keep _scrollPosition current and visibility events keep
		// _playerCellVisible current.
		_scroller.Delegate = this;
		_scroller.scrollerScrolled += HandleScrollerScrolledDelegate;
		_scroller.cellViewVisibilityChanged += HandleCellViewVisibilityChangedDelegate;

		// Taps on the pinned rows route to the same handlers as taps on list cells.
		_localPlayerItem.EventItemClicked += OpenProfileWindow;
		_localLegionItem.EventItemClicked += OpenClanWindow;

		_localPlayerItemRect = _localPlayerItem.GetComponent<RectTransform>();
		_localLegionItemRect = _localLegionItem.GetComponent<RectTransform>();
		// Example: a 100 px row with 10 px scroller spacing gives a pitch of 110.
		_cellSizePlusSpacing = _localPlayerItemRect.rect.height + _scroller.spacing;
	}

	/// <summary>
	/// Called when the object becomes disabled.
	/// </summary>
	private void OnDisable()
	{
		// Unsubscribed while disabled so a sync does not reload a hidden window; OnEnable
		// subscribes again and reloads.
		App.ServerSyncDone -= App_ServerSyncDone;
	}

	/// <summary>
	/// Handles successful serversync.
	/// </summary>
	private void App_ServerSyncDone()
	{
		Init();
	}

	/// <summary>
	/// Handles the cell view visibility changed event.
	/// </summary>
	/// <param name="cellView">Cell view.</param>
	private void HandleCellViewVisibilityChangedDelegate(EnhancedScrollerCellView cellView)
	{
		// Only the shown panel's check can match. The flag takes the active state from the latest
		// event for a cell holding the local entry; events for other rows leave it unchanged.
		if (_myLeagueOn.activeInHierarchy && cellView.dataIndex < _leaguePlayers.Count && _leaguePlayers[cellView.dataIndex].isPlayer)
		{
			_playerCellVisible = cellView.active;
		}

		if (_bestPlayersOn.activeInHierarchy && cellView.dataIndex < _bestPlayers.Count && _bestPlayers[cellView.dataIndex].isPlayer)
		{
			_playerCellVisible = cellView.active;
		}

		if (_tournamentPlayersOn.activeInHierarchy && _tournamentPlayers != null && cellView.dataIndex < _tournamentPlayers.Count && _tournamentPlayers[cellView.dataIndex].isPlayer)
		{
			_playerCellVisible = cellView.active;
		}

		if (_bestLegionsOn.activeInHierarchy && cellView.dataIndex < _bestLegions.Count && _bestLegions[cellView.dataIndex].isPlayer)
		{
			_playerCellVisible = cellView.active;
		}
	}

	/// <summary>
	/// Handles the handle scroller scrolled delegate event.
	/// </summary>
	/// <param name="scroller">Scroller.</param>
	/// <param name="val">Value.</param>
	/// <param name="scrollPosition">Scroll position.</param>
	private void HandleScrollerScrolledDelegate(EnhancedScroller scroller, Vector2 val, float scrollPosition)
	{
		// Update compares this value with _playerPos minus one row pitch.
		_scrollPosition = scrollPosition;
	}

	/// <summary>
	/// Called when the view is destroyed.
	/// </summary>
	private void OnDestroy()
	{
		// Removes the pinned-row handlers added in Awake.
		_localPlayerItem.EventItemClicked -= OpenProfileWindow;
		_localLegionItem.EventItemClicked -= OpenClanWindow;
	}

	/// <summary>
	/// Gets the number of cells.
	/// </summary>
	/// <returns>The number of cells.</returns>
	/// <param name="scroller">Scroller.</param>
	public int GetNumberOfCells(EnhancedScroller scroller)
	{
		// Zero while the current tab's list is loading, so a reload during loading shows an empty
		// scroller.
		if (!CurrentFilledUpList)
		{
			return 0;
		}

		// Panels are checked in league, best players, tournament order; if none of those three is
		// active, the legion count is returned.
		if (_myLeagueOn.activeInHierarchy)
		{
			return _leaguePlayers != null ? _leaguePlayers.Count : 0;
		}

		if (_bestPlayersOn.activeInHierarchy)
		{
			return _bestPlayers != null ? _bestPlayers.Count : 0;
		}

		if (_tournamentPlayersOn.activeInHierarchy)
		{
			return _tournamentPlayers != null ? _tournamentPlayers.Count : 0;
		}

		return _bestLegions != null ? _bestLegions.Count : 0;
	}

	/// <summary>
	/// Gets the size of the cell view.
	/// </summary>
	/// <returns>The cell view size.</returns>
	/// <param name="scroller">Scroller.</param>
	/// <param name="dataIndex">Data index.</param>
	public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
	{
		// Every row gets the pinned player row's height, which keeps the index times pitch offsets
		// in step with the real layout.
		return _localPlayerItemRect.rect.height;
	}

	/// <summary>
	/// Gets the cell view.
	/// </summary>
	/// <returns>The cell view.</returns>
	/// <param name="scroller">Scroller.</param>
	/// <param name="dataIndex">Data index.</param>
	/// <param name="cellIndex">Cell index.</param>
	public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
	{
		// Legion rows use the clan prefab and all other tabs the player prefab; the scroller hands
		// back a cell view of the prefab's type.
		if (_bestLegionsOn.activeInHierarchy)
		{
			ClanItem item = scroller.GetCellView(_clanItem.GetComponent<ClanItem>()) as ClanItem;
			item.SetUp(_bestLegions[dataIndex]);
			item.gameObject.SetActive(true);
			// The scroller recycles cell views, so both handlers are removed before the right one
			// is added; otherwise a reused cell could fire twice or open the wrong kind of window.
			item.EventItemClicked -= OpenProfileWindow;
			item.EventItemClicked -= OpenClanWindow;
			item.EventItemClicked += OpenClanWindow;

			return item;
		}

		PlayerLeaderboardItem item2 = scroller.GetCellView(_playerItem.GetComponent<PlayerLeaderboardItem>()) as PlayerLeaderboardItem;

		if (_myLeagueOn.activeInHierarchy)
		{
			item2.SetUp(_leaguePlayers[dataIndex]);
		}
		else if (_bestPlayersOn.activeInHierarchy)
		{
			item2.SetUp(_bestPlayers[dataIndex]);
		}
		else if (_tournamentPlayersOn.activeInHierarchy)
		{
			item2.SetUp(_tournamentPlayers[dataIndex]);
		}

		item2.EventItemClicked -= OpenProfileWindow;
		item2.EventItemClicked -= OpenClanWindow;
		item2.EventItemClicked += OpenProfileWindow;

		return item2;
	}
	#endregion

	#region PUBLIC METHODS (ENABLE LIST) INITS

	/// <summary>
	/// Unity OnEnable.
	/// </summary>
	private void OnEnable()
	{
		// Subscribing before loading means a sync that finishes during this load triggers a fresh
		// Init.
		App.ServerSyncDone += App_ServerSyncDone;

		Init();
	}

	/// <summary>
	/// Init this instance.
	/// </summary>
	private void Init()
	{
		// Returns all four tab buttons to their unselected state before loading.
		_myLeagueOff.gameObject.SetActive(true);
		_bestPlayersOff.gameObject.SetActive(true);
		_tournamentPlayersOff.gameObject.SetActive(true);
		_bestLegionsOff.gameObject.SetActive(true);

		_myLeagueOn.SetActive(false);
		_bestPlayersOn.SetActive(false);
		_tournamentPlayersOn.SetActive(false);
		_bestLegionsOn.SetActive(false);

		// Clears the local entries so none from an earlier load is pinned; the FillUp coroutines
		// set them again.
		_localLeaguePlayer = null;
		_localBestPlayer = null;
		_localTournamentPlayer = null;
		_localBestLegionPlayer = null;

		// The load runs as a coroutine; the league header and reward texts below are filled at
		// once without waiting for it.
		StartCoroutine(GetLeaderboardsFromServer());

		_leagueIcon.sprite = App.UserProfile.League.Sprite;
		_leagueDisplayNumber.sprite = App.UserProfile.League.NumberSprite;
		_leagueReward.text = App.UserProfile.League.RewardWin.ToString();

		// With no next league, the highest-league marker replaces the next-league icons.
		var nextLeague = App.Leagues.GetNext(App.UserProfile.League);
		_nextLeagueIndication.SetActive(nextLeague != null);
		_highestLeague.SetActive(nextLeague == null);
		if (nextLeague != null)
		{
			_nextLeagueIcon.sprite = nextLeague.Sprite;
			_nextLeagueDisplayNumber.sprite = nextLeague.NumberSprite;
		}

		// TournamentRewards entries 0, 4 and 5 feed the three medal ranges, and entries 1 to 3
		// feed the three HC tiers with their prizes, each range written as From-To; the list needs
		// at least six entries.
		_tournamentMedalRange.text = string.Format("{0}-{1}", App.TournamentRewards[0].FromPosition, App.TournamentRewards[0].ToPosition);
		_tournamentMedalSilverRange.text = string.Format("{0}-{1}", App.TournamentRewards[4].FromPosition, App.TournamentRewards[4].ToPosition);
		_tournamentMedalBronzeRange.text = string.Format("{0}-{1}", App.TournamentRewards[5].FromPosition, App.TournamentRewards[5].ToPosition);

		_hcTier1Range.text = string.Format("{0}-{1}", App.TournamentRewards[1].FromPosition, App.TournamentRewards[1].ToPosition);
		_hcTier1Prize.text = string.Format("{0}", App.TournamentRewards[1].HCReward);

		_hcTier2Range.text = string.Format("{0}-{1}", App.TournamentRewards[2].FromPosition, App.TournamentRewards[2].ToPosition);
		_hcTier2Prize.text = string.Format("{0}", App.TournamentRewards[2].HCReward);

		_hcTier3Range.text = string.Format("{0}-{1}", App.TournamentRewards[3].FromPosition, App.TournamentRewards[3].ToPosition);
		_hcTier3Prize.text = string.Format("{0}", App.TournamentRewards[3].HCReward);
	}
	#endregion

	#region LISTS FILLUP

	/// <summary>
	/// Gets the leaderboards from server.
	/// </summary>
	/// <returns>The leaderboards from server.</returns>
	private IEnumerator GetLeaderboardsFromServer()
	{
		// Hides the scroller content and marks all four lists unloaded before any request starts.
		CleanUpItems();

		_filledUpBest = _filledUpLeague = _filledUpTournament = _filledUpBestLegions = false;

		_localPlayerItem.gameObject.SetActive(false);
		_localLegionItem.gameObject.SetActive(false);

		_loadingImage.gameObject.SetActive(true);

		// Only the current tab's list is awaited. Once it arrives the loader hides, the other
		// three start loading in parallel, and the tab is shown while they run.
		switch (CurrentTab)
		{
			case LeaderboardTabs.League:
				StartCoroutine(FillUpLeague());

				while (!_filledUpLeague)
				{
					yield return null;
				}

				_loadingImage.gameObject.SetActive(false);

				StartCoroutine(FillUpTournament());
				StartCoroutine(FillUpBestPlayers());
				StartCoroutine(FillUpBestLegions());

				PointerEventData pe = new PointerEventData(EventSystem.current);
				// A synthesized pointer click on the tab's Off button runs its click handlers as a
				// real tap would.
				ExecuteEvents.Execute(_myLeagueOff.gameObject, pe, ExecuteEvents.pointerClickHandler);
				break;
			case LeaderboardTabs.Weekly:
				StartCoroutine(FillUpTournament());
				while (!_filledUpTournament)
				{
					yield return null;
				}

				_loadingImage.gameObject.SetActive(false);

				StartCoroutine(FillUpLeague());
				StartCoroutine(FillUpBestPlayers());
				StartCoroutine(FillUpBestLegions());

				PointerEventData pe2 = new PointerEventData(EventSystem.current);
				ExecuteEvents.Execute(_tournamentPlayersOff.gameObject, pe2, ExecuteEvents.pointerClickHandler);
				break;
			case LeaderboardTabs.BestPlayers:
				StartCoroutine(FillUpBestPlayers());

				while (!_filledUpBest)
				{
					yield return null;
				}

				_loadingImage.gameObject.SetActive(false);

				StartCoroutine(FillUpLeague());
				StartCoroutine(FillUpTournament());
				StartCoroutine(FillUpBestLegions());

				PointerEventData pe3 = new PointerEventData(EventSystem.current);
				ExecuteEvents.Execute(_bestPlayersOff.gameObject, pe3, ExecuteEvents.pointerClickHandler);
				break;
			case LeaderboardTabs.BestLegions:
				StartCoroutine(FillUpBestLegions());

				while (!_filledUpBestLegions)
				{
					yield return null;
				}

				_loadingImage.gameObject.SetActive(false);

				StartCoroutine(FillUpLeague());
				StartCoroutine(FillUpTournament());
				StartCoroutine(FillUpBestPlayers());

				PointerEventData pe4 = new PointerEventData(EventSystem.current);
				ExecuteEvents.Execute(_bestLegionsOff.gameObject, pe4, ExecuteEvents.pointerClickHandler);
				break;
		}

		// Listeners are called one frame after the simulated click, and only if any are attached.
		if (LoadedLeaderboards != null)
		{
			yield return null;
			LoadedLeaderboards();
		}
	}

	/// <summary>
	/// Fills up league.
	/// </summary>
	/// <returns>If its success.</returns>
	private IEnumerator FillUpLeague()
	{
		// Get leaderboard and player info from server.
		HandlerResponses.RankingWrapper rankings = null;
		// Requests sub-league ranking entries 0 to 99, then the profile details for every user id
		// in the response.
		var rankingCall = App.GetPlayerLeague(App.UserProfile.SubLeague, 0, 99);
		yield return rankingCall;
		if (!rankingCall.IsFaulted)
		{
			rankings = rankingCall.Result;
		}

		if (rankings != null)
		{
			var players = rankings.ranking.Values;
			// The array is sized from the key count and filled from the values, one id per ranking
			// entry.
			var publicUsersIds = new string[rankings.ranking.Keys.Count];
			int count = 0;
			foreach (var player in players)
			{
				publicUsersIds[count] = player.userId.ToString();
				count++;
			}

			// An empty ranking skips the details call and leaves _leaguePlayers as it was.
			if (count > 0)
			{
				HandlerResponses.RankingWrapper.PlayerInfosInRank infos = null;
				var infosTask = App.GetPlayersInfosRanking(publicUsersIds);
				yield return infosTask;
				if (!infosTask.IsFaulted)
				{
					infos = infosTask.Result;
				}

				if (infos != null)
				{
					// FillUpList replaces the list, the local entry and the pinned offset
					// together.
					FillUpList(rankings, infos, out _leaguePlayers, out _localLeaguePlayer, out _playerInPlacePositionLeague);
				}
			}
		}

		//If not found we could be looking for the player at the best of our knowledge
		if (_localLeaguePlayer == null)
		{
			// Runs when the list lacked the player or a request failed: fetches the player's own
			// rank and builds a local entry from the profile plus the returned position and score,
			// with isPlayer left false.
			var playerTask = App.GetPlayerInLeague(App.UserProfile.SubLeague);
			yield return playerTask;
			if (!playerTask.IsFaulted)
			{
				HandlerResponses.RankingWrapper.UserInRank playerRankObject = playerTask.Result;
				if (playerRankObject != null)
				{
					// Create local player item.

					_localLeaguePlayer = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
					_localLeaguePlayer.publicId = App.UserProfile.PublicId;
					_localLeaguePlayer.isPlayer = false;
					_localLeaguePlayer.position = playerRankObject.position;
					_localLeaguePlayer.flag = App.UserProfile.CountryFlag.Sprite;
					_localLeaguePlayer.rank = App.UserProfile.Rank.Sprite;
					_localLeaguePlayer.name = App.UserProfile.Nickname;
					_localLeaguePlayer.score = playerRankObject.score;
				}
			}
		}

		// Set even when every request failed, so ShowMyLeagueCo and GetLeaderboardsFromServer can
		// stop waiting.
		_filledUpLeague = true;
	}

	/// <summary>
	/// Fills up tournament.
	/// </summary>
	/// <returns>If its success.</returns>
	private IEnumerator FillUpTournament()
	{
		// Get leaderboard and player info from server.
		HandlerResponses.RankingWrapper rankings = null;
		// Same flow as FillUpLeague, against the weekly tournament for the profile's current
		// league week; the fallback entry also records whether its position contains -1.
		var rankingCall = App.GetWeeklyTournament(0, 99, App.UserProfile.CurrentLeagueWeek);
		yield return rankingCall;
		if (!rankingCall.IsFaulted)
		{
			rankings = rankingCall.Result;
		}

		if (rankings != null)
		{
			var players = rankings.ranking.Values;
			var publicUsersIds = new string[rankings.ranking.Keys.Count];
			int count = 0;
			foreach (var player in players)
			{
				publicUsersIds[count] = player.userId.ToString();
				count++;
			}

			if (count > 0)
			{
				HandlerResponses.RankingWrapper.PlayerInfosInRank infos = null;
				var infosTask = App.GetPlayersInfosRanking(publicUsersIds);
				yield return infosTask;
				if (!infosTask.IsFaulted)
				{
					infos = infosTask.Result;
				}

				if (infos != null)
				{
					FillUpList(rankings, infos, out _tournamentPlayers, out _localTournamentPlayer, out _playerInPlacePositionTournament);
				}
			}
		}

		//If not found we could be looking for the player at the best of our knowledge
		if (_localTournamentPlayer == null)
		{
			var playerTask = App.GetPlayerInWeeklyTournament(App.UserProfile.CurrentLeagueWeek);
			yield return playerTask;
			if (!playerTask.IsFaulted)
			{
				HandlerResponses.RankingWrapper.UserInRank playerRankObject = playerTask.Result;
				if (playerRankObject != null)
				{
					// Create local player item.

					_localTournamentPlayer = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
					_localTournamentPlayer.publicId = App.UserProfile.PublicId;
					_localTournamentPlayer.isPlayer = false;
					_localTournamentPlayer.position = playerRankObject.position;
					_localTournamentPlayer.flag = App.UserProfile.CountryFlag.Sprite;
					_localTournamentPlayer.rank = App.UserProfile.Rank.Sprite;
					_localTournamentPlayer.name = App.UserProfile.Nickname;
					_localTournamentPlayer.score = playerRankObject.score;
					_localTournamentPlayer.showTournamentMessage = playerRankObject.position.Contains("-1");
				}
			}
		}

		_filledUpTournament = true;
	}

	/// <summary>
	/// Fills up best players.
	/// </summary>
	/// <returns>Whenever its successful.</returns>
	private IEnumerator FillUpBestPlayers()
	{
		// GET THE BESTPLAYERSDATA.
		HandlerResponses.RankingWrapper rankings = null;
		// Same flow as FillUpLeague for the global best-players ranking, except that the fallback
		// entry is marked as the player.
		var rankingCall = App.GetBestPlayers(0, 99);
		yield return rankingCall;
		if (!rankingCall.IsFaulted)
		{
			rankings = rankingCall.Result;
		}

		if (rankings != null)
		{
			var players = rankings.ranking.Values;
			var publicUsersIds = new string[rankings.ranking.Keys.Count];
			int count = 0;
			foreach (var player in players)
			{
				publicUsersIds[count] = player.userId.ToString();
				count++;
			}

			if (count > 0)
			{
				HandlerResponses.RankingWrapper.PlayerInfosInRank infos = null;
				var infosTask = App.GetPlayersInfosRanking(publicUsersIds);
				yield return infosTask;
				if (!infosTask.IsFaulted)
				{
					infos = infosTask.Result;
				}

				if (infos != null)
				{
					FillUpList(rankings, infos, out _bestPlayers, out _localBestPlayer, out _playerInPlacePositionBest);
				}
			}
		}

		//If not found we could be looking for the player at the best of our knowledge
		if (_localBestPlayer == null)
		{
			var playerTask = App.GetPlayerInBestPlayers();
			yield return playerTask;
			if (!playerTask.IsFaulted)
			{
				HandlerResponses.RankingWrapper.UserInRank playerRankObject = playerTask.Result;
				if (playerRankObject != null)
				{
					// Create local player item.

					_localBestPlayer = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
					_localBestPlayer.publicId = App.UserProfile.PublicId;
					_localBestPlayer.isPlayer = true;
					_localBestPlayer.position = playerRankObject.position;
					_localBestPlayer.flag = App.UserProfile.CountryFlag.Sprite;
					_localBestPlayer.rank = App.UserProfile.Rank.Sprite;
					_localBestPlayer.name = App.UserProfile.Nickname;
					_localBestPlayer.score = playerRankObject.score;
				}
			}
		}

		_filledUpBest = true;
	}

	/// <summary>
	/// Fills up best legions.
	/// </summary>
	/// <returns>Whenever its successful.</returns>
	private IEnumerator FillUpBestLegions()
	{
		// GET THE BESTLEGION DATA.
		_bestLegions = new List<ClanItem.ClanInfo>();

		// Requests the top 100 legions; _bestLegions was replaced just above and stays empty if
		// the call faults or returns no clans.
		var clanCall = App.GetTopLegions(100);
		yield return clanCall;

		if (!clanCall.IsFaulted && clanCall.Result != null)
		{
			List<HandlerResponses.RankingWrapper.LegionInfoInRank> legions = clanCall.Result.clans;

			if (legions != null)
			{
				// The legion offset and local entry are reset only when a clan list arrived; -1
				// means the player's clan is not in it.
				_legionClanInPlaceBestLegions = -1;
				_localBestLegionPlayer = null;

				int count = 0;
				bool hasPlayerClan = false;
				foreach (HandlerResponses.RankingWrapper.LegionInfoInRank legion in legions)
				{
					ClanItem.ClanInfo info = new ClanItem.ClanInfo();
					info.isRank = true;
					info.lastWarResult = legion.lastWarResult;
					info.previousRank = legion.previousRank;
					info.currentRank = legion.currentRank;
					info.name = legion.name;
					info.patternId = legion.metadata.icon.pattern;
					info.backgroundId = legion.metadata.icon.background;
					info.score = legion.score.ToString();
					// Position is the server's rank here, while player lists use the row index
					// plus one.
					info.position = legion.rank.ToString();
					info.publicId = legion.clanId;
					info.isPlayer = false;

					// The clan is matched by comparing ids with the player's clan; its offset is
					// count times the pitch, e.g. the fourth legion (count 3) at a 110 px pitch
					// sits at 330.
					if (App.UserProfile.PlayerClan.Clan != null && legion.clanId == App.UserProfile.PlayerClan.Clan.publicId)
					{
						info.isPlayer = true;
						_localBestLegionPlayer = info;
						_legionClanInPlaceBestLegions = _cellSizePlusSpacing * count;
						_foundPlayerClan = true;
						hasPlayerClan = true;
					}

					_bestLegions.Add(info);
					count++;
				}

				// The player has a clan outside the top list, so its rank is looked up separately
				// and the pinned entry is built from the profile's clan data.
				if (_localBestLegionPlayer == null && App.UserProfile.PlayerClan.Clan != null)
				{
					var playerTask = App.GetPlayerLegionInBestLegions(App.UserProfile.PlayerClan.Clan.publicId.ToString());
					yield return playerTask;

					// The flag is cleared before the lookup and set again only when the call did
					// not fault and returned a clan. Update shows the pinned clan row only while it is true.
					_foundPlayerClan = false;
					if (!playerTask.IsFaulted && playerTask.Result != null)
					{
						_foundPlayerClan = true;
						HandlerResponses.RankingWrapper.LegionInfoInRank clanRankObject = playerTask.Result;

						_localBestLegionPlayer = new ClanItem.ClanInfo();

						_localBestLegionPlayer.name = App.UserProfile.PlayerClan.Clan.name;
						_localBestLegionPlayer.patternId = App.UserProfile.PlayerClan.Clan.pattern;
						_localBestLegionPlayer.backgroundId = App.UserProfile.PlayerClan.Clan.background;

						_localBestLegionPlayer.isRank = true;
						_localBestLegionPlayer.position = clanRankObject.rank.ToString();
						_localBestLegionPlayer.publicId = App.UserProfile.PlayerClan.Clan.publicId;
						_localBestLegionPlayer.score = clanRankObject.score.ToString();
					}
				}

				// A list of 100 or more without the player's clan gets one trailing blank offset
				// entry, as FillUpList does for players.
				if (count >= 100 && !hasPlayerClan)
				{
					ClanItem.ClanInfo info = new ClanItem.ClanInfo();
					info.isOffsetItem = true;

					_bestLegions.Add(info);
				}
			}
		}

		_filledUpBestLegions = true;
	}

	/// <summary>
	/// Fills up list.
	/// </summary>
	/// <param name="ranking">Ranking.</param>
	/// <param name="infos">Infos.</param>
	/// <param name="list">List.</param>
	/// <param name="playerInfo">Player info.</param>
	/// <param name="playerPos">Player position.</param>
	private void FillUpList(HandlerResponses.RankingWrapper ranking, HandlerResponses.RankingWrapper.PlayerInfosInRank infos, out List<PlayerLeaderboardItem.PlayerLeaderboardInfo> list, out PlayerLeaderboardItem.PlayerLeaderboardInfo playerInfo, out float playerPos)
	{
		// Outputs start empty, null and -1, so a list without the local player reports no pinned
		// offset.
		list = new List<PlayerLeaderboardItem.PlayerLeaderboardInfo>();
		playerInfo = null;
		playerPos = -1;

		int index = 0;
		bool hasPlayer = false;
		// Walks the ranking entries in the dictionary's enumeration order and pairs each with its
		// details by user id. Entries without details are dropped and do not advance index, so
		// positions stay consecutive. Example: if the third of five entries has no details, the
		// list holds four rows numbered 1 to 4.
		foreach (var player in ranking.ranking)
		{
			var playerInfoInRank = infos.users.Find((x) => x.publicId == player.Value.userId);

			if (playerInfoInRank != null)
			{
				PlayerLeaderboardItem.PlayerLeaderboardInfo info = new PlayerLeaderboardItem.PlayerLeaderboardInfo();

				info.isPlayer = player.Value.userId == App.UserProfile.PublicId;
				info.publicId = player.Value.userId;
				info.position = (index + 1).ToString();
				// An unknown country flag id falls back to the first flag.
				info.flag = App.Flags.Get(playerInfoInRank.countryFlagId, App.Flags[0]).Sprite;
				info.rank = App.Ranks.Get(playerInfoInRank.rankId).Sprite;
				info.name = playerInfoInRank.name;
				info.score = player.Value.score;
				info.isOffsetItem = false;

				list.Add(info);

				if (info.isPlayer)
				{
					playerInfo = info;
					// Example: index 5 at a 110 px pitch gives 550.
					playerPos = index * _cellSizePlusSpacing;
					hasPlayer = true;
				}

				index++;
			}
		}

		// After 100 or more kept rows without the local player, the blank offset entry makes the
		// list one longer.
		if (index >= 100 && !hasPlayer)
		{
			PlayerLeaderboardItem.PlayerLeaderboardInfo info = new PlayerLeaderboardItem.PlayerLeaderboardInfo();
			info.isOffsetItem = true;

			list.Add(info);
		}
	}

	#endregion

	#region UNITY UPDATE

	/// <summary>
	/// Unity Update.
	/// </summary>
	private void Update()
	{
		// The same reset countdown text feeds both the league timer and the tournament timer every
		// frame.
		TimeSpan timeToNextReset = LeagueController.TimeToNextReset;
		string newText2 = string.Empty;
		newText2 = Utils.FormatTimeSpanShorterTimeLeft(timeToNextReset);
		_timeLeft.text = newText2;
		_timeLeftTournament.text = newText2;

		if (CurrentFilledUpList)
		{
			if (!_bestLegionsOn.activeInHierarchy)
			{
				_localLegionItemRect.gameObject.SetActive(false);

				// A negative _playerPos means the local entry is not in the list, so the pinned
				// row always shows. Otherwise it hides once the scroll position passes one pitch
				// before the row or the row's cell is visible, and shows again when the scroll
				// position is before that mark while it is hidden. Example: _playerPos 550 and a
				// pitch of 110 put the mark at 440; 500 hides it, and 200 with the cell out of
				// view shows it.
				if (_playerPos < 0)
				{
					_localPlayerItemRect.gameObject.SetActive(true);
				}
				else if (_playerPos - _cellSizePlusSpacing < _scrollPosition || _playerCellVisible)
				{
					_localPlayerItemRect.gameObject.SetActive(false);
				}
				else if (_playerPos - _cellSizePlusSpacing > _scrollPosition && !_localPlayerItemRect.gameObject.activeInHierarchy)
				{
					_localPlayerItemRect.gameObject.SetActive(true);
				}
			}
			else
			{
				// On the legion tab the pinned player row hides, and the pinned legion row follows
				// the same rule, but only when the player has a clan that was found.
				_localPlayerItemRect.gameObject.SetActive(false);

				if (App.UserProfile.PlayerClan.Clan != null && _foundPlayerClan)
				{
					if (_playerPos < 0)
					{
						_localLegionItemRect.gameObject.SetActive(true);
					}
					else if (_playerPos - _cellSizePlusSpacing < _scrollPosition || _playerCellVisible)
					{
						_localLegionItemRect.gameObject.SetActive(false);
					}
					else if (_playerPos - _cellSizePlusSpacing > _scrollPosition && !_localLegionItemRect.gameObject.activeInHierarchy)
					{
						_localLegionItemRect.gameObject.SetActive(true);
					}
				}
			}
		}
	}
	#endregion

	#region CLICK HANDLERS

	/// <summary>
	/// Shows my league tab.
	/// </summary>
	public void ShowMyLeague()
	{
		// Each public Show method records the tab and starts its coroutine, which waits for that
		// list before displaying it.
		CurrentTab = LeaderboardTabs.League;
		StartCoroutine(ShowMyLeagueCo());
	}

	/// <summary>
	/// Shows best players tab.
	/// </summary>
	public void ShowBestPlayers()
	{
		CurrentTab = LeaderboardTabs.BestPlayers;
		StartCoroutine(ShowBestPlayersCo());
	}

	/// <summary>
	/// Handles show tournament players.
	/// </summary>
	public void ShowTournamentPlayers()
	{
		CurrentTab = LeaderboardTabs.Weekly;
		StartCoroutine(ShowTournamentPlayersCo());
	}

	/// <summary>
	/// Shows best legions tab.
	/// </summary>
	public void ShowBestLegions()
	{
		CurrentTab = LeaderboardTabs.BestLegions;
		StartCoroutine(ShowBestLegionsCo());
	}
	#endregion

	#region CO-ROUTINES

	/// <summary>
	/// Shows my league tab.
	/// </summary>
	private IEnumerator ShowMyLeagueCo()
	{
		// Content stays hidden behind the loader until the league list is in.
		_loadingImage.gameObject.SetActive(true);
		_content.gameObject.SetActive(false);

		while (!_filledUpLeague)
		{
			yield return null;
		}

		_loadingImage.gameObject.SetActive(false);

		SetUpItemLabels(true);

		_leagueInfo.SetActive(true);
		_tournamentInfo.gameObject.SetActive(false);
		_bestPlayersLabel.gameObject.SetActive(false);

		_playerPos = _playerInPlacePositionLeague;

		_content.gameObject.SetActive(true);
		// Aims the reload one row before the local entry: the offset minus one pitch, divided by
		// the list's total height minus the viewport size, given to ReloadData as its scroll
		// factor. Example: offset 550, pitch 110, 100 rows and an 800 px viewport give 440 /
		// 10200, about 0.043.
		_scrollPosition = ((_leaguePlayers == null) ? 0 : (_playerInPlacePositionLeague - _cellSizePlusSpacing) / (_cellSizePlusSpacing * _leaguePlayers.Count - _scroller.ScrollRectSize));
		_scroller.ReloadData(_scrollPosition);

		if (_localLeaguePlayer != null)
		{
			_localPlayerItem.SetUp(_localLeaguePlayer);
		}
		// The pinned row starts hidden; Update decides from the next frame on whether to show it.
		_localPlayerItemRect.gameObject.SetActive(false);
	}

	/// <summary>
	/// Shows best players tab.
	/// </summary>
	private IEnumerator ShowBestPlayersCo()
	{
		_loadingImage.gameObject.SetActive(true);
		_content.gameObject.SetActive(false);

		while (!_filledUpBest)
		{
			yield return null;
		}

		_loadingImage.gameObject.SetActive(false);

		SetUpItemLabels(true);

		_leagueInfo.SetActive(false);
		_tournamentInfo.gameObject.SetActive(false);
		_bestPlayersLabel.gameObject.SetActive(true);
		_bestPlayersLabel.text = _bestPlayersString.GetLocalized(null);

		_content.gameObject.SetActive(true);
		// Best players always reload at the top instead of near the local entry.
		_playerPos = _playerInPlacePositionBest;
		_scrollPosition = 0;
		_scroller.ReloadData(0);

		if (_localBestPlayer != null)
		{
			_localPlayerItem.SetUp(_localBestPlayer);
		}
		_localPlayerItemRect.gameObject.SetActive(false);
	}

	private IEnumerator ShowTournamentPlayersCo()
	{
		_loadingImage.gameObject.SetActive(true);
		_content.gameObject.SetActive(false);

		while (!_filledUpTournament)
		{
			yield return null;
		}

		_loadingImage.gameObject.SetActive(false);

		SetUpItemLabels(true);

		_leagueInfo.SetActive(false);
		_tournamentInfo.gameObject.SetActive(true);
		_bestPlayersLabel.gameObject.SetActive(false);

		_content.gameObject.SetActive(true);
		_playerPos = _playerInPlacePositionTournament;
		// Same scroll calculation as the league tab, using the tournament offset and list size.
		_scrollPosition = ((_tournamentPlayers == null) ? 0 : (_playerInPlacePositionTournament - _cellSizePlusSpacing) / (_cellSizePlusSpacing * _tournamentPlayers.Count - _scroller.ScrollRectSize));
		_scroller.ReloadData(_scrollPosition);

		if (_localTournamentPlayer != null)
		{
			_localPlayerItem.SetUp(_localTournamentPlayer);
		}
		_localPlayerItemRect.gameObject.SetActive(false);
	}

	/// <summary>
	/// Shows best legions tab.
	/// </summary>
	private IEnumerator ShowBestLegionsCo()
	{
		_loadingImage.gameObject.SetActive(true);
		_content.gameObject.SetActive(false);

		while (!_filledUpBestLegions)
		{
			yield return null;
		}

		_loadingImage.gameObject.SetActive(false);

		// Shows the legion column labels and hides the player ones.
		SetUpItemLabels(false);

		_leagueInfo.SetActive(false);
		_bestPlayersLabel.gameObject.SetActive(true);
		_tournamentInfo.gameObject.SetActive(false);
		_bestPlayersLabel.text = _bestLegionsString.GetLocalized(null);

		_content.gameObject.SetActive(true);
		_playerPos = _legionClanInPlaceBestLegions;
		// Same calculation using the legion offset, which is -1 when the player's clan is not in
		// the list.
		_scrollPosition = ((_bestLegions == null) ? 0 : (_legionClanInPlaceBestLegions - _cellSizePlusSpacing) / (_cellSizePlusSpacing * _bestLegions.Count - _scroller.ScrollRectSize));
		_scroller.ReloadData(_scrollPosition);

		if (_localBestLegionPlayer != null)
		{
			_localLegionItem.SetUp(_localBestLegionPlayer);
		}
		_localLegionItemRect.gameObject.SetActive(false);
	}
	#endregion

	#region COMMON

	/// <summary>
	/// Sets up item labels.
	/// </summary>
	/// <param name="player">If player labels.</param>
	private void SetUpItemLabels(bool player)
	{
		// The two label sets are always set to opposite states: true shows the player labels,
		// false shows the legion labels.
		foreach (GameObject obj in _playerItemLabels)
		{
			obj.SetActive(player);
		}

		foreach (GameObject obj in _legionItemLabels)
		{
			obj.SetActive(!player);
		}
	}

	/// <summary>
	/// Instantiates the list item.
	/// </summary>
	/// <returns>The created object.</returns>
	/// <param name="item">Item object to Instantiate.</param>
	/// <param name="parent">Parent Transform.</param>
	private GameObject InstantiateListItem(GameObject item, Transform parent)
	{
		// Clones a prefab under the parent, active, at the local origin with unit scale, so the
		// clone does not keep the prefab's own position or scale.
		GameObject obj = Instantiate(item) as GameObject;
		obj.SetActive(true);
		obj.transform.SetParent(parent);
		obj.transform.localPosition = Vector3.zero;
		obj.transform.localScale = Vector3.one;

		return obj;
	}

	/// <summary>
	/// Clears items.
	/// </summary>
	private void CleanUpItems()
	{
		// Only hides the content root; the lists are rebuilt by the FillUp coroutines.
		_content.gameObject.SetActive(false);
	}

	/// <summary>
	/// Perform a snap within the scroll rect.
	/// </summary>
	/// <param name="to">RectTransform snap destination.</param>
	/// <returns>The co-routine.</returns>
	private IEnumerator SnapTo(RectTransform to)
	{
		// Waits a frame and forces a canvas update so layout positions are current, then shifts
		// the content so the target lands at the scroll rect's origin.
		yield return null;

		Canvas.ForceUpdateCanvases();

		_content.anchoredPosition =
			(Vector2)_scrollRect.transform.InverseTransformPoint(_content.transform.position)
			- (Vector2)_scrollRect.transform.InverseTransformPoint(to.transform.position);
	}
	#endregion

	#region PROFILE

	/// <summary>
	/// Opens the profile window.
	/// </summary>
	/// <param name="publicId">The tapped item's player's public id.</param>
	private void OpenProfileWindow(UniqueId publicId)
	{
		// The loader shows while a profile opens. A tap on the player's own row shows the local
		// user screen instead of fetching a public profile.
		_loadingImage.gameObject.SetActive(true);
		if (publicId == App.UserProfile.PublicId)
		{
			_screenManager.ShowScreen(_userScreen);
			_localProfileWindow.ShowProfile();
			_loadingImage.gameObject.SetActive(false);
		}
		else
		{
			StartCoroutine(ProfileWindow(publicId));
		}
	}

	/// <summary>
	/// Opens the profile window.
	/// </summary>
	/// <param name="publicId">The tapped item's player's public id.</param>
	private IEnumerator ProfileWindow(UniqueId publicId)
	{
		var task = App.GetPublicUserProfile(publicId);
		yield return task;
		// On a fault no window opens, but the loader hides either way.
		if (!task.IsFaulted)
		{
			HandlerResponses.UserProfile response = task.Result;
			User.Profile serverPlayer = response.Create(App.UserProfileData);
			_profileWindow.Setup(serverPlayer);
			_screenManager.AppendWindow(_profileWindow);
		}

		_loadingImage.gameObject.SetActive(false);
	}

	/// <summary>
	/// Handles when a legion item has been tapped.
	/// </summary>
	/// <param name="publicId">Legion info.</param>
	public void OpenClanWindow(UniqueId publicId)
	{
		// The player's own clan opens in the local user screen; any other id appends the legion
		// window and then initialises it with that id.
		if (App.UserProfile.PlayerClan.Clan != null && App.UserProfile.PlayerClan.Clan.publicId == publicId)
		{
			_screenManager.ShowScreen(_userScreen);
			_localProfileWindow.ShowLegion();
		}
		else
		{
			_screenManager.AppendWindow(_legionWindow);
			_legionWindow.Init(publicId);
		}
	}
	#endregion
}
