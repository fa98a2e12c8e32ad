/*
 * Renders one chat message row and reports the player's actions on it. SetUp stores a MessageInfo
 * and calls Init, which draws the name, text, time, flag, rank, clan details and buttons. While
 * the row is enabled, Init also reruns on each ClanUpdated event, so the parts that depend on
 * membership stay current. The click, yes, no and report methods raise the public events with
 * either the requestor's id or the row itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL;

public class MessageItem : MonoBehaviour
{
    #region Mark References
    [SerializeField]
    Text _name;
    [SerializeField]
    Text _date;
    [SerializeField]
    Text _clanName;
    [SerializeField]
    Text _message;
    [SerializeField]
    Image _flag;
    [SerializeField]
    Image _rank;
    [SerializeField]
    GameObject _askToJoinPanel;
    [SerializeField]
    BadgeItemUI _badgeItemUI;
    [SerializeField]
    Button _dialogYesButton;
    [SerializeField]
    Button _dialogNoButton;
    [SerializeField]
    Text _inClanLevel;
    [SerializeField]
    Image _titleBg;
    [SerializeField]
    GameObject _reportButton;
    /// <summary>
    /// The fields under NON_DATA only steer how Init lays out the row.
    /// </summary>
    public class MessageInfo
    {
        #region DATA
        public UniqueId messageId;
        public DateTime timestamp;

        public string playerName;
        public UniqueId requestorPublicID;
        public UniqueId playerPublicID;
        public UniqueId flagID;
        public UniqueId rankID;

        public string legionName;
        public UniqueId clanID;
        public UniqueId clanBadgePatternID;
        public UniqueId clanBadgeBackgroundID;

        public string message; // message is required
        public ChatController.ChatMessageObject.ChatMessageType type;
        #endregion DATA

        #region NON_DATA
        public bool showDialog;
        public bool hideClanInfo;
        #endregion NON_DATA
    }
    #endregion

    #region Private
    MessageInfo _messageInfo;

    const int _maxLength = 140;
    #endregion

    #region Public

    public System.Action<UniqueId> EventItemClicked;
    public System.Action<MessageItem> EventYesClicked;
    public System.Action<MessageItem> EventNoClicked;
    public System.Action<UniqueId, string> EventReportClicked;
    [SerializeField]
    Color _playerMessageColor = Color.white;

    public MessageInfo Info { get { return _messageInfo; } }
    #endregion

    #region OVERRIDES

    void OnEnable()
    {
        // The subscription lasts while the row is enabled; OnDisable removes it only if the app
        // and profile still exist.
        App.UserProfile.ClanUpdated += Init;
    }

    void OnDisable()
    {
        if (App.IsValid)
        {
            if (App.UserProfile != null)
            {
                App.UserProfile.ClanUpdated -= Init;
            }
        }
    }
    #endregion

    #region Private

    void Init()
    {
        // Newlines are stripped and the text is cut to 140 characters, so a 200-character message
        // keeps its first 140. These edits change the shared MessageInfo object itself, so
        // rerunning Init on it gives the same result.
        _messageInfo.playerName = _messageInfo.playerName.Replace("\n", string.Empty);
        _messageInfo.message = _messageInfo.message.Replace("\n", string.Empty);

        if (_messageInfo.message.Length > _maxLength)
        {
            _messageInfo.message = _messageInfo.message.Substring(0, _maxLength);
        }

        _name.text = _messageInfo.playerName;
        _message.text = _messageInfo.message;

        if (_date)
        {
            string dateFormat = "HH:mm";
            // Are we posting today?
            if (App.ServerTime.Date != _messageInfo.timestamp.Date)
            {
                // Messages from today show the time, such as 14:05. Older ones show month first,
                // such as 03/07, for the three languages listed, and day first otherwise. The day
                // test compares the server date with the timestamp before local conversion.
                if (BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == SupportedLanguages.EN || 
                    BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == SupportedLanguages.ZHCN ||
                    BRIBEVEL.Modules.LocalizationManager.CurrentLanguage == SupportedLanguages.ZHTW)
                {
                    dateFormat = "MM/dd";
                }
                else
                {
                    dateFormat = "dd/MM";
                }
            }

            _date.text = _messageInfo.timestamp.ToLocalTime().ToString(dateFormat);
        }

        // Rich text is honoured only for non-Normal message types, so tags typed in ordinary chat
        // appear as plain text.
        _message.supportRichText = (_messageInfo.type != ChatController.ChatMessageObject.ChatMessageType.Normal);

        // An unknown flag id falls back to the first flag in App.Flags.
        _flag.sprite = App.Flags.Get(_messageInfo.flagID, App.Flags[0]).Sprite;

        // The rank sprite changes only when the rank and its sprite exist; otherwise the image
        // keeps the sprite it already had.
        if (App.Ranks.Get(_messageInfo.rankID) != null && App.Ranks.Get(_messageInfo.rankID).Sprite != null)
        {
            _rank.sprite = App.Ranks.Get(_messageInfo.rankID).Sprite;
        }

        _askToJoinPanel.SetActive(_messageInfo.showDialog);

        if (_messageInfo.showDialog)
        {
            // Once the requestor appears among the clan's members, both answer buttons are
            // disabled.
            bool isAlreadyMember = App.UserProfile.PlayerClan.Clan.members.Find(x => x.publicId == _messageInfo.requestorPublicID) != null;
            _dialogYesButton.interactable = !isAlreadyMember;
            _dialogNoButton.interactable = !isAlreadyMember;
        }

        // With clan info hidden, the requestor's in-clan rank shows if they belong to the player's
        // clan. A legion name shows the clan name and badge, and otherwise all clan details are
        // hidden. _inClanLevel is optional in every case.
        if (_messageInfo.hideClanInfo)
        {
            _clanName.gameObject.SetActive(false);
            _badgeItemUI.gameObject.SetActive(false);
            bool playerIsInLegion = App.UserProfile.PlayerClan.IsMember(_messageInfo.requestorPublicID);
            if (_inClanLevel != null)
            {
                if (playerIsInLegion)
                {
                    _inClanLevel.gameObject.SetActive(true);
                    _inClanLevel.text = App.Clan.Memberships[App.UserProfile.PlayerClan.GetPlayerLevel(_messageInfo.requestorPublicID)].GetLocalized(null);
                }
                else
                {
                    _inClanLevel.gameObject.SetActive(false);
                }
            }
        }
        else if (_messageInfo.legionName != null)
        {
            _clanName.gameObject.SetActive(true);
            _badgeItemUI.gameObject.SetActive(true);

            if (_inClanLevel != null)
            {
                _inClanLevel.gameObject.SetActive(false);
            }
            _clanName.text = _messageInfo.legionName;
            _badgeItemUI.UpdateBadge(App.ClanBadgeBackgrounds.Get(_messageInfo.clanBadgeBackgroundID), App.ClanBadgePatterns.Get(_messageInfo.clanBadgePatternID));
        }
        else
        {
            _clanName.gameObject.SetActive(false);
            _badgeItemUI.gameObject.SetActive(false);

            if (_inClanLevel != null)
            {
                _inClanLevel.gameObject.SetActive(false);
            }
        }

        // Only the player's own messages get the highlight colour; other rows keep their current
        // background.
        if(_messageInfo.requestorPublicID == App.UserProfile.PublicId)
        {
            _titleBg.color = _playerMessageColor;
        }

        // Reporting is offered only for Normal messages written by someone else.
        if(_messageInfo.type == ChatController.ChatMessageObject.ChatMessageType.Normal &&
            _messageInfo.requestorPublicID != App.UserProfile.PublicId)
        {
            _reportButton.SetActive(true);
        }
        else
        {
            _reportButton.SetActive(false);
        }
    }
    #endregion

    #region Public

    public void SetUp(MessageInfo info)
    {
        _messageInfo = info;
        Init();
    }

    // Message was clicked - show member profile (if there is one)
    public void MessageClicked()
    {
        // Each event fires only when it has a subscriber; otherwise the tap does nothing.
        if ((EventItemClicked != null))
        {
            EventItemClicked(_messageInfo.requestorPublicID);
        }
    }

    public void DialogYes()
    {
        if ((EventYesClicked != null))
        {
            EventYesClicked(this);
        }
    }

    public void DialogNo()
    {
        if ((EventNoClicked != null))
        {
            EventNoClicked(this);
        }
    }

    public void ReportClicked()
    {
        if((EventReportClicked != null))
        {
            // The reported text is the stored message, already stripped of newlines and cut to 140
            // characters.
            EventReportClicked(_messageInfo.requestorPublicID, _messageInfo.message);
        }
    }
    #endregion
}
