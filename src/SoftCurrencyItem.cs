/// <summary>
/// Item tagged as SoftCurrencyItem whose ApplyEffect leaves the tank unchanged.
/// </summary>
public class SoftCurrencyItem : Item
{
    public SoftCurrencyItem()
    {
        _type = ItemType.SoftCurrencyItem;
    }

	public override void ApplyEffect(TankController tank)
	{
	}
}
