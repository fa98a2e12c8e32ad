/*
 * Hides its own panel at Start, keeps the Android description over the iOS one, and opens the
 * privacy policy or terms pages through Application.OpenURL.
 */
using UnityEngine;

public class SubscriptionDetails : MonoBehaviour
{
    [SerializeField] private GameObject _iosDescription;
    [SerializeField] private GameObject _androidDescription;
    void Start()
    {
        // Start runs only once, so a later reactivation keeps the panel visible.
        this.gameObject.SetActive(false);
        
        _iosDescription.SetActive(false);
        _androidDescription.SetActive(true);
    }

    public void OpenPrivacyPolicy()
    {
        Application.OpenURL("https://www.publisher.example/games/warmachines/legal/privacy");
    }

    public void OpenTermsOfService()
    {
        Application.OpenURL("https://www.publisher.example/games/warmachines/legal/tos");
    }

}
