/*
 * Sends preset chat phrases over the network and limits how often each sender can post. A caller
 * builds an InGameChatMessage and passes it to PostMessage. On a ready client, the message is
 * checked against a sliding window of recent send times and then sent to the server. The server
 * repeats the check against its own records and rebroadcasts the message to all clients, where
 * OnClientReceiveMessage raises EventOnReceivedMessage. With no ready connection, the message goes
 * straight into the local receive path. The send-time list is created in Start, so until then
 * PostMessage skips the rate limit and TimeToNextMessage returns 0.
 */
using Framework;
using System;
using System.Collections.Generic;
using TankNetwork;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Networking;

[NetworkSettings(channel = 2, sendInterval = 1.00f)]
public class InGameChatController : NetworkBehaviour {

    /// <summary>
    /// Per-sender rate-limit record. sentTimes holds send times newest first, so First is the
    /// latest send and Last is the oldest one still counted.
    /// </summary>
    public class InGameChatMessageSentInfo {
        public short playerId;
        public LinkedList<DateTime> sentTimes;
    }

    /// <summary>
    /// Wire format is two 16-bit values in fixed order, networkId then messageType. Serialize and
    /// Deserialize must keep the same order.
    /// </summary>
    public class InGameChatMessage : MessageBase {
        public short networkId;
        public InGameChatMessageType messageType;

        public InGameChatMessage() {

        }

        public override void Deserialize(NetworkReader reader) {
            networkId               = reader.ReadInt16();
            // The enum is int-backed but is sent as a short, so only values that fit in 16 bits
            // survive the round trip.
            messageType             = (InGameChatMessageType)reader.ReadInt16();
        }

        public override void Serialize(NetworkWriter writer) {
            writer.Write(networkId);
            writer.Write((short)messageType);
        }
    }

    /// <summary>
    /// Inspector-editable pairing of a phrase type with its localization key, looked up by
    /// GetMessageFromType.
    /// </summary>
    [Serializable]
    public struct InGameChatMessageInfo {
        public InGameChatMessageType messageType;
        public LocalizationKey message;
    }

    public enum InGameChatMessageType : int {
        Good_Luck = 0,
        Good_Game = 1,
        Nice_Shot = 2,
        Kill_Steal = 3,
        Well_Played = 4,
        Just_Do_It = 5
    }
    /// <summary>
    /// Message ids for the client-to-server request and the server-to-clients broadcast. Handlers
    /// are registered under these numbers on each side.
    /// </summary>
    public static readonly short ClientMessageSent = 1550;
    public static readonly short ServerMessageSent = 1560;

    [SerializeField]
    private List<InGameChatMessageInfo>  _messageInfos;
    [SerializeField]
    private int                          _messageTimeStep   = 1000 * 60 /*   Minute   */;
    [SerializeField]
    private int                          _messagesPerTimeStep = 5;
    private List<InGameChatMessageSentInfo> _sentMessages;

    public Action<InGameChatMessage> EventOnReceivedMessage;

    public InGameChatController() {
    }

    public float MessageTimeStepInSec {
        get {
            return this._messageTimeStep / 1000.0f;
        }
    }

    private void Awake() {
        GameHud gameHud = Utils.FindTypeTag<GameHud>();
        if (gameHud) {
            gameHud.SetupChat(this);
        }
    }

    private void Start() {
        _sentMessages = new List<InGameChatMessageSentInfo>();
    }

    private void UNetVersion() {

    }

    public override void OnStartServer() {
        base.OnStartServer();
        NetworkServer.RegisterHandler(ClientMessageSent, OnServerReceiveMessage);
    }

    public override void OnStartClient() {
        base.OnStartClient();
        // The handler is attached to the ready connection, so a client that is not yet ready when
        // this runs gets no broadcast handler from this call.
        if (ClientScene.readyConnection != null) {
            ClientScene.readyConnection.RegisterHandler(ServerMessageSent, OnClientReceiveMessage);
        }
    }

    public override int GetNetworkChannel() {
        return 2;
    }

    public override float GetNetworkSendInterval() {
        return 1.00f;
    }

    /// <summary>
    /// No state is synced through behaviour serialization, because chat travels only as custom
    /// messages. This method therefore always reports nothing to send.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool forceAll) {
       
        bool retVal = false;

