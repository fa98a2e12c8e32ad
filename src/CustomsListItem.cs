/*
 * Renders one row of a tank customization list, where a null item stands for the "none" entry.
 * Setup fills the thumbnail, title, rank lock, one bonus line derived from the item's attribute
 * scales, and a limited-time-offer badge. Update keeps the offer countdown running while the badge
 * is visible, and OnSelected raises EventItemSelected for the owning list before re-evaluating the
 * badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CustomsListItem : UIBehaviour
{
    [SerializeField] private Text _customName;
    [SerializeField] private Text _bonusText;
    [SerializeField] private Image _customTumb;
    [SerializeField] private Image _bgSelected;
    [SerializeField] private Image _lockImage;
    [SerializeField] private LocalizationKey _none;
    [SerializeField] private GameObject _limitedTimeOfferPanel;
    [SerializeField] private Text _remainingTimeLabel;

    private TankCustomsData.Item _custom;

    public TankCustomsData.Item Customs { get { return _custom; } }

    /// <summary>
    /// Raised with this row by OnSelected; as a plain delegate field, assigning it replaces any
    /// earlier handler.
    /// </summary>
    public Action<CustomsListItem> EventItemSelected;

    void Update()
    {
        // Once the badge is hidden this returns early, so only Setup or OnSelected can show it
        // again; while shown, it hides itself when the offer runs out.
        if (_custom == null || !_limitedTimeOfferPanel.activeInHierarchy)
        {
            return;
        }

        _limitedTimeOfferPanel.SetActive(_custom.IsLimitedTimeOffer && _custom.RemainingTime > TimeSpan.Zero);
        _remainingTimeLabel.text = Utils.FormatTimeSpan(_custom.RemainingTime);
    }

    public void Setup(TankCustomsData.Item custom)
    {
        _customTumb.enabled = custom != null;

        if (custom == null)
        {
            _customTumb.sprite = null;
            _customName.text = _none.GetLocalized();
        }
        else
        {
            _customTumb.sprite = custom.Thumb;
            _customName.text = custom.Title;
        }


        // The lock only changes for real items; for the none entry it keeps whatever state it had.
        if (custom != null)
            _lockImage.gameObject.SetActive(!App.UserProfile.IsRankUnlocked(custom));

        _custom = custom;
        if (_custom != null)
        {
            List<KeyValuePair<float, UIAttrType>> list = new List<KeyValuePair<float, UIAttrType>>
            {
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.BaseDamage.Scale, UIAttrType.Attack),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.Force.Scale, UIAttrType.Movement),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.ForwardFriction.Scale, UIAttrType.Movement),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.RoundsPerMinute.Scale, UIAttrType.FireSpeed),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.RotationFriction.Scale, UIAttrType.Movement),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.TotalEnergy.Scale, UIAttrType.Armor),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.TurnForce.Scale, UIAttrType.Movement),
                new KeyValuePair<float, UIAttrType>(_custom.AttributesChange.TurretSpeed.Scale, UIAttrType.Movement)
            };
            // Picks the first entry in list order whose scale differs from 1, not the largest
            // change; if every scale is 1, First throws InvalidOperationException.
            KeyValuePair<float, UIAttrType> mostSignificantAttrChanged = list.First((KeyValuePair<float, UIAttrType> x) => x.Key != 1f);
            float signedBonus;
            // The bonus is the distance from 1 in either direction, so a scale of 1.25 and one of
            // 0.75 both show as 25%.
            if (mostSignificantAttrChanged.Key < 1f)
            {
                signedBonus = 1f - mostSignificantAttrChanged.Key;
            }
            else
            {
                signedBonus = mostSignificantAttrChanged.Key - 1f;
            }
            string localizedAttrString = this.GetLocalizedAttrString(mostSignificantAttrChanged.Value).ToUpper();
            this._bonusText.text = localizedAttrString + " " + signedBonus * 100f + "%";
        }
        else
        {
            _bonusText.transform.parent.gameObject.SetActive(false);
        }

        // The badge only shows for an unbought limited-time offer that still has time left.
        _limitedTimeOfferPanel.SetActive(_custom != null && !_custom.Bought && _custom.IsLimitedTimeOffer && _custom.RemainingTime > TimeSpan.Zero);
    }

    private string GetLocalizedAttrString(UIAttrType attrType)
    {
        string result;
        switch (attrType)
        {
            case UIAttrType.Armor:
                result = App.GetCommonLocalizedTexts().AttrKeys.armor.GetLocalized();
                break;
            case UIAttrType.Attack:
                result = App.GetCommonLocalizedTexts().AttrKeys.attack.GetLocalized();
                break;
            case UIAttrType.FireSpeed:
                result = App.GetCommonLocalizedTexts().AttrKeys.firespeed.GetLocalized();
                break;
            case UIAttrType.Movement:
                result = App.GetCommonLocalizedTexts().AttrKeys.movement.GetLocalized();
                break;
            default:
                // Any other attribute type yields an empty label.
                result = string.Empty;
                break;
        }
        return result;
    }

    public void Selected(bool selected)
    {

    }

    private Color RGB(int r, int g, int b, int a)
    {
        // Converts 0-255 channel values to Unity's 0-1 range, e.g. 255 becomes 1 and 51 becomes
        // 0.2.
        return new Color(((float)r) / 255f, ((float)g) / 255f, ((float)b) / 255f, ((float)a) / 255f);
    }

    public void OnSelected()
    {
        if (EventItemSelected != null)
        {
            EventItemSelected(this);
        }

        _limitedTimeOfferPanel.SetActive(_custom != null && !_custom.Bought && _custom.IsLimitedTimeOffer && _custom.RemainingTime > TimeSpan.Zero);
    }
}
