/*
 * Groups the cards of one tier. Setup takes the tier from the first card and writes the row title,
 * then Refresh pushes each card into its matching PowerUpCardItem slot and passes their selection
 * events up through EventCardSelected. The requirement label is hidden once the user owns any tank
 * of this tier.
 */
using System;
using System.Collections.Generic;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class PowerUpCardTierItem : MonoBehaviour
{
    public Action<PowerUpCardItem> EventCardSelected;

    [SerializeField]
    private List<PowerUpCardItem> _cardItems;

    [SerializeField]
    private Text _title;
    [SerializeField]
    private Text _unlockRequirement;

    [SerializeField]
    private LocalizationKey _tierKey;
    [SerializeField]
    private LocalizationKey _unlockRequirementKey;

    private int _tier;
    public int Tier
    {
        get { return _tier; }
    }

    private List<PowerUpCardData> _cards;
    /// <summary>
    /// cards must be non-empty, since only the first entry's Tier is read to set the tier for the
    /// whole row.
    /// </summary>
    public void Setup(List<PowerUpCardData> cards)
    {
        _tier = cards[0].Tier;
        _title.text = string.Format(_tierKey.GetLocalized(), _tier);

        _cards = cards;
        Refresh();
    }

    private void SelectedCard(PowerUpCardItem cardItem)
    {
        if (EventCardSelected != null)
        {
            EventCardSelected(cardItem);
        }
    }

    public void Refresh()
    {
        List<TankData> listTankByTier = new List<TankData>(App.NetworkManager.Tanks);
        listTankByTier = listTankByTier.FindAll(x => x.Tier == _tier);
        bool available = false;
        foreach (TankData tankData in listTankByTier)
        {
            var item = tankData.CreateItem();
            if (App.UserProfile.Inventory.Contains(item))
            {
                available = true;
            }
        }

        _unlockRequirement.text = string.Format(_unlockRequirementKey.GetLocalized(), _tier);
        if (available)
        {
            _unlockRequirement.gameObject.SetActive(false);
        }

        // Slots pair with cards by index, so cards needs at least as many entries as _cardItems;
        // any extra cards are ignored.
        for (int i = 0; i < _cardItems.Count; i++)
        {
            _cardItems[i].Setup(_cards[i]);

            // Removing before adding keeps exactly one subscription per slot, however many times
            // Refresh runs.
            _cardItems[i].EventCardSelected -= SelectedCard;
            _cardItems[i].EventCardSelected += SelectedCard;
        }
    }
}
