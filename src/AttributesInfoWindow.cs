/*
 * Fills every AttributeStatInfo under this window, inactive ones included, with UIAttributes
 * snapshots to compare. For a tank these are current, base and maxed stats; for a pattern, decal
 * or part upgrade they are current against improved stats. UIAttributes turns TankData.Attributes
 * into the four displayed values and sums armor and attack into a single tank power figure.
 */
using GameScreen;
using static User.Inventory;
using UnityEngine;

public class AttributesInfoWindow : Window {

	public void SetupTank(IItem item) {

		TankData.Attributes baseAttributes = new TankData.Attributes();
		TankData.Attributes maxAttributes = new TankData.Attributes();

		// For items that are not tanks, base and max stay default-constructed Attributes.
		if(item is TankData.Item) {
			var itemTank = (item as TankData.Item);
			// An owned tank is re-read from the inventory and scored with the currently equipped
			// pattern and decal; an unowned one shows its base stats.
			if(App.UserProfile.Inventory.Contains(itemTank)) {
				itemTank		= App.UserProfile.Inventory.FirstOrCreate<IItem, TankData, TankData.Item>(itemTank.Data);
				baseAttributes	= itemTank.GetAttributesForCustoms(App.UserProfile.EquippedTank.EquippedPattern, App.UserProfile.EquippedTank.EquippedDecal); // In case things change, always calculate...
			} else {
				baseAttributes	= itemTank.BaseAttributes;
			}

			maxAttributes		= itemTank.MaxedAttributes;
		}

		// Falls back to the base stats when no tank is equipped.
		TankData.Attributes currentAttributes =  App.UserProfile.EquippedTank != null ? App.UserProfile.EquippedTank.CurrentAttributes : baseAttributes;

		UIAttributes current		= UIAttributes.FromTankAttributes(currentAttributes);
		UIAttributes baseAttr	= UIAttributes.FromTankAttributes(baseAttributes);
		UIAttributes maxAttr		= UIAttributes.FromTankAttributes(maxAttributes);

		AttributeStatInfo[] comps = GetComponentsInChildren<AttributeStatInfo>(true);

		foreach(AttributeStatInfo c in comps)
		{
			c.Setup(current, baseAttr, maxAttr);
		}
	}


	public void SetupCustom(IItem item, BuyButtonWindow.BuyRegionVeding vending) {
		TankData.Attributes baseAttributes	= App.UserProfile.EquippedTank.CurrentAttributes;
		TankData.Attributes improvedAttributes = App.UserProfile.EquippedTank.CurrentAttributes;
		// Any other vending leaves improved equal to current, so no difference is shown.
		if(vending == BuyButtonWindow.BuyRegionVeding.Pattern) {
			improvedAttributes	= App.UserProfile.EquippedTank.GetAttributesForCustoms(item as TankPatternData.Item, App.UserProfile.EquippedDecal);
		} else if(vending == BuyButtonWindow.BuyRegionVeding.Decal) {
			improvedAttributes	= App.UserProfile.EquippedTank.GetAttributesForCustoms(App.UserProfile.EquippedPattern, item as TankDecalData.Item);
		}

		UIAttributes current		= UIAttributes.FromTankAttributes(baseAttributes);
		UIAttributes improved		= UIAttributes.FromTankAttributes(improvedAttributes);

		AttributeStatInfo[] comps = GetComponentsInChildren<AttributeStatInfo>(true);

		foreach(AttributeStatInfo c in comps) {
			// Custom and upgrade views pass null for the maximum.
			c.Setup(current, improved, null);
		}
	}

	public void SetupUpgrade(TankData.Item.BuyablePartUpgrade upgrade) {
		TankData.Attributes baseAttributes	= App.UserProfile.EquippedTank.CurrentAttributes;
		TankData.Attributes improvedAttributes = App.UserProfile.EquippedTank.CurrentAttributes;
		// A null upgrade leaves improved equal to current.
		if(upgrade != null) {
			improvedAttributes	= App.UserProfile.EquippedTank.GetAttributesForPartUpgrade(upgrade.PartName, upgrade.Level);
		}

		UIAttributes current		= UIAttributes.FromTankAttributes(baseAttributes);
		UIAttributes improved		= UIAttributes.FromTankAttributes(improvedAttributes);

		AttributeStatInfo[] comps	= GetComponentsInChildren<AttributeStatInfo>(true);

		foreach(AttributeStatInfo c in comps) {
			c.Setup(current, improved, null);
		}
	}
}

[System.Serializable]
public class UIAttributes
{
	public short Armor;
	public short Attack;
	public float FireSpeed;
	public float Movement;

	public UIAttributes(short armor, short attack, short firespeed, short movement) {
		Armor		= armor;
		Attack		= attack;
		FireSpeed	= firespeed;
		Movement	= movement;
	}

	/// <summary>
	/// The boxed types differ: short for Armor and Attack, float for FireSpeed and Movement, and
	/// int for unknown types, so callers must unbox accordingly.
	/// </summary>
	public object GetAttributeValue(UIAttrType type)
	{
		switch(type)
		{
			case UIAttrType.Armor:
				return Armor;
			case UIAttrType.Attack:
				return Attack;
			case UIAttrType.FireSpeed:
				return FireSpeed;
			case UIAttrType.Movement:
				return Movement;
			default:
				return 0;
		}
	}

	public static UIAttributes FromTankAttributes(TankData.Attributes attr)
	{
		UIAttributes ret				= new UIAttributes(0,0,0,0);
		// Casts to short drop any fractional part.
		ret.Armor						= (short)attr.TotalEnergy;
		ret.Attack						= (short)attr.BaseDamage;
		ret.FireSpeed					= attr.RoundsPerMinute;
		// Example: Force 50 and ForwardFriction 2 give 5 * sqrt(100) / 2 = 25.
		ret.Movement					= 5f * Mathf.Sqrt(2f * attr.Force) / attr.ForwardFriction;

		return ret;
	}

	public static int MaxTankPower(TankData.Item tank)
	{
		return TankPower(tank.MaxedAttributes);
	}

	public static int CurrentTankPower(TankData.Item tank)
	{
		return TankPower(tank.CurrentAttributes);
	}

	public static int BaseTankPower(TankData.Item tank)
	{
		return TankPower(tank.BaseAttributes);
	}

	/// <summary>
	/// Power counts only armor and attack, each already truncated to short; fire speed and movement
	/// are ignored.
	/// </summary>
	public static int TankPower(TankData.Attributes attributes)
	{
		UIAttributes attr				= FromTankAttributes(attributes);
		return attr.Armor + attr.Attack;
	}
}
