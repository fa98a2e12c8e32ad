/*
 * Each late update, copies the chosen axes of a source transform's world position and Euler
 * rotation onto this object, leaving unchecked axes as they are; it also runs in edit mode.
 */
using UnityEngine;

namespace Framework
{
    [AddComponentMenu("Framework/Follow Transform")]
    [ExecuteInEditMode]
    public class FollowTransform : MonoBehaviour
    {
        [System.Serializable]
        class Vector3Mask
        {
            public bool X;
            public bool Y;
            public bool Z;

            public bool HasAny
            {
                get
                {
                    return X || Y || Z;
                }
            }
        }

        [SerializeField]
        Transform _source;

        [SerializeField]
        Vector3Mask _positionMask;

        [SerializeField]
        Vector3Mask _rotationMask;

        /// <summary>
        /// LateUpdate runs after every Update this frame, so the source's latest pose is read;
        /// _source must be assigned whenever any mask axis is on.
        /// </summary>
        void LateUpdate()
        {
            if (_positionMask.HasAny)
            {
                var position = transform.position;

                if (_positionMask.X)
                {
                    position.x = _source.position.x;
                }
                if (_positionMask.Y)
                {
                    position.y = _source.position.y;
                }
                if (_positionMask.Z)
                {
                    position.z = _source.position.z;
                }

                transform.position = position;
            }

            if (_rotationMask.HasAny)
            {
                // Rotation is merged per Euler component, e.g. with only Y masked, source angles
                // (10, 90, 0) and own angles (0, 0, 5) give (0, 90, 5).
                var euler = transform.eulerAngles;

                if (_rotationMask.X)
                {
                    euler.x = _source.eulerAngles.x;
                }
                if (_rotationMask.Y)
                {
                    euler.y = _source.eulerAngles.y;
                }
                if (_rotationMask.Z)
                {
                    euler.z = _source.eulerAngles.z;
                }

                transform.eulerAngles = euler;
            }
        }
    }
}
