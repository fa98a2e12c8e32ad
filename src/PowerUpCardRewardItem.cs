/*
 * Displays a reward card with its thumbnail, title and an "x" amount, tinting the outlines by
 * rarity and the backgrounds by card type. Unlike the inventory card view, it reads no inventory
 * or tier data and shows the amount exactly as passed in. A rarity or type outside the handled
 * cases falls through without an exception, so the affected colours keep whatever value they had
 * before, such as the prefab's.
 */
using UnityEngine;
using UnityEngine.UI;

public class PowerUpCardRewardItem : MonoBehaviour
{
    [SerializeField]
    private Image _thumb;
    [SerializeField]
    private Text _amount;
    [SerializeField]
    private Text _title;

    [SerializeField]
    private Outline _cardOutline;
    [SerializeField]
    private Outline _countOutline;
    [SerializeField]
    private Color _bgSupport;
    [SerializeField]
    private Color _bgAttack;
    [SerializeField]
    private Color _bgDefense;
    [SerializeField]
    private Color _outlineCommon;
    [SerializeField]
    private Color _outlineRare;
    [SerializeField]
    private Color _outlineLegendary;

    [SerializeField]
    private Image _bg;
    [SerializeField]
    private Image _countBg;

    public void SetUp(PowerUpCardData data, int amount)
    {
        _thumb.sprite = data.Thumbnail;

        // An amount of 3 displays as x3; zero or negative values are shown as given.
        _amount.text = "x" + amount.ToString();
        _title.text = data.Title;

        // The card outline and the count badge outline always get the same colour, just as the two
        // backgrounds below do.
        switch (data.CardRarity)
        {
            case PowerUpCardData.Rarity.Common:
            {
                _cardOutline.effectColor = _outlineCommon;
                _countOutline.effectColor = _outlineCommon;
                break;
            }
            case PowerUpCardData.Rarity.Rare:
            {
                _cardOutline.effectColor = _outlineRare;
                _countOutline.effectColor = _outlineRare;
                break;
            }
            case PowerUpCardData.Rarity.Legendary:
            {
                _cardOutline.effectColor = _outlineLegendary;
                _countOutline.effectColor = _outlineLegendary;
                break;
            }
        }

        switch (data.CardType)
        {
            case PowerUpCardData.Type.Attack:
            {
                _bg.color = _bgAttack;
                _countBg.color = _bgAttack;
                break;
            }
            case PowerUpCardData.Type.Support:
            {
                _bg.color = _bgSupport;
                _countBg.color = _bgSupport;
                break;
            }
            case PowerUpCardData.Type.Defense:
            {
                _bg.color = _bgDefense;
                _countBg.color = _bgDefense;
                break;
            }
        }
    }
}
