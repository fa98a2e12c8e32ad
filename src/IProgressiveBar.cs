/// <summary>
/// Goal shown as a progress bar with a reward to collect once Progress reaches 1.
/// </summary>
public interface IProgressiveBar
{
    float Progress { get; }
    int CurrentAttribute { get; }
    int GoalAttribute { get; }
    float LastProgress { get; set; }
    float LastProgressShown { get; set; }
    bool CollectResponseFail { get; }

    bool CanCollect();
    bool Collected();
    bool ShowProgressBar();
}
