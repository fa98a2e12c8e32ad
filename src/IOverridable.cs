/// <summary>
/// Data whose values the server's metagame can override at run time without changing the asset.
/// </summary>
public interface IOverridable
{
}
