/*
 * Shows a list of localized messages one at a time in a text label. ProcessMessage displays
 * _messages[_current], either instantly or through a scale animation that ends with a sound, and
 * then raises the message's OnDisplay event. Auto messages wait DisplayTime and then call Next,
 * which moves the index and starts a new ProcessMessage. _processId tags each run, so only the
 * newest can auto-advance.
 */
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine;
using Framework;
using System.Collections;
using System.Collections.Generic;

public class MessageSequenceWindow : GameScreen.Window {
    #region Editable attributes.

    /// <summary>
    /// One entry of the sequence: Animate picks the scale-in display, and Auto with DisplayTime
    /// makes it advance by itself after that many seconds.
    /// </summary>
    [System.Serializable]
    public class InfoMessage {
        public BRIBEVEL.Modules.LocalizationKey LocalizationKey;
        public bool Auto;
        public bool Animate;
        public float DisplayTime;
        public UnityEvent OnDisplay;

        public string Message {
            get {
                return LocalizationKey.GetLocalized();
            }
        }
    }

    [SerializeField]
    private Text _messageLabel;

    [SerializeField]
    private AnimationCurve _textScaleAnim;

    [SerializeField]
    private float _textScaleAnimTime;

    [SerializeField]
    private AudioClipInfo _audioClip;

    #endregion Editable attributes.

    #region Non-editable attributes.

    private AudioSource _audioSource;
    [SerializeField]
    private List<InfoMessage> _messages;

    /// <summary>
    /// Ranges from 0 to _messages.Count; the value Count means past the end, and nothing new is
    /// shown.
    /// </summary>
    private int _current;

    /// <summary>
    /// Incremented by every ProcessMessage call; each coroutine keeps its own copy to compare
    /// later.
    /// </summary>
    private int _processId;

    #endregion Non-editable attributes.

    #region Methods.

    // Pre-initializations.
    protected override void Awake() {
        base.Awake();
        // Music
        _audioSource = gameObject.CreateAudioSource(_audioClip.Clip, 1.0f, _audioClip.OutputAudioMixerGroup);
        _audioSource.spatialBlend = 0;
    }

    void Start() {
        StartCoroutine(ProcessMessage());
    }

    IEnumerator ProcessMessage() {
        int id = ++_processId;
        // An index past the end, or an empty list, displays nothing and leaves the label's last
        // text in place.
        if (_messages.Count > 0 && _messages.Count > _current) {
            InfoMessage m = _messages[_current];
            if (m.Animate) {
                //Show the Text ./
                string newText = m.Message;
                StartCoroutine(AnimTextCoroutine(newText));
            } else {
                _messageLabel.transform.localScale = Vector3.one;

                _messageLabel.text = m.Message;
            }

            //Event
            m.OnDisplay.Invoke();

            if (m.Auto) {
                yield return new WaitForSeconds(m.DisplayTime);
                if (id == _processId) {
                    Next();
                }
            }
        }
    }

    public void Next() {
        // Clamping to Count makes repeated Next calls stop past the end. With 3 messages, 2
        // becomes 3 and then stays 3.
        _current = Mathf.Clamp(_current + 1, 0, _messages.Count);
        // Earlier coroutines are not stopped, but a pending auto-advance is ignored once a newer
        // message has been processed.
        StartCoroutine(ProcessMessage());
    }

    public void Previous() {
        // From 3, Previous returns to the last message, index 2.
        _current = Mathf.Clamp(_current - 1, 0, _messages.Count);
        StartCoroutine(ProcessMessage());
    }

    public void Stop() {
        // Halts pending auto-advances and animations; the index itself is unchanged.
        StopAllCoroutines();
    }

    IEnumerator AnimTextCoroutine(string text) {
        _messageLabel.text = text;
        float t = 0f;
        float per = 0;
        // Scale follows the curve over _textScaleAnimTime seconds. The final frame evaluates
        // slightly past 1, since the loop exits only once per exceeds 1.
        while (per <= 1f) {
            t += Time.deltaTime;
            per = t / _textScaleAnimTime;
            float size = _textScaleAnim.Evaluate(per);
            _messageLabel.transform.localScale = new Vector3(size, size, size);
            yield return new WaitForEndOfFrame();
        }
        // The sound plays only after the animation, so messages shown without animation stay
        // silent.
        _audioSource.PlayOneShot(_audioClip);
    }

    #endregion Methods.

}
