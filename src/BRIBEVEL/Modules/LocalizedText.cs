/*
 * Keeps a UI Text component showing the localized value of its LocalizationKey. The text refreshes
 * on enable, on start, when parameters are set, and whenever LocalizationManager raises
 * LanguageChanged; the subscription is removed on destroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BRIBEVEL.Modules
{
	public class LocalizedText : MonoBehaviour
	{
        #region Constants
        private const string _missingKeyText = "<MISSING KEY>";
        #endregion
        
        #region Serialized fields
        [SerializeField] private LocalizationKey _localizationKey;
        #endregion
        
        #region Private members
        private Text _text;
        private string[] _parameters;
        #endregion
        
        #region Public Methods
        public void SetParameters(params string[] parameters)
        {
            this._parameters = parameters;
            this.UpdateTextContent();
        }
        #endregion
        
        #region Private Methods
        private void OnEnable()
		{
            // The first OnEnable runs before Start has found the Text, so this call does nothing
            // until _text is set.
            this.UpdateTextContent();
        }

        // Use this for initialization
        private void Start ()
		{
			_text = GetComponent<Text> ();
            // Subscribed in Start and removed only in OnDestroy, so a disabled object still
            // updates its text when the language changes.
            LocalizationManager.LanguageChanged += this.UpdateTextContent;
            this.UpdateTextContent();
		}
        
        void OnDestroy()
        {
            LocalizationManager.LanguageChanged -= this.UpdateTextContent;
        }
        
        void UpdateTextContent()
        {
            if (_text != null)
            {
                if (_localizationKey == null)
                {
                    // A missing key shows a placeholder instead of throwing.
                    _text.text = _missingKeyText;
                }
                else
                {
                    _text.text = _localizationKey.GetLocalized(_parameters);
                }
            }
        }
        #endregion
	}
}
