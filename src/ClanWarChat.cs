/*
 * Keeps a clan-war chat room in sync with the server and shows it in a scrollable list.
 * OnServerSyncDone reads the current clan war and profile. When the chat id or clan changes, it
 * disconnects, clears and reconnects to the room's topic on the chat controller. Live and history
 * messages pass through AddToList, which filters and caps the newest-first _messages list, while
 * _newMessagesCount tracks how many leading entries still lack UI items. UpdateUIList builds those
 * items, drops stale ones, keeps the scroll offset and then resets the count. SendMessage
 * publishes the local player's text with profile and clan details to the same topic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using GameScreen;

public class ClanWarChat : MonoBehaviour
{
    private ChatBlackList _blackList;
    /// <summary>
    /// Loaded in Awake. AddToList drops messages from banned requestors, and the same instance is
    /// handed to the report window.
    /// </summary>
    private PlayerBanList _banList;
    /// <summary>
    /// Number of leading _messages entries that have no UI item yet; UpdateUIList builds items for
    /// them and then sets it back to zero.
    /// </summary>
    private int _newMessagesCount;
    private int _newGlobalCountUnread;
    /// <summary>
    /// Running count of new messages added while the list is scrolled away; CountHiddenMessages
    /// adds to it or resets it.
    /// </summary>
    private int _newCountInvisible;
    [SerializeField]
    private ChatController _chatController;
    [SerializeField]
    private GameObject _connectingPanel;
    /// <summary>
    /// Cap on cached messages: AddToList trims the list back to this size, and the new-message
    /// counter is clamped to it.
    /// </summary>
    [SerializeField]
    private int _maxMessages;
    [SerializeField]
    private Window _messageWindow;
    [SerializeField]
    private GameObject _inputFieldPanel;
    [SerializeField]
    private RectTransform _messageItemsPanel;
    [SerializeField]
    private ScrollRect _scrollRect;
    [SerializeField]
    private GameObject _loadingProfilePanel;
    [SerializeField]
    private UserProfileWindow _profileWindow;
    [SerializeField]
    private ReportAbuseWindow _reportAbuseWindow;
    [SerializeField]
    private InputField _inputField;
    [SerializeField]
    private GameObject _messageItemClan;
    [SerializeField]
    private Text _newMessagesInChat;
    [SerializeField]
    private GameObject _newMessagesTopBar;
    [SerializeField]
    private LocalUserProfileWindow _localProfileWindow;
    [SerializeField]
    private UIScreen _localProfileScreen;
    /// <summary>
    /// Cached messages, newest first: live ones are inserted at index 0, and history is appended in
    /// descending timestamp order.
    /// </summary>
    private List<MessageItem.MessageInfo> _messages;
    /// <summary>
    /// Null while not connected; Connect and Disconnect use it as the connection flag.
    /// </summary>
    private string _chatId;
    private UniqueId _clanId;
    /// <summary>
    /// Built from _chatId on each read, so Disconnect must use it before clearing _chatId.
    /// </summary>
    private string ChatTopic
    {
        get { return "chat/battletanks/room/clanwar/" + _chatId; }
    }

    public void Connect(string chatId)
    {
        // A second Connect is ignored until Disconnect clears _chatId, so switching rooms needs
        // Disconnect first.
        if (_chatId != null)
        {
            return;
        }

        _chatId = chatId;
        _chatController.RegisterSubscription(ChatTopic, null);
        _chatController.SetOnMessageReceived(ChatTopic, AddMessage);
        _chatController.SetOnHistoryReceived(ChatTopic, HistoryReceived);
    }

    private void Disconnect()
    {
        if (_chatId == null)
        {
            return;
        }

        _chatController.UnsubscribeFromTopic(ChatTopic);
        _chatController.CleanListenersForTopic(ChatTopic);        
        // Clearing this last lets the two calls above still build the old topic, and lets Connect
        // run again.
        _chatId = null;
    }

    private void AddMessage(ChatController.ChatMessage message)
    {
        // Only accepted messages count as new; duplicate, future, banned and unmapped ones are
        // skipped.
        if (AddToList(_messages, message))
        {
            _newMessagesCount++;
        }

        // Keeps the count within 0 to _maxMessages, the most entries the list can hold.
        _newMessagesCount = Mathf.Clamp(_newMessagesCount, 0, _maxMessages);
        UpdateUIList();
        UpdateNewMessagesCounter();
    }

    private void HistoryReceived(List<ChatController.ChatMessage> messages)
    {
        // Newest first, so appending each one to the end keeps _messages ordered newest first.
        var orderedMessages = messages.OrderByDescending(m => m.Message.timestamp);
        foreach (var message in orderedMessages)
        {
            // A history message counts as new only while every cached entry is new. With an empty
            // list, the first add gives Count 1 == 0 + 1 and the second gives 2 == 1 + 1. If three
            // older messages were already cached, Count 4 != 1 and nothing is counted.
            if (AddToList(_messages, message, true) && _messages.Count == _newMessagesCount + 1)
            {
                _newMessagesCount++;
            }
        }

        _newMessagesCount = Mathf.Clamp(_newMessagesCount, 0, _maxMessages);
        UpdateUIList();
        UpdateNewMessagesCounter();
    }

    private bool AddToList(List<MessageItem.MessageInfo> messagesList, ChatController.ChatMessage message, bool toEnd = false)
    {
        if (messagesList.Find(x => x.messageId == message.Message.id) != null)
        {
            // ignore message that's already cached
            return false;
        }

        if (message.Message.timestamp > App.ServerTime)
        {
            // ignore messages from the future
            return false;
        }

        // Messages without a requestor are never filtered by the ban list.
        if (message.Message.requestor != null && _banList.IsBanned(message.Message.requestor.publicID))
        {
            return false;
        }

        var messageInfo = CreateMessageInfo(message.Message);
        if (messageInfo == null)
        {
            // ignore this message
            return false;
        }

        if (toEnd)
        {
            messagesList.Add(messageInfo);
        }
        else
        {
            messagesList.Insert(0, messageInfo);
        }

        // Trims the entry at the end of the list once the list exceeds _maxMessages; with toEnd,
        // that is the entry just appended.
        if (messagesList.Count > _maxMessages)
        {
            messagesList.RemoveAt(messagesList.Count - 1);
        }

        return true;
    }

    private MessageItem.MessageInfo CreateMessageInfo(ChatController.ChatMessageObject messageObject)
    {
        var messageInfo = new MessageItem.MessageInfo();
        // Sender details come from requestor, else from newOwner; with neither, name, flag, rank
        // and requestor id keep their defaults.
        if (messageObject.requestor != null)
        {
            messageInfo.flagID = messageObject.requestor.metadata.countryFlagId;
            messageInfo.playerName = messageObject.requestor.name;
            messageInfo.rankID = messageObject.requestor.metadata.rankId;
            messageInfo.requestorPublicID = messageObject.requestor.publicID;
        }
        else if (messageObject.newOwner != null)
        {
            messageInfo.flagID = messageObject.newOwner.metadata.countryFlagId;
            messageInfo.playerName = messageObject.newOwner.name;
            messageInfo.rankID = messageObject.newOwner.metadata.rankId;
            messageInfo.requestorPublicID = messageObject.newOwner.publicID;
        }

        messageInfo.type = messageObject.MsgType;
        // Falls back to UniqueId.Empty; AddNewUIMessages compares this id with the local player's
        // id.
        messageInfo.playerPublicID = messageObject.player != null ? messageObject.player.publicID: UniqueId.Empty;
        messageInfo.showDialog = false;
        messageInfo.messageId = messageObject.id;
        messageInfo.timestamp = messageObject.timestamp;
        messageInfo.message = messageObject.message;

        // Clan name, badge and id are filled only when the message carries a clan.
        if (messageObject.clan != null)
        {
            messageInfo.legionName = messageObject.clan.name;
            messageInfo.clanBadgeBackgroundID = messageObject.clan.metadata.icon.background;
            messageInfo.clanBadgePatternID = messageObject.clan.metadata.icon.pattern;
            messageInfo.clanID = messageObject.clan.publicID;
        }

        return messageInfo;
    }

    private void Awake()
    {
        // Created here rather than in Start, so the lists exist before any handler subscribed in
        // Start can run.
        _blackList = new ChatBlackList();
        _banList = new PlayerBanList();
        _banList.Load();
        _messages = new List<MessageItem.MessageInfo>();
    }

    private void Start()
    {
        App.ServerSyncDone += OnServerSyncDone;
        App.ClanWarUpdated += OnServerSyncDone;

        // If the profile is already loaded, sync once now instead of waiting for the next event.
        if (App.UserProfile != null)
        {
            OnServerSyncDone();
        }


        _chatController.MqttConnectionStateChanged += OnMqttConnectionStateChanged;

        // Opening the window refreshes and scrolls the list; closing it updates the counter and
        // saves prefs.
        _messageWindow.EventOnOpenTransitionFinished += InitActiveTab;
        _messageWindow.EventOnCloseTransitionFinished += DisableUIUpdate;
    }

    private void OnMqttConnectionStateChanged(MqttLib.MqttConnectionState state)
    {
        // Any state other than Connected shows the connecting panel and drops cached messages and
        // their UI items.
        _connectingPanel.SetActive(state != MqttLib.MqttConnectionState.Connected);
        if (state != MqttLib.MqttConnectionState.Connected)
        {
            ClearMessages();
        }
    }

    private void InitActiveTab(Window window)
    {
        SetChatActive();
    }

    private void CheckChatLocked()
    {
        // Without a profile, the input panel is hidden so nothing can be sent.
        bool chatLocked = App.UserProfile == null;

        _inputFieldPanel.SetActive(!chatLocked);
    }

    public void SetChatActive()
    {
        CheckChatLocked();
        UpdateUIList();
        UpdateNewMessagesCounter();
        ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        // In a ScrollRect, a vertical normalized position of 0 is the bottom of the content.
        _scrollRect.verticalNormalizedPosition = 0;
    }

    private void UpdateNewMessagesCounter()
    {
        CalculateUnread();
    }

    private void CalculateUnread()
    {
        // Copies the pending count; callers that run after UpdateUIList see it after it has been
        // reset to zero.
        _newGlobalCountUnread = _newMessagesCount;
    }

    private void UpdateUIList()
    {
        // With messages, stale UI items are removed, items for the first _newMessagesCount entries
        // are added and the scroll offset is kept; with none, every child is destroyed.
        if(_messages.Count > 0)
        {
            RemoveOldUIMessages(_messages, _messageItemsPanel);
            AddNewUIMessages(_messages, _messageItemsPanel, _newMessagesCount);
            CountHiddenMessages(_messageItemsPanel, _newMessagesCount, ref _newCountInvisible);
        }
        else
        {
            ClearUIMessages(_messageItemsPanel);
        }

        _scrollRect.content = _messageItemsPanel;
        // Reset so the same entries are not instantiated again on the next refresh.
        _newMessagesCount = 0;
    }

    private void ClearUIMessages(RectTransform messagePanel)
    {
        foreach (Transform message in messagePanel.transform)
        {
            // Destroy is deferred to the end of the frame, so the children stay in the transform
            // while it is being enumerated.
            GameObject.Destroy(message.gameObject);
        }
    }

    private void CountHiddenMessages(RectTransform messagePanel, int newMessages, ref int invisibleMessageCounter)
    {
        // Content moved more than 10 units means the view is away from its start, so new items are
        // counted as unseen and the content is shifted by their height; otherwise the count
        // clears.
        if(messagePanel.anchoredPosition.y > 10)
        {
            invisibleMessageCounter += newMessages;
            AdjustScroll(messagePanel, newMessages);
        }
        else
        {
            invisibleMessageCounter = 0;
        }
    }

    private void AdjustScroll(RectTransform messagePanel, int newMessages)
    {
        // Forces a layout pass so the new items' sizeDelta values are current before they are
        // summed.
        Canvas.ForceUpdateCanvases();

        var spacing = messagePanel.GetComponent<VerticalLayoutGroup>().spacing;
        var sizeAdjustment = 0.0f;

        // Sums height plus spacing of the first newMessages children; for example, two items of 80
        // with spacing 10 move the content by 180.
        for (var i = 0; i < newMessages; i++)
        {
            sizeAdjustment += messagePanel.transform.GetChild(i).GetComponent<RectTransform>().sizeDelta.y + spacing;
        }

        messagePanel.anchoredPosition = new Vector2(messagePanel.anchoredPosition.x, messagePanel.anchoredPosition.y + sizeAdjustment);
    }

    private void AddNewUIMessages(List<MessageItem.MessageInfo> messages, RectTransform messagePanel, int newMessages, bool hideClanInfo = false)
    {
        var resetScroll = false;

        // Walks from the oldest new entry (highest index) to the newest, and each one is appended
        // as the panel's last child.
        for (int i = newMessages - 1; i >= 0; i--)
        {
            var messageItem = GameObject.Instantiate(_messageItemClan).GetComponent<MessageItem>();

            messages[i].hideClanInfo = hideClanInfo;
            messageItem.SetUp(messages[i]);
            messageItem.transform.SetParent(messagePanel.transform);
            messageItem.transform.localScale = Vector3.one;
            messageItem.transform.localPosition = Vector3.zero;
            messageItem.gameObject.SetActive(true);
            // Item clicks open the sender's profile; report clicks open the abuse report window.
            messageItem.EventItemClicked += OpenProfileWindow;
            messageItem.EventReportClicked += OpenReportWindow;

            messageItem.GetComponent<VerticalLayoutGroup>().CalculateLayoutInputVertical();

            // If any new message has the local player's id, the list jumps to the end; this reads
            // App.UserProfile, so a profile must exist.
            resetScroll = resetScroll || messages[i].playerPublicID == App.UserProfile.PublicId;
        }

        if (resetScroll)
        {
            ScrollToEnd();
        }
    }

    private void RemoveOldUIMessages(List<MessageItem.MessageInfo> messages, RectTransform messagePanel)
    {
        // Walks backwards because DestroyImmediate removes the child at once, which shifts later
        // indices.
        for (var i = messagePanel.transform.childCount - 1; i >= 0; i--)
        {
            var message = messagePanel.transform.GetChild(i);
            var currMessageInfo = message.gameObject.GetComponent<MessageItem>().Info;
            // A UI item survives only if List.Contains still finds its Info, so trimmed or cleared
            // entries lose their items.
            if (!messages.Contains(currMessageInfo))
            {
                GameObject.DestroyImmediate(message.gameObject);
            }
        }
    }

    private void ClearMessages()
    {
        _messages.Clear();
        _newMessagesCount = 0;
        // Children are destroyed here; UpdateUIList then takes its empty branch and resets the
        // count.
        ClearUIMessages(_messageItemsPanel);
        UpdateUIList();
        UpdateNewMessagesCounter();        
    }

    private void OnServerSyncDone()
    {
        // With no profile, no clan war or no chat id, leave the room and empty the list.
        if (App.UserProfile == null || App.ClanWar == null || !App.ClanWar.chatId.HasValue)
        {
            Disconnect();
            ClearMessages();

            return;
        }

        // Removing first keeps a single handler on ClanChanged even though this runs on every
        // sync.
        App.UserProfile.ClanChanged -= OnServerSyncDone;
        App.UserProfile.ClanChanged += OnServerSyncDone;

        // Same chat id and same clan means the right room is already joined, so nothing is done.
        if (App.ClanWar.chatId.ToString() == _chatId && _clanId == App.UserProfile.ClanId)
        {
            return;
        }

        _clanId = App.UserProfile.ClanId;

        // Disconnect must come before Connect, which ignores calls while _chatId is set.
        Disconnect();
        ClearMessages();

        if (App.ClanWar.chatId.HasValue)
        {
            Connect(App.ClanWar.chatId.ToString());
        }
    }

    private void DisableUIUpdate(Window window)
    {
        UpdateNewMessagesCounter();
        // Writes pending PlayerPrefs to disk when the window closes.
        PlayerPrefs.Save();
    }

    public void SendMessage()
    {
        // Empty or whitespace-only input is not sent.
        if (string.IsNullOrEmpty(_inputField.text) || _inputField.text.Trim().Length == 0)
        {
            return;
        }

        ChatController.ChatMessageObject msg = new ChatController.ChatMessageObject();
        msg.type = (int)ChatController.ChatMessageType.Text;
        // The text is passed through the blacklist filter before publishing.
        msg.message = _blackList.Filter(_inputField.text);
        msg.requestor = new ChatController.ChatMessageObject.UserInfo();
        msg.requestor.metadata = new ChatController.ChatMessageObject.UserInfo.Metadata();
        msg.requestor.name = App.UserProfile.Nickname;
        msg.requestor.publicID = App.UserProfile.PublicId;
        msg.requestor.metadata.rankId = App.UserProfile.Rank.UniqueId;
        msg.requestor.metadata.countryFlagId = App.UserProfile.CountryFlag.UniqueId;
        msg.requestor.metadata.totalScore = App.UserProfile.Stats.Score;
        
        // Membership and ownership counts are 0 or 1 flags taken from the local clan state.
        msg.requestor.membershipCount = App.UserProfile.PlayerClan.Clan != null ? 1 : 0;
        msg.requestor.ownershipCount = App.UserProfile.PlayerClan.Clan != null && App.UserProfile.PlayerClan.Clan.ownerPublicID == App.UserProfile.PublicId ? 1 : 0;

        // Clan details are sent only when the player is in a clan; the application and auto-join
        // settings come from App.Clan.Types by clanType.
        if (App.UserProfile.PlayerClan.Clan != null)
        {
            msg.clan = new ChatController.ChatMessageObject.ClanInfo();
            msg.clan.name = App.UserProfile.PlayerClan.Clan.name;
            msg.clan.publicID = App.UserProfile.PlayerClan.Clan.publicId;
            msg.clan.membershipCount = App.UserProfile.PlayerClan.Clan.membershipCount;
            msg.clan.allowApplication = App.Clan.Types[App.UserProfile.PlayerClan.Clan.clanType].allowApplication;
            msg.clan.autoJoin = App.Clan.Types[App.UserProfile.PlayerClan.Clan.clanType].autoJoin;
            msg.clan.metadata = new ChatController.ChatMessageObject.ClanInfo.Metadata();
            msg.clan.metadata.icon = new ChatController.ChatMessageObject.ClanInfo.Metadata.Icon();
            msg.clan.metadata.icon.pattern = App.UserProfile.PlayerClan.Clan.pattern;
            msg.clan.metadata.icon.background = App.UserProfile.PlayerClan.Clan.background;
            msg.clan.metadata.minimumRank = App.UserProfile.PlayerClan.Clan.minimumRank;
        }

        // Published to the room topic, after which the input field is cleared.
        _chatController.PublishSomething(ChatTopic, msg);

        _inputField.text = string.Empty;
    }


    private void OnDestroy()
    {
        // App handlers are removed only while the App singleton is still valid.
        if (Framework.Singleton<App>.IsValid) 
        {
            App.ClanWarUpdated -= OnServerSyncDone;
            App.ServerSyncDone -= OnServerSyncDone;
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanChanged -= OnServerSyncDone;
            }
        }

        // Uses Unity's object null check, since the window may already be destroyed.
        if(_messageWindow)
        {
            _messageWindow.EventOnOpenTransitionFinished -= InitActiveTab;
            _messageWindow.EventOnCloseTransitionFinished -= DisableUIUpdate;
        }
    }

    #region User Profile

    private void OpenProfileWindow(UniqueId publicId)
    {
        // The loading panel stays up until the local profile screen is shown or the profile
        // coroutine ends.
        _loadingProfilePanel.SetActive(true);

        // if the message is yours, use the local profile
        if (publicId == App.UserProfile.PublicId)
        {
            var screenManager = Utils.FindTypeTag<ScreenManager>();
            screenManager.ShowScreen(_localProfileScreen);
            _localProfileWindow.ShowProfile();
            _loadingProfilePanel.SetActive(false);
        }
        else
        {
            StartCoroutine(ProfileWindow(publicId));
        }
    }

    private IEnumerator ProfileWindow(UniqueId publicId)
    {
        var profile = App.GetPublicUserProfile(publicId);

        // Waits for the profile request; on failure no window opens, but the loading panel is
        // still hidden.
        yield return profile;

        if (!profile.IsFaulted)
        {
            var result = profile.Result;
            var data   = result.Create(App.UserProfileData);

            _profileWindow.Setup(data);

            var screenManager = Utils.FindTypeTag<ScreenManager>();
            screenManager.AppendWindow(_profileWindow);
        }

        _loadingProfilePanel.SetActive(false);
    }

    private void OpenReportWindow(UniqueId playerId, string message)
    {
        // Receives the same _banList instance that AddToList checks.
        _reportAbuseWindow.Setup(playerId, message, _banList);

        var screenManager = Utils.FindTypeTag<ScreenManager>();
        screenManager.AppendWindow(_reportAbuseWindow);
    }

    #endregion
}
