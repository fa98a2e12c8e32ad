#if UNITY_IOS
using System.Collections.Generic;
#endif
using UnityEngine;

namespace UnityEngine.XR.iOS {
	public static partial class ARHitTest {
		private static ARHitTestResultType[] s_resultTypes  = new ARHitTestResultType[] {
			ARHitTestResultType.ARHitTestResultTypeExistingPlaneUsingExtent,
			ARHitTestResultType.ARHitTestResultTypeFeaturePoint
		};

		public static bool HitTestWithResultType (ARPoint point, ARHitTestResultType resultTypes, ref HitResult result) {
#if UNITY_IOS
			List<ARHitTestResult> hitResults = UnityARSessionNativeInterface.GetARSessionNativeInterface().HitTest (point, resultTypes);
			if (hitResults.Count > 0) {
				result = new HitResult {
					Position = UnityARMatrixOps.GetPosition(hitResults [0].worldTransform),
					Rotation = UnityARMatrixOps.GetRotation(hitResults [0].worldTransform)
				};

                return true;
			}

			return false;
#else
			return false;
#endif
        }

        public static bool HitTest(TouchDrag touchDrag, ref HitResult result) {
            if (touchDrag.IsDragging && (touchDrag.Fingers.Count == 1)) {
                return HitTest(touchDrag.Fingers[0].LastPosition, ref result);
            }
            return false;
        }

        public static bool HitTest(Vector2 tapPosition, ref HitResult result) {
            var point =  Camera.main.ScreenToViewportPoint(tapPosition);

#if UNITY_IOS
			ARPoint arpoint = new ARPoint { x = point.x, y = point.y };

            foreach (ARHitTestResultType resultType in s_resultTypes) {
				if (HitTestWithResultType(arpoint, resultType, ref result)) {
                    return true;
                }
            }
#endif

            return false;
        }
	}
}
