/*
 * Describes one tournament as an asset: title, tier, entry price, rewards, win and loss limits,
 * prerequisite tournament, free wait time and medal. Each gameplay property reads an in-memory
 * override when one has been set and otherwise the value serialized in the asset. Setters write
 * only the override. The override struct is a private field without SerializeField, so Unity does
 * not save it and the inspector values stay untouched.
 */
using System;

using UnityEngine;
using UnityEngine.Serialization;

using BRIBEVEL.Modules;


[CreateAssetMenu]
public class TournamentData : ScriptableObject, ITitled, IOverridable, IUniquelyIdentified, IThumbnail
{
    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private BRIBEVEL.Modules.LocalizationKey _title;

    /// <summary>
    /// FormerlySerializedAs lets data stored under the field name _InventoryThumbnail still load
    /// into this field.
    /// </summary>
    [SerializeField]
    [FormerlySerializedAs("_InventoryThumbnail")]
    private Sprite _thumbnail;

    [SerializeField]
    private int _tier;

    [SerializeField]
    private int _entryPrice;

    [SerializeField]
    private int _rewardSoft;

    [SerializeField]
    private int _rewardCards;

    [SerializeField]
    private int _minRewardSoft;

    [SerializeField]
    private int _minRewardCards;

    [SerializeField]
    private int _minWins;

    [SerializeField]
    private int _winsNeeded;

    [SerializeField]
    private int _maxLoses;

    [SerializeField]
    private TournamentData _requiredTournament;

    [SerializeField]
    private Utils.TimeSpanWrapper _freeWaitTime;

    [SerializeField]
    private MedalData _medal;


    private Overrides _overrides;


    public UniqueId UniqueId { get { return _uniqueId; } }


    /// <summary>
    /// The localized text is a format string whose {0} receives the effective Tier, so a Tier
    /// override changes the title too.
    /// </summary>
    public string Title
    {
        get { return string.Format(_title.GetLocalized(), Tier); }
    }


    public Sprite Thumbnail
    {
        get { return _thumbnail; }
    }

    /// <summary>
    /// For example, with _tier 2 and no override this returns 2; after Tier = 3 it returns 3 for
    /// the life of this instance.
    /// </summary>
    public int Tier
    {
        get { return _overrides.Tier ?? _tier; }
        set { _overrides.Tier = value; }
    }
    

    public int EntryPrice
    {
        get { return _overrides.EntryPrice ?? _entryPrice; }
        set { _overrides.EntryPrice = value; }
    }


    public int RewardSoft
    {
        get { return _overrides.RewardSoft ?? _rewardSoft; }
        set { _overrides.RewardSoft = value; }
    }


    public int RewardCards
    {
        get { return _overrides.RewardCards ?? _rewardCards; }
        set { _overrides.RewardCards = value; }
    }


    public int MinRewardSoft
    {
        get { return _overrides.MinRewardSoft ?? _minRewardSoft; }
        set { _overrides.MinRewardSoft = value; }
    }


    public int MinRewardCards
    {
        get { return _overrides.MinRewardCards ?? _minRewardCards; }
        set { _overrides.MinRewardCards = value; }
    }


    public int WinsNeeded
    {
        get { return _overrides.WinsNeeded ?? _winsNeeded; }
        set { _overrides.WinsNeeded = value; }
    }


    public int MinWins
    {
        get { return _overrides.MinWins ?? _minWins; }
        set { _overrides.MinWins = value; }
    }


    public int MaxLoses
    {
        get { return _overrides.MaxLoses ?? _maxLoses; }
        set { _overrides.MaxLoses = value; }
    }


    /// <summary>
    /// For reference-typed values, null means no override, so assigning null restores the
    /// serialized reference.
    /// </summary>
    public TournamentData RequiredTournament
    {
        get { return _overrides.RequiredTournament ?? _requiredTournament; }
        set { _overrides.RequiredTournament = value; }
    }


    public TimeSpan FreeWaitTime
    {
        // The serialized wrapper is cast to TimeSpan only when no override is set.
        get { return _overrides.FreeWaitTime ?? (TimeSpan)_freeWaitTime; }
        set { _overrides.FreeWaitTime = value; }
    }


    public MedalData Medal
    {
        get { return _overrides.Medal ?? _medal; }
        set { _overrides.Medal = value; }
    }


    private struct Overrides
    {
        public int? Tier;
        public int? EntryPrice;
        public int? RewardSoft;
        public int? RewardCards;
        public int? MinRewardSoft;
        public int? MinRewardCards;
        public int? WinsNeeded;
        public int? MinWins;
        public int? MaxLoses;
        public TournamentData RequiredTournament;
        public TimeSpan? FreeWaitTime;
        public MedalData Medal;
    }
}
