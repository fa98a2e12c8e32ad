/*
 * Serializable piggy bank tuning values, each with a runtime override. Unity serializes the
 * private backing fields. Each public getter returns the override when one is set and the
 * serialized value otherwise, and each setter writes only the override, so the serialized defaults
 * are never changed through the properties.
 */
using System;

namespace PiggyBank
{
    [Serializable]
    public struct MetagameInfo : IOverridable
    {
        /// <summary>
        /// Every field starts as null, which means no override is set. Because this is a struct
        /// held by value, a copy of MetagameInfo carries its own overrides.
        /// </summary>
        private struct Overrides
        {
            public int? MinUserBattlesTillSavingsBegin;
            public int? MaxPiggyBanksPerUser;
            public int? MaxCapacity;
            public int? MinBuyLoad;
            public int? BattleDeposit;
            public int? UpgradeDeposit;
            public int? ExpirationHours;
        }

        public int MinUserBattlesTillSavingsBegin
        {
            // Example: with _minUserBattlesTillSavingsBegin at 10 and no override, the getter
            // returns 10. After the property is set to 3, it returns 3. The setter takes an int,
            // so an override cannot be cleared back to null through it.
            get => _overrides.MinUserBattlesTillSavingsBegin ?? _minUserBattlesTillSavingsBegin;
            set => _overrides.MinUserBattlesTillSavingsBegin = value;
        }
        public int MaxPiggyBanksPerUser
        {
            get => _overrides.MaxPiggyBanksPerUser ?? _maxPiggyBanksPerUser;
            set => _overrides.MaxPiggyBanksPerUser = value;
        }
        public int MaxCapacity
        {
            get => _overrides.MaxCapacity ?? _maxCapacity;
            set => _overrides.MaxCapacity = value;
        }
        public int MinBuyLoad
        {
            get => _overrides.MinBuyLoad ?? _minBuyLoad;
            set => _overrides.MinBuyLoad = value;
        }
        public int BattleDeposit
        {
            get => _overrides.BattleDeposit ?? _battleDeposit;
            set => _overrides.BattleDeposit = value;
        }
        public int UpgradeDeposit
        {
            get => _overrides.UpgradeDeposit ?? _upgradeDeposit;
            set => _overrides.UpgradeDeposit = value;
        }
        public int ExpirationHours
        {
            get => _overrides.ExpirationHours ?? _expirationHours;
            set => _overrides.ExpirationHours = value;
        }

        [UnityEngine.SerializeField] private int _minUserBattlesTillSavingsBegin;
        [UnityEngine.SerializeField] private int _maxPiggyBanksPerUser;
        [UnityEngine.SerializeField] private int _maxCapacity;
        [UnityEngine.SerializeField] private int _minBuyLoad;
        [UnityEngine.SerializeField] private int _battleDeposit;
        [UnityEngine.SerializeField] private int _upgradeDeposit;
        [UnityEngine.SerializeField] private int _expirationHours;

        /// <summary>
        /// Has no SerializeField attribute and is private, so Unity does not save it; overrides
        /// exist only at runtime.
        /// </summary>
        private Overrides _overrides;
    }
}
