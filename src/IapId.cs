using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// ScriptableObject that can be set in a Unity inspector without having a gameObject.
/// </summary>
public class IapId : ScriptableObject
{
	[SerializeField]
	private int _expectedPriceTier = 0;

	public int ExpectedPriceTier { get { return _expectedPriceTier; } }

	/// <summary>
	/// Dollar prices for tiers 51 and up; index 0 is tier 51.
	/// </summary>
	private static readonly int[] TierPrices = new int[]
	{
			55, 60, 65, 70, 75, 80, 85, 90, 95, 100,
			110, 120, 125, 130, 140, 150, 160, 170, 175, 180,
			190, 200, 210, 220, 230, 240, 250, 300, 350, 400,
			450, 500, 600, 700, 800, 900, 1000
	};

	public decimal ExpectedPriceDollars
	{
		get
		{
			return TierToDollars(_expectedPriceTier);
		}
	}

	private decimal TierToDollars(int tier)
	{
		// Tiers up to 0 cost 0, tiers 1 to 50 cost tier - 0.01 (tier 5 gives 4.99), and higher
		// tiers read the table (tier 51 gives 54.99). Tiers past the table are clamped to the last
		// entry, 999.99.
		if (tier <= 0)
		{
			return 0;
		}
		else if (tier <= 50)
		{
			return tier - 0.01M;
		}
		else
		{
			if (tier > TierPrices.Length + 50)
			{
				tier = TierPrices.Length + 50;
			}

			return TierPrices[tier - 50 - 1] - 0.01M;
		}
	}

	/// <summary>
	/// Allows implicit cast to a string directly from an IapId object
	/// </summary>
	public static implicit operator string(IapId id)
	{
		return id.ToString();
	}

	public override string ToString()
	{
		var currentPlatform = Application.platform;
		// A product id for the running platform takes priority; _defaultId is used when none
		// matches.
		var platformId = _platformIds.Find(pid => pid.Platform == currentPlatform);
		if (platformId != null)
		{
			return platformId.Id;
		}

		return _defaultId;
	}

	public IapType Type { get { return _type; } }

	public enum IapType
	{
		/// A consumable product can be bought multiple times.
		Consumable,
		/// A non-consumable product is purchased only once.
		NonConsumable,
		/// A subscription product is valid until a given expiration date.
		Subscription
	}

	[SerializeField]
	private IapType _type;

	[SerializeField]
	private string _defaultId;

	[SerializeField]
	List<PlatformId> _platformIds;

	[Serializable]
	private class PlatformId
	{
		public RuntimePlatform Platform { get { return _platform; } }
		public string Id { get { return _id; } }

		[SerializeField]
		private RuntimePlatform _platform;

		[SerializeField]
		private string _id;
	}
}
