/*
 * Moves a UI image along a path of nodes. Init places the image, stores the nodes and starts
 * RunNodes. RunNodes fades the image in over 80% of the first node's flight time, then moves
 * toward each node in turn and raises DiamondArrivedEvent at each one. It fades the image out over
 * 50% of the last node's time and raises DiamondEndRouteEvent when the path is done.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System;

namespace PiggyBank.DiamondAnim
{    
    /// <summary>
    /// One leg of the path: the anchored position to reach and the seconds the move takes.
    /// </summary>
    public struct PathNode
    {
        public Vector2 Target;
        public float FlightTime;
        public float RotationSpeed;
        public PathNode(Vector2 target, float flightTime, float rotationSpeed)
        {
            this.Target = target;
            this.FlightTime = flightTime;
            this.RotationSpeed = rotationSpeed;
        }
    }

    [Serializable]
    public class DiamondArrived : UnityEngine.Events.UnityEvent {}

    [Serializable]
    public class DiamondEndRoute : UnityEngine.Events.UnityEvent {}

    public class FallingDiamond : MonoBehaviour
    {
        [SerializeField]private Image _image;
        [SerializeField]private RectTransform _rectTransform;
        [SerializeField]private DiamondArrived DiamondArrivedEvent;
        [SerializeField]private DiamondEndRoute DiamondEndRouteEvent;

        private PathNode[] _nodes;

        private int _nodeIndex = 0;
        private PathNode? _node = null;

        private float _totalFlighTime;
        private float _totalTime;
        private bool _init;

        public void Init(Vector2 initialPosition, params PathNode[] targets)
        {
            _rectTransform.anchoredPosition = initialPosition;
            _init = true;
            _nodes = targets;
            // Init needs at least one node, since it reads _nodes[0] directly.
            _node = _nodes[0];
            _nodeIndex = 0;

            foreach (PathNode target in targets)
                _totalFlighTime = target.FlightTime;

            StartCoroutine(RunNodes());
        }
        
        IEnumerator RunNodes()
        {
            if (_init && _node != null)
            {
                // The fades run as separate coroutines, alongside the movement.
                FadeIn(_nodes[0].FlightTime, .8f);
                for (int i = 0; i < _nodes.Length; i++)
                {
                    _node = _nodes[i];
                    if (i == _nodes.Length - 1)
                    {
                        FadeOut(_nodes[i].FlightTime, .5f);
                    }
                    // Yielding an IEnumerator runs Run as a nested coroutine to completion before
                    // the next node.
                    yield return Run();
                }

                _init = false;
                _totalTime = 0;

                DiamondEndRouteEvent.Invoke();
            }
        }

        IEnumerator Run()
        {
            float time = 0.0f;
            while (time < _node.Value.FlightTime)
            {
                float alpha = time / _node.Value.FlightTime;
                // Lerps from the current position rather than the start, so each frame closes a
                // growing fraction of the remaining distance; for example, at alpha 0.5 it covers
                // half of what is left. The position is not snapped to Target when the loop exits.
                _rectTransform.anchoredPosition = Vector2.Lerp(_rectTransform.anchoredPosition, _node.Value.Target, alpha);
                yield return null;
                time += Time.deltaTime;
            }
            DiamondArrivedEvent.Invoke();
        }

        void FadeOut(float flightTime, float percentageToTransparent)
        {
            StartCoroutine(Fade(0, flightTime, percentageToTransparent));
        }

        void FadeIn(float flightTime, float percentageToOpaque)
        {
            StartCoroutine(Fade(1, flightTime, percentageToOpaque));
        }

        IEnumerator Fade(int end, float initialFlighTime, float percentageToOpaque)
        {
            // For example, end 1 gives begin 0; with a flight time of 1 s and 0.8, the fade lasts
            // 0.8 s.
            float begin = 1 - end;
            float targetTime = initialFlighTime * percentageToOpaque;

            Color c = _image.color;
            c.a = begin;
            _image.color = c;

            float time = 0.0f;
            while (time < targetTime)
            {
                float alpha = time / targetTime;
                c.a = Mathf.Lerp(begin, end, alpha);
                _image.color = c;
                yield return null;
                time += Time.deltaTime;
            }
            // Sets the alpha exactly to end, because the loop stops just short of it.
            c.a = end;
            _image.color = c;
        }
    }
}
