/*
 * Colors and localizes a rarity label from a power-up card's rarity. Rare and Legendary each get
 * their own color and text, and any other value, Common included, falls to the common style. The
 * text is fetched through the matching key's GetLocalized each time SetUp is called.
 */
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.UI;

public class PowerupRarityLabel : MonoBehaviour
{
	[SerializeField]
	private Text _label;
	[SerializeField]
	private Color _colorCommon;
	[SerializeField]
	private Color _colorRare;
	[SerializeField]
	private Color _colorLegendary;
	[SerializeField]
	private LocalizationKey _keyCommon;
	[SerializeField]
	private LocalizationKey _keyRare;
	[SerializeField]
	private LocalizationKey _keyLegendary;

	public void SetUp(PowerUpCardData data)
	{
		switch(data.CardRarity)
		{
			case PowerUpCardData.Rarity.Rare:
			{
				_label.color = _colorRare;
				_label.text = _keyRare.GetLocalized();
				break;
			}
			case PowerUpCardData.Rarity.Legendary:
			{
				_label.color = _colorLegendary;
				_label.text = _keyLegendary.GetLocalized();
				break;
			}
			default:
			{
				_label.color = _colorCommon;
				_label.text = _keyCommon.GetLocalized();
				break;
			}
		}
	}
}
