/*
 * Keeps a visual suspension body riding over the ground. Each frame it casts down from above its
 * rest position, aims _groundDistance above any hit, and moves toward that point at 1 unit per
 * second. It then sets each child's height from its stored rest offset, scaled by the body's world
 * scale.
 */
using UnityEngine;
public partial class TankVisualSuspension : MonoBehaviour {

	[SerializeField]
	private LayerMask _hitMask;
	[SerializeField]
	private float _groundDistance = 0.3f;
	[SerializeField]
	private float _maxCompression = 0.3f;
	[SerializeField]
	private Transform[] _children;

	private float[] _childrenPosDiff;

	void Reset()
	{
		_hitMask = LayerMask.GetMask( "Default", "Bump" );
	}

	void Awake()
	{
		_originalLocalPos = transform.localPosition;
		if ( _children != null )
		{
			_childrenPosDiff = new float[ _children.Length ];
			for( int i = 0 ; i < _children.Length ; ++i )
			{
				// Each child's rest offset below this transform in local units; Update multiplies
				// it by lossyScale.y.
				_childrenPosDiff[ i ] = _originalLocalPos.y - _children[ i ].localPosition.y;
			}
		}
	}

	// Update is called once per frame
	void Update( )
	{
		Vector3 targetPos = transform.parent.transform.TransformPoint( _originalLocalPos );
		
		// The ray starts _maxCompression above rest and reaches _groundDistance below it: with
		// both at 0.3, a 0.6 ray from 0.3 above. Ground inside that band moves the target, and
		// with no hit the target stays at rest.
		Vector3 rayOrigin = targetPos + Vector3.up * _maxCompression;
		RaycastHit hitInfo;
		if ( Physics.Raycast( new Ray( rayOrigin, Vector3.down ), out hitInfo, _groundDistance + _maxCompression, _hitMask ) )
		{
			targetPos = hitInfo.point + Vector3.up * _groundDistance;
		}

		transform.position = Vector3.MoveTowards( transform.position, targetPos, 1.0f * Time.deltaTime );

		if ( _children != null )
		{
			Vector3 t;
			for( int i = 0 ; i != _children.Length ; ++i )
			{
				t = transform.position;
				t.x = _children[ i ].position.x;
				t.y = transform.position.y - _childrenPosDiff[ i ] * transform.lossyScale.y;
				t.z = _children[ i ].position.z;

				_children[ i ].position = t;
			}
		}
	}
}
