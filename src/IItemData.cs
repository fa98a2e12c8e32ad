/// <summary>
/// Static data asset that creates the run-time items pointing back at it.
/// </summary>
public interface IItemData<TData, TItem>
{
    TItem CreateItem();
}
