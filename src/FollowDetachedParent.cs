/*
 * Keeps this object at its parent's position and rotation after detaching it, with an extra 90°
 * pitch; it stops following once the parent is destroyed.
 */
using UnityEngine;

public class FollowDetachedParent : MonoBehaviour
{
    private Transform parent;

    private void Start()
    {
        parent = transform.parent;
        // Detaching stops the parent's scale and hierarchy from affecting this object while the
        // pose is copied each frame.
        transform.SetParent(null);
    }

    private void Update()
    {
        if(parent)
        {
            transform.position = parent.position;
            transform.rotation = parent.rotation;
            transform.eulerAngles += new Vector3(90, 0, 0);
        }
    }
}
