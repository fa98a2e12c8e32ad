/*
 * One clickable row in a language list. Setup stores the language and shows its name. A click
 * raises EventItemSelected with the row itself, so the listener reads LanguageData.
 */
using UnityEngine.EventSystems;
using UnityEngine;

public class LanguageListItem : UIBehaviour, IPointerClickHandler
{
    public System.Action<LanguageListItem> EventItemSelected;

    [SerializeField]
    private UnityEngine.UI.Text _label;

    private OptionsWindow.Language _languageData;

    #region Properties

    public OptionsWindow.Language LanguageData
    {
        get
        {
            return _languageData;
        }
    }

    #endregion

    #region Public API

    public void Setup(OptionsWindow.Language languageData)
    {
        _languageData = languageData;

        // Only the language name is displayed; the rest of the data travels through LanguageData.
        _label.text = languageData.language;
    }

    // Selected flag
    public void OnPointerClick(PointerEventData eventData)
    {
        if (EventItemSelected != null)
        {
            EventItemSelected(this);
        }
    }

    #endregion
}
