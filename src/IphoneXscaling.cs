/*
 * Caches its RectTransform in Awake and runs CheckScale each time it is enabled, which tests
 * whether the app is running as an iPhone player.
 */
using UnityEngine;
public class IphoneXscaling : MonoBehaviour
{
    private RectTransform _rectTransform;
    void Awake()
    {
        _rectTransform = gameObject.GetComponent<RectTransform>();
    }
    void OnEnable()
    {
        CheckScale();
    }
    void CheckScale()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
        }
    }
}
