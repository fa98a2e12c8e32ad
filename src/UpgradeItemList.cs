/*
 * One row in the tank part upgrade list, bound to a single part type. RefreshItem reads the
 * equipped tank's level for that part and shows the next level number. It stores the buyable
 * upgrade, or null when no further level is allowed. Each row subscribes once to a shared
 * StoreWarningsController to toggle its delivered and can-buy badges. A click raises
 * EventItemSelected so the owning list can select the row.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;
using BRIBEVEL.Modules;

/// <summary>
/// Carries the chosen upgrade and its part; [Serializable] lets listeners be wired in the
/// Inspector.
/// </summary>
[System.Serializable]
public class UpgradeSelectEvent : UnityEvent<TankData.Item.BuyablePartUpgrade, TankData.PartName> { }

public class UpgradeItemList : UIBehaviour {

    public Action<UpgradeItemList> EventItemSelected;

    [SerializeField] Text _upgradeName = null;
    [SerializeField] TankData.PartName _upgradeType;
    [SerializeField] Image _bgSelected = null;
    [SerializeField] Text _levelText = null;
    [SerializeField] Image _deliveredWarning = null;
    [SerializeField] Image _buyableWarning = null;
    [SerializeField] Color _comparableColor;
    [SerializeField] Color _selectedColor;
    [SerializeField] LocalizationKey _level = null;

    TankData.Item.BuyablePartUpgrade _buyableUpgrade;
    /// <summary>
    /// Static, so all rows share one controller lookup, made lazily on first use.
    /// </summary>
    static StoreWarningsController _s_warningController = null;
    /// <summary>
    /// Prevents double subscription: OnEnable runs on every re-enable, but handlers are removed
    /// only in OnDestroy.
    /// </summary>
    bool _hasRegisteredEvents = false;

    #region Properties
    public TankData.Item.BuyablePartUpgrade BuyableUpgrade {
        get { return _buyableUpgrade; }
    }

    static private StoreWarningsController WarningController {
        get {
            // Unity's overloaded == also treats a destroyed controller as null, so a fresh search
            // runs in that case.
            if (_s_warningController == null) {
                _s_warningController = FindObjectOfType<StoreWarningsController>();
            }
            return _s_warningController;
        }
    }

    public string Name {
        get { return _upgradeName.text; }
    }

    public TankData.PartName Type {
        get { return _upgradeType; }
    }

    protected override void OnEnable() {
        base.OnEnable();
        if (!_hasRegisteredEvents) {
            RegisterEvents();
        }
    }

    private void RegisterEvents() {
        WarningController.UpgradeDelivered += OnUpgradeDelivered;
        WarningController.UpgradeClaimed += OnUpgradeClaimed;
        WarningController.CanBuyUpgrade += OnCanBuyUpgrade;
        WarningController.CantBuyUpgrade += OnCantBuyUpgrade;
        WarningController.EquippedTankChanged += OnEquippedTankChanged;
        _hasRegisteredEvents = true;
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        // Unsubscribing is skipped once the App singleton is no longer valid; reading
        // WarningController may trigger a new FindObjectOfType if the cached controller is gone.
        if (Framework.Singleton<App>.IsValid && WarningController != null) {
            WarningController.UpgradeDelivered -= OnUpgradeDelivered;
            WarningController.UpgradeClaimed -= OnUpgradeClaimed;
            WarningController.CanBuyUpgrade -= OnCanBuyUpgrade;
            WarningController.CantBuyUpgrade -= OnCantBuyUpgrade;
            WarningController.EquippedTankChanged -= OnEquippedTankChanged;
        }
    }

    #endregion
    #region Methods
    public bool CheckDeliveredWarning() {
        if (Framework.Singleton<App>.IsValid && App.UserProfile != null) {
            // Returns true when any order with claimable part upgrades holds one for this row's
            // part on the equipped tank.
            foreach (var order in App.UserProfile.Orders.WhichContainsAnyClaimablesOfType<TankData.Item.BuyablePartUpgrade>()) {
                if (OrderHasMineUpgradeType(order)) {
                    return true;
                }
            }
        }
        return false;
    }

    bool OrderHasMineUpgradeType(Store.Order order) {
        // OfType keeps only part upgrades, so other claimable kinds in the order are skipped.
        foreach (var claimable in System.Linq.Enumerable.OfType<TankData.Item.BuyablePartUpgrade>(order.Buyable.Claimables)) {
            if (claimable != null && claimable.Tank == App.UserProfile.EquippedTank && claimable.PartName == _upgradeType) {
                return true;
            }
        }
        return false;
    }

    public void RefreshItem() {
        // Part types without a case below leave the level at 0.
        int upgradeLevel = 0;
        switch (_upgradeType) {
            case TankData.PartName.Chassis:
                upgradeLevel = App.UserProfile.EquippedTank.PartsUpgrades.Chassis;
                break;
            case TankData.PartName.Muzzle:
                upgradeLevel = App.UserProfile.EquippedTank.PartsUpgrades.Muzzle;
                break;
            case TankData.PartName.Turret:
                upgradeLevel = App.UserProfile.EquippedTank.PartsUpgrades.Turret;
                break;
            case TankData.PartName.Track:
                upgradeLevel = App.UserProfile.EquippedTank.PartsUpgrades.Track;
                break;
            case TankData.PartName.Engine:
                upgradeLevel = App.UserProfile.EquippedTank.PartsUpgrades.Engine;
                break;
        }
        // The row works with the next level: e.g. Turret at level 2 checks CanUpgrade(Turret, 3)
        // and shows "<Level> 3".
        if (App.UserProfile.EquippedTank.PartsUpgrades.CanUpgrade(_upgradeType, upgradeLevel + 1)) {
            _buyableUpgrade = App.UserProfile.EquippedTank.GetBuyablePartUpgrade(_upgradeType, 0);
        } else {
            _buyableUpgrade = null;
        }
        _levelText.text = String.Format("{0} {1}", _level.GetLocalized(), (upgradeLevel + 1));
    }

    public void Selected(bool selected) {
        _bgSelected.color = (selected) ? _selectedColor : _comparableColor;
        // Selected rows get white level text, others grey at 180/255 per channel.
        _levelText.color = (selected) ? RGB(255, 255, 255, 255) : RGB(180, 180, 180, 255);
    }

    // RGB
    Color RGB(int r, int g, int b, int a) {
        // Maps 0–255 channels to Unity's 0–1 floats, e.g. 180 gives about 0.706.
        return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
    }

    #endregion
    #region OnClickEvents
    public void OnSelected() {
        if (EventItemSelected != null) {
            EventItemSelected(this);
        }
    }

    /// <summary>
    /// Each warning handler ignores events for other part types; the delivered badge is hidden
    /// again on claim or on a tank change.
    /// </summary>
    public void OnUpgradeDelivered(TankData.PartName partName) {
        if (partName == _upgradeType) {
            _deliveredWarning.gameObject.SetActive(true);
        }
    }

    public void OnEquippedTankChanged() {
        // A tank change hides the delivered badge whatever the part, since warnings belonged to
        // the previous tank.
        _deliveredWarning.gameObject.SetActive(false);
    }

    public void OnUpgradeClaimed(TankData.PartName partName) {
        if (partName == _upgradeType) {
            _deliveredWarning.gameObject.SetActive(false);
        }
    }

    public void OnCanBuyUpgrade(TankData.PartName partName) {
        if (partName == _upgradeType) {
            _buyableWarning.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// The buyable badge simply follows the latest CanBuy or CantBuy event for this part.
    /// </summary>
    public void OnCantBuyUpgrade(TankData.PartName partName) {
        if (partName == _upgradeType) {
            _buyableWarning.gameObject.SetActive(false);
        }
    }
    #endregion
}
