/*
 * Defines the reward for a range of finishing positions: a medal and an amount stored as
 * _HCReward. Positions, medal and reward read a runtime override when one is set and otherwise the
 * serialized value; title and id are read-only.
 */
using UnityEngine;


public class TournamentRewardData : ScriptableObject, IUniquelyIdentified, IOverridable 
{
    [SerializeField]
    private string _title;

    [SerializeField] 
    private UniqueId _uniqueId; 

    [SerializeField]
    private int _fromPosition;

    [SerializeField]
    private int _toPosition;

    [SerializeField]
    private MedalData _medal;

    [SerializeField]
    private int _HCReward;


    private Overrides _overrides; 
    

    /// <summary>
    /// Name is the Unity asset's object name, distinct from the serialized Title string.
    /// </summary>
    public string Name
    {
        get { return name; }
    }


    public string Title
    {
        get { return _title; }
    }


    public UniqueId UniqueId
    {
        get { return _uniqueId; }
    }


    public int FromPosition
    {
        get { return _overrides.FromPosition ?? _fromPosition; }
        set { _overrides.FromPosition = value; }
    }


    public int ToPosition
    {
        get { return _overrides.ToPosition ?? _toPosition; }
        set { _overrides.ToPosition = value; }
    }


    public MedalData Medal 
    { 
        get { return _overrides.Medal ?? _medal; }
        set { _overrides.Medal = value; }
    }


    public int HCReward
    {
        get { return _overrides.HCReward ?? _HCReward; }
        set { _overrides.HCReward = value; }
    }


    /// <summary>
    /// Not serialized, so overrides last only while this instance is loaded; null fields mean no
    /// override.
    /// </summary>
    private struct Overrides
    {
        public int? FromPosition;
        public int? ToPosition;
        public MedalData Medal;
        public int? HCReward;
    }
}
