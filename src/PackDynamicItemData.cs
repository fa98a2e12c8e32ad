/*
 * Defines a pack whose contents partly depend on profile changes given when the item is created.
 * CreateDynamicItem injects each change into a matching claimable factory and then builds a
 * DynamicItem, whose constructor collects claimables from those factories and appends them to the
 * pack's regular ones. The parameterless creation methods all throw NotSupportedException, so
 * CreateDynamicItem is the only way to get an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Store;
using UnityEngine;

public class PackDynamicItemData : PackItemData
{
    [SerializeField]
    private List<ClaimableFactoryInjectableData> _dynamicClaimablesFactories;
    public List<ClaimableFactoryInjectableData> DynamicClaimablesFactories { get { return _dynamicClaimablesFactories; } }


    public DynamicItem CreateDynamicItem(params User.LocalProfile.IProfileChange[] changes)
    {
        if (changes != null && changes.Length > 0)
        {
            // Requires exactly one change per factory: for example, two factories and three
            // changes throws here even if every change would match.
            if(_dynamicClaimablesFactories.Count != changes.Length)
            {
                throw new ArgumentException("PackDynamicItemData.Item.CreateItem needs the same amount of args as in _dynamicClaimablesFactories", "changes");
            }

            foreach (var factory in _dynamicClaimablesFactories)
            {
                // A factory takes the first change whose runtime type is assignable to its inject
                // data type. A factory with no such change is skipped, and one change may feed
                // several factories.
                var item = changes.Where(c => factory.GetInjectDataType.IsAssignableFrom(c.GetType()));
                var change = item.FirstOrDefault();
                if(change != null)
                {
                    factory.InjectData(change);
                }
            }

            // Injection has to happen before this, since the DynamicItem constructor calls
            // GetClaimables on the same factories.
            return new DynamicItem(this);
        }
        
        // Reached when changes is null or empty.
        throw new ArgumentException("PackDynamicItemData.Item.CreateItem needs a not null argument changes", "changes");
    }

    public override BuyablePackData.Item CreateItem()
    {
        throw new NotSupportedException("PackDynamicItemData.Item should be created with parameters");
    }

    public new PackItemData.Item CreatePackItem()
    {
        throw new NotSupportedException("PackDynamicItemData.Item should be created with parameters");
    }

    public new PackItemData.DiscountItem CreateDiscountItem(PackItemData.Item original)
    {
        throw new NotSupportedException("PackDynamicItemData.Item should be created with parameters");
    }

    public class DynamicItem : PackItemData.Item, IAckable, IBuyable

    {
        private List<IClaimable> _dynamicClaimables;

        public DynamicItem(PackDynamicItemData data):base(data) {
            Data = data;
            // The dynamic claimables are gathered once here and kept for the item's lifetime.
            _dynamicClaimables = Data.DynamicClaimablesFactories.SelectMany(c => c.GetClaimables()).ToList();
        }

        public new PackDynamicItemData Data { get; private set; }

        /// <summary>
        /// Hides the base property with "new"; IBuyable is implemented again so the store and the
        /// profile see the dynamic claimables too.
        /// </summary>
        public new IEnumerable<IClaimable> Claimables
        {
            get
            {
                return base.Claimables.Concat(_dynamicClaimables);
            }
        }

        public bool Acked { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}) [{2}]", Data.Name, typeof(PackItemData.Item), string.Join(", ", Claimables.Select(c => c.ToString()).ToArray()));
        }
    }
}
