// Stand-in for the native haptics plugin (HapticFeedback): no vibration motor here, so a request is only recorded.
public static class HapticFeedback
{
  public enum FeedbackType
  {
    SELECTION,
    LIGHT,
    MEDIUM,
    HEAVY,
    SUCCESS,
    WARNING,
    FAILURE
  }

  /// <summary>The last feedback asked for, or null before the first request.</summary>
  public static FeedbackType? LastFeedback { get; private set; }

  public static void GenerateFeedback(FeedbackType type)
  {
    LastFeedback = type;
  }
}
