/*
 * Shows a connecting panel with one localized message per step and a radial progress fill. Show
 * maps the 1-based step onto a clamped message index and sets a fill target of index/maxIndex.
 * Update keeps the fill creeping by 0.1 per second. While on step 1, Update wraps the fill back to
 * zero when it is full, so it loops.
 */
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class Connecting : MonoBehaviour
{
    [SerializeField]
    Image _background;

    [SerializeField]
    protected LocalizationKey[] _stepMessages;

    [SerializeField]
    protected Text _messageLabel;

    [SerializeField]
    Image _progress;

    int _step;
    float _targetProgress;

    public virtual void Show(int step, bool showBg, bool silent)
    {
        bool refresh = _step == step;
        _step = step;
        int maxStepIndex = _stepMessages.Length - 1;
        // Steps below 1 show the first message and steps past the end show the last. With 4
        // messages, step 3 gives index 2 and a target of 2/3.
        int stepIndex = Mathf.Clamp(_step - 1, 0, maxStepIndex);
        _messageLabel.text = _stepMessages[stepIndex].GetLocalized();
        _background.enabled = showBg;
        gameObject.SetActive(!silent);

        float targetProgress = (float)stepIndex / maxStepIndex;
        // Progress only moves forward, unless the same step is shown again. In that case it snaps
        // back to the target, undoing the creep that Update added.
        if (refresh || _progress.fillAmount <= targetProgress)
        {
            _progress.fillAmount = targetProgress;
        }
    }

    public void Hide()
    {
        _step = 0;
        _progress.fillAmount = 0;
        gameObject.SetActive(false);
    }

    public int Step()
    {
        return _step;
    }

    void Update()
    {
        if (_step == 1 && Mathf.Approximately(_progress.fillAmount, 1.0f))
        {
            _progress.fillAmount = 0.0f;
        }

        _progress.fillAmount += Time.deltaTime * 0.1f;
    }
}
