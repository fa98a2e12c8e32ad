/// <summary>
/// Has a localized description.
/// </summary>
public interface IDescripted
{
    string Description { get; }
}
