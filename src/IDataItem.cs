/// <summary>
/// Run-time item created from a data asset.
/// </summary>
public interface IDataItem<TData, TItem>
{
    TData Data { get; }
}
