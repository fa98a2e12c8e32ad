/*
 * Base asset type for objects that produce a sequence of claimables.
 */
using static Store;
using System.Collections.Generic;
using UnityEngine;

public abstract class ClaimableFactoryData : ScriptableObject
{
    public abstract IEnumerable<IClaimable> GetClaimables();
}
