/// <summary>
/// Power-up item tagged as the fire-rate type that asks the tank to activate that power-up.
/// </summary>
public class FireRatePowerUpItem : Item
{
    public FireRatePowerUpItem()
    {
        _type = ItemType.FireRatePowerUpItem;
    }
	public override void ApplyEffect(TankController tank)
	{
		tank.ActivatePowerUp(ItemType.FireRatePowerUpItem);
	}
}
