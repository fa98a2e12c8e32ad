/*
 * Pop-up where a clan member opts in or out of the next clan war. Setup reads the player's clan,
 * participation flag and leave penalty from App, plus the last entry of the war chest reward
 * table. Setup runs again whenever a sync, a participation change or a clan update event fires.
 * Update counts down to the next war start and leaves the screen once that time passes. Pressing
 * join toggles participation on the server, then reports the result to analytics and messaging.
 * For a clan level below 4 it fades in a short warning instead.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarJoinPopUp : GameScreen.Window
{
    [SerializeField]
    private Text _remainingTimeLabel;

    [SerializeField]
    private BadgeItemUI _clanBadge;

    [SerializeField]
    private Text _clanNameLabel;

    [SerializeField]
    private Button _joinButton;

    [SerializeField]
    private Toggle _joinToggle;

    [SerializeField]
    private Text _leavePenaltyLabel;

    [SerializeField]
    private Color _enabledColor;

    [SerializeField]
    private Color _disabledColor;

    [SerializeField]
    private ClanWarChestDetails _bigChest;

    [SerializeField]
    private ClanWarChestDetails _smallChest;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _leavePenaltyKey;

    [SerializeField]
    private Text _insufficientRankLabel;

    [SerializeField]
    private MessagesController _messagesController;

    /// <summary>
    /// True while the warning fade runs, so repeated presses don't start overlapping fades.
    /// </summary>
    bool _animatingRankLabel;

    /// <summary>
    /// Start time of the next war, taken in Setup. It stays null until Setup has run with a clan,
    /// and while it is null Update does nothing.
    /// </summary>
    DateTime? _warStartingDate;

    public void Setup()
    {
        // With no clan it returns before touching any label, so the window keeps what it showed
        // before.
        if (App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
            return;

        _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(App.UserProfile.PlayerClan.Clan.background),
            App.ClanBadgePatterns.Get(App.UserProfile.PlayerClan.Clan.pattern));
        _warStartingDate = App.ClanWarDate.nextClanWarStartingDate;
        _clanNameLabel.text = App.UserProfile.PlayerClan.Clan.name.ToUpper();
        SetParticipationState(App.ClanWarParticipation);
        _leavePenaltyLabel.text = _leavePenaltyKey.GetLocalized(App.LeaveClanWarPenalty.ToString());

        // Both chests come from the last entry of the reward table, and that entry's level is used
        // in their titles.
        HandlerResponses.Metagame.ClanWarChestReward lastReward = App.ClanWarChestRewards[App.ClanWarChestRewards.Length - 1];

        _bigChest.Setup(App.Chests.Get(lastReward.bigChestId), lastReward.level);
        _smallChest.Setup(App.Chests.Get(lastReward.smallChestId), lastReward.level);
    }

    // Use this for initialization
    void Start()
    {
        // Setup needs a profile, so the first fill happens here only if one exists. Later fills
        // come from the events subscribed below.
        if (App.UserProfile != null)
            Setup();
        App.ServerSyncDone += Setup;
        App.ClanWarParticipationUpdated += Setup;
        // Clan updates are only available once a profile has been loaded.
        if (App.UserProfile != null)
            App.UserProfile.ClanUpdated += Setup;
    }

    void OnEnable()
    {
        // Deactivating the object stops coroutines, which can leave the flag set and the label
        // part-visible. Both are reset here each time the window opens.
        _insufficientRankLabel.color = new Color(1f, 1f, 1f, 0f);
        _animatingRankLabel = false;
    }

    void OnDestroy()
    {
        if(Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= Setup;
            if (App.UserProfile != null)
                App.UserProfile.ClanUpdated -= Setup;
            App.ClanWarParticipationUpdated -= Setup;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (!_warStartingDate.HasValue)
            return;

        // E.g. a start 90 minutes after server time gives a 1:30:00 span to format. At zero or
        // below, the war has started.
        TimeSpan? remainingTime = _warStartingDate - App.ServerTime;

        if (remainingTime.HasValue && remainingTime.Value > TimeSpan.Zero)
        {
            _remainingTimeLabel.text = Utils.FormatTimeSpanShorter(remainingTime.Value);
        }
        else
        {
            _remainingTimeLabel.text = string.Empty;
            // Leaves the pop-up once the countdown ends. This runs every frame until the screen is
            // gone.
            FindObjectOfType<GameScreen.ScreenManager>().Back();
        }
    }

    /// <summary>
    /// The penalty note shows only when not participating. The toggle and the button tint follow
    /// the flag.
    /// </summary>
    private void SetParticipationState(bool participate)
    {
        _leavePenaltyLabel.gameObject.SetActive(!participate);
        _joinToggle.isOn = participate;
        _joinButton.GetComponent<Image>().color = participate ? _enabledColor : _disabledColor;
    }

    public void PressedJoin()
    {
        // Only a player whose level in the clan is at least 4 may change participation.
        bool canParticipate = App.UserProfile.PlayerClan.GetPlayerLevel(App.UserProfile.PublicId) >= 4;

        if (canParticipate)
        {
            StartCoroutine(SetClanWarParticipationInternal());
        }
        else
        {
            StartCoroutine(ShowInsufficientRankLabel());
        }
    }

    /// <summary>
    /// Fades the warning in over 0.2s, holds it for 0.5s, then fades it out over 0.5s. Elapsed time
    /// adds up per frame through Time.deltaTime. Mathf.Lerp clamps t, so a final frame that
    /// overshoots still ends at exactly 1 or 0.
    /// </summary>
    IEnumerator ShowInsufficientRankLabel()
    {
        if (_animatingRankLabel)
            yield break;

        _animatingRankLabel = true;
        float fadeInDuration = 0.2f;
        float upDuration = 0.5f;
        float fadeOutDuration = 0.5f;

        float alpha = 0f;
        float dt = 0f;

        while (dt < fadeInDuration)
        {
            dt += Time.deltaTime;

            alpha = Mathf.Lerp(0f, 1f, dt / fadeInDuration);

            _insufficientRankLabel.color = new Color(1f, 1f, 1f, alpha);
            yield return new WaitForEndOfFrame();
        }

        dt = 0f;

        while (dt < upDuration)
        {
            dt += Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }

        dt = 0f;

        while (dt < fadeOutDuration)
        {
            dt += Time.deltaTime;

            alpha = Mathf.Lerp(1f, 0f, dt / fadeOutDuration);

            _insufficientRankLabel.color = new Color(1f, 1f, 1f, alpha);
            yield return new WaitForEndOfFrame();
        }

        _animatingRankLabel = false;
    }

    private IEnumerator SetClanWarParticipationInternal()
    {
        // Sends the opposite of the current flag, so each press toggles participation.
        Framework.Task<HandlerResponses.ClanWrapper.SetClanWarParticipationResponse> response = App.SetClanWarParticipation(
                                                                        App.UserProfile.PlayerClan.Clan.publicId,
                                                                        !App.ClanWarParticipation);

        yield return response;

        HandlerResponses.ClanWrapper.SetClanWarParticipationResponse result = response.Result;

        if (response.IsFaulted || result == null)
        {
            Debug.LogError("Set Clan war participation failed");
            yield break;
        }

        // Stores the flag the server returned, not the one requested.
        App.ClanWarParticipation = result.participating;

        Analytics.SetClanWarParticipation(result.participating);
        _messagesController.SendClanWarStateUpdateMessage(result.participating);
    }
}
