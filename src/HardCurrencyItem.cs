/// <summary>
/// Item tagged as HardCurrencyItem whose ApplyEffect leaves the tank unchanged.
/// </summary>
public class HardCurrencyItem : Item
{
    public HardCurrencyItem()
    {
        _type = ItemType.HardCurrencyItem;
    }
	public override void ApplyEffect(TankController tank)
	{
	}
}
