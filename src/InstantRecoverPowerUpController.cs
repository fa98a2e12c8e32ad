/*
 * Applies an instant energy recovery to the caster on the server and shows a short effect on
 * clients. The server adds the energy in Activate and destroys the object after three seconds.
 * Clients receive the caster id and card id once, attach the effect to the caster's tank, and show
 * its energy icon.
 */
using UnityEngine;
using UnityEngine.Networking;

public class InstantRecoverPowerUpController : PowerUpControllerBase
{
    [SerializeField]
    private GameObject _effect;

    private TankController _caster;
    private short _casterId;
    private UniqueId _cardId;


    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        var defenseCard = (DefenseCardData)cardData;
        _caster = caster;
        _casterId = caster.UserId;
        _cardId = cardData.UniqueId;

        // Recovered energy is rounded up: a fraction of 0.25 with 130 total energy gives 32.5,
        // which becomes 33.
        int additionalEnergy = Mathf.CeilToInt(defenseCard.HealthRecoverFraction * _caster.CurrentAtributes.TotalEnergy);

        _caster.Energy += additionalEnergy;
    }

    private void Update()
    {
        if (isServer)
        {
            _timer += Time.deltaTime;
            if (_timer > 3)
            {
                SelfDestroy();
            }
        }

    }

    private void SelfDestroy()
    {
        Destroy(this.gameObject);
    }

    /// <summary>
    /// The effect is reparented onto the tank, so it is no longer a child and must be destroyed
    /// explicitly here.
    /// </summary>
    private void OnDestroy()
    {
        if (_effect != null)
        {
            Destroy(_effect);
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

        // The caster is looked up on each deserialize until found; the effect attaches to the tank
        // body when it exists, otherwise to the tank root.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)
            {
                _effect.SetActive(true);

                if (_caster.TankVisual.Body != null)
                {
                    _effect.transform.SetParent(_caster.TankVisual.Body);
                } else
                {
                    _effect.transform.SetParent(_caster.transform);
                }
                _effect.transform.localPosition = Vector3.zero;
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            }
        }
    }
}
