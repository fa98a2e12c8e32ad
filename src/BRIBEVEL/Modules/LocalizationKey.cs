/*
 * ScriptableObject asset for one text key. GetLocalized first asks LocalizationManager.GetKey for
 * the id, then looks in Translations for an entry matching CurrentLanguage, then falls back to the
 * first entry, and returns a placeholder if all of these fail. Literal backslash-n sequences
 * become line breaks, and any parameters are applied with string.Format. ToString returns the
 * localized text with no parameters.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BRIBEVEL.Modules
{
    [CreateAssetMenu(fileName = "LocalizationKey", menuName = "BRIBEVEL/Localization Key")]
    public class LocalizationKey : ScriptableObject
    {
        #region Chrome
        [System.Serializable]
        public class LanguageValuePair
        {
            public string Language;

            public string Text;
        }
        #endregion
        
        #region Serialized variables
        [SerializeField]
        private string id;

        [Header("The first element of Translations should be the base language")]
        public List<LanguageValuePair> Translations;

        [SerializeField]
        private string notes;
        #endregion
        #region Constants
        private const string _missingTranslationText = "<MISSING LOCALIZATION>";
        #endregion

        #region Public methods
        public override string ToString()
        {
            return GetLocalized();
        }
        
        public string GetLocalized(params string[] parameters)
        {
            bool wasTranslated = false;
            
            string localizedText = _missingTranslationText;
            // GetKey always assigns keyValue because it is an out parameter, so the IsNullOrEmpty
            // check below can read it even after the else path.
            if (LocalizationManager.GetKey(this.id, out string keyValue))
            {
                // There is a key in the localization text
                localizedText = keyValue;
                wasTranslated = true;
            }
            else
            {
                // Try to find the id in the current language
                var localizedKey = this.Translations.FirstOrDefault(t => t.Language == LocalizationManager.CurrentLanguage);

                if (localizedKey != null)
                {
                    localizedText = localizedKey.Text;
                    wasTranslated = true;
                }
            }

            // If the current language is not found, use first option
            if (!wasTranslated)
            {
                if (!string.IsNullOrEmpty(keyValue))
                {
                    localizedText = keyValue;
                }
                else if (this.Translations != null && this.Translations.Count > 0)
                {
                    // Falls back to the first entry, which the header on Translations says should
                    // be the base language.
                    localizedText = this.Translations.First().Text;
                }
            }

            // Process linefeed characters
            localizedText = localizedText.Replace("\\n", "\n");

            if (parameters != null && parameters.Length > 0)
            {
                // The text is treated as a format string: "{0} coins" with "5" gives "5 coins".
                // Braces that are not placeholders make string.Format throw.
                localizedText = string.Format(localizedText, parameters);
            }
            return localizedText;
        }
        
        #endregion
    }
    
       
  
}
