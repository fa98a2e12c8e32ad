/*
 * Looks up, in a mixed sequence, the runtime items that belong to one data asset. OfData filters
 * by item type and by a Data value equal to the given asset. FirstOrDefault and FirstOrCreate both
 * take OfData's first match. When nothing matches, FirstOrDefault returns a caller-supplied
 * default and FirstOrCreate asks the asset to build an item.
 */
using System.Linq;
using System.Collections.Generic;
using System;

public static class DataItemExtensions
{

    public static IEnumerable<TDataItem> OfData<TItem, TItemData, TDataItem> (this IEnumerable<TItem> items, IItemData<TItemData, TDataItem> itemData)
        where TItemData : class, IItemData<TItemData, TDataItem>
        where TDataItem : IDataItem<TItemData, TDataItem>
    {
        // OfType drops elements that are not TDataItem, nulls included, before each remaining Data
        // is compared with ==.
        return items.OfType<TDataItem>().Where(i => i.Data == itemData);
    }

    public static TDataItem FirstOrDefault<TItem, TItemData, TDataItem> (this IEnumerable<TItem> items, IItemData<TItemData, TDataItem> itemData, TDataItem defaultValue = default(TDataItem))
        where TItemData : class, IItemData<TItemData, TDataItem>
        where TDataItem : IDataItem<TItemData, TDataItem>
    {
        // First throws InvalidOperationException when nothing matches, and catching it turns the
        // empty case into defaultValue.
        try
        {
            return OfData(items, itemData).First();
        }
        catch (InvalidOperationException)
        {
            return defaultValue;
        }
    }

    public static TDataItem FirstOrCreate<TItem, TItemData, TDataItem> (this IEnumerable<TItem> items, IItemData<TItemData, TDataItem> itemData)
        where TItemData : class, IItemData<TItemData, TDataItem>
        where TDataItem : IDataItem<TItemData, TDataItem>
    {
        try
        {
            return OfData(items, itemData).First();
        }
        catch (InvalidOperationException)
        {
            // With no match, the asset builds a new item, and that item is not added to items.
            return itemData.CreateItem();
        }
    }

}
