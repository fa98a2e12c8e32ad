using System.Collections.Generic;

namespace BRIBEVEL.Modules.AnalyticsModule
{
    /// <summary>
    /// A sink that Analytics forwards sessions and events to. A smart logger keeps user attributes
    /// itself; the others get the header values inside each event's parameters.
    /// </summary>
    public interface IAnalyticsLogger
    {
        void StartSession(bool isFirstSession);
        void PauseSession();
        void ResumeSession();
        void EndSession();
        void LogEvent(string eventId, bool timed = false);
        void LogEvent(string eventId, Dictionary<string, object> parameters, bool timed = false);
        void EndTimedEvent(string eventId);
        void SetUserAttributes(Dictionary<string, object> attributes);
        bool IsSmart { get; }
    }
}
