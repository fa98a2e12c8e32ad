/*
 * Base row for progress items, with a bar, numbers, a collect button and a collected state. Setup
 * either hard-sets the row, jumping the bar to the current progress and updating the collect UI,
 * or soft-sets it, leaving the bar at the last shown value. When the mission list window finishes
 * opening, CheckForAnimation animates the bar from the last shown value to the current progress,
 * then updates the collect UI.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class ProgressBarListItem : MonoBehaviour
{
	[SerializeField]
	protected Image _icon;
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
	protected Text _rewardTimes;
	[SerializeField]
	protected DailyMissionReward _dailyMissionRewardAnim;

	[SerializeField]
	private float _sliderAnimationDeltaTime;
	[SerializeField]
	private AnimationCurve _sliderVelocityCurve;

	public IProgressiveBar BarData { get; set; }

	/// <summary>
	/// True until Start runs, so a Setup call before then with unchanged progress still hard-sets.
	/// </summary>
	protected bool _needSetup = true;

	protected void Start()
	{
		_needSetup = false;
	}

	protected virtual void SetUIHard(IProgressiveBar data)
	{
		SetUISoft(data);
		_progressBar.value = data.Progress;
		data.LastProgressShown = data.Progress;

		SetCollectUI(data);
	}

	protected virtual void SetUISoft(IProgressiveBar data)
	{
		_progressBar.value = data.LastProgressShown;
	}

	protected virtual void SetCollectUI(IProgressiveBar data)
	{
		_collectButton.gameObject.SetActive(data.CanCollect());

		_collectedImage.SetActive(data.Collected());

		_collectedBg.SetActive(data.Collected());

		_progressBar.gameObject.SetActive(data.ShowProgressBar());
		_progressNumbers.SetActive(data.ShowProgressBar());
	}

	public virtual void Setup(IProgressiveBar data)
	{
		if (data == null)
		{
			return;
		}

		// The first missions of a session are hard-set, and the checks below still run afterwards.
		if (App.MissionsManager.IsSessionFirstMissions)
		{
			SetUIHard(data);
		}
		
		// Changed progress only soft-sets, so the bar waits at the last shown value for the
		// animation.
		if (data.LastProgress != data.Progress)
		{
			SetUISoft(data);
		}
		else if (_needSetup || data.CollectResponseFail || _progressBar.value != data.Progress)
		{
			SetUIHard(data);
		}

		BarData = data;
	}

	protected virtual IEnumerator CheckForAnimation()
	{
		yield return Animate(BarData.LastProgressShown, BarData.Progress);

		SetCollectUI(BarData);
	}

	protected IEnumerator Animate(float oldProgress, float newProgress)
	{
		float initialTime = Time.time;
		if(oldProgress != newProgress)
		{
			while(Time.time - initialTime < _sliderAnimationDeltaTime)
			{
				// Alpha runs from 0 to 1 over _sliderAnimationDeltaTime before the curve shapes
				// it: 0.25 s into a 0.5 s animation gives 0.5.
				float alpha = (Time.time - initialTime) / _sliderAnimationDeltaTime;

				_progressBar.value = Mathf.Lerp(oldProgress, newProgress, _sliderVelocityCurve.Evaluate(alpha));
				if (_progressBar.value >= 1f)
				{
					break;
				}
				yield return null;
			}
		}

		// The final value is written and recorded as shown even after an early exit or when
		// nothing changed.
		_progressBar.value = newProgress;
		BarData.LastProgress = newProgress;
		BarData.LastProgressShown = newProgress;
	}

	public void OnMissionListWindowOpenFinished(GameScreen.Window obj)
	{
		if (BarData != null && this.gameObject.activeInHierarchy)
		{
			// Stopping first keeps two animations from driving the bar at once.
			StopAllCoroutines();
			StartCoroutine(CheckForAnimation());
		}
	}
	
	public virtual void CollectReward()
	{
		_collectedImage.SetActive(true);
		_collectedBg.SetActive(true);
		_progressBar.gameObject.SetActive(false);
		_progressNumbers.SetActive(false);
		_collectButton.gameObject.SetActive(false);
	}
}
