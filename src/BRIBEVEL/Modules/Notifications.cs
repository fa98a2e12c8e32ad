/*
 * Keeps a list of pending local notifications in step with the app's foreground state. Going to
 * the background or quitting builds the list from the registered scheduler and retention messages,
 * logs it and stores it; coming back logs the ones already due as delivered and clears it. Nothing
 * is built until permission has been recorded. The first call of any public entry point subscribes
 * to ModulesHost, then loads and clears what the last run stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Local notifications. When the app goes to the background the registered scheduler is asked
    /// for its notifications and the retention messages are spread over the following days; the
    /// ones still ahead are scheduled. Coming back cancels them, and any whose time has passed
    /// count as delivered. The schedule is kept in PlayerPrefs.
    /// </summary>
    public static class Notifications
    {
        public class GameNotification
        {
            public DateTime fireUTCDate;
            public string message;
            public string analyticsId;
        }

        public class UserData
        {
            public UserData(string userId, HashSet<string> optOuts)
            {
                UserId = userId;
                OptOuts = optOuts;
            }

            public string UserId { get; private set; }
            public HashSet<string> OptOuts { get; private set; }
        }

        private const string _keyPermission = "BRIBEVEL.Notifications.Permission";
        private const string _keySchedule = "BRIBEVEL.Notifications.Schedule";

        /// <summary>
        /// Days of absence after which the retention messages fire, in order.
        /// </summary>
        private static readonly int[] _retentionDays = { 1, 3, 7, 14, 30 };

        /// <summary>
        /// One scheduler and one retention source are held; registering again replaces the previous
        /// one.
        /// </summary>
        private static Func<IEnumerable<GameNotification>> _scheduler;
        private static Func<GameNotification[]> _retentionMessages;
        private static List<GameNotification> _scheduled = new List<GameNotification>();
        private static bool _listening;

        public static UserData UserPushData { get; set; }

        public static void AskForPermission()
        {
            if (!PlayerPrefs.HasKey(_keyPermission))
            {
                // Android grants local notifications without asking.
                PlayerPrefs.SetInt(_keyPermission, 1);
                PlayerPrefs.Save();
                Debug.Log("Notifications: permission granted");
            }
            Listen();
        }

        public static void RegisterLocalScheduler(Func<IEnumerable<GameNotification>> scheduler)
        {
            _scheduler = scheduler;
            Listen();
        }

        public static void RegisterCustomRetentationMessages(Func<GameNotification[]> retentionMessages)
        {
            _retentionMessages = retentionMessages;
            Listen();
        }

        /// <summary>
        /// On the first call the schedule left by the last run is read back and cancelled, since
        /// the app is in the foreground again.
        /// </summary>
        private static void Listen()
        {
            // Subscribing more than once would run Schedule several times per pause, so the flag
            // guards the event hookups.
            if (_listening)
            {
                return;
            }
            _listening = true;
            ModulesHost.ApplicationPaused += OnApplicationPaused;
            ModulesHost.ApplicationQuitting += Schedule;
            // Creates the host, so pauses reach us.
            var host = ModulesHost.Instance;
            // Loading then cancelling logs the entries of the previous run that came due while the
            // app was closed, and empties the stored schedule.
            Load();
            Cancel();
        }

        private static void OnApplicationPaused(bool paused)
        {
            if (paused)
                Schedule();
            else
                Cancel();
        }

        private static void Schedule()
        {
            // Without recorded permission it returns before the stored schedule is touched.
            if (PlayerPrefs.GetInt(_keyPermission, 0) != 1)
            {
                return;
            }

            DateTime now = AppDateTime.UtcNow;
            var notifications = new List<GameNotification>();
            if (_scheduler != null)
            {
                notifications.AddRange(_scheduler());
            }
            if (_retentionMessages != null)
            {
                var messages = _retentionMessages();
                // The i-th message takes the i-th day, so messages past the fifth are dropped:
                // three messages fire after 1, 3 and 7 days.
                for (int i = 0; i < messages.Length && i < _retentionDays.Length; i++)
                {
                    // The callback's objects are changed in place; an empty analyticsId on the
                    // second message becomes Retention3.
                    messages[i].fireUTCDate = now.AddDays(_retentionDays[i]);
                    if (string.IsNullOrEmpty(messages[i].analyticsId))
                    {
                        messages[i].analyticsId = "Retention" + _retentionDays[i];
                    }
                    notifications.Add(messages[i]);
                }
            }

            // Entries already due are dropped; the rest are kept earliest first, which is also the
            // saved order.
            _scheduled = notifications.Where(n => n.fireUTCDate > now).OrderBy(n => n.fireUTCDate).ToList();
            foreach (var notification in _scheduled)
            {
                Debug.Log("Notifications: scheduled " + notification.analyticsId + " at " + notification.fireUTCDate.ToString("u") + ": " + notification.message);
            }
            Save();
        }

        private static void Cancel()
        {
            // Entries at or before now count as delivered; every entry is dropped either way,
            // since the app is in front again.
            DateTime now = AppDateTime.UtcNow;
            foreach (var notification in _scheduled.Where(n => n.fireUTCDate <= now))
            {
                Debug.Log("Notifications: delivered " + notification.analyticsId);
            }
            _scheduled.Clear();
            Save();
        }

        private static void Load()
        {
            // A missing key reads as an empty JSON array, giving an empty schedule.
            var entries = SimpleJson.SimpleJson.DeserializeObject(PlayerPrefs.GetString(_keySchedule, "[]")) as SimpleJson.JsonArray;
            // RoundtripKind keeps the UTC kind written by the "o" format in Save, so comparisons
            // with AppDateTime.UtcNow stay in UTC.
            _scheduled = entries.Cast<SimpleJson.JsonObject>().Select(e => new GameNotification
            {
                fireUTCDate = DateTime.Parse((string)e["fireUTCDate"], null, System.Globalization.DateTimeStyles.RoundtripKind),
                message = (string)e["message"],
                analyticsId = (string)e["analyticsId"]
            }).ToList();
        }

        private static void Save()
        {
            var entries = _scheduled.Select(n => new SimpleJson.JsonObject
            {
                { "fireUTCDate", n.fireUTCDate.ToString("o") },
                { "message", n.message },
                { "analyticsId", n.analyticsId }
            });
            PlayerPrefs.SetString(_keySchedule, SimpleJson.SimpleJson.SerializeObject(entries.ToList()));
            PlayerPrefs.Save();
        }
    }
}
