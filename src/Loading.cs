#region Using Statements

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

#endregion

/// <summary>
/// Contains the methods to implement the progress bar and messages
/// during all game loading processes, such as the scene in battle.
/// </summary>
public class Loading : MonoBehaviour
{

    #region Public & Serialized Fields
    [SerializeField] private GameObject _splash;
    [SerializeField] private bool _keepSpash;
    [SerializeField] private GameObject _loadProgressObject;

    [SerializeField] private Image _loadProgress;
    [SerializeField] private GameObject _mapInfoObject;
    [SerializeField] private Image _mapImage;

    [SerializeField] private Text _battleMode;
    [SerializeField] private Text _mapName;
    [SerializeField] private Text _textTip;
    [SerializeField] private Image _iconTip;
    [SerializeField] private Text _justTextTip;
    [SerializeField] private GameObject _tipsObject;
    [SerializeField] private GameObject _textAndIconTipObject;
    [SerializeField] private GameObject _justTextTipObject;
    [SerializeField] private GameObject _controlTipObject;
    [SerializeField] private GameObject _dragTipObject;

    [SerializeField] private LoadingMessage _onboardingMessage;
    [SerializeField] private List<MessageGroup> _messageGroups;
    [SerializeField] private List<LocalizationKey> _modeMessages;
    #endregion

    #region Public Events
    /// <summary>
    /// Notifying the room they should be checking for ping times
    /// to fill appropriate messages, for storing data about
    /// debugging, etc...
    /// </summary>
    public Action LoadingBarCompleted;
    #endregion

    #region Privated Fields

    private System.Random _random;

    //Battle data
    private PlayData _playdata;
    /// <summary>
    /// Length in seconds of the fake progress fill.
    /// </summary>
    float _maxLoadingTime = 5f;

    //Level loading rules
    private MapLoader _rules;

    private float _fadeOutDelay;

    //This will turn to false if we leave the Battle State. 
    private bool _goingToBattle;

    #endregion

    #region Unity Life Cycle
    void Awake()
    {
        _random = new System.Random();
    }

    /// <summary>
    /// Restarts the fake fill from zero each time the screen is enabled.
    /// </summary>
    void OnEnable()
    {
        StartCoroutine(FakeLoadProgress(_maxLoadingTime, 0));
    }

