/*
 * Fills a profile window with one player's data and turns the clan-management buttons on or off.
 * Setup stores the profile, fills the header texts and sprites, and then calls, in order, the
 * medal, stats, tank, flag and league helpers. SetClan and SetButtons run only when the local
 * player's clan data exists. They read the stored profile and compare it with App.UserProfile to
 * decide the clan title and which actions are allowed. The button handlers each start a coroutine
 * that sends one clan request for the stored profile. When the request succeeds, it refreshes the
 * local clan data and goes back one screen.
 */
using UnityEngine;
using UnityEngine.UI;
using GameScreen;
using System.Collections.Generic;
using System.Collections;

public class UserProfileWindow : Window
{
	#region Inspector variables

    [SerializeField] protected Image _flag;
    [SerializeField] protected Text _userName;
    [SerializeField] protected Text _clanName;
    [SerializeField] protected Text _clanDescription;
    [SerializeField] protected Text _userLevel;
    [SerializeField] protected Text _totalBattles;
    [SerializeField] protected Text _kills;
    [SerializeField] protected Text _deaths;
    [SerializeField] protected Text _totalWins;
    [SerializeField] protected Text _killsBattle;
    [SerializeField] protected Text _killDeath;
    [SerializeField] protected Text _accuracy;
    [SerializeField] protected Text _distanceDriven;
    [SerializeField] protected Image _tankTumb;
    [SerializeField] protected Text _tankName;
    [SerializeField] protected Text _tankOrigin;
    [SerializeField] protected Text _tankType;
    [SerializeField] protected Text _score;
    [SerializeField] protected Image _rankBadge;
    [SerializeField] protected Text _rankName;
    [SerializeField] protected BadgeItemUI _clanBadge;
    [SerializeField] protected Image _currentLeagueSprite;
    [SerializeField] protected Image _currentLeagueNumberSprite;
    [SerializeField] protected Text _leagueTitle;
    [SerializeField] protected Text _leagueScore;
    [SerializeField] protected Text _clanTitle;
    [SerializeField] protected Button _kickOut;
    [SerializeField] protected Button _demote;
    [SerializeField] protected Button _promote;
    [SerializeField] protected Button _viewClan;
    [SerializeField] protected Button _invite;
    [SerializeField] protected ScreenManager _screenManager;
    [SerializeField] protected LegionWindow _legionWindow;
    [SerializeField] protected Window _confirmLeaveLegionWindow;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _noLegionText;
    [SerializeField] private BRIBEVEL.Modules.LocalizationKey _kmString;

    /// <summary>
    /// Parent that the spawned medal icons are attached to. Each icon is a copy of _medalPrefab,
    /// which must carry a MedalItem component.
    /// </summary>
    [SerializeField] private RectTransform medalsPanel;
    [SerializeField] private GameObject _medalPrefab;
    /// <summary>
    /// Null until the first SetUpMedals call. After that it holds every icon spawned for the
    /// current profile, so the next Setup can destroy them.
    /// </summary>
    private List<GameObject> _medalList;

    [System.Serializable]
    public struct LeaguesUI
    {
        /// <summary>
        /// One entry per league group. SetLeagues shows exactly one entry and covers every other
        /// one with its overlay.
        /// </summary>
        public Image _displayLevel;
        public Text _title;
        public Text _leagueScore;

        public GameObject _displayGroup;
        public GameObject _overlay;
    }
    /// <summary>
    /// Indexed by league group, where levels 1–5 map to 0, 6–10 to 1, and so on. It needs enough
    /// entries for the highest league level shown.
    /// </summary>
    [SerializeField] private LeaguesUI[] _leaguesUI;

    #endregion

    #region Protected variables

    protected FlagData _currentFlag;

    #endregion

    #region Private variables

    /// <summary>
    /// Set only by Setup. SetClan, SetButtons and every clan action read it, so Setup must run
    /// before any of them.
    /// </summary>
    private User.Profile _userProfile;

    #endregion

    #region Base overrides

