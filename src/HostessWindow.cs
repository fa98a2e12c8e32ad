/*
 * Pages a tutorial character's dialog through localized messages chosen by tutorial phase. Setup
 * builds the phase-to-strings table on its first call, then selects that phase's list. Show
 * restarts at the first message and opens the window, NextMessage advances the index, and
 * UpdateWindow dismisses the window once the index passes the last message. The OK button appears
 * only on the last message and the next button only on earlier ones. Dismiss clears the text and
 * the has-messages flag, so Setup should run again before the next Show.
 */
using System.Collections.Generic;
using GameScreen;
using UnityEngine;
using UnityEngine.UI;
using BRIBEVEL.Modules;

public class HostessWindow : Window 
{
    [SerializeField]
    private Text _message;
    [SerializeField]
    private GameObject _okButton;
    [SerializeField]
    private GameObject _nextMessageButton;
    [SerializeField]
    private Animation girlAnimation;
    [System.Serializable]
    public struct TutorialMessage
    {
        public TutorialPhase phase;
        public List<LocalizationKey> key;
    }

    [SerializeField]
	private List<TutorialMessage> _tutorialMessages;

    private List<string> _messagesSequence = new List<string>();
    private int _currentMessage;
    private bool _hasMessagesShow;

    Dictionary<TutorialPhase, List<string>> _messages;

    private bool _initialzed;

    /// <summary>
    /// Localizes every key once, so the text keeps the language active at the first Setup. A phase
    /// listed twice in _tutorialMessages makes Dictionary.Add throw.
    /// </summary>
    private void Init()
    {
        _messages = new Dictionary<TutorialPhase, List<string>>();
        foreach (var message in _tutorialMessages)
        {
            var strings = new List<string>();
            foreach (var item in message.key)
            {
                strings.Add(item.GetLocalized(null));
            }

            _messages.Add(message.phase, strings);
        }

        _initialzed = true;
    }

    public void PlayBoobs()
    {
        girlAnimation.Play();
    }

    public void Setup(TutorialPhase phase)
    {
        if (!_initialzed)
        {
            Init();
        }

        List<string> messages;
        // A phase with no entry leaves the sequence empty.
        _messages.TryGetValue(phase, out messages);
        SetMessages(messages);
    }

    private void SetMessages(List<string> messages)
    {
        // A null list from an unknown phase becomes an empty list, so Show and UpdateWindow can
        // read Count without a null check.
        _messagesSequence = messages ?? new List<string>();
        _hasMessagesShow = true;
    }

    /// <summary>
    /// Show always restarts from the first message. It warns when no messages were set, and the
    /// window stays closed when there are none.
    /// </summary>
    public override void Show()
    {
        if(!_hasMessagesShow)
        {
            Debug.LogWarning("The HostessWindow should have messages set before calling Show");
        }

        _currentMessage = 0;
        // With no messages to page through the window stays closed, so callers waiting on Active
        // go on.
        if (_messagesSequence.Count == 0)
        {
            return;
        }
        UpdateWindow();
        base.Show();
    }

    public override void Dismiss()
    {
        base.Dismiss();
        _message.text = string.Empty;
        _hasMessagesShow = false;
    }
    private void UpdateWindow()
    {
        if (_currentMessage < _messagesSequence.Count)
        {
            _message.text = _messagesSequence[_currentMessage];
        }
        else
        {
            Dismiss();
        }

        // With three messages, index 2 shows only OK, and indices 0 and 1 show only next. Past the
        // end, where Dismiss has just run, neither button shows.
        _okButton.SetActive(_currentMessage == _messagesSequence.Count - 1);
        _nextMessageButton.SetActive(_currentMessage < _messagesSequence.Count - 1);
    }

    public void NextMessage()
    {
        _currentMessage++;
        UpdateWindow();
    }
}
