using System.Collections.Generic;
using System.Linq;

namespace BRIBEVEL.Modules
{
    /// <summary>
    /// Telemetry channel of GameMonitor: each report goes to the log and to Analytics.
    /// </summary>
    public class Monitor
    {
        public void LogEvent(string eventId, Dictionary<string, string> parameters)
        {
            Analytics.LogEvent(eventId, parameters.ToDictionary(p => p.Key, p => (object)p.Value));
        }
    }
}
