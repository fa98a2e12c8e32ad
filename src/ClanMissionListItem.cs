/*
 * Shows the clan mission card and animates its progress between updates. Setup queues incoming UI
 * data, skipping duplicates of the current or queued data, and Update hands at most one queued
 * item per frame to SetupUI, only while no animation is pending. Progress and level-up transitions
 * draw the previous state and flag an animation; SetAnimation plays it, restores the collect
 * controls and clears the flag so the next item can run. Other transitions draw the final state at
 * once. Every frame, the two countdown labels copy the clan mission timer text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class ClanMissionListItem : MonoBehaviour
{
    [SerializeField]
    protected Image _icon;
    [SerializeField]
    protected Image _maxedRewardIcon;

    [SerializeField]
    protected Text _description;

    [SerializeField]
    protected Slider _progressBar;
    [SerializeField]
    protected Text _currentProgress;
    [SerializeField]
    protected Text _finalProgress;
    [SerializeField]
    protected GameObject _progressNumbers;

    [SerializeField]
    protected Button _collectButton;
    [SerializeField]
    protected GameObject _collectedImage;
    [SerializeField]
    protected GameObject _collectedBg;
    [SerializeField]
    protected GameObject _nextRewardIconPanel;
    [SerializeField]
    protected Text _rewardTimes;

    [SerializeField]
    protected GameObject _maxRewardIconPanel;
    [SerializeField]
    protected Text _maxReward;

    [SerializeField]
    protected DailyMissionReward _dailyMissionRewardAnim;

    [SerializeField]
    private float _sliderAnimationDeltaTime;
    [SerializeField]
    private AnimationCurve _sliderVelocityCurve;

    [SerializeField]
    private LocalizedText _missionLevel;
    [SerializeField]
    private LocalizedText _nextReward;

    [SerializeField]
    private GameObject _collectText;
    [SerializeField]
    private GameObject _waitToCollectText;
    [SerializeField]
    private Text _timeToContribute;
    [SerializeField]
    private Text _clanMissionTimeLeft;
    [SerializeField]
    private GameObject _contributeToNextMissionPanel;
    [SerializeField]
    private Text _timeToNextMission;
    [SerializeField]
    private GameObject _notContributingPanel;
    [SerializeField]
    private Button _infoButton;

    /// <summary>
    /// Set while a progress or level-up animation is pending or running. It blocks both dequeuing
    /// in Update and SetupUI, so the queue only moves on once SetAnimation clears it.
    /// </summary>
    protected bool _hasAnimationToShow = false;
    /// <summary>
    /// Created by Setup on the first non-null data, and null until then.
    /// </summary>
    private Queue<ClanMissionHelper.UIData> _queuedDatas;

    public Button InfoButton
    {
        get
        {
            return _infoButton;
        }
    }
    public ClanMissionHelper.UIData Data { get; set; }
    
    protected void Awake()
    {
        // Copies the timer text at wake so the labels already hold it before the first Update.
        _timeToContribute.text = _clanMissionTimeLeft.text;
        _timeToNextMission.text = _clanMissionTimeLeft.text;
    }
    protected void Update()
    {
        _timeToContribute.text = _clanMissionTimeLeft.text;
        _timeToNextMission.text = _clanMissionTimeLeft.text;

        if(App.UserProfile != null)
        {
            _notContributingPanel.SetActive(!App.UserProfile.ContributingToClan);
        }

        if(_queuedDatas != null && _queuedDatas.Count > 0 && !_hasAnimationToShow)
        {
            ClanMissionHelper.UIData data = _queuedDatas.Dequeue();
            SetupUI(data);
        }
    }

    protected virtual void SetUIHard()
    {
        // Draws the soft state first, then moves the bar to the current progress and applies the
        // collect controls.
        SetUISoft();
        _progressBar.value = Data.currentProgress;
        SetCollectUI();
    }
    protected void SetUISoft()
    {
        // The bar starts at lastProgress so that an animation can run on from there.
        _progressBar.value = Data.lastProgress;
        _icon.sprite = Data.mission.Data.Sprite;
        _maxedRewardIcon.sprite = Data.mission.Data.Sprite;
        _missionLevel.SetParameters(Data.mission.Level.ToString(), Data.mission.Data.MaxMissionLevel.ToString());

        // At max level the max panel shows the current reward. Otherwise the next level's reward
        // is shown with the current reward multiplier.
        if(Data.mission.Level == Data.mission.Data.MaxMissionLevel)
        {
            _maxRewardIconPanel.SetActive(true);
            _nextRewardIconPanel.SetActive(false);
            _maxReward.text = string.Format("X{0}", Data.mission.GetReward());
        }
        else
        {
            _maxRewardIconPanel.SetActive(false);
            _nextRewardIconPanel.SetActive(true);
            _nextReward.SetParameters(Data.mission.NextLevelReward().ToString());
            _rewardTimes.text = string.Format("X{0}", Data.mission.GetReward());
        }

        // The mission description is a format string with the current goal at {0}.
        _description.text = string.Format(Data.mission.Data.Description, Data.currentGoal);

        // On level-up both counters show lastGoal, the finished level. AnimateLevelUp switches
        // them to the current values halfway through.
        if(Data.type == ClanMissionHelper.Transition.LeveledUp)
        {
            _currentProgress.text = Data.lastGoal.ToString();
            _finalProgress.text = Data.lastGoal.ToString();
        }
        else
        {
            _currentProgress.text = Data.currentAttribute.ToString();
            _finalProgress.text = Data.currentGoal.ToString();
        }
    }

    protected void SetCollectUI()
    {
        _collectButton.gameObject.SetActive(Data.mission.CanCollect());
        _collectedImage.SetActive(Data.mission.Collected());
        _collectedBg.SetActive(Data.mission.Collected());
        _progressBar.gameObject.SetActive(Data.mission.ShowProgressBar());
        _progressNumbers.SetActive(Data.mission.ShowProgressBar());
        // This second SetActive decides visibility. The button shows when the reward is
        // collectable, or when the mission is complete during contribution time, and the next line
        // keeps it non-interactive during contribution time.
        _collectButton.gameObject.SetActive(Data.mission.CanCollect() || (Data.mission.IsComplete() && Data.mission.IsContributionTime()));

        _collectButton.GetComponent<Button>().interactable = !Data.mission.IsContributionTime();
        _collectText.SetActive(Data.mission.CanCollect());
        _waitToCollectText.SetActive(!Data.mission.CanCollect());
        // The next-mission panel appears only outside contribution time, and only for users who
        // did not contribute.
        _contributeToNextMissionPanel.SetActive(!Data.mission.IsContributionTime() && !Data.mission.UserContributed());
    }

    protected IEnumerator SetAnimation()
    {
        if(Data.type == ClanMissionHelper.Transition.Progressed10Percent)
        {
            yield return AnimateProgress(Data.lastProgress, Data.currentProgress);
        }
        else if(Data.type == ClanMissionHelper.Transition.LeveledUp)
        {
            yield return AnimateLevelUp();
        }

        SetCollectUI();
        _hasAnimationToShow = false;
    }
    protected IEnumerator AnimateLevelUp()
    {
        // Fills the bar to full for the finished level, swaps the counters, then fills from zero
        // to the current progress. For example, it runs 0.8 to 1, then 0 to 0.3.
        yield return AnimateProgress(Data.lastProgress, 1);
        _currentProgress.text = Data.currentAttribute.ToString();
        _finalProgress.text = Data.currentGoal.ToString();
        yield return AnimateProgress(0, Data.currentProgress);
    }

    protected IEnumerator AnimateProgress(float oldProgress, float newProgress)
    {
        var initialTime = Time.time;
        // Equal values skip the loop. Otherwise alpha rises from 0 toward 1 over
        // _sliderAnimationDeltaTime seconds and is reshaped by the curve; with 0.5 seconds, alpha
        // is 0.5 at 0.25 seconds. A full bar ends the loop early.
        if(oldProgress != newProgress)
        {
            while(Time.time - initialTime < _sliderAnimationDeltaTime)
            {
                float alpha = (Time.time - initialTime) / _sliderAnimationDeltaTime;
                _progressBar.value = Mathf.Lerp(oldProgress, newProgress, _sliderVelocityCurve.Evaluate(alpha));

                if(_progressBar.value >= 1)
                    break;

                yield return null;
            }
        }

        // Set after the loop so the bar ends exactly on the target, even if the last frame stopped
        // short or the loop broke early.
        _progressBar.value = newProgress;
    }
    
    public void Setup(ClanMissionHelper.UIData data)
    {
        if(data == null)
            return;

        if(_queuedDatas == null)
            _queuedDatas = new Queue<ClanMissionHelper.UIData>();

        // Skips data that equals the current Data or is already queued. Since && binds tighter
        // than ||, the queue is still checked when Data is null.
        if(Data != null && Data.Equals(data) || _queuedDatas.Contains(data))
            return;

        _queuedDatas.Enqueue(data);
    }

    void SetupUI(ClanMissionHelper.UIData data)
    {
        // Repeats the guard from Update, so a direct call during an animation is dropped.
        if(data == null || _hasAnimationToShow)
            return;

        Data = data;

        switch(data.type)
        {
            case ClanMissionHelper.Transition.Progressed10Percent:
            case ClanMissionHelper.Transition.LeveledUp:
                _hasAnimationToShow = true;
                SetUISoft();
                break;

            case ClanMissionHelper.Transition.None:
            case ClanMissionHelper.Transition.NewMission:
            case ClanMissionHelper.Transition.Progressed:
            case ClanMissionHelper.Transition.ClaimPhaseBegin:
            default:
                SetUIHard();
                break;
        }

        // Tries to start the animation now. On an inactive object nothing starts, and a later
        // OnWindowOpenShowAnimation call can start it.
        OnWindowOpenShowAnimation(null);
    }

    public void OnWindowOpenShowAnimation(GameScreen.Window obj)
    {
        if(Data != null && gameObject.activeInHierarchy && _hasAnimationToShow)
        {
            // Stops any running animation so that only one SetAnimation coroutine drives the bar.
            StopAllCoroutines();
            StartCoroutine(SetAnimation());
        }
    }
    public void CollectReward()
    {
        // After asking the missions manager to collect, the card switches to the collected look
        // right away, without waiting for new data. The reward animation plays with
        // Data.rewardValue.
        App.MissionsManager.CollectClanMissionReward();

        _dailyMissionRewardAnim.Activate(Data.rewardValue);
        _collectedImage.SetActive(true);
        _collectedBg.SetActive(true);
        _progressBar.gameObject.SetActive(false);
        _progressNumbers.SetActive(false);
        _collectButton.gameObject.SetActive(false);
    }
}
