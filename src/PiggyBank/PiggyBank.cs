/*
 * Tracks a single piggy bank's load. Deposits are capped at capacity, and the first time the bank
 * fills it starts an expiry deadline. Expire, called with the current time, empties the bank once
 * that deadline has passed, and after that the bank takes no more deposits.
 */
using System;

namespace PiggyBank
{
    internal class PiggyBank
    {
        private int _load;
        private readonly int _maxCapacity;
        private readonly int _expirationHours;
        private bool _expired;
        private DateTime? _expiringDate;

        public PiggyBank(int load, 
                         int maxCapacity, 
                         int expirationHours,
                         DateTime? expiringDate)
        {
            _load = load;
            _maxCapacity = maxCapacity;
            _expirationHours = expirationHours;
            _expiringDate = expiringDate;
        }

        public bool FullLoad => _load >= _maxCapacity;

        public int Load => _load;

	    public DateTime? ExpiringDate => _expiringDate;

	    public bool Expiring => (_expiringDate != null);

	    /// <summary>
	    /// Reads the clock from App.UserProfileData, unlike Deposit and Expire, which take the time
	    /// as a parameter. A deadline that has passed gives zero, never a negative span, and null
	    /// means no deadline has been set.
	    /// </summary>
	    public TimeSpan? TimeLeftToExpire()
        {
            if (_expiringDate != null)
            {
	            var result = ((DateTime) _expiringDate) - App.UserProfileData.UtcNow;
				if (result.TotalMilliseconds < 0)
				{
					result = TimeSpan.Zero;
				}
				return result;
            }

            return null;
        }

        /// <summary>
        /// Example: capacity 100, load 90, deposit 25 gives 115, which is clamped to 100, and the
        /// deadline becomes now plus _expirationHours. Once the bank is full, further deposits
        /// return the load unchanged and do not move the deadline. Once it has expired, deposits
        /// return 0.
        /// </summary>
        public int Deposit(int amount, DateTime now)
        {
            if (_expired)
                return 0;

            if (FullLoad)
                return _load;

            _load += amount;
            if (FullLoad)
            {
                _load = _maxCapacity;
                _expiringDate = now.AddHours(_expirationHours);
            }
            return _load;
        }

        /// <summary>
        /// Expiry is permanent: once _expired is set, this returns true without checking the time
        /// again. It returns false when the bank has no deadline yet. The comparison is strict, so
        /// a now exactly equal to the deadline is not yet expired.
        /// </summary>
        public bool Expire(DateTime now)
        {
            if (_expired)
                return true;

            if (_expiringDate == null)
                return false;

            _expired = now > _expiringDate.Value;
            if (_expired)
            {
                _load = 0;
            }

            return _expired;
        }
    }
}
