/*
 * Keeps VIP levels sorted by ascending VipPointsNeeded, an order set only in the constructor, and
 * answers tier lookups. GetByVipPoints returns the highest level reached: thresholds 0, 100 and
 * 300 with 150 points give the 100 level, and points below every threshold give null. GetNext and
 * GetPrev return null at either end or for an unknown level.
 */
using System.Collections.Generic;
using System.Linq;


public class VipLevelDataCollection : List<VipLevelData> 
{
    public VipLevelDataCollection(IList<VipLevelData> list)
        : base(list.OrderBy(data => data))
    {   
    }


    public VipLevelData GetByVipPoints(int points)
    {
        return this.LastOrDefault(d => points >= d.VipPointsNeeded);
    }

    public VipLevelData GetNext(VipLevelData data)
    {
        int index = IndexOf(data);

        if (index == -1 || index >= Count - 1)
        {
            return null;
        }

        return this[index + 1];
    }


    public VipLevelData GetPrev(VipLevelData data)
    {
        int index = IndexOf(data);

        if (index == -1 || index <= 0)
        {
            return null;
        }

        return this[index - 1];
    }
}