    void OnDisable()
    {
        _goingToBattle = false;
        // The Unity null check catches a destroyed loader so the handler is not removed from a
        // dead object.
        if (_rules != null && _rules)
        {
            _rules.EventFinishedLoadingScenes -= FinishedLoadingLevel;
            _rules = null;
        }

        if (_loadProgressObject)
        {
            _loadProgressObject.SetActive(false);
        }

        if (_mapInfoObject)
        {
            _mapInfoObject.SetActive(false);
        }

        if (_tipsObject)
        {
            _tipsObject.SetActive(false);
        }

        // The callback fires here as well, so listeners are told even when loading is cut short by
        // disabling.
        if (LoadingBarCompleted != null)
        {
            LoadingBarCompleted();
        }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes a random tip message, according
    /// to the number of battles played and control type.
    /// </summary>
    /// <param name="data">Data.</param>
    void ActivateTip(LoadingMessageData data)
    {
        //Change message if it's a device without precision Force
        if (data.requirement == LoadingMessageData.SpecialRequirement.Touch3D && !Input.touchPressureSupported)
        {
            data = data.fallbackMessage;
        }

        // Exactly one tip layout stays active. The Control and Drag layouts use fixed content, so
        // only the text modes fill fields.
        _controlTipObject.SetActive(data.Mode == LoadingMessageData.ExhibitionMode.Control);
        _dragTipObject.SetActive(data.Mode == LoadingMessageData.ExhibitionMode.Drag);
        _textAndIconTipObject.SetActive(data.Mode == LoadingMessageData.ExhibitionMode.TextAndIcon);
        _justTextTipObject.SetActive(data.Mode == LoadingMessageData.ExhibitionMode.JustText);

        switch (data.Mode)
        {
            case LoadingMessageData.ExhibitionMode.JustText:
                _justTextTip.text = data.Message.GetLocalized();
                break;
            case LoadingMessageData.ExhibitionMode.TextAndIcon:
                _textTip.text = data.Message.GetLocalized();
                _iconTip.sprite = data.Icon;
                break;
        }
    }


    /// <summary>
    /// Initialize messages before loading the battle.
    /// </summary>
    /// <param name="data">Battle Data</param>
    /// <param name="delay">Delay from TransitionWindow</param>
    public void SetupLoading(PlayData data, float delay)
    {
        _goingToBattle = true;
        _playdata = data;
        _fadeOutDelay = delay;
        Setup();
    }

    /// <summary>
    /// Generic startup method that will be used by callbacks and also manually.
    /// Calls the appropriate methods to initialize tips or notices.
    /// </summary>
    void Setup()
    {
        // Runs only while the app is in the battle state and SetupLoading has been called since
        // the last disable.
        if (Singleton<App>.IsValid && App.UserProfile != null && App.State == App.AppState.Battle && _goingToBattle)
        {
            var group = GetMessageGroup(App.UserProfile.Stats.Battles);
            var message = GetMessage(group);
            SetupFoMap(_playdata);

            // Before the tutorial is done, the onboarding tip and the first mode message replace
            // the random tip and the map's mode text.
            if (!App.UserProfile.TutorialDone)
            {
                message = _onboardingMessage;
                _battleMode.text = _modeMessages[0].GetLocalized();
            }

            // if it try to set up a tip without data, don't even try.
            if (message.Equals(default(LoadingMessage)))
            {
                return;
            }

            ActivateTip(message.Data);

            _loadProgress.fillAmount = 0;
            _loadProgressObject.SetActive(true);
            _tipsObject.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Map info is shown only when a blurred thumbnail exists. _modeMessages is indexed 1–6 by game
    /// mode, so it needs seven entries; other modes keep the previous mode text.
    /// </summary>
    void SetupFoMap(PlayData data)
    {
        bool valid = data != null && data.BlurredThumbnail != null;
        if (valid)
        {
            _mapImage.sprite = data.BlurredThumbnail;
            _mapName.text = data.Name.ToUpper();
            if (data.Mode.GameMode == TankNetwork.GameMode.Default)
            {
                _battleMode.text = _modeMessages[1].GetLocalized().ToUpper();
            }
            else if (data.Mode.GameMode == TankNetwork.GameMode.DeathMatch)
            {
                _battleMode.text = _modeMessages[2].GetLocalized().ToUpper();
            }
            else if (data.Mode.GameMode == TankNetwork.GameMode.Conquest)
            {
                _battleMode.text = _modeMessages[3].GetLocalized().ToUpper();
            }
            else if (data.Mode.GameMode == TankNetwork.GameMode.CaptureTheFlag)
            {
                _battleMode.text = _modeMessages[4].GetLocalized().ToUpper();
            }
            else if (data.Mode.GameMode == TankNetwork.GameMode.LastManStanding)
            {
                _battleMode.text = _modeMessages[5].GetLocalized().ToUpper();
            }
            else if (data.Mode.GameMode == TankNetwork.GameMode.HardcoreDeathMatch)
            {
                _battleMode.text = _modeMessages[6].GetLocalized().ToUpper();
            }
        }
        _mapInfoObject.SetActive(valid);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Receives a LoadingMessage list and returns one element randomly
    /// </summary>
    /// <returns>The random messages</returns>
    /// <param name="messages">Messages list.</param>
    LoadingMessage GetMessage(MessageGroup group)
    {
        if (group.Equals(default(MessageGroup)) || group.Messages == null)
        {
            return default(LoadingMessage);
        }

        // Weighted pick from a shuffled list, skipping entries with zero weight. Weights are meant
        // to sum to 1. For example, weights 0.2 and 0.5 with a roll of 0.6 pick whichever entry
        // comes second after the shuffle. If the roll exceeds the total, the group's first message
        // is used instead.
        var rndValue = (float)_random.NextDouble();
        IEnumerable<LoadingMessage> messageGroup =
            group.Messages
                .Randomize()
                .ToList()
                .Where(lm => !Mathf.Approximately(lm.ProbabilityToShow, 0f));

        var percentSum = 0f;
        // The lambda adds to percentSum as a side effect, so this query must be enumerated exactly
        // once.
        var selectedMessage = messageGroup.FirstOrDefault(lm => { percentSum += lm.ProbabilityToShow; return rndValue < percentSum; });
        if (selectedMessage.Equals(default(LoadingMessage)))
        {
            if (group.Messages.Count > 0)
            {
                selectedMessage = group.Messages.First();
            }
        }
        return selectedMessage;
    }

    /// <summary>
    /// Gets the message group. if it does not find a group that matches
    /// totalBattles, it will return the default group (with priority 0) if it exists or the 
    /// first group.
    /// </summary>
    /// <returns>The message group.</returns>
    /// <param name="totalBattles">Total battles.</param>
    MessageGroup GetMessageGroup(int totalBattles)
    {
        if (_messageGroups == null)
        {
            return default(MessageGroup);
        }
        // Picks the group with the highest threshold that totalBattles has reached. If none
        // qualifies, it falls back to the first group in list order.
        var group = _messageGroups
            .OrderByDescending(g => g.MininumOfBattlesToShow)
            .FirstOrDefault(gr => totalBattles >= gr.MininumOfBattlesToShow);
        if (group.Equals(default(MessageGroup)))
        {
            if (_messageGroups.Count > 0)
            {
                group = _messageGroups.First();
            }
        }
        return group;
    }

    /// <summary>
    /// Fills the bar over real time, and fillAmount never decreases. The small random waits just
    /// make it uneven. elapsed lets a run begin part way through; when the last step would overrun,
    /// it waits a frame and snaps the bar to full.
    /// </summary>
    IEnumerator FakeLoadProgress(float max, float elapsed, float factor = 1000f)
    {
        float maxLoadingTime = max;
        float timeElapsed = elapsed;
        float startTime = Time.time;
        while (timeElapsed < maxLoadingTime)
        {
            _loadProgress.fillAmount = Mathf.Max(_loadProgress.fillAmount, timeElapsed / maxLoadingTime);
            float sleepTime = (float)_random.NextDouble() / factor;
            if (timeElapsed + sleepTime >= maxLoadingTime)
            {
                yield return null;
                _loadProgress.fillAmount = 1f;
            }
            yield return new WaitForSeconds(sleepTime);
            timeElapsed = elapsed + Time.time - startTime;
        }
    }

    IEnumerator FinalFakeLoadProgress(float max, float elapsed, float factor = 1000f)
    {
        yield return FakeLoadProgress(max, elapsed, factor);
        // now, we can hide everything. 
        if (LoadingBarCompleted != null)
        {
            LoadingBarCompleted();
        }
    }

    void FinishedLoadingLevel()
    {
        StopAllCoroutines();
        // Once the scenes load, the bar restarts at max minus fadeOutDelay, so it finishes in
        // about fadeOutDelay seconds. A factor of 2 gives longer steps, up to 0.5 s.
        StartCoroutine(FinalFakeLoadProgress(_maxLoadingTime, _maxLoadingTime - _fadeOutDelay, 2f));
    }

    #endregion

    #region Struct
    /// <summary>
    /// Message groups are a way to organize tips according to the progress of the game.
    /// This strategy has been chosen to simplify maintenance of this feature, since
    /// avoid a large number of conditional, which would turn this code into a problem in
    /// the future.
    /// </summary>
    [Serializable]
    public struct MessageGroup
    {
        public int MininumOfBattlesToShow;
        public List<LoadingMessage> Messages;
    }

    /// <summary>
    /// Elements to show information to the player. Please read the notes.
    /// </summary>
    [Serializable]
    public struct LoadingMessage
    {
        /// <summary>
        /// Priority of the message.
        /// It's being maintained so in case if somehow I need to prioritize
        /// some messages over others.
        /// (I don't know if it's already being used, but it was supposed to be)
        /// </summary>
        [Serializable]
        public enum Priority : int
        {
            None     = 0,
            VeryLow  = 1,
            Low      = 2,
            Normal   = 3,
            High     = 4,
            VeryHigh = 5
        }

        public LoadingMessageData Data;
        public Priority MessagePriority;
        public float ProbabilityToShow;

        public LoadingMessage(LoadingMessageData data, Priority priority, float probability)
        {
            Data = data;
            MessagePriority = priority;
            ProbabilityToShow = probability;
        }
    }
    #endregion

    /// <summary>
    /// Subscribes to whichever MapLoader is tagged in the newly loaded scene. OnDisable
    /// unsubscribes it.
    /// </summary>
    public void LoadedScene()
    {
        _rules = Utils.FindTypeTag<MapLoader>();
        if (_rules)
        {
            _rules.EventFinishedLoadingScenes += FinishedLoadingLevel;
        }
    }

    // If i have any splash screen, then free those resources automatically.
    public void RemoveSplash()
    {
        if (_splash == null || _keepSpash)
        {
            return;
        }

        // Frees each splash texture from memory and leaves a black placeholder. This is skipped
        // when _keepSpash is set.
        foreach (var rawImg in _splash.GetComponentsInChildren<RawImage>(true))
        {
            Resources.UnloadAsset(rawImg.texture);
            rawImg.texture = null;
            rawImg.color = Color.black;
        }
    }
}
