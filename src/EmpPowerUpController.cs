/*
 * Jams every enemy of the caster for the card's time. The server counts the timer, syncs it and
 * destroys the object when it expires. Each client finds its own local tank and the caster; if the
 * local tank counts as an enemy, it raises that tank's EMP count once, and OnDestroy lowers it
 * again.
 */
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;

public class EmpPowerUpController : PowerUpControllerBase
{
    /// <summary>
    /// The tank this client controls, whose EMP count is changed.
    /// </summary>
    private TankController _localTank;
    private short _casterId;
    private float _time;
    private UniqueId _cardId;
    private TankController _caster;
    private bool _empApplied;

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _casterId = caster.UserId;
        _time = ((SupportCardData)cardData).Time;
        _cardId = cardData.UniqueId;
    }

    private void Update()
    {
        if(isServer)
        {
            _timer += Time.deltaTime;
            if(_timer >= _time)
            {
                SelfDestroy();
            }
            // Marked dirty every frame so the timer is sent each update.
            SetDirtyBit(1);
        }
    }

    private void SelfDestroy()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// Undoes the increment in OnDeserialize if it was applied, so each jam adds and removes
    /// exactly one EMP count.
    /// </summary>
    private void OnDestroy()
    {
        if(_localTank && _empApplied)
        {
            _empApplied = false;
            _localTank.EMP--;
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

        // Lookups retry on each update until both tanks are found. After that the branch is
        // skipped, so the increment happens at most once.
        if (!_localTank || !_caster)
        {
            if(!_localTank)
                _localTank = App.NetworkManager.SpawnedOnClient.Find(_ => _ && _.isLocalPlayer);

            if (_localTank)
            {
                _caster = App.NetworkManager.SpawnedOnClient.Find(_ => _ && _.UserId == _casterId);
                if(_caster)
                {
                    // With no team, every tank except the caster is jammed; with teams, only tanks
                    // on a different team from the caster.
                    if ((_localTank.Team == GameTeam.None && _localTank != _caster) || (_localTank.Team != GameTeam.None && _localTank.Team != _caster.Team))
                    {
                        _localTank.EMP++;
                        _empApplied = true;
                    }
                    App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
                }
            }
        }

        _timer = reader.ReadSingle();
    }
}
