/*
 * Switches a store tab button between its selected and unselected looks. Select makes it
 * non-interactive, applies the selected fill and text colors and hides the decal effect; Deselect
 * reverses all four.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Framework;
using GameScreen;

/// <summary>
/// Store first page button action
/// </summary>
public class StoreBottonButton : MonoBehaviour
{

    [SerializeField]
    private Color _btnSelectedColor;

    [SerializeField]
    private Color _btnUnselectedColor;

    [SerializeField]
    private SetUv2Effect _uiDecal;

    [SerializeField]
    private Button _button;

    [SerializeField]
    private Image _image;

    [SerializeField]
    private Text _buttonText;

    [SerializeField]
    private Color _selectedTextColor;

    [SerializeField]
    private Color _deselectedTextColor;

    /// <summary>
    /// With interaction disabled, the selected button cannot be pressed until Deselect runs.
    /// </summary>
    public virtual void Select()
    {
        _button.interactable = false;
        _image.color = _btnSelectedColor;
        _uiDecal.enabled = false;
        _buttonText.color = _selectedTextColor;
    }

    public virtual void Deselect()
    {
        _button.interactable = true;
        _image.color = _btnUnselectedColor;
        _uiDecal.enabled = true;
        _buttonText.color = _deselectedTextColor;
    }
}
