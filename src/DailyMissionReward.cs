/*
 * Shows a reward popup one reward at a time: Activate queues a diamond count, and Deactivate hides
 * the popup and then shows the next queued reward, if any.
 */
using UnityEngine;
using System.Collections.Generic;

public class DailyMissionReward : MonoBehaviour
{
    /// <summary>
    /// Reward shown by kind; the value is the diamond icon it shows.
    /// </summary>
    public enum RewardType { HardCurrency = 1 }

    [SerializeField] private GameObject _diamonds1;
    [SerializeField] private GameObject _diamonds2;
    [SerializeField] private GameObject _diamonds3;
    [SerializeField] private Animator _animator;
    private Queue<int> _rewardsQueue;
    private bool _initialized;
    
    private void Init()
    {
        _initialized = true;
        _rewardsQueue = new Queue<int>(3);
    }

    private void SetRewardIcon(int reward)
    {
        _diamonds1.SetActive(reward == 1);
        _diamonds2.SetActive(reward == 2);
        // 1 and 2 select their own icon, any count of 3 or more shares the third, and anything
        // else, such as the -1 that Deactivate passes, hides them all.
        _diamonds3.SetActive(reward >= 3);
    }

    public void Activate(int reward)
    {
        if (!_initialized) Init();
        _rewardsQueue.Enqueue(reward);
        ActivateInternal();
    }

    public void Activate(RewardType type)
    {
        Activate((int)type);
    }

    private void ActivateInternal()
    {
        // If a reward is already showing, the new one waits in the queue and only the close
        // animation is started.
        if (gameObject.activeInHierarchy)
        {
            CloseAnim();
        }
        else
        {
            SetRewardIcon(_rewardsQueue.Dequeue());
            gameObject.SetActive(true);
        }
    }

    public void EnforceDeactivate()
    {
        // The queue is null until the first Activate runs Init.
        if (_rewardsQueue != null) _rewardsQueue.Clear();
        Deactivate();
    }

    public void Deactivate()
    {
        SetRewardIcon(-1);
        gameObject.SetActive(false);
        if (_rewardsQueue != null && _rewardsQueue.Count > 0)
            ActivateInternal();
    }

    public void CloseAnim()
    {
        _animator.SetBool("Open", false);
    }
}
