using GameScreen;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holiday event calendar: one cell per daily check-in reward plus the big rewards earned by
/// the number of check-ins. It animates and grants today's reward and the big rewards collected.
/// </summary>
public class XmasEventWindow : GameScreen.Window
{
    [SerializeField] private GameObject _baseDailyCell;
    [SerializeField] private Transform _dailyParent;
    [SerializeField] private GameObject _baseBigRewardCell;
    [SerializeField] private Transform _bigRewardsParent;
    [SerializeField] private Animator _xmasAnimator;

    private const string AnimateParameter = "animateXmas";

    private HandlerResponses.XmasEvent _data;
    private GameObject _todaysCell;

    /// <summary>
    /// Today's reward while it is still to be granted, otherwise null.
    /// </summary>
    public HandlerResponses.XmasEventReward XmasReward
    {
        get { return _data != null ? _data.reward : null; }
    }

    public HandlerResponses.XmasEvent Data
    {
        get { return _data; }
        set { _data = value; }
    }

    /// <summary>
    /// dayIndex is today's place in the reward list, so it counts the check-ins before today.
    /// Big reward i is collected when collectedRewards holds its key, the index as text.
    /// </summary>
    public void Setup(HandlerResponses.XmasEvent data)
    {
        _data = data;
        int nCheckins = data.dayIndex + 1;

        AdjustCells(data.rewards.Count, _dailyParent, _baseDailyCell);
        for (int i = 0; i < data.rewards.Count; i++)
        {
            bool today = i == data.dayIndex;
            // Today's cell shows as collected only once its reward has been granted.
            bool collected = i < data.dayIndex || (today && data.reward == null);
            _dailyParent.GetChild(i).GetComponent<XmasEventCell>().Setup(data.rewards[i], i, today, collected, false, nCheckins);

            if (today)
            {
                _todaysCell = _dailyParent.GetChild(i).gameObject;
            }
        }

        int nBigRewards = data.bigRewards != null ? data.bigRewards.Count : 0;
        AdjustCells(nBigRewards, _bigRewardsParent, _baseBigRewardCell);
        for (int i = 0; i < nBigRewards; i++)
        {
            bool collected = data.collectedRewards != null && data.collectedRewards.Contains(i.ToString());
            _bigRewardsParent.GetChild(i).GetComponent<XmasEventCell>().Setup(data.bigRewards[i], i, false, collected, true, nCheckins);
        }
    }

    private void AdjustCells(int nCells, Transform parent, GameObject baseCell)
    {
        int toDestroy = parent.childCount - nCells;
        for (int i = 0; i < toDestroy; i++)
        {
            // Detached at once so childCount and GetChild see the new layout in this frame.
            Transform child = parent.GetChild(parent.childCount - 1);
            child.SetParent(null);
            Destroy(child.gameObject);
        }

        int toSpawn = nCells - parent.childCount;
        for (int i = 0; i < toSpawn; i++)
        {
            GameObject newItem = GameObject.Instantiate(baseCell);
            newItem.SetActive(true);
            newItem.transform.SetParent(parent);
            newItem.transform.localPosition = Vector3.zero;
            newItem.transform.localScale = Vector3.one;
        }
    }

    private void OnEnable()
    {
        // The animation calls AnimationStarted and, at its end, ApplyReward.
        if (_data != null && _data.reward != null && _todaysCell)
        {
            _xmasAnimator.SetBool(AnimateParameter, true);
        }
    }

    /// <summary>
    /// Shows the template cell over today's cell as the flying copy of today's reward.
    /// </summary>
    public void AnimationStarted()
    {
        if (_data == null || _data.reward == null || !_todaysCell)
        {
            return;
        }

        _baseDailyCell.GetComponent<XmasEventCell>().Setup(_data.reward, _data.dayIndex, true, true, false, _data.dayIndex + 1);
        _baseDailyCell.GetComponent<RectTransform>().position = _todaysCell.GetComponent<RectTransform>().position;
        _baseDailyCell.SetActive(true);
    }

    public void ApplyReward()
    {
        _xmasAnimator.SetBool(AnimateParameter, false);
        _baseDailyCell.SetActive(false);

        if (_data == null || _data.reward == null)
        {
            return;
        }

        var reward = _data.reward;
        // Cleared before granting so reopening the window does not grant or animate it again.
        _data.reward = null;
        ApplyRewardInternal(reward);
        Setup(_data);
    }

    /// <summary>
    /// Called with the big reward the server has just granted and its key.
    /// </summary>
    public void CollectedBigReward(HandlerResponses.XmasEventReward reward, string key)
    {
        if (_data == null)
        {
            return;
        }

        if (_data.collectedRewards == null)
        {
            _data.collectedRewards = new List<string>();
        }

        if (!_data.collectedRewards.Contains(key))
        {
            _data.collectedRewards.Add(key);
        }

        ApplyRewardInternal(reward);
        Setup(_data);
    }

    /// <summary>
    /// Currencies are added to the profile; crates are claimed from the server, which answers
    /// with the chest rewards shown in the holiday reward pop-up.
    /// </summary>
    private void ApplyRewardInternal(HandlerResponses.XmasEventReward reward)
    {
        if (reward == null)
        {
            return;
        }

        if (reward.softCurrency != null && reward.softCurrency.Value > 0)
        {
            App.UserProfile.SoftCurrency += reward.softCurrency.Value;
        }

        if (reward.hardCurrency != null && reward.hardCurrency.Value > 0)
        {
            App.UserProfile.HardCurrency += reward.hardCurrency.Value;
        }

        if (HasCrate(reward))
        {
            StartCoroutine(ClaimRewardsInternal());
        }
    }

    private static bool HasCrate(HandlerResponses.XmasEventReward reward)
    {
        return (reward.bronzeCrate ?? 0) > 0 || (reward.silverCrate ?? 0) > 0 || (reward.goldCrate ?? 0) > 0
            || (reward.platinumCrate ?? 0) > 0 || (reward.diamondCrate ?? 0) > 0;
    }

    private System.Collections.IEnumerator ClaimRewardsInternal()
    {
        Framework.Task<HandlerResponses.ClanWrapper.ClanWarRewards> response = App.ClaimXmasRewards();
        yield return response;

        if (response.IsFaulted || response.Result == null)
        {
            yield break;
        }

        ScreenManager screenManager = FindObjectOfType<ScreenManager>();
        ClanWarClaimRewardPopUp popup = screenManager.XmasClaimRewardPopUp;
        popup.Setup(response.Result, -1L);
        screenManager.AppendWindow(popup);
    }
}
