using UnityEngine;

/// <summary>
/// Represents a object to calculate remaining uses or quantity of special offers.
/// </summary>
[CreateAssetMenu]
public class SpecialOfferQuantity : ScriptableObject
{
    [SerializeField]
    private AnimationCurve _curve;

    /// <summary>
    /// Gets the available.
    /// </summary>
    /// <returns>The available.</returns>
    /// <param name="total">Total.</param>
    /// <param name="available">Available fraction.</param>
    public int GetAvailable(int total, float available)
    {
        // Input clamped to 0..1, output not; total 10 at curve 0.42 gives 4.2, rounded up to 5.
        return Mathf.CeilToInt(total * _curve.Evaluate(Mathf.Clamp01(available)));
    }
}
