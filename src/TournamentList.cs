/*
 * Builds one row per tournament, selects a starting row and keeps the rows and the detail panel in
 * step with the profile. Start picks the row, sends it a pointer click through the event system,
 * and scrolls it into view. Selecting a row highlights only that row and sets up TournamentPanel.
 * RefreshItems redraws every row after tournament updates or when the list is enabled again.
 */
using Framework;
using HandlerResponses;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TournamentList : MonoBehaviour
{
	[SerializeField]
	private GameObject _itemPrefab;

	[SerializeField]
	private RectTransform _content;

	[SerializeField]
	private TournamentPanel _tournamentPanel;

	[SerializeField]
	private ScrollRect _scroll;

	private List<TournamentItem> _items;

	private TournamentItem _currentSelectedItem;

	private void Start()
	{
		_items = new List<TournamentItem>();
		InstantiateItems(App.Tournaments);
		TournamentItem selectedItem = null;
		PointerEventData pointer = new PointerEventData(EventSystem.current);
		// With no current network tournament, entries awaiting a reward acknowledgement are
		// preferred, otherwise any entry, and among them the highest tier wins. Because of >=,
		// ties go to the later entry. With no entries the first row is chosen.
		if (App.NetworkManager.Tournament == null)
		{
			if (App.UserProfile.Tournaments != null && App.UserProfile.Tournaments.tournaments != null && App.UserProfile.Tournaments.tournaments.Count > 0)
			{
				List<UserTournament> tourneysToCompleted = App.UserProfile.Tournaments.tournaments.FindAll((UserTournament x) => x.pendingAcknowledgeEnd);
				UserTournament selectedTournament = null;
				if (tourneysToCompleted == null || tourneysToCompleted.Count == 0)
				{
					tourneysToCompleted = App.UserProfile.Tournaments.tournaments;
				}
				int maxTier = 0;
				UniqueId tourneyId = _items[0].Data.UniqueId;
				foreach (UserTournament userTournament in tourneysToCompleted)
				{
					if (App.Tournaments.Get(userTournament.tournamentId).Tier >= maxTier)
					{
						tourneyId = userTournament.tournamentId;
						maxTier = App.Tournaments.Get(userTournament.tournamentId).Tier;
					}
				}
				selectedTournament = App.UserProfile.Tournaments.tournaments.Find((UserTournament x) => x.tournamentId == tourneyId);
				selectedItem = _items.Find((TournamentItem x) => x.Data.UniqueId == selectedTournament.tournamentId);
			}
			else
			{
				selectedItem = _items[0];
			}
		}
		else
		{
			selectedItem = _items.Find((TournamentItem x) => x.Data.UniqueId == App.NetworkManager.Tournament.UniqueId);
		}
		ExecuteEvents.Execute(selectedItem.gameObject, pointer, ExecuteEvents.pointerClickHandler);
		// Layout is forced first so the row's position reflects its place in the content.
		Canvas.ForceUpdateCanvases();
		Vector3 toVisible = selectedItem.transform.position;
		// The target point is half a row below the row's position for tier 4 and above, and half a
		// row above it otherwise.
		toVisible.y = ((selectedItem.Data.Tier >= 4) ? (toVisible.y - selectedItem.GetComponent<RectTransform>().rect.height * 0.5f) : (toVisible.y + selectedItem.GetComponent<RectTransform>().rect.height * 0.5f));
		// The difference is taken in the scroll view's local space and only its y is applied, so
		// the list scrolls vertically only.
		Vector2 posDif = (Vector2)_scroll.transform.InverseTransformPoint(_content.position) - (Vector2)_scroll.transform.InverseTransformPoint(toVisible);
		_content.anchoredPosition = new Vector2(_content.anchoredPosition.x, posDif.y);
		_tournamentPanel.EventTournamentAction += TournamentAction;
		// RegisterEvents runs now and again after every server sync.
		App.ServerSyncDone += RegisterEvents;
		RegisterEvents();
	}

	private void RegisterEvents()
	{
		if (Singleton<App>.IsValid && App.UserProfile != null)
		{
			// Removing the handler before adding it keeps a single subscription however often this
			// runs.
			App.UserProfile.TournamentsUpdated -= RefreshItems;
			App.UserProfile.TournamentsUpdated += RefreshItems;
		}
	}

	private void OnDestroy()
	{
		if (Singleton<App>.IsValid)
		{
			App.ServerSyncDone -= RegisterEvents;
			if (App.UserProfile != null)
			{
				App.UserProfile.TournamentsUpdated -= RefreshItems;
			}
		}
	}

	private void RefreshItems()
	{
		// An inactive list skips the refresh; OnEnable repeats it when the list is shown.
		if (base.gameObject.activeInHierarchy)
		{
			// On first activation OnEnable runs before Start, while _items is still null.
			if (_items != null)
			{
				foreach (TournamentItem item in _items)
				{
					item.Refresh();
				}
			}
			if (_currentSelectedItem != null)
			{
				_tournamentPanel.Setup(_currentSelectedItem.Data.UniqueId);
			}
		}
	}

	private void OnEnable()
	{
		RefreshItems();
	}

	private void InstantiateItems(UniquelyIdentifiedList<TournamentData> tournamentsList)
	{
		foreach (TournamentData tournament in tournamentsList)
		{
			GameObject obj = InstantiateListItem(_itemPrefab, _content.transform);
			TournamentItem item = obj.GetComponent<TournamentItem>();
			item.Setup(tournament);
			item.EventItemSelected += TournamentSelected;
			_items.Add(item);
		}
	}

	private GameObject InstantiateListItem(GameObject item, Transform parent)
	{
		GameObject newItem = Object.Instantiate(item);
		newItem.SetActive(true);
		newItem.transform.SetParent(parent);
		// SetParent keeps the world position by default, so the local position and scale are reset
		// afterwards.
		newItem.transform.localPosition = Vector3.zero;
		newItem.transform.localScale = Vector3.one;
		return newItem;
	}

	private void TournamentSelected(TournamentItem item)
	{
		foreach (TournamentItem listItem in _items)
		{
			listItem.SetSelected(item == listItem);
		}
		_currentSelectedItem = item;
		_tournamentPanel.Setup(item.Data.UniqueId);
	}

	private void TournamentAction(UniqueId tournamentId)
	{
		// After the panel reports an action on a tournament, only the selected row is refreshed.
		_currentSelectedItem.Setup(App.Tournaments.Get(tournamentId));
	}
}
