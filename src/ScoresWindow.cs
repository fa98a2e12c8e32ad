/*
 * Runs the in-battle scoreboard, which fills eight fixed row slots from a sequence of tank
 * controllers, shows the respawn or spectate panels, and plays the window's enter and leave
 * animations. UpdateControllers stores the controllers and initializes from the game rules and the
 * HUD if that has not happened yet. It then lays out either free-for-all rows (0–7 in sequence
 * order) or team rows (allies in 0–3, enemies in 4–7). Each row write compares the player's new
 * rank with the rank recorded in _playerIdRank, and shows an up or down arrow for a while when it
 * differs. Ranks are recorded and arrows drawn only after FinishedOpening; FinishedClosing moves
 * the window off-screen and hides every arrow.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;

using UnityEngine;
using UnityEngine.UI;

using TankNetwork;

using Framework;

public partial class ScoresWindow : MonoBehaviour
{
    [SerializeField]
    private GameObject _battleStatusTeamDivisionBar;
    [SerializeField]
    private Text _battleStatusBlueTeamNumbers;
    [SerializeField]
    private Text _battleStatusRedTeamNumbers;
    [SerializeField]
    private List<BattleStatusPlayerInfo> _listItem;

    [SerializeField]
    private Button _respawnButton;
    [SerializeField]
    private GameObject _respawnVisualObject;
    [SerializeField]
    private GameObject _respawnCountDown;
    [SerializeField]
    private GameObject _respawnPaid;
    [SerializeField]
    private GameObject _respawnFree;
    [SerializeField]
    private Text _respawnCost;
    [SerializeField]
    private Text _playerHardCurrency;

    [SerializeField]
    private Text _playerLootSoftCurrency;
    [SerializeField]
    private Text _playerLootHardCurrency;
    [SerializeField]
    private Text _playerLootScore;
    [SerializeField]
    private Text _playerLootGas;

    [SerializeField]
    private GameObject _spectateVisualObject;

    /// <summary>
    /// Seconds an arrow stays visible after a rank change; UpdateArrow adds it to Time.time.
    /// </summary>
    [SerializeField]
    private float _arrowDeltaActive;

    /// <summary>
    /// Minimum seconds, counted by CloseWindow, before a Close request can start the leave
    /// animation.
    /// </summary>
    [SerializeField]
    private float _minimunOpenTime = 2.0f;

    [SerializeField]
    private Animator _animator;
    [SerializeField]
    private AnimationClip _enterAnimation;
    [SerializeField]
    private AnimationClip _leaveAnimation;

    [SerializeField]
    private GameObject _closeButton;
    [SerializeField]
    private Button _closebgButton;

    /// <summary>
    /// Last 1-based rank shown for each user id. It is written only while _finishedOpening is true,
    /// and a missing entry (read as 0) means UpdateArrow draws nothing for that user.
    /// </summary>
    private Dictionary<short, int> _playerIdRank;
    /// <summary>
    /// Time.time until which each user's rank-change arrow must stay visible.
    /// </summary>
    private Dictionary<short, float> _playerIdRankTimeChanged;

    /// <summary>
    /// Becomes true only once InitInternal finds game rules; until then UpdateControllers retries
    /// the initialization on every call.
    /// </summary>
    private bool _initialized;
    private bool _shouldClose;
    private bool _isOpen;
    private bool _finishedOpening;

    private GameHud _gameHud;
    /// <summary>
    /// Starts as an empty list so that UpdateArrows can iterate before any controllers have been
    /// supplied.
    /// </summary>
    private IEnumerable<TankController> _controllers = new List<TankController>();
    /// <summary>
    /// -1 means the id has not been copied from the HUD yet, and LocalPlayerId then asks the HUD
    /// directly.
    /// </summary>
    private short _localPlayerId = -1;
    private TankNetwork.GameTeam _localPlayerTeam;

    private bool _isTeams;
    private bool _timedOut;
    private TankController _localPlayer;

    public List<BattleStatusPlayerInfo> StatusItems
    {
        get
        {
            return _listItem;
        }
    }

    private short LocalPlayerId
    {
        get
        {
            if (_localPlayerId == -1)
            {
                return Utils.FindTypeTag<GameHud>().LocalPlayerId;
            }
            return _localPlayerId;
        }
    }

    public bool IsOpen
    {
        get
        {
            return _isOpen;
        }
    }

    public bool IsRespawn
    {
        get
        {
            // Uses activeInHierarchy, so this is also false when a parent of the respawn panel is
            // inactive.
            return _respawnVisualObject.activeInHierarchy;
        }
    }

    public void Init()
    {
        _gameHud = Utils.FindTypeTag<GameHud>();
        InitInternal();
    }

    private void InitInternal()
    {

        // Without game rules nothing is set up and _initialized stays false, so the next
        // UpdateControllers call tries again.
        if (App.NetworkManager.GameRules == null)
        {
            return;
        }

        _isTeams = App.NetworkManager.GameRules.isTeams;

        _battleStatusTeamDivisionBar.SetActive(_isTeams);
        // In free-for-all the team score labels are hidden through their parent objects.
        _battleStatusBlueTeamNumbers.transform.parent.gameObject.SetActive(_isTeams);
        _battleStatusRedTeamNumbers.transform.parent.gameObject.SetActive(_isTeams);

        _localPlayerTeam = _gameHud.LocalPlayerTeam;
        _localPlayerId = _gameHud.LocalPlayerId;

        // Fresh dictionaries are created here, so re-initializing drops all recorded ranks and
        // arrow timers.
        _playerIdRank = new Dictionary<short, int>();
        _playerIdRankTimeChanged = new Dictionary<short, float>();

        _initialized = true;
    }

    void Awake()
    {
        // The shown position is the screen centre; the hidden position parks the window far
        // off-screen at 5000, 5000.
        _enabledPosition = new Vector3(Screen.width / 2,Screen.height / 2, 0);
        _disabledPosition = new Vector3(5E3f, 5E3f, 0);
    }

    void ShowPosition()
    {
        transform.position = _enabledPosition;
    }

    void HiddenPosition()
    {
        transform.position = _disabledPosition;
    }

    public void Open()
    {
        ShowPosition();
        // Restarts the enter clip from normalized time 0, even if it is already playing.
        _animator.Play(_enterAnimation.name, -1, 0f);
        _shouldClose = false;
        _isOpen = true;
        // _shouldClose is cleared before the coroutine starts, so an earlier Close request does
        // not end this opening.
        StartCoroutine(CloseWindow());
    }

    public void SetRespawnVisualConfig(bool isRespawn)
    {
        _respawnVisualObject.SetActive(isRespawn);
        _playerHardCurrency.text = App.UserProfile.HardCurrency.ToString();
        // A player at the first entry of App.Ranks gets a free respawn with the button enabled.
        // Other players see InstantRespawnCost, and the button is enabled only if their hard
        // currency covers it: with a cost of 10, a balance of 10 enables it and 9 does not.
        if (App.UserProfile.Rank == App.Ranks[0])
        {
            _respawnPaid.SetActive(false);
            _respawnFree.SetActive(true);
            SetRespawnButtonInteractableState (true);
        }else{
            _respawnPaid.SetActive(true);
            _respawnFree.SetActive(false);
            _respawnCost.text = App.UserProfileData.InstantRespawnCost.ToString();
            if (App.UserProfile.HardCurrency >= App.UserProfileData.InstantRespawnCost)
            {
                SetRespawnButtonInteractableState (true); 
            }else{
                SetRespawnButtonInteractableState (false);
            }
        }

        // The close button is hidden whenever the respawn panel is shown.
        ShowCloseButton(!isRespawn);
    }

    public void SetSpectateWindowConfig()
    {
        _respawnVisualObject.SetActive(false);
        _spectateVisualObject.SetActive(true);

        ShowCloseButton(false);
    }

    public void SetRespawnButtonInteractableState(bool interactable)
    {
        _respawnButton.interactable = interactable;
    }

    public  void SetLootValues(int soft, int hard, int score, int gas)
    {
        _playerLootSoftCurrency.text = soft.ToString();
        _playerLootHardCurrency.text = hard.ToString();
        _playerLootScore.text = score.ToString();
        _playerLootGas.text = gas.ToString();

    }

    public void Close()
    {
        // Only raises a flag; the CloseWindow coroutine plays the leave animation once the minimum
        // open time has passed.
        _shouldClose = true;
    }

    private IEnumerator CloseWindow()
    {
        var timer = 0.0f;
        // Adds scaled frame time, so the minimum open time is measured in game time.
        while (timer < _minimunOpenTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        // A Close that arrives during the minimum time still takes effect as soon as that time is
        // over.
        while (!_shouldClose)
        {
            yield return null;
        }

        _animator.Play(_leaveAnimation.name, -1, 0f);
    }

    public void FinishedOpening()
    {
        _finishedOpening = true;
        // Once the window has finished opening, arrows are recomputed against the recorded ranks.
        UpdateArrows(_isTeams);       
    }

    public void FinishedClosing()
    {
        _isOpen = false;
        _finishedOpening = false;

        // SetRespawnVisualConfig reads App.UserProfile, so it is skipped when the App singleton is
        // not valid.
        if (Singleton<App>.IsValid)
        {
            SetRespawnVisualConfig(false);
        }

        HiddenPosition();

        foreach (var listItem in _listItem)
        {
            listItem.ArrowImage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Setting _timedOut stops dead players from being dimmed and hides revenge markers. The forced
    /// arrow pass runs even if the window has not finished opening.
    /// </summary>
    public void UpdateControllersAtTimeout(IEnumerable<TankController> controllers)
    {
        _timedOut = true;
        UpdateControllers(controllers);
        UpdateArrows(_isTeams, true);
    }
   

    public void UpdateControllers(IEnumerable<TankController> controllers)
    {
        _controllers = controllers;

        if (_controllers != null)
        {
            // Finds the local player by user id; the x && check skips controllers whose Unity
            // objects have been destroyed.
            _localPlayer = _controllers.ToList().Find(x => x && x.UserId == LocalPlayerId);

            if (!_initialized)
            {
                InitInternal();
            }

            // If initialization still failed (no game rules yet), no rows are updated.
            if (!_initialized)
            {
                return;
            }

            // The local team is read from the HUD again on every update, since team colouring and
            // row placement depend on it.
            _localPlayerTeam = _gameHud.LocalPlayerTeam;

            UpdateCurrentData();
        }
    }

    private void UpdateCurrentData()
    {
        if (_isTeams)
        {
            UpdateTEAM();
        }
        else
        {
            UpdateFFA();
        }
    }

    public void UpdateTeamsScore(string allies, string enemies)
    {
        _battleStatusBlueTeamNumbers.text = allies;
        _battleStatusRedTeamNumbers.text = enemies;
    }

	/// <summary>
	/// The controllers are taken in sequence order. The first eight live controllers fill rows 0–7
	/// with ranks 1–8, and SetPlayerBattleStatus runs before the rank is recorded so that its arrow
	/// compares against the previous update. With five controllers, rows 0–4 are filled and rows
	/// 5–7 are set to dashes.
	/// </summary>
	public void UpdateFFA()
	{
        var rank = 0;

        foreach (var controller in _controllers)
        {
            if (controller && rank < 8)
            {
                SetPlayerBattleStatus(rank, rank + 1, controller);
                if (_finishedOpening)
                {
                    _playerIdRank[controller.UserId] = rank + 1;
                }
                rank++;
            }
        }

        if (rank < 8)
        {
            CompleteRank(rank, 8);
        }

    }

    /// <summary>
    /// Allies take rows 0–3 with ranks 1–4, and enemies take rows 4–7 with ranks indexEnemies − 3,
    /// so row 4 shows rank 1. With three allies and two enemies, rows 0–2 and 4–5 are filled, and
    /// rows 3, 6 and 7 are blanked.
    /// </summary>
    public void UpdateTEAM()
    {
        var indexAllies = 0;
        var indexEnemies = 4;

        foreach (var controller in _controllers)
        {
            // Counts the players placed so far on both sides, so placement stops after eight in
            // total.
            var index = indexAllies + indexEnemies - 4;
            if (controller && index < 8)
            {
                if (controller.Team != _localPlayerTeam)
                {
                    SetPlayerBattleStatus(indexEnemies, indexEnemies - 3, controller);
                    if (_finishedOpening)
                    {
                        _playerIdRank[controller.UserId] = indexEnemies - 3;
                    }
                    indexEnemies++;
                }
                else
                {
                    SetPlayerBattleStatus(indexAllies, indexAllies + 1, controller);
                    if (_finishedOpening)
                    {
                        _playerIdRank[controller.UserId] = indexAllies + 1;
                    }
                    indexAllies++;
                }
            }
        }

        if (indexAllies < 4)
        {
            CompleteRank(indexAllies, 4);
        }

        if (indexEnemies < 8)
        {
            CompleteRank(indexEnemies, 8);
        }
    }

    /// <summary>
    /// Blanks rows bIndex through eIndex − 1.
    /// </summary>
    private void CompleteRank(int bIndex, int eIndex)
    {
        for (int index = bIndex; index < eIndex; index++)
        {
            SetEmptySlot(index, index + 1);
        }
    }

    /// <summary>
    /// Fills one row from the controller's profile; indexes past the end of _listItem are ignored.
    /// </summary>
    private void SetPlayerBattleStatus(int index, int rank, TankController controller)
    {
        if (index >= _listItem.Count)
        {
            return;
        }

        // The local player's row is drawn in the allies colour and all other rows in white. This
        // happens before the alpha step below, which then overrides only the alpha.
        if (controller.UserId == LocalPlayerId)
        {
            SetPlayerColor(index);
        }else{
            SetNormalColor(index);
        }

        if (index >= _listItem.Count)
        {
            return;
        }

        // Dead players have their name and clan shown at half alpha with the RGB kept, except
        // after a timeout, when every row is fully opaque.
        if (!controller.IsAlive && !_timedOut)
        {
            _listItem[index].NameText.color = new Color(_listItem[index].NameText.color.r, _listItem[index].NameText.color.g,
                _listItem[index].NameText.color.b, 0.5f);
            _listItem[index].ClanNameText.color = new Color(_listItem[index].ClanNameText.color.r, _listItem[index].ClanNameText.color.g,
                _listItem[index].ClanNameText.color.b, 0.5f);
        }else{
            _listItem[index].NameText.color = new Color(_listItem[index].NameText.color.r, _listItem[index].NameText.color.g,
                _listItem[index].NameText.color.b, 1);
            _listItem[index].ClanNameText.color = new Color(_listItem[index].ClanNameText.color.r, _listItem[index].ClanNameText.color.g,
                _listItem[index].ClanNameText.color.b, 1f);
        }



        // The side bar sprite depends on whether this player is on the local player's team.
        _listItem[index].SetSideBarSprite(controller.Team == _localPlayerTeam);
        _listItem[index].FlagImage.gameObject.SetActive(true);
        _listItem[index].RankImage.gameObject.SetActive(true);

        // The revenge marker marks the row of the user recorded as having last killed the local
        // player.
        _listItem[index].Revenge.gameObject.SetActive(_localPlayer && _localPlayer.WhoKilledMe == controller.UserId && !_timedOut);

        _listItem[index].FlagImage.sprite = controller.UserProfile.CountryFlag.Sprite;
        _listItem[index].RankImage.sprite = controller.UserProfile.Rank.Sprite;
        _listItem[index].NameText.text = controller.UserProfile.Nickname;
        // A clan name is shown in brackets, for example "[Name]", and left empty when the profile
        // has none.
        _listItem[index].ClanNameText.text = string.IsNullOrEmpty(controller.UserProfile.ClanName) ? string.Empty : string.Format("[{0}]", controller.UserProfile.ClanName);
        _listItem[index].ScoreText.text = controller.UserProfile.Score.ToString();
        _listItem[index].KillsText.text = controller.UserProfile.Kills.ToString();
        _listItem[index].DeathsText.text = controller.UserProfile.Deaths.ToString();
        _listItem[index].RankText.text = rank.ToString();

        UpdateArrow(controller.UserId, index, rank);
    }

    /// <summary>
    /// Repeats the row and rank mapping of UpdateFFA and UpdateTEAM without the eight-row cap;
    /// UpdateArrow's bounds check covers rows past the end.
    /// </summary>
    private void UpdateArrows(bool isTeams, bool forceUpdate = false)
    {
        if (isTeams)
        {
            var indexAllies = 0;
            var indexEnemies = 4;

            foreach (var controller in _controllers)
            {
                if (controller)
                {
                    if (controller.Team != _localPlayerTeam)
                    {
                        UpdateArrow(controller.UserId, indexEnemies, indexEnemies - 3, forceUpdate);
                        indexEnemies++;
                    }
                    else
                    {
                        UpdateArrow(controller.UserId, indexAllies, indexAllies + 1, forceUpdate);
                        indexAllies++;
                    }
                }
            }
        }
        else
        {
            var rank = 0;

            foreach (var controller in _controllers)
            {
                if (controller)
                {
                    UpdateArrow(controller.UserId, rank, rank + 1, forceUpdate);
                    rank++;
                }
            }
        }
    }

    /// <summary>
    /// A larger rank number than the recorded one means the player dropped, and the arrow is shown
    /// at normal scale. A smaller number means the player climbed, and the arrow is flipped
    /// vertically. For example, going from rank 3 to rank 2 shows the flipped arrow and keeps it
    /// visible for _arrowDeltaActive seconds.
    /// </summary>
    private void UpdateArrow(short userId, int index, int rank, bool forceUpdate = false)
    {
        if (_finishedOpening || forceUpdate)
        {
            var oldRank = 0;
            _playerIdRank.TryGetValue(userId, out oldRank);
            var rankTimeChanged = 0f;
            _playerIdRankTimeChanged.TryGetValue(userId, out rankTimeChanged);

            // No recorded rank yet (first time seen, or ranks not recorded before opening
            // finished), so no arrow is drawn.
            if (oldRank == 0)
            {
                return;
            }

            if (index >= this._listItem.Count)
            {
                return;
            }

            if (rank > oldRank)
            {
                this._listItem[index].ArrowImage.rectTransform.localScale = new Vector3(1, 1, 1);
                this._listItem[index].ArrowImage.gameObject.SetActive(true);
                _playerIdRankTimeChanged[userId] = Time.time + this._arrowDeltaActive;
            }
            else if (rank < oldRank)
            {
                this._listItem[index].ArrowImage.rectTransform.localScale = new Vector3(1, -1, 1);
                this._listItem[index].ArrowImage.gameObject.SetActive(true);
                _playerIdRankTimeChanged[userId] = Time.time + this._arrowDeltaActive;
            }
            else
            {
                // The rank is unchanged, so the arrow is hidden only once its display time has
                // expired; a user with no stored time reads 0 and is hidden at once.
                if (Time.time > rankTimeChanged)
                {
                    this._listItem[index].ArrowImage.gameObject.SetActive(false);
                }
            }
        }
    }

    private void SetPlayerColor(int index){
        _listItem[index].NameText.color = TeamsColor.Allies;
        _listItem[index].RankText.color = TeamsColor.Allies;
        _listItem[index].ScoreText.color =TeamsColor.Allies;
        _listItem[index].KillsText.color =TeamsColor.Allies;
        _listItem[index].DeathsText.color =TeamsColor.Allies;
    }

    private void SetNormalColor(int index)
    {
        _listItem[index].NameText.color = MakeColor(255,255,255,255);
        _listItem[index].RankText.color = MakeColor(255,255,255,255);
        _listItem[index].ScoreText.color =MakeColor(255,255,255,255);
        _listItem[index].KillsText.color =MakeColor(255,255,255,255);
        _listItem[index].DeathsText.color =MakeColor(255,255,255,255);
    }

    /// <summary>
    /// Converts 0–255 channel values to Unity's 0–1 range, so 255 in every channel gives opaque
    /// white.
    /// </summary>
    private Color MakeColor(float r, float g, float b, float a)
    {
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    /// <summary>
    /// Resets a row to its placeholder state: no side bar, flag, rank icon or arrow, and dashes in
    /// the text fields.
    /// </summary>
    private void SetEmptySlot(int index, int rank)
    {
        _listItem[index].TeamSideBar.gameObject.SetActive(false);
        _listItem[index].FlagImage.gameObject.SetActive(false);
        _listItem[index].RankImage.gameObject.SetActive(false);
        _listItem[index].NameText.text = "-";
        _listItem[index].ClanNameText.text = string.Empty;
        _listItem[index].ScoreText.text = "-";
        _listItem[index].ArrowImage.gameObject.SetActive(false);
        _listItem[index].KillsText.text = "-";
        _listItem[index].DeathsText.text = "-";
        _listItem[index].RankText.text = "-";
    }

    /// <summary>
    /// The visible close button and the background close button are shown or enabled together.
    /// </summary>
    private void ShowCloseButton(bool show)
    {
        _closeButton.SetActive(show);
        _closebgButton.interactable = show;
    }
}