    public virtual void Setup(User.Profile userProfile)
    {
        _userProfile = userProfile;
        if (_userLevel != null)
        {
            _userLevel.text = userProfile.PlayerLevel.Title;
        }
        if (_score != null)
        {
            _score.text = userProfile.Stats.Score.ToString("N0");
        }
        _userName.text = userProfile.Nickname;

        _rankBadge.sprite = userProfile.Rank.Sprite;
        _rankName.text = userProfile.Rank.Title;

        // Medals are built only when viewing someone else's profile. On the local player's own
        // profile, medalsPanel is cleared.
        if (App.UserProfile.PublicId != userProfile.PublicId)
        {
            SetUpMedals(userProfile.Medals);
        }
        else
        {
            // An empty list still runs the cleanup in SetUpMedals, which removes icons left from a
            // profile shown earlier.
            SetUpMedals(new List<MedalData>());
        }

        SetUserStats(userProfile.Stats);
        SetTankTumbInfo(userProfile.EquippedTank);
        SetFlag(userProfile.CountryFlag);
        SetLeagues(userProfile.League, userProfile.LeagueScore, userProfile.SubLeague);

        // SetButtons dereferences App.UserProfile.PlayerClan.Clan without checking, so both clan
        // calls depend on this guard.
        if (App.UserProfile.PlayerClan != null)
        {
            SetClan();
            SetButtons();
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Shows the stored league only if its score comes from the current league week. Otherwise it
    /// shows the first league with a score of 0.
    /// </summary>
    private void SetLeagues(LeagueData league, int leagueScore, string subLeague)
    {
        bool showCurrentLeagueScore = false;

        if (subLeague != null)
        {
            // The week number is the third token when both ':' and '_' count as separators. For
            // example, "a:b_12" splits into a, b and 12, giving week 12. Fewer than three tokens
            // or a non-numeric token throws.
            string[] subLeagueInfo = subLeague.Split(new char[] { ':', '_' });
            string leagueWeek = subLeagueInfo[2];

            int leagueWeekNumber = int.Parse(leagueWeek);
            if (leagueWeekNumber == App.UserProfile.CurrentLeagueWeek)
            {
                showCurrentLeagueScore = true;
            }
        }

        // A null subLeague also ends up here, so profiles without league data show the first
        // league with 0 points.
        if (!showCurrentLeagueScore)
        {
            league = App.Leagues[0];
            leagueScore = 0;
        }

        if (_currentLeagueSprite != null)
        {
            _currentLeagueSprite.sprite = league.Sprite;
        }

        if (_currentLeagueNumberSprite != null)
        {
            _currentLeagueNumberSprite.sprite = league.NumberSprite;
        }

        if (_leagueTitle != null)
        {
            _leagueTitle.text = league.Title + " " + league.DisplayLabel;
        }

        if (_leagueScore != null)
        {
            _leagueScore.text = leagueScore.ToString("N0");
        }

        //Populate leagues information
        int leagueIndex = (league.Level - 1) / 5;
        for (int i = 0; i < _leaguesUI.Length; ++i)
        {
            if (i == leagueIndex)
            {
                _leaguesUI[i]._displayGroup.SetActive(true);
                _leaguesUI[i]._overlay.SetActive(false);

                _leaguesUI[i]._leagueScore.text = leagueScore.ToString("N0");
                _leaguesUI[i]._displayLevel.sprite = league.NumberSprite;
                _leaguesUI[i]._title.text = league.Title + " " + league.DisplayLabel;
            }
            else
            {
                _leaguesUI[i]._displayGroup.SetActive(false);
                _leaguesUI[i]._overlay.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Rebuilds the medal icons from scratch: the previous icons are destroyed at once, then one
    /// icon is spawned per medal in list order.
    /// </summary>
    private void SetUpMedals(List<MedalData> medals)
    {
        if (_medalList != null)
        {
            foreach (GameObject obj in _medalList)
            {
                DestroyImmediate(obj.gameObject);
            }
        }
        _medalList = new List<GameObject>();

        foreach (MedalData medal in medals)
        {
            InstantiateMedalIcon(medal.Sprite);
        }
    }

    /// <summary>
    /// The parent is set after instantiation, so position and scale are reset to zero and one to
    /// keep the icon placed inside medalsPanel.
    /// </summary>
    private MedalItem InstantiateMedalIcon(Sprite sprite)
    {
        MedalItem medal = Instantiate(_medalPrefab).GetComponent<MedalItem>();
        medal.Setup(sprite);
        medal.transform.SetParent(medalsPanel);
        medal.transform.localPosition = Vector3.zero;
        medal.transform.localScale = Vector3.one;
        medal.gameObject.SetActive(true);
        _medalList.Add(medal.gameObject);

        return medal;
    }

    /// <summary>
    /// Battles, kills and deaths are always written. The other labels are optional and are skipped
    /// when not assigned. Ratios avoid division by zero by showing 0.
    /// </summary>
    public void SetUserStats(User.Profile.BattleStats stats)
    {
        _totalBattles.text = string.Format("{0}", stats.Battles);
        _kills.text = string.Format("{0}", stats.Kills);
        _deaths.text = string.Format("{0}", stats.Deaths);

        if (_killsBattle != null)
        {
            //AVG kills per batte
            _killsBattle.text = string.Format("{0:F2}", stats.Battles > 0 ? (float) stats.Kills / (float) stats.Battles : 0f);
        }

        if (_killDeath != null)
        {
            //AVG kills per Death
            _killDeath.text = string.Format("{0:F2}", stats.Deaths > 0 ? (float) stats.Kills / (float) stats.Deaths : 0f);
        }

        if (_totalWins != null)
        {
            //Victories
            _totalWins.text = string.Format("{0}", stats.Wins);
        }

        if (_accuracy != null)
        {
            //Accuracy
            if (stats.ShotsFired == 0)
            {
                _accuracy.text = string.Format("{0:F2}%", 0);
            }
            else
            {
                // Hits over shots, times 100: 45 hits from 60 shots shows "75.00%".
                _accuracy.text = string.Format("{0:F2}%", (float)stats.ShotsHit / (float)stats.ShotsFired * 100f);
            }
        }

        if (_distanceDriven != null)
        {
            //DistanceDriven (km)
            if (stats.DistanceDriven == 0)
            {
                // The localized string is used as the format pattern, so it must contain a {0}
                // placeholder.
                _distanceDriven.text = string.Format(_kmString.GetLocalized(), 0);
            }
            else
            {
                // The raw value is divided by 1000 before formatting, so 2500 becomes 2.5.
                _distanceDriven.text = string.Format(_kmString.GetLocalized(), stats.DistanceDriven/1000f);
            }
        }
    }

    /// <summary>
    /// A null tank hides all four tank widgets. A tank shows them and fills them from its data.
    /// </summary>
    public void SetTankTumbInfo(TankData.Item tank)
    {
        _tankName.gameObject.SetActive(tank != null);
        _tankTumb.gameObject.SetActive(tank != null);
        _tankOrigin.gameObject.SetActive(tank != null);
        _tankType.gameObject.SetActive(tank != null);
        if (tank != null)
        {
            _tankTumb.sprite = tank.GarageTumbnail;
            _tankName.text = tank.Data.Title;
            _tankOrigin.text = tank.Data.Origin;
            _tankType.text = tank.Data.TypeDescription;
        }
    }

    /// <summary>
    /// Keeps the flag in _currentFlag as well as showing it. flagData must not be null.
    /// </summary>
    public virtual void SetFlag(FlagData flagData)
    {
        _currentFlag = flagData;
        _flag.sprite = flagData.Sprite;
    }

    /// <summary>
    /// Shows the viewed profile's clan name, description, badge and title when it has a clan.
    /// Otherwise it hides them and shows the no-legion text as the title.
    /// </summary>
    public virtual void SetClan()
    {
        if (_userProfile.PlayerClan != null && _userProfile.PlayerClan.Clan != null)
        {
            _clanName.gameObject.SetActive(true);
            _clanName.text = _userProfile.PlayerClan.Clan.name;
            if (_clanDescription != null)
            {
                _clanDescription.gameObject.SetActive(true);
                _clanDescription.text = _userProfile.PlayerClan.Clan.description;
            }

            if (_clanBadge != null)
            {
                _clanBadge.gameObject.SetActive(true);
                // Background and pattern are looked up by the IDs stored on the clan and drawn
                // together on one badge.
                _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(_userProfile.PlayerClan.Clan.background),
                                       App.ClanBadgePatterns.Get(_userProfile.PlayerClan.Clan.pattern));
            }

            if (_clanTitle != null)
            {
                int playerLevelInClan = 0;
                // For another player, the level comes from the fetched profile. For the local
                // player, it comes from the local clan data.
                if (App.UserProfile.PublicId != _userProfile.PublicId)
                {
                    //Use member level from fetched profile information(Works only when the player is still a member of the clan)
                    playerLevelInClan = _userProfile.PlayerClan.Clan.levelInClan;
                }
                else
                {
                    //Use member level from current data known 
                    playerLevelInClan = App.UserProfile.PlayerClan.GetPlayerLevel(_userProfile.PublicId);
                }

                // The clan owner always gets membership entry 5, whatever their stored level.
                // Everyone else gets the entry at their level, so App.Clan.Memberships needs an
                // entry for every level that can occur, up to 5.
                _clanTitle.text = App.Clan.Memberships[_userProfile.PublicId == _userProfile.PlayerClan.Clan.ownerPublicID ? 5 : playerLevelInClan].GetLocalized();
            }
        }
        else
        {
            if (_clanBadge != null)
            {
                _clanBadge.gameObject.SetActive(false);
            }

            _clanName.gameObject.SetActive(false);
            if (_clanDescription != null)
            {
                _clanDescription.gameObject.SetActive(false);
            }

            if (_clanTitle != null)
            {
                _clanTitle.text = _noLegionText.GetLocalized();
            }
        }
    }

    /// <summary>
    /// Decides which of kick, demote, promote, view clan and invite are visible. It gathers the
    /// local and viewed players' clan levels and owner flags first, then tests each button against
    /// them and the thresholds in App.Clan.
    /// </summary>
    public virtual void SetButtons()
    {
        //Reset action values
        int levelDifference = -1;
        int playerLevel = -1;
        int profilePlayerLevel = -1;

        //By default, the local player cannot kick, promote, or demote himself
        bool isLocalPlayerOwner = false;
        bool isTargetPLayerOwner = false;

        // This is the viewed profile's overall player level, not a clan level. The invite check
        // compares it with MinLevelToJoinClan.
        int localPlayerLevelInClan = _userProfile.PlayerLevel.Level;

        //Check whether the profile is already in your clan invitation list
        bool hasPlayerInClanInvitation = App.UserProfile.PlayerClan.Clan == null ? false : App.UserProfile.PlayerClan.Clan.pendingInvites != null && App.UserProfile.PlayerClan.Clan.pendingInvites.Find(x => x.publicId == _userProfile.PublicId) != null;

        bool isPlayerInYourClan = false;

        // Retrieve information about the local player and profile to determine which actions are available.
        if(App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null)
        {
            PlayerClanData.PlayerClan localPlayerClan = App.UserProfile.PlayerClan.Clan;

            //Check whether the local player is the owner. Who is the owner can do any actions
            isLocalPlayerOwner = localPlayerClan.ownerPublicID == App.UserProfile.PublicId;

            //Get the local player's level
            playerLevel = App.UserProfile.PlayerClan.GetPlayerLevel(App.UserProfile.PublicId);
            
            // Set whenever the viewed profile has any clan. Whether the player is actually in the
            // local clan only shows through the member lookup below, which alone fills
            // profilePlayerLevel.
            if (_userProfile.PlayerClan != null && _userProfile.PlayerClan.Clan != null)
            {
                isPlayerInYourClan = true;
                //Check whether the target player is the owner.
                isTargetPLayerOwner = localPlayerClan.ownerPublicID == _userProfile.PublicId;

                if (localPlayerClan.members != null)
                {
                    //Get profile player information
                    PlayerClanData.PlayerClan.Member member = localPlayerClan.members.Find(x => x.publicId == _userProfile.PublicId);
                    if (member != null)
                    {
                        //Get profile player's level
                        profilePlayerLevel = App.UserProfile.PlayerClan.GetPlayerLevel(member.publicId);

                        // Calculate the level difference between the local player and the target player
                        levelDifference = playerLevel - profilePlayerLevel;
                    }
                }
            }
        }

        if(_kickOut != null)
        {
            //Kick out is enabled if the local player is the owner of clan, 
            //or the owner and the target player aren't the same and the local player's level is higher than the target player's level.
            if (profilePlayerLevel < App.Clan.MinLevelToRemoveMember ||
                !isPlayerInYourClan ||
                ((levelDifference == -1 && !isLocalPlayerOwner) || isTargetPLayerOwner))
            {
                _kickOut.gameObject.SetActive(false);
            }
            else if (levelDifference >= App.Clan.MinLevelOffsetToRemoveMember || isLocalPlayerOwner) //IF the owner, don't check level
            {
                _kickOut.gameObject.SetActive(true);
            }
            else
            {
                _kickOut.gameObject.SetActive(false);
            }
        }

        if (_demote != null)
        {
            //Demote is enabled if the local player is the owner of clan, 
            //or the owner and the target player aren't the same and the local player's level is higher than the target player's level.
            //Only if the target player is senior
            if (profilePlayerLevel == -1 || !isPlayerInYourClan ||
                ((levelDifference == -1 && !isLocalPlayerOwner) || isTargetPLayerOwner ||
                 profilePlayerLevel < 2))
            {
                _demote.gameObject.SetActive(false);
            }
            else if (levelDifference >= App.Clan.MinLevelOffsetToDemoteMember || isLocalPlayerOwner) //IF the owner, don't check level
            {
                _demote.gameObject.SetActive(true);
            }
            else
            {
                _demote.gameObject.SetActive(false);
            }
        }

        if (_promote != null)
        {
            //Promote is enabled if the local player is the owner of clan, 
            //or the owner and the target player aren't the same and the local player's level is higher than the target player's level.
            //Only if the target player is junior
            if (profilePlayerLevel == -1 || !isPlayerInYourClan ||
                ((levelDifference == -1 && !isLocalPlayerOwner) || isTargetPLayerOwner ||
                 profilePlayerLevel > 3))
            {
                _promote.gameObject.SetActive(false);
            }
            else if (levelDifference >= App.Clan.MinLevelOffsetToPromoteMember || isLocalPlayerOwner) //IF the owner, don't check level
            {
                _promote.gameObject.SetActive(true);
            }
            else
            {
                _promote.gameObject.SetActive(false);
            }
        }

        if (_viewClan != null)
        {
            //Active if the profile player has a clan associated
            if(_userProfile.PlayerClan != null && _userProfile.PlayerClan.Clan != null)
            {
                //If the profile clan is the same as the local player's, it doesn't make any sense
                if (App.UserProfile.PlayerClan.Clan != null && App.UserProfile.PlayerClan.Clan.publicId == _userProfile.PlayerClan.Clan.publicId)
                {
                    _viewClan.gameObject.SetActive(false);
                }
                else
                {
                    _viewClan.gameObject.SetActive(true);
                }
            }
            else
            {
                _viewClan.gameObject.SetActive(false);
            }
        }

        if (_invite != null)
        {
            //Enable Invite if 
            //the player has enough level
            //the local player is the clan owner or has enough level to create invitation
            //the player isn't in your clan
            //the player isn't in your invitation list
            if(localPlayerLevelInClan >= App.Clan.MinLevelToJoinClan &&
               (playerLevel >= App.Clan.MinLevelToCreateInvitation || isLocalPlayerOwner) &&
               !hasPlayerInClanInvitation &&
               !isPlayerInYourClan)
            {
                _invite.gameObject.SetActive(true);
            }
            else
            {
                _invite.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Opens the legion window for the viewed profile's clan. It assumes that clan is not null.
    /// </summary>
    public void ShowLegionPopUp()
    {
        _legionWindow.Init(_userProfile.PlayerClan.Clan.publicId);
    }

    public void KickPlayer()
    {
        StartCoroutine(KickPlayerTask());
    }

    /// <summary>
    /// Sends the removal request for the stored profile and waits for it to finish. A faulted task
    /// leaves the window open and changes nothing.
    /// </summary>
    IEnumerator KickPlayerTask()
    {
        Framework.Task response = App.KickMember(App.UserProfile.PlayerClan.Clan.publicId, _userProfile.PublicId);
        yield return response;
        if (!response.IsFaulted)
        {
            // Refreshes the local clan data before going back, so the previous screen reflects the
            // new membership.
            App.UpdatePlayerClan();
            _screenManager.Back();
        }
    }

    public void PromotePlayer()
    {
        StartCoroutine(PromotePlayerTask());
    }

    IEnumerator PromotePlayerTask()
    {
        // The final argument chooses the direction: true promotes here, and DemotePlayerTask
        // passes false.
        Framework.Task response = App.PromoteOrDemoteMember(App.UserProfile.PlayerClan.Clan.publicId, _userProfile.PublicId, true);
        yield return response;
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
            _screenManager.Back();
        }
    }

    public void DemotePlayer()
    {
        StartCoroutine(DemotePlayerTask());
    }

    IEnumerator DemotePlayerTask()
    {
        // Same flow as promotion, but with false to lower the member's level by one step.
        Framework.Task response = App.PromoteOrDemoteMember(App.UserProfile.PlayerClan.Clan.publicId, _userProfile.PublicId, false);
        yield return response;
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
            _screenManager.Back();
        }
    }

    public void InvitePlayer()
    {
        StartCoroutine(InvitePlayerTask());
    }

    IEnumerator InvitePlayerTask()
    {
        // Invites the viewed player into the local player's clan. Refreshing afterwards lets
        // pending invites include them, which hides the invite button the next time SetButtons
        // runs.
        Framework.Task response = App.InviteForMembership(App.UserProfile.PlayerClan.Clan.publicId, _userProfile.PublicId);
        yield return response;
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
            _screenManager.Back();
        }
    }
    #endregion
}
