/*
 * Shows short text messages in a fixed set of child line slots, each for 5 seconds. When a line's
 * time runs out, every line below it moves up one slot and the last slot is cleared. When all
 * slots are busy, the top message is dropped the same way to free the bottom slot.
 */
using UnityEngine;
using System.Collections.Generic;

public class TextFeed : MonoBehaviour
{
    private const float DISPLAY_TIME = 5f;

    private List<TextFeedLine> _lines = null;

    private void Awake()
    {
        // Every child is expected to carry a TextFeedLine.
        _lines = new List<TextFeedLine>(transform.childCount);
        foreach (Transform child in transform)
        {
            TextFeedLine kfl = child.GetComponent<TextFeedLine>();
            kfl.FadeEndEvent += this.OnFadeEnd;
            _lines.Add(kfl);
        }
    }

    private void OnFadeEnd(TextFeedLine kfl)
    {
        int index = _lines.IndexOf(kfl);
        for (int i = index; i < _lines.Count; ++i)
        {
            if (i == (_lines.Count - 1))
            {
                _lines[i].Clear();
            }
            else
            {
                _lines[i].Continue(_lines[i + 1]);
            }
        }
    }

    public void AddLine(string info)
    {
        bool added = false;
        foreach (TextFeedLine line in _lines)
        {
            if (!line.InUse)
            {
                line.Show(info, DISPLAY_TIME);
                added = true;
                break;
            }
        }
        if (!added)
        {
            // Drops the oldest message so the newest can go in the last slot.
            OnFadeEnd(_lines[0]);

            _lines[_lines.Count - 1].Show(info, DISPLAY_TIME);
        }
    }
}
