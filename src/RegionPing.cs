/*
 * Measures a region's latency as an update-driven task by pinging hosts in list order until one
 * host answers enough times. When a ping fails, the task moves on to the next host and drops that
 * host's earlier results. After the requested number of successful pings to one host, their
 * average becomes Time and Success is set. If every host fails, the task ends with Time still at
 * double.MaxValue and Success false.
 */
using Framework;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class RegionPing : IUpdatableTask
{
    Ping _ping;

    List<string> _hostnames;
    string _usedHostname;
    List<int> _measurements;
    uint _nMeasures;

    public RegionPing(string region, List<string> hostnames, uint nMeasures = 5)
    {
        Time = double.MaxValue;
        IsDone = false;

        // Invalid input leaves the task unregistered and not done, with Time at double.MaxValue.
        if(hostnames == null || hostnames.Count == 0 || nMeasures == 0 || region == null)
        {
            Debug.LogError("[RegionPing] Invalid parameters for region " + region);
            return;
        }

        _hostnames = new List<string>(hostnames);
        _nMeasures = nMeasures;
        _measurements = new List<int>();
        Region = region;

        // http://answers.unity3d.com/questions/361275/cant-run-coroutine-from-constructor-any-alternativ.html
        TaskUpdater.Register(this);
    }

    public double Time { get; private set; }
    public bool IsDone { get; private set; }
    public string Region { get; private set; }
    public bool Success { get; private set; }

    private void EvaluatePing()
    {
        var measures = _measurements;
        Time = measures.Average();
    }

    /// <summary>
    /// Starts a fresh Ping on the next host and clears the measurements so that hosts are never
    /// averaged together; with no hosts left, it marks the task done.
    /// </summary>
    private bool UseNextHost()
    {
        if(_hostnames.Count == 0)
        {
            IsDone = true;
            return false;
        }
        else
        {
            _usedHostname = _hostnames[0];
            _ping = new Ping(_usedHostname);
            _hostnames.RemoveAt(0);
            _measurements.Clear();

            return true;
        }
    }

    public void Update()
    {
        if(IsDone) return;

        // The first update only starts the first host's ping.
        if(_ping == null)
        {
            UseNextHost();
            return;
        }

        if(_ping.isDone)
        {
            if(_ping.time == -1)
            {
                Debug.Log(string.Format("[RegionPing] Host {0} for region {1} failed, using next", _usedHostname, Region));
                UseNextHost();
                return;
            }

            _measurements.Add(_ping.time);
            if(_measurements.Count >= _nMeasures)
            {
                EvaluatePing();
                Success = true;
                IsDone = true;
            }
            else
            {
                _ping = new Ping(_usedHostname);
            }
        }
    }

    public bool IsDisposed
    {
        get { return IsDone; }
    }
}
