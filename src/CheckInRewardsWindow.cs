/*
 * Lists every day's reward in a check-in event and animates today's pending reward. Setup stores
 * the event, derives today's index from the number of collected rewards, grows or shrinks the
 * child cells to match the reward count and configures each one. When the window is enabled with a
 * pending reward, a coroutine places a copy of today's cell over it, plays the check-in animation
 * and then applies the reward. Currency is added to the profile directly, while crates are claimed
 * from the server and shown in a claim popup. Update keeps the remaining-time label current.
 */
using GameScreen;
using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CheckInRewardsWindow : GameScreen.Window
{
    [SerializeField] private GameObject _baseCheckinCell;
    [SerializeField] private Text _endsInLabel;
    [SerializeField] private Transform _checkinParent;
    [SerializeField] private Animator _checkInAnimator;
    [SerializeField] private GameObject _endsInPanel;
    [SerializeField] private ScreenManager _screenManager;

    [SerializeField]
    private UnityEvent _closeCallback;

    /// <summary>
    /// Today's cell, recorded by SetupCells; OnEnable and AnimateReward use it to position the
    /// animated copy.
    /// </summary>
    private GameObject _todaysCell;

    /// <summary>
    /// The pending reward, or null when there is no event or the reward has been applied.
    /// </summary>
    public HandlerResponses.CheckInReward CheckInReward
    {
        get { return _data != null ? _data.reward : null; }
    }

    public HandlerResponses.CheckInEvent Data
    {
        set
        {
            _data = value;
        }

        get { return _data; }
    }

    private HandlerResponses.CheckInEvent _data;
    private int _todayPrizeIndex;

    public void Setup(HandlerResponses.CheckInEvent data)
    {
        _data = data;
        // For example, 3 collected rewards give index 2, so cells 0 to 2 show as collected and
        // cell 2 as today's.
        _todayPrizeIndex = data.rewardsCollected - 1;
		AdjustCells(data.rewards.Count(), _checkinParent, _baseCheckinCell);
		SetupCells(data.rewards, _checkinParent);
    }

    private void AdjustCells(int nCells, Transform parent, GameObject baseCell)
    {
        //Destroy cells
        int toDestroy = parent.childCount - nCells;
        // Removes surplus children from the end, so the first nCells children that SetupCells
        // reads by index remain.
        for (int i = 0; i < toDestroy; i++)
        {
            Transform child = parent.GetChild(parent.childCount - 1 - i);
            Destroy(child.gameObject);
        }

        //Spawn cells
        int toSpawn = nCells - parent.childCount;
        // Destroy takes effect at the end of the frame, so childCount here still counts removed
        // children; toSpawn is positive only when nothing was destroyed.
        for (int i = 0; i < toSpawn; i++)
        {
            InstantiateListItem(baseCell, parent);
        }
    }

    private void SetupCells(List<HandlerResponses.CheckInReward> rewards, Transform parent)
    {
        for (int i = 0; i < rewards.Count(); i++)
        {
            CheckInRewardCell cell = parent.GetChild(i).GetComponent<CheckInRewardCell>();
            // hasNewReward is true while today's reward is pending, which keeps today's cell
            // looking unclaimed until the animated copy covers it.
            cell.Setup(rewards[i], i, (i <= _todayPrizeIndex), i == _todayPrizeIndex, _data.reward != null);

            if (i == _todayPrizeIndex)
            {
                _todaysCell = parent.GetChild(i).gameObject;
            }
        }
    }

    void Update()
    {
        // Needs Data to be set; zero or negative remaining time hides the countdown panel.
        TimeSpan timespan = Data.endDate - App.ServerTime;
        if (timespan.TotalSeconds > 0)
        {
            _endsInPanel.SetActive(true);
            _endsInLabel.text = Utils.FormatTimeSpanShorter(timespan);
        }
        else
        {
            _endsInPanel.SetActive(false);
        }
    }

    public override void Dismiss()
    {
        // Besides closing, it goes back in the screen manager and then fires the close callback.
        base.Dismiss();
        _screenManager.Back();
        if(_closeCallback != null)
        {
            _closeCallback.Invoke();
        }
    }

    private void OnEnable()
    {
        // The animation runs only when Setup has found today's cell and the reward is still
        // pending.
        if (_data != null && _data.reward != null && _todaysCell)
        {
            StartCoroutine(AnimateReward());
        }
    }

    private System.Collections.IEnumerator AnimateReward()
    {
        // Today's cell position is read only after this frame ends.
        yield return new WaitForEndOfFrame();

        // _baseCheckinCell, the template that AdjustCells clones, is reused as the animated copy.
        // It is set up as collected and highlighted with no pending reward.
        _baseCheckinCell.GetComponent<CheckInRewardCell>().Setup(_data.reward, _todayPrizeIndex, true, true, false);
        _baseCheckinCell.GetComponent<RectTransform>().position = _todaysCell.GetComponent<RectTransform>().position;
        _baseCheckinCell.SetActive(true);
        yield return new WaitForSeconds(0.2f);
        // The animator parameter is held true for one second and then reset before the reward is
        // applied.
        _checkInAnimator.SetBool("animateCheckIn", true);
        yield return new WaitForSeconds(1);
        _checkInAnimator.SetBool("animateCheckIn", false);
        ApplyReward();
    }

    public void ApplyReward()
    {
        ApplyRewardInternal(_data.reward);
        // Clearing the reward stops OnEnable from replaying the animation and makes CheckInReward
        // return null.
        _data.reward = null;
    }

    void ApplyRewardInternal(HandlerResponses.CheckInReward reward)
    {
        if (reward == null)
        {
            return;
        }

        // Only the first positive field is granted. Currency goes straight onto the profile, and
        // every crate kind starts the same server claim.
        if (reward.softCurrency != null && reward.softCurrency.Value > 0)
        {
            App.UserProfile.SoftCurrency += reward.softCurrency.Value;
        }
        else if (reward.hardCurrency != null && reward.hardCurrency.Value > 0)
        {
            App.UserProfile.HardCurrency += reward.hardCurrency.Value;
        }
        else if (reward.bronzeCrate != null && reward.bronzeCrate.Value > 0)
        {
            StartCoroutine(ClaimRewardsInternal());
        }
        else if (reward.silverCrate != null && reward.silverCrate.Value > 0)
        {
            StartCoroutine(ClaimRewardsInternal());
        }
        else if (reward.goldCrate != null && reward.goldCrate.Value > 0)
        {
            StartCoroutine(ClaimRewardsInternal());
        }
        else if (reward.platinumCrate != null && reward.platinumCrate.Value > 0)
        {
            StartCoroutine(ClaimRewardsInternal());
        }
        else if (reward.diamondCrate != null && reward.diamondCrate.Value > 0)
        {
            StartCoroutine(ClaimRewardsInternal());
        }
    }

    System.Collections.IEnumerator ClaimRewardsInternal()
    {
        // A faulted task or null result ends silently with no popup; otherwise the result is shown
        // in the screen manager's check-in claim popup.
        Framework.Task<HandlerResponses.ClanWrapper.ClanWarRewards> response = App.ClaimCheckInRewards();
        yield return response;

        if (response.IsFaulted || response.Result == null)
        {
            yield break;
        }

        var rewards = response.Result;

        GameScreen.ScreenManager screenManager = FindObjectOfType<GameScreen.ScreenManager>();
        ClanWarClaimRewardPopUp popup = screenManager.CheckInClaimRewardPopUp;
        popup.Setup(rewards, -1L);
        screenManager.AppendWindow(popup);
    }

    private GameObject InstantiateListItem(GameObject item, Transform parent)
    {
        GameObject newItem = GameObject.Instantiate(item);
        newItem.SetActive(true);
        newItem.transform.SetParent(parent);

        // SetParent keeps the world position, so local position and scale are reset afterwards.
        newItem.transform.localPosition = Vector3.zero;
        newItem.transform.localScale = Vector3.one;

        return newItem;
    }
}