        return retVal;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState) {

    }

    private void SendMessageToClients(InGameChatMessage inGameChatMessage) {
        NetworkServer.SendByChannelToAll(ServerMessageSent, inGameChatMessage, 2);
    }

    public void PostMessage(InGameChatMessage inGameChatMessage) {
        Debug.Log(ClientScene.readyConnection);
        if (ClientScene.readyConnection != null && _sentMessages != null) {
            // Records are keyed by the message's networkId, not by the connection that sent it.
            InGameChatMessageSentInfo playerMessages = _sentMessages.Find(x => x.playerId == inGameChatMessage.networkId);
            if (playerMessages != null) {
                // Under the cap, the send is recorded and goes out. With a cap of 5, the first
                // five sends are always accepted.
                if (playerMessages.sentTimes.Count < _messagesPerTimeStep) {
                    playerMessages.sentTimes.AddFirst(App.UserProfileData.UtcNow);
                    SendMessageToServer(inGameChatMessage);
                } else {
                    DateTime olderMessageTime = playerMessages.sentTimes.Last.Value;
                    // At the cap, a send is accepted only if the oldest recorded send is older
                    // than the window. Example with a 60 s window: oldest at 50 s ago, the send is
                    // dropped silently. Oldest at 61 s ago, the oldest entry is removed, the new
                    // time is pushed and the message is sent.
                    if ((App.UserProfileData.UtcNow - olderMessageTime).TotalMilliseconds > _messageTimeStep) {
                        playerMessages.sentTimes.RemoveLast();
                        playerMessages.sentTimes.AddFirst(App.UserProfileData.UtcNow);
                        SendMessageToServer(inGameChatMessage);
                    }
                }
            } else {
                InGameChatMessageSentInfo sentInfo = new InGameChatMessageSentInfo();
                sentInfo.playerId = inGameChatMessage.networkId;
                sentInfo.sentTimes = new LinkedList<DateTime>();
                sentInfo.sentTimes.AddFirst(App.UserProfileData.UtcNow);
                SendMessageToServer(inGameChatMessage);
                _sentMessages.Add(sentInfo);
            }
        } else {
            // Offline path: the message is serialized and a reader over those bytes is handed to
            // the client handler. Subscribers receive it as if it came from a server, with no rate
            // limit applied.
            NetworkMessage msg = new NetworkMessage();
            NetworkWriter writer = new NetworkWriter();
            inGameChatMessage.Serialize(writer);
            msg.reader = new NetworkReader(writer);
            OnClientReceiveMessage(msg);
        }
    }

    /// <summary>
    /// Returns seconds until the sender may post again. It is 0 with no record or under the cap;
    /// otherwise it is the window minus the age of the oldest send. Example: 60000 ms window,
    /// oldest sent 45000 ms ago, gives 15.0. The value goes negative once the oldest send has left
    /// the window.
    /// </summary>
    public float TimeToNextMessage(short networkId) {
        if (_sentMessages == null) {
            return 0;
        }
        InGameChatMessageSentInfo playerMessages = _sentMessages.Find(x => x.playerId == networkId);
        if (playerMessages == null) {
            return 0;
        } else {
            if (playerMessages.sentTimes.Count >= _messagesPerTimeStep) {
                DateTime olderMessageTime       = playerMessages.sentTimes.Last.Value;
                TimeSpan timeSinceLastMessage   = (App.UserProfileData.UtcNow - olderMessageTime);
                float timeToWait                = (float)(_messageTimeStep - timeSinceLastMessage.TotalMilliseconds) / 1000.0f;

                return timeToWait;
            }
        }
        return 0;
    }

    private void SendMessageToServer(InGameChatMessage inGameChatMessage) {
        ClientScene.readyConnection.SendByChannel(ClientMessageSent, inGameChatMessage, 2);
    }

    /// <summary>
    /// Server-side check that mirrors PostMessage using the server's own record per networkId.
    /// Accepted messages are rebroadcast; rejected ones are dropped with no reply.
    /// </summary>
    private void OnServerReceiveMessage(NetworkMessage message) {
        InGameChatMessage inGameMessage = message.ReadMessage<InGameChatMessage>();
        InGameChatMessageSentInfo playerMessages = _sentMessages.Find(x => x.playerId == inGameMessage.networkId);

        if (playerMessages != null) {
            if (playerMessages.sentTimes.Count <= _messagesPerTimeStep) {
                playerMessages.sentTimes.AddFirst(DateTime.UtcNow);
                SendMessageToClients(inGameMessage);
            } else {
                DateTime olderMessageTime = playerMessages.sentTimes.Last.Value;
                if ((App.UserProfileData.UtcNow - olderMessageTime).TotalMilliseconds > _messageTimeStep) {
                    playerMessages.sentTimes.RemoveLast();
                    playerMessages.sentTimes.AddFirst(DateTime.UtcNow);
                    SendMessageToClients(inGameMessage);
                }
            }
        } else {

            InGameChatMessageSentInfo sentInfo = new InGameChatMessageSentInfo();
            sentInfo.playerId = inGameMessage.networkId;
            sentInfo.sentTimes = new LinkedList<DateTime>();
            sentInfo.sentTimes.AddFirst(App.UserProfileData.UtcNow);
            _sentMessages.Add(sentInfo);

            SendMessageToClients(inGameMessage);
        }
    }

    /// <summary>
    /// Single exit point for both network and offline deliveries. It decodes the message and raises
    /// the event only if something has subscribed.
    /// </summary>
    private void OnClientReceiveMessage(NetworkMessage message) {
        InGameChatMessage inGameChatMessage = message.ReadMessage<InGameChatMessage>();

        if (EventOnReceivedMessage != null) {
            EventOnReceivedMessage(inGameChatMessage);
        }
    }

    /// <summary>
    /// Returns the localized text of the first configured entry whose type matches.
    /// </summary>
    public string GetMessageFromType(InGameChatMessageType type) {
        return _messageInfos.Find(x => x.messageType == type).message.GetLocalized();
    }
}
