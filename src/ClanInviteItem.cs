/*
 * A scroller cell for one clan invitation. Init shows the clan name and builds the badge from the
 * background and pattern ids, looked up in the app's badge tables. The accept, decline and view
 * buttons each raise their own event with the inviting clan's id. Each does nothing when no
 * listener is set.
 */
using System;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

public class ClanInviteItem : EnhancedScrollerCellView
{
    [SerializeField]
    private Text _clanName;
    [SerializeField]
    private BadgeItemUI _badge;

    private ClanInviteInfo _info;

    public Action<UniqueId> EventAcceptButtonPressed;
    public Action<UniqueId> EventDeclineButtonPressed;
    public Action<UniqueId> EventLegionButtonPressed;

    /// <summary>
    /// A plain data holder filled by the caller. Init keeps it, and the button handlers read clanId
    /// from it.
    /// </summary>
    public class ClanInviteInfo
    {
        public UniqueId clanId;
        public string name;
        public UniqueId pattern;
        public UniqueId background;
    }
    public void Init(ClanInviteInfo info)
    {
        _info = info;
        _clanName.text = _info.name;
        _badge.UpdateBadge(App.ClanBadgeBackgrounds.Get(_info.background), App.ClanBadgePatterns.Get(_info.pattern));
        Debug.Log("init");
    }
    
    public void AcceptButton()
    {
        if(EventAcceptButtonPressed != null)
            EventAcceptButtonPressed(_info.clanId);
    }
    public void DeclineButton()
    {
        if(EventDeclineButtonPressed != null)
            EventDeclineButtonPressed(_info.clanId);
    }
    public void ViewLegionButton()
    {
        if(EventLegionButtonPressed != null)
        {
            EventLegionButtonPressed(_info.clanId);
        }
    }
}
