/*
 * Fills one recycled leaderboard row from a PlayerLeaderboardInfo. SetUp copies the row's texts
 * and sprites onto the UI and keeps the info, so ItemClicked can raise EventItemClicked with the
 * row's public id. Offset rows blank the whole row. The league icon and league score show real
 * values only when the entry's sub league belongs to the user's current league week.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using EnhancedUI.EnhancedScroller;

public class PlayerLeaderboardItem : EnhancedScrollerCellView
{
    #region IspectorVariables
    [SerializeField]
    private Text _position;

    [SerializeField]
    private Text _name;

    [SerializeField]
    private Text _score;

    [SerializeField]
    private Image _flag;

    [SerializeField]
    private Image _rank;

    [SerializeField]
    private Image _playerImage;

    [SerializeField]
    private Text _levelInClan;

    [SerializeField]
    private Image _canEdit;

    [SerializeField]
    private Image _itemBg;

    [SerializeField]
    private GameObject[] _allChildren;

    [SerializeField]
    private GameObject _tournamentMessage;

    [SerializeField]
    private Image _leagueIcon;

    [SerializeField]
    private Image _leagueNumberIcon;

    [SerializeField]
    private Text _leagueScore;
    #endregion

    #region Actions
    /// <summary>
    /// Raised with the row's public id when the row is clicked; nothing happens when there is no
    /// listener.
    /// </summary>
    public Action<UniqueId> EventItemClicked;
    #endregion

    #region ReceiverAPI
    /// <summary>
    /// Plain data for one row. Position and score arrive as strings, and score must parse as a
    /// long.
    /// </summary>
    public class PlayerLeaderboardInfo
    {
        public UniqueId publicId;
        public string position;
        public string name;
        public string score;
        public Sprite flag;
        public Sprite rank;
        public bool isPlayer;
        public int levelInClan;
        public bool canEdit;
        public bool isOffsetItem;
        public bool showTournamentMessage;
        public string leagueScore;
        public UniqueId leagueId;
        public string subLeague;
    }

    private PlayerLeaderboardInfo _info;

    public void SetUp(PlayerLeaderboardInfo info)
    {
        _info = info;
    
        // Offset rows are spacers: the background and children are hidden and nothing else is set.
        if (_info.isOffsetItem)
        {
            _itemBg.enabled = false;

            for (int i = 0; i < _allChildren.Length; i++)
            {
                _allChildren[i].SetActive(false);
            }

            return;
        }

        // Re-enabled on every call because the scroller reuses cell views that may have been
        // offset rows before.
        _itemBg.enabled = true;

        for (int i = 0; i < _allChildren.Length; i++)
        {
            _allChildren[i].SetActive(true);
        }

        _position.text = _info.position;
        _name.text = _info.name;
        // Optional fields are null-checked so one prefab can serve layouts without them.
        if (_levelInClan != null)
        {
            _levelInClan.text = App.Clan.Memberships[_info.levelInClan].GetLocalized();
        }
        if (_canEdit != null)
        {
            _canEdit.gameObject.SetActive(_info.canEdit);
        }

        // A score of "1234567" prints with the current culture's thousands separators, such as
        // 1,234,567.
        _score.text = string.Format("{0:N0}", long.Parse(_info.score));

        if (_info.flag != null)
        {
            _flag.gameObject.SetActive(true);
            _flag.sprite = _info.flag;    
        }
        else
        {
            _flag.gameObject.SetActive(false);
        }
        
        _rank.sprite = _info.rank;

        if (_playerImage != null)
        {
            _playerImage.gameObject.SetActive(info.isPlayer);
        }

        if (_tournamentMessage != null)
        {
            _tournamentMessage.SetActive(info.showTournamentMessage);
        }

        bool sameLeagueWeek = false;
        if (info.subLeague != null)
        {
            // The third piece after splitting on ':' and '_' is parsed as the week number and
            // compared with the user's current league week.
            string[] split = info.subLeague.Split(':', '_');
            var weekNumberChararcter = split[2];
            int weekNumber = int.Parse(weekNumberChararcter);
            if (weekNumber == App.UserProfile.CurrentLeagueWeek)
            {
                sameLeagueWeek = true;
            }
        }

        if (_leagueIcon != null)
        {
            var leagueId = UniqueId.Empty;
            if (sameLeagueWeek)
            {
                leagueId = info.leagueId;
            }
            else
            {
                // Entries from another week fall back to the first league, and Get also falls back
                // to it when the id is unknown.
                leagueId = App.Leagues[0].UniqueId;
            }
            _leagueIcon.sprite = App.Leagues.Get(leagueId, App.Leagues[0]).Sprite;
            _leagueNumberIcon.sprite = App.Leagues.Get(leagueId, App.Leagues[0]).NumberSprite;
        }

        if (_leagueScore != null)
        {
            // Shows "0" when the league score is empty or the entry belongs to another week.
            _leagueScore.text = string.IsNullOrEmpty(info.leagueScore) ||
                                !sameLeagueWeek ? "0" : string.Format("{0:N0}", long.Parse(_info.leagueScore));
        }
    }

    public void ItemClicked()
    {
        if (EventItemClicked != null)
        {
            EventItemClicked(_info.publicId);
        }
    }
    #endregion
}
