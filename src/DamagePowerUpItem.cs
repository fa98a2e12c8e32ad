/// <summary>
/// Power-up item that tags itself as the damage type and, when applied, asks the tank to activate
/// that power-up.
/// </summary>
public class DamagePowerUpItem : Item
{
    public DamagePowerUpItem()
    {
        _type = ItemType.DamagePowerUpItem;
    }
    public override void ApplyEffect(TankController tank)
    {
        tank.ActivatePowerUp(ItemType.DamagePowerUpItem);
    }
}
