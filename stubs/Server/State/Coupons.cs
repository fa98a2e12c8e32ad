// Stand-in for the metagame's coupon state: a user's coupons of one kind, the running one and those queued after it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server.State
{
    /// <summary>A queued coupon starts when the one before it ends and runs its own hours from then;
    /// one whose time has passed is skipped.</summary>
    public class CouponQueue
    {
        public string ActiveId;
        public DateTime? ActiveExpiringDate;
        public List<string> Pending = new List<string>();

        /// <summary>A new coupon runs at once when none is running, else it waits its turn.</summary>
        public void Add(string id, Func<string, int> hours, DateTime now)
        {
            Update(hours, now);
            if (ActiveId == null)
            {
                ActiveId = id;
                ActiveExpiringDate = now.AddHours(hours(id));
            }
            else
            {
                Pending.Add(id);
            }
        }

        /// <summary>Replaces a running coupon that has ended by the next ones in turn.</summary>
        public void Update(Func<string, int> hours, DateTime now)
        {
            while (ActiveId != null && ActiveExpiringDate <= now)
            {
                Start(hours, ActiveExpiringDate.Value);
            }
        }

        /// <summary>Ends the running coupon now (it was used) and starts the next one.</summary>
        public void Finish(Func<string, int> hours, DateTime now)
        {
            Start(hours, now);
            Update(hours, now);
        }

        void Start(Func<string, int> hours, DateTime from)
        {
            ActiveId = Pending.FirstOrDefault();
            ActiveExpiringDate = ActiveId == null ? (DateTime?)null : from.AddHours(hours(ActiveId));
            if (ActiveId != null)
            {
                Pending.RemoveAt(0);
            }
        }
    }
}
