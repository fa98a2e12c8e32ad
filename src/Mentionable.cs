/// <summary>
/// A player that chat messages can mention by public id.
/// </summary>
public interface Mentionable
{
	UniqueId PublicId { get; }
	string Name { get; }
}
