/// <summary>
/// Precomputed trigonometric values.
/// </summary>
public static class Trigonometry
{
    /// <summary>
    /// cos(60°)
    /// </summary>
    public const float cos60 = 0.5f;

    /// <summary>
    /// -cos(60°), i.e. cos(120°)
    /// </summary>
    public const float negativeCos60 = -0.5f;
}
