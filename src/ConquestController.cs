using System.Collections.Generic;
using TankNetwork;
using UnityEngine;

/// <summary>
/// Conquest zone: a circle on the ground around this object, its radius half the X scale. A team
/// holds the zone while only its living tanks are inside it; the server adds points to the
/// holding team's score for every second it holds it. Clients work out the holder the same way
/// from the synced tank positions.
/// </summary>
public class ConquestController : MonoBehaviour
{
    [SerializeField]
    private float _scoreInterval = 1f;
    [SerializeField]
    private int _pointsPerInterval = 1;

    private TankNetworkManager _networkManager;
    private bool _isServer;
    private float _elapsed;

    public GameTeam ScoringTeam { get; private set; }

    public void InitServer(TankNetworkManager networkManager)
    {
        _networkManager = networkManager;
        _isServer = true;
        _elapsed = 0f;
        ScoringTeam = GameTeam.None;
    }

    public void InitClient(TankNetworkManager networkManager)
    {
        _networkManager = networkManager;
        _isServer = false;
        ScoringTeam = GameTeam.None;
    }

    private void Update()
    {
        if (_networkManager == null)
            return;

        ScoringTeam = HoldingTeam(Tanks());

        if (_isServer)
        {
            _elapsed += Time.deltaTime;
            while (_elapsed >= _scoreInterval)
            {
                _elapsed -= _scoreInterval;
                if (ScoringTeam != GameTeam.None)
                    _networkManager.UpdateServerTeamScore(GameMode.Conquest, ScoringTeam, _pointsPerInterval);
            }
        }
    }

    private IEnumerable<TankController> Tanks()
    {
        if (_isServer)
        {
            foreach (var client in _networkManager.SpawnedOnServer.Values)
            {
                if (client != null && client.isValid)
                    yield return client.TankController;
            }
        }
        else if (_networkManager.SpawnedOnClient != null)
        {
            foreach (var tank in _networkManager.SpawnedOnClient)
            {
                if (tank)
                    yield return tank;
            }
        }
    }

    /// <summary>
    /// The team whose living tanks are alone in the zone; None when it is empty or contested.
    /// </summary>
    private GameTeam HoldingTeam(IEnumerable<TankController> tanks)
    {
        var center = transform.position;
        var radius = transform.localScale.x * 0.5f;
        var holder = GameTeam.None;
        foreach (var tank in tanks)
        {
            if (!tank.IsAlive || tank.Team == GameTeam.None)
                continue;
            var offset = tank.transform.position - center;
            offset.y = 0f;
            if (offset.sqrMagnitude > radius * radius)
                continue;
            if (holder == GameTeam.None)
                holder = tank.Team;
            else if (holder != tank.Team)
                return GameTeam.None;
        }
        return holder;
    }
}
