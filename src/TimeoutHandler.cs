/*
 * Raises a UnityEvent when the app returns from pause after more than _timeOut seconds (5 by
 * default) in the background, measured by wall-clock time.
 */
using UnityEngine;
using System;
using UnityEngine.Events;

[Serializable]
public class TimeoutEvent : UnityEvent { }

public class TimeoutHandler : MonoBehaviour
{
    [SerializeField]
    private TimeoutEvent _timedOut = null;

    [SerializeField]
    private float _timeOut = 5;

    /// <summary>
    /// DateTime.MaxValue marks "no pause recorded". A resume without a prior pause gives a negative
    /// elapsed time, so no event fires.
    /// </summary>
    private DateTime _pausedTime = DateTime.MaxValue;

    void Start ()
    {
        _pausedTime = DateTime.MaxValue;
	}

    void OnApplicationPause(bool pause)
    {
        if (pause)
        {
            _pausedTime = DateTime.Now;
        }
        else
        {
            if ((DateTime.Now - _pausedTime).TotalSeconds > _timeOut)
            {
                _timedOut.Invoke();
            }
            _pausedTime = DateTime.MaxValue;
        }
    }
}
