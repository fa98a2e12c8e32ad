// Stand-in for the Adjust attribution SDK (com.adjust.sdk): tracked events are logged, nothing is sent.
namespace com.adjust.sdk
{
  public class AdjustEvent
  {
    public AdjustEvent(string eventToken)
    {
      this.eventToken = eventToken;
    }

    public string eventToken { get; private set; }
  }

  public static class Adjust
  {
    public static void trackEvent(AdjustEvent adjustEvent)
    {
      UnityEngine.Debug.Log("[Adjust] event " + adjustEvent.eventToken);
    }
  }
}
