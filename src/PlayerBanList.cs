/*
 * Keeps a local mute list mapping player public ids to UTC expiry times, persisted as one JSON
 * string in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using SimpleJson;
using UnityEngine;

public class PlayerBanList
{
	public const string BannedSaveKey = "BannedSaveKey";

	private Dictionary<UniqueId, DateTime> _bannedPlayers = new Dictionary<UniqueId, DateTime>();

	public IEnumerable<UniqueId> BannedIds { get { return _bannedPlayers.Keys; } }

	public void Save()
	{
		// An empty list is not written, so entries saved earlier stay in PlayerPrefs.
		if (_bannedPlayers.Count > 0)
		{
			JsonObject data = new JsonObject();
			foreach (KeyValuePair<UniqueId, DateTime> kvp in _bannedPlayers) 
			{
				data[kvp.Key.ToString()] = kvp.Value;
			}
			string json = SimpleJson.SimpleJson.SerializeObject(data);

			PlayerPrefs.SetString(BannedSaveKey, json);
			PlayerPrefs.Save();
		}
	}

	public void Load()
	{
		if (PlayerPrefs.HasKey(BannedSaveKey))
		{
			_bannedPlayers = SimpleJson.SimpleJson.DeserializeObject<Dictionary<UniqueId, DateTime>>(PlayerPrefs.GetString(BannedSaveKey));
        
			// Expired entries are pruned on load; they are collected first because removing during
			// enumeration would break the loop.
			if (_bannedPlayers.Count > 0)
			{
				List<UniqueId> remove = new List<UniqueId>();
				foreach (KeyValuePair<UniqueId, DateTime> kvp in _bannedPlayers) 
				{
					if (kvp.Value < DateTime.UtcNow)
					{
						remove.Add(kvp.Key);
					}
				}

				foreach(UniqueId uid in remove)
				{
					_bannedPlayers.Remove(uid);
				}
			}


		}
	}

	/// <summary>
	/// A second ban replaces the earlier expiry, even a later one.
	/// </summary>
	public void Ban(UniqueId publicId, DateTime until)
	{
		_bannedPlayers[publicId] = until;
	}

	public bool IsBanned(UniqueId publicId)
	{
		DateTime value = DateTime.UtcNow;
		if (_bannedPlayers.TryGetValue(publicId, out value))
		{
			// An entry whose expiry has passed counts as not banned even before the next Load
			// prunes it.
			return (value > DateTime.UtcNow);
		}

		return false;
	}
}
