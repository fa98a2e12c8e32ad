/*
 * Shows whichever power-up card the user profile has equipped in one slot, and redraws when the
 * profile reports a slot change. Start subscribes to App.ServerSyncDone and, if a profile already
 * exists, syncs at once. Each sync re-attaches the slot-change handler and redraws. Refresh shows
 * either the empty group, or the card group filled with the card's thumbnail, its title, an
 * outline color for its rarity and a background color for its type. HandleShowingState can hide
 * both groups and block redraws until it is called with true again.
 */
using UnityEngine;
using UnityEngine.UI;

public class EquipCardItem : MonoBehaviour
{
    public System.Action<EquipCardItem> EventCardSelected;

    public int Slot {get{return _slot;}}

    [SerializeField] private int _slot;
    [SerializeField] private Image _thumb;
    [SerializeField] private Text _title;
    [SerializeField] private GameObject _emptyGroup;
    [SerializeField] private GameObject _cardGroup;
    [SerializeField] private Image _bg;
    [SerializeField] private Outline _bgOutline;
    [SerializeField] private GameObject _highlight;
    [SerializeField] private Color _bgSupport;
    [SerializeField] private Color _bgAttack;
    [SerializeField] private Color _bgDefense;
    [SerializeField] private Color _outlineCommon;
    [SerializeField] private Color _outlineRare;
    [SerializeField] private Color _outlineLegendary;

    private int _count;
    /// <summary>
    /// Starts true so that the first sync draws the slot.
    /// </summary>
    private bool _showingState = true;

    private void Start()
    {
        App.ServerSyncDone += ServerSync;

        if(Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            ServerSync();
        }
    }

    private void OnDestroy()
    {
        App.ServerSyncDone -= ServerSync;
        
        // Only unsubscribes while the App singleton is still valid and has a profile, since both
        // are needed to reach the event.
        if(Framework.Singleton<App>.IsValid && App.UserProfile != null)
            App.UserProfile.EquippedPowerUpSlotChanged -= Refresh;
    }

    private void ServerSync()
    {
        // Removing before adding keeps exactly one subscription even when ServerSyncDone fires
        // several times.
        App.UserProfile.EquippedPowerUpSlotChanged -= Refresh;
        App.UserProfile.EquippedPowerUpSlotChanged += Refresh;

        Refresh();
    }

    private void Refresh()
    {
        // While hidden, the groups stay off and any change is picked up by the Refresh in
        // HandleShowingState(true).
        if(!_showingState)
            return;

        UniqueId id = App.UserProfile.GetPowerUpCardIdForSlot(_slot);
        // An empty id means nothing is equipped in this slot.
        if (id == UniqueId.Empty)
        {
            _emptyGroup.SetActive(true);
            _cardGroup.SetActive(false);
        }
        else
        {
            PowerUpCardData cardData = App.NetworkManager.GetPowerUpCardData(id);
            _thumb.sprite = cardData.Thumbnail;
            _title.text = cardData.Title;

            PowerUpCardData.Item item = App.UserProfile.Inventory.FirstOrDefault<User.Inventory.IItem, PowerUpCardData, PowerUpCardData.Item>(cardData, null);
            
            _emptyGroup.SetActive(false);
            _cardGroup.SetActive(true);

            // A rarity other than these three leaves the outline color from the previous refresh
            // unchanged.
            switch(cardData.CardRarity)
            {
                case PowerUpCardData.Rarity.Common:
                    _bgOutline.effectColor = _outlineCommon;
                    break;
                case PowerUpCardData.Rarity.Rare:
                    _bgOutline.effectColor = _outlineRare;
                    break;
                case PowerUpCardData.Rarity.Legendary:
                    _bgOutline.effectColor = _outlineLegendary;
                    break;
            }

            switch(cardData.CardType)
            {
                case PowerUpCardData.Type.Attack:
                    _bg.color = _bgAttack;
                    break;
                case PowerUpCardData.Type.Defense:
                    _bg.color = _bgDefense;
                    break;  
                case PowerUpCardData.Type.Support:
                    _bg.color = _bgSupport;
                    break;                
            }

            // The highlight is cleared only when the slot holds a card; an empty slot leaves it as
            // it was.
            ShowHighlight(false);
        }
    }

    public void CardSelected()
    {
        // Selection is only reported once the profile's chests tutorial is done.
        if(EventCardSelected != null && App.UserProfile.ChestsTutorialDone)
            EventCardSelected(this);
    }

    public void HandleShowingState(bool state)
    {
        _showingState = state;
        if(!state)
        {
            _cardGroup.SetActive(false);
            _emptyGroup.SetActive(false);
        }
        else
        {
            Refresh();
        }
    }

    public void ShowHighlight(bool show)
    {
        // The highlight object is optional.
        if(_highlight != null)
            _highlight.SetActive(show);
    }
}
