/*
 * Popup window that loads its message text from a localization key each time it is shown, before
 * the base Window display runs.
 */
using UnityEngine;
using UnityEngine.UI;
using GameScreen;
using BRIBEVEL.Modules;

/// <summary>
/// Store problem popup of the game
/// </summary>
public class StoreErrorPopup : Window
{
    [SerializeField] private Text _titleLabel;
    [SerializeField] private Text _msgLabel;

    [SerializeField] private LocalizationKey _androidMsg;
    [SerializeField] private LocalizationKey _iosMsg;

    public override void Show()
    {
        _msgLabel.text = _androidMsg.GetLocalized();
        base.Show();
    }

}
