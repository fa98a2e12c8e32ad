/*
 * Turns profile and game events into on-screen notifications. Each handler looks up its GameEvent
 * entry in the inspector list by enum value, formats the entry's localized string with a value,
 * and posts it to _notificationsController for 3 seconds. The VIP handlers are subscribed after
 * each server sync, using remove-then-add so they are attached once; piggy bank deposits arrive
 * through the IPiggyEventReceiver DepositDelegate; PartyCreated, Sniper3dCrossReward and
 * ChatMention are public entry points.
 */
using PiggyBank;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GameEventsController : MonoBehaviour, IPiggyEventReceiver
{
    [SerializeField] private NotificationsController _notificationsController;
    

    /// <summary>
    /// One inspector row that maps an event kind to its icon and its localized format string.
    /// </summary>
    [Serializable]
    public struct GameEvent
    {
        public GameEvents gameEvent;
        public Sprite sprite;
        public BRIBEVEL.Modules.LocalizationKey key;
    }

    [SerializeField] private List<GameEvent> _gameEvents;

    private void Awake()
    {
        App.ServerSyncDone += RegisterEvents;

        if(Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            RegisterEvents();
        }
    }

    private void RegisterEvents()
    {
        App.UserProfile.VipPointsChanged -= AppUserProfileVipPointsChanged;
        App.UserProfile.VipPointsChanged += AppUserProfileVipPointsChanged;

        App.UserProfile.VipLevelChanged -= AppUserProfileVipLevelChanged;
        App.UserProfile.VipLevelChanged += AppUserProfileVipLevelChanged;
    }

    private void OnDestroy()
    {
        App.ServerSyncDone -= RegisterEvents;

        if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
        {
            App.UserProfile.VipPointsChanged -= AppUserProfileVipPointsChanged;
            App.UserProfile.VipLevelChanged -= AppUserProfileVipLevelChanged;
        }
    }

    private void AppUserProfileVipPointsChanged(int arg1, int arg2)
    {
        // When no entry matches, List.Find returns the default GameEvent struct.
        GameEvent gameEvent = _gameEvents.Find(x => x.gameEvent == GameEvents.VipPoints);
        // The quantity shown is arg2 minus arg1, for example 120 and 150 give 30.
        int qty = arg2 - arg1;

        string message = string.Format(gameEvent.key.GetLocalized(), qty);
        _notificationsController.AddNotification(message, gameEvent.sprite, NotificationsController.MessageType.TextIcon, 3f);
    }

    private void AppUserProfileVipLevelChanged()
    {
        GameEvent gameEvent = _gameEvents.Find(x => x.gameEvent == GameEvents.VipLevelUp);
        // The new level is read from the profile, since this event carries no arguments.
        int qty = App.UserProfile.VipLevel.VipLevel;

        string message = string.Format(gameEvent.key.GetLocalized(), qty);
        _notificationsController.AddNotification(message, gameEvent.sprite, NotificationsController.MessageType.IconText, 3f);
    }

    public void PartyCreated(string leaderName)
    {
        GameEvent gameEvent = _gameEvents.Find(x => x.gameEvent == GameEvents.PartyCreated);
        
        string message = string.Format(gameEvent.key.GetLocalized(), leaderName);
        _notificationsController.AddNotification(message, gameEvent.sprite, NotificationsController.MessageType.IconText, 3f);
    }

    #region IPiggyEventReceiver implementation

    public DepositEvent DepositDelegate
    {
        get
        {
            return OnPiggyDeposit;
        }
    }

    public SyncEvent SyncDelegate
    {
        get
        {
            // No sync callback is provided; only deposits are handled.
            return null;
        }
    }

    

    private void OnPiggyDeposit(PiggyEvent type, int amount)
    {
        // Only Moneta and Battle deposits produce a notification.
        if(type != PiggyEvent.Moneta && type != PiggyEvent.Battle)
            return;

        // Battle deposits are skipped when the piggy bank manager reports that the reward is
        // announced at the end of the battle.
        if(type == PiggyEvent.Battle && App.PiggyBankManager.NotifyBattleRewardAtBattleEnd())
            return;

        GameEvent gameEvent = _gameEvents.Find(x => x.gameEvent == GameEvents.PiggyBankDeposit);

        
        string message = string.Format(gameEvent.key.GetLocalized(), amount.ToString());
        _notificationsController.AddNotification(message, gameEvent.sprite, NotificationsController.MessageType.IconText, 3f);

    }

    #endregion

    public void Sniper3dCrossReward()
    {
        var gameEvent = _gameEvents.Find(x => x.gameEvent == GameEvents.SniperCrossReward);

        // This text is used as it is, without formatting.
        var message = gameEvent.key.GetLocalized();
        _notificationsController.AddNotification(message, gameEvent.sprite, NotificationsController.MessageType.IconText, 3f);
    }

    public void ChatMention(string author, string message)
    {
        var builtMessage = author + ": " + message;
        // Uses the overload without a sprite, showing the text as "author: message".
        _notificationsController.AddNotification(builtMessage, 3f);
    }

    /// <summary>
    /// Each value is matched against the gameEvent field of one entry in _gameEvents.
    /// </summary>
    public enum GameEvents
    {
        VipPoints,
        PartyCreated,
        VipLevelUp,
        PiggyBankDeposit,
        SniperCrossReward,
    }
}
