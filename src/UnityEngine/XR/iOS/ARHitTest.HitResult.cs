namespace UnityEngine.XR.iOS {
	public static partial class ARHitTest {
		/// <summary>
		/// World pose of the first surface hit.
		/// </summary>
		public struct HitResult {
			public Vector3 Position;
			public Quaternion Rotation;
		}
	}
}
