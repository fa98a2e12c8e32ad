/// <summary>
/// Item tagged as ScoreItem whose ApplyEffect leaves the tank unchanged.
/// </summary>
public class ScorePackItem : Item
{
    public ScorePackItem()
    {
        _type = ItemType.ScoreItem;
    }
	
	public override void ApplyEffect(TankController tank)
	{
	}
}
