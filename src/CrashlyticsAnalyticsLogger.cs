/*
 * An analytics logger that writes every session and event call as a plain text line to the
 * Crashlytics log, so these calls show up alongside crash reports. Events with parameters and user
 * attributes are flattened into "key: value" lines by DictionaryToString.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BRIBEVEL.Modules.AnalyticsModule;

public class CrashlyticsAnalyticsLogger : IAnalyticsLogger
{
    public void StartSession(bool isFirstSession)
    {
        Fabric.Crashlytics.Crashlytics.Log("StartSession. first session " + isFirstSession);
    }

    public void PauseSession()
    {
        Fabric.Crashlytics.Crashlytics.Log("Session Paused");
    }

    public void ResumeSession()
    {
        Fabric.Crashlytics.Crashlytics.Log("Session Resumed");
    }

    public void EndSession()
    {
        Fabric.Crashlytics.Crashlytics.Log("EndSession");
    }

    public void LogEvent(string eventId, bool timed = false)
    {
        Fabric.Crashlytics.Crashlytics.Log("Event: " + eventId + " - Timed: " + timed);
    }

    public void LogEvent(string eventId, Dictionary<string, object> parameters, bool timed = false)
    {
        // The timed flag is only printed. EndTimedEvent writes a separate line and nothing pairs
        // the two.
        Fabric.Crashlytics.Crashlytics.Log("Event: " + eventId + " - Timed: " + timed + "\nParams:\n" + DictionaryToString(parameters));
    }

    public void EndTimedEvent(string eventId)
    {
        Fabric.Crashlytics.Crashlytics.Log("EndTimedEvent " + eventId);
    }

    public void SetUserAttributes(Dictionary<string, object> attributes)
    {
        Fabric.Crashlytics.Crashlytics.Log("Set user attributes: " + DictionaryToString(attributes));
    }

    public bool IsSmart
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// A null dictionary gives an empty string. Otherwise each entry becomes its own line, with the
    /// value formatted by string concatenation.
    /// </summary>
    string DictionaryToString(Dictionary<string, object> dictionary)
    {
        StringBuilder output = new StringBuilder();

        if (dictionary != null)
        {
            foreach (var kp in dictionary)
            {
                output.AppendLine(kp.Key + ": " + kp.Value);
            }
        }

        return output.ToString();
    }
}
