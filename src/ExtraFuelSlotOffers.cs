/*
 * Shows the "get it" offer only to non-paying users and hides itself once App.UserProfile.Paying
 * is true, checked when enabled and then polled every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class ExtraFuelSlotOffers : MonoBehaviour
{
    [SerializeField] private Text _getIt;
    [SerializeField] private Text _owned;
    [SerializeField] private Button _showValuePackWindowButton;

    /// <summary>
    /// True only while the offer is on screen, so Update stops polling after the object has been
    /// hidden.
    /// </summary>
    private bool getIt = false;
    private void OnEnable()
    {
        if (App.UserProfile.Paying)
        {
            gameObject.SetActive(false);
            getIt = false;
        }
        else
        {
            getIt = true;
            _owned.gameObject.SetActive(false);
            _getIt.gameObject.SetActive(true);
            _showValuePackWindowButton.enabled = true;
        }
        
    }

    private void Update()
    {
        if(getIt && App.UserProfile.Paying)
        {
            getIt = false;
            gameObject.SetActive(false);
        }
    }
}
