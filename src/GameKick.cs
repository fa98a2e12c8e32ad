/*
 * Screen shown when the player is kicked. It displays the keychain identifier from App and picks a
 * message for the kick reason.
 */
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class GameKick : MonoBehaviour
{
    [SerializeField]
    Text _idValue;

    [SerializeField]
    LocalizationKey _defaultKey;
    [SerializeField]
    LocalizationKey _multipleAccountKey;
    [SerializeField]
    Text _text;

    void Start()
    {
        _idValue.text = App.KeychainToShow();
    }

    /// <summary>
    /// Only Default and MultipleConnection change the text. Any other reason leaves whatever text
    /// is already shown.
    /// </summary>
    public void SetReason(App.KickReason reason)
    {
        if (reason == App.KickReason.Default)
        {
            _text.text = _defaultKey.GetLocalized();
        }

        if (reason == App.KickReason.MultipleConnection)
        {
            _text.text = _multipleAccountKey.GetLocalized();
        }
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
