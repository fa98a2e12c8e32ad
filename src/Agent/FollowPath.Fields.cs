/*
 * Declares FollowPath's vector state (spline points, start, target, look direction) and Waypoint's
 * single point.
 */
using UnityEngine;

namespace Agent
{
    public partial class FollowPath
    {
        /// <summary>
        /// Two private Vector3 values that Unity still serializes and edits in the inspector.
        /// </summary>
        private Vector3[] splinePoints;
        private Vector3 _startPosition;
        private Vector3 _targetPosition;
        private Vector3 _lookDirection;

        public partial class Waypoint
        {
            public Vector3 Point;
        }
    }
}
