/*
 * Lists power-up cards grouped by tier and lets the player equip a selected card into a deck slot.
 * UpdateInventory rebuilds one tier item per tier from the network manager's card list. It runs on
 * Awake when the profile already exists and again after every server sync, and it subscribes to
 * inventory changes that refresh the tiers in place. Selecting a card opens a dialog over it, and
 * the equip button starts an equip mode that animates the deck. Picking a deck slot in that mode
 * stores the card in the slot through the user profile. OnDestroy removes the subscriptions.
 */
using UnityEngine;
using GameScreen;
using Framework;
using System.Collections.Generic;

public class CardsInventoryController : Window
{
    [SerializeField]
    private GameObject _tierItemPrefab;
    [SerializeField]
    private RectTransform _content;
    [SerializeField] private PowerUpCardItem _equipCard;
    [SerializeField]
    private RectTransform _dialogBox;
    [SerializeField]
    private UnityEngine.UI.Image _bgDialog;
    [SerializeField]
    private UnityEngine.UI.Button _equipButton;
    [SerializeField]
    private GameObject _equipCardPanel;
    [SerializeField] private List<EquipCardItem> _deck;
    [SerializeField] private List<RotateLerpAnimator> _deckAnimators;
    private List<PowerUpCardData> _cards;
    private List<PowerUpCardTierItem> _tiers;
    private PowerUpCardItem _selectedCardItem;
    /// <summary>
    /// True from the equip button until the next slot pick or DismissEquipCard; slot clicks outside
    /// this mode do nothing.
    /// </summary>
    private bool _equippingCard;

    protected override void Awake()
    {
        // Subscribed before the initial build so that later syncs rebuild the list.
        App.ServerSyncDone += UpdateInventory;
        if (Singleton<App>.IsValid && App.UserProfile != null)
        {
            UpdateInventory();
        }
        base.Awake();
    }

    private void UpdateInventory()
    {
        // Copied into a new list, so tier filtering works on a snapshot of the network manager's
        // cards.
        _cards = new List<PowerUpCardData>(App.NetworkManager.PowerUpCards);
        if (_tiers != null)
        {
            // Destroy previous items, replace with new ones
            foreach(PowerUpCardTierItem tier in _tiers)
            {
                Destroy(tier.gameObject);
            }
        }

        _tiers = new List<PowerUpCardTierItem>();

        int currTier = 1;
        // Tiers are numbered consecutively from 1, and the loop stops at the first tier number
        // with no cards, e.g. cards in tiers 1 to 3 give three tier items.
        while (currTier > 0)
        {
            List<PowerUpCardData> cardsInTier = _cards.FindAll(x => x.Tier == currTier);
            if (cardsInTier != null && cardsInTier.Count > 0)
            {
                PowerUpCardTierItem tierItem = InstatiateTierItem();
                tierItem.Setup(cardsInTier);
                tierItem.EventCardSelected += CardSelected;
                currTier++;
                _tiers.Add(tierItem);
            }
            else
            {
                // No more tiers are available, break
                currTier = -1;
                break;
            }
        }

        foreach(EquipCardItem item in _deck)
        {
            item.EventCardSelected += EquipCardOnSlot;
        }

        // Subscribe to updates
        App.UserProfile.Inventory.Added -= App_UserProfile_Inventory_Added;
        // Removals go to the same handler, so both additions and removals of card items refresh
        // the tiers.
        App.UserProfile.Inventory.Removed -= App_UserProfile_Inventory_Added;

        App.UserProfile.Inventory.Added += App_UserProfile_Inventory_Added;
        App.UserProfile.Inventory.Removed += App_UserProfile_Inventory_Added;
    }

    private void OnDestroy()
    {
        // Static access is skipped once the app singleton is no longer valid.
        if (Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= UpdateInventory;
            if (App.UserProfile != null)
            {
                App.UserProfile.Inventory.Added -= App_UserProfile_Inventory_Added;
                App.UserProfile.Inventory.Removed -= App_UserProfile_Inventory_Added;
            }
        }
    }

    private void App_UserProfile_Inventory_Added(User.Inventory.IItem obj)
    {
        // Only card items trigger a refresh; other inventory changes are ignored.
        if(obj is PowerUpCardData.Item)
        {
            RefreshTiers();
        }
    }

    private void RefreshTiers()
    {
        if (_tiers != null)
        {
            foreach (PowerUpCardTierItem tier in _tiers)
            {
                tier.Refresh();
            }
        }
    }

    private PowerUpCardTierItem InstatiateTierItem()
    {
        GameObject tierItem = Instantiate(_tierItemPrefab);
        tierItem.SetActive(true);
        // SetParent keeps the world position, so local position and scale are reset right after to
        // place the item at the content origin with unit scale.
        tierItem.transform.SetParent(_content.transform);

        tierItem.transform.localPosition = Vector3.zero;
        tierItem.transform.localScale = Vector3.one;

        return tierItem.GetComponent<PowerUpCardTierItem>();
    }

    private void CardSelected(PowerUpCardItem cardItem)
    {
        _selectedCardItem = cardItem;
        ShowCardDialog(cardItem.transform);
    }

    private void ShowCardDialog(Transform parent)
    {
        _bgDialog.gameObject.SetActive(true);

        // Parenting to the card and zeroing the local position moves the dialog onto the card.
        // Reparenting to the background then keeps that world position, so the dialog sits over
        // the card but lives under the background that DismissDialog hides.
        _dialogBox.transform.SetParent(parent.transform);
        _dialogBox.transform.localPosition = Vector3.zero;
        _dialogBox.transform.localScale = Vector3.one;
        _dialogBox.transform.SetParent(_bgDialog.transform);

        // Updates equip button status
        _equipButton.gameObject.SetActive(_selectedCardItem.Count > 0);
    }

    public void DismissDialog()
    {
        _bgDialog.gameObject.SetActive(false);
    }

    public void EquipCardButtonPressed()
    {
        _equippingCard = true;
        // The equip panel previews the card chosen in the dialog, which stays in _selectedCardItem
        // until a slot is picked.
        _equipCard.Setup(_selectedCardItem.Data);
        _equipCardPanel.gameObject.SetActive(true);
        DismissDialog();

        // The deck animators run only while equipping; DismissEquipCard turns them off again.
        foreach(RotateLerpAnimator lerp in _deckAnimators)
        {
            lerp.enabled = true;
        }
    }

    public void DismissEquipCard()
    {
        _equippingCard = false;
        _equipCardPanel.gameObject.SetActive(false);
        foreach (RotateLerpAnimator lerp in _deckAnimators)
        {
            lerp.enabled = false;
        }
    }

    private void EquipCardOnSlot(EquipCardItem cardItem)
    {
        if (_equippingCard )
        {
            // Writes the selected card into the clicked slot, then leaves equip mode and refreshes
            // the tier items.
            App.UserProfile.SetPowerUpCardSlot(_selectedCardItem.Data, cardItem.Slot, true);
            DismissEquipCard();
            RefreshTiers();
        }
    }
}
