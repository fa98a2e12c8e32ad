/*
 * A discount coupon row. It runs the shared coupon setup, then shows the discount text.
 */
using UnityEngine;
using UnityEngine.UI;

public class CouponDiscountListItem : CouponListItem<DiscountCouponData.Item>
{
    [SerializeField]
    Text _benefit;

    public override void Setup(DiscountCouponData.Item item, bool active)
    {
        base.Setup(item, active);
        _benefit.text = item.Data.Discount;
    }
}
