/// <summary>
/// Tank attribute groups shown in the UI.
/// </summary>
public enum UIAttrType
{
    Attack,
    Armor,
    FireSpeed,
    Movement
}
