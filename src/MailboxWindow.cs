/*
 * Drives a mailbox window whose two tabs, pending clan invites and news announcements, share one
 * EnhancedScroller. The window is the scroller's delegate, so each callback branches on
 * _currentTab to count, size and build cells from either the invite list or the announcement
 * controller. The invite list is rebuilt from the user profile's pending invites. The accept and
 * decline buttons on each cell start server calls that end by asking the app to refresh the
 * player's clan. The ClanUpdated and ClanChanged handlers then redraw the list or leave the
 * window. SetInitialTab must be called before Start to choose the opening tab.
 */
using UnityEngine;
using UnityEngine.UI;
using GameScreen;
using BRIBEVEL;
using System;
using System.Collections;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine.EventSystems;

public class MailboxWindow : Window, IEnhancedScrollerDelegate
{
    public enum Tab
    {
        Invites,
        News
    }

    #region Mark References

    [SerializeField]
    EnhancedScroller _clanInvitesScroller;
    /// <summary>
    /// Template handed to the scroller's pool; its RectTransform height is the fixed height of
    /// every invite row.
    /// </summary>
    [SerializeField]
    ClanInviteItem _clanInviteItem;
    [SerializeField]
    LegionWindow _legionWindow;
    [SerializeField]
    GameObject _loadingIcon;
    [SerializeField]
    ScreenManager _screenManager;
    [SerializeField]
    LocalUserProfileWindow _localUserProfileWindow;
    [SerializeField]
    UIScreen _userScreen;
    [SerializeField]
    Button _clanInivtesOff, _whatsNewOff;
    [SerializeField]
    GameObject _inviteNotification;
    [SerializeField]
    AnnouncementItem _announcementItem;
    [SerializeField]
    AnnouncementController _announcementController;
    #endregion

    #region Private

    RectTransform _clanInviteItemRect;
    RectTransform _announcementItemRect;
    List<ClanInviteItem.ClanInviteInfo> _clanInviteInfos;

    /// <summary>
    /// Read only in Start; later tab switches go through ShowClanInvites and ShowWhatsNew.
    /// </summary>
    Tab _initialTab;

    Tab _currentTab;

    bool ready;
    #endregion

    #region Public

    public void SetInitialTab(Tab initial)
    {
        _initialTab = initial;
    }
    #endregion


    void Start()
    {
        _clanInviteItemRect = _clanInviteItem.GetComponent<RectTransform>();
        _announcementItemRect = _announcementItem.GetComponent<RectTransform>();

        _clanInvitesScroller.Delegate = this;

        // A synthetic pointer event makes the chosen tab button run its click handlers as if
        // tapped, before that tab's content is loaded.
        PointerEventData pointerEventData = new PointerEventData(EventSystem.current);

        _currentTab = _initialTab;

        // Set before the first tab is shown; until then UpdateInvitesList and ShowWhatsNew return
        // early, so calls that come from OnEnable before Start do nothing.
        ready = true;

        if (_initialTab == Tab.News)
        {
            ExecuteEvents.Execute(_whatsNewOff.gameObject, pointerEventData, ExecuteEvents.pointerClickHandler);
            ShowWhatsNew();
        }
        else
        {
            ExecuteEvents.Execute(_clanInivtesOff.gameObject, pointerEventData, ExecuteEvents.pointerClickHandler);
            ShowClanInvites();
        }
    }

    void RegisterEvents()
    {
        // Removing before adding keeps exactly one subscription, since both OnEnable and
        // ServerSyncDone can call this. The final call asks the app to refresh the player's clan
        // data.
        App.UserProfile.ClanChanged -= PlayerClanChanged;
        App.UserProfile.ClanChanged += PlayerClanChanged;
        App.UserProfile.ClanUpdated -= PlayerClanUpdated;
        App.UserProfile.ClanUpdated += PlayerClanUpdated;
        App.UpdatePlayerClan();
    }

    void OnEnable()
    {
        // If no profile is loaded yet, registration waits for the next server sync; if one exists,
        // events are registered now as well.
        App.ServerSyncDone += RegisterEvents;

        if (App.UserProfile != null)
        {
            RegisterEvents();
        }

        if (_currentTab == Tab.Invites)
        {
            UpdateInvitesList();
        }
    }

