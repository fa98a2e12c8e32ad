/*
 * Fires hitscan shots by raycasting up to 1000 units along the turret's forward direction, from
 * half a unit below it, with FireIgnoreMask as the layer mask. Fire plays the muzzle effect and
 * reports the hit point and normal. If the hit collider belongs to a living TankController other
 * than the turret's own, it also reports that tank and its hit area. Each frame Update moves an
 * aim child to the current hit point.
 */
using UnityEngine;

public class Turret : MonoBehaviour
{
	public static readonly int FireIgnoreMask = -37;

    [SerializeField]
    private ParticleSystem _turretEffect;

    private Transform _aim;
    private TankController _controler;

    public Transform Aim
    {
        get { return _aim; }
    }

    private void Awake()
    {
        // Parented to the turret, so it keeps following it in frames where the ray hits nothing.
        _aim = new GameObject("aim").transform;
        _aim.parent = transform;

        _controler = transform.GetComponentInParent<TankController>();
    }

    public void FireEffect()
    {
        _turretEffect.Play();
    }
    	
    public void Fire(
    	out TankController tank, 
    	out Vector3 hitPosition,
    	out Vector3 hitNormal,
    	out TankController.TankArea area)
	{
		// Outputs start empty: a miss leaves every value at zero or None. A hit on scenery, on the
		// shooter or on a dead tank still fills in the position and normal, but not the tank or
		// the area.
		tank = null;
		hitPosition = Vector3.zero;
		hitNormal = Vector3.zero;
		area = TankController.TankArea.None;

		FireEffect();
		
		RaycastHit hit;
		if( FireInDirection( transform.forward, out hit ) )
		{
			hitPosition = hit.point;
			hitNormal = hit.normal;
			TankController t = hit.collider.GetComponentInParent<TankController>();
			if( t != null && t.IsAlive && t != _controler )
			{
				tank = t;
				area = t.CalculateHitArea( hitPosition, hitNormal );
			}
		}
	}
	
	public bool FireInDirection( Vector3 direction ){
		RaycastHit hit;
		return FireInDirection( direction, out hit );
	}
    
    public bool FireInDirection(Vector3 direction, out RaycastHit hit)
    {
        // OnDrawGizmos draws from the same source point, so change both together.
        Vector3 sourcePoint = transform.position + Vector3.up * -0.5f;
        return Physics.Raycast(sourcePoint, direction, out hit, 1000.0f, FireIgnoreMask);
    }
	
	void Update()
	{
		RaycastHit hit;
        if(FireInDirection(transform.forward, out hit))
        {
			_aim.position = hit.point;
		}
	}
	
	void OnDrawGizmos()
	{
		Vector3 sourcePoint = transform.position + Vector3.up * -0.5f;
		Gizmos.color = Color.green;
		Gizmos.DrawLine( sourcePoint, sourcePoint + transform.forward * 1000.0f );
	}
}
