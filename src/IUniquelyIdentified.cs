/// <summary>
/// Has a stable id, the key of UniquelyIdentifiedList lookups.
/// </summary>
public interface IUniquelyIdentified
{
    UniqueId UniqueId { get; }
}
