/*
 * Forwards analytics to every non-abstract IAnalyticsLogger type with a public parameterless
 * constructor, found by scanning the loaded assemblies on first use and creating each once. Values
 * set through SetHeaderModifier go to smart loggers as user attributes and are merged into each
 * event's parameters for the other loggers. A component created at start-up turns the app's start,
 * pause, resume and quit into session calls, and PlayerPrefs keeps the install id and the
 * unique-event flags across launches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BRIBEVEL.Modules.AnalyticsModule;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Analytics backend. Events are written to the log and forwarded to every IAnalyticsLogger
    /// found in the loaded assemblies. A unique event is sent once per install. The component
    /// lives on a hidden object created at start-up and follows the app's sessions.
    /// </summary>
    public class Analytics : MonoBehaviour
    {
        private const string _keyFirstInstallId = "BRIBEVEL.Analytics.FirstInstallId";
        private const string _keyUniquePrefix = "BRIBEVEL.Analytics.Unique.";

        private static readonly Dictionary<string, object> _headers = new Dictionary<string, object>();
        private static List<IAnalyticsLogger> _loggers;

        /// <summary>
        /// No advertising id exists on this platform.
        /// </summary>
        public static string AdId
        {
            get { return null; }
        }

        /// <summary>
        /// Made on the first launch and kept in PlayerPrefs.
        /// </summary>
        public static string FirstInstallId
        {
            get
            {
                // An empty stored value counts as missing, so a new GUID is made and saved at
                // once, and later reads return it.
                string id = PlayerPrefs.GetString(_keyFirstInstallId, string.Empty);
                if (string.IsNullOrEmpty(id))
                {
                    id = Guid.NewGuid().ToString();
                    PlayerPrefs.SetString(_keyFirstInstallId, id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        private static List<IAnalyticsLogger> Loggers
        {
            get
            {
                // The list is built once and cached, so assemblies loaded after the first use are
                // not scanned.
                if (_loggers == null)
                {
                    _loggers = new List<IAnalyticsLogger>();
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] types;
                        try
                        {
                            types = assembly.GetTypes();
                        }
                        catch (System.Reflection.ReflectionTypeLoadException e)
                        {
                            // The exception still holds the types that did load, with nulls for
                            // those that failed; the nulls are dropped so the rest can be checked.
                            types = e.Types.Where(t => t != null).ToArray();
                        }
                        foreach (var type in types)
                        {
                            if (typeof(IAnalyticsLogger).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface && type.GetConstructor(Type.EmptyTypes) != null)
                            {
                                _loggers.Add((IAnalyticsLogger)Activator.CreateInstance(type));
                            }
                        }
                    }
                }
                return _loggers;
            }
        }

        /// <summary>
        /// Sets a value sent with every later event.
        /// </summary>
        public static void SetHeaderModifier(string key, object value)
        {
            _headers[key] = value;
            // Smart loggers get a copy of all headers set so far, not only the changed one.
            var attributes = new Dictionary<string, object>(_headers);
            foreach (var logger in Loggers.Where(l => l.IsSmart))
            {
                logger.SetUserAttributes(attributes);
            }
        }

        public static void LogEvent(string eventId, Dictionary<string, object> parameters = null, bool unique = false)
        {
            if (unique)
            {
                string key = _keyUniquePrefix + eventId;
                // The flag is saved before the event is sent, so any later call with the same id
                // returns here.
                if (PlayerPrefs.HasKey(key))
                {
                    return;
                }
                PlayerPrefs.SetInt(key, 1);
                PlayerPrefs.Save();
            }

            // Parameters override headers on a clash: with header level=3 and parameter level=4
            // the merged set holds level=4.
            var withHeaders = new Dictionary<string, object>(_headers);
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    withHeaders[parameter.Key] = parameter.Value;
                }
            }
            Debug.Log("[Analytics] " + eventId + Describe(withHeaders));

            foreach (var logger in Loggers)
            {
                // Smart loggers already hold the headers as attributes, so they get only the
                // caller's parameters; the others get the merged set.
                if (logger.IsSmart)
                {
                    if (parameters == null)
                        logger.LogEvent(eventId);
                    else
                        logger.LogEvent(eventId, parameters);
                }
                else
                {
                    logger.LogEvent(eventId, withHeaders);
                }
            }
        }

        private static string Describe(Dictionary<string, object> parameters)
        {
            var text = new StringBuilder();
            foreach (var parameter in parameters)
            {
                // For a=1 and b=2 this gives text like " {a=1, b=2}"; no entries give an empty
                // string.
                text.Append(text.Length == 0 ? " {" : ", ").Append(parameter.Key).Append('=').Append(parameter.Value);
            }
            return text.Length == 0 ? string.Empty : text.Append('}').ToString();
        }

        /// <summary>
        /// Runs after the first scene loads without any scene object; DontDestroyOnLoad keeps the
        /// session callbacks alive across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void CreateInstance()
        {
            var go = new GameObject("BRIBEVEL.Analytics");
            DontDestroyOnLoad(go);
            go.AddComponent<Analytics>();
        }

        private void Awake()
        {
            // Read before FirstInstallId, whose getter creates the key and would hide the first
            // session.
            bool firstSession = !PlayerPrefs.HasKey(_keyFirstInstallId);
            Debug.Log("[Analytics] install " + FirstInstallId + (firstSession ? " (first session)" : string.Empty));
            foreach (var logger in Loggers)
            {
                logger.StartSession(firstSession);
            }
        }

        private void OnApplicationPause(bool paused)
        {
            foreach (var logger in Loggers)
            {
                if (paused)
                    logger.PauseSession();
                else
                    logger.ResumeSession();
            }
        }

        private void OnApplicationQuit()
        {
            foreach (var logger in Loggers)
            {
                logger.EndSession();
            }
        }
    }
}
