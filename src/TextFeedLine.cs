/*
 * One slot of the text feed. It holds a label and a countdown and decreases the countdown in
 * Update. When the countdown drops below zero, it clears itself and raises FadeEndEvent so the
 * owner can shift the lines up.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class TextFeedLine : MonoBehaviour
{
    [SerializeField]
    private Text _label = null;

    public string Text { get { return _label.text; } }
    public bool InUse { get; private set; }

    public float DisplayTime { get; private set; }

    public Action<TextFeedLine> FadeEndEvent;

    private void Start()
    {
        Clear();
    }

    public void Show(string text, float time)
    {
        _label.text = text;
        // A time of zero or less shows the text but leaves the slot free, so it never counts down
        // and the next AddLine may take the slot.
        InUse = time > 0;
        DisplayTime = time;
    }

    public void Continue(TextFeedLine kfl)
    {
        // Copies the remaining time as well, so a moved message keeps its countdown.
        Show(kfl.Text, kfl.DisplayTime);
    }

    public void Clear()
    {
        DisplayTime = 0;
        InUse = false;
        _label.text = string.Empty;
    }

    private void Update()
    {
        if (InUse)
        {
            // Only a countdown below zero ends the line, so the event fires one frame after the
            // time reaches zero.
            if (DisplayTime < 0)
            {
                DisplayTime = 0;
                InUse = false;
                _label.text = string.Empty;
                if (FadeEndEvent != null)
                {
                    FadeEndEvent(this);
                }
            }
            else
            {
                DisplayTime -= Time.deltaTime;
            }
        }
    }
}
