/*
 * Asset that yields the claimables of a ChestData item, where a runtime override set through the
 * ChestData setter takes precedence over the serialized chest.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu]
public class ChestFactoryData : ClaimableFactoryData, IOverridable, ITitled
{
    private Overrides _overrides;
    
    [SerializeField]
    private ChestData _chestData;
    
    public string Title
    {
        get
        {
            return ChestData.Title;
        }
    }
    
    public ChestData ChestData
    {
        get
        {
            // A null override falls back to the serialized chest, so setting null restores it.
            return _overrides.ChestData ?? _chestData;
        }
        
        set
        {
            _overrides.ChestData = value;
        }
    }

    public override IEnumerable<Store.IClaimable> GetClaimables()
    {
        return ChestData.CreateItem().Claimables;
    }

    private struct Overrides
    {
        public ChestData ChestData;
    }
}
