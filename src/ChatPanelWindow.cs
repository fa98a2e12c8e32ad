/*
 * Shows a chat panel by moving it to the screen centre and playing an enter clip, and hides it by
 * playing a leave clip. Open starts a coroutine that plays the leave clip after _minimunOpenTime
 * seconds, or as soon as Close is called. FinishedClosing then marks the panel closed and moves it
 * far off screen.
 */
using System.Collections;
using UnityEngine;

public partial class ChatPanelWindow : MonoBehaviour
{
    [SerializeField] private Animator _animator;
    [SerializeField] private float _minimunOpenTime;
    [SerializeField] private AnimationClip _enterAnimation;
    [SerializeField] private AnimationClip _leaveAnimation;

    private bool _shouldClose;
    private bool _isOpen;

    public bool IsOpen
    {
        get { return _isOpen; }
    }

    void Awake()
    {
        // Centre of the screen in pixels, e.g. (960, 540) on a 1920 by 1080 screen.
        _enabledPosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
        _disabledPosition = new Vector3(5000, 5000, 0);
    }

    private void ShowPosition()
    {
        transform.position = _enabledPosition;
    }

    private void HiddenPosition()
    {
        transform.position = _disabledPosition;
    }

    public void Open()
    {
        ShowPosition();
        _animator.Play(_enterAnimation.name, -1, 0);
        _shouldClose = false;
        _isOpen = true;

        StartCoroutine(CloseWindow());
    }

    public void FinishedOpening()
    {
    }

    public void FinishedClosing()
    {
        _isOpen = false;
        HiddenPosition();
    }

    public void Close()
    {
        _shouldClose = true;
    }

    IEnumerator CloseWindow()
    {
        float timer = 0;

        // Waits frame by frame until the timer reaches the minimum time or Close sets the flag,
        // whichever comes first.
        while (timer < _minimunOpenTime && !_shouldClose)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        _animator.Play(_leaveAnimation.name, -1, 0);
    }
}
