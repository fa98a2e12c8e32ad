/*
 * Immutable snapshot of a piggy bank's state. Every value is set once through the constructor and
 * exposed through read-only public properties.
 */
using System;

namespace PiggyBank
{
    public struct BankInfo
    {
        public BankInfo(int bankLoad, int maxBankLoad, int minLoadToOpen, bool isFull, bool canOpen, int expiredBanksCount, TimeSpan expiraionTime, DateTime? expireDate, int battleDeposit, int upgradeDeposit)
            : this()
        {
            BankLoad = bankLoad;
            MaxBankLoad = maxBankLoad;
            MinLoadToOpen = minLoadToOpen;
            IsFull = isFull;
            CanOpen = canOpen;
            ExpiredBanksCount = expiredBanksCount;
            // The expiraionTime argument feeds ExpirationTime, and expireDate feeds ExpiringDate.
            ExpirationTime = expiraionTime;
            ExpiringDate = expireDate;
            BattleDeposit = battleDeposit;
            UpgradeDeposit = upgradeDeposit;
        }

        public int BankLoad { get; private set; }
        public bool IsFull { get; private set; }
        public bool CanOpen { get; private set; }
        public TimeSpan ExpirationTime { get; private set; }
        public int ExpiredBanksCount { get; private set; }
        public int MinLoadToOpen { get; private set; }
        public int MaxBankLoad { get; private set; }
        public int BattleDeposit { get; private set; }
        public int UpgradeDeposit { get; private set; }
        public DateTime? ExpiringDate { get; private set; }
    }
}
