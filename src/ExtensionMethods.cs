using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Extension methods used all over the game.
/// </summary>
public static class ExtensionMethods
{
    /// <summary>
    /// Converts a value parsed by SimpleJson (an object, array, string, number, ...) to T, through the game's
    /// serializer strategy.
    /// </summary>
    public static T DeserializeObject<T>(this object value)
    {
        return (T)SimpleJson.SimpleJson.CurrentJsonSerializerStrategy.DeserializeObject(value, typeof(T));
    }

    /// <summary>
    /// The items in a random order (a new sequence; the source is left as it is).
    /// </summary>
    public static IEnumerable<T> Randomize<T>(this IEnumerable<T> source)
    {
        List<T> items = source.ToList();
        for (int i = items.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T item = items[i];
            items[i] = items[j];
            items[j] = item;
        }
        return items;
    }
}
