/*
 * Shows a kill message that stays on screen for _showTime seconds and then fades out. Enabling the
 * object restarts the countdown, makes the image and text fully opaque and plays the optional
 * animations. Update counts down and uses the remaining seconds as alpha. When the time runs out,
 * it deactivates the object and passes itself to EventAccoladeFinished so the owner can reuse it.
 */
using UnityEngine;
using BRIBEVEL.Modules;

public class KillAccolade : MonoBehaviour
{
    [SerializeField]
    private UnityEngine.UI.Image _image;

    [SerializeField]
    private UnityEngine.UI.Image _imageStar;

    [SerializeField]
    private UnityEngine.UI.Text _text;

    [SerializeField]
    private float _showTime;

    [SerializeField]
    private Animation _backgroundImg;

    [SerializeField]
    private Animation _textKill;

    [SerializeField]
    private LocalizationKey _key;

    /// <summary>
    /// Lets Update run the countdown only once per enable. It is cleared when the timer expires, so
    /// later frames do nothing.
    /// </summary>
    private bool _startCounting;
    private float _timer;

    public System.Action<KillAccolade> EventAccoladeFinished;

    // Use this for initialization
    void OnEnable ()
    {
        _startCounting = true;
        _timer = _showTime;

        _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, 1);
        _text.color = new Color(_text.color.r, _text.color.g, _text.color.b, 1);

        if (_backgroundImg != null)
        {
            _backgroundImg.Play();
        }

        if (_textKill != null)
        {
            _textKill.Play();
        }
    }

    public void SetText(string text)
    {
        if (_key == null)
        {
            _text.text = text;
        }
        else
        {
            // The localized string is used as a format pattern, with the caller's text filling
            // {0}.
            _text.text = string.Format(_key.GetLocalized(new string[0]), text);
        }
    }

    // Update is called once per frame
    void Update ()
    {
		if (_startCounting)
        {
            _timer -= Time.deltaTime;

            if (_timer <= 0)
            {
                _startCounting = false;
                gameObject.SetActive(false);

                if (EventAccoladeFinished != null)
                {
                    EventAccoladeFinished(this);
                }
            }

            // Alpha equals the seconds left. With _showTime 3, alpha stays at or above 1 until one
            // second remains, then falls to 0. This also runs on the expiring frame and leaves
            // alpha at or below zero, which is why OnEnable resets it to 1.
            _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, _timer);
            _text.color = new Color(_text.color.r, _text.color.g, _text.color.b, _timer);

            if (_imageStar != null)
            {
                _imageStar.color = new Color(_imageStar.color.r, _imageStar.color.g, _imageStar.color.b, _timer);
            }
        }
    }
}
