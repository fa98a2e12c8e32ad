/*
 * Renders one power-up card in a card list. Setup reads the user's inventory, battle deck and tank
 * list to work out how many spare copies exist and whether the card's tier is unlocked, then
 * tints, greys out or locks the card to match. Clicks leave through two callbacks: CardClicked
 * either closes the equip panel or raises EventCardSelected, and CardSelected raises EventCardUse
 * only while spare copies remain. The tutorial highlight swap in HandleEquipBg only happens after
 * ShowTutorialCard has set the _tutorial flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using static User.Inventory;

public class PowerUpCardItem : MonoBehaviour
{
    /// <summary>
    /// Raised by CardClicked, with this card, when the equip panel is not showing.
    /// </summary>
    public Action<PowerUpCardItem> EventCardSelected;
    /// <summary>
    /// Raised by CardSelected only when Count is above zero.
    /// </summary>
    public Action<PowerUpCardItem> EventCardUse;

    [SerializeField]
    private Image _cardThumb;
    [SerializeField]
    private Text _cardTitle;
    [SerializeField]
    private Text _cardCount;
    [SerializeField]
    private Image _bg;
    [SerializeField]
    private Image _countBg;
    [SerializeField]
    private Image _lock;
    [SerializeField]
    private Outline _cardOutline;
    [SerializeField]
    private Outline _countOutline;
    [SerializeField]
    private Color _bgSupport;
    [SerializeField]
    private Color _bgAttack;
    [SerializeField]
    private Color _bgDefense;
    [SerializeField]
    private Color _outlineCommon;
    [SerializeField]
    private Color _outlineRare;
    [SerializeField]
    private Color _outlineLegendary;

    [SerializeField]
    private LocalizationKey _requireTierKey;
    [SerializeField]
    private LocalizationKey _requireTierFullKey;
    [SerializeField]
    private Material _bw;
    [SerializeField]
    private Image _equipBgPanel;
    [SerializeField]
    private Text _tipRequiredTier;
    [SerializeField]
    private Button _useButton;
    [SerializeField]
    private Text _description;
    [SerializeField]
    private GameObject _highlightCard;
    [SerializeField]
    private GameObject _useButtonHighlight;

    private PowerUpCardData _data;

    /// <summary>
    /// Spare copies: the inventory amount minus the copies already placed in the battle deck. It
    /// keeps its previous value (zero on the first Setup) when _cardCount is not assigned.
    /// </summary>
    private int _count;
    /// <summary>
    /// Set by ShowTutorialCard and read by HandleEquipBg to decide whether the highlights are
    /// swapped.
    /// </summary>
    private bool _tutorial;
    public PowerUpCardData Data
    {
        get { return _data; }
    }

    public int Count
    {
        get { return _count; }
    }

    public void Setup(PowerUpCardData data)
    {
        _data = data;
        _cardThumb.sprite = _data.Thumbnail;
        // Every Setup starts with the equip panel hidden.
        _equipBgPanel.gameObject.SetActive(false);

        if (_cardCount != null)
        {
            PowerUpCardData.Item item = App.UserProfile.Inventory.FirstOrDefault(data);
            if (item != null)
            {
                // Counts battle deck entries with this card's UniqueId and skips empty slots; for
                // example, 5 owned and 2 in the deck shows x3.
                int alreadyInBattleDeck = App.UserProfile.BattleDeck.FindAll(x => x != null && x.UniqueId == data.UniqueId).Count;
                _count = App.UserProfile.Inventory.GetAmount(item) - alreadyInBattleDeck;
            }
            else
            {
                _count = 0;
            }

            _cardCount.text = "x" + _count.ToString();
        }

        switch (_data.CardRarity)
        {
            case PowerUpCardData.Rarity.Common:
            {
                _cardOutline.effectColor = _outlineCommon;
                _countOutline.effectColor = _outlineCommon;
                break;
            }
            case PowerUpCardData.Rarity.Rare:
            {
                _cardOutline.effectColor = _outlineRare;
                _countOutline.effectColor = _outlineRare;
                break;
            }
            case PowerUpCardData.Rarity.Legendary:
            {
                _cardOutline.effectColor = _outlineLegendary;
                _countOutline.effectColor = _outlineLegendary;
                break;
            }
            default:
                // A rarity outside the three handled values aborts Setup here, before the colours,
                // lock state and description are applied.
                throw new ArgumentOutOfRangeException();
        }

        switch (_data.CardType)
        {
            case PowerUpCardData.Type.Attack:
            {
                _bg.color = _bgAttack;
                _countBg.color = _bgAttack;
                break;
            }
            case PowerUpCardData.Type.Support:
            {
                _bg.color = _bgSupport;
                _countBg.color = _bgSupport;
                break;
            }
            case PowerUpCardData.Type.Defense:
            {
                _bg.color = _bgDefense;
                _countBg.color = _bgDefense;
                break;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The card counts as unlocked if the inventory holds at least one tank whose Tier equals
        // the card's Tier; the loop keeps going after a match, but the result does not change.
        List<TankData> listTankByTier = new List<TankData>(App.NetworkManager.Tanks);
        listTankByTier = listTankByTier.FindAll(x => x.Tier == _data.Tier);
        bool available = false;
        foreach (TankData tankData in listTankByTier)
        {
            var item = tankData.CreateItem();
            if (App.UserProfile.Inventory.Contains(item))
            {
                available = true;
            }
        }

        if (available)
        {
            _cardTitle.text = _data.Title;
            _countBg.gameObject.SetActive(true);
            _lock.gameObject.SetActive(false);

            if (_count > 0)
            {
                // Null restores the default UI material, while _bw greys the card out when no
                // spare copies remain even though it is unlocked.
                _cardThumb.material = _countBg.material = _bg.material = null;
            }
            else
            {
                _cardThumb.material = _countBg.material = _bg.material = _bw;
            }

            _useButton.gameObject.SetActive(_count > 0);
            _tipRequiredTier.gameObject.SetActive(false);
        }
        else
        {
            // Locked cards show the tier requirement in place of the title, with the tier inserted
            // into the localized format string.
            _cardTitle.text = string.Format(_requireTierKey.GetLocalized(), _data.Tier);
            _tipRequiredTier.text = string.Format(_requireTierFullKey.GetLocalized(), _data.Tier);

            _lock.gameObject.SetActive(true);
            _cardThumb.material = _countBg.material = _bg.material = _bw;
            _useButton.gameObject.SetActive(false);
            _tipRequiredTier.gameObject.SetActive(true);
        }

        _description.text = _data.Description;
    }

    public void CardSelected()
    {
        // Count is only recomputed by Setup, so it reflects the inventory as of the last Setup
        // call.
        if (Count > 0 && EventCardUse != null)
        {
            EventCardUse(this);
        }
    }

    public void CardClicked()
    {
        //By default, we equip using this function, but if a player clicks a tab button and 
        //needs to go back again, then.
        if (_equipBgPanel.gameObject.activeInHierarchy)
        {
            HandleEquipBg(false);
        }
        else
        {
            if (EventCardSelected != null)
            {
                EventCardSelected(this);
            }
        }
    }

    public void HandleEquipBg(bool state)
    {
        _equipBgPanel.gameObject.SetActive(state);
        // Outside the tutorial only the panel toggles; during it, the use-button highlight follows
        // the panel state.
        if (_tutorial)
        {
            _useButtonHighlight.SetActive(state);
            //Hide highlight
            _highlightCard.SetActive(!state);
        }
    }

    public void ShowTutorialCard(bool state)
    {
        // Cards with no spare copies never enter tutorial mode, so their highlight and _tutorial
        // flag stay unchanged.
        if (_count > 0)
        {
            _highlightCard.SetActive(state);
            _tutorial = state;
        }
    }
}
