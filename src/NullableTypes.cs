/*
 * Wraps an optional bool or int in a serializable struct of two fields, a presence flag and a
 * value, so an optional value can sit in Unity-serialized data and still convert to and from
 * System.Nullable. The two structs differ only in value type: constructors fill both fields,
 * ToNullable and the implicit operators turn them back into a nullable, and equality and hashing
 * compare both fields together.
 */
using System;
using UnityEngine;

[Serializable]
public struct NullableBool : IEquatable<NullableBool>
{
    [SerializeField]
    bool _hasValue;

    [SerializeField]
    bool _value;

    public NullableBool(bool value)
    {
        _hasValue = true;
        _value = value;
    }

    /// <summary>
    /// An empty nullable stores false in _value through GetValueOrDefault, the same fields as a
    /// default-constructed struct, so every empty NullableBool equals every other.
    /// </summary>
    public NullableBool(Nullable<bool> value)
    {
        _hasValue = value.HasValue;
        _value = value.GetValueOrDefault();
    }

    bool HasValue
    {
        get { return _hasValue; }
    }

    bool Value
    {
        get { return _value; }
    }

    /// <summary>
    /// Returns null instead of the stored field when the flag is clear, so _value is never exposed
    /// for an empty instance.
    /// </summary>
    public Nullable<bool> ToNullable()
    {
        if (HasValue)
        {
            return Value;
        }

        return null;
    }

    public static implicit operator bool?(NullableBool a1)
    {
        return a1.ToNullable();
    }

    public static implicit operator NullableBool(bool? value)
    {
        return new NullableBool(value);
    }

    public static bool operator ==(NullableBool a1, NullableBool a2)
    {
        return a1.Equals(a2);
    }

    public static bool operator !=(NullableBool a1, NullableBool a2)
    {
        return !a1.Equals(a2);
    }

    public override int GetHashCode()
    {
        return _hasValue.GetHashCode() ^ _value.GetHashCode();
    }

    public override bool Equals(object other)
    {
        if (!(other is NullableBool))
        {
            return false;
        }

        return Equals((NullableBool)other);
    }

    public bool Equals(NullableBool other)
    {
        return HasValue == other.HasValue && Value == other.Value;
    }

    public override string ToString()
    {
        // An empty instance prints as an empty string; a present one prints as True or False.
        return HasValue ? Value.ToString() : String.Empty;
    }
}

[Serializable]
public struct NullableInt : IEquatable<NullableInt>
{
    [SerializeField]
    bool _hasValue;

    [SerializeField]
    int _value;

    public NullableInt(int value)
    {
        _hasValue = true;
        _value = value;
    }

    /// <summary>
    /// For example, new NullableInt((int?)null) stores _hasValue false and _value 0, exactly like
    /// default(NullableInt), so the two compare equal and hash alike.
    /// </summary>
    public NullableInt(Nullable<int> value)
    {
        _hasValue = value.HasValue;
        _value = value.GetValueOrDefault();
    }

    bool HasValue
    {
        get { return _hasValue; }
    }

    int Value
    {
        get { return _value; }
    }

    public Nullable<int> ToNullable()
    {
        if (HasValue)
        {
            return Value;
        }

        return null;
    }

    public static implicit operator int?(NullableInt a1)
    {
        return a1.ToNullable();
    }

    public static implicit operator NullableInt(int? value)
    {
        return new NullableInt(value);
    }

    public static bool operator ==(NullableInt a1, NullableInt a2)
    {
        return a1.Equals(a2);
    }

    public static bool operator !=(NullableInt a1, NullableInt a2)
    {
        return !a1.Equals(a2);
    }

    public override int GetHashCode()
    {
        return _hasValue.GetHashCode() ^ _value.GetHashCode();
    }

    public override bool Equals(object other)
    {
        if (!(other is NullableInt))
        {
            return false;
        }

        return Equals((NullableInt)other);
    }

    public bool Equals(NullableInt other)
    {
        return HasValue == other.HasValue && Value == other.Value;
    }

    public override string ToString()
    {
        // Empty prints as an empty string, while a present 0 prints as "0".
        return HasValue ? Value.ToString() : String.Empty;
    }
}
