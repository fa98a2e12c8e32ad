/// <summary>
/// Has a localized title.
/// </summary>
public interface ITitled
{
    string Title { get; }
}
