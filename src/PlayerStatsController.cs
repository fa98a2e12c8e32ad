/*
 * Keeps a server-side list of per-player match stats copied from the network manager's spawned
 * clients, and decides game over for LastManStanding and HardcoreDeathMatch. After Init, every
 * Update re-syncs the list and drops departed bots and living players. In HardcoreDeathMatch it
 * also sets each team's server score to its number of living players. deathOrder is both a
 * player's placement and an alive marker: 10 means still alive, and PlayerDied hands out 1, 2 and
 * so on, skipping 10. Game over is signalled by writing GameStatus.GameTime.
 */
using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;

public class PlayerStatsController : MonoBehaviour {

    public class PlayerStats {
        public class TankControllerStats {
            public float distanceDriven;
            public int nKills;
            public int nCombos;
            public int nOneShotKills;
            public int nRevenge;

            public int nSoftPacks;
            public int nHardPacks;
            public int nScorePack;
            public int nGasPack;
            public int nFixPacks;
            public int nFireRatePacks;
            public int nFirePowerPacks;

            public int nDropsTotal { get { return nSoftPacks + nHardPacks + nScorePack + nGasPack + nFixPacks + nFireRatePacks + nFirePowerPacks; } }

            public int MaxComboMultiplier;
            public GameTeam Team;
            public bool isAlive;
            public short userId;
            public int tier;
        }

        public NetworkUserProfile userProfile;
        public bool isBot;
        public PlayerStats.TankControllerStats tankControllerStats;
        public UniqueId UserId;
        public UniqueId UserPublicId;
        public bool shouldNotify;
        /// <summary>
        /// 10 marks a living player. PlayerDied replaces it on death with a value that is never 10.
        /// </summary>
        public int deathOrder = 10;
    }

    private List<PlayerStats> _playersList;
    public List<PlayerStats> PlayerList { get { return _playersList; } }
    /// <summary>
    /// Running death count, handed out as the next death's order.
    /// </summary>
    private int deathOrder;

    private TankNetworkManager _networkManager;
    private bool _isServer; 

    public void Init() {
        // Only Init turns on the per-frame sync; before it runs, Update does nothing.
        _isServer = true;
        _playersList = new List<PlayerStats>();
        deathOrder = 0;
        _networkManager = App.NetworkManager;
        SyncPlayers();
    }

