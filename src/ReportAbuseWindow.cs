/*
 * Window that lets the user pick one abuse reason for a chat message and either report it through
 * App or mute its sender locally. Setup must run before Show or either action, since it supplies
 * the player, the message and the ban list.
 */
using System.Collections.Generic;
using SimpleJson;
using UnityEngine.UI;
using UnityEngine;

public class ReportAbuseWindow : GameScreen.Window
{
	[SerializeField]
	private Transform _content;

	[SerializeField]
	private Button _submitButton;

	List<AbuseReasonItem> _items;

	MetagameHandlerClient.AbuseReason? _selected;

	protected override void Awake()
	{
		base.Awake();

		_items = new List<AbuseReasonItem>();
		// Every child of _content must carry an AbuseReasonItem, as the component is used without
		// a null check.
		foreach(Transform child in _content)
		{
			AbuseReasonItem item = child.GetComponent<AbuseReasonItem>();
			item.EventItemSelected += ItemSelected;
			_items.Add(item);
		}
	}

	UniqueId _selectedPlayer;
	string _message;
	PlayerBanList _banList;
	public void Setup(UniqueId player, string message, PlayerBanList banList)
	{
		_selectedPlayer = player;
		_message = message;

		// Submit stays disabled until ItemSelected runs.
		_submitButton.interactable = false;

		_banList = banList;
	}

	public override void Show()
	{
		base.Show();

		foreach(AbuseReasonItem item in _items)
		{
			item.Selected(false);
		}
		_selected = null;
	}

	void ItemSelected(MetagameHandlerClient.AbuseReason reason)
	{
		_selected = reason;
		_submitButton.interactable = true;

		foreach(AbuseReasonItem item in _items)
		{
			// Only the item matching the chosen reason stays highlighted.
			item.Selected(item.ItemReason == reason);
		}
	}

	public void MuteUser(int muteHours)
	{
		Debug.Log("mute user " + _selectedPlayer + " " + muteHours);
		// E.g. 24 mutes until 24 hours from now in UTC, saved at once.
		_banList.Ban(_selectedPlayer, System.DateTime.UtcNow.AddHours(muteHours));
		_banList.Save();
	}

	public void ReportAbuse()
	{
		JsonObject sentMessage = new JsonObject();
		sentMessage["sentMessage"] = _message;
		// The message text is wrapped as {"sentMessage": text}; _selected is still null if no
		// reason was picked.
		App.ReportAbuse(_selectedPlayer, _selected, sentMessage);

		Debug.Log("report abuse " + _selected + " " + _selectedPlayer + " " + _message);
	}
}
