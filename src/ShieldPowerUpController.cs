/*
 * Networked shield power-up. On the server, Activate registers armor for the caster under the
 * power-up id and subscribes to hits; Update destroys the object when its lifetime elapses or the
 * caster dies, which removes the armor again. Clients learn the caster from the initial state,
 * open the shield visual on that tank, and flash the shield material with a sound for each hit
 * received. The timer is replicated every frame so both sides share the remaining time.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ShieldPowerUpController : PowerUpControllerBase
{
    #region VARIABLES

    [SerializeField]
    private ShieldAnimatorController _shield;

    [SerializeField]
    private Renderer _renderer;

    [SerializeField]
    private AnimationCurve _hitCurve;

    [SerializeField]
    private AudioSource _audioSource;

    #endregion

    #region PRIVATE

    private TankController _caster;

    private short _casterId;

    private float _time;

    private float _hitTimer;

    private bool _wasHit;

    private UniqueId _cardId;

    private bool _playedHitAudio;

    private short _id;

    #endregion

    #region PUBLIC METHODS

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var data = (DefenseCardData)cardData;

        _id = id;
        _cardId = data.UniqueId;
        _casterId = caster.UserId;
        _caster = caster;
        // This subscription is balanced by the unsubscribe in OnDestroy. Clients subscribe
        // separately once they find the caster.
        _caster.EventHitReceived += ReceivedHit;

        // The armor entry is keyed by the power-up id, which OnDestroy uses to remove exactly this
        // entry.
        caster.PowerUpArmor.Add(_id, data.ShieldProtection);

        _time = data.Time;
    }

    #endregion

    #region UNITY METHODS

    private void Update()
    {
        if (isServer)
        {
            _timer += Time.deltaTime;

            // Each hit adds 5 seconds to the timer in ReceivedHit, so hits shorten the shield. For
            // example, a 12 second shield hit twice in its first second ends about one second
            // later.
            if (_timer >= _time || (_caster && !_caster.IsAlive))
            {
                Destroy(gameObject);
            }

            SetDirtyBit(1);
        }
        else
        {
            // For a hit flash, the material's _AlphaMin follows the hit curve until the curve's
            // last key and then resets to 0. The sound plays once per flash.
            if (_wasHit && _shield)
            {
                _hitTimer += Time.deltaTime;
                _renderer.material.SetFloat("_AlphaMin", _hitCurve.Evaluate(_hitTimer));

                if (!_playedHitAudio)
                {
                    _playedHitAudio = true;
                    _audioSource.Play();
                }

                if (_hitTimer >= _hitCurve.keys[_hitCurve.length - 1].time)
                {
                    _renderer.material.SetFloat("_AlphaMin", 0f);
                    _wasHit = false;
                    _playedHitAudio = false;
                }
            }
        }
    }

    /// <summary>
    /// Closing the visual lets it animate out and destroy itself. The caster cleanup removes the
    /// hit subscription and the armor entry stored under this id.
    /// </summary>
    private void OnDestroy()
    {
        if (_shield)
        {
            _shield.Close();
        }

        if (_caster)
        {
            _caster.EventHitReceived -= ReceivedHit;
            _caster.PowerUpArmor.Remove(_id);
        }
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_casterId);
            writer.Write(_cardId);
            writer.Write(_id);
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
            _id = reader.ReadInt16();
        }

        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);

            // The first successful lookup opens the shield at the tank's configured size and
            // offset. It parents the shield to the visual body when there is one, so the shield
            // follows that body.
            if (_caster && _shield && _shield.gameObject)
            {
                _shield.gameObject.SetActive(true);
                _shield.Open(_caster.Tank.Data.ShieldSize);

                if (_caster.TankVisual.Body != null)
                {
                    _shield.transform.SetParent(_caster.TankVisual.Body);
                }
                else
                {
                    _shield.transform.SetParent(_caster.transform);
                }
                _shield.transform.localPosition = _caster.Tank.Data.ShieldOffset;

                _caster.EventHitReceived += ReceivedHit;

                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);
            }
        }

        _timer = reader.ReadSingle();
    }

    #endregion

    #region PRIVATE

    private void ReceivedHit(TankController controller, TankController.TankArea area)
    {
        if (isServer)
        {
            // On the server, each hit shortens the remaining shield time by 5 seconds.
            _timer += 5f;
        }
        else
        {
            _wasHit = true;
            _hitTimer = 0f;

            if (EventPowerUpDamage != null)
            {
                EventPowerUpDamage();
            }
        }
    }

    #endregion
}
