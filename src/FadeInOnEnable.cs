/*
 * On each enable, captures the current Image color or CanvasGroup alpha as the target, sets
 * everything to clear, and fades back in over _time seconds shaped by _curve, invoking _OnFinish
 * when done. FadeOut runs the same coroutine in reverse.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class FadeInOnEnable : MonoBehaviour
{
    [SerializeField] private float _time;
    [SerializeField] private AnimationCurve _curve;
    [SerializeField] private UnityEngine.Events.UnityEvent _OnFinish;

    private Color _original;
    private Image _image;
    private CanvasGroup _group;

    private void OnEnable()
    {
        _image = GetComponent<Image>();
        _group = GetComponent<CanvasGroup>();

        if(_image != null)
            _original = _image.color;
        if(_group != null)
            _original = new Color(0,0,0,_group.alpha);

        // Applied before the first coroutine step, so the element never shows at full strength on
        // its first frame.
        SetColor(Color.clear);
        FadeIn();
    }

    private void SetColor(Color color)
    {
        if(_group != null)
        {
            _group.alpha = color.a;
        }
        if(_image != null)
        {
            _image.color = color;
        }
    }

    public void FadeIn()
    {
        StartCoroutine(FadeinCoroutine(Color.clear, _original));
    }

    public void FadeOut()
    {
        StartCoroutine(FadeinCoroutine(_original, Color.clear));
    }

    private IEnumerator FadeinCoroutine(Color a, Color b)
    {
        float elapsed = 0;
        float current = 0;

        while (current < 1)
        {
            elapsed += Time.deltaTime;
            // For example, with _time 0.5 and 0.1 s frames, current goes 0.2, 0.4 and so on; on
            // the last step it can pass 1, and the curve is evaluated there.
            current = elapsed / _time;
            SetColor(Color.Lerp(a, b, _curve.Evaluate(current)));
            // Waits for the end of each frame before the next step.
            yield return new WaitForEndOfFrame();
        }

        _OnFinish.Invoke();
    }
}
