/*
 * Shows a currency reward: the hard sprite for Currency.Hard, the soft sprite for any other
 * currency, and the amount prefixed with x, e.g. "x50".
 */
using UnityEngine;
using UnityEngine.UI;
using static Store;

public class CurrencyRewardItem : MonoBehaviour
{
    [SerializeField] private Image _thumb;
    [SerializeField] private Text _currencyAmount;

    [SerializeField] private Sprite _soft;
    [SerializeField] private Sprite _hard;


    public void SetUp(Currency currency, int amount)
    {
        _thumb.sprite = currency == Currency.Hard ? _hard : _soft;
        _currencyAmount.text = "x" + amount.ToString();
    }
}
