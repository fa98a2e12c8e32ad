/// <summary>
/// Repair pickup: applying it sets the tank's Energy back to its TotalEnergy.
/// </summary>
public class FixPackItem : Item
{
    public FixPackItem()
    {
        _type = ItemType.FixPackItem;
    }

    public override void ApplyEffect(TankController tank)
	{
		tank.Energy = tank.Tank.TotalEnergy;
	}
}
