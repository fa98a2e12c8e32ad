/*
 * Asset for a medal: sprite, localized title, a list of parent medals, and whether it resets by
 * league. Only the reset setting can be overridden at runtime.
 */
using System.Collections.Generic;
using BRIBEVEL;
using UnityEngine;
using BRIBEVEL.Modules;

[CreateAssetMenu]
public class MedalData : ScriptableObject, ITitled, IUniquelyIdentified, IOverridable
{
    [SerializeField]
    private Sprite _sprite;

    [SerializeField]
    private UniqueId _uniqueId;

    [SerializeField]
    private LocalizationKey _title;

    [SerializeField]
    private bool _resetByLeague;

    [SerializeField]
    private List<MedalData> _parentMedals;

    Overrides _overrides;

    #region Properties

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

    public Sprite Sprite
    {
        get
        {
            return _sprite;
        }
    }

    public List<MedalData> ParentMedals
    {
        get
        {
            // Returns the serialized list itself, so changes made through it alter the in-memory
            // asset for every reader.
            return _parentMedals;
        }
    }

    public bool ResetByLeague
    {
        get
        {
            // The override comes first; setting false overrides a serialized true, since only null
            // means unset.
            return _overrides.ResetByLeague ?? _resetByLeague;
        }
        set
        {
            _overrides.ResetByLeague = value;
        }
    }

    #endregion

    struct Overrides
    {
        public bool? ResetByLeague;
    }
}
