/*
 * Asset describing one country flag: id, country name and code, continent, and a sprite loaded by
 * path from Resources. ContinentName maps a Continent value to an English display label.
 */
using UnityEngine;
using BRIBEVEL;

[CreateAssetMenu]
public class FlagData : ScriptableObject, IUniquelyIdentified
{
    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private string _countryName;

    [SerializeField]
    private string _countryCode;

    [SerializeField]
    private Continent _continent;

    /// <summary>
    /// Hidden from the inspector, this path is what the Sprite getter resolves under a Resources
    /// folder.
    /// </summary>
    [SerializeField, HideInInspector]
    private string _spritePath;

    public enum Continent
    { Europe, AfricaMiddleEastAndIndia, LatinAmericaAndTheCaribbean, AsiaPacific, UnitedStatesCanadaAndPuertoRico, Other }

    #region Properties

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public string Name
    {
        get
        {
            return _countryName;
        }
    }

    public string Code
    {
        get
        {
            return _countryCode;
        }
    }

    public Continent FlagContinent
    {
        get
        {
            return _continent;
        }
    }

    public Sprite Sprite
    {
        get
        {
            // Loads again on every access and returns null when no sprite exists at the path.
            return Resources.Load<Sprite>(_spritePath);
        }
    }

    public static string ContinentName(Continent continent)
    {
        switch(continent)
        {
            case Continent.Europe:
                return "Europe";
            case Continent.AfricaMiddleEastAndIndia:
                return "Africa Middle East and India";
            case Continent.LatinAmericaAndTheCaribbean:
                return "Latin America and the Caribbean";
            case Continent.AsiaPacific:
                return "Asia Pacific";
            case Continent.UnitedStatesCanadaAndPuertoRico:
                return "United States, Canada and Puerto Rico";
            case Continent.Other:
                return "Other";
        }

        // Reached only for values outside the enum, such as (Continent)99, which get an empty
        // label.
        return string.Empty;
    }

    #endregion
}
