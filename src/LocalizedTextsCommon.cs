/*
 * Component that holds shared localization keys, set in the inspector and grouped by topic. The
 * groups cover processing states, clan types, clan memberships and attribute names, plus a list
 * pairing regions with keys. Each group is a [Serializable] type, so Unity shows and saves its
 * keys as nested fields of this component. Callers read the keys straight from these public
 * fields.
 */
using System.Collections.Generic;
using BRIBEVEL.Modules;
using UnityEngine;

public class LocalizedTextsCommon : MonoBehaviour
{
    public ProccessingLocalizationKeys ProccessingKeys;

    public ClanTypesLocalizationKeys ClanTypesKeys;

    public ClanMembershispsLocalizationKeys ClanMembershipsKeys;

    public AttrLocalizationKeys AttrKeys;

    /// <summary>
    /// Each entry pairs a region string with a key; finding the key for a given region is left to
    /// callers.
    /// </summary>
    public List<RegionLocalizationKey> Regions;

    [System.Serializable]
    public struct RegionLocalizationKey
    {
        public string region;
        public LocalizationKey key;
    }

    [System.Serializable]
    public struct ProccessingLocalizationKeys
    {
        public LocalizationKey processing;
        public LocalizationKey canceled;
        public LocalizationKey error;
        public LocalizationKey done;
        public LocalizationKey iapFailed;
    }

    [System.Serializable]
    public struct ClanTypesLocalizationKeys
    {
        public LocalizationKey anyone;
        public LocalizationKey needPermission;
        public LocalizationKey noOne;
    }

    [System.Serializable]
    public struct ClanMembershispsLocalizationKeys
    {
        public LocalizationKey member;
        public LocalizationKey seniorMember;
        public LocalizationKey advisor;
        public LocalizationKey viceCommander;
        public LocalizationKey commander;
    }

    [System.Serializable]
    public class AttrLocalizationKeys
    {
        public LocalizationKey attack;
        public LocalizationKey firespeed;
        public LocalizationKey armor;
        public LocalizationKey movement;
    }
}
