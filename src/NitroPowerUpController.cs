/*
 * Grants the caster a temporary movement bonus keyed by the power-up id in the tank's
 * PowerUpMovementIncrease collection. The server adds the bonus in Activate and removes it at
 * `_time`. It destroys the object one second later, or earlier if the caster dies. Clients add the
 * same bonus when they first resolve the caster and remove it when the synced timer reaches
 * `_time`. A nitro audio object is parented to the tank so it can outlive this object.
 */
using UnityEngine;
using UnityEngine.Networking;

public class NitroPowerUpController : PowerUpControllerBase
{
    [SerializeField] private NitroAudio _nitro;
    
    private TankController _caster;
    private short _casterId;
    private UniqueId _cardId;

    public float _movementIncrease;
    public float _time;
    private SupportCardData _supportCard;
    private short _id;


    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _supportCard = (SupportCardData)cardData;
        _id = id;
        _casterId = caster.UserId;
        _caster = caster;
        _movementIncrease = _supportCard.MovementIncrease;
        // The spawn id is the key, so the bonus can later be removed by that id without affecting
        // other active boosts.
        _caster.PowerUpMovementIncrease.Add(_id, _movementIncrease);

        _time = _supportCard.Time;
        _cardId = _supportCard.UniqueId;        
    }

    private void Update()
    {
        if (isServer)
        {
            _timer += Time.deltaTime;

            if (_caster && _timer >= _time)
            {
                _caster.PowerUpMovementIncrease.Remove(_id);
            }

            // The object lives one second past the bonus, and dies early if the caster is no
            // longer alive.
            if (_timer >= _time + 1f 
                || (_caster && !_caster.IsAlive))
            {
                Destroy(this.gameObject);
            }
            else
            {
                _movementIncrease = _supportCard.MovementIncrease;
            }

            SetDirtyBit(1u);
        }
        else
        {
            if (_caster)
            {
                // Clients use the server's synced timer to drop their local copy of the bonus at
                // the same moment.
                if (_timer >= _time)
                {
                    _caster.PowerUpMovementIncrease.Remove(_id);
                }
                else
                {
                    _movementIncrease = _supportCard.MovementIncrease;
                }
            }
        }
    }
    /// <summary>
    /// On clients the nitro object now lives under the tank, so it is told to play its detach sound
    /// and remove itself; the bonus is removed here too in case the object ends early.
    /// </summary>
    private void OnDestroy()
    {
        if (isClient && _nitro)
        {
            _nitro.DetachNitro();
        }
        if (_caster)
        {
            _caster.PowerUpMovementIncrease.Remove(_id);
        }
    }

    /// <summary>
    /// The initial state carries the id, caster, card and bonus amount; each update then carries
    /// only the timer.
    /// </summary>
    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_id);
            writer.Write(_casterId);
            writer.Write(_cardId);
            writer.Write(_movementIncrease);
        }


        writer.Write(_timer);

        return true;
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            _id = reader.ReadInt16();
            _casterId = reader.ReadInt16();
            _cardId = reader.ReadUniqueId();
            _movementIncrease = reader.ReadSingle();
            // Clients load the duration from the card asset, which must be a SupportCardData.
            _supportCard = (SupportCardData)App.NetworkManager.GetPowerUpCardData(_cardId);
            _time = _supportCard.Time;
        }

        // Once the caster is found, the nitro visual is attached to it and the bonus is applied
        // locally under the same id.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)
            {
                _nitro.transform.SetParent(_caster.transform);
                _nitro.transform.localPosition = Vector3.zero;
                _caster.PowerUpMovementIncrease.Add(_id, _movementIncrease);
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            }
        }

        _timer = reader.ReadSingle();
    }
}
