/*
 * Forwards animation start and end events to the window; the end event applies its reward.
 */
using UnityEngine;

public class XmasAnimationCallback : MonoBehaviour
{
    [SerializeField]
    private XmasEventWindow _window;

    public void AnimationStarted()
    {
        _window.AnimationStarted();
    }

    public void AnimationEnded()
    {
        _window.ApplyReward();
    }
}
