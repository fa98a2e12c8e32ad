/*
 * Instant team heal power-up. On the server, Activate adds energy to the caster's allies at once,
 * and the object destroys itself after three seconds. Clients resolve the caster from the initial
 * state, attach a copy of the effect prefab to each ally tank, and remove those copies when the
 * object is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class TeamInstantRecoverPowerUpController : PowerUpControllerBase
{
	#region PRIVATE

	[SerializeField]
	private GameObject _effect;

	#endregion

	#region PRIVATE

	private TankController _caster;

	private short _casterId;

	private UniqueId _cardId;

	private List<GameObject> _effects;

	#endregion

	#region UNITY METHODS

	public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
	{
		var data = (DefenseCardData)cardData;

		_caster = caster;
		_casterId = caster.UserId;
		_cardId = cardData.UniqueId;

		//Add Health
		var clients = App.NetworkManager.SpawnedOnServer.Values.ToList();
		// Recipients are the caster alone when the caster has no team. Otherwise they are every
		// valid tank on the caster's team, the caster included.
		clients = clients.FindAll(x => x.isValid && (_caster.Team == TankNetwork.GameTeam.None && x.TankController == _caster || _caster.Team != TankNetwork.GameTeam.None && x.TankController.Team == _caster.Team));

		foreach (var client in clients)
		{
			// The heal is the card fraction of each tank's total energy, rounded up. For example,
			// a fraction of 0.25 applied to 130 gives 33.
			var energy = Mathf.CeilToInt(data.HealthRecoverFraction * client.TankController.CurrentAtributes.TotalEnergy);
			client.TankController.Energy += energy;
		}
	}

	private void Update()
	{
		if (isServer)
		{
			_timer += Time.deltaTime;
			if (_timer > 3f)
			{
				SelfDestroy();
			}
		}
	}

	private void SelfDestroy()
	{
		Destroy(gameObject);
	}

	private void OnDestroy()
	{
		if (_effects != null)
		{
			foreach (var effect in _effects)
			{
				if (effect)
					Destroy(effect.gameObject);
			}
		}
	}

	public override bool OnSerialize(NetworkWriter writer, bool initialState)
	{
		if (initialState)
		{
			writer.Write(_casterId);
			writer.Write(_cardId);
		}

		return true;
	}

	public override void OnDeserialize(NetworkReader reader, bool initialState)
	{
		if (initialState)
		{
			_casterId = reader.ReadInt16();
			_cardId = reader.ReadUniqueId();
		}

		if (!_caster)
		{
			_caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
			if (_caster)
			{
				// Applies the same ally rule as Activate to the client's spawned tanks. Each
				// effect sits at the origin of the tank's visual body, or of the tank itself when
				// it has no body.
				var others = App.NetworkManager.SpawnedOnClient.FindAll(x => x && (_caster.Team == TankNetwork.GameTeam.None && x == _caster || _caster.Team != TankNetwork.GameTeam.None && x.Team == _caster.Team));
				_effects = new List<GameObject>();
				foreach (var other in others)
				{
					var effect = Instantiate(_effect);
					effect.SetActive(true);

					if (other.TankVisual.Body != null)
					{
						effect.transform.SetParent(other.TankVisual.Body);
					}
					else
					{
						effect.transform.SetParent(other.transform);
					}
					effect.transform.localPosition = Vector3.zero;
					_effects.Add(effect);
				}

				App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);
			}
		}
	}

	#endregion
}
