/*
 * Keeps the top bar in step with the user profile: name, flag, currencies, rank score, level
 * progress and clan. It also sets the back and side-bar buttons, the offer and powerup alerts, and
 * the clan war lobby indicator. Start subscribes to server sync and registers profile events at
 * once if a profile already exists. RegisterEvents runs again on every sync. Most profile events
 * end in UpdateUser, which redraws the fields and then the clan section and notification badges.
 */
using Framework;
using GameScreen;
using HandlerResponses;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class TopBar : Window
{
    [SerializeField]
    private Image _flag = null;
    [SerializeField]
    private Image _badge = null;
    [SerializeField]
    private Text _userName = null;
    [SerializeField]
    private NumberCounter _softCurrencyLabel = null;
    [SerializeField]
    private NumberCounter _hardCurrencyLabel = null;
    [SerializeField]
    private Text _scoreLabel = null;
    [SerializeField]
    private Text _playerLevelLabel = null;
    [SerializeField]
    private Slider _levelSlider = null;
    [SerializeField]
    private GameObject _backButton = null;
    [SerializeField]
    private GameObject _sideBarButton = null;
    [SerializeField]
    private GameObject _sideBarNotificationIcon = null;
    [SerializeField]
    private BadgeItemUI _clanBadge = null;
    [SerializeField]
    private Text _clanName = null;

    [SerializeField]
    private SideBarWindow _sideBar = null;
    [SerializeField]
    private GameObject _newOfferAlert = null;
    [SerializeField]
    private GameObject _newPowerupsAlert = null;
    [SerializeField]
    private LocalizationKey _maxLocalizationKey = null;
    [SerializeField]
    private PackOfferPopUpWindow _packOfferPopUp = null;
    [SerializeField]
    private ScreenManager _screenManager = null;
    [SerializeField]
    private XmasEventWindow _xmasWindow = null;
    [SerializeField]
    private GameObject _lobbyIndicator = null;
    [SerializeField]
    private Text _lobbyStatus = null;
    /// <summary>
    /// Limits the pack offer popup to one attempt for each instance of this bar.
    /// </summary>
    private bool _showedOffer;
    /// <summary>
    /// Makes the offer reshow check in RegisterEvents run only on the first registration.
    /// </summary>
    private bool _checked = false;
    protected override void Awake()
    {
        base.Awake();
    }

    void Start()
    {
        App.ServerSyncDone += RegisterEvents;
        App.ClanWarUpdated += UpdateClanWarUI;
        if (App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    /// <summary>
    /// If the given screen is on top, an appended screen hides both buttons, a non-boot screen
    /// shows Back, and the boot screen shows the side bar. Otherwise the current top screen decides
    /// the same way. The buttons are set first because the alert checks below read whether the
    /// side-bar button is active.
    /// </summary>
    public void CheckBackActive(UIScreen screen)
    {
        if (screen == _screenManager.Top)
        {
            if (screen.IsAppended)
            {
                _backButton.SetActive(false);
                _sideBarButton.SetActive(false);
            }
            else if (screen != _screenManager.BootScreen)
            {
                _backButton.SetActive(true);
                _sideBarButton.SetActive(false);
            }
            else
            {
                _backButton.SetActive(false);
                _sideBarButton.SetActive(true);
            }
        }
        else if (!_screenManager.Top.IsAppended && _screenManager.Top != _screenManager.BootScreen)
        {
            _backButton.SetActive(true);
            _sideBarButton.SetActive(false);
        }
        else
        {
            _backButton.SetActive(false);
            _sideBarButton.SetActive(true);
        }

        HasNewOffer();
        PowerupShop shop = App.PowerupShopManager.PowerupShop;

        if(shop != null)
        {
            HasNewPowerups(shop);
        }

        UpdateClanWarUI();
    }

    private void UpdateClanWarUI()
    {
        bool hasClanWarLobby = (App.ClanWar != null) && App.ClanWar.IsInBattleLobby;

        _lobbyIndicator.SetActive(hasClanWarLobby);

        if (hasClanWarLobby)
        {
            // With minPlayersPerTeam = 5 and 7 players in the lobby, this shows "7/10", with "/10"
            // in grey.
            _lobbyStatus.text = string.Format(
                "{0}<color='#949494FF'>/{1}</color>",
                App.ClanWar.PlayersInLobby,
                2 * App.SyncBattleConfig.minPlayersPerTeam
            );
        }
    }

    private void CheckHasNotification()
    {
        bool hasMail = App.UserProfile.PlayerClan.HasPendingInvites;
        // The legion icon stays lit until the legion tutorial is done, once the level meets either
        // the join or the create threshold.
        bool hasLegionIcon = App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToJoinClan && !App.UserProfile.LegionTutorialDone;
        bool hasCreateLegionIcon = App.UserProfile.PlayerLevel.Level >= App.Clan.MinLevelToCreateClan && !App.UserProfile.LegionTutorialDone;

        _sideBar.MailBoxNotificationStatus(hasMail);
        _sideBar.LegionNotificationStatus(hasLegionIcon || hasCreateLegionIcon);

        _sideBarNotificationIcon.SetActive(hasMail || hasLegionIcon || hasCreateLegionIcon);
    }

    /// <summary>
    /// Called on every server sync. Each handler is removed before it is added, so repeated calls
    /// leave exactly one subscription per handler.
    /// </summary>
    private void RegisterEvents()
    {
        UpdateUser();
        AppRater.AskForRating( App.UserProfile.Stats.Battles );

        //Unsubscribe
        App.UserProfile.NicknameChanged            -= UpdateUserName;
        App.UserProfile.FlagChanged                -= UpdateUserFlag;
        App.UserProfile.HardCurrencyChanged        -= UpdateCurrency;
        App.UserProfile.SoftCurrencyChanged        -= UpdateCurrency;
        App.UserProfile.RankChanged                -= UpdateUserRank;
        App.UserProfile.RankChanged                -= HasNewOffer;
        App.UserProfile.PlayerLevelChanged         -= UpdateUserLevel;
        App.UserProfile.ClanUpdated                -= UpdateUserClan;
        App.UserProfile.LegionTutorialDoneChanged  -= CheckHasNotification;
        App.UserProfile.MedalsChanged              -= HasNewOffer;

        App.PowerupShopManager.OnShopUpdate -= HasNewPowerups;

        //Subscribe
        App.UserProfile.NicknameChanged            += UpdateUserName;
        App.UserProfile.FlagChanged                += UpdateUserFlag;
        App.UserProfile.HardCurrencyChanged        += UpdateCurrency;
        App.UserProfile.SoftCurrencyChanged        += UpdateCurrency;
        App.UserProfile.RankChanged                += UpdateUserRank;
        App.UserProfile.RankChanged                += HasNewOffer;
        App.UserProfile.PlayerLevelChanged         += UpdateUserLevel;
        App.UserProfile.ClanUpdated                += UpdateUserClan;
        App.UserProfile.LegionTutorialDoneChanged  += CheckHasNotification;
        App.UserProfile.MedalsChanged              += HasNewOffer;

        App.PowerupShopManager.OnShopUpdate        += HasNewPowerups;

        // Runs the offer reshow check and the first offer evaluation only once.
        if(!_checked)
        {
            App.OffersStats.CheckShouldReshowOffer();
            HasNewOffer();
            _checked = true;
        }
    }

    void OnDestroy()
    {
        // Skips unsubscribing when the app is no longer valid.
        if(App.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            App.ClanWarUpdated -= UpdateClanWarUI;
            if (App.UserProfile != null)
            {
                App.UserProfile.NicknameChanged -= UpdateUserName;
                App.UserProfile.FlagChanged -= UpdateUserFlag;
                App.UserProfile.HardCurrencyChanged -= UpdateCurrency;
                App.UserProfile.SoftCurrencyChanged -= UpdateCurrency;
                App.UserProfile.RankChanged -= UpdateUserRank;
                App.UserProfile.PlayerLevelChanged -= UpdateUserLevel;
                App.UserProfile.ClanUpdated -= UpdateUserClan;
                App.UserProfile.LegionTutorialDoneChanged -= CheckHasNotification;
                App.UserProfile.MedalsChanged -= HasNewOffer;
                App.UserProfile.RankChanged -= HasNewOffer;
                App.PowerupShopManager.OnShopUpdate -= HasNewPowerups;
            }
            
        }
    }

    private void UpdateCurrency()
    {
        UpdateUser();
    }

    public void UpdateUserName()
    {
        UpdateUser();
    }

    public void UpdateUserFlag()
    {
        UpdateUser();
    }

    public void UpdateUserRank()
    {
        UpdateUser();
    }

    public void UpdateUserLevel()
    {
        UpdateUser();

        CheckHasNotification();
    }

    private void UpdateUser()
    {
        _flag.sprite = App.UserProfile.CountryFlag.Sprite;
        _userName.text = App.UserProfile.Nickname;

        // The counters animate from the number currently shown in their labels to the new amount.
        // The label text is parsed as a decimal to get the starting value.
        _softCurrencyLabel.StartCounting((int)decimal.Parse(_softCurrencyLabel.Text.text), App.UserProfile.SoftCurrency);
        _hardCurrencyLabel.StartCounting((int)decimal.Parse(_hardCurrencyLabel.Text.text), App.UserProfile.HardCurrency);

        _badge.sprite = App.UserProfile.Rank.Sprite;
        string scoreText = string.Format("{0:N0}", MinifyLong(App.UserProfile.Stats.Score));
        // At the highest rank there is no next rank, so the localized max text replaces the next
        // score threshold.
        string scoreTotalText = string.Format("<color='#C58435FF'>/{0:N0}</color>", (App.Ranks.GetNext(App.UserProfile.Rank) != null ? MinifyLong(App.Ranks.GetNext(App.UserProfile.Rank).ScoreNeeded) : _maxLocalizationKey.GetLocalized()));
        _scoreLabel.text = scoreText + scoreTotalText;

        // The slider runs from the battles needed for the current level to those needed for the
        // next level. At the last level its maximum is int.MaxValue.
        _levelSlider.minValue = App.UserProfile.PlayerLevel.BattlesNeeded;
        _levelSlider.maxValue = App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel)            != null ? App.PlayerLevels.GetNext(App.UserProfile.PlayerLevel).BattlesNeeded : int.MaxValue;
        _levelSlider.value = App.UserProfile.Stats.Battles;
        _playerLevelLabel.text = App.UserProfile.PlayerLevel.Level.ToString();
        UpdateUserClan();
    }

    private void UpdateUserClan()
    {
        if (App.UserProfile.PlayerClan == null ||
            App.UserProfile.PlayerClan.Clan == null)
        {
                _clanName.gameObject.SetActive(false);
                _clanBadge.gameObject.SetActive(false);
        }
        else
        {
            _clanName.gameObject.SetActive(true);
            _clanBadge.gameObject.SetActive(true);
            _clanName.text = App.UserProfile.PlayerClan.Clan.name;
            _clanBadge.UpdateBadge(
                App.ClanBadgeBackgrounds.Get(App.UserProfile.PlayerClan.Clan.background),
                App.ClanBadgePatterns.Get(App.UserProfile.PlayerClan.Clan.pattern));
        }
        CheckHasNotification();
    }

    /// <summary>
    /// In an English culture, 99999 gives "99,999", 250000 gives "250K" and 150000000 gives "150M".
    /// Only int.MaxValue reaches the first branch, where it gives "2B".
    /// </summary>
    string MinifyLong(int value)
    {
        if (value >= int.MaxValue)
        {
            return ((int)(value / 1000000000)).ToString("#,0")+"B";
        }
        else if (value >= 100000000)
        {
            return ((int)(value / 1000000)).ToString("#,0")+"M";
        }
        else if (value >= 100000)
        {
            return ((int)(value / 1000)).ToString("#,0")+"K";
        }
        else
        {
            return value.ToString("#,0");
        }
    }

    public void ShowEnergyPopUp(OutOfEnergy energyWindow)
    {
        // Set before the window is appended.
        energyWindow.OneBar = true;
        _screenManager.AppendWindow(energyWindow);
    }

    private void HasNewPowerups(PowerupShop shop)
    {
        if(!App.IsValid || App.UserProfile == null)
            return;

        // The powerup alert is hidden while the offer alert is showing, so HasNewOffer must run
        // before this for the check to see the current offer state, as CheckBackActive arranges.
        _newPowerupsAlert.SetActive(shop.isNew && _sideBarButton.activeInHierarchy && App.UserProfile.Stats.Battles > 5 && !_newOfferAlert.activeInHierarchy);
    }

    public void HasNewOffer()
    {
        List<PackItemData.Item> itemsInOffer;

        // Also fills itemsInOffer with the packs in the offer.
        bool hasNewOffer = PackagesWindow.CheckNewOffer(out itemsInOffer);

        _newOfferAlert.SetActive(hasNewOffer && _sideBarButton.activeInHierarchy && App.UserProfile.Stats.Battles > 5);

        if(itemsInOffer != null && itemsInOffer.Count > 0)
        {
            if (App.UserProfile.Stats.Battles > 5)
            {

                if (!_showedOffer)
                {
                    _showedOffer = true;

                    // Picks the offered pack with the lowest unlock rank for the popup.
                    PackItemData.Item itemInOffer = itemsInOffer.OrderBy((x) => { return x.Data.UnlockedRank; }).First();

                    // Skipped if this pack was already recorded as popped up, or while the
                    // Christmas window is open or has a pending reward.
                    if (!App.OffersStats.PackPopUp(itemInOffer.Data) && !_xmasWindow.Active && _xmasWindow.XmasReward == null)
                    {
                        _screenManager.AppendWindow(_packOfferPopUp);
                        _packOfferPopUp.Init(itemInOffer);

                        // Marks every pack in the offer as popped up and sets its shown count to
                        // 1, not only the pack in the popup.
                        foreach (PackItemData.Item item in itemsInOffer)
                        {
                            App.OffersStats.SetPackPopUp(item.Data, true);
                            App.OffersStats.SetTimesShown(item.Data, 1);
                        }
                    }
                }
            }
        }
    }
}
