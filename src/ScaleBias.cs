/*
 * Holds a linear map x * scale + bias as a serializable, read-only value, with factory helpers,
 * constants and multiplication operators that apply it to numbers or combine two maps.
 */
using System;
using UnityEngine;

[Serializable]
public struct ScaleBias : IEquatable<ScaleBias>
{
    [SerializeField]
    float _scale;

    [SerializeField]
    float _bias;

    public ScaleBias(float scale, float bias)
    {
        _scale = scale;
        _bias = bias;
    }

    public static ScaleBias Scaled(float scale)
    {
        return new ScaleBias(scale, 0);
    }

    public static ScaleBias Biased(float bias)
    {
        return new ScaleBias(1, bias);
    }

    /// <summary>
    /// Zero maps every finite input to 0, One leaves inputs unchanged, and Infinity sends positive
    /// inputs to positive infinity.
    /// </summary>
    public static readonly ScaleBias Zero = new ScaleBias();
    public static readonly ScaleBias One = new ScaleBias(1, 0);
    public static readonly ScaleBias Infinity = new ScaleBias(float.PositiveInfinity, 0);

    public float Scale
    {
        get { return _scale; }
    }

    public float Bias
    {
        get { return _bias; }
    }

    /// <summary>
    /// Combining multiplies the scales and adds the biases: (2, 1) * (3, 4) gives (6, 5).
    /// </summary>
    public static ScaleBias operator *(ScaleBias a1, ScaleBias a2)
    {
        return new ScaleBias(a1.Scale * a2.Scale, a1.Bias + a2.Bias);
    }

    public static int operator *(int a1, ScaleBias a2)
    {
        // The result is floored, not rounded: 5 * (1.5, 0.2) gives 7.7, which floors to 7, and
        // -7.7 would floor to -8.
        return Mathf.FloorToInt(a1 * a2.Scale + a2.Bias);
    }

    public static float operator *(float a1, ScaleBias a2)
    {
        return a1 * a2.Scale + a2.Bias;
    }

    public static bool operator ==(ScaleBias a1, ScaleBias a2)
    {
        return a1.Equals(a2);
    }

    public static bool operator !=(ScaleBias a1, ScaleBias a2)
    {
        return !a1.Equals(a2);
    }

    public override int GetHashCode()
    {
        return _scale.GetHashCode() ^ _bias.GetHashCode();
    }

    public override bool Equals(object other)
    {
        if (!(other is ScaleBias))
        {
            return false;
        }

        return Equals((ScaleBias)other);
    }

    public bool Equals(ScaleBias other)
    {
        return Bias == other.Bias && Scale == other.Scale;
    }

    public override string ToString()
    {
        // Prints the type name followed by scale and bias, e.g. "ScaleBias [*2 +1]".
        return string.Format("{0} [*{1} +{2}]", typeof(ScaleBias), Scale, Bias);
    }
}
