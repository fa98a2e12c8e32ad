/*
 * Asset describing one league: localized title, display label, two sprites, a level and six reward
 * values. Leagues are ordered by Level through CompareTo and the comparison operators, and
 * LeagueDataCollection sorts by that order. Level and each reward can be overridden at runtime;
 * the getter returns the override when one was set and the serialized field otherwise. The sprite
 * getters load by path from Resources rather than returning the serialized Sprite references.
 */
using System;
using BRIBEVEL;
using BRIBEVEL.Modules;
using UnityEngine;

public class LeagueData : ScriptableObject, ITitled, IUniquelyIdentified, IComparable<LeagueData>, IOverridable
{
    [SerializeField]
    private Sprite _sprite;

    /// <summary>
    /// Path under a Resources folder that the Sprite getter loads; the getters here never read
    /// _sprite.
    /// </summary>
    [SerializeField, HideInInspector]
    private string _spritePath;

    [SerializeField]
    private Sprite _numberSprite;

    /// <summary>
    /// Plays the same role for NumberSprite; _numberSprite is not read by the getters.
    /// </summary>
    [SerializeField, HideInInspector]
    private string _numberSpritePath;

    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private LocalizationKey _title;

    [SerializeField]
    private string _displayLabel;

    [SerializeField]
    private int _level;

    [SerializeField]
    private int _rewardWin;

    [SerializeField]
    private int _rewardLose;

    [SerializeField]
    private int _rewardDropSoft;

    [SerializeField]
    private int _rewardDropHard;

    [SerializeField]
    private int _rewardDropScore;

    [SerializeField]
    private int _rewardDropGas;

    /// <summary>
    /// Unserialized, so every override is lost when the asset reloads, and all getters then fall
    /// back to the inspector values.
    /// </summary>
    private Overrides _overrides;

    ///////////////////////////////////////////////////////////////////////////

    public UniqueId UniqueId
    {
        get
        {
            return _uniqueId;
        }
    }

    public string Title
    {
        get
        {
            return _title.GetLocalized();
        }
    }

    public string DisplayLabel
    {
        get
        {
            return _displayLabel;
        }
    }

    #region Properties

    public Sprite Sprite
    {
        get
        {
            // Loads again on every access and returns null if no sprite exists at the path.
            return Resources.Load<Sprite>(_spritePath);
        }
    }

    public Sprite NumberSprite
    {
        get
        {
            return Resources.Load<Sprite>(_numberSpritePath);
        }
    }

    public int Level
    {
        get
        {
            // Overriding Level changes where this league sorts, but a collection that is already
            // sorted keeps its old order.
            return _overrides.Level ?? _level;
        }
        set
        {
            _overrides.Level = value;
        }
    }

    public int RewardWin
    {
        get
        {
            // The override comes first: a serialized 100 overridden to 150 yields 150. GetByScore
            // compares its input against this value.
            return _overrides.RewardWin ?? _rewardWin;
        }
        set
        {
            _overrides.RewardWin = value;
        }
    }

    public int RewardLose
    {
        get
        {
            return _overrides.RewardLose ?? _rewardLose;
        }
        set
        {
            _overrides.RewardLose = value;
        }
    }

    public int RewardDropSoft
    {
        get
        {
            return _overrides.RewardDropSoft ?? _rewardDropSoft;
        }
        set
        {
            _overrides.RewardDropSoft = value;
        }
    }

    public int RewardDropHard
    {
        get
        {
            return _overrides.RewardDropHard ?? _rewardDropHard;
        }
        set
        {
            _overrides.RewardDropHard = value;
        }
    }

    public int RewardDropScore
    {
        get
        {
            return _overrides.RewardDropScore ?? _rewardDropScore;
        }
        set
        {
            _overrides.RewardDropScore = value;
        }
    }

    public int RewardDropGas
    {
        get
        {
            return _overrides.RewardDropGas ?? _rewardDropGas;
        }
        set
        {
            _overrides.RewardDropGas = value;
        }
    }

    #endregion

    #region IComparable implementation

    public int CompareTo (LeagueData other)
    {
        // Returns negative, zero or positive as this Level is below, equal to or above the
        // other's; for example, levels 3 and 5 give -2. other must not be null.
        return this.Level - other.Level;
    }

    public static bool operator > (LeagueData x, LeagueData y)
    {
        // All four operators go through CompareTo, so they compare levels only and need non-null
        // operands.
        return x.CompareTo(y) > 0;
    }

    public static bool operator >= (LeagueData x, LeagueData y)
    {
        return x.CompareTo(y) >= 0;
    }

    public static bool operator < (LeagueData x, LeagueData y)
    {
        return x.CompareTo(y) < 0;
    }

    public static bool operator <= (LeagueData x, LeagueData y)
    {
        return x.CompareTo(y) <= 0;
    }

    #endregion

    /// <summary>
    /// Each field stays null until its setter runs, and null means the serialized field is used.
    /// </summary>
    private struct Overrides
    {
        public int? Level;

        public int? RewardWin;

        public int? RewardLose;

        public int? RewardDropSoft;

        public int? RewardDropHard;

        public int? RewardDropScore;

        public int? RewardDropGas;
    }
}
