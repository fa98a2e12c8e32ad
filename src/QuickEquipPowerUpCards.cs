/*
 * Lets the player fill battle-deck slots with power-up cards. SetUp records the target slot, marks
 * the matching slot card in the regular, tournament and lobby panels, and has each slot card call
 * ChangeSlot so a click retargets the slot. Each time the window is enabled, FiltersChanged
 * destroys the current card items, reloads every card from App.NetworkManager.PowerUpCards and
 * lets OrderByChanged create one sorted PowerUpCardItem per card. Using a card runs Selected,
 * which writes it into the target slot and then moves to the next empty deck slot and rebuilds the
 * list, or raises _cardSelected once the deck has no empty slot.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class QuickEquipPowerUpCards : GameScreen.Window
{
    [SerializeField]
    private GameObject _powerUpItemPrefab;
    [SerializeField]
    private Transform _content;
    [SerializeField]
    private UnityEvent _cardSelected;

    [SerializeField]
    private EquipCardItem[] _equipCards;
    [SerializeField]
    private EquipCardItem[] _equipCardsTournaments;
    [SerializeField]
    private EquipCardItem[] _equipCardsLobby;
    [SerializeField]
    private GameObject _equipCardsPanel;
    [SerializeField]
    private GameObject _equipCardsTournamentPanel;
    [SerializeField]
    private GameObject _equipCardsLobbyPanel;

    /// <summary>
    /// Deck slot index that Selected writes the chosen card into; changed only through SetUp.
    /// </summary>
    private int _slotClicked = 0;

    private List<PowerUpCardData> _powerUpCards;

    private List<PowerUpCardItem> _items;

    /// <summary>
    /// Read only while the list is rebuilt in OrderByChanged, so changing it has no visible effect
    /// until the next rebuild.
    /// </summary>
    private bool _tutorialOn = false;

    public enum Filters
    {
        Inventory,
        Attack,
        Defense,
        Support
    }

    public enum OrderCardsBy
    {
        Amount,
        Rarity,
        Tier
    }

    public void SetUp(int slotClicked)
    {
        // Setup equip panel
        this._slotClicked = slotClicked;
        // All three panels get the same treatment: only the card whose Slot equals the target slot
        // shows its selected state, and detaching ChangeSlot before attaching it leaves one
        // subscription per card however often SetUp runs.
        foreach(var card in _equipCards)
        {
            card.HandleShowingState(card.Slot == this._slotClicked);

            // Listen for slot selection
            card.EventCardSelected -= ChangeSlot;
            card.EventCardSelected += ChangeSlot;
        }
        foreach(var card in _equipCardsTournaments)
        {
            card.HandleShowingState(card.Slot == this._slotClicked);

            // Listen for slot selection
            card.EventCardSelected -= ChangeSlot;
            card.EventCardSelected += ChangeSlot;
        }
        foreach(var card in _equipCardsLobby)
        {
            card.HandleShowingState(card.Slot == this._slotClicked);

            // Listen for slot selection
            card.EventCardSelected -= ChangeSlot;
            card.EventCardSelected += ChangeSlot;
        }
    }
    
    /// <summary>
    /// Rebuilding on every enable makes the list reflect current card data each time the window
    /// opens.
    /// </summary>
    void OnEnable()
    {
        FiltersChanged();
    }

    /// <summary>
    /// Only retargets the slot and refreshes the slot cards; the card list is not rebuilt.
    /// </summary>
    private void ChangeSlot(EquipCardItem data)
    {
        SetUp(data.Slot);
    }

    public void Selected(PowerUpCardItem data)
    {
        App.UserProfile.SetPowerUpCardSlot(data.Data, this._slotClicked, true);
        // FindIndex returns the first empty deck entry, or -1 when none is null; for a deck of [A,
        // null, B, null], next is 1.
        var next = App.UserProfile.BattleDeck.FindIndex(x => x == null);
        if (next != -1)
        {
            SetUp(next);
            // Items are recreated from current data after the card has been written into the deck.
            FiltersChanged();
        }
        else
        {
            this._cardSelected.Invoke();
        }
    }

    /// <summary>
    /// Clears the equip background on every item before enabling it on the clicked one, so at most
    /// one item shows it.
    /// </summary>
    public void ShowCardEquipPanel(PowerUpCardItem data)
    {
        foreach(var item in _items)
        {
            item.HandleEquipBg(false);
        }
        
        data.HandleEquipBg(true);
    }

    /// <summary>
    /// Appends to _items without clearing it first, so it relies on FiltersChanged having destroyed
    /// the old items and created a fresh list; called on its own it would add a second set.
    /// </summary>
    public void OrderByChanged()
    {
        IOrderedEnumerable<PowerUpCardData> sortedItems = null;
        // OrderBy on a bool puts false first, so cards whose tier has no owned tank come before
        // unlocked ones, then higher tier, then higher rarity; locked tier 2 and unlocked tiers 3
        // and 1 come out as 2, 3, 1.
        sortedItems = _powerUpCards.OrderBy(x => IsUpgradeUnlocked(x.Tier)).ThenByDescending(x => x.Tier).ThenByDescending(x => x.CardRarity);

        if (sortedItems != null)
        {
            foreach (var card in sortedItems)
            {
                var powerUp = GameObject.Instantiate(this._powerUpItemPrefab).GetComponent<PowerUpCardItem>();
                powerUp.Setup(card);
                powerUp.EventCardSelected+=ShowCardEquipPanel;
                powerUp.EventCardUse+=Selected;

                powerUp.transform.SetParent(_content);
                powerUp.transform.position = Vector3.zero;
                powerUp.transform.localScale = Vector3.one;
                powerUp.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
                powerUp.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);

                powerUp.gameObject.SetActive(true);
                _items.Add(powerUp);
            }
        }

        // highlight the last card with amount while the tutorial is on
        var lastCardWithAmount = _items.FindLast(x => x.Count > 0);
        // FindLast picks the last item in sorted order with a positive Count; the Unity object's
        // bool conversion is false when nothing was found.
        if(lastCardWithAmount)
        {
            // Passing the flag through lets the same call switch the tutorial highlight on or off.
            lastCardWithAmount.ShowTutorialCard(_tutorialOn);
        }
    }

    public void FiltersChanged()
    {
        if (this._items != null)
        {
            foreach (var item in _items)
            {   
                GameObject.Destroy(item.gameObject);
            }
        }
        _items = new List<PowerUpCardItem>();
        var allCards = App.NetworkManager.PowerUpCards.ToList();
        _powerUpCards = allCards;

        OrderByChanged();
    }

    public void ShowFirstSlotHighlight()
    {
        _tutorialOn = true;
        // highlighted card is set at card refresh process OrderByChanged()
    }

    public void StopFirstSlotHighlight()
    {
        _tutorialOn = false;
        // highlighted card is set at card refresh process OrderByChanged()
    }

    /// <summary>
    /// True when the user's inventory contains the item created from any tank of this tier; a tier
    /// with no tanks gives false.
    /// </summary>
    public static bool IsUpgradeUnlocked(int tier)
    {
        List<TankData> searchResult = new List<TankData>(App.NetworkManager.Tanks);
        searchResult = searchResult.FindAll(x => x.Tier == tier);

        bool hasTankAssociated = false;
        foreach(var tank in searchResult)
        {
            if(App.UserProfile.Inventory.Contains(tank.CreateItem()))
            {
                hasTankAssociated = true;
            }
        }
        return hasTankAssociated;
    }

    /// <summary>
    /// Shows exactly one of the regular and tournament panels and always hides the lobby panel.
    /// </summary>
    public void SetCardsForTournaments(bool isTourn)
    {
        this._equipCardsPanel.SetActive(!isTourn);
        this._equipCardsTournamentPanel.SetActive(isTourn);
        this._equipCardsLobbyPanel.SetActive(false);
    }

    /// <summary>
    /// Only the lobby panel stays visible.
    /// </summary>
    public void SetCardsForLobby()
    {
        this._equipCardsPanel.SetActive(false);
        this._equipCardsTournamentPanel.SetActive(false);
        this._equipCardsLobbyPanel.SetActive(true);
    }
}
