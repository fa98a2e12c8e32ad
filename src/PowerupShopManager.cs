/*
 * Runs the powerup shop on the client. Init must be called with the stats before any price or
 * limit queries, and it then fetches the shop through a coroutine; the PowerupShop setter raises
 * OnShopUpdate. Buy sends the purchase in the background and applies it locally at once: currency,
 * inventory and the item's purchase count. A failed purchase triggers a server resync.
 */
using Framework;
using HandlerResponses;
using System;
using System.Collections;
using UnityEngine;

public class PowerupShopManager : MonoBehaviour
{
    [SerializeField] private MetagameHandlerClient _metagameHandlerClient;

    private HandlerResponses.PowerupShopStats _powerupShopStats;
    private HandlerResponses.PowerupShop _powerupShop;

    public event Action<HandlerResponses.PowerupShop> OnShopUpdate;

    public HandlerResponses.PowerupShop PowerupShop
    {
        get { return _powerupShop; }
        // Every assignment raises OnShopUpdate, including one that sets the same shop again.
        private set
        {
            _powerupShop = value;
            OnShopUpdate?.Invoke(_powerupShop);
        }
    }

    private void Start()
    {
    }

    /// <summary>
    /// Limit and price both come from _powerupShopStats, so Init must have been called first.
    /// </summary>
    public bool CanBuy(HandlerResponses.PowerupShopItem item)
    {
        if (item.timesBought >= GetMaxBuyAmount(item))
            return false;

        if (App.UserProfile.SoftCurrency < GetPrice(item))
            return false;

        return true;
    }

    public int GetMaxBuyAmount(HandlerResponses.PowerupShopItem item)
    {
        return GetMaxBuyAmount(item.rarity);
    }

    public int GetMaxBuyAmount(string rarity)
    {
        return _powerupShopStats.info[rarity].buyLimitation;
    }

    public int GetPrice(HandlerResponses.PowerupShopItem item)
    {
        return GetPrice(item.rarity, item.tier, item.timesBought);
    }

    /// <summary>
    /// Example: basePrice 100, priceMultiplier 2, timesBought 3 gives 100 * 8 = 800. Math.Pow
    /// returns a double that is truncated to int before the multiply, so a multiplier of 1.5 with
    /// timesBought 3 gives 3.375, truncated to 3. With the tier reduction on and MaxTankTier 3, the
    /// price becomes round(800 * 0.6) = 480.
    /// </summary>
    public int GetPrice(string rarity, int tier, int timesBought)
    {
        int price = _powerupShopStats.info[rarity].basePrice 
                  * (int) Math.Pow(_powerupShopStats.priceMultiplier, timesBought);

        if (_powerupShopStats.tankTierPriceReduction)
        {
			float value = App.UserProfile.MaxTankTier;
			float newValue = value / 5.0f;
			price = Mathf.RoundToInt(price * newValue);
        }

        return price;
    }

    public void MarkAsSeen()
    {
        if (_powerupShop != null)
        {
            _powerupShop.isNew = false;
        }
    }

    public void Init(HandlerResponses.PowerupShopStats powerupShopStats)
    {
        _powerupShopStats = powerupShopStats;
        GetShop();
    }

    /// <summary>
    /// Stopping the coroutines drops any pending fetch or purchase result; local changes Buy has
    /// already made stay in place.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
    }

    public void GetShop()
    {
        StartCoroutine(GetShopInternal());
    }

    private IEnumerator GetShopInternal()
    {
        Task<HandlerResponses.PowerupShop> response = _metagameHandlerClient.GetPowerupShop();

	    yield return response;

        // On failure PowerupShop keeps its previous value and no update event fires.
        if (response.IsFaulted || response.Result == null)
        {
            Debug.LogError("[Powerup Shop Manager] Invalid response");
            yield break;
        }

        PowerupShop = response.Result;

        Analytics.GotNewPowerupShop(PowerupShop);
    }

    /// <summary>
    /// StartCoroutine runs BuyPowerup up to its first yield at once, so the request goes out before
    /// the local changes. The price is read before timesBought is incremented below; reversing that
    /// order would charge the next purchase's price. Returns the matching shop entry, or null if
    /// the id is not in the current shop.
    /// </summary>
    public HandlerResponses.PowerupShopItem Buy(HandlerResponses.PowerupShopItem powerup)
    {
        StartCoroutine(BuyPowerup(powerup));

        App.UserProfile.SoftCurrency -= GetPrice(powerup);

        // Adding the power up to local inventory
        PowerUpCardData data = App.NetworkManager.GetPowerUpCardData(powerup.id);
        App.UserProfile.Inventory.Add(data.CreateItem(), 1);

        HandlerResponses.PowerupShop shop = PowerupShop;

        HandlerResponses.PowerupShopItem boughtPowerup = null;
        foreach (HandlerResponses.PowerupShopItem shopPowerup in shop.shop.powerups)
        {
            if (shopPowerup.id == powerup.id)
            {
                shopPowerup.timesBought += 1;
                boughtPowerup = shopPowerup;
                break;
            }
        }

        return boughtPowerup;
    }

    private IEnumerator BuyPowerup(HandlerResponses.PowerupShopItem powerup)
    {
        Task<bool> response = _metagameHandlerClient.BuyPowerup(powerup.id);

		yield return response;

        // Nothing done locally by Buy is undone here; App.ResyncServer is called instead.
        if (response.IsFaulted || !response.Result)
        {
            Debug.LogError("[Powerup Shop Manager] Purchase failed");
            App.ResyncServer();
        }
        else
        {
            Analytics.BoughtPowerup(powerup);
        }
    }
}
