using System;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Defines a prepare entry for instantiating a prefab at a specified size.
    /// </summary>
    [Serializable]
    public class PoolPrepareEntry
    {
        /// <summary>
        /// The prefab to instantiate.
        /// </summary>
        [SerializeField]
        GameObject _prefab;
        /// <summary>
        /// The initial amount to prepare for this prefab.
        /// </summary>
        [SerializeField]
        int _count;

        /// <summary>
        /// Gets the initial amount to prepare for this prefab.
        /// </summary>
        public int Count
        {
            get
            {
                // Not checked in this type; it may be zero or negative.
                return _count;
            }
        }

        /// <summary>
        /// Gets prefab to instantiate.
        /// </summary>
        public GameObject Prefab
        {
            get
            {
                // May be null if it is not set in the inspector.
                return _prefab;
            }
        }
    }
}
