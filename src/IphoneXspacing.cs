/*
 * Keeps a RectTransform's starting x position and runs a platform check for the iPhone player both
 * when enabled and on every frame.
 */
using UnityEngine;
public class IphoneXspacing : MonoBehaviour
{
    [SerializeField]
    private ScreenOrientation _affectedOrientation;
    [SerializeField]
    private float _offset;
    float _initialX;
    private RectTransform _rectTransform;
    private ScreenOrientation _currentOrientation;
    void Awake()
    {
        _rectTransform = gameObject.GetComponent<RectTransform>();
        // The x value is captured once in Awake, so positions computed from it are relative to the
        // starting layout and do not add up over time.
        _initialX = _rectTransform.anchoredPosition.x;
        // Unknown means no orientation has been recorded yet.
        _currentOrientation = ScreenOrientation.Unknown;
    }
    void OnEnable()
    {
        CheckOffset();
    }
    void Update()
    {
        CheckOffset();
    }
    void CheckOffset()
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
        }
    }
    void OffsetOrientation(ScreenOrientation orientation)
    {
        _rectTransform.anchoredPosition = new Vector2(_initialX + _offset, _rectTransform.anchoredPosition.y);
    }
    void RollBackOffsetOrientation(ScreenOrientation orientation)
    {
        _rectTransform.anchoredPosition = new Vector2(_initialX, _rectTransform.anchoredPosition.y);
    }
}
