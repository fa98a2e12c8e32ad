/*
 * Strikes every enemy of the caster at once after the card's AnimDelay. On activation, the server
 * collects all living enemies; once `_delayTimer` reaches the delay, it applies a hit to each
 * still alive and destroys the object. Clients receive only the caster and card ids. They build
 * their own target list once the caster's tank is known, assign targets by index to the pooled
 * missile objects, and fly them over the delay. On destroy, clients stop the smoke trails and
 * spawn an explosion at each target.
 */
using Framework;
using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using UnityEngine;

public partial class ExterminationPowerUpController : PowerUpControllerBase
{
    [SerializeField]
    private List<GameObject> _missiles;
    [SerializeField]
    private List<ParticleSystem> _smokeTrails;
    [SerializeField]
    private AnimationCurve _heightCurve;
    [SerializeField]
    private GameObject _explosion;

    private TankController _caster;
    private short _id;
    private AttackCardData _cardData;
    private float _delayTimer;
    private float _delay;
    private short _casterId;
    private UniqueId _cardId;
    /// <summary>
    /// On the server, it holds targets only. On clients, each entry also has a missile transform
    /// and a start position.
    /// </summary>
    private List<Missile> _activeMissiles;
    protected partial class Missile
    {
        public TankController target;
        public Transform missileTransform;
        /// <summary>
        /// Caches the position while the target exists, so the explosion and flight still have a
        /// point after the tank is destroyed.
        /// </summary>
        public Vector3 TargetPosition
        {
            get
            {
                if(target)
                {
                    targetPosition = target.transform.position;
                }

                return targetPosition;
            }
        }
    }

    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        _caster = caster;
        _casterId = caster.UserId;
        _id = id;
        _cardData = (AttackCardData)cardData;
        _activeMissiles = new List<Missile>();
        _cardId = cardData.UniqueId;
        _delay = _cardData.AnimDelay;

        List<TankController> targets = GetAllTargetsServer();
        for (int i = 0; i < targets.Count; i++)
        {
            Missile missile = new Missile();
            missile.target = targets[i];
            _activeMissiles.Add(missile);
        }
    }

    private List<TankController> GetAllTargetsServer()
    {
        List<TankController> tankControllerList = new List<TankController>();

        List<TankNetworkManager.Client> tempList = App.NetworkManager.SpawnedOnServer.Values.ToList();
        // Enemies are tanks with no team or a different team from the caster, alive and not the
        // caster.
        tempList = tempList.FindAll(_ => _.isValid
            && (_.TankController.Team == GameTeam.None || _.TankController.Team != _caster.Team)
            && _.TankController.IsAlive && _.TankController != _caster);

        foreach (TankNetworkManager.Client client in tempList)
        {
            tankControllerList.Add(client.TankController);
        }

        return tankControllerList;
    }

    private List<TankController> GetAllTargetsClient()
    {
        List<TankController> tankControllerList = new List<TankController>();

        List<TankController> tempList = App.NetworkManager.SpawnedOnClient;
        tempList = tempList.FindAll(_ => _ && (_.Team == GameTeam.None || _.Team != _caster.Team) && _.IsAlive);
        // FindAll returns a new list, so removing the caster here leaves SpawnedOnClient
        // unchanged.
        tempList.Remove(tempList.Find(_ => _ == _caster));
        tankControllerList = tempList;

        return tankControllerList;
    }

    private void Update()
    {
        _delayTimer += Time.deltaTime;
        // Clients also call HitTargets after the delay, but it does nothing there; clients wait
        // for the server to destroy the object.
        if(_delayTimer >= _delay)
        {
            HitTargets();
        }
        else if(!isServer)
        {
            if (_activeMissiles != null)
            {
                foreach (Missile missile in _activeMissiles)
                {
                    Vector3 lastPos = missile.missileTransform.position;
                    // Horizontal position lerps over a fixed 5 s, so at `_delayTimer` 2.5 the
                    // missile is halfway. The height is then replaced by the curve, sampled in
                    // seconds.
                    Vector3 pos = Vector3.Lerp(missile.startPosition, missile.TargetPosition, _delayTimer / 5);
                    pos.y = _heightCurve.Evaluate(_delayTimer);
                    missile.missileTransform.position = pos;
                    // The missile's up axis points along its motion this frame.
                    missile.missileTransform.up = (missile.missileTransform.position - lastPos).normalized;
                }
            }
        }
    }

    private void HitTargets()
    {
        if(isServer)
        {
            foreach (Missile missile in _activeMissiles)
            {
                if (missile.target && missile.target.IsAlive)
                    App.NetworkManager.PowerUpHit(_caster, missile.target, _cardData.DamageMultiplier, _id);
            }

            SelfDestroy();
        }
    }

    private void SelfDestroy()
    {
        if (gameObject != null)
            Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if(isClient)
        {
            foreach (ParticleSystem ps in _smokeTrails)
            {
                ps.Stop();
            }
            foreach (Missile missile in _activeMissiles)
            {
                // One explosion at each target's last known position.
                Instantiate(_explosion, missile.TargetPosition, Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// Only the ids are sent; each side runs the delay timing locally.
    /// </summary>
    public override bool OnSerialize(UnityEngine.Networking.NetworkWriter writer, bool initialState)
    {
        if (initialState)
        {
            writer.Write(_casterId);
            writer.Write(_cardId);
        }

        return true;
    }

    public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            _casterId = reader.ReadInt16();
            _cardId = reader.ReadUniqueId();
            // The delay is not sent, so clients read it from the card data themselves.
            _delay = ((AttackCardData)App.NetworkManager.GetPowerUpCardData(_cardId)).AnimDelay;

            _activeMissiles = new List<Missile>();
        }

        if(!_caster)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(_ => _ && _.UserId == _casterId);
            if(_caster)
            {
                List<TankController> targets = GetAllTargetsClient();
                for (int i = 0; i < targets.Count; i++)
                {
                    // Targets beyond the number of pooled missile objects get no missile.
                    if (i >= _missiles.Count)
                        continue;

                    Missile missile = new Missile();
                    missile.target = targets[i];
                    _missiles[i].SetActive(true);
                    missile.missileTransform = _missiles[i].transform;
                    missile.startPosition = _missiles[i].transform.position;
                    _activeMissiles.Add(missile);
                }

                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, this.gameObject);
            }
        }
    }
}
