using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Offers a way to go to the app page in Store.
/// </summary>
public class GameUpdate : MonoBehaviour
{
    [SerializeField]
    Text _idValue;

    void Start()
    {
        _idValue.text = App.KeychainToShow();
    }

    /// <summary>
    /// Reuses the rating store URL, so the update target follows the "AppRater" remote config.
    /// </summary>
    public void OpenUpdateURL()
    {
        AppRater.OpenAppPage();
    }
}
