/*
 * A decal asset whose CreateItem override returns an Item that keeps the concrete TankDecalData.
 */
using UnityEngine;

/// <summary>
/// Info of tank decals
/// </summary>
[CreateAssetMenu]
public class TankDecalData : TankCustomsData 
{
    public Item CreateDecalItem()
    {
        return new Item(this);
    }

    public override TankCustomsData.Item CreateItem()
    {
        return CreateDecalItem();
    }

    /// <summary>
    /// new hides the base Item name, and Data exposes the data typed as TankDecalData.
    /// </summary>
    public new class Item : TankCustomsData.Item
    {
        public Item(TankDecalData data)
            : base(data)
        {
            this.Data = data;
        }

        public TankDecalData Data { get; private set; }
    }
}
