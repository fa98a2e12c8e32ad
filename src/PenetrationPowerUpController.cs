/*
 * Raises the caster's damage for a limited time through a keyed attribute change on the tank. Only
 * the server builds the change in Activate and removes it in OnDestroy. The server ends the effect
 * when `_time` elapses or the caster dies. Clients get the caster and card ids once, attach the
 * penetration visual to the tank and show its energy icon, while the timer is synced on every
 * update.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class PenetrationPowerUpController : PowerUpControllerBase
{
    [SerializeField]
    private GameObject _penetration;

    private TankController _caster;
    private SupportCardData _supportCard;
    private short _casterId;
    private float _time;
    private UniqueId _cardId;
    private short _id;

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var supportCardData = (SupportCardData)cardData;

        _supportCard = supportCardData;
        _casterId = caster.UserId;
        _caster = caster;
        ScaleBias identity = new ScaleBias(1f, 0f);
        // ScaleBias(1, 0) leaves an attribute unchanged; only the eighth slot scales by 1 plus
        // DamageIncrease, so 0.2 gives 1.2.
        ScaleBias damageMultiplier = new ScaleBias(1f + supportCardData.DamageIncrease, 0f);
        TankData.AttributesChange attributesChange = new TankData.AttributesChange(identity, identity, identity, identity, identity, identity, identity, damageMultiplier);

        // Stored under the spawn id and then recomputed, so several active power-ups can stack and
        // be removed individually.
        _caster.CardPowerUpsAttributesChange.Add(id, attributesChange);
        _caster.UpdatePowerUpsAttributeModifier();


        _time = supportCardData.Time;
        _cardId = supportCardData.UniqueId;
        _id = id;
    }

    private void Update()
    {
        if (isServer)
        {
            _timer += Time.deltaTime;
            if (_timer >= _time
                || (_caster && !_caster.IsAlive))
            {
                Destroy(this.gameObject);
            }
            this.SetDirtyBit(1u);
        }

    }
    /// <summary>
    /// The visual is reparented to the tank, so it is destroyed explicitly. `_supportCard` is set
    /// only by Activate, which limits the attribute removal to the instance that added it.
    /// </summary>
    private void OnDestroy()
    {
        if (_penetration != null)
        {
            Destroy(_penetration.gameObject);
        }

        if (_caster && _supportCard != null)
        {
            _caster.CardPowerUpsAttributesChange.Remove(_id);
            _caster.UpdatePowerUpsAttributeModifier();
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

        // The caster is looked up until found; the visual is then enabled and pinned to the tank's
        // origin.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)
            {
                if (_penetration != null)
                {
                    _penetration.SetActive(true);
                    _penetration.transform.SetParent(_caster.transform);
                    _penetration.transform.localPosition = Vector3.zero;
                }
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            }
        }
        _timer = reader.ReadSingle();
    }
}
