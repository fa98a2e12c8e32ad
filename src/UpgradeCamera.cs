/*
 * Moves this object between named view points for tank parts and drives the main camera's view
 * matrix from it. Init fills a map from the first five children of a scene object named
 * ViewPositions, keyed by child name. SetPartView looks up the child named after the part and
 * starts a coroutine that eases this transform there with a curve. On each frame of that move, the
 * camera's world-to-camera matrix is rebuilt with the _camoffset offset. OnEnable advances the
 * stored part, forces the next selection to move, and animates the offset from zero to
 * _visualOffset. A server sync stops coroutines and clears the view positions, so the next
 * selection runs Init again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class UpgradeCamera : MonoBehaviour
{
    [SerializeField] private AnimationCurve _animationCurve;
    /// <summary>
    /// Duration in seconds of both the camera move and the offset animation.
    /// </summary>
    [SerializeField] private float _delta = 0.6f;

    private Transform _A;
    private Transform _B;

    private GameObject _viewPositions;
    private Dictionary<string, Transform> _partsPos;
    private TankData.PartName _currentUpgradeType;
    private bool _forceMove;

    /// <summary>
    /// Held so that starting a new move can stop the one in progress.
    /// </summary>
    private IEnumerator _moveCameraCoroutine;

    private void Init()
    {
        // Rebuilt on each call. It reads children 0–4, so ViewPositions needs at least five
        // children with distinct names, since Add rejects a duplicate key.
        _partsPos = new Dictionary<string, Transform>(5);
        var viewPositions = GameObject.Find("ViewPositions");
        if (viewPositions != null)
        {
            for (var i = 0; i < 5; i++)
            {
                _partsPos.Add(viewPositions.transform.GetChild(i).name, viewPositions.transform.GetChild(i));
            }

            // Set only after the map is filled; it marks the view points as found.
            _viewPositions = viewPositions;
        }
    }

    private void Awake()
    {
        App.ServerSyncDone += OnServerSync;
    }

    private void OnDestroy()
    {
        App.ServerSyncDone -= OnServerSync;
    }

    /// <summary>
    /// Clearing the view positions makes the next SetPartView call Init again.
    /// </summary>
    private void OnServerSync()
    {
        StopAllCoroutines();
        _viewPositions = null;
    }

    private void OnEnable()
    {
        Init();
        _A = Camera.main.transform; // PosA  //initial position
        Camera.main.ResetWorldToCameraMatrix();

        TankData.PartName[] partNames =
            (TankData.PartName[]) System.Enum.GetValues(typeof(TankData.PartName));

        // Advances the stored part by one, wrapping to the first value; _forceMove, set below,
        // makes the next SetPartView call always move the camera.
        for (var i = 0; i < partNames.Length; i++)
        {
            if (_currentUpgradeType == partNames[i])
            {
                _currentUpgradeType = partNames[(i + 1) % partNames.Length];
                break;
            }

        }

        _forceMove = true;
        StartCoroutine(ChangeVisualState(Vector3.zero, _visualOffset));
    }

    public void SetPartView(TankData.Item.BuyablePartUpgrade buyable, TankData.PartName partName)
    {
        if (!_viewPositions)
        {
            Init();
        }

        // Moves only when the view positions were found and the part really changed (or this is the
        // first selection since enabling), so repeated selection of the same part does not restart the move.
        if (_viewPositions && (_forceMove || _currentUpgradeType != partName))
        {
            _forceMove = false;
            _currentUpgradeType = partName;
            StartMovingCamera(_currentUpgradeType);
        }

    }

    private IEnumerator MoveCamera(Transform from, Transform to)
    {
        // Start and end poses are captured once, so the path does not change if the camera
        // transform moves during the animation.
        var initialPosition = from.position;
        var initialRotation = from.rotation;

        var targetPosition = to.position;
        var targetRotation = to.rotation;

        var startTime = Time.time;
        var endTime = Time.time + _delta;

        while (Time.time < endTime)
        {
            if (from != null && to != null && Camera.main != null)
            {
                // The curve input runs from 0 to 1. For example, with _delta 0.6, 0.3 s in
                // evaluates the curve at 0.5.
                var delta = _animationCurve.Evaluate((Time.time - startTime) / _delta);
                transform.position = Vector3.Lerp(initialPosition, targetPosition, delta);
                transform.rotation = Quaternion.Lerp(initialRotation, targetRotation, delta);

                Camera.main.ResetWorldToCameraMatrix();

                // Scaling z by -1 turns this transform's forward +z into the camera's view-space
                // -z forward, after _camoffset is applied.
                var mat = Matrix4x4.TRS(_camoffset, Quaternion.identity, new Vector3(1, 1, -1));
                Camera.main.worldToCameraMatrix = mat * transform.worldToLocalMatrix;
            }

            yield return null;
        }

        _A = to;
    }

    private IEnumerator ChangeVisualState(Vector3 _from, Vector3 _to)
    {
        float deltaT = _delta;
        float timer = 0f;
        // The linear curve spans 0 to deltaT, so elapsed seconds map directly to a 0–1 blend.
        AnimationCurve curve = AnimationCurve.Linear(0, 0, deltaT, 1);

        while (timer < deltaT)
        {
            timer += Time.deltaTime;
            _camoffset = Vector3.Lerp(_from, _to, curve.Evaluate(timer));
            yield return null;
        }


        _visualOffset = _to;
    }

    private void StartMovingCamera(TankData.PartName partName)
    {
        _A = Camera.main.transform; //PosA initial position
        Transform pos = null;

        // If no child matches the part's name, _B is null and the move only waits out its
        // duration.
        _partsPos.TryGetValue(partName.ToString(), out pos);  //PosB of required upgrade

        _B = pos;

        // Only one move runs at a time; a new selection replaces the previous one.
        if (_moveCameraCoroutine != null)
        {
            StopCoroutine(_moveCameraCoroutine);
        }
        _moveCameraCoroutine = MoveCamera(_A, _B);
        StartCoroutine(_moveCameraCoroutine);
    }
}
