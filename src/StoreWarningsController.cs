/*
 * Works out store reminders and raises events for the UI to react to. After each server sync, or
 * at Start if a profile already exists, it subscribes to order state, currency and equipped-tank
 * changes. Any of these, enabling the component, or OnScreenShown reruns UpdateReminders. For
 * users with more than one battle, that pass counts delivered items, reports delivered and claimed
 * upgrades of the equipped tank by part, reports whether each part's next level can be bought, and
 * reports whether any advisor tank can be bought.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StoreWarningsController : MonoBehaviour
{
    public event System.Action<TankData.PartName> UpgradeDelivered;
    public event System.Action<TankData.PartName> UpgradeClaimed;
    public event System.Action<TankData.PartName> CanBuyUpgrade;
    public event System.Action<TankData.PartName> CantBuyUpgrade;
    public event System.Action CantBuyAnyUpgrade;
    public event System.Action EquippedTankChanged;
    public event System.Action CanBuyTank;
    public event System.Action CantBuyTank;

    /// <summary>
    /// Raised on every reminder pass, including with zero.
    /// </summary>
    public event System.Action<int> UpgradesArrived;
    public event System.Action<int> TanksArrived;
    public event System.Action<int> CustomsArrived;

    void Start()
    {
        App.ServerSyncDone += RegisterEvents;
        if (App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= RegisterEvents;

            if (App.UserProfile != null)
            {
                UnRegisterEvents();
            }
        }
    }

    void OnEnable()
    {
        // Needs both App and a loaded profile, since UpdateReminders reads the profile directly.
        if (Framework.Singleton<App>.IsValid && App.UserProfile != null) {
            UpdateReminders();
        }
    }

    public void OnScreenShown()
    {
        // Showing the screen reruns the same guarded reminder pass.
        OnEnable();
    }

    void RegisterEvents()
    {
        // Unregistering first keeps handlers from stacking across repeated syncs.
        UnRegisterEvents();

        App.UserProfile.Orders.StateChanged += OnOrderStateChange;
        App.UserProfile.SoftCurrencyChanged += UpdateReminders;
        App.UserProfile.HardCurrencyChanged += UpdateReminders;
        App.UserProfile.EquippedTankChanged += OnEquippedTankChanged;
    }

    void UnRegisterEvents()
    {
        App.UserProfile.Orders.StateChanged -= OnOrderStateChange;
        App.UserProfile.SoftCurrencyChanged -= UpdateReminders;
        App.UserProfile.HardCurrencyChanged -= UpdateReminders;
        App.UserProfile.EquippedTankChanged -= OnEquippedTankChanged;
    }

    void UpdateReminders()
    {
        // With 0 or 1 battles, no reminder event is raised at all.
        if (App.UserProfile.Stats.Battles > 1)
        {
            DeliveredItems();
            ClaimedItems();
            BuyableUpgrades();
            BuyableTanks();
        }
    }

    void DeliveredItems()
    {
        int tanks = 0;
        int upgrades = 0;
        int customs = 0;
        
        // Only Delivered orders are counted. Tanks and customs are counted regardless of tank, but
        // an upgrade counts only if the inventory comparer matches its tank to the equipped one.
        // For example, one delivered order with a tank and two upgrades for the equipped tank
        // gives tanks 1 and upgrades 2.
        foreach (var order in App.UserProfile.Orders.Where(o => o.State == Store.OrderState.Delivered))
        {
            tanks += order.Buyable.Claimables.Count(c => c is TankData.Item);
            customs += order.Buyable.Claimables.Count(c => c is TankCustomsData);
            upgrades += order.Buyable.Claimables.Count(c => c is TankData.Item.BuyablePartUpgrade
                && App.UserProfile.Inventory.Comparer.Equals((User.Inventory.IItem)((TankData.Item.BuyablePartUpgrade)c).Tank, App.UserProfile.EquippedTank));
            UpdateTankUpgrade(order, Store.OrderState.Delivered, UpgradeDelivered);
        }

        if (UpgradesArrived != null)
        {
            UpgradesArrived(upgrades);
        }

        if (TanksArrived != null)
        {
            TanksArrived(tanks);
        }

        if (CustomsArrived != null)
        {
            CustomsArrived(customs);
        }
    }

    void ClaimedItems()
    {
        foreach (var order in App.UserProfile.Orders.Where(o => o.State == Store.OrderState.Claimed))
        {
            UpdateTankUpgrade(order, Store.OrderState.Claimed, UpgradeClaimed);
        }
    }

    void UpdateTankUpgrade(Store.Order order, Store.OrderState state, System.Action<TankData.PartName> callback)
    {
        foreach (var u in order.Buyable.Claimables.OfType<TankData.Item.BuyablePartUpgrade>())
        {
            // Raises the callback once per matching part upgrade in the order, so one order can
            // trigger it several times.
            if (u != null && u.Tank == App.UserProfile.EquippedTank && order.State == state && callback != null)
            {
                callback(u.PartName);
            }
        }
    }

    /// <summary>
    /// Each part of the equipped tank gets exactly one event. CanBuyUpgrade fires when the next
    /// level is allowed, a buyable item exists and the store reports no error. Otherwise
    /// CantBuyUpgrade fires. For example, with parts A and B where only A is buyable, the result is
    /// CanBuyUpgrade(A) and CantBuyUpgrade(B), with no CantBuyAnyUpgrade.
    /// </summary>
    void BuyableUpgrades()
    {
        bool allFalse = true;

        if (App.UserProfile.EquippedTank != null)
        {
            foreach (var u in App.UserProfile.EquippedTank.PartsUpgrades)
            {
                if (App.UserProfile.EquippedTank.PartsUpgrades.CanUpgrade(u.Name, u.Level + 1))
                {
                    var item = App.UserProfile.EquippedTank.GetBuyablePartUpgrade(u.Name, 0);
                    if (item != null && App.Store.CanBuy(item) == Store.OrderError.None)
                    {
                        allFalse = false;
                        if (CanBuyUpgrade != null)
                        {
                            CanBuyUpgrade(u.Name);
                        }

                        // Skips the CantBuyUpgrade call below for this part.
                        continue;
                    }
                }

                if (CantBuyUpgrade != null)
                {
                    CantBuyUpgrade(u.Name);
                }
            }
        }

        // Also raised when no tank is equipped, since the flag then stays true.
        if (allFalse && CantBuyAnyUpgrade != null)
        {
            CantBuyAnyUpgrade();
        }
    }

    /// <summary>
    /// Raises CanBuyTank once, at the first tank the store allows, and stops. Otherwise it raises
    /// CantBuyTank, including when App or the profile is unavailable.
    /// </summary>
    void BuyableTanks()
    {
        if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            foreach (var t in TankAdvisor.TankItemsList)
            {
                if (App.Store.CanBuy(t) == Store.OrderError.None)
                {
                    if (CanBuyTank != null)
                    {
                        CanBuyTank();
                    }

                    return;
                }
            }
        }

        if (CantBuyTank != null)
        {
            CantBuyTank();
        }
    }

    void OnOrderStateChange(Store.Order order)
    {
        // The order itself is ignored; any state change reruns the full pass.
        UpdateReminders();
    }

    void OnEquippedTankChanged()
    {
        // Raised before the recompute, so listeners hear it before the per-part events for the new
        // tank.
        if (EquippedTankChanged != null)
        {
            EquippedTankChanged();
        }

        UpdateReminders();
    }
}
