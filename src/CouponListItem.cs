/*
 * The base for a row bound to one expirable coupon. Setup stores the coupon, switches every child
 * Image (inactive ones included) to the grayscale material when the coupon is not active, and
 * shows the time left. Update refreshes that time every frame. ButtonPress fires the click event
 * only for a coupon with an expiry while the user has VIP.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public abstract class CouponListItem<T> : MonoBehaviour where T : Store.IExpirableCoupon
{
    [SerializeField]
    BRIBEVEL.Modules.LocalizedText _timeLeft;

    [SerializeField]
    Material _grayscaleMaterial;

    [SerializeField]
    Text _title;

    [SerializeField]
    UnityEngine.Events.UnityEvent _click;

    private T _coupon;

    public virtual void Setup(T coupon, bool active)
    {
        _coupon = coupon;
        if (!active)
        {
            var images = GetComponentsInChildren(typeof(Image), true);
            foreach (Image img in images)
            {
                img.material = _grayscaleMaterial;
            }
        }
        UpdateTimeLeft();
    }

    private void Update()
    {
        UpdateTimeLeft();
    }

    public void SetTitle(string title)
    {
        _title.text = title;
    }

    private void UpdateTimeLeft()
    {
        // Returns without changes until App exists and the profile is loaded.
        if (!Framework.Singleton<App>.IsValid || App.UserProfile == null)
        {
            return;
        }

        // DateTime.MinValue marks a coupon with no expiry, and for that case the time-left label
        // is hidden.
        if (_coupon.ExpireTime != DateTime.MinValue)
        {
            var expireTime = _coupon.ExpireTime;
            var utcNow = App.UserProfileData.UtcNow;
            var interval = expireTime - utcNow;
            // Clamps past expiry to zero. For example, an expiry at 10:00 with the clock at 10:05
            // gives minus 5 minutes, which shows as zero.
            if (interval < TimeSpan.Zero)
            {
                interval = TimeSpan.Zero;
            }

            _timeLeft.SetParameters(Utils.FormatTimeSpanShorter(interval));
        }
        else
        {
            _timeLeft.gameObject.SetActive(false);
        }
    }

    public void ButtonPress()
    {
        if (_coupon != null && _coupon.ExpireTime != DateTime.MinValue && App.UserProfile.HasVip)
        {
            _click.Invoke();
        }
    }
}
