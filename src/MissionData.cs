/*
 * Asset for a mission, plus the runtime record of progress on it. The asset holds the id, reward
 * sprite, localized description, a reward value with a runtime override, and whether progression
 * is additive or one-time; CreateItem wraps it in an Item. An Item keeps progress as a fraction
 * where 1 means complete, together with collection flags and earlier progress values. Item
 * equality compares the mission id, CurrentAttribute and RewardCollected and ignores progress.
 * Both nested comparers hash by mission id, so records of the same mission meet in hashed sets,
 * and UpdateLastProgress copies earlier progress between two records of one mission.
 */
using System;
using System.Collections.Generic;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;
using static User.LocalProfile;

public class MissionData : ScriptableObject, IItemData<MissionData, MissionData.Item>, IUniquelyIdentified, IDescripted, IOverridable
{
    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private Sprite _rewardSprite;

	[SerializeField]
	private LocalizationKey _description;

    [SerializeField]
    private int _rewardValue;

    [SerializeField]
    private Progression _progressionType;

    /// <summary>
    /// Unserialized, so the override resets whenever Unity reloads the asset.
    /// </summary>
    Overrides _overrides;

    #region Properties

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public Sprite Sprite
    {
        get
        {
            return _rewardSprite;
        }
    }

    public string Description
    {
        get
        {
            return _description.GetLocalized();
        }
    }
    public Progression ProgressionType
    {
        get
        {
            return _progressionType;
        }
    }

    public int RewardValue
    {
        get
        {
            // The override comes first: a serialized 10 overridden to 25 yields 25.
            return _overrides.RewardValue ?? _rewardValue;
        }
        set
        {
            _overrides.RewardValue = value;
        }
    }


    public Item CreateItem()
    {
        return new Item(this);
    }

    #endregion

    [Serializable]
    public enum Progression { Additive, OneTime }

    public class Item : IDataItem<MissionData, Item>, IProgressiveBar
    {
        /// <summary>
        /// CanCollect and ShowProgressBar read this value and treat 1 as complete.
        /// </summary>
        private float _progress;

        public Item(MissionData data)
        {
            this.Data = data;
        }

        #region Properties

        public MissionData Data
        {
            get;
            private set;
        }

        /// <summary>
        /// Current progress in terms of the associated progression type.
        /// </summary>
        public float Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                _progress = value;
            }
        }

        public int CurrentAttribute
        {
            get;
            set;
        }

        public int GoalAttribute
        {
            get;
            set;
        }

        public bool RewardCollected
        {
            get;
            set;
        }

        public float LastProgress
        {
            get;
            set;
        }

        public float LastProgressShown
        {
            get;
            set;
        }

        public bool CollectResponseFail
        {
            get;
            set;
        }
        #endregion

        public bool CanCollect()
        {
            // True once progress reaches 1 and the reward is still uncollected; for example, 0.99
            // is not enough, while 1.2 is.
            return !RewardCollected && Progress >= 1;
        }

        public bool Collected()
        {
            return RewardCollected;
        }

        public bool ShowProgressBar()
        {
            // Not the exact inverse of CanCollect: a collected mission can neither be collected
            // nor show the bar.
            return !RewardCollected && Progress < 1;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            Item item = obj as Item;
            if (item == null)
            {
                return false;
            }
            // Progress, GoalAttribute and the earlier progress values are left out, so two records
            // at different progress can still be equal.
            bool eq = this.Data.UniqueId.Equals(item.Data.UniqueId) && CurrentAttribute.Equals(item.CurrentAttribute) && RewardCollected == item.RewardCollected;
            return eq;
        }

        public bool EqualsAndProgressed(Item other)
        {
            // True for the same mission when this record has strictly more progress; equal
            // progress returns false.
            return this.Data.UniqueId.Equals(other.Data.UniqueId) && Progress > other.Progress;
        }

        public bool EqualsProgressedAndJustCollected(Item other)
        {
            // True for the same mission when this record is further along and uncollected while
            // other is already collected.
            return (!this.RewardCollected && other.RewardCollected && this.EqualsAndProgressed(other));
        }

        /// <summary>
        /// Records of different missions are left unchanged. Example: with a at 0.6 and b at 0.4,
        /// a.LastProgress becomes 0.4 and a.LastProgressShown is copied from b, while b is
        /// untouched.
        /// </summary>
        public static void UpdateLastProgress(Item a, Item b)
        {
            if (a.Data.UniqueId.Equals(b.Data.UniqueId))
            {
                if(a.Progress > b.Progress)
                {
                    // update the 'first' one (in terms of iteration) if it has more progress
                    a.LastProgress = b.Progress;
                    a.LastProgressShown = b.LastProgressShown;
                }
                if(b.Progress > a.Progress)
                {
                    // and vice-versa
                    b.LastProgress = a.Progress;
                    b.LastProgressShown = a.LastProgressShown;
                }
                // Uses exact float equality; when progress is equal, each record keeps its own
                // LastProgressShown.
                if(a.Progress == b.Progress)
                {
                    // else set both to their current progress
                    a.LastProgress = a.Progress;
                    b.LastProgress = b.Progress;
                }
            }
        }

        public override string ToString()
        {
            // Placeholder {6} refers to LastProgress, the seventh argument, which is why it
            // appears out of numeric order in the text.
            return string.Format("[Item: Desc={0}, Progress={1}, LastProgress={6}, CurrentAttribute={2}, GoalAttribute={3}, RewardValue={4}, RewardCollected={5}]", Data.Description, Progress, CurrentAttribute, GoalAttribute, Data.RewardValue, RewardCollected, LastProgress);
        }


        public class Comparer : IEqualityComparer<Item>
        {
            public bool Equals(Item a, Item b)
            {
                // Beyond plain equality, this also matches when both records are the same mission
                // and a has more progress. The result depends on argument order, since only a
                // being further along counts.
                return a.Equals(b) || a.EqualsAndProgressed(b) || a.EqualsProgressedAndJustCollected(b);
            }

            public int GetHashCode(Item item)
            {
                // Hashing by mission id alone fits this Equals, because every branch requires
                // matching ids.
                return item.Data.UniqueId.GetHashCode();
            }
        }

        public class EqualityComparer : IEqualityComparer<Item>
        {
            public bool Equals(Item a, Item b)
            {
                // Plain Item equality; MissionsSet is built with this comparer.
                return a.Equals(b);
            }

            public int GetHashCode(Item item)
            {
                // Equal items share a mission id, so id-only hashing keeps equal items in the same
                // bucket.
                return item.Data.UniqueId.GetHashCode();
            }
        }
    }

    private struct Overrides
    {
        public int? RewardValue;
    }
}
