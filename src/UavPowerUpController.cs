/*
 * A timed UAV power-up: the server counts elapsed time, destroys it at the card's Time and syncs
 * the timer. On clients, the initial state carries the caster's id. Once that tank is found, its
 * UAV count goes up and its energy icon activates, and destruction lowers the count again.
 */
using UnityEngine;
using UnityEngine.Networking;

public class UavPowerUpController : PowerUpControllerBase
{
    private short _casterId;
    private TankController _caster;
    private float _time;
    private UniqueId _cardId;

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _casterId = caster.UserId;
        _time = ((SupportCardData)cardData).Time;
        _cardId = cardData.UniqueId;
    }

    private void Update()
    {
        if (isServer)
        {
            _timer += Time.deltaTime;
            if (_timer >= _time)
            {
                SelfDestroy();
            }
            // Marked dirty on every server frame, so the timer keeps syncing.
            SetDirtyBit(1);
        }
    }

    private void SelfDestroy()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// _caster is set only in OnDeserialize, so the decrement happens only where the matching
    /// increment did.
    /// </summary>
    private void OnDestroy()
    {
        if (_caster)
        {
            _caster.UAV--;
        }
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_casterId);
            writer.Write(_cardId);
        }
        writer.Write(_timer);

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
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => !!x && x.UserId == _casterId);

            if (_caster)
            {
                _caster.UAV++;
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);
            }
           
        }

        _timer = reader.ReadSingle();
    }
}
