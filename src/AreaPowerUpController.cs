/*
 * Runs a timed circular zone power-up. Each frame on the server it checks which eligible tanks are
 * inside the zone. It applies the card's attribute change when a tank enters and removes it when
 * the tank leaves, and it adds energy once per second for Defense cards. When the time runs out it
 * strips all effects and destroys the zone. Eligible means the caster alone when it has no team,
 * and otherwise every tank on the caster's team. Position, caster, radius and card id are sent
 * once, the elapsed timer is sent on every update, and clients colour the zone as friendly or
 * hostile.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class AreaPowerUpController : PowerUpControllerBase
{    
    #region private data

    private PowerUpCardData _powerUpCardData;
    private float _recoverTimer;
        
    private float _time;
    private float _radius;
    private TankNetwork.GameTeam _team;
    private PowerUpCardData.Type _type;
    private float _improvement;
    #endregion

    #region inspector

    [SerializeField] private Transform _area;
    [SerializeField] private Renderer[] _renderers;
    [SerializeField] private Material _teamMaterial;
    [SerializeField] private Material _enemyMaterial;
    #endregion

    private List<TankController> _tankControllers;
    private TankController _caster;
    private short _casterId;
    private TankController _localTank;

    private UniqueId _cardId;

    private short _id;
    private Vector3 _position;

    #region methods

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _id = id;
        Init(cardData, position, caster);
    }

    /// <summary>
    /// Init must run before Update does any work, because it creates _tankControllers. Time, radius
    /// and the improvement value come from the card subtype chosen by CardType; any other type
    /// leaves them at their defaults.
    /// </summary>
    public void Init(PowerUpCardData powerUpCardData, Vector3 position, TankController caster)
    {
        _cardId = powerUpCardData.UniqueId;
        _position = position;
        _caster = caster;
        _casterId = _caster.UserId;
        _team = _caster.Team;
        _timer = 0;

        _type = powerUpCardData.CardType;
        _powerUpCardData = powerUpCardData;
        
        _tankControllers = new List<TankController>();

        switch (_type)
        {
            case PowerUpCardData.Type.Attack:
                var attack = (AttackCardData)_powerUpCardData;
                _time = attack.Time;
                _radius = attack.AreaRadius;
                _improvement = attack.DamageIncrease;
                break;
            case PowerUpCardData.Type.Defense:
                var defense = (DefenseCardData)_powerUpCardData;
                _time = defense.Time;
                _radius = defense.AreaRadius;
                _improvement = defense.HealthRecoverFraction;
                break;
            case PowerUpCardData.Type.Support:
                var support = (SupportCardData)_powerUpCardData;
                _time = support.Time;
                _radius = support.AreaRadius;
                _improvement = support.ReloadIncrease;
                break;
        }        
    }
    
    void Update()
    {
        if (_tankControllers == null || App.NetworkManager == null || !App.IsValid) return;
        if (isServer)
        {            
            foreach (var client in App.NetworkManager.SpawnedOnServer.Values)
            {
                if (client.isValid)
                {
                    var controller = client.TankController;                    
                    // With no team only the caster qualifies; with a team, every tank sharing it
                    // qualifies, including the caster.
                    if (((_team == TankNetwork.GameTeam.None) && (controller == this._caster)) || ((_team != TankNetwork.GameTeam.None) && (controller.Team == _team)))
                    {
                        // Dead tanks count as outside, so a tank that dies inside the zone loses
                        // the effect.
                        var inside = IsInsideArea(controller);

                        // The list prevents the effect from being applied again to a tank that is
                        // already inside.
                        if (inside && !_tankControllers.Contains(controller))
                        {
                            AddEffect(controller);
                            _tankControllers.Add(controller);
                        }
                        else if (!inside && _tankControllers.Contains(controller))
                        {
                            RemoveEffect(controller);
                            _tankControllers.Remove(controller);
                        }
                    } 
                }
            }

            _recoverTimer += Time.deltaTime;
            _timer += Time.deltaTime;
            
            // Resetting to 0 drops any time past one second, so ticks fall slightly later than
            // exact seconds.
            if ((_tankControllers != null) && (_recoverTimer >= 1))
            {
                _recoverTimer = 0;
                foreach (var tank in _tankControllers)
                {
                    if (_type == PowerUpCardData.Type.Defense)
                    {                        
                        // Each tick adds ceil(TotalEnergy × fraction): with TotalEnergy 250 and a
                        // fraction of 0.07, 17.5 rounds up to 18.
                        if (tank)                        
                            tank.Energy += Mathf.CeilToInt(tank.CurrentAtributes.TotalEnergy * _improvement);
                    }
                }
            }                                         
            if (_timer >= _time)
            {
                SelfDestroy();
            }

            // The object is marked dirty every frame so that the timer reaches clients.
            SetDirtyBit(1);
        }
    }

    private bool IsInsideArea(TankController controller)
    {
        if (!controller || controller.transform == null || !controller.IsAlive)
            return false;

        // Uses the inclusive 3D distance from the zone's own position to the tank.
        var areaPosition = transform.position;        
        var playerPos = controller.transform.position;
        var areaToPlayer = areaPosition - playerPos;
        var distance = areaToPlayer.magnitude;
        return distance <= _radius;                
    }
    
    private void SelfDestroy()
    {
        // Effects are removed before destruction, so no tank keeps the modifier once the zone is
        // gone.
        if ((_tankControllers != null) && (isServer))
        {
            foreach (var tank in _tankControllers)
            {
                if (tank)
                {
                    RemoveEffect(tank);
                }
            }
        }

        Destroy(this.gameObject);
    }

    private void AddEffect(TankController tank)
    {
        // Entries are keyed by this power-up's _id, so one zone adds at most one entry per tank,
        // while different zones stack.
        if (!tank.CardPowerUpsAttributesChange.ContainsKey(_id))
        {
            var noChange = new ScaleBias(1, 0);
            // The change is a scale of 1 + improvement with no bias: an improvement of 0.2 gives a
            // scale of 1.2.
            var change = new ScaleBias(1 + _improvement, 0);

            // Attack and Support place the change in different slots of TankData.AttributesChange.
            // Defense adds nothing here, because its effect is the per-second energy added in
            // Update.
            switch (_type)
            {
                case PowerUpCardData.Type.Attack:
                    var cAttack = new TankData.AttributesChange(noChange, noChange, noChange, noChange, noChange, noChange, noChange, change);
                    tank.CardPowerUpsAttributesChange.Add(_id, cAttack);
                    break;
                case PowerUpCardData.Type.Defense:
                    break;
                case PowerUpCardData.Type.Support:
                    var cSupport = new TankData.AttributesChange(noChange, noChange, noChange, noChange, change, noChange, noChange, noChange);
                    tank.CardPowerUpsAttributesChange.Add(_id, cSupport);
                    break;
            }

            tank.UpdatePowerUpsAttributeModifier();
        }
    }

    private void RemoveEffect(TankController tank)
    {        
        // Removing by _id leaves entries from other power-ups on the tank untouched.
        tank.CardPowerUpsAttributesChange.Remove(_id);
        tank.UpdatePowerUpsAttributeModifier();
    }
    #endregion

    #region network logic

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            // OnDeserialize reads these in the same order, followed by the timer, which is written
            // on every update.
            writer.Write(_position);
            writer.Write(_casterId);
            writer.Write(_radius);
            writer.Write(_cardId);
        }
        writer.Write(_timer);
        return true;
    }    

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            _position = reader.ReadVector3();
            _casterId = reader.ReadInt16();
            _radius = reader.ReadSingle();
            _cardId = reader.ReadUniqueId();

            transform.position = _position;
            _area.localScale = new Vector3(_radius, 1, _radius);
        }
        
        // This is retried on each update until both the local tank and the caster exist on this
        // client; after that, the icons and material are set only once.
        if(!_localTank || !_caster)
        {
            _localTank = App.NetworkManager.SpawnedOnClient.Find(x => x && x.isLocalPlayer);
            if (_localTank)
            {
                _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
                if (_caster)
                {
                    App.NetworkManager.CreatePowerUpIcon(App.NetworkManager.GetPowerUpCardData(_cardId), _caster, transform);
                    App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);

                    _localTank = App.NetworkManager.SpawnedOnClient.Find(x => x && x.isLocalPlayer);
                    // The friendly material is used when the local player is the teamless caster
                    // or shares the caster's team; otherwise the hostile material is used.
                    if (((_localTank.Team == TankNetwork.GameTeam.None) && (_localTank == _caster)) ||
                        ((_localTank.Team != TankNetwork.GameTeam.None) && (_localTank.Team == _caster.Team)))
                    {
                        foreach (var r in _renderers)
                        {
                            r.sharedMaterial = _teamMaterial;
                        }
                    }
                    else
                    {
                        foreach (var r in _renderers)
                        {
                            r.sharedMaterial = _enemyMaterial;
                        }
                    }
                }
            }
        }
        _timer = reader.ReadSingle();
    }
    #endregion
}
