/*
 * Blows the tank model apart: every direct child not tagged IgnoreExplosion either has its track
 * renderer hidden or becomes a physics body sized by its box collider and thrown outward. Once
 * exploded, Update turns the main camera toward the midpoint of the two reference transforms every
 * frame, and Stop disables the component after 5 seconds, which ends that camera tracking.
 */
using UnityEngine;
using System.Collections;

public partial class OnboardingTankExplosion : MonoBehaviour
{
    public float _force;
    public float _radius;
    public float _drag;
    public float _angularDrag;
    public float _materialDensity;

    public Transform _referenceTransform1;
    public Transform _referenceTransform2;
    private bool exploded = false;

    private void Update()
    {
        if (exploded)
        {
            referencePoint = (_referenceTransform1.position + _referenceTransform2.position) * 0.5f;
            var cameraTransform = Camera.main.transform;
            cameraTransform.rotation = Quaternion.LookRotation(referencePoint - cameraTransform.position);
        }
    }

    public void Explode()
    {
        exploded = true;
        Vector3 explosionPosition = transform.position + _centerOffset;
        // Iterating a Transform visits only its direct children, not deeper descendants.
        foreach (Transform child in transform)
        {
            if(child.tag == "IgnoreExplosion")
                continue;

            if (child.tag == "TankTrack")
            {
                // Children tagged TankTrack must carry a SkinnedMeshRenderer, because it is used
                // without a null check.
                SkinnedMeshRenderer smr = child.GetComponent<SkinnedMeshRenderer>();
                smr.enabled = false;
                continue;
            }

            Rigidbody r = child.GetComponent<Rigidbody>();
            BoxCollider m = child.gameObject.GetComponent<BoxCollider>();
            child.gameObject.layer = LayerMask.NameToLayer("ExplodingTank");
            
            if (r == null)
            {
                r = child.gameObject.AddComponent<Rigidbody>();
            }
            if (m == null)
            {
                m = child.gameObject.AddComponent<BoxCollider>();

            }
            else
            {
                m.enabled = true;
                CapsuleCollider c = child.gameObject.GetComponent<CapsuleCollider>();
                if(c != null)
                {
                    c.enabled = true;
                }
            }
            float volume = 1f;
            // Mass follows the collider's world-space box volume; for example, a 2 x 1 x 0.5 box
            // with density 10 gets mass 10.
            volume = m.bounds.size.x * m.bounds.size.y * m.bounds.size.z;
            r.mass = _materialDensity * volume;

            r.isKinematic = false;
            r.useGravity = true;
            // VelocityChange ignores mass, so every part gets the same launch speed for its
            // distance from the center. Mass only affects later collisions.
            r.AddExplosionForce(_force, explosionPosition, _radius, 1.0F, ForceMode.VelocityChange);
            r.drag = _drag;
            r.angularDrag = _angularDrag;

        }
        StartCoroutine(Stop());
    }

    private IEnumerator Stop()
    {
        yield return new WaitForSeconds(5f);
        enabled = false;
    }
}
