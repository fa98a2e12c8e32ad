/*
 * Describes a buyable pack asset with its store category, Resources sprite paths, percentage off
 * and analytics category, and creates the items the store works with. Item exposes the pack's data
 * and reads its VIP reward from its claimables. DiscountItem pairs a discount pack with the
 * original item it replaces, showing the original's title and contents but the discount pack's VIP
 * reward.
 */
using System.Collections.Generic;
using System.Linq;
using static Store;
using UnityEngine;

[CreateAssetMenu]
public class PackItemData : BuyablePackData
{
    public enum PackCategory
    {
        HardCurrency,
        SoftCurrency,
        Packages,
        Offers,
        Premium,
        Bundle,
        Subscription,
        SubscriptionFreeTrial,
        SubscriptionOffer,
        ChestPack,
        PiggyBank,
        Coupon
    }

    public enum PackAnalyticsCategory {
        /// <summary>
        /// Because its value is zero, Other is what an unset serialized field holds.
        /// </summary>
        Other = 0,
        EnergyPack,
        StarterPack
    }


    [SerializeField]
    private PackCategory _category;


    [SerializeField, ReadOnly]
    private string _spritePath;

    [SerializeField, ReadOnly]
    private string _secondarySpritePath;

    [SerializeField]
    private int _percentageOff;


    [SerializeField]
    private PackAnalyticsCategory _analyticsCategory;

    public PackItemData.Item CreatePackItem()
    {
        return new Item(this);
    }

    public override BuyablePackData.Item CreateItem()
    {
        return CreatePackItem();
    }

    public new PackItemData.DiscountItem CreateDiscountItem(PackItemData.Item original)
    {
        return new DiscountItem(this, original);
    }

    /// <summary>
    /// Returns sprite.
    /// </summary>
    public Sprite Sprite
    {
        // Loads from Resources on every access; nothing is cached.
        get { return Resources.Load<Sprite>(_spritePath); }
    }

    public Sprite SecondarySprite
    {
        get { return Resources.Load<Sprite>(_secondarySpritePath); }
    }

    /// <summary>
    /// Returns pack's category.
    /// </summary>
    public PackCategory Category
    {
        get { return _category; }
    }

    public int PercentageOff
    {
        get { return _percentageOff; }
    }

    public PackAnalyticsCategory AnalyticsCategory
    {
        get { return _analyticsCategory; }
    }

    new public class Item : BuyablePackData.Item
    {
        public Item(PackItemData data):base(data) {
            Data = data;
        }

        public new PackItemData Data { get; private set; }

        public Sprite Sprite
        {
            get { return Data.Sprite; }
        }

        public Sprite SecondarySprite
        {
            get { return Data.SecondarySprite; }
        }

        public PackCategory Category
        {
            get { return Data.Category; }
        }

        public PackAnalyticsCategory AnalyticsCategory
        {
            get { return Data.AnalyticsCategory; }
        }

        public int VipPointsReward
        {
            get
            {
                // Only the first VIP points claimable counts, so a pack with VIP claimables of 50
                // and 30 reports 50. This reads the base Claimables, so on a DiscountItem it sees
                // the discount pack's own list rather than the merged one.
                IClaimable FirstVipPointsClaimable = Claimables.FirstOrDefault(claimable => claimable is VipPointsFactoryData.Item);
                if (FirstVipPointsClaimable != null)
                    return ((VipPointsFactoryData.Item)FirstVipPointsClaimable).VipPoints;
                else
                    return 0;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}) [{2}]", Data.Name, typeof(PackItemData.Item), string.Join(", ", Claimables.Select(c => c.ToString()).ToArray()));
        }

    }

    public class DiscountItem : PackItemData.Item, ICouponifiable

    {
        private System.Collections.Generic.List<IClaimable> _originalClaimables;
        private PackItemData.Item _original;

        public DiscountItem(PackItemData data, PackItemData.Item original) : base(data)
        {
            _original = original;
            // The claimables are rebuilt from the original pack's factories rather than taken from
            // the original item.
            _originalClaimables = original.Data.ClaimablesFactories.SelectMany(c => c.GetClaimables()).ToList();

            // Swaps the VIP reward. If the original grants coins and 50 VIP points and the
            // discount pack grants 80 VIP points, the list ends up as coins plus 80 VIP points.
            _originalClaimables.RemoveAll(c => c is VipPointsFactoryData.Item);
            // If the discount pack has no VIP claimable, nothing is added to the list.
            _originalClaimables.AddRange(base.Claimables.Where(c => c is VipPointsFactoryData.Item).Take(1));

            Couponified = true;
        }

        public PackItemData.Item OriginalPackItem
        {
            get { return _original; }
        }

        public override string Title
        {
            get
            {
                // Shows the original pack's title, not the discount pack's.
                return _original.Data.Title;
            }
        }

        public new IEnumerable<IClaimable> Claimables
        {
            get
            {
                // This merged list, not the base one, is what ToString prints and what callers see
                // through a DiscountItem reference.
                return _originalClaimables;
            }
        }

        public bool Couponified { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}) [{2}]", Data.Name, typeof(PackItemData.Item), string.Join(", ", Claimables.Select(c => c.ToString()).ToArray()));
        }
    }
}
