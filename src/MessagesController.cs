using UnityEngine;

/// <summary>
/// Posts the clan-war system messages to the clan war chat room, so that the other members see
/// when a player opts in or out.
/// </summary>
public class MessagesController : MonoBehaviour
{
	[SerializeField]
	private ChatController _chatController;

	public void SendClanWarStateUpdateMessage(bool participating)
	{
		if (App.ClanWar == null || !App.ClanWar.chatId.HasValue || App.UserProfile == null)
		{
			return;
		}
		ChatController chat = _chatController != null ? _chatController : FindObjectOfType<ChatController>();
		if (chat == null)
		{
			return;
		}

		ChatController.ChatMessageObject msg = new ChatController.ChatMessageObject();
		msg.type = (int)(participating ? ChatController.ChatMessageObject.ChatMessageType.ClanWarOptIn : ChatController.ChatMessageObject.ChatMessageType.ClanWarOptOut);
		msg.message = string.Empty;
		msg.requestor = new ChatController.ChatMessageObject.UserInfo();
		msg.requestor.metadata = new ChatController.ChatMessageObject.UserInfo.Metadata();
		msg.requestor.name = App.UserProfile.Nickname;
		msg.requestor.publicID = App.UserProfile.PublicId;
		chat.PublishSomething("chat/battletanks/room/clanwar/" + App.ClanWar.chatId.Value, msg);
	}
}
