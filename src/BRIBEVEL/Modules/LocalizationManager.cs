/*
 * Tracks the player's chosen language and announces changes to it. The selected id is cached in a
 * static field and persisted in PlayerPrefs, and SetPreferredLanguage stores a new id and raises
 * LanguageChanged only when the id differs. The static constructor installs a default HTTP GET
 * delegate over SecureNetworking. Only on the first launch, it also stores the device locale as
 * the preferred language and marks detection as done, so a later user choice is not overwritten.
 * GetKey reports no key for any id, so LocalizationKey lookups fall back to the key's own
 * translations.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using BRIBEVEL.Modules.LocalizationModule;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    public class LocalizationManager
    {
        #region Chrome
        [Serializable]
        private class LanguageTranslationContainer
        {
            public List<LanguageTranslation> Translations;
        }

        [Serializable]
        private class LanguageTranslation
        {
            public string Id;
            public int Version;
            public Dictionary<string, string> Translations;
        }

        private class ServerResponseForLanguageUpdate
        {
            public int version;
            public Dictionary<string, string> strings;
        }
        #endregion
        
        #region Events
        public static event Action LanguageChanged;
        #endregion
        
        #region Constants
        private const string keyLocalizationAutoDetected = "Localization.AutoDetected";
        private const string keyLocalizationSelectedLanguage = "Localization.SelectedLanguage";
        #endregion

        #region Static Properties
        /// <summary>
        /// In-memory copy of the PlayerPrefs value. Null or empty means not loaded yet, so an empty
        /// stored value is read from PlayerPrefs again on every access.
        /// </summary>
        private static string selectedLanguageCache;
        
        private static string selectedLanguage
        {
            get
            {
                if (string.IsNullOrEmpty(selectedLanguageCache))
                {
                    selectedLanguageCache = PlayerPrefs.GetString(keyLocalizationSelectedLanguage, string.Empty);
                }
                return selectedLanguageCache;
            }
            set
            {
                // An equal value skips the write. The language is written without
                // PlayerPrefs.Save, while languageAutoDetected saves immediately.
                if (selectedLanguageCache == value)
                {
                    return;
                }
                PlayerPrefs.SetString(keyLocalizationSelectedLanguage, value);
                selectedLanguageCache = value;
            }
        }
        

        /// <summary>
        /// Stored as an int, with 1 for true and 0 for false; a missing key reads as false.
        /// </summary>
        private static bool languageAutoDetected
        {
            get
            {
                return PlayerPrefs.GetInt(keyLocalizationAutoDetected, 0) == 1;
            }
            set
            {
                PlayerPrefs.SetInt(keyLocalizationAutoDetected, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }
        private static LanguageTranslationContainer translationsContainer;
        private static HTTPClientGet httpClientGet;
        private static List<Language> availableLanguages;

        private static string AppId
        {
            get
            {
                var appId = LocalizationData.Data.AppId;
                return appId;
            }
        }
        #endregion
        
        #region Chrome
        /// <summary>
        /// Signature of the GET call; the callback receives a success flag and the response body as
        /// text.
        /// </summary>
        public delegate void HTTPClientGet(string url, string path, string login = null, string password = null, Action<bool, string> callback = null, NameValueCollection queryParameters = null);  
        
        public class Language
        {
            public Language(string id, string displayName)
            {
                this.Id = id;
                this.DisplayName = displayName;
            }

            public string Id { get; private set; }
            public string DisplayName { get; private set; }
        }
        #endregion
        
        #region Static Methods
        /// <summary>
        /// Runs on the first use of the class, so auto-detection happens before any caller can read
        /// CurrentLanguage.
        /// </summary>
        static LocalizationManager()
        {
            if (httpClientGet == null)
            {
                httpClientGet = (url, path, login, password, callback, queryParameters) =>
                {
                    Action<SecureNetworking.Response> callbackLocal = response =>
                    {
                        // A null response is reported as a failure with an empty body, so null is
                        // never passed on to the callback.
                        bool responseSuccessful = response == null ? false : response.IsSuccess;
                        string responseDataAsText = response == null ? string.Empty : response.DataAsText;
                        callback(responseSuccessful, responseDataAsText);
                    };
                    SecureNetworking.Get(url, path, login, password, callbackLocal, queryParameters);
                };
            }
            AutoDetectLanguage();
        }
        
        public static IEnumerable<Language> GetAvailableLanguages()
        {
            return availableLanguages;
        }

        public static string CurrentLanguage
        {
            get
            {
                return selectedLanguage;
            }
        }

        /// <summary>
        /// For every id, sets keyValue to empty and returns false.
        /// </summary>
        public static bool GetKey(string keyId, out string keyValue)
        {
            keyValue = string.Empty;
            return false;
        }

        /// <summary>
        /// When the id is unchanged, returns without raising LanguageChanged. Otherwise the id is
        /// stored before the event fires, so handlers that read CurrentLanguage see the new value.
        /// </summary>
        public static void SetPreferredLanguage(string languageId, Action<bool> languageUpdated = null)
        {
            if (selectedLanguage == languageId)
            {
                return;
            }
            selectedLanguage = languageId;
            if (LanguageChanged != null)
            {
                LanguageChanged();
            }
        }

       
        private static void AutoDetectLanguage()
        {
            // The persisted flag makes detection a one-time step across launches.
            if (languageAutoDetected)
            {
                return;
            }
            var autoDetectedLanguage = Region.Locale;
            SetPreferredLanguage(autoDetectedLanguage);
            // Set after SetPreferredLanguage, so detection is recorded even when the locale equals
            // the stored language and no event fires.
            languageAutoDetected = true;
        }
        
        #endregion
    }
}