    private void Update() {
        if (_isServer) {
            SyncPlayers();
        }
    }
    private void SyncPlayers() {
        foreach (TankNetworkManager.Client client in _networkManager.SpawnedOnServer.Values) {
            if (client.isValid) {
                // Matched by the tank controller's UserId. A record is created the first time a
                // valid client is seen and kept afterwards.
                PlayerStats stats = _playersList.Find(x => x.tankControllerStats.userId == client.TankController.UserId);

                if (stats == null) {
                    stats = new PlayerStats();
                    stats.tankControllerStats = new PlayerStats.TankControllerStats();

                    //NO STATS EXIST OF THIS PLAYER
                    _playersList.Add(stats);
                }

                stats.isBot                                = client.IsBot;
                stats.userProfile                          = client.UserProfile;
                stats.tankControllerStats.distanceDriven   = client.TankController.DistanceDriven;
                stats.tankControllerStats.isAlive          = client.TankController.IsAlive;
                stats.tankControllerStats.MaxComboMultiplier = client.TankController.MaxComboMultiplier;
                stats.tankControllerStats.nCombos = client.TankController.nCombos;
                stats.tankControllerStats.nFirePowerPacks = client.TankController.nFirePowerPacks;
                stats.tankControllerStats.nFireRatePacks = client.TankController.nFireRatePacks;
                stats.tankControllerStats.nFixPacks = client.TankController.nFixPacks;
                stats.tankControllerStats.nHardPacks = client.TankController.nHardPacks;
                stats.tankControllerStats.nKills = client.TankController.nKills;
                stats.tankControllerStats.nOneShotKills = client.TankController.nOneShotKills;
                stats.tankControllerStats.nRevenge = client.TankController.nRevenge;
                stats.tankControllerStats.nScorePack = client.TankController.nScorePack;
                stats.tankControllerStats.nSoftPacks = client.TankController.nSoftPacks;
                stats.tankControllerStats.Team = client.TankController.Team;
                stats.tankControllerStats.tier = client.TankController.Tank.Tier;
                stats.tankControllerStats.userId = client.TankController.UserId;
                stats.UserId = client.UserId;
                stats.UserPublicId = client.UserPublicId;
            }
        }

        // A record is removed when no spawned client has its PlayerId and the player is a bot or
        // still alive. A human who already died stays listed and keeps their death order.
        int nRemoved = _playersList.RemoveAll(ps => _networkManager.SpawnedOnServer.Values.Any(kv => kv.UserProfile.PlayerId == ps.userProfile.PlayerId) == false && (ps.isBot || ps.tankControllerStats.isAlive));
        // A removal that leaves a decisive state ends the match immediately by zeroing the game
        // time.
        if (nRemoved > 0 && CheckGameOver()) {
            GameStatus gameStatus = Utils.FindTypeTag<GameStatus>();
            gameStatus.GameTime = 0;
        }

        if (_networkManager.GameRules.Mode == GameMode.HardcoreDeathMatch) {
            int serverScoreA = _networkManager.TeamScores[GameTeam.A];
            int serverScoreB = _networkManager.TeamScores[GameTeam.B];
            // Counts living players per team, and the score is moved by the difference. Example:
            // server score 3 with 2 alive gives diff -1, leaving the score at 2.
            int countA = _playersList.Count(x => x.deathOrder == 10 && x.tankControllerStats.Team == GameTeam.A);
            int countB = _playersList.Count(x => x.deathOrder == 10 && x.tankControllerStats.Team == GameTeam.B);
            if (serverScoreA != countA) {
                int diff = countA - serverScoreA;
                _networkManager.UpdateServerTeamScore(GameMode.HardcoreDeathMatch, GameTeam.A, diff);
            }
            if (serverScoreB != countB) {
                int diff = countB - serverScoreB;
                _networkManager.UpdateServerTeamScore(GameMode.HardcoreDeathMatch, GameTeam.B, diff);
            }
        }
    }

    public void PlayerDied(TankNetworkManager.Client client) {
        this.deathOrder++;
        // Skipping 10 keeps the alive marker unused by the dead: the ninth death gets 9, the tenth
        // gets 11 and the eleventh gets 12.
        if (this.deathOrder == 10) {
            this.deathOrder++;
        }

        PlayerStats stats = _playersList.Find(x => x.tankControllerStats.userId == client.TankController.UserId);
        if (stats != null) {
            stats.deathOrder = this.deathOrder;
        }

        bool gameOver = false;
        if (_networkManager.GameRules.Mode == GameMode.LastManStanding) {
            // LastManStanding ends when exactly one living player remains.
            gameOver = _playersList.Count(x => x.deathOrder == 10) == 1;
        } else if (_networkManager.GameRules.Mode == GameMode.HardcoreDeathMatch) {
            // HardcoreDeathMatch ends when the dying player's team has no one alive.
            gameOver = _playersList.Count(x => x.deathOrder == 10 && x.tankControllerStats.Team == client.TankController.Team) == 0;
        }
        if (gameOver) {
            GameStatus gameStatus = Utils.FindTypeTag<GameStatus>();
            // A decisive death sets the remaining game time to 5.
            gameStatus.GameTime = 5;
        }
    }

    /// <summary>
    /// Uses the same rules as PlayerDied, but checks both teams because there is no dying player
    /// whose team could be used.
    /// </summary>
    private bool CheckGameOver() {
        bool gameOver = false;
        if (_networkManager.GameRules.Mode == GameMode.LastManStanding) {
            gameOver = _playersList.Count(x => x.deathOrder == 10) == 1;
        } else if (_networkManager.GameRules.Mode == GameMode.HardcoreDeathMatch) {
            gameOver = _playersList.Count(x => x.deathOrder == 10 && x.tankControllerStats.Team == GameTeam.A) == 0 ||
                        _playersList.Count(x => x.deathOrder == 10 && x.tankControllerStats.Team == GameTeam.B) == 0;
        }
        return gameOver;
    }
}