    void OnDisable()
    {
        // Handlers are removed only while the app is valid and a profile exists; otherwise nothing
        // is unsubscribed.
        if (App.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanChanged -= PlayerClanChanged;
                App.UserProfile.ClanUpdated -= PlayerClanUpdated;
            }
        }
    }

    public void ShowClanInvites()
    {
        _currentTab = Tab.Invites;
        UpdateInvitesList();
    }

    public void ShowWhatsNew()
    {
        _currentTab = Tab.News;

        if(!ready)
        {
            return;
        }
        _clanInvitesScroller.ReloadData();
    }

    void UpdateInvitesList()
    {
        if (!ready)
        {
            return;
        }

        // The list is replaced rather than appended to, so invites no longer pending drop out.
        // Without player clan data the list stays empty and the scroller is not reloaded.
        _clanInviteInfos = new List<ClanInviteItem.ClanInviteInfo>();
        if (App.UserProfile.PlayerClan != null)
        {
            UpdateNotificationIcon();

            foreach (PlayerClanData.PlayerClans pendingInvite in App.UserProfile.PlayerClan.PendingInvites)
            {
                ClanInviteItem.ClanInviteInfo clanInfo = new ClanInviteItem.ClanInviteInfo();
                clanInfo.background = pendingInvite.background;
                clanInfo.pattern = pendingInvite.pattern;
                clanInfo.name = pendingInvite.name;
                clanInfo.clanId = pendingInvite.publicId;
                _clanInviteInfos.Add(clanInfo);
                Debug.Log(clanInfo.name);
            }
            _clanInvitesScroller.ReloadData();
        }
    }

    public int GetNumberOfCells(EnhancedScroller scroller)
    {
        // Invite rows exist only when the invites scroller asks after the list has been built;
        // every other invites case gives zero cells.
        if (_currentTab == Tab.Invites)
        {
            if (scroller == _clanInvitesScroller && _clanInviteInfos != null)
            {
                return _clanInviteInfos.Count;
            }
        }
        else
        {
            return _announcementController.GetAnnouncements().Count;
        }

        return 0;
    }


    public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
    {
        if (_currentTab == Tab.Invites)
        {
            if (scroller == _clanInvitesScroller && _clanInviteInfos != null)
            {
                return _clanInviteItemRect.rect.height;
            }
        }
        else
        {
            // The 48 subtracted and added cancel, so a news row is the template height plus 0.463
            // per character. A 200 high template with 100 characters gives 152 + 94.3 = 246.3.
            int length = _announcementController.GetAnnouncements()[dataIndex].GetContent().Length;

            int height = 48;

            float contentHeight = _announcementItemRect.rect.height - height;
            float messageHeight = (0.463f * length) + height;

            float totalHeight = contentHeight + messageHeight;

            return totalHeight;
        }

        return 0f;
    }

    public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
    {
        if (_currentTab == Tab.Invites)
        {
            if (scroller == _clanInvitesScroller && _clanInviteInfos != null)
            {
                // Pooled cells may be recycled, so handlers are removed before being added again,
                // leaving one subscription per cell and no double firing.
                ClanInviteItem cellView = scroller.GetCellView(_clanInviteItem) as ClanInviteItem;
                cellView.Init(_clanInviteInfos[dataIndex]);
                cellView.gameObject.SetActive(true);

                cellView.EventAcceptButtonPressed -= AcceptButtonPressed;
                cellView.EventDeclineButtonPressed -= DeclineButtonPressed;
                cellView.EventLegionButtonPressed -= LegionButtonPressed;

                cellView.EventAcceptButtonPressed += AcceptButtonPressed;
                cellView.EventDeclineButtonPressed += DeclineButtonPressed;
                cellView.EventLegionButtonPressed += LegionButtonPressed;

                return cellView;
            }
        }
        else
        {
            AnnouncementItem cellView = scroller.GetCellView(_announcementItem) as AnnouncementItem;
            cellView.Setup(_announcementController.GetAnnouncements()[dataIndex]);
            cellView.gameObject.SetActive(true);
            return cellView;
        }

        return null;
    }

    void AcceptButtonPressed(UniqueId clanId)
    {
        StartCoroutine(ApproveMembershIpinvitation(clanId));
    }

    /// <summary>
    /// The loading icon stays up while the server call runs; only a successful reply triggers a
    /// clan refresh.
    /// </summary>
    IEnumerator ApproveMembershIpinvitation(UniqueId clanId)
    {
        _loadingIcon.gameObject.SetActive(true);
        Framework.Task response = App.ApproveOrDenyMembershipInvitation(clanId, true);
        yield return response;
        _loadingIcon.gameObject.SetActive(false);
        if (!response.IsFaulted)
        {
            App.UpdatePlayerClan();
        }
    }

    void DeclineButtonPressed(UniqueId clanId)
    {
        StartCoroutine(DenyMembershipInvitation(clanId));
    }

    IEnumerator DenyMembershipInvitation(UniqueId clanId)
    {
        _loadingIcon.gameObject.SetActive(true);
        Framework.Task response = App.ApproveOrDenyMembershipInvitation(clanId, false);
        yield return response;
        if (!response.IsFaulted)
        {
            // Removing the invite locally and reloading hides the row at once, before refreshed
            // clan data arrives. A faulted call leaves the list unchanged.
            _clanInviteInfos.Remove(_clanInviteInfos.Find(x => x.clanId == clanId));
            _clanInvitesScroller.ReloadData();
            App.UpdatePlayerClan();
        }
        _loadingIcon.gameObject.SetActive(false);
    }

    void LegionButtonPressed(UniqueId clanId)
    {
        // Leaves the mailbox and opens the legion window for the tapped invite's clan.
        _screenManager.Back();
        _screenManager.AppendWindow(_legionWindow);
        _legionWindow.Init(clanId);
    }

    void PlayerClanUpdated()
    {
        if (_currentTab == Tab.Invites)
        {
            UpdateInvitesList();
        }

        UpdateNotificationIcon();
    }

    void PlayerClanChanged()
    {
        // With a clan, as after accepting an invite, the player goes to the user screen's legion
        // view; without one this window returns to the invites tab.
        if (App.UserProfile.PlayerClan.Clan != null)
        {
            _screenManager.Back();
            _screenManager.ShowScreen(_userScreen);
            _localUserProfileWindow.ShowLegion();
        }
        else
        {
            ShowClanInvites();
        }
    }

    void UpdateNotificationIcon()
    {
        // The badge shows only when clan data exists and holds at least one pending invite.
        _inviteNotification.SetActive(App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.PendingInvites.Count > 0);
    }
}
