/*
 * Moves a rigidbody along a smooth path through the PathNode control points held in controlPoints.
 * GeneratePath samples positions, forward vectors and up vectors through the nodes with
 * Catmull-Rom interpolation, using _count extra samples per gap. It also blends each node's
 * SpeedMultiplier into a speeds array, and it must run before PlayForward, PlayReverse or
 * play-mode FixedUpdate read those arrays. Each physics step advances a fraction along the segment
 * from currentPoint toward currentPoint + _direction and pauses for a node's WaitTime when it
 * lands on that node's sample. It then steers the body to the interpolated target through velocity
 * and a rotation lerp. In edit mode FixedUpdate only regenerates the path.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

[ExecuteInEditMode]
[RequireComponent(typeof(Rigidbody))]
public partial class FlyPath : MonoBehaviour {
    /// <summary>
    /// Index of the sample the body is leaving; the code keeps currentPoint + _direction inside the
    /// sample arrays, even at the path end.
    /// </summary>
    private int currentPoint =

        0;

    /// <summary>
    /// Per-sample speed multiplier, indexed like the sample arrays and rebuilt by GeneratePath.
    /// </summary>
    private float[] speeds;
    [SerializeField]
    private float _moveSpeed = 2.0f;
    [SerializeField]
    private float _moveAcceleration = 5f;
    [SerializeField]
    private float _lookAcceleration = 3f;

    [SerializeField]
    private bool _moveOnStart = true;

    [SerializeField]
    private bool _startAtPosition = true;

    /// <summary>
    /// Progress from 0 to 1 along the segment between currentPoint and currentPoint + _direction.
    /// </summary>
    private float interPoint = 0.0f;
    private bool _running = false;
    /// <summary>
    /// _enabled gates all play-mode movement, while _running only gates advancing. With _running
    /// false and _enabled true, the body keeps being pulled onto the final target until it settles.
    /// </summary>
    private bool _enabled = false;
    /// <summary>
    /// Samples inserted between two neighbouring nodes, so node k sits at sample k * (_count + 1).
    /// With 7, node 2 is sample 16.
    /// </summary>
    private int _count = 7;

    [HideInInspector, SerializeField]
    private List<PathNode> controlPoints = new List<PathNode>();
    /// <summary>
    /// +1 walks the samples forward, -1 walks them backward.
    /// </summary>
    private int _direction = 1;

    public bool Enabled {
        get { return _enabled; }
        set { _enabled = value; }
    }

    /// <summary>
    /// Seconds left to pause at a node; no advancing happens while this is above zero.
    /// </summary>
    private float _waitingTime = 0.0f;

    public Action EventFinishedPath;

    void OnDisable() {
        _running = false;
        _enabled = false;
    }

    /// <summary>
    /// Playback restarts from the first node only when currentPoint is still 0; otherwise the flags
    /// resume it from wherever it stopped.
    /// </summary>
    public void Enable() {
        _running = true;
        _enabled = true;

        if (currentPoint == 0) {
            PlayForward();
        }
    }

    public float MoveSpeed {
        get { return _moveSpeed; }
    }

    void Start() {
        GeneratePath();
        if (Application.isPlaying) {
            if (_startAtPosition) {
                transform.position = points[0];
                transform.rotation = Quaternion.LookRotation(forwards[0], ups[0]);
            }

            currentPoint = 0;

            if (_moveOnStart) {
                Enable();
            }

        }
    }

    /// <summary>
    /// Loads the first node's wait, so a pause defined on the start node happens before any
    /// movement.
    /// </summary>
    public void PlayForward(bool resetPosition = true) {
        if (Application.isPlaying) {
            interPoint = 0.0f;
            _running = true;

            if (resetPosition) {
                transform.position = points[0];
                transform.rotation = Quaternion.LookRotation(forwards[0], ups[0]);
            }


            currentPoint = 0;
            _direction = 1;
            _waitingTime = controlPoints[0].WaitTime;
        }
    }

    /// <summary>
    /// Mirrors PlayForward from the last sample, using the last node's wait.
    /// </summary>
    public void PlayReverse(bool resetPosition = true) {
        if (Application.isPlaying) {
            interPoint = 0.0f;
            _running = true;

            if (resetPosition) {
                transform.position = points[points.Length - 1];
                transform.rotation = Quaternion.LookRotation(forwards[forwards.Length - 1], ups[ups.Length - 1]);
            }

            currentPoint = points.Length - 1;
            _direction = -1;
            _waitingTime = controlPoints[controlPoints.Count - 1].WaitTime;
        }
    }

    /// <summary>
    /// Inserts a node at the sample halfway to the next node, copying that sample's position,
    /// orientation and speed. With _count 7 and index 1, the sample is 1*8 + 8/2 = 12, halfway
    /// between samples 8 and 16. A null or last node falls back to AddLast. The sample arrays must
    /// match the current node list.
    /// </summary>
    public PathNode AddAfterNode(PathNode node) {

        if (node != null && node != controlPoints[controlPoints.Count - 1]) {
            int index = controlPoints.IndexOf(node);
            PathNode nNode = CreateNode();

            //Get the  middle index between this and next node
            int nodeIndex = index * (_count + 1) + (_count + 1) / 2;

            nNode.transform.position = points[nodeIndex];
            nNode.transform.rotation = Quaternion.LookRotation(forwards[nodeIndex], ups[nodeIndex]);
            nNode.SpeedMultiplier = speeds[nodeIndex];

            controlPoints.Insert(index + 1, nNode);

            RefreshNodes();

            return nNode;
        }

        return AddLast();
    }

    public void AddNodeLast(PathNode node) {
        controlPoints.Add(node);
        RefreshNodes();
    }

    public void AddNodeFirst(PathNode node) {
        controlPoints.Insert(0, node);
        RefreshNodes();
    }

    public void RefreshNodes() {

        for (int i = 0; i < controlPoints.Count; i++) {
        }
    }

    /// <summary>
    /// Placement depends on how many nodes exist. The first node is reset locally. The second goes
    /// 5 units ahead of the path object. Later nodes extrapolate linearly: with the previous node
    /// at (0,0,0) and the last at (4,0,0), the new node lands at (8,0,0).
    /// </summary>
    public PathNode AddLast() {

        PathNode node = CreateNode();
        if (controlPoints.Count == 0) {
            node.transform.ResetLocal();
        } else if (controlPoints.Count == 1) {
            node.transform.position = transform.position + 5f * transform.forward;
            node.transform.rotation = controlPoints[0].transform.rotation;
            node.SpeedMultiplier = controlPoints[0].SpeedMultiplier;
        } else {
            PathNode lastNode = controlPoints[controlPoints.Count - 1];
            PathNode preLastNode = controlPoints[controlPoints.Count - 2];
            node.transform.position = 2 * lastNode.transform.position - preLastNode.transform.position;
            node.transform.rotation = lastNode.transform.rotation;
            node.SpeedMultiplier = lastNode.SpeedMultiplier;
        }

        controlPoints.Add(node);

        RefreshNodes();

        return node;
    }

    /// <summary>
    /// Outside play mode, child objects carrying a PathNode are destroyed immediately along with
    /// the path.
    /// </summary>
    void OnDestroy() {
        if (!Application.isPlaying) {
            foreach (Transform child in transform) {
                if (child.GetComponent<PathNode>() != null) {
                    DestroyImmediate(child.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Parents the new node under the path and links it back, but does not add it to controlPoints;
    /// callers do that.
    /// </summary>
    public PathNode CreateNode() {
        GameObject node = new GameObject("Node");
        node.transform.parent = transform;
        PathNode pNode = node.AddComponent<PathNode>();
        pNode.PathManager = this;
        return pNode;
    }

    public void RemoveNode(PathNode node) {
        if (controlPoints.Contains(node)) {
            controlPoints.Remove(node);
            RefreshNodes();
        }
    }

    public void SetSpeed(float speed) {
        _moveSpeed = speed;
    }

    /// <summary>
    /// Out-of-range indices clamp to the first or last node; an empty list gives null.
    /// </summary>
    public PathNode GetNode(int nodeIndex) {

        if (controlPoints != null && controlPoints.Count > 0) {
            // If the node dosent exist
            if (nodeIndex >= controlPoints.Count) {
                nodeIndex = controlPoints.Count - 1;
            } else if (nodeIndex < 0) {
                nodeIndex = 0;
            }

            //Get the wanted node
            return controlPoints[nodeIndex];
        }

        return null;
    }


    void FixedUpdate() {

        // Regenerating every step in edit mode keeps the sampled path in sync as nodes are moved.
        if (!Application.isPlaying) {
            //Generate in edit mode
            GeneratePath();
            return;
        }

        if (!_enabled) {
            return;
        }

        if (_running && _waitingTime <= 0) {
            // Dividing by the segment length makes speed world units per second. At speed 2,
            // multiplier 1, a 0.02 s step and dist 0.5, interPoint gains 0.08.
            float dist = (points[currentPoint] - points[currentPoint + _direction]).magnitude;
            interPoint += _moveSpeed * speeds[currentPoint] * Time.fixedDeltaTime / dist;

            if (interPoint > 1.0f) {
                currentPoint += _direction;

                int endIndex = _direction == 1 ? points.Length - 1 : 0;
                int endCPI = _direction == 1 ? controlPoints.Count - 1 : 0;
                // Reaching the end sample steps back one segment and pins interPoint at 1, so the
                // target rests on the last sample. Advancing then stops and the end node is
                // notified.
                if (currentPoint == endIndex) {
                    currentPoint -= _direction;

                    interPoint = 1.0f;
                    _running = false;
                    controlPoints[endCPI].Arrive();


                } else {
                    // Landing on a node's sample notifies that node and loads its wait; this works
                    // in either direction.
                    if (currentPoint % (_count + 1) == 0) {
                        PathNode node = controlPoints[currentPoint / (_count + 1)];
                        node.Arrive();


                        _waitingTime = node.WaitTime;
                    }

                    // Overshoot carries into the next segment, rescaled by length. For example,
                    // 1.2 over dist 0.5 with a next dist of 1.0 gives 0.1. A pending wait restarts
                    // exactly on the node instead.
                    if (_waitingTime <= 0) {
                        float dist2 = (points[currentPoint] - points[currentPoint + _direction]).magnitude;
                        interPoint = (interPoint - 1.0f) * dist / dist2;
                    } else {
                        interPoint = 0;
                    }
                }

            }
        }

        if (_waitingTime > 0) { _waitingTime -= Time.fixedDeltaTime; }

        // The target is recomputed even when not advancing, so the body keeps holding its place on
        // the path.
        _targetPosition = Vector3.Lerp(points[currentPoint], points[currentPoint + _direction], interPoint);
        Vector3 f = Vector3.Lerp(forwards[currentPoint], forwards[currentPoint + _direction], interPoint);
        Vector3 u = Vector3.Lerp(ups[currentPoint], ups[currentPoint + _direction], interPoint);
        _targetRotation = Quaternion.LookRotation(f, u);


        GetComponent<Rigidbody>().angularVelocity = Vector3.zero;
        // Velocity is proportional to the gap, so the body eases onto the target. A gap of 0.1
        // with _moveAcceleration 5 gives 0.5 units per second.
        GetComponent<Rigidbody>().velocity = (_targetPosition - transform.position) * _moveAcceleration;


        transform.rotation = Quaternion.Lerp(transform.rotation, _targetRotation, _lookAcceleration * Time.fixedDeltaTime);

        // The finished event fires once the body has settled on the target at the path end.
        if (!_running && (_targetPosition - transform.position).magnitude < 0.01f && Quaternion.Angle(transform.rotation, _targetRotation) < 0.1f) {
            if (EventFinishedPath != null) {
                EventFinishedPath();
            }
            // Clearing _enabled stops further steps, so the event fires once per playback.
            _enabled = false;
        }
    }

    [ContextMenu("GeneratePath")]
    public void GeneratePath() {
        // At least two nodes are needed for one segment; in edit mode this creates child nodes.
        while (controlPoints.Count < 2) {
            AddLast();
        }

        if (controlPoints.Count > 0) {
            points = Interpolate.NewCatmullRom(controlPoints.Select(c => c.transform).ToArray(), _count, false).ToArray();
            forwards = Interpolate.NewCatmullRom(controlPoints.Select(c => c.transform.forward).ToArray(), _count, false).ToArray();
            ups = Interpolate.NewCatmullRom(controlPoints.Select(c => c.transform.up).ToArray(), _count, false).ToArray();
        }

        // Three nodes with _count 7 give 8*2 + 1 = 17 samples. Each gap blends over 8 samples, and
        // the final sample takes the last node's multiplier directly.
        int length = (_count + 1) * (controlPoints.Count - 1) + 1;
        speeds = new float[length];
        for (int i = 0; i < controlPoints.Count - 1; i++) {
            for (int j = 0; j < _count + 1; j++) {
                float percent = (float)j / (_count + 1);
                speeds[i * (_count + 1) + j] = Mathf.Lerp(controlPoints[i].SpeedMultiplier, controlPoints[i + 1].SpeedMultiplier, percent);
            }
        }
        speeds[length - 1] = controlPoints[controlPoints.Count - 1].SpeedMultiplier;
    }
}
