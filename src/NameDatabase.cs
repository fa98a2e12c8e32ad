/*
 * Supplies random display names from a serialized list; GetName returns "NPC" plus a number about
 * one time in five.
 */
using UnityEngine;

public class NameDatabase : ScriptableObject
{
    [SerializeField] private string[] _names;

    public string GetName()
    {
        if (Random.value < 0.2f)
        {
            return "NPC" + Random.Range(0, 10000);
        }
        return _names[Random.Range(0, _names.Length)];
    }

    public string GetNameNoNPC()
    {
        return _names[Random.Range(0, _names.Length)];
    }
}
