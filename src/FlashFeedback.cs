/*
 * Shows the attached Image briefly whenever Flash is called, setting its alpha each frame from
 * _fadeCurve over _time seconds and then hiding it again. The Image starts hidden and keeps its
 * original RGB color.
 */
using UnityEngine;
using UnityEngine.UI;
using PiggyBank;

[RequireComponent(typeof(Image))]
public class FlashFeedback : MonoBehaviour
{
    [SerializeField] private AnimationCurve _fadeCurve;
    [SerializeField] private float _time;

    private bool _running;
    private float _currentTime;
    private Image _image;
    private Color _color;

    private void Awake()
    {
        _image = GetComponent<Image>();
        
        // The original color is kept so that only its alpha is changed during a flash.
        _color = _image.color;
        _image.enabled = false;
    }

    public void Flash()
    {
        if(_image == null)
            return;

        // Calling Flash during a run restarts it from the beginning of the curve.
        _running = true;
        _currentTime = 0;
        _image.enabled = true;
    }

    private void FlashEnd()
    {
        if(_image == null)
            return;

        _running = false;
        _image.enabled = false;
    }
    
    // Update is called once per frame
    void Update ()
    {
        if (_running)
        {
            // For example, with _time 0.4 the curve is sampled at 0 on the first frame and then at
            // rising fractions; on the frame where c reaches or passes 1, the curve is applied at
            // that value and the image is hidden.
            float c = _currentTime/_time;
            _color.a = _fadeCurve.Evaluate(c);
            _image.color = _color;

            if (c >= 1)
            {
                FlashEnd();
            }

            // Time is advanced after sampling, so the first frame always uses the curve's value at
            // 0.
            _currentTime += Time.deltaTime;
        }
    }
}
