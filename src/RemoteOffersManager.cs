/*
 * Keeps the current set of remote store offers as a read-only dictionary keyed by offer id.
 * Initialize must run before a refresh, since it supplies the lookup functions used to build
 * offers. RefreshOffers then starts a task that clears the offers and asks the
 * MetagameHandlerClient on the same object for active offers. The task loads their asset data,
 * rebuilds the dictionary, queues asset downloads and raises OffersRefreshed. Add, Remove, Clear,
 * CopyTo and the indexer setter all throw NotSupportedException.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using Framework;
using AssetSystem;
using HandlerResponses;

[RequireComponent(typeof(MetagameHandlerClient))]
public class RemoteOffersManager : MonoBehaviour, IDictionary<UniqueId, RemoteOfferData>
{
	public event Action OffersRefreshed;

	[ContextMenu("RefreshOffers")]
	public void RefreshOffers()
	{
		// A refresh already running is left alone, so overlapping calls never start a second task.
		if (null != _refreshTask && !_refreshTask.IsFinished)
		{
			return;
		}

		// The finished task disposes itself; the reference is kept so later calls and OnDestroy
		// can check or dispose it.
		_refreshTask = this.StartTask(RefreshOffersTask()).OnFinished(t => t.Dispose());
	}

	private MetagameHandlerClient _metagameHandlerClient;
	
	private Framework.Task _refreshTask;

	private Func<string, IapId> _iapIdMap;

	private Func<UniqueId, TankData> _tankMap;
	private Func<UniqueId, TankDecalData> _decalMap;
	private Func<UniqueId, TankPatternData> _patternMap;
	private Func<UniqueId, ChestData> _chestMap;

	private int _maxEnergyPayingPlayer;

	private Dictionary<UniqueId, RemoteOfferData> _remoteOffers;

	public void Initialize(Func<string, IapId> iapIdMap,
						   Func<UniqueId, TankData> tankMap,
		Func<UniqueId, TankDecalData> decalMap, Func<UniqueId, TankPatternData> patternMap,
		Func<UniqueId, ChestData> chestMap, int maxEnergyPayingPlayer)
	{
		_iapIdMap = iapIdMap;
		_tankMap = tankMap;
		_decalMap = decalMap;
		_patternMap = patternMap;
		_chestMap= chestMap;
		_maxEnergyPayingPlayer = maxEnergyPayingPlayer;
		// Replaces the dictionary Awake created, dropping any offers already loaded.
		_remoteOffers = new Dictionary<UniqueId, RemoteOfferData>();
	}

	public void Add(UniqueId key, RemoteOfferData value)
	{
		throw new NotSupportedException();
	}

	public bool ContainsKey(UniqueId key)
	{
		return _remoteOffers.ContainsKey(key);
	}

	public bool Remove(UniqueId key)
	{
		throw new NotSupportedException();
	}

	public bool TryGetValue(UniqueId key, out RemoteOfferData value)
	{
		return _remoteOffers.TryGetValue(key, out value);
	}

	public RemoteOfferData this[UniqueId index]
	{
		get
		{
			return _remoteOffers[index];
		}
		set
		{
			throw new NotSupportedException();
		}
	}

	public ICollection<UniqueId> Keys
	{
		get { return _remoteOffers.Keys; }
	}

	public ICollection<RemoteOfferData> Values
	{
		get { return _remoteOffers.Values; }
	}

	public void Add(KeyValuePair<UniqueId, RemoteOfferData> item)
	{
		throw new NotSupportedException();
	}

	public void Clear()
	{
		throw new NotSupportedException();
	}

	public bool Contains(KeyValuePair<UniqueId, RemoteOfferData> item)
	{
		return (_remoteOffers as IEnumerable<KeyValuePair<UniqueId, RemoteOfferData>>).Contains(item);
	}

	public void CopyTo(KeyValuePair<UniqueId, RemoteOfferData>[] array, int arrayIndex)
	{
		throw new NotSupportedException();
	}

	public bool Remove(KeyValuePair<UniqueId, RemoteOfferData> item)
	{
		throw new NotSupportedException();
	}

	public int Count
	{
		get { return _remoteOffers.Count; }
	}

	public bool IsReadOnly
	{
		get { return true; }
	}

	public IEnumerator<KeyValuePair<UniqueId, RemoteOfferData>> GetEnumerator()
	{
		return (_remoteOffers as IEnumerable<KeyValuePair<UniqueId, RemoteOfferData>>).GetEnumerator();
	}

	public void NotifySawRemoteOffer(RemoteOfferData item)
	{
		// Reports to the server that the player has seen this offer, keyed by its UniqueId.
		_metagameHandlerClient.SawRemoteOffer(item.UniqueId);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	private void Awake()
	{
		_metagameHandlerClient = GetComponent<MetagameHandlerClient>();
		// Created here too, so ContainsKey, Count and enumeration work before Initialize is
		// called.
		_remoteOffers = new Dictionary<UniqueId, RemoteOfferData>();
	}

	private void OnDestroy()
	{
		// Disposes the last refresh task, finished or not, when the component is destroyed.
		if (null != _refreshTask)
		{
			_refreshTask.Dispose();
		}
	}

	/// <summary>
	/// Offers stay empty if the query or the asset load fails, and OffersRefreshed fires only after
	/// a successful rebuild.
	/// </summary>
	private IEnumerator RefreshOffersTask()
	{
		// clear out old offers until they're refreshed
		_remoteOffers.Clear();

		// The using blocks dispose each query task once its result has been read.
		using (var query = _metagameHandlerClient.GetActiveRemoteOffers())
		{
			yield return query;
			if (false == query.IsFaulted && null != query.Result)
			{
				// The asset data named by the response hash and crc must load before offers are
				// built.
				AssetSystem.AssetsDataId assetsDataId = new AssetSystem.AssetsDataId(query.Result.assetsDataId.hash, query.Result.assetsDataId.crc);

				using (var assetsDataIdTask = AssetManager.LoadAssetsDataTask(assetsDataId))
				{
					yield return assetsDataIdTask;
					if (assetsDataIdTask.IsFaulted)
					{
						Debug.LogWarning(assetsDataIdTask.Exception);
						yield break;
					}
				}

				// Each server entry builds its RemoteOfferData through Create, given its key plus
				// the lookup functions and energy limit from Initialize.
				var remoteDictionary = query.Result.offers.ToDictionary(p => p.Key,
																		p => p.Value.Create(p.Key,
																		                    _iapIdMap,
																		                    _tankMap,
																		                    _decalMap,
																		                    _patternMap,
																		                    _chestMap,
																		                    _maxEnergyPayingPlayer));
				foreach (var remoteOffer in remoteDictionary)
				{
					_remoteOffers[remoteOffer.Key] = remoteOffer.Value;
					// queue downloads in the background for this offer
					AssetManager.QueueBackgroundDownload(remoteOffer.Value.AssetsToDownload);
				}

				if (null != OffersRefreshed)
				{
					OffersRefreshed();
				}
			}
			else
			{
				Debug.LogWarning(query.Exception);
			}
		}

	}
}
