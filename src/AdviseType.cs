/// <summary>
/// Kinds of suggestion the tank advisor gives.
/// </summary>
public enum AdviseType
{
    None,
    NewTank,
    Pattern,
    Decal,
    UpgradeBuy,
    UpgradeClaim
}
