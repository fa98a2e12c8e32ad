using System.Collections.Generic;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Match clock and scoreboard. The server counts the time down, keeps the players' scores ranked
/// and, when the time is up, sends the final score (BattleFinished) and ends the match. Clients
/// get the remaining seconds and the team scores through state sync and show them on the HUD.
/// Offline (SimulateNetwork) the same object plays both parts.
/// </summary>
public class GameStatus : NetworkBehaviour
{
    /// <summary>
    /// One player's line of the final score.
    /// </summary>
    public class FinalPlayerScore : MessageBase, TankNetworkManager.IBattleRankable
    {
        public short PlayerId;
        public int kills;
        public int deaths;
        public int score;
        public int shotsFired;
        public int shotsHit;
        public int distanceDriven;
        public bool hasFirstKill;

        public FinalPlayerScore() {}

        public FinalPlayerScore(short playerId, int kills, int deaths, int score, int shotsFired, int shotsHit, int distanceDriven, bool hasFirstKill)
        {
            PlayerId = playerId;
            this.kills = kills;
            this.deaths = deaths;
            this.score = score;
            this.shotsFired = shotsFired;
            this.shotsHit = shotsHit;
            this.distanceDriven = distanceDriven;
            this.hasFirstKill = hasFirstKill;
        }

        int TankNetworkManager.IBattleRankable.Score { get { return score; } }
        int TankNetworkManager.IBattleRankable.Kills { get { return kills; } }
        int TankNetworkManager.IBattleRankable.Deaths { get { return deaths; } }

        public override void Deserialize(NetworkReader reader)
        {
            PlayerId = reader.ReadInt16();
            kills = reader.ReadInt32();
            deaths = reader.ReadInt32();
            score = reader.ReadInt32();
            shotsFired = reader.ReadInt32();
            shotsHit = reader.ReadInt32();
            distanceDriven = reader.ReadInt32();
            hasFirstKill = reader.ReadBoolean();
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(kills);
            writer.Write(deaths);
            writer.Write(score);
            writer.Write(shotsFired);
            writer.Write(shotsHit);
            writer.Write(distanceDriven);
            writer.Write(hasFirstKill);
        }
    }

    /// <summary>
    /// Team scores and the ranked player scores, best first.
    /// </summary>
    public class FinalScore : MessageBase
    {
        public int teamA;
        public int teamB;
        public int teamC;
        public int teamD;
        public NetworkMessageList<FinalPlayerScore> finalScores = new NetworkMessageList<FinalPlayerScore>();

        public FinalScore() {}

        public FinalScore(int teamA, int teamB, int teamC, int teamD, NetworkMessageList<FinalPlayerScore> finalScores)
        {
            this.teamA = teamA;
            this.teamB = teamB;
            this.teamC = teamC;
            this.teamD = teamD;
            this.finalScores = finalScores;
        }

        public override void Deserialize(NetworkReader reader)
        {
            teamA = reader.ReadInt32();
            teamB = reader.ReadInt32();
            teamC = reader.ReadInt32();
            teamD = reader.ReadInt32();
            finalScores.Deserialize(reader);
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(teamA);
            writer.Write(teamB);
            writer.Write(teamC);
            writer.Write(teamD);
            finalScores.Serialize(writer);
        }
    }

    private readonly List<FinalPlayerScore> _scores = new List<FinalPlayerScore>();
    private GameRulesInfo _gameRules;
    private float _gameTime;
    private bool _running;
    private bool _simulated;
    private int _teamA;
    private int _teamB;
    private GameHud _gameHud;

    public List<FinalPlayerScore> Scores { get { return _scores; } }

    /// <summary>
    /// Seconds left. Values above the match length are the wait before the start.
    /// </summary>
    public float GameTime
    {
        get { return _gameTime; }
        set
        {
            _gameTime = value;
            SetDirtyBit(1);
        }
    }

    /// <summary>
    /// Server side: starts the clock for a match with these rules.
    /// </summary>
    public void SetupGame(GameRulesInfo gameRules)
    {
        _gameRules = gameRules;
        _scores.Clear();
        _teamA = 0;
        _teamB = 0;
        _running = true;
        GameTime = gameRules.TimeSeconds + gameRules.WaitTimeSeconds;
    }

    /// <summary>
    /// Offline matches have no clients: the HUD is fed here and the match ends locally.
    /// </summary>
    public void SimulateNetwork()
    {
        _simulated = true;
    }

    public void ResetStatus(GameRulesInfo gameRules)
    {
        _gameRules = gameRules;
        _running = false;
        _scores.Clear();
        _teamA = 0;
        _teamB = 0;
        GameTime = gameRules != null ? gameRules.TimeSeconds + gameRules.WaitTimeSeconds : 0;
    }

    /// <summary>
    /// Client side: takes the final ranking the server sent.
    /// </summary>
    public void UpdateScores(NetworkMessageList<FinalPlayerScore> finalScores)
    {
        _scores.Clear();
        for (var i = 0; i < finalScores.Count; i++)
        {
            _scores.Add(finalScores[i]);
        }
    }

