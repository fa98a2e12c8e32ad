/*
 * Lays out the power-up shop as big cards, each holding up to three small items, filled in order
 * of rarity, highest first, then by name. Setup runs at start if a shop is already loaded, on each
 * shop update event, and through Refresh after a tank purchase. Update counts down to the shop's
 * update time. Once that time passes, it clears _shop and asks for a new shop, whose arrival
 * triggers Setup again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class PowerupShopStore : MonoBehaviour {
	[SerializeField]
	private GameObject _listItemBig;
	[SerializeField]
	private GameObject _listItemSmall;
	[SerializeField]
	private RectTransform _content;
	[SerializeField]
	private ScrollRect _scrollRect;
	[SerializeField]
	private Text _remainingTimeLabel;
	
	private List<GameObject> _cards;
	
	private HandlerResponses.PowerupShop _shop;
	
	private const int powerupsPerCard = 3;

	void Start()
	{
		_cards = new List<GameObject>();
		
		if(Framework.Singleton<App>.IsValid)
		{
			App.ServerSyncDone += OnServerSyncDone;
			App.PowerupShopManager.OnShopUpdate += Setup;
			if (App.UserProfile != null)
			{
				App.UserProfile.TankPurchased += Refresh;
			}
		}
		
		var shop = App.PowerupShopManager.PowerupShop;
		if(shop != null)
		{
			Setup(shop);
		}
	}

	void OnEnable()
	{
		App.PowerupShopManager.MarkAsSeen();
	}

	private void OnServerSyncDone()
	{

		if (App.UserProfile != null)
		{
			// Removing before adding keeps a single subscription however many syncs arrive,
			// including after Start has already subscribed.
			App.UserProfile.TankPurchased -= Refresh;
			App.UserProfile.TankPurchased += Refresh;
		}
	}

	void OnDestroy()
	{
		if(Framework.Singleton<App>.IsValid)
		{
			App.ServerSyncDone -= OnServerSyncDone;
			App.PowerupShopManager.OnShopUpdate -= Setup;
			App.UserProfile.TankPurchased -= Refresh;
		}
	}
	
	void Update () {
		if(_shop == null)
			return;

		var timeLeft = _shop.updateDate - App.ServerTime;
		if (timeLeft > TimeSpan.Zero)
		{
			_remainingTimeLabel.text = Utils.FormatTimeSpanShorter(timeLeft);
		}
		else
		{
			// Clearing _shop makes Update return early, so GetShop is requested once rather than
			// every frame.
			_shop = null;
			App.PowerupShopManager.GetShop();
		}
	}

	private void Refresh()
	{
		if (_shop == null)
			return;

		Setup(_shop);
	}
	
	private void Setup(HandlerResponses.PowerupShop shop)
	{
		_shop = shop;
		var powerupCount = shop.shop.powerups.Length;
		// Seven powerups need ceil(7/3) = 3 cards.
		var cardCount = (int)Math.Ceiling((double)powerupCount / powerupsPerCard);
		if(_cards.Count > cardCount)
		{
			for (int i = _cards.Count, j = cardCount; i > j; --i)
			{
				var last = _cards.Last();
				_cards.Remove(last);
				Destroy(last);
			}
		}
		else if(_cards.Count < cardCount)
		{
			var cardsToAdd = cardCount - _cards.Count;
			for(var i = 0; i < cardsToAdd; i++)
			{
				var item = InstantiateListItem(_listItemBig, _content.transform);
				// New cards are placed at the start of the content's children.
				item.transform.SetSiblingIndex(i);
				_cards.Add(item);
			}
		}

		var i_ = powerupCount;
		foreach(var card in _cards)
		{
			// Seven powerups fill the cards 3, 3 and 1.
			var powerupsToAddToCard = Math.Min(i_, powerupsPerCard);
			i_ -= powerupsToAddToCard;
			
			var item = card.transform.childCount;
			if(item > powerupsToAddToCard)
			{
				var itemsToRemove = item - powerupsToAddToCard;
				// Extra children are destroyed starting from the last one.
				for(var c = card.transform.childCount - 1; c >= 0; --c)
				{
					Destroy(card.transform.GetChild(c).gameObject);
					if((--itemsToRemove) <= 0)
						break;
				}
			}
			else if(item < powerupsToAddToCard)
			{
				var itemsToAdd = powerupsToAddToCard - item;
				for(var i = 0; i < itemsToAdd; i++)
				{
					Debug.Log(string.Format("spawn cell, needed: {0}, current: {1}", powerupsToAddToCard, item));
					InstantiateListItem(_listItemSmall, card.transform);
				}
			}
		}

		int currentIndex = 0;
		var ordrerdShop = shop.shop.powerups
			.ToList()
			.OrderByDescending(x => x.rarityInt)
			.ThenBy(x => x.name);
		foreach(var powerupData in ordrerdShop)
		{
			// The position in the sorted list picks the card and the slot: index 4 goes to card 1,
			// slot 1.
			var cardButNotReally = currentIndex / powerupsPerCard;
			var childIndex = (int)(currentIndex % powerupsPerCard);
			var child = _cards[cardButNotReally].transform.GetChild(childIndex);

			child.GetComponent<PowerupStoreListItem>().Setup(powerupData);
			
			++currentIndex;
		}
		
		// Scrolls back to the start after every rebuild.
		_scrollRect.horizontalNormalizedPosition = 0;
	}

	GameObject InstantiateListItem(GameObject item, Transform parent)
	{
		// The item is activated, parented, and given zero local position and unit scale, so it
		// fits under its parent whatever state the template was in.
		var listItem = GameObject.Instantiate(item);
		listItem.SetActive(true);
		listItem.transform.SetParent(parent);
		listItem.transform.localPosition = Vector3.zero;
		listItem.transform.localScale = Vector3.one;
		return listItem;
	}
}
