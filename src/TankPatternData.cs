/*
 * A pattern asset whose CreateItem override returns an Item holding the concrete TankPatternData.
 */
using UnityEngine;

using AssetSystem;


/// <summary>
/// A concrete, [Serializable] subclass of AssetId&lt;TankPatternData&gt; for fields that reference
/// pattern assets.
/// </summary>
[System.Serializable]
public class TankPatternDataId : AssetId<TankPatternData>
{
}


/// <summary>
/// Info of tank pattern
/// </summary>
[CreateAssetMenu]
public class TankPatternData : TankCustomsData 
{
    public Item CreatePatternItem()
    {
        return new Item(this);
    }

    public override TankCustomsData.Item CreateItem()
    {
        return CreatePatternItem();
    }

    public new class Item : TankCustomsData.Item
    {
        public Item(TankPatternData data)
            : base(data)
        {
            this.Data = data;
        }

        public TankPatternData Data { get; private set; }
    }
}