    /// <summary>
    /// Ranks the tanks in play from their profiles.
    /// </summary>
    public void SyncScoresList()
    {
        _scores.Clear();
        foreach (var client in App.NetworkManager.SpawnedOnServer.Values)
        {
            if (client != null && client.isValid)
            {
                var profile = client.UserProfile;
                _scores.Add(new FinalPlayerScore(profile.PlayerId, profile.Kills, profile.Deaths, profile.Score, profile.ShotsFired, profile.ShotsHit, Mathf.RoundToInt(client.TankController.DistanceDriven), profile.HasFirstKill));
            }
        }
        Rank(_scores);
    }

    /// <summary>
    /// One-life modes rank every player that took part, also those who died or left, from the
    /// stats controller.
    /// </summary>
    public void SyncScoresListOneLife()
    {
        var statsController = App.NetworkManager.StatsController;
        if (statsController == null || statsController.PlayerList == null)
        {
            SyncScoresList();
            return;
        }
        _scores.Clear();
        foreach (var player in statsController.PlayerList)
        {
            var profile = player.userProfile;
            _scores.Add(new FinalPlayerScore(player.tankControllerStats.userId, profile.Kills, profile.Deaths, profile.Score, profile.ShotsFired, profile.ShotsHit, Mathf.RoundToInt(player.tankControllerStats.distanceDriven), profile.HasFirstKill));
        }
        Rank(_scores);
    }

    /// <summary>
    /// Best first: higher score, then more kills, then fewer deaths.
    /// </summary>
    private static void Rank<T>(List<T> scores) where T : TankNetworkManager.IBattleRankable
    {
        scores.Sort((x, y) => {
            if (x.Score != y.Score)
                return y.Score.CompareTo(x.Score);
            if (x.Kills != y.Kills)
                return y.Kills.CompareTo(x.Kills);
            return x.Deaths.CompareTo(y.Deaths);
        });
    }

    private FinalScore BuildFinalScore(Dictionary<GameTeam, int> teamScores)
    {
        var list = new NetworkMessageList<FinalPlayerScore>();
        foreach (var score in _scores)
        {
            list.Add(score);
        }
        int teamA, teamB, teamC, teamD;
        teamScores.TryGetValue(GameTeam.A, out teamA);
        teamScores.TryGetValue(GameTeam.B, out teamB);
        teamScores.TryGetValue(GameTeam.C, out teamC);
        teamScores.TryGetValue(GameTeam.D, out teamD);
        return new FinalScore(teamA, teamB, teamC, teamD, list);
    }

    private void Update()
    {
        if (!_running)
            return;

        var seconds = Mathf.CeilToInt(_gameTime);
        _gameTime = Mathf.Max(0f, _gameTime - Time.deltaTime);
        var teamScores = App.NetworkManager.TeamScores;
        int teamA, teamB;
        teamScores.TryGetValue(GameTeam.A, out teamA);
        teamScores.TryGetValue(GameTeam.B, out teamB);
        if (seconds != Mathf.CeilToInt(_gameTime) || teamA != _teamA || teamB != _teamB)
        {
            _teamA = teamA;
            _teamB = teamB;
            SetDirtyBit(1);
            if (_simulated)
                ShowOnHud();
        }

        if (_gameTime <= 0f)
        {
            _running = false;
            EndMatch();
        }
    }

    private void EndMatch()
    {
        if (_gameRules != null && !_gameRules.CanRespawn)
            SyncScoresListOneLife();
        else
            SyncScoresList();

        var networkManager = App.NetworkManager;
        var finalScore = BuildFinalScore(networkManager.TeamScores);
        if (_simulated)
        {
            networkManager.NotifyTimeout(false, finalScore);
        }
        else
        {
            NetworkServer.SendToAll(TankNetworkManager.BattleFinished, finalScore);
            networkManager.NotifyTimeout(true, finalScore);
        }
    }

    private void ShowOnHud()
    {
        if (_gameHud == null)
            _gameHud = Utils.FindTypeTag<GameHud>();
        if (_gameHud == null)
            return;
        _gameHud.UpdateGameTime(Mathf.CeilToInt(_gameTime));
        if (App.NetworkManager.GameRules != null && App.NetworkManager.GameRules.isTeams)
            _gameHud.UpdateTeamsScore(_teamA, _teamB);
    }

    public override bool OnSerialize(NetworkWriter writer, bool initialState)
    {
        writer.Write(_gameTime);
        writer.Write(_teamA);
        writer.Write(_teamB);
        return true;
    }

    /// <summary>
    /// Clients copy the team scores into the network manager, which reports them at the end.
    /// </summary>
    public override void OnDeserialize(NetworkReader reader, bool initialState)
    {
        _gameTime = reader.ReadSingle();
        _teamA = reader.ReadInt32();
        _teamB = reader.ReadInt32();
        var teamScores = App.NetworkManager.TeamScores;
        if (teamScores != null)
        {
            teamScores[GameTeam.A] = _teamA;
            teamScores[GameTeam.B] = _teamB;
        }
        if (App.NetworkManager.GameRules != null)
            ShowOnHud();
    }
}
