/*
 * Builds one mesh holding two fading trails of quads, a left and a right track, which callers
 * extend one point at a time through AddSkidMark. Each track is a ring buffer of maxMarksPerTrack
 * sections: a new section overwrites the oldest one and joins onto the section written just before
 * it. Nothing is recorded until a coroutine finds the map info, sizes the arrays and takes the
 * skid material from it. LateUpdate then rebuilds the mesh from both buffers and fades each quad's
 * black vertex colour over three seconds.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Controls rendering of skidmarks
/// </summary>
public partial class Skidmarks : MonoBehaviour {
	/// <summary>
	/// Max skidmarks per line
	/// </summary>
	public int maxMarksPerTrack = 100;

	/// <summary>
	/// Width of marks
	/// </summary>
	public float markWidth = 0.5f;

	/// <summary>
	/// Offset of marks from ground
	/// </summary>
	public float leftGroundOffset = 0.05f;

	/// <summary>
	/// Offset of marks from ground
	/// </summary>
	public float rightGroundOffset = 0.05f;

	/// <summary>
	/// Count of marks added so far. Taken modulo maxMarksPerTrack, it gives the slot the next mark
	/// overwrites, so the counter keeps growing while the slots repeat.
	/// </summary>
	private int numMarks;
	private int skidMarkArraySize;
	private Color[] colors;
	private Vector2[] uvs;
	private int[] triangles;

	private int colorsLength;
	private int verticesLength;

	/// <summary>
	/// Set by AddSkidMark and cleared by LateUpdate, so the mesh is rebuilt, and the lifetimes age,
	/// only on frames that follow a new mark.
	/// </summary>
	private bool updated;


	private bool _initialized;

	private Renderer _renderer;

	void Awake() {
		_renderer = GetComponent<Renderer>();
		StartCoroutine(Init());
	}

	/// <summary>
	/// Waits one frame, then polls every 0.1 seconds until a MapInfo is found, because SetSkidMark
	/// reads its material. AddSkidMark does nothing until the flag at the end is set.
	/// </summary>
	private IEnumerator Init() {
		yield return null;
		while (Utils.FindTypeTag<MapInfo>() == null) {
			yield return new WaitForSeconds(0.1f);
		}
		if (GetComponent<MeshFilter>().mesh == null) {
			GetComponent<MeshFilter>().mesh = new Mesh();
		}
		InitArrays();
		SetSkidMark();
		_initialized = true;
	}


    private void InitArrays() {
        // Each slot index has two quads, one per track. With maxMarksPerTrack 100 there are 800
        // vertices and 1200 triangle indices; the left track fills the first half of each array
        // and the right track the second half, offset by verticesLength (400) and trianglesLength
        // (600).
        skidMarkArraySize = maxMarksPerTrack * 2;
        leftSkidmarks = new markSection[maxMarksPerTrack];
        rightSkidmarks = new markSection[maxMarksPerTrack];

        vertices = new Vector3[skidMarkArraySize * 4];
        colors = new Color[skidMarkArraySize * 4];
        uvs = new Vector2[skidMarkArraySize * 4];
        triangles = new int[skidMarkArraySize * 6];

        colorsLength = colors.Length / 2;
        verticesLength = vertices.Length / 2;

        for (int i = 0; i < maxMarksPerTrack; i++) {
            leftSkidmarks[i] = new markSection(3);
            rightSkidmarks[i] = new markSection(3);
        }

        int uvsLength = uvs.Length / 2;
        int trianglesLength = triangles.Length / 2;
        // UVs and triangles are set only here; later frames change only positions and colours.
        // Each quad is ordered previous-left, previous-right, current-left, current-right, so V
        // runs from 0 at the previous section to 1 at the current one, and the triangles (0,2,1)
        // and (2,3,1) cover it.
        for (int i = 0; i < maxMarksPerTrack; i++) {
            uvs[i * 4] = new Vector2(0, 0);
            uvs[i * 4 + 1] = new Vector2(1, 0);
            uvs[i * 4 + 2] = new Vector2(0, 1);
            uvs[i * 4 + 3] = new Vector2(1, 1);

            triangles[i * 6] = i * 4;
            triangles[i * 6 + 2] = i * 4 + 1;
            triangles[i * 6 + 1] = i * 4 + 2;

            triangles[i * 6 + 3] = i * 4 + 2;
            triangles[i * 6 + 5] = i * 4 + 1;
            triangles[i * 6 + 4] = i * 4 + 3;

            uvs[i * 4 + uvsLength] = new Vector2(0, 0);
            uvs[i * 4 + 1 + uvsLength] = new Vector2(1, 0);
            uvs[i * 4 + 2 + uvsLength] = new Vector2(0, 1);
            uvs[i * 4 + 3 + uvsLength] = new Vector2(1, 1);

            // Same pattern for the right track, with every index shifted by verticesLength so it
            // points into the second half of the vertex array.
            triangles[i * 6 + trianglesLength] = i * 4 + verticesLength;
            triangles[i * 6 + 2 + trianglesLength] = i * 4 + 1 + verticesLength;
            triangles[i * 6 + 1 + trianglesLength] = i * 4 + 2 + verticesLength;

            triangles[i * 6 + 3 + trianglesLength] = i * 4 + 2 + verticesLength;
            triangles[i * 6 + 5 + trianglesLength] = i * 4 + 1 + verticesLength;
            triangles[i * 6 + 4 + trianglesLength] = i * 4 + 3 + verticesLength;
        }
    }

	private void SetSkidMark() {
		_renderer.material = Utils.FindTypeTag<MapInfo>().SkidMaterial;
	}

	/// <summary>
	/// Add skidmark to track
	/// </summary>
	/// <param name="leftPos">Left position</param>
	/// <param name="rightPos">Right position</param>
	/// <param name="leftDeltaPos">Left position delta</param>
	/// <param name="rightDeltaPos">Right position delta</param>
	/// <param name="normal">Normal</param>
	public void AddSkidMark(Vector3 leftPos, Vector3 rightPos, Vector3 leftDeltaPos, Vector3 rightDeltaPos, Vector3 normal) {
		if (!_initialized) {
			return;
		}

		// The cross product of the movement delta and the surface normal points sideways across
		// the track, and the corners sit half a markWidth on either side of the raised centre. A
		// zero delta gives a zero vector, so both corners then fall on the centre.
		Vector3 dir = leftDeltaPos;
		Vector3 perpend = Vector3.Cross(dir, normal).normalized;
		Vector3 dirRight = rightDeltaPos;
		Vector3 perpendRight = Vector3.Cross(dirRight, normal).normalized;

		var left = leftSkidmarks[numMarks % maxMarksPerTrack];
		left.pos = leftPos + normal * leftGroundOffset;
		left.lifeTime = 3;
		left.poslA = left.pos + perpend * markWidth * 0.5f;
		left.posrA = left.pos - perpend * markWidth * 0.5f;
		// The trailing edge copies the leading edge of the previous slot. With 100 slots, numMarks
		// 0 gives abs(-1 % 100) = 1, and numMarks 100 gives 99.
		left.poslB = leftSkidmarks[Mathf.Abs((numMarks - 1) % maxMarksPerTrack)].poslA;
		left.posrB = leftSkidmarks[Mathf.Abs((numMarks - 1) % maxMarksPerTrack)].posrA;

		var right = rightSkidmarks[numMarks % maxMarksPerTrack];
		right.pos = rightPos + normal * rightGroundOffset;
		right.lifeTime = 3;
		right.poslA = right.pos + perpendRight * markWidth * 0.5f;
		right.posrA = right.pos - perpendRight * markWidth * 0.5f;
		right.poslB = rightSkidmarks[Mathf.Abs((numMarks - 1) % maxMarksPerTrack)].poslA;
		right.posrB = rightSkidmarks[Mathf.Abs((numMarks - 1) % maxMarksPerTrack)].posrA;

		// If the left leading corner lies more than one unit from the previous one, both tracks
		// get a zero-length quad instead of a streak across the gap. Only the left track's
		// distance decides this.
		if ((left.poslA - left.poslB).sqrMagnitude > 1) {
			left.poslB = left.poslA;
			left.posrB = left.posrA;
			right.poslB = right.poslA;
			right.posrB = right.posrA;
		}

		// Stored before numMarks advances, so the next call reads these leading corners as its
		// trailing edge.
		leftSkidmarks[numMarks % maxMarksPerTrack] = left;
		rightSkidmarks[numMarks % maxMarksPerTrack] = right;

		numMarks++;
		updated = true;
	}

	/// <summary>
	/// Calculate mesh
	/// </summary>
	void LateUpdate() {
		if (!updated) {
            return;
        }
		updated = false;
		Mesh mesh = ((MeshFilter)GetComponent(typeof(MeshFilter))).mesh;
		// Clears the old geometry so that the full arrays can be assigned again below.
		mesh.Clear();

		var dt = Time.deltaTime;

		// Every slot is aged and rewritten, including unused ones. Lifetime is clamped at 0, so
		// the alpha lifeTime/3 goes from 1 for a fresh mark, to 0.5 with 1.5 seconds left, to 0,
		// which is fully transparent.
		for (int i = 0; i < maxMarksPerTrack; i++) {
			leftSkidmarks[i].lifeTime -= dt;
			leftSkidmarks[i].lifeTime = Mathf.Max(leftSkidmarks[i].lifeTime, 0);
			vertices[i * 4] = leftSkidmarks[i].poslB;
			vertices[i * 4 + 1] = leftSkidmarks[i].posrB;
			vertices[i * 4 + 2] = leftSkidmarks[i].poslA;
			vertices[i * 4 + 3] = leftSkidmarks[i].posrA;

			colors[i * 4] = new Color(0, 0, 0, leftSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 1] = new Color(0, 0, 0, leftSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 2] = new Color(0, 0, 0, leftSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 3] = new Color(0, 0, 0, leftSkidmarks[i].lifeTime / 3);

			rightSkidmarks[i].lifeTime -= dt;
			rightSkidmarks[i].lifeTime = Mathf.Max(rightSkidmarks[i].lifeTime, 0);
			// Right-track vertices and colours go into the second half of the arrays, matching the
			// indices built in InitArrays.
			vertices[i * 4 + verticesLength] = rightSkidmarks[i].poslB;
			vertices[i * 4 + 1 + verticesLength] = rightSkidmarks[i].posrB;
			vertices[i * 4 + 2 + verticesLength] = rightSkidmarks[i].poslA;
			vertices[i * 4 + 3 + verticesLength] = rightSkidmarks[i].posrA;

			colors[i * 4 + colorsLength] = new Color(0, 0, 0, rightSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 1 + colorsLength] = new Color(0, 0, 0, rightSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 2 + colorsLength] = new Color(0, 0, 0, rightSkidmarks[i].lifeTime / 3);
			colors[i * 4 + 3 + colorsLength] = new Color(0, 0, 0, rightSkidmarks[i].lifeTime / 3);
		}

		
		mesh.vertices = vertices;
		mesh.triangles = triangles;
		mesh.colors = colors;
		mesh.uv = uvs;
	}
}
