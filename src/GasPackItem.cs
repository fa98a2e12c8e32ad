/// <summary>
/// Item tagged as GasItem whose ApplyEffect leaves the tank unchanged.
/// </summary>
public class GasPackItem : Item
{
    public GasPackItem()
    {
        _type = ItemType.GasItem;
    }

	public override void ApplyEffect(TankController tank)
	{
	}
}
