using UnityEngine;

public partial class Skidmarks {
	/// <summary>
	/// One quad of a track: its centre, its new edge (A) and the previous mark's edge (B), and the
	/// seconds it still shows.
	/// </summary>
	private struct markSection {
		public Vector3 pos;
		public Vector3 poslA;
		public Vector3 posrA;
		public Vector3 poslB;
		public Vector3 posrB;
		public float lifeTime;

		public markSection(float lifeTime) {
			pos = Vector3.zero;
			poslA = Vector3.zero;
			posrA = Vector3.zero;
			poslB = Vector3.zero;
			posrB = Vector3.zero;
			this.lifeTime = lifeTime;
		}
	}

	private markSection[] leftSkidmarks;
	private markSection[] rightSkidmarks;
	private Vector3[] vertices;
}
