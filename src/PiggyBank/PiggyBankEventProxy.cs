/*
 * Fans piggy-bank events out to a serialized list of receiver objects, each with one flag per
 * event kind. Awake subscribes to six manager events and to the garage sync's finish event. Start
 * then asks the manager to check for new-bank, filled-bank and battle-deposit events, so the
 * handlers are already attached if those checks raise anything. Each handler looks up an
 * IPiggyEventReceiver on every receiver object and calls it only where the matching flag is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PiggyBank {
public class PiggyBankEventProxy : MonoBehaviour {
    /// <summary>
    /// One entry per object. Any mix of flags may be set, and all default to false, so a new entry
    /// receives nothing.
    /// </summary>
    [Serializable]
    public struct Receiver {
        public GameObject ReceiverObject;
        public bool Upgrade, Battle, Filled, Sync, NewBank, Bought, Expired;
    }

    [SerializeField]
    PiggyBankGarageSync _piggySync;

    [SerializeField]
    List<Receiver> _receivers;

    private void Awake()
    {
        App.PiggyBankManager.BattleDepositMade += OnBattle;
        App.PiggyBankManager.UpgradeDepositMade += OnUpgrade;
        App.PiggyBankManager.FilledBankEvent += OnFilled;
        App.PiggyBankManager.NewBankEvent += OnNewBank;
        App.PiggyBankManager.BoughtBankEvent += OnBought;
        App.PiggyBankManager.BankExpiredEvent += OnExpired;
        _piggySync.SyncFinishedEvent += OnSync;
    }

    private void Start()
    {
        App.PiggyBankManager.CheckForNewBankEvent();
        App.PiggyBankManager.CheckForFilledBankEvent();
        App.PiggyBankManager.CheckForBattleDepositEvents();
    }

    private void OnDestroy()
    {
        // Unsubscribes only while App still exists.
        if (Framework.Singleton<App>.IsValid)
        {
            App.PiggyBankManager.BattleDepositMade -= OnBattle;
            App.PiggyBankManager.UpgradeDepositMade -= OnUpgrade;
            App.PiggyBankManager.FilledBankEvent -= OnFilled;
            App.PiggyBankManager.NewBankEvent -= OnNewBank;
            App.PiggyBankManager.BoughtBankEvent -= OnBought;
            App.PiggyBankManager.BankExpiredEvent -= OnExpired;
            _piggySync.SyncFinishedEvent -= OnSync;
        }
    }

    /// <summary>
    /// Upgrade and battle deposits both go to DepositDelegate with the type and amount.
    /// </summary>
    void OnUpgrade(PiggyEvent type, int amount)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            // The flag is tested first. The cast lets Unity's bool conversion skip an object with
            // no receiver component, or one that has been destroyed.
            if (r.Upgrade && (MonoBehaviour)receiver) {
                receiver.DepositDelegate(type, amount);
            }
        }
    }

    void OnBattle(PiggyEvent type, int amount)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.Battle && (MonoBehaviour)receiver) {
                receiver.DepositDelegate(type, amount);
            }
        }
    }

    /// <summary>
    /// New-bank, bought, expired, sync and filled events go to SyncDelegate with the type only.
    /// </summary>
    void OnNewBank(PiggyEvent type)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.NewBank && (MonoBehaviour)receiver) {
                receiver.SyncDelegate(type);
            }
        }
    }

    void OnBought(PiggyEvent type)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.Bought && (MonoBehaviour)receiver) {
                receiver.SyncDelegate(type);
            }
        }
    }

    void OnExpired(PiggyEvent type)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.Expired && (MonoBehaviour)receiver) {
                receiver.SyncDelegate(type);
            }
        }
    }

    void OnSync(PiggyEvent type)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.Sync && (MonoBehaviour)receiver) {
                receiver.SyncDelegate(type);
            }
        }
    }

    void OnFilled(PiggyEvent type)
    {
        foreach (Receiver r in _receivers)
        {
            var receiver = r.ReceiverObject.GetComponent<IPiggyEventReceiver>();
            if (r.Filled && (MonoBehaviour)receiver) {
                receiver.SyncDelegate(type);
            }
        }
    }
}
}
