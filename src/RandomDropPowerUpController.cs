/*
 * Drops one randomly chosen item prefab at the caster's position on the server and removes itself
 * after three seconds. Clients only resolve the caster from the synced id and show the card's
 * energy icon.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class RandomDropPowerUpController : PowerUpControllerBase
{
    [SerializeField]
    List<GameObject> _possibleDrops;

    UniqueId _cardId;

    private TankController _caster;
    private short _casterId;

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _caster = caster;
        _casterId = caster.UserId;
        _cardId = cardData.UniqueId;

        // The integer Random.Range excludes its upper bound, so the index is between 0 and Count -
        // 1 and the list needs at least one entry.
        int index = Random.Range(0, _possibleDrops.Count);
        // The chosen prefab must carry an Item component, whose Offset places the drop relative to
        // the caster.
        Item item = _possibleDrops[index].GetComponent<Item>();

        GameObject go = Instantiate(_possibleDrops[index], _caster.transform.position + item.Offset, _caster.transform.rotation);
        NetworkServer.Spawn(go);

        // The coroutine runs only where Activate ran, so the object is removed from the server
        // three seconds after the drop.
        StartCoroutine(SelfDestroy(3));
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

        // The caster is looked up on each deserialize until found; the energy icon is then shown
        // once.
        if (!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)
            {
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            }
        }
    }
    private IEnumerator SelfDestroy(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        Destroy(this.gameObject);
    }

}
