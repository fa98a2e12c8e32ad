/// <summary>
/// Screen that can show what the advisor suggests.
/// </summary>
public interface IAdvisable
{
    void TakeAdvise(object advise);
}

public interface IAdvisable<T> : IAdvisable
{
    void TakeAdvise(T advised);
}
