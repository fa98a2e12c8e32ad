/*
 * Store tab button whose label switches to the selected font size on Select and back to the normal
 * size on Deselect, before the base behaviour runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class CustomsStoreButton : StoreBottonButton
{
    [SerializeField] private Text _text;
    [SerializeField] private int _normalFontSize;
    [SerializeField] private int _selectedFontSize;

    public override void Select()
    {
        _text.fontSize = _selectedFontSize;
        base.Select();
    }

    public override void Deselect()
    {
        _text.fontSize = _normalFontSize;
        base.Deselect();
    }
}
