/*
 * A chat list entry bound to one preset message type. Setup sets its text, and SendMessage raises
 * EventSendMessage with that type when a listener is attached.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class InGameChatMessageItem : MonoBehaviour
{
    [SerializeField]
    private InGameChatController.InGameChatMessageType _type;

    [SerializeField]
    private Text _messageText;

    public Action<InGameChatController.InGameChatMessageType> EventSendMessage;

    public InGameChatController.InGameChatMessageType MsgType
    {
        get { return _type; }
    }

    public void Setup(string message)
    {
        _messageText.text = message;
    }

    public void SendMessage()
    {
        if (EventSendMessage != null)
        {
            EventSendMessage(_type);
        }
    }
}
