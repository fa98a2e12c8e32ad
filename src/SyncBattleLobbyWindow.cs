/*
 * Drives the sync battle lobby screen from app events. Start subscribes to clan war updates, the
 * battle countdown, connection results and the equip cards; OnDestroy removes the app and network
 * handlers. Each enable resets the status to waiting, shows the leave button and redraws both
 * clans. When the countdown event arrives, the status shows the seconds left, leaving is hidden
 * and the opponent's players are revealed. A failed server connection leaves the lobby and returns
 * to the boot screen.
 */
using System;
using Framework;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;


public class SyncBattleLobbyWindow : GameScreen.Window
{
    [SerializeField] private SyncBattleLobbyClan _myClan;
    [SerializeField] private SyncBattleLobbyClan _opponentClan;
    [SerializeField] private EquipCardItem[] _equipCardItems;
    [SerializeField] private GameScreen.UIScreen powerUpScreen;
    [SerializeField] private QuickEquipPowerUpCards _quickEquipPopUp;

    [SerializeField] private Text _statusLabel;
    [SerializeField] private LocalizationKey _waitingForPlayersKey;
    [SerializeField] private LocalizationKey _battleStartsInKey;

    [SerializeField] private GameObject _leaveLobbyButton;

    private GameScreen.ScreenManager _screenManager;
    private TankNetworkManager _networkManager;

    public void Start()
    {
        // Found at start rather than serialized; QuickEquiPressed, LeaveLobby and
        // ConnectToServerResult all rely on it.
        _screenManager = Object.FindObjectOfType<GameScreen.ScreenManager>();

        App.ClanWarUpdated += UpdateUI;
        App.SyncBattleStartInSeconds += SyncBattleStart;

        _networkManager = App.NetworkManager;
        _networkManager.ConnectToServerResultEvent += ConnectToServerResult;

        foreach (var equipCard in _equipCardItems)
        {
            equipCard.EventCardSelected += QuickEquiPressed;
        }
    }

    private void QuickEquiPressed(EquipCardItem cardItem)
    {
        _quickEquipPopUp.SetUp(cardItem.Slot);
        _screenManager.ShowScreen(powerUpScreen);
    }

    private void OnDestroy()
    {
        _networkManager.ConnectToServerResultEvent -= ConnectToServerResult;
        
        // App may already be gone when this object is destroyed, so its handlers are removed only
        // while the singleton is valid.
        if (Singleton<App>.IsValid)
        {
            App.ClanWarUpdated -= UpdateUI;
            App.SyncBattleStartInSeconds -= SyncBattleStart;
        }
        
        StopAllCoroutines();
    }

    private void SyncBattleStart(int remainingSeconds)
    {
        _statusLabel.text = _battleStartsInKey.GetLocalized(new[] { remainingSeconds.ToString() });
        _leaveLobbyButton.SetActive(false);
        _opponentClan.RevealPlayers();
    }

    private void OnEnable()
    {
        _leaveLobbyButton.SetActive(true);
        _statusLabel.text = _waitingForPlayersKey.GetLocalized(new string[0]);

        UpdateUI();
    }
    
    /// <summary>
    /// Also runs on every ClanWarUpdated event, so it does nothing while the window is hidden, and
    /// OnEnable calls it to catch up.
    /// </summary>
    private void UpdateUI()
    {
        if (!gameObject.activeInHierarchy || App.ClanWar == null)
            return;
        
        _myClan.Setup(App.ClanWar.clanId);
        _opponentClan.Setup(App.ClanWar.opponentId);
    }

    public void LeaveLobby()
    {
        App.LeaveSyncBattleLobby();
        _screenManager.Back();
    }
    
    private void ConnectToServerResult(bool success, short errorCode)
    {
        if (!success)
        {
            App.LeaveSyncBattleLobby();
            _screenManager.ShowScreen(_screenManager.BootScreen);
        }
    }
}
