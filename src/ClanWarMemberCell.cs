/*
 * Scroller cell for one row of the clan war ranking: a member's name, contribution, rank and clan
 * badge, with markers for zero contribution or a timeout. A cell that never receives data shows
 * localized column headers instead. ShowProfile passes the member's id to whatever subscribed to
 * EventItemClicked.
 */
using EnhancedUI.EnhancedScroller;
using System;
using UnityEngine;
using UnityEngine.UI;

public class ClanWarMemberCell : EnhancedScrollerCellView
{
    [SerializeField]
    private Text _name;

    [SerializeField]
    private Text _score;

    [SerializeField]
    private Text _id;

    [SerializeField]
    private Text _clanName;

    [SerializeField]
    private GameObject _lowContributionIndicator;

    [SerializeField]
    private GameObject _timeoutIndicator;

    [SerializeField]
    private BadgeItemUI _clanBadge;

    [SerializeField]
    private Color _selfColor;

    [SerializeField]
    private Color _othersColor;

    [SerializeField]
    private Text _waitingForNextWarLabel;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _playersKey;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _killsKey;

    /// <summary>
    /// Raised by ShowProfile with the member's public id. The screen that recycles cells removes
    /// and re-adds its handler, so each cell holds it only once.
    /// </summary>
    public System.Action<UniqueId> EventItemClicked;

    /// <summary>
    /// Pairs a contribution record with its clan's badge and name, because rows from both clans
    /// share one list.
    /// </summary>
    public class ClanWarMemberEntry
    {
        public HandlerResponses.ClanWrapper.ClanWarContribution member;
        public UniqueId clanBadgeBg;
        public UniqueId clanBadgePattern;
        public string clanName;

        public ClanWarMemberEntry(HandlerResponses.ClanWrapper.ClanWarContribution _member, UniqueId _clanBadgeBg,
            UniqueId _clanBadgePattern, string _clanName)
        {
            member = _member;
            clanBadgeBg = _clanBadgeBg;
            clanBadgePattern = _clanBadgePattern;
            clanName = _clanName;
        }
    }

    private bool _wasSetUp;

    private ClanWarMemberEntry _entry;

    /// <summary>
    /// When Setup runs on the frame the cell is created, Start comes later. The flag stops the
    /// header text from overwriting member data.
    /// </summary>
    private void Start()
    {
        if(!_wasSetUp)
        {
            _name.text = _playersKey.GetLocalized();
            _score.text = _killsKey.GetLocalized();
        }
    }

    public void Setup(ClanWarMemberEntry memberEntry, int index)
    {
        _entry = memberEntry;
        _wasSetUp = true;

        // The player's own row is tinted with a separate color.
        bool self = memberEntry.member.publicId == App.UserProfile.PublicId;

        _name.color = self ? _selfColor : _othersColor;
        _name.text = memberEntry.member.name;
        _score.text = memberEntry.member.contribution.ToString();
        _clanName.text = memberEntry.clanName;

        // A timed-out member shows the timeout marker and the waiting label in place of a score.
        // The low-contribution marker is only for active members with a contribution of zero or
        // less.
        _lowContributionIndicator.SetActive(memberEntry.member.contribution <= 0 && !memberEntry.member.timeout);
        _timeoutIndicator.SetActive(memberEntry.member.timeout);

        _score.gameObject.SetActive(!memberEntry.member.timeout);
        _waitingForNextWarLabel.gameObject.SetActive(memberEntry.member.timeout);

        // The index is the 1-based rank given by the caller.
        _id.text = index.ToString();

        _clanBadge.UpdateBadge(App.ClanBadgeBackgrounds.Get(memberEntry.clanBadgeBg),
            App.ClanBadgePatterns.Get(memberEntry.clanBadgePattern));
    }

    public void ShowProfile() 
    {
        if (EventItemClicked != null)
        {
            EventItemClicked(_entry.member.publicId);
        }
    }
}
