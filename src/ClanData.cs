/*
 * Holds clan rule settings as plain mutable values: a member cap, level thresholds and level
 * offsets, two cooldowns, and two int-keyed maps of clan types and membership labels. Nothing here
 * validates or derives anything. Every number starts at zero and both maps start at null until a
 * caller assigns them.
 */
using System.Collections.Generic;
using BRIBEVEL.Modules;

public class ClanData
{
    /// <summary>
    /// One clan type entry: its type string plus the allowApplication and autoJoin flags.
    /// </summary>
    public struct Type
    {
        public string type;
        public bool allowApplication;
        public bool autoJoin;
    }

    private int _maxMembers;
    private int _minLevelToAcceptApplication;
    private int _minLevelToCreateInvitation;
    /// <summary>
    /// The offset settings are kept apart from the absolute MinLevel values, and this class applies
    /// neither.
    /// </summary>
    private int _minLevelOffsetToPromoteMember;
    private int _minLevelOffsetToDemoteMember;
    private int _minLevelOffsetToRemoveMember;
    private int _minLevelToRemoveMember;
    private int _minLevelToJoinClan;
    private int _minLevelToCreateClan;
    /// <summary>
    /// Both cooldowns are bare ints with no unit attached here.
    /// </summary>
    private int _cooldownAfterDeny;
    private int _cooldownAfterDelete;
    /// <summary>
    /// Types and Memberships hand out the live dictionaries, so a caller's edits change this
    /// object's state. Indexing either one while it is still null throws.
    /// </summary>
    private Dictionary<int, Type> _types;
    private Dictionary<int, LocalizationKey> _memberships;

    public int MaxMembers { get { return _maxMembers; } set { _maxMembers = value; } }

    public int MinLevelToAcceptApplication { get { return _minLevelToAcceptApplication; } set { _minLevelToAcceptApplication = value; } }

    public int MinLevelToCreateInvitation { get { return _minLevelToCreateInvitation; } set { _minLevelToCreateInvitation = value; } }

    public int MinLevelOffsetToPromoteMember { get { return _minLevelOffsetToPromoteMember; } set { _minLevelOffsetToPromoteMember = value; } }

    public int MinLevelOffsetToDemoteMember { get { return _minLevelOffsetToDemoteMember; } set { _minLevelOffsetToDemoteMember = value; } }

    public int MinLevelOffsetToRemoveMember { get { return _minLevelOffsetToRemoveMember; } set { _minLevelOffsetToRemoveMember = value; } }

    public int MinLevelToRemoveMember { get { return _minLevelToRemoveMember; } set { _minLevelToRemoveMember = value; } }

    public int MinLevelToJoinClan { get { return _minLevelToJoinClan; } set { _minLevelToJoinClan = value; } }

    public int MinLevelToCreateClan { get { return _minLevelToCreateClan; } set { _minLevelToCreateClan = value; } }

    public int CooldownAfterDeny { get { return _cooldownAfterDeny; } set { _cooldownAfterDeny = value; } }

    public int CooldownAfterDelete { get { return _cooldownAfterDelete; } set { _cooldownAfterDelete = value; } }

    public Dictionary<int, Type> Types { get { return _types; } set { _types = value; } }

    public Dictionary<int, LocalizationKey> Memberships { get { return _memberships; } set { _memberships = value; } }
}
