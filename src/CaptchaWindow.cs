/*
 * Shows a captcha image fetched from a caller-supplied URL builder and hands the typed answer to a
 * verify event. Show and Retry clear the input and call Refresh, which bumps a fetch counter and
 * starts a download coroutine. Downloads that finish after a newer Refresh are dropped, and failed
 * downloads retry after one second. The OK button is enabled only once an image is shown.
 * SetupCaptcha has to run before the first Show, since every fetch invokes the builder.
 */
using System;
using System.Collections;
using GameScreen;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CaptchaWindow : GameScreen.Window
{
    public delegate string CaptchaUrl();

    [Serializable]
    public class VerifyCaptchaEvent : UnityEvent<string> { }

    [Serializable]
    public class AbortEvent : UnityEvent { }

    [SerializeField]
    private Image _panel;

    [SerializeField]
    private InputField _inputField;

    [SerializeField]
    private Text _errorText;

    [SerializeField]
    private Image _captchaImage;

    [SerializeField]
    private VerifyCaptchaEvent _verifyAction;

    [SerializeField]
    private AbortEvent _abortEvent;

    [SerializeField]
    private Button _okButton;

    [SerializeField]
    private Button _closeButton;

    /// <summary>
    /// Invoked on every fetch and retry, so each attempt may get a fresh URL.
    /// </summary>
    private CaptchaUrl _captchaBuilder;

    /// <summary>
    /// Raised on each refresh so that older fetches and their retries stop on their own.
    /// </summary>
    private int _fetchId;

    public void Update()
    {
        // It's assumed that the window stays on top of everything
        // so placing new elements on top of this one is not a problem.
        // This is achieved for now, it may need tweaks if it changes.
        UpdatePosition(_inputField.isFocused);
    }

    public override void Show()
    {
        base.Show();
        Reset();
    }

    public void SetupCaptcha(CaptchaUrl captchaBuilder)
    {
        _captchaBuilder = captchaBuilder;
    }

    public void Retry()
    {
        // Leaves the error text visible and loads a new image with an empty input.
        _errorText.gameObject.SetActive(true);
        Reset();
    }

    public void Refresh()
    {
        _okButton.interactable = false;
        _fetchId++;
        StartCoroutine(FetchImageTask());
    }

    public void Verify()
    {
        string answer = _inputField.text;

        // Empty answers are ignored; after a submission OK stays disabled until the next image
        // finishes loading.
        if (answer.Length > 0 && _verifyAction != null)
        {
            _okButton.interactable = false;
            _verifyAction.Invoke(answer);
        }
    }

    public void Abort()
    {
        Dismiss();

        if (_abortEvent != null)
        {
            _abortEvent.Invoke();
        }
    }

    private IEnumerator RetryTask(float time)
    {
        // Captures the counter so that a Refresh during the wait cancels this retry.
        int id = _fetchId;
        yield return new WaitForSeconds(time);
        if (id != _fetchId)
        {
            yield break;
        }
        StartCoroutine(FetchImageTask());
    }

    private IEnumerator FetchImageTask()
    {
        int id = _fetchId;
        string url = _captchaBuilder();

        using (WWW task = new WWW(url))
        {
            yield return task;

            // A newer Refresh happened while downloading, so this result is stale and is discarded
            // without touching the image or the button.
            if (id != _fetchId)
            {
                yield break;
            }

            if (task.error != null)
            {
                Debug.LogWarning("Failed to download " + url + ": " + task.error);
                StartCoroutine(RetryTask(1f));
            }
            else
            {
                // The texture is created at the downloaded size, and LoadImageIntoTexture then
                // fills it from the downloaded data.
                var texture = new Texture2D(task.texture.width, task.texture.height, TextureFormat.DXT1, false);
                task.LoadImageIntoTexture(texture);

                var rec = new Rect(0, 0, texture.width, texture.height);
                // Pivot at the centre, 100 pixels per unit.
                _captchaImage.sprite = Sprite.Create(texture, rec, new Vector2(0.5f, 0.5f), 100);
                _okButton.interactable = true;
            }
        }
    }

    private void Reset()
    {
        _inputField.text = string.Empty;
        Refresh();
    }

    private void UpdatePosition(bool editing)
    {
        float height = _panel.rectTransform.GetSize().y;
        Vector3 pos = _panel.rectTransform.localPosition;
        // While the input has focus, the panel is lifted by half its height, e.g. a panel 400 high
        // moves to y 200; otherwise it returns to 0.
        pos.y = editing ? height / 2f : 0f;
        _panel.rectTransform.localPosition = pos;
    }
}
