/*
 * A queue of expirable coupons that hands out the next coupon still valid at a given time,
 * chaining expiry times end to end from a starting point.
 */
using System;
using System.Collections.Generic;
using static Store;

public class ExpirableCouponQueue :
	Queue<IExpirableCoupon>
{
	public ExpirableCouponQueue() { }

	public ExpirableCouponQueue(IEnumerable<IExpirableCoupon> collection) : base(collection) { }

	public void Enqueue(DateTime now, ref IExpirableCoupon activeCoupon, IExpirableCoupon newCoupon)
	{
		Enqueue(newCoupon);

		// The new coupon only replaces the active one when there is none, or when the active one
		// has expired by now; otherwise it waits in the queue.
		if (activeCoupon == null || activeCoupon.ExpireTime <= now)
		{
			activeCoupon = DequeNextValid(now);
		}
	}

	// Current time must have passed last's expiration to be valid
	public IExpirableCoupon DequeNextValid(DateTime now, IExpirableCoupon lastExpired = null)
	{
		if (Count == 0)
		{
			return null;
		}

		var last = (lastExpired == null ? now : lastExpired.ExpireTime);
		IExpirableCoupon coupon = null;
		var expTime = TimeSpan.Zero;
		// Each dequeued coupon expires after the sum of the durations so far. E.g. last 8:00, now
		// 10:00, durations 30m, 1h, 1h give 8:30, 9:30, 10:30, so the third coupon is returned.
		// Dequeue on an empty queue throws, which ends the loop with null.
		do
		{
			try
			{
				coupon = Dequeue();
				expTime = expTime.Add(coupon.Duration);
				coupon.ExpireTime = last.Add(expTime);
			}
			catch (Exception)
			{
				coupon = null;
				break;
			}
		}
		while (now > last.Add(expTime));

		return coupon;
	}
}
