/*
 * Keeps the garage bottom bar in step with store notifications. It shows counts and badges for
 * arrived tanks, upgrades and customizations, and markers for whether an upgrade or a tank can be
 * bought. Handlers are registered with a StoreWarningsController that is found lazily in the scene
 * each time the bar is enabled, and they are removed when the bar is destroyed. ShowLeague
 * switches the leaderboards window to its league tab.
 */
using UnityEngine;
using UnityEngine.UI;

using GameScreen;

public class GarageBottonBar : Window
{
    [SerializeField]
    private LeaderboardsWindow _leaderboardsWindow;

    [SerializeField]
    private GameObject _arrivedTank;
    [SerializeField]
    private GameObject _arrivedUpgrade;
    [SerializeField]
    private GameObject _arrivedCustom;

    [SerializeField]
    private Text _numberOfTanksArrived;
    [SerializeField]
    private Text _numberOfUpgradesArrived;
    [SerializeField]
    private Text _numberOfCustomsArrived;

    [SerializeField]
    private GameObject _canBuyUpgrade;
    [SerializeField]
    private GameObject _canBuyTank;

    private StoreWarningsController _warningController;

    private StoreWarningsController WarningController
    {
        get
        {
            // Unity's null check also treats a destroyed controller as null, so the scene is
            // searched again. The search itself may return null.
            if(_warningController == null)
            {
                _warningController = FindObjectOfType<StoreWarningsController>();
            }
            return _warningController;
        }
    }

    private void OnEnable()
    {
        RegisterEvents();
    }

    private void OnDestroy()
    {
        UnregisterEvents();
    }

    private void RegisterEvents()
    {
        // OnEnable runs on every activation, so removing the handlers first keeps repeated enables
        // from stacking duplicate handlers. Because nothing unregisters on disable, the handlers
        // stay attached while the bar is inactive.
        UnregisterEvents();
        // Precondition: a StoreWarningsController must exist in the loaded scenes when the bar is
        // enabled.
        WarningController.UpgradesArrived += UpgradesArrived;
        WarningController.TanksArrived += TanksArrived;
        WarningController.CustomsArrived += CustomsArrived;

        WarningController.CanBuyUpgrade += CanBuyUpgrade;
        WarningController.CantBuyAnyUpgrade += CantBuyAnyUpgrade;

        WarningController.CanBuyTank += CanBuyTank;
        WarningController.CantBuyTank += CantBuyTank;
    }

    private void UnregisterEvents()
    {
        // The check lets the bar be destroyed after the controller is already gone.
        if(WarningController != null)
        {
            WarningController.UpgradesArrived -= UpgradesArrived;
            WarningController.TanksArrived  -= TanksArrived;
            WarningController.CustomsArrived -= CustomsArrived;

            WarningController.CanBuyUpgrade -= CanBuyUpgrade;
            WarningController.CantBuyAnyUpgrade -= CantBuyAnyUpgrade;

            WarningController.CanBuyTank -= CanBuyTank;
            WarningController.CantBuyTank -= CantBuyTank;
        }
    }

    public void ShowLeague()
    {
        _leaderboardsWindow.CurrentTab = LeaderboardsWindow.LeaderboardTabs.League;
    }

    /// <summary>
    /// An amount of 0 writes "0" and hides the badge; an amount of 3 writes "3" and shows it.
    /// </summary>
    private void TanksArrived(int amount)
    {
        _numberOfTanksArrived.text = amount.ToString();
        _arrivedTank.SetActive(amount > 0);
    }

    private void CustomsArrived(int amount)
    {
        _numberOfCustomsArrived.text = amount.ToString();
        _arrivedCustom.SetActive(amount > 0);
    }

    private void UpgradesArrived(int amount)
    {
        _numberOfUpgradesArrived.text = amount.ToString();
        _arrivedUpgrade.SetActive(amount > 0);
    }

    /// <summary>
    /// Any upgradable part turns on the same single marker.
    /// </summary>
    private void CanBuyUpgrade(TankData.PartName partName)
    {
        _canBuyUpgrade.SetActive(true);
    }

    private void CantBuyAnyUpgrade()
    {
        _canBuyUpgrade.SetActive(false);
    }

    private void CanBuyTank()
    {
        _canBuyTank.SetActive(true);
    }

    private void CantBuyTank()
    {
        _canBuyTank.SetActive(false);
    }
}
