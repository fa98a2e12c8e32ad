/*
 * Shows one power-up card icon on the energy bar. Activate stores the power-up object and card
 * data, sets the thumbnail and a background color per card type, and shows the icon. Update hides
 * the icon and clears both references once the stored object is destroyed or was never set.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class PowerUpCardEnergyBarIcon : MonoBehaviour
{
    //-----------------------------------------------------------
    #region SerializedVariables
    //-----------------------------------------------------------
    [SerializeField] 
    private Image _thum;
    [SerializeField]
    private Image _bg;
    [SerializeField]
    private Color _bgAttack;
    [SerializeField]
    private Color _bgSupport;
    [SerializeField]
    private Color _bgDefense;
    #endregion
    //-----------------------------------------------------------

    //-----------------------------------------------------------
    #region Properties
    private GameObject _powerUpItem;
    public GameObject PowerUpItem
    {
        get { return _powerUpItem; }
    }

    private PowerUpCardData _data;
    public PowerUpCardData Data
    {
        get { return _data; }
    }
    #endregion
    //-----------------------------------------------------------

    //-----------------------------------------------------------
    public void Activate(GameObject powerUp, PowerUpCardData cardData)
    {
        // Null card data is ignored, leaving the icon as it was.
        if (cardData != null)
        {
            _powerUpItem = powerUp;
            _data = cardData;
            _thum.sprite = _data.Thumbnail;
            gameObject.SetActive(true);

            switch (cardData.CardType)
            {
                case PowerUpCardData.Type.Attack:
                    _bg.color = _bgAttack;
                    break;
                case PowerUpCardData.Type.Support:
                    _bg.color = _bgSupport;
                    break;
                case PowerUpCardData.Type.Defense:
                    _bg.color = _bgDefense;
                    break;
            }
        }

    }

    //-----------------------------------------------------------
    private void Update()
    {
        // Unity reports a destroyed GameObject as null, so this runs on the first Update after the
        // power-up goes away.
        if (_powerUpItem == null && gameObject.activeInHierarchy)
        {
            gameObject.SetActive(false);
            _powerUpItem = null;
            _data = null;
        }
    }

}
