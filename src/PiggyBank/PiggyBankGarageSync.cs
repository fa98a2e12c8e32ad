using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PiggyBank {
public class PiggyBankGarageSync : MonoBehaviour {
    /// <summary>
    /// Stays true after a successful sync, so later garage visits skip syncing until a forced sync.
    /// </summary>
    private bool _syncedBank = false;
    private int _syncRetries = 0;
    private bool _couldntSync = false;

    // Only needed to sync the local file with server - we do this first to ensure
    // that any events we get before doing a sync have their time offset corrected
    // Also, it'll take a while for the pig to animate in and we don't want it
    // repopulating
    public event SyncEvent SyncFinishedEvent;

    void Awake()
    {
        App.ServerSyncDone += OnServerSync;
    }

    void OnDisable()
    {
        // Disabling kills a running sync, so the retry count is reset so the next sync starts from
        // zero.
        StopAllCoroutines();
        _syncRetries = 0;
    }

    void OnDestroy()
    {
        if (Framework.Singleton<App>.IsValid)
        {
            App.ServerSyncDone -= OnServerSync;
        }
    }

    public void OnGarageHomeShown()
    {
        if (!_syncedBank) {
            SyncBank();
        }
    }

    public void Sync(bool force = true)
    {
        // Forcing clears the synced flag, and a non-forced call on an unsynced bank stays
        // unsynced, so both start a sync.
        _syncedBank = _syncedBank ? !force : false;
        SyncBank();
    }

    void SyncBank()
    {
        // Each call starts its own coroutine, and concurrent ones share the retry counter.
        StartCoroutine(SyncTask());
    }

    IEnumerator SyncTask()
    {
        int syncRetryLimit = 5;
            // At most 5 attempts, with 1 second between failures, so about 4 seconds of pauses
            // before giving up.
            while (!_syncedBank && _syncRetries < syncRetryLimit)
            {
            var task = App.PiggyBankManager.PiggyBankServerSync();
            yield return task;
            _syncRetries++;
            _syncedBank = task.Result;

            // Add a pause to retry the server
            if (!_syncedBank) {
                yield return new WaitForSeconds(1.0f);
            }
        }

        // Set when all attempts failed. Listeners are notified either way.
        _couldntSync = _syncRetries >= syncRetryLimit;
        _syncRetries = 0;

        if (SyncFinishedEvent != null) {
            SyncFinishedEvent(PiggyEvent.Sync);
        }
    }

    void OnServerSync()
    {
        // Every server sync forces the bank to sync again.
        Sync(true);
    }
}
}
