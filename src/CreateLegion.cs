/*
 * Drives one form that both creates a clan and edits the player's current one. OnEnable picks the
 * mode from whether the profile has a clan and loads either defaults (first type, first rank,
 * first badge background and pattern) or the clan's saved values. Arrow buttons cycle type and
 * minimum rank with wrap-around, and the badge editor pushes picks back through UpdateBadgeItem.
 * SaveClan packs everything into ClanArguments and runs a create or update coroutine that shows a
 * loading overlay while the call is pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameScreen;
using static MetagameHandlerClient;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class CreateLegion : Window
{
    [SerializeField] private Text _windowTitle;
    [SerializeField] private Text _legionNameLabel;
    [SerializeField] private InputField _legionName;
    [SerializeField] private BadgeItemUI _badgeItem;
    [SerializeField] private Text _legionType;
    [SerializeField] private Text _minimumRankText;
    [SerializeField] private Image _minimumRankImage;
    [SerializeField] private Text _emptyNameWarning;
    [SerializeField] private GameObject _creatingClanLoading;
    [SerializeField] private EditClanBadge _editClanBadge;
    [SerializeField] private LocalUserProfileWindow _localUserWindow;
    [SerializeField] private InputField _descriptionText;
    [SerializeField] private LocalizationKey _createLegionString;
    [SerializeField] private LocalizationKey _editLegionString;

    private ClanData _clanData;
    private RankData _currentRankData;
    private int _currentType;
    private int _typesCount;

    private ClanBadgeBackgroundData _backgroundData;
    private ClanBadgePatternData _patternData;

    /// <summary>
    /// Last background and pattern resolved by UpdateBadgeItem.
    /// </summary>
    public ClanBadgeBackgroundData BackgroundData { get { return _backgroundData; } }
    public ClanBadgePatternData PatternData { get { return _patternData; } }

    void Start()
    {
        // The badge editor reports the chosen background and pattern ids through this event.
        _editClanBadge.EventBadgeUpdated += UpdateBadgeItem;
    }

    void OnEnable()
    {
        _clanData = App.Clan;
        
        _currentType = App.UserProfile.PlayerClan.Clan == null ? 0 : App.UserProfile.PlayerClan.Clan.clanType;
        UpdateTypeText();
        // The type count is cached here for the wrap-around in IncrementType and DecrementType.
        _typesCount = _clanData.Types.Count;

        _currentRankData = App.UserProfile.PlayerClan.Clan == null ? App.UserProfileData.Ranks[0] : App.Ranks.Get(App.UserProfile.PlayerClan.Clan.minimumRank);

        _backgroundData = App.UserProfile.PlayerClan.Clan == null ? App.ClanBadgeBackgrounds[0] : App.ClanBadgeBackgrounds.Get(App.UserProfile.PlayerClan.Clan.background);
        _patternData = App.UserProfile.PlayerClan.Clan == null ? App.ClanBadgePatterns[0] : App.ClanBadgePatterns.Get(App.UserProfile.PlayerClan.Clan.pattern);
        UpdateBadgeItem(_backgroundData.UniqueId, _patternData.UniqueId);

        _windowTitle.text = App.UserProfile.PlayerClan.Clan == null ? _createLegionString.GetLocalized() : _editLegionString.GetLocalized();

        _minimumRankText.text = _currentRankData.Abbreviation;
        _minimumRankImage.sprite = _currentRankData.Sprite;

        if (App.UserProfile.PlayerClan.Clan == null)
        {
            // Create mode shows an empty editable name field and hides the read-only label; edit
            // mode does the reverse, because SaveClan resends an existing clan's name unchanged.
            _legionNameLabel.gameObject.SetActive(false);
            _legionName.text = string.Empty;
            _descriptionText.text = string.Empty;
            _legionName.gameObject.SetActive(true);
            _emptyNameWarning.gameObject.SetActive(false);
        }
        else
        {
            _legionNameLabel.gameObject.SetActive(true);
            _legionNameLabel.text = App.UserProfile.PlayerClan.Clan.name;
            _descriptionText.text = App.UserProfile.PlayerClan.Clan.description;
            _legionName.gameObject.SetActive(false);
        }
    }

    private void UpdateBadgeItem(UniqueId backgroundId, UniqueId patternId)
    {
        _backgroundData = App.ClanBadgeBackgrounds.Get(backgroundId);
        _patternData = App.ClanBadgePatterns.Get(patternId);
        _badgeItem.UpdateBadge(_backgroundData, _patternData);
    }
 
    private void UpdateTypeText()
    {
        _legionType.text = _clanData.Types[_currentType].type;
    }

    private void UpdateMinimumRank()
    {
        _minimumRankImage.sprite = _currentRankData.Sprite;
        _minimumRankText.text = _currentRankData.Abbreviation;
    }

    public void IncrementType()
    {
        // Wraps both ways, e.g. with 3 types index 2 increments to 0 and index 0 decrements to 2.
        _currentType++;
        if (_currentType >= _typesCount)
        {
            _currentType = 0;
        }
        UpdateTypeText();
    }

    public void DecrementType()
    {
        _currentType--;
        if (_currentType < 0)
        {
            _currentType = _typesCount-1;
        }
        UpdateTypeText();
    }

    public void IncrementMinimumRank()
    {
        // When GetNext returns null the selection wraps to the first rank; DecrementMinimumRank
        // wraps from a null GetPrev to the last rank the same way.
        _currentRankData = App.Ranks.GetNext(_currentRankData) ?? App.UserProfileData.Ranks[0];
        UpdateMinimumRank();
    }

    public void DecrementMinimumRank()
    {
        _currentRankData = App.Ranks.GetPrev(_currentRankData) ?? App.UserProfileData.Ranks[App.UserProfileData.Ranks.Count - 1];
        UpdateMinimumRank();
    }

    public void SaveClan()
    {
        ClanArguments clanArguments = new ClanArguments();
        clanArguments.clanType = _currentType;
        // Badge ids are read from the badge widget, not from the cached BackgroundData and
        // PatternData.
        clanArguments.background = _badgeItem.BackgroundData.UniqueId;
        clanArguments.pattern = _badgeItem.PatternData.UniqueId;
        clanArguments.minimumRank = _currentRankData.UniqueId;
        clanArguments.description = _descriptionText.text;

        if (App.UserProfile.PlayerClan.Clan == null)    // Creating
        {
            clanArguments.name = _legionName.text;
            // Names need more than two characters after trimming, e.g. "ab" or "  ab  " fail and
            // show the warning, while "abc" passes.
            if (!string.IsNullOrEmpty(_legionName.text) && _legionName.text.Trim().Length > 2)
            {
                StartCoroutine(CreateClanTask(clanArguments));
            }
            else
            {
                _emptyNameWarning.gameObject.SetActive(true);
            }
        }
        else    // Editing
        {
            // Edits keep the clan's existing name and address it by its public id.
            clanArguments.name = App.UserProfile.PlayerClan.Clan.name;
            clanArguments.clanId = App.UserProfile.PlayerClan.Clan.publicId;
            StartCoroutine(UpdateClanTask(clanArguments));
        }
    }

    void Update()
    {
        // While the warning is visible, it is hidden again as soon as the typed name passes the
        // same rule SaveClan uses.
        if (_emptyNameWarning.gameObject.activeInHierarchy)
        {
            if (!string.IsNullOrEmpty(_legionName.text) && _legionName.text.Trim().Length > 2)
            {
                _emptyNameWarning.gameObject.SetActive(false);
            }
        }
    }

    private IEnumerator CreateClanTask(ClanArguments clanArguments)
    {
        _creatingClanLoading.SetActive(true);
        var response = App.CreateClan(clanArguments);
        yield return response;
        // On a faulted response the form stays open; the loading overlay is hidden in both cases.
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
            FindObjectOfType<ScreenManager>().Back();
        }
        _creatingClanLoading.SetActive(false);
    }

    private IEnumerator UpdateClanTask(ClanArguments clanArguments)
    {
        _creatingClanLoading.SetActive(true);
        var response = App.UpdateClan(clanArguments); 
        yield return response;
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
            FindObjectOfType<ScreenManager>().Back();
            // After an edit the clan war view is refreshed as well, which creation does not do.
            FindObjectOfType<ClanWarController>().UpdateClanWar();
        }
        _creatingClanLoading.SetActive(false);
    }
}
