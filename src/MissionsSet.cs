/*
 * Set of mission records for one day, keyed by Item equality and anchored to local midnight of the
 * day it was assigned. The UTC offset given at construction and a settable server time offset
 * drive the countdown to the end of that day. Equals also changes state: it copies this set's
 * server offset into the other set and updates the earlier progress of matching missions before
 * comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MissionsSet : HashSet<MissionData.Item>
{
    private double _utcOffsetMinutes;
    private readonly TimeSpan _oneDaySpan = TimeSpan.FromDays(1.0);

    public MissionsSet (DateTime givenDate, double givenUTCOffsetMinutes, MissionData.Item.EqualityComparer comparer) : base(comparer)
    {
        this._utcOffsetMinutes = givenUTCOffsetMinutes;
        // givenDate is converted to UTC, then the offset shifts it to local time; for example,
        // 22:30 UTC with +120 becomes 00:30, so the following day is assigned.
        DateTime localDate = givenDate.ToUniversalTime().AddMinutes(givenUTCOffsetMinutes);
        AssignDateAtZeroHour = new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0);
    }

    public DateTime AssignDateAtZeroHour { get; set; }

    public TimeSpan ServerTimeOffset { private get; set; }

    public TimeSpan TimeRemainingToExpire()
    {
        // Example: at local 18:00 with zero server offset, this gives 24h - 18h = 6h. The result
        // goes negative once the day has passed.
        return _oneDaySpan.Subtract(TimeSinceDailyMissionStart());
    }

    private TimeSpan TimeSinceDailyMissionStart()
    {
        DateTime currentDate = DateTime.UtcNow.AddMinutes(_utcOffsetMinutes);

        // The server offset is added to the elapsed local time, so a positive offset shortens the
        // time remaining.
        return ServerTimeOffset + (currentDate.Subtract(AssignDateAtZeroHour));
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }
        MissionsSet instance = obj as MissionsSet;
        if (instance == null)
        {
            return false;
        }

        // Changes the compared set so that both sets use this set's server offset.
        instance.ServerTimeOffset = ServerTimeOffset;

        foreach (MissionData.Item currentItem in this)
        {
            // Does a linear search of the other set for each item, matching on mission id only.
            MissionData.Item instanceMatching = instance.FirstOrDefault(m => currentItem.Data.UniqueId.Equals(m.Data.UniqueId));
            if(instanceMatching != null)
            {
                MissionData.Item.UpdateLastProgress(currentItem, instanceMatching);
            }
        }
        // SetEquals uses this set's comparer, which matches id, CurrentAttribute and
        // RewardCollected and ignores progress.
        return SetEquals(instance);
    }
}
