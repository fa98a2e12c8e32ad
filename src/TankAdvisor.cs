/*
 * Picks one purchase or upgrade suggestion to show before a battle by walking a graph of pruning
 * and suggestion nodes. The first read of AdvisorInstance does the one-time setup: it creates the
 * advice counter, subscribes to server sync and builds the rank-to-expected-power table. It also
 * builds the graph, finds the cheapest currency packs and fills the item caches. Later server
 * syncs rebuild only the table and the cheapest packs. Suggestion nodes pass the cached items
 * through a power predicate and an affordability predicate. Pruning nodes use battle counts, the
 * advice counter, and how far the equipped tank falls below the tier expected at the player's
 * rank. Callers report battles and accepted or refused advice through the static methods, which
 * update the counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class TankAdvisor : Framework.AutoCreateManager<TankAdvisor>
{
    /// <summary>
    /// One entry per rank that unlocks a tank. It holds the base power and tier of the first such
    /// tank and serves as the yardstick for a player at that rank.
    /// </summary>
    private struct ExpectedPowerWrapper
    {
        public readonly RankData Rank;
        public readonly int ExpectedPower;
        public readonly int ExpectedTier;

        public ExpectedPowerWrapper(RankData rank, int power, int tier)
        {
            Rank = rank;
            ExpectedPower = power;
            ExpectedTier = tier;
        }

        public override string ToString()
        {
            return string.Format("{0} [Rank={1}, ExpectedPower={2}, ExpectedTier={3}]", typeof (ExpectedPowerWrapper), Rank,
                                 ExpectedPower, ExpectedTier);
        }
    }

    #region attributes

    //Caches
    private List<TankData.Item> _tankItemsCache;
    /// <summary>
    /// Built once in FillItemsCache on first access and never rebuilt, including on server sync.
    /// </summary>
    private List<TankCustomsData.Item> _patternItemsCache;
    private List<TankCustomsData.Item> _decalItemsCache;
    private UniquelyIdentifiedList<TankCustomsData> _decalsDataCache;
    private UniquelyIdentifiedList<TankCustomsData> _patternsDataCache;

    /// <summary>
    /// Set before the builder calls, so any read of AdvisorInstance during them returns the partly
    /// built instance instead of repeating setup.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Kept in App.Ranks order. FindExpectedPowerWrapper scans it from the end.
    /// </summary>
    private List<ExpectedPowerWrapper> _expectedTankValues;
    /// <summary>
    /// Null when no pack of that category yields a currency factory. NeedCheapestIAP then never
    /// advises for that currency.
    /// </summary>
    private CurrencyFactoryData _cheapestSoftPack;
    private CurrencyFactoryData _cheapestHardPack;
    private AdviseGraph _adviseGraph;
    private AdviseCounter _adviseCounter;
    #endregion

    #region properties
    public static TankAdvisor AdvisorInstance
    {
        get
        {
            if (!Instance._initialized)
            {
                // Created before the graph, whose pruning delegates read the counter.
                Instance._adviseCounter = new AdviseCounter();
                if (App.IsValid)
                {
                    App.ServerSyncDone += Instance.OnServerSync;
                    if(App.UserProfile != null)
                    {
                        // Only set here if a profile already exists; otherwise OnServerSync fills
                        // it later.
                        Instance._adviseCounter.UserPublicId = App.UserProfile.PublicId.ToString();
                    }
                }
                Instance._initialized = true;
                Instance.CreateWrapper();
                Instance.CreateGraph();
                Instance.FindCheapestHardCurrencyFactory();
                Instance.FindCheapestSoftCurrencyFactory();
                Instance.FillItemsCache();
            }
            return Instance;
        }
    }

    /// <summary>
    /// Goes through AdvisorInstance, so the first read also runs the full initialisation.
    /// </summary>
    public static List<TankData.Item> TankItemsList
    {
        get { return AdvisorInstance._tankItemsCache; }
    }
    #endregion

    #region public API
    public class AdviseWrapper
    {
        public readonly AdviseType Type;
        public readonly object Suggestion;

        public AdviseWrapper()
        {
            Type = AdviseType.None;
            Suggestion = null;
        }

        public AdviseWrapper(AdviseType type, object suggestion)
        {
            Type = type;
            Suggestion = suggestion;
        }
    }
    /// <summary>
    /// On false, the out value is replaced with a None wrapper, so callers never see whatever the
    /// graph left in it.
    /// </summary>
    public static bool AdviseBeforeBattle(out AdviseWrapper wrapper)
    {
        if (AdvisorInstance._adviseGraph.Advise(out wrapper))
        {
            return true;
        }

        wrapper = new AdviseWrapper();
        return false;
    }

    public static void InjectBattleStats()
    {
        // Counts down once per reported battle. WaitMoreBattles reads it, and nothing here resets
        // it.
        AdvisorInstance._adviseCounter.BattlesTillNextAdvise--;
    }

    public static void RecordAcceptAdvice()
    {
        AdvisorInstance._adviseCounter.RecordAdviceAcceptedInternal();
    }

    public static void RecordRefuseAdvice()
    {
        AdvisorInstance._adviseCounter.RecordAdviceRefusedInternal();
    }

    public static void ResetRefusalRecords()
    {
        AdvisorInstance._adviseCounter.ResetRefusalRecords();
    }
    #endregion

    #region private API

    private void OnServerSync()
    {
        // Rank tables and pack prices can change with server data, so these are rebuilt. The item
        // caches and the graph keep their first-access state.
        CreateWrapper();
        FindCheapestHardCurrencyFactory();
        FindCheapestSoftCurrencyFactory();

        if(App.IsValid && App.UserProfile != null)
        {
            _adviseCounter.UserPublicId = App.UserProfile.PublicId.ToString();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if(App.IsValid)
        {
            App.ServerSyncDone -= OnServerSync;
        }
    }

    private TankData AdvisePremiumTank()
    {
        // Premium tanks stronger than every owned tank that the player does not own and has
        // unlocked by rank.
        return AdviseSuggestion.ItemData(App.NetworkManager.Tanks, _tankItemsCache,
                                         MorePowerfulThanAllUserTanks,
                                         NotOwnedPremiumTank,
                                         AdviseSuggestion.CanOfferTank,
                                         AdviseSuggestion.SetTankWasOffered);
    }

    private TankData AdviseCheapestIAPTank()
    {
        // Like the premium query, but the tank must also reach the expected tier for the player's
        // rank and be reachable with one cheapest currency pack.
        return AdviseSuggestion.ItemData(App.NetworkManager.Tanks, _tankItemsCache,
                                         MorePowerfulThanAllUserTanksAndExpectedTier,
                                         NeedCheapestIAP,
                                         AdviseSuggestion.CanOfferTank,
                                         AdviseSuggestion.SetTankWasOffered);
    }

    private TankData AdviseBuyableTank()
    {
        return AdviseSuggestion.ItemData(App.NetworkManager.Tanks, _tankItemsCache,
                                         MorePowerfulThanAllUserTanks,
                                         CanBuyOrOwned,
                                         AdviseSuggestion.CanOfferTank,
                                         AdviseSuggestion.SetTankWasOffered);
    }

    private TankData.Item.BuyablePartUpgrade AdviseBuyUpgrade()
    {
        return AdviseSuggestion.BuyUpgrade();
    }

    private TankData.Item.BuyablePartUpgrade AdviseClaimUpgrade()
    {
        return AdviseSuggestion.ClaimUpgrade();
    }

    private TankCustomsData AdviseCheapestIAPPattern()
    {
        // Patterns are only suggested while the pattern slot is empty. The decal methods below
        // apply the same rule to the decal slot.
        if (App.UserProfile != null &&
            App.UserProfile.EquippedPattern != null)
        {
            return null;
        }

        return AdviseSuggestion.ItemData(_patternsDataCache, _patternItemsCache, MorePowerfulCustom, NeedCheapestIAP);
    }

    private TankCustomsData AdviseBuyablePattern()
    {
        if (App.UserProfile != null &&
            App.UserProfile.EquippedPattern != null)
        {
            return null;
        }
        return AdviseSuggestion.ItemData(_patternsDataCache, _patternItemsCache, MorePowerfulCustom, CanBuyOrOwned);
    }

    private TankCustomsData AdviseCheapestIAPDecal()
    {
        if (App.UserProfile != null &&
            App.UserProfile.EquippedDecal != null)
        {
            return null;
        }

        return AdviseSuggestion.ItemData(_decalsDataCache, _decalItemsCache, MorePowerfulCustom, NeedCheapestIAP);
    }

    private TankCustomsData AdviseBuyableDecal()
    {
        if (App.UserProfile != null &&
            App.UserProfile.EquippedDecal != null)
        {
            return null;
        }
        return AdviseSuggestion.ItemData(_decalsDataCache, _decalItemsCache, MorePowerfulCustom, CanBuyOrOwned);
    }

    private bool MorePowerfulTank(TankData.Item tank)
    {
        return UIAttributes.MaxTankPower(tank) > UIAttributes.MaxTankPower(App.UserProfile.EquippedTank);
    }

    private bool MorePowerfulThanAllUserTanksAndExpectedTier(TankData.Item suggestTank)
    {
        var expectedPowerWrap = FindExpectedPowerWrapper();
        var equalOrBetterThanExpectedTier = suggestTank.Tier >= expectedPowerWrap.ExpectedTier;
        var stronger = MorePowerfulThanAllUserTanks(suggestTank);
        return equalOrBetterThanExpectedTier && stronger;
    }

    private bool MorePowerfulThanAllUserTanks(TankData.Item tank)
    {
        // Any owned tank with equal or higher max power blocks the suggestion. With a best owned
        // tank at 120, a candidate at 120 is rejected and one at 121 passes.
        bool alreadyStrongerOwnedTank = App.UserProfile.Inventory.Any(item => item is TankData.Item
                                                                              ? UIAttributes.MaxTankPower(item as TankData.Item) >= UIAttributes.MaxTankPower(tank)
                                                                              : false);
        return !alreadyStrongerOwnedTank;
    }

    private bool MorePowerfulCustom(TankCustomsData.Item custom)
    {
        TankData.Attributes baseAttributes = App.UserProfile.EquippedTank.UpgradedAttributes;
        TankData.AttributesChange changes = custom.AttributesChange;
        // One is the neutral modifier for when the other customisation slot is empty.
        TankData.AttributesChange otherChanges = TankData.AttributesChange.One;

        //Pattern suggestion
        if (custom is TankPatternData.Item && App.UserProfile.EquippedDecal != null)
        {
            otherChanges = App.UserProfile.EquippedDecal.AttributesChange;
        }
        //Decal suggestion
        else if (custom is TankDecalData.Item && App.UserProfile.EquippedPattern != null)
        {
            otherChanges = App.UserProfile.EquippedPattern.AttributesChange;
        }
        // Applies the other slot's modifier first, so the comparison is with and without the
        // candidate on top of it. For a pattern with a decal equipped, power(base*decal*pattern)
        // is compared with power(base*decal).
        TankData.Attributes previousAttributes = baseAttributes * otherChanges;

        return UIAttributes.TankPower(previousAttributes * changes) >
               UIAttributes.TankPower(previousAttributes);
    }

    private bool NotOwnedPremiumTank(TankData.Item suggestedTank)
    {
        var suggestPremium = suggestedTank.Data.RequiresPremium;
        var notOwned = !App.UserProfile.Inventory.Contains(suggestedTank);
        var unlocked = App.UserProfile.IsRankUnlocked(suggestedTank);
        var advisable = notOwned && suggestPremium && unlocked;
        return advisable;
    }

    private bool CanBuyOrOwned<T>(T suggestedItem)
        where T : Store.IBuyable, User.Inventory.IItem
    {
        var currency = App.Store.GetBestCurrencyForBuyable((Store.IBuyable)suggestedItem);
        var orderError = App.Store.CanBuy((Store.IBuyable)suggestedItem, currency);
        // A pending claimable counts as buyable, so such items are still advisable.
        var buyable = orderError == Store.OrderError.None || orderError == Store.OrderError.ClaimablePending;
        var owned = App.UserProfile.Inventory.Contains(suggestedItem);
        // Customs items are cast to IUnlockable here without a constraint guaranteeing it; if the
        // cast fails, IsRankUnlocked receives null.
        var unlocked = App.UserProfile.IsRankUnlocked(suggestedItem as RankData.IUnlockable);
        var advisable = (buyable || owned) && unlocked;
        return advisable;
    }

    private bool NeedCheapestIAP<T>(T suggestedItem)
        where T : User.Inventory.IItem, Store.IBuyable, RankData.IUnlockable
    {
        var rankUnlock = App.UserProfile.IsRankUnlocked(suggestedItem);
        var currency = App.Store.GetBestCurrencyForBuyable(suggestedItem);
        var buyInfo = App.Store.GetBuyableInfo(suggestedItem);
        var needsCheapest = false;
        // Only the currency chosen by GetBestCurrencyForBuyable is checked, and any other currency
        // leaves needsCheapest false. Example: cost 500 with 420 held leaves a shortfall of 80, so
        // a cheapest pack of 100 gives true. Holding 500 gives a shortfall of 0, which is false
        // because the item is already affordable, and a shortfall of 150 is also false.
        if(currency == Store.Currency.Hard)
        {
            if(buyInfo.HardCurrencyCost.HasValue)
            {
                if(_cheapestHardPack != null)
                {
                    var suggestedItemtCost = buyInfo.HardCurrencyCost.Value;
                    var diffCurrencyNeeded = suggestedItemtCost - App.UserProfile.HardCurrency;
                    needsCheapest = 0 < diffCurrencyNeeded && diffCurrencyNeeded <= _cheapestHardPack.HardCurrency;
                }
            }
        }
        if(currency == Store.Currency.Soft)
        {
            if(buyInfo.SoftCurrencyCost.HasValue)
            {
                if(_cheapestSoftPack != null)
                {
                    var suggestedItemtCost = buyInfo.SoftCurrencyCost.Value;
                    var diffCurrencyNeeded = suggestedItemtCost - App.UserProfile.SoftCurrency;
                    needsCheapest = 0 < diffCurrencyNeeded && diffCurrencyNeeded <= _cheapestSoftPack.SoftCurrency;
                }
            }
        }
        var owned = App.UserProfile.Inventory.Contains(suggestedItem);
        var advisable = needsCheapest && rankUnlock && !owned;
        return advisable;
    }

    private ExpectedPowerWrapper FindExpectedPowerWrapper()
    {
        // Fallback with a null Rank and zero power and tier. Tier checks against it accept any
        // tier of 0 or more, and PowerlessAndTierless returns false for it.
        var before = new ExpectedPowerWrapper(null, 0, 0);
        if(App.IsValid && App.UserProfile != null && App.UserProfile.Rank != null)
        {
            var currentRank = App.UserProfile.Rank;
            // Returns the last entry in list order whose rank needs no more score than the
            // player's. With entries at 0, 1000 and 5000 and a player rank needing 3000, the 1000
            // entry is chosen.
            for(int i = _expectedTankValues.Count - 1; i >= 0; i--)
            {
                var wrapper = _expectedTankValues[i];
                if(wrapper.Rank.ScoreNeeded <= currentRank.ScoreNeeded)
                {
                    before = wrapper;
                    break;
                }
            }
        }
        return before;
    }
    #endregion

    #region prunning methods

    private bool LessThan4Battles()
    {
        if(App.IsValid && App.UserProfile != null)
        {
            return App.UserProfile.Stats.Battles < 4;
        }
        // Without an app or a profile this reports true, the same as a new player.
        return true;
    }

    private bool WaitMoreBattles()
    {
       // True until InjectBattleStats has counted BattlesTillNextAdvise down to zero.
       return AdvisorInstance._adviseCounter.BattlesTillNextAdvise > 0;
    }

    private bool DidntRefusedEnough()
    {
        return !AdvisorInstance._adviseCounter.GiveBuySuggestion();
    }

    private bool NotTwoOrMoreTiersBelow()
    {
        // The first clause is implied by the second, so this tests a gap of at least two tiers.
        // With an expected tier of 5, a player tier of 3 and low power, the method returns false.
        return !PowerlessAndTierless((expectedTier, playerTankTier) => expectedTier - playerTankTier != 1 && expectedTier - playerTankTier >= 2);
    }

    private bool NotOneTierBelow()
    {
        // With an expected tier of 5, a player tier of 4 and low power, the method returns false.
        // A gap of two or more is left to NotTwoOrMoreTiersBelow.
        return !PowerlessAndTierless((expectedTier, playerTankTier) => expectedTier - playerTankTier == 1);
    }

    private bool PowerlessAndTierless(Func<int, int, bool> tierless)
    {
        var expectedPowerWrap = FindExpectedPowerWrapper();
        if(expectedPowerWrap.Rank != null && App.UserProfile.EquippedTank != null)
        {
            var playerTank = App.UserProfile.EquippedTank;
            // Uses base power, matching how CreateWrapper computes ExpectedPower. The
            // tank-versus-tank checks use max power instead.
            var playerTankPower = UIAttributes.BaseTankPower(playerTank);
            var lowPower = playerTankPower < expectedPowerWrap.ExpectedPower;
            var playerTankTier = playerTank.Tier;
            return lowPower && tierless(expectedPowerWrap.ExpectedTier, playerTankTier);
        }
        return false;
    }
    #endregion

    #region graph creation and associated methods
    //Adds nodes to creation rules graph

    private void CreateGraph()
    {
        //Every time we add a node first we create it with the node we want to be
        //after apply it

        //With respect to suggestions
        //Cheapest IAP Tank
        //If less than 4 battles simulated no suggestions
        AdviseGraphNode lastNode = new PrunningNode(null, LessThan4Battles);
        // The graph is a tree built from the parent passed as each node's first argument. Under
        // the root come claimUpgrade and then waitPrune. waitPrune splits into refusalHistory and
        // the buyable-tank chain. refusalHistory splits into the tank chain under twoTierPrune and
        // the customs chain under oneTierPrune.
        AdviseGraphNode claimUpgradeNode = new SuggestionNode<TankData.Item.BuyablePartUpgrade>(lastNode, AdviseClaimUpgrade,
                                                                                       AdviseType.UpgradeClaim);
        AdviseGraphNode waitPrune = new PrunningNode(claimUpgradeNode, WaitMoreBattles);
        AdviseGraphNode refusalHistory = new RefusalRecordNode(waitPrune, DidntRefusedEnough);
        AdviseGraphNode twoTierPrune = new PrunningNode(refusalHistory, NotTwoOrMoreTiersBelow);
        AdviseGraphNode premiumTankNode = new SuggestionNode<TankData>(twoTierPrune, AdvisePremiumTank, AdviseType.NewTank);
        AdviseGraphNode cheapestTankNode = new SuggestionNode<TankData>(premiumTankNode, AdviseCheapestIAPTank, AdviseType.NewTank);
        //Cheapest IAP Customs
        AdviseGraphNode oneTierPrune = new PrunningNode(refusalHistory, NotOneTierBelow);
        AdviseGraphNode cheapestPatternNode = new SuggestionNode<TankCustomsData>(oneTierPrune, AdviseCheapestIAPPattern, AdviseType.Pattern);
        AdviseGraphNode cheapestDecalNode = new SuggestionNode<TankCustomsData>(cheapestPatternNode, AdviseCheapestIAPDecal, AdviseType.Decal);

        //Buyable Customs
        AdviseGraphNode buyablePatternNode = new SuggestionNode<TankCustomsData>(cheapestDecalNode, AdviseBuyablePattern, AdviseType.Pattern);
        AdviseGraphNode buyableDecalNode = new SuggestionNode<TankCustomsData>(buyablePatternNode, AdviseBuyableDecal, AdviseType.Decal);
        //Buyable tank
        AdviseGraphNode buyableTankNode = new SuggestionNode<TankData>(waitPrune, AdviseBuyableTank, AdviseType.NewTank);
        AdviseGraphNode buyUpgradeNode = new SuggestionNode<TankData.Item.BuyablePartUpgrade>(buyableTankNode, AdviseBuyUpgrade,
                                                                                        AdviseType.UpgradeBuy);

        // Only the root is passed in, and every other node is reached through the parent links
        // above.
        _adviseGraph = new AdviseGraph(lastNode);
    }
    #endregion

    #region expected tank wrappers and cheapest currency methods

    private CurrencyFactoryData FindCheapestCurrencyFactory(PackItemData.PackCategory packCategory, Func<CurrencyFactoryData, int> ordering)
    {
        // Orders by the amount of currency the pack's first currency factory grants, so the pack
        // granting the least comes first. Packs without a currency factory sort last at
        // int.MaxValue. OrderBy is stable, so on a tie the earlier pack in App.Packs wins. With
        // packs granting 100, 550 and 1200 hard currency, the 100 pack is chosen.
        IOrderedEnumerable<PackItemData> ordered = App.Packs.Where(p => p.Category == packCategory)
                                                           .OrderBy(p =>
                                                           {
                                                               if (p.ClaimablesFactories != null)
                                                               {
                                                                   var factoryData = p.ClaimablesFactories.FirstOrDefault(c => c is CurrencyFactoryData) as CurrencyFactoryData;
                                                                   if (factoryData != null)
                                                                   {
                                                                       return ordering(factoryData);
                                                                   }
                                                               }
                                                               return int.MaxValue;
                                                           });

        var pack = ordered.FirstOrDefault();
        if(pack == null || pack.ClaimablesFactories == null)
        {
            Debug.LogWarning("Should have at least one " + packCategory + " pack with a valid currency factory!");
        }
        else
        {
            // If every pack sorted at int.MaxValue, the first one may hold no currency factory,
            // and this returns null without the warning.
            return pack.ClaimablesFactories.FirstOrDefault(c => c is CurrencyFactoryData) as CurrencyFactoryData;
        }
        return null;
    }

    private void FindCheapestHardCurrencyFactory()
    {
        _cheapestHardPack = FindCheapestCurrencyFactory(PackItemData.PackCategory.HardCurrency, f => f.HardCurrency);
    }

    private void FindCheapestSoftCurrencyFactory()
    {
        _cheapestSoftPack = FindCheapestCurrencyFactory(PackItemData.PackCategory.SoftCurrency, f => f.SoftCurrency);
    }

    private void FillItemsCache()
    {
        // Presized to the source counts. Each entry is an item created from its data, so power and
        // affordability checks can run on items the player does not own.
        _tankItemsCache = new List<TankData.Item>(App.NetworkManager.Tanks.Count);
        _patternItemsCache = new List<TankCustomsData.Item>(App.NetworkManager.TankPatterns.Count);
        _decalItemsCache = new List<TankCustomsData.Item>(App.NetworkManager.TankDecals.Count);
        _decalsDataCache = new UniquelyIdentifiedList<TankCustomsData>();
        _patternsDataCache = new UniquelyIdentifiedList<TankCustomsData>();
        foreach(var data in App.NetworkManager.Tanks)
        {
            _tankItemsCache.Add(data.CreateItem());
        }
        foreach(var data in App.NetworkManager.TankPatterns)
        {
            _patternsDataCache.Add(data);
            _patternItemsCache.Add(data.CreateItem());
        }
        foreach(var data in App.NetworkManager.TankDecals)
        {
            _decalsDataCache.Add(data);
            _decalItemsCache.Add(data.CreateItem());
        }
    }

    private void CreateWrapper()
    {
        _expectedTankValues = new List<ExpectedPowerWrapper>();

        foreach(var rank in App.Ranks)
        {
            // Takes the first tank unlocked exactly at this rank. The Any check blocks a second
            // entry if App.Ranks lists the same rank twice. Ranks that unlock no tank get no
            // entry.
            var tankData = App.NetworkManager.Tanks.FirstOrDefault((td) =>
                                                                   {
                                                                       if (td.UnlockedRank == null)
                                                                       {
                                                                           return false;
                                                                       }

                                                                       return td.UnlockedRank == rank && !_expectedTankValues.Any(w => w.Rank == rank);
                                                                   });
            if(tankData != null)
            {
                var tankItem = tankData.CreateItem();
                var power = UIAttributes.BaseTankPower(tankItem);
                var tier = tankData.Tier;
                _expectedTankValues.Add(new ExpectedPowerWrapper(rank, power, tier));
            }
        }
    }
    #endregion
}
