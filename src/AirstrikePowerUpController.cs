/*
 * Runs an airstrike power-up. Activate fills its settings from an attack card. Each frame a timer
 * advances, which slides the plane along a curve, and once the animation delay has passed the
 * strike is triggered a single time. On the server the strike hits enemy tanks inside the radius
 * and destroys the object five seconds later. Elsewhere it hides the flare and marker and shows
 * the explosion. Radius, caster id and card id travel only in the initial network state, and
 * clients look the delay up from the card data.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;

public class AirstrikePowerUpController : PowerUpControllerBase
{
    #region private data
    
    [SerializeField] private GameObject _explosion;

    [SerializeField] private Transform _area;
    [SerializeField] private GameObject _plane;
    [SerializeField] private AnimationCurve _planeCurve;
    [SerializeField] private GameObject _flare;

    private bool _server;
    private bool _hit;

    private TankController _caster;
    private float _radius;
    private float _damage;
    private short _id;
    private short _casterId;
    private UniqueId _cardId;
    private float _delay;
    #endregion

    #region methods
    public override void Activate(PowerUpCardData cardData, TankController caster, Vector3 position, short id)
    {
        // Throws InvalidCastException if the card is not an AttackCardData.
        var attackCardData = (AttackCardData)cardData;

        _caster = caster;
        _casterId = _caster.UserId;

        _radius = attackCardData.AreaRadius;        
        // The area marker is scaled to the diameter: a radius of 3 gives 6 × 5 × 6.
        _area.localScale = new Vector3(_radius * 2, 5, _radius * 2);

        _damage = attackCardData.DamageMultiplier;

        _id = id;
        _cardId = attackCardData.UniqueId;

        _delay = attackCardData.AnimDelay;
    }

    void Update()
    {
        _timer += Time.deltaTime;

        _plane.transform.localPosition = new Vector3(0, 20, _planeCurve.Evaluate(_timer));

        // _hit makes sure the strike happens only once, even though the timer keeps running.
        if ((_timer >= _delay) && (!_hit))
        {
            AirstrikeHit();
        }

        if (isServer)                        
            SetDirtyBit(1);                       
    }

    void AirstrikeHit()
    {
        _hit = true;

        if (isServer)
        {
            if (_caster)
            {
                var targets = App.NetworkManager.SpawnedOnServer.Values.ToList();
                // Keeps valid tanks that are not the caster and are either teamless or on a
                // different team from the caster.
                targets = targets.FindAll(x => x.isValid && (x.TankController.Team == TankNetwork.GameTeam.None || x.TankController.Team != _caster.Team) && x.TankController != _caster);
                
                foreach (var target in targets)
                {
                    if (IsInsideArea(target.TankController))                    
                        App.NetworkManager.PowerUpHit(_caster, target.TankController, _damage, _id);                    
                }
            }
            StartCoroutine(SelfDestroy(5f));
        }
        else
        {           
            _flare.SetActive(false);            
            _explosion.SetActive(true);
            _area.gameObject.SetActive(false);             
        }
    }

    IEnumerator SelfDestroy(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        if (gameObject != null)
            Destroy(gameObject);
    }

    private bool IsInsideArea(TankController controller)
    {
        // Distance is measured in 3D from this object's position, and the bound is inclusive: with
        // a radius of 5, a tank exactly 5 away is hit.
        if (!controller || controller.transform == null || !controller.IsAlive)
            return false;

        var areaPosition = transform.position;
        var playerPos = controller.transform.position;
        var areaToPlayer = areaPosition - playerPos;
        var distance = areaToPlayer.magnitude;
        return distance <= _radius;
    }

    #endregion

    #region network logic

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        if(initialState)
        {
            // OnDeserialize must read these three values back in this same order.
            writer.Write(_radius);
            writer.Write(_casterId);
            writer.Write(_cardId);
        }

        return true;        
    }

    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        if (initialState)
        {
            _radius = reader.ReadSingle();
            _casterId = reader.ReadInt16();
            _cardId = reader.ReadUniqueId();

            // The delay is not sent over the network; it comes from the card data found by id.
            _delay = ((AttackCardData)App.NetworkManager.GetPowerUpCardData(_cardId)).AnimDelay;

            _area.localScale = new Vector3(_radius * 2, 5, _radius * 2);

            _flare.transform.position = _area.position;
            _flare.SetActive(true);

        }
        
        // This lookup is repeated on each deserialize until the caster tank exists on the client,
        // so the energy icon is activated only once.
        if (_caster == null)
        {
            _caster = App.NetworkManager.SpawnedOnClient.Find(x => x && x.UserId == _casterId);
            if (_caster)            
                App.NetworkManager.ActivatePowerUpCardEnergyIcon(_casterId, _cardId, gameObject);            
        }       
    }

    #endregion
}
