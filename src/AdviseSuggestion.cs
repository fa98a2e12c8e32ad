/*
 * Picks what to offer the player and remembers past offers per user in PlayerPrefs. BuyUpgrade
 * reloads the last upgrade it offered, filters the equipped tank's upgrades down to ones that can
 * be raised and bought, and orders them by lowest level and then highest soft-currency cost. It
 * saves its choice so that the next call skips it. ClaimUpgrade finds a delivered but unclaimed
 * part upgrade, and stays silent for 3 seconds after SetUpgradeClaimRefusalTime. The tank helpers
 * flag tanks once offered, and ItemData picks an item through caller-supplied tests.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using User;
using static User.Inventory;

public static class AdviseSuggestion
{	
	/// <summary>
	/// Upgrade that BuyUpgrade offered last; reloaded from PlayerPrefs at the start of every call.
	/// </summary>
	private static TankData.PartCollection.UpgradeLevels.PartNameLevelPair	_lastSuggestedUpgrade		= new TankData.PartCollection.UpgradeLevels.PartNameLevelPair();
	/// <summary>
	/// Time.time of the last claim refusal.
	/// </summary>
	private static float													_lastRefusalClaimUpgradeTime	= 0;

	private static readonly string	_lastPartNameKey	= "AdviseSuggestion.partName";
	private static readonly string	_lastLevelKey		= "AdviseSuggestion.level";
	private static readonly string	_tankOfferedKey		= "AdviseSuggestion.tankAlreadyOffered";

	/// <summary>
	/// Keys here are "{key}-{publicId}", the reverse of AdviseCounter's order. Missing keys give
	/// part name 0 and level 0. Without a valid App or profile, a default pair is returned.
	/// </summary>
	private static TankData.PartCollection.UpgradeLevels.PartNameLevelPair GetLastUpgradeOfferedPlayerPrefs()
	{
		TankData.PartCollection.UpgradeLevels.PartNameLevelPair result = new TankData.PartCollection.UpgradeLevels.PartNameLevelPair();

		if( Framework.Singleton<App>.IsValid
			&& App.UserProfile != null )
		{
			string user = App.UserProfile.PublicId.ToString();
			result = new TankData.PartCollection.UpgradeLevels.PartNameLevelPair(
					(TankData.PartName)PlayerPrefs.GetInt( string.Format("{0}-{1}", _lastPartNameKey, user), 0 ),
					PlayerPrefs.GetInt( string.Format("{0}-{1}", _lastLevelKey, user), 0 ) );
		}

		return result;
	}

	private static void SaveLastUpgradeOfferedPlayerPrefs()
	{
		if( Framework.Singleton<App>.IsValid
			&& App.UserProfile != null )
		{
			string user = App.UserProfile.PublicId.ToString();
			PlayerPrefs.SetInt( string.Format( "{0}-{1}", _lastPartNameKey, user ), (int)_lastSuggestedUpgrade.Name);
			PlayerPrefs.SetInt( string.Format( "{0}-{1}", _lastLevelKey, user ), _lastSuggestedUpgrade.Level);
			PlayerPrefs.Save();
		}
	}

	public static TankData.Item.BuyablePartUpgrade BuyUpgrade()
	{
		_lastSuggestedUpgrade = GetLastUpgradeOfferedPlayerPrefs();
		TankData.Item.BuyablePartUpgrade suggestion = null;

		if( Framework.Singleton<App>.IsValid
			&& App.UserProfile != null
			&& App.UserProfile.EquippedTank != null )
		{
			// Get ordened list of possible offers
			var offerObjects = App.UserProfile.EquippedTank.PartsUpgrades
				.Where( (up) => {
						// Excludes the pair offered last, so the same part and level are not
						// offered twice in a row.
						if( _lastSuggestedUpgrade.Equals( up ) ) return false;
						// A candidate must allow the next level and must have a buyable upgrade
						// that the store accepts without an order error.
						bool upgradeable = App.UserProfile.EquippedTank.PartsUpgrades.CanUpgrade( up.Name, up.Level + 1 );
						bool buyable = false;
						if( upgradeable )
						{
							var upgrade = App.UserProfile.EquippedTank.GetBuyablePartUpgrade( up.Name, 0 );
							buyable = ( upgrade != null && App.Store.CanBuy( upgrade ) ==  Store.OrderError.None );
						}
						return upgradeable && buyable;
					} )
				.OrderBy( ( up ) => 
					up.Level
				 ).ThenByDescending( ( up ) => {
					// Within one level, higher soft costs sort first, and upgrades without a soft
					// cost get int.MinValue and sort last. For example, level 2 at cost 500, level
					// 2 at cost 800 and level 1 with no cost order as level 1, then 2 at 800, then
					// 2 at 500.
					var upgrade = App.UserProfile.EquippedTank.GetBuyablePartUpgrade( up.Name, 0 );
					if( upgrade != null )
                    {
                        if (upgrade.BaseStoreInfo.SoftCurrencyCost.HasValue)
                            return upgrade.BaseStoreInfo.SoftCurrencyCost.Value;
					}
					return int.MinValue; 
				} );

			if( offerObjects.Count() > 0 )
			{
				// The pick is saved before the buyable item is fetched, so the next call excludes
				// it whether or not it gets bought.
				_lastSuggestedUpgrade = offerObjects.First();
				SaveLastUpgradeOfferedPlayerPrefs();

				suggestion = App.UserProfile.EquippedTank.GetBuyablePartUpgrade( _lastSuggestedUpgrade.Name, 0 );
			}
		}
		
		return suggestion;
	}
	
	public static void SetUpgradeClaimRefusalTime()
	{
		_lastRefusalClaimUpgradeTime = Time.time;
	}
	
	public static TankData.Item.BuyablePartUpgrade ClaimUpgrade()
	{
		// Before any refusal the stored time is 0, so claims are also held back during the first 3
		// seconds of play.
		if( Time.time - _lastRefusalClaimUpgradeTime < 3f )
		{
			return null;
		}
		
		TankData.Item.BuyablePartUpgrade suggestion = null;

		if( Framework.Singleton<App>.IsValid
			&& App.UserProfile != null)
		{
			// Finds the first delivered order holding any part upgrade for the equipped tank,
			// judged by the inventory's comparer.
			Store.Order order = App.UserProfile.Orders.Where(
				(o) =>
				o.State == Store.OrderState.Delivered
			    && o.Buyable.Claimables.Any(
					(c) =>
					c is TankData.Item.BuyablePartUpgrade
					&& App.UserProfile.Inventory.Comparer.Equals( ( (TankData.Item.BuyablePartUpgrade)c ).Tank, App.UserProfile.EquippedTank ) ) ).FirstOrDefault();

			// Can't claim if we don't know what it is.
			if( order != null
				&& order.Buyable != null
				&& order.Buyable.Claimables != null )
			{
				// Only the order's first claimable is returned, and only if that claimable is
				// itself a part upgrade.
				TankData.Item.BuyablePartUpgrade item = order.Buyable.Claimables.FirstOrDefault() as TankData.Item.BuyablePartUpgrade;
				if( item != null )
				{
					suggestion = item;
				}
			}
		}
		
		return suggestion;
	}

	/// <summary>
	/// Keys combine the key, the tank's UniqueId and the user id. An empty result means no App or
	/// profile was available.
	/// </summary>
	private static string GetTankOfferedPlayerPrefString( TankData td )
	{
		if( Framework.Singleton<App>.IsValid
			&& App.UserProfile != null )
		{
			string user = App.UserProfile.PublicId.ToString();

			return string.Format( "{0}-{1}-{2}", _tankOfferedKey, td.UniqueId, user );
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns false and writes nothing when no key could be built.
	/// </summary>
	public static bool SetTankWasOffered( TankData.Item t )
	{
		string key = GetTankOfferedPlayerPrefString( t.Data );
		if( string.IsNullOrEmpty(key) )
		{
			return false;
		}

		PlayerPrefs.SetInt( key, 1 );
		PlayerPrefs.Save();
		return true;
	}

	/// <summary>
	/// A tank can be offered until its flag has been set to 1.
	/// </summary>
	public static bool CanOfferTank( TankData.Item t )
	{
		return ( PlayerPrefs.GetInt( GetTankOfferedPlayerPrefString( t.Data ), 0 ) == 0 );
	}

	/// <summary>
	/// Walks dataList from last to first. It returns the first entry whose cached item passes
	/// powerful and targetOffer, and also validOffer when one is given, calling rememberOffer on it
	/// first. Entries with no cached item of the same UniqueId are skipped. A null list or a null
	/// required test gives null.
	/// </summary>
	public static TItemData ItemData<TItemData, TDataItem>(
        UniquelyIdentifiedList<TItemData> dataList,
        List<TDataItem> itemCacheList,
        Func<TDataItem, bool> powerful,
		Func<TDataItem, bool> targetOffer,
		Func<TDataItem, bool> validOffer = null,
		Func<TDataItem, bool> rememberOffer = null )

		where TItemData : class, IItemData<TItemData, TDataItem>, IUniquelyIdentified
		where TDataItem : IDataItem<TItemData, TDataItem>, IItem, Store.IBuyable
	{
		if( dataList  != null
			&& itemCacheList != null
			&& powerful != null
			&& targetOffer != null )
		{
			for( int i = dataList.Count - 1; i >= 0; --i )
			{
				// The lambda captures i, but FindIndex runs at once, so it sees the current index.
				int cachedItemIndex = itemCacheList.FindIndex( item => dataList[ i ].UniqueId.Equals( item.Data.UniqueId ) );
				if( cachedItemIndex < 0 )
				{
					continue;
				}

				TDataItem cachedItem = itemCacheList[ cachedItemIndex ];
				bool isPowerd = powerful( cachedItem );
				bool isOfferTank = targetOffer( cachedItem );
				bool isValidOfferTank = validOffer == null ? true : validOffer(cachedItem);

				if( isPowerd && isOfferTank && isValidOfferTank )
				{
					if( rememberOffer != null )
					{
						rememberOffer( cachedItem );
					}

					return dataList[ i ];
				}
			}
		}

		return null;
    }
}
