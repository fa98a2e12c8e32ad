using UnityEngine.UI;

/// <summary>
/// A specialization of a <see cref="ProgressBarListItem"/> for missions.
/// </summary>
public class MissionListItem : ProgressBarListItem
{
    private MissionData.Item _mission;

    /// <summary>
    /// It updates the UI with the current status of the mission.
    /// </summary>
    /// <param name="data">The current data of the item.</param>
    protected override void SetUISoft(IProgressiveBar data)
    {
        base.SetUISoft(data);

        _currentProgress.text = data.CurrentAttribute.ToString();
        _finalProgress.text = data.GoalAttribute.ToString();
        // The per-mission fields come from _mission, which Setup assigns from the data cast.
        _icon.sprite = _mission.Data.Sprite;
        _rewardTimes.text = $"X{_mission.Data.RewardValue}";
        // Description is a format string. Its {0} receives the goal, wrapped in a rich-text colour
        // tag.
        _description.text = string.Format(_mission.Data.Description, "<color=#9FE2F0FF>" + data.GoalAttribute + "</color>");
    }

    /// <summary>
    /// It initialized the list item with the given <see cref="IProgressiveBar"/>. 
    /// </summary>
    /// <param name="data">The data wich the item will initilized, it must be a <see cref="MissionData"/></param>
    public override void Setup(IProgressiveBar data)
    {
        // The cast yields null for any other IProgressiveBar type. _mission is set before
        // base.Setup runs.
        _mission = data as MissionData.Item;

        if(_mission == null)
        {
            // Only logs; execution continues into base.Setup.
            UnityEngine.Debug.LogError("MissionListItem should receibe a MissionData.Item");
        }
        base.Setup(data);
    }

    /// <summary>
    /// It tells the <see cref="IMissionsManager"/> that the mission has been collected.
    /// </summary>
    public override void CollectReward()
    {
        base.CollectReward();

        // Notifies the manager by the mission's UniqueId after the base collect has run. The
        // animation shows the same RewardValue as the "X" label.
        App.MissionsManager.CollectDailyMissionReward(_mission.Data.UniqueId);
        _dailyMissionRewardAnim.Activate(_mission.Data.RewardValue);
    }
}
