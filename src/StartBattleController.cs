/*
 * Drives the online battle menu from a match request to the network manager connecting to a room.
 * The solo, spectator, party and tournament entry points start coroutines that ask the metagame
 * server for a room, retry up to three times and download a missing map scene bundle. The solo and
 * tournament searches then call Play, which points the network manager at the returned host and
 * port. Party and clan war starts pushed by the server arrive through App events subscribed in
 * Awake. _playMode and _retryAfterSync carry a solo request across a server resync so
 * CheckNeedRetry can repeat it, and every search shares _scenesDownloadTask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AssetSystem;
using Framework;
using GameScreen;
using HandlerResponses;
using SimpleJson;
using BRIBEVEL.Modules;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Defines the states of the GUI in the Online battle menu
/// </summary>
public class StartBattleController : MonoBehaviour
{
    /// <summary>
    /// Specially needed to verify if the user is bot or not when he tries to play a battle
    /// </summary>
    [SerializeField]
    private BotDetectorController _botDetector;

    /// <summary>
    /// Called when an error happens while starting a battle
    /// </summary>
    [SerializeField]
    private UnityEvent _error;

    /// <summary>
    /// The next window we have to show after the match is found and the game is ready to download a scene
    /// </summary>
    [SerializeField]
    private UIScreen _levelSelect;

    /// <summary>
    /// Connecting to server window
    /// </summary>
    [SerializeField]
    private JoinMatchWindow _connectingWindow;

    /// <summary>
    /// Page to show when we are doing the offline battle
    /// </summary>
    [SerializeField]
    private PlayData _offlineBattle;

    /// <summary>
    /// Cached from App.NetworkManager in Awake; nearly every method reads it, so calling them
    /// before Awake would hit a null reference.
    /// </summary>
    private TankNetworkManager _networkManager;

    /// <summary>
    /// Set only when FindMatchTask stops on a version mismatch; CheckNeedRetry reads it and clears
    /// it once the resync finishes.
    /// </summary>
    private bool _retryAfterSync = false;
    /// <summary>
    /// Last requested mode, kept so a replay after a resync or after bot verification repeats the
    /// same request.
    /// </summary>
    private CurrentPlayingModes.PlayingMode _playMode;
    /// <summary>
    /// The one scene download this component holds; starting a new one disposes the old one, and
    /// CancelDownloadMap disposes it and clears it.
    /// </summary>
    private AssetManager.BundlesLoadTask _scenesDownloadTask;

    /// <summary>
    /// Each subscription here has a matching unsubscribe in OnDestroy; adding one without the other
    /// would leave App calling into a destroyed component.
    /// </summary>
    private void Awake()
    {
        _networkManager = App.NetworkManager;

        _networkManager.ConnectToServerResultEvent += ConnectToServerResult;
        App.ServerSyncDone += CheckNeedRetry;
        App.PartyStartBattle += StartPartyBattle;
        App.SyncBattleStart += StartSyncBattle;
    }

    /// <summary>
    /// Runs on App.ServerSyncDone. It replays the stored request only when a mismatch asked for it.
    /// It picks spectator or normal play from the network manager's SpectatorMode flag, which
    /// OnSpectatorMode and OnFindMatch set before starting a search.
    /// </summary>
    private void CheckNeedRetry()
    {
        if (_retryAfterSync)
        {
            if (_networkManager.SpectatorMode)
            {
                OnSpectatorMode(_playMode);
            }
            else
            {
                OnFindMatch(_playMode);
            }
        }
        // Cleared in every case so a later, unrelated resync does not replay an old request.
        _retryAfterSync = false;
    }
    
    void Update()
    {
        // Releasing F3 starts a server, the same as calling StartServer.
        if (Input.GetKeyUp(KeyCode.F3))
        {
            StartServer();
        }
    }

    /// <summary>
    /// Only failures react: the error event fires and the numeric error code is sent to analytics
    /// as text.
    /// </summary>
    private void ConnectToServerResult(bool success, short errorCode)
    {
        if (!success)
        {
            _error.Invoke();
            Analytics.StartMatchError(errorCode.ToString());
        }
    }


    /// <summary>
    /// Shows the Level Select or starts a tutorial if there is no Tutorial done
    /// </summary>
    public void OpenLevelSelect()
    {
        // Players who have not done the tutorial are sent into it instead of the level list.
        if (!App.UserProfile.TutorialDone)
        {
            StartTutorialInternal();
        }
        else
        {
            // Looked up on each call rather than cached.
            var gameScreen = GameObject.FindObjectOfType<ScreenManager>();
            
            //IF WE ARE IN SYNC CLAN WAR CONTROL GO DIRECTLY TO LOBBY
            if (App.ClanWar != null && App.ClanWar.IsInBattleLobby)
            {
                gameScreen.ShowScreen(gameScreen.SyncBattleLobbyScreen);
            }
            else
            {
                gameScreen.ShowScreen(_levelSelect);
            }
        }
    }

    /// <summary>
    /// Both tutorial helpers start an offline client on a fixed match id, so no matchmaking request
    /// is made.
    /// </summary>
    private void StartTutorialInternal()
    {
        _networkManager.StartOfflineClient(new TankNetwork.MatchInfo(new UniqueId("50c09edd-9a7d-b4ff-4948-45db7d222118")));
    }
    private void StartBattleTutorialInternal()
    {
        _networkManager.StartOfflineClient(new TankNetwork.MatchInfo(new UniqueId("226457bf-2759-446a-b89d-76d10ac1fd55")));
    }

    /// <summary>
    /// Starts the tutorial when user pushes the button. Disabling the button is a bit better 
    /// </summary>
    public void StartTutorial()
    {
        if (!App.UserProfile.TutorialDone)
        {
            StartTutorialInternal();
        }
    }

    /// <summary>
    /// When a serve starts, we want the device to turn the volume off, even with the screen off.
    /// You can start the server with F3
    /// </summary>
    public void StartServer()
    {
        // If the network manager cannot start a server the application quits. Otherwise audio is
        // muted and stays muted until Play sets the volume back to 1.
        if (!_networkManager.StartServer())
        {
            Application.Quit();
        }
        AudioListener.volume = 0;
    }

    /// <summary>
    /// When we find a match, we try to connect to a room (proxy)
    /// </summary>
    public void OnFindMatch(CurrentPlayingModes.PlayingMode data)
    {
        // Players who have not finished the tutorial are routed to it instead of matchmaking.
        if (App.UserProfile.TutorialDone)
        {
            // Cleared here because CheckNeedRetry picks its replay path from this flag.
            _networkManager.SpectatorMode = false;
            //When we play our first battle we will start the tutorial battle
            if (App.UserProfile.Stats.Battles == 0)
            {
                // A player with zero recorded battles plays the offline battle in _offlineBattle
                // rather than searching online.
                _networkManager.StartOfflineClient(new TankNetwork.MatchInfo(_offlineBattle.UniqueId));
            }
            else
            {
                //We try to find match normally like if we had played battles before.
                this.StartTask(FindMatchTask(data));
                // Passes the chosen map's id to LevelListWindow, or the mode id when no map was
                // picked.
                LevelListWindow.SetMapPlayedKey(data?.PlayData != null ? data.PlayData.UniqueId : data.ModeData.UniqueId);
            }
        }
        else
        {
            StartTutorialInternal();
        }
    }

    /// <summary>
    /// Runs the same search as OnFindMatch, but with SpectatorMode on and without the tutorial or
    /// first-battle checks.
    /// </summary>
    public void OnSpectatorMode(CurrentPlayingModes.PlayingMode data)
    {
        _networkManager.SpectatorMode = true;
        this.StartTask(FindMatchTask(data));
    }

    /// <summary>
    /// Loops while the metagame connection holds and tries remain. Each pass requests a room for
    /// the mode and the optional map. A mismatch schedules a resync and a replay, and a bot flag
    /// hands off to the bot detector. Any other failure costs one try, and a valid room either
    /// starts a scene download or connects. Example: three failed passes take tries from 3 to 0, so
    /// the loop ends with error true and the error event fires.
    /// </summary>
    private IEnumerator FindMatchTask(CurrentPlayingModes.PlayingMode data)
    {
        Analytics.FindMatch();
        // Cleared at the start so only a mismatch in this search can trigger a replay.
        _retryAfterSync = false;
        _playMode = data;
        var tries = 3;

        var error = false;
        while (App.IsMetagameConnected && tries > 0)
        {
            var findMatchTask = App.FindMatch(data.ModeData.UniqueId,
                data?.PlayData != null ? data.PlayData.MapSceneId : UniqueId.Empty);
            yield return findMatchTask;

            // A faulted task has no usable Result, so the checks below test IsFaulted before
            // reading Result.Error.
            error = findMatchTask.IsFaulted || !findMatchTask.Result.IsValid;
            if (error)
            {
                // A mismatch is not counted as an error: the server is resynced, and
                // CheckNeedRetry replays this request when App.ServerSyncDone fires.
                if (!findMatchTask.IsFaulted && findMatchTask.Result.Error.IsMismatch())
                {
                    _retryAfterSync = true;
                    error = false;
                    
                    App.ResyncServer();
                    break;
                }

                // A bot flag also clears the error and lets the bot detector decide what follows.
                // On success it reruns OnFindMatch with the stored mode; on failure it goes back
                // one screen.
                if (!findMatchTask.IsFaulted && findMatchTask.Result.Error.HasCustomError(HandlerErrorCode.BotFlag))
                {
                    error = false;
                    
                    _botDetector.VerifyPlayer(() =>
                    {
                        OnFindMatch(_playMode);
                    }, () =>
                    {
                        Utils.FindTypeTag<ScreenManager>().Back();
                    });
                    break;
                }
                Analytics.FindMatchRetry();
                tries--;

                // Waits between one and two seconds before the next try, since Random.value lies
                // between 0 and 1.
                yield return new WaitForSeconds(1 + UnityEngine.Random.value);
            }
            else
            {
                // A room was found: after a one-second pause the connecting window is told the
                // map, and the matching PlayData is looked up by mode id and map id.
                yield return new WaitForSeconds(1);
                _connectingWindow.ChosenMap = findMatchTask.Result.MapId;
                PlayData playData = App.NetworkManager.PlayDatas.FirstOrDefault(x =>
                    x.ModeId == findMatchTask.Result.ModeId &&
                    x.MapSceneId == findMatchTask.Result.MapId);
                // If the scene bundle is missing, it is downloaded here and the loop goes round
                // again. The next pass requests a fresh room, finds the scene present and
                // connects.
                var downloadNeeded = !AssetManager.AreAssetIdsAvailable(playData.SceneToDownload);
                if (downloadNeeded)
                {
                    _connectingWindow.DownloadNeeded();
                    // Disposes any earlier download still held before replacing it.
                    _scenesDownloadTask?.Dispose();
                    _scenesDownloadTask = AssetManager.LoadBundlesTask(new[] { playData.SceneToDownload });
                    // Progress is reported once per frame until the bundle task finishes.
                    while (!_scenesDownloadTask.IsFinished)
                    {
                        _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadedBytes,
                            _scenesDownloadTask.DownloadSize);
                        yield return null;
                    }
                    if (_scenesDownloadTask.IsFaulted)
                    {
                        Debug.LogWarning(_scenesDownloadTask.Exception);
                        // A failed download ends the coroutine without raising the error event or
                        // connecting.
                        yield break;
                    }
                    // Reports the full size as downloaded once the task has finished.
                    _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadSize,
                        _scenesDownloadTask.DownloadSize);
                    // Resetting tries gives the request after the download the full three
                    // attempts.
                    tries = 3;
                    _connectingWindow.DownloadFinished();
                }
                else
                {
                    // Connecting waits until the connecting window reports that its sorting is
                    // finished.
                    while (!_connectingWindow.FinishedSorting)
                    {
                         yield return null;
                    }
                    // Setting tries to 0 ends the loop after this pass, so Play runs once.
                    tries = 0;
                    Analytics.MatchFound(playData.UniqueId, 0);
                    // Zero party members marks this as a solo connection; StartPartyBattle sets
                    // the real count for parties.
                    _networkManager.PartyMembers = 0;
                    Play(findMatchTask.Result);
                }
            }
        }

        // error is true only when the last pass failed for a reason other than a mismatch or a bot
        // flag. That covers running out of tries and losing the metagame connection right after a
        // failed pass.
        if (error)
        {
            Analytics.FindMatchError(0);
            _error.Invoke();
        }
    }

    /// <summary>
    /// Party battle has been started by the server
    /// </summary>
    public void FindPartyMatchNow(CurrentPlayingModes.PlayingMode data)
    {
        Analytics.StartedPartyBattle();
        this.StartTask(FindPartyMatchTask(data));
    }

    /// <summary>
    /// Follows the same retry and download pattern as FindMatchTask, but the loop also stops once
    /// CurrentParty becomes null, which StartPartyBattle does after connecting. A valid reply here
    /// does not connect by itself; connecting happens when App raises PartyStartBattle. A mismatch
    /// resyncs and goes back a screen without scheduling a replay.
    /// </summary>
    private IEnumerator FindPartyMatchTask(CurrentPlayingModes.PlayingMode data)
    {
        if (App.UserProfile.CurrentParty!= null)
        {
            Analytics.FindMatch(App.UserProfile.CurrentParty.members.Count);
        }
        _playMode = data;
        var tries = 3;

        var error = false;
        while (App.IsMetagameConnected && tries > 0 && App.UserProfile.CurrentParty != null)
        {
            Debug.Log("FindPartyMatchTask");
            var findMatchTask = App.FindPartyMatch(App.UserProfile.CurrentParty.party, App.UserProfile.ClanId); 
            yield return findMatchTask;

            error = findMatchTask.IsFaulted || !findMatchTask.Result.IsValid;
            if (error)
            {
                
                if (!findMatchTask.IsFaulted && findMatchTask.Result.Error.IsMismatch())
                {
                    error = false;
                    App.ResyncServer();
                    var screenManager = Utils.FindTypeTag<ScreenManager>();
                    screenManager.Back();

                    break;
                }
                Analytics.FindMatchRetry();
                tries--;
                yield return new WaitForSeconds(1 + UnityEngine.Random.value);
            }
            else
            {
                yield return new WaitForSeconds(1);
                _connectingWindow.ChosenMap = findMatchTask.Result.MapId;
                PlayData playData = App.NetworkManager.PlayDatas.FirstOrDefault(x =>
                    x.ModeId == findMatchTask.Result.ModeId &&
                    x.MapSceneId == findMatchTask.Result.MapId);
                var downloadNeeded = !AssetManager.AreAssetIdsAvailable(playData.SceneToDownload);
                if (downloadNeeded)
                {
                    _connectingWindow.DownloadNeeded();
                    _scenesDownloadTask?.Dispose();
                    _scenesDownloadTask = AssetManager.LoadBundlesTask(new[] { playData.SceneToDownload });
                    while (!_scenesDownloadTask.IsFinished)
                    {
                        _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadedBytes,
                            _scenesDownloadTask.DownloadSize);
                        yield return null;
                    }
                    if (_scenesDownloadTask.IsFaulted)
                    {
                        Debug.LogWarning(_scenesDownloadTask.Exception);
                        yield break;
                    }
                    _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadSize,
                        _scenesDownloadTask.DownloadSize);
                    var screenManager = Utils.FindTypeTag<ScreenManager>();
                    // After a download the screen goes back. Since tries is not reset, the loop
                    // requests again with whatever tries remain.
                    screenManager.Back();
                }
                else
                {
                    while (!_connectingWindow.FinishedSorting)
                    {
                         yield return null;
                    }
                    // Ends the loop, and analytics records the party size.
                    tries = 0;
                    Analytics.MatchFound(playData.UniqueId, App.UserProfile.CurrentParty.members.Count);
                }
            }
        }

        if (error)
        {
            if (App.UserProfile.CurrentParty != null)
            {
                Analytics.FindMatchError(App.UserProfile.CurrentParty.members.Count);
            }
            _error.Invoke();
        }
    }

    /// <summary>
    /// TORNEO!
    /// </summary>
    public void FindTournamentMatchNow(UniqueId tournament)
    {
        this.StartTask(FindTournamentMatchTask(tournament));
    }

    /// <summary>
    /// Follows the solo search pattern for a tournament id and sends the tournament details to
    /// analytics. A mismatch resyncs and goes back a screen. After a download the screen also goes
    /// back while the loop requests again.
    /// </summary>
    private IEnumerator FindTournamentMatchTask(UniqueId tournament)
    {
        Analytics.FindMatch(0, App.Tournaments.Get(tournament));
        var tries = 3; 

        var error = false;
        while (App.IsMetagameConnected && tries > 0)
        {
            var findMatchTask = App.FindTournamentMatch(tournament);
            yield return findMatchTask;

            error = findMatchTask.IsFaulted || !findMatchTask.Result.IsValid;
            if (error)
            {
                
                if (!findMatchTask.IsFaulted && findMatchTask.Result.Error.IsMismatch())
                {
                    error = false;
                    App.ResyncServer();
                    var screenManager = Utils.FindTypeTag<ScreenManager>();
                    screenManager.Back();

                    break;
                }
                Analytics.FindMatchRetry();
                tries--;
                yield return new WaitForSeconds(1 + UnityEngine.Random.value);
            }
            else
            {
                yield return new WaitForSeconds(1);
                _connectingWindow.ChosenMap = findMatchTask.Result.MapId;
                // Matches on both the mode and the map the server chose.
                PlayData playData = App.NetworkManager.PlayDatas.FirstOrDefault(x =>
                    x.Mode.UniqueId == findMatchTask.Result.ModeId &&
                    x.MapSceneId == findMatchTask.Result.MapId);
                var downloadNeeded = !AssetManager.AreAssetIdsAvailable(playData.SceneToDownload);
                if (downloadNeeded)
                {
                    _connectingWindow.DownloadNeeded();
                    _scenesDownloadTask?.Dispose();
                    _scenesDownloadTask = AssetManager.LoadBundlesTask(new[] { playData.SceneToDownload });
                    while (!_scenesDownloadTask.IsFinished)
                    {
                        _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadedBytes,
                            _scenesDownloadTask.DownloadSize);
                        yield return null;
                    }
                    if (_scenesDownloadTask.IsFaulted)
                    {
                        Debug.LogWarning(_scenesDownloadTask.Exception);
                        yield break;
                    }
                    _connectingWindow.UpdateProgress(_scenesDownloadTask.DownloadSize,
                        _scenesDownloadTask.DownloadSize);
                    var screenManager = Utils.FindTypeTag<ScreenManager>();
                    screenManager.Back();
                }
                else
                {
                    while (!_connectingWindow.FinishedSorting)
                    {
                         yield return null;
                    }
                    tries = 0;
                    // Falls back to UniqueId.Empty when no PlayData matched.
                    Analytics.MatchFound(playData != null ? playData.UniqueId : UniqueId.Empty, 0, App.Tournaments.Get(tournament));
                    Analytics.StartedTournamentBattle(App.Tournaments.Get(tournament), 
                        App.UserProfile.Tournaments.tournaments.Find(x =>
                            x.tournamentId == tournament));
                    Play(findMatchTask.Result);
                }
            }
        }

        if (error)
        {
            if (App.UserProfile.CurrentParty != null)
            {
                Analytics.FindMatchError(0, App.Tournaments.Get(tournament));
            }
            _error.Invoke();
        }
    }

    /// <summary>
    /// Goes back a screen and stops every coroutine started on this component. It then disposes the
    /// shared download and clears it, so a later search does not dispose it again.
    /// </summary>
    public void CancelDownloadMap()
    {
        var screenManager = Utils.FindTypeTag<ScreenManager>();
        screenManager.Back();
        StopAllCoroutines();
        if (_scenesDownloadTask != null)
        {
            _scenesDownloadTask.Dispose();
            _scenesDownloadTask = null;
        }
    }

    void OnDestroy()
    {
        _networkManager.ConnectToServerResultEvent -= ConnectToServerResult;
        App.ServerSyncDone -= CheckNeedRetry;
        App.PartyStartBattle -= StartPartyBattle;
        App.SyncBattleStart -= StartSyncBattle;
    }

    /// <summary>
    /// Set the network info with the room info
    /// </summary>
    /// <param name="hostInfo">Info with the room (proxy).</param>
    private void Play(MetagameHandlerClient.NetworkHostInfo hostInfo)
    {
        // Restores the audio that StartServer mutes, points the network manager at the room's host
        // and port and starts the client. The mode, map and http fields of hostInfo are not read
        // here.
        AudioListener.volume = 1;
        _networkManager.networkAddress = hostInfo.Host;
        _networkManager.networkPort = hostInfo.Port;
        _networkManager.StartClient();
        Debug.Log("Connecting to room at " + hostInfo.Host + ":" + hostInfo.Port);
    }
    /// <summary>
    /// Play the specified adress.
    /// </summary>
    /// <param name="addr">Adress in the form ip:port:httpPort.</param>
    public void Play(string addr)
    {
        // Empty entries are dropped, so "host::9" gives two parts and 9 becomes the port, not the
        // http port.
        string[] args = addr.Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);
        string ip = null;
        int port = 0;
        int httpPort = 0;
        // Example: "host:abc" sets ip to "host" and port to 7777, because abc does not parse, and
        // leaves httpPort at 0. An empty string leaves ip null and port 0.
        if (args.Length > 0)
        {
            ip = args[0];
            if (args.Length > 1)
            {
                if (!Int32.TryParse(args[1], out port))
                    port = 7777;
            }
            if (args.Length > 2)
            {
                if (!Int32.TryParse(args[2], out httpPort))
                    httpPort = 20000;
            }
        }
        // The ip fills both host fields, and the mode and map ids are empty.
        Play(new MetagameHandlerClient.NetworkHostInfo(ip, port, UniqueId.Empty, UniqueId.Empty, ip, httpPort, false));
    }

    private void StartPartyBattle(JsonObject json)
    {
        var screenManager = Utils.FindTypeTag<ScreenManager>();
        // The "action" object carries the party id and the room.
        var battleJson = json["action"].DeserializeObject<StartPartyBattlejson>();

        // Ignores starts for any party other than the one in the profile.
        if (App.UserProfile.CurrentParty != null && App.UserProfile.CurrentParty.party == battleJson.party)
        {
            screenManager.AppendWindow(_connectingWindow);
            _networkManager.PartyMembers = App.UserProfile.CurrentParty.members.Count;
            Play(new MetagameHandlerClient.NetworkHostInfo(battleJson.room.host, battleJson.room.port, battleJson.room.mapId, battleJson.room.modeId, null, 0, false));
            // Clearing the party also stops FindPartyMatchTask at its next loop check.
            App.UserProfile.CurrentParty = null;
        }
    }
    
    /// <summary>
    /// Shape of the party start payload; its field names are matched to the JSON keys when
    /// deserializing.
    /// </summary>
    public class StartPartyBattlejson
    {
        public UniqueId party;
        public Room room;
        public class Room
        {
            public string host;
            public int port;
            public UniqueId mapId;
            public UniqueId modeId;
            public int httpPort;
        }
    }

    //CLAN WAR
    private void StartSyncBattle(JsonObject json)
    {
        // Clan war battles start after a five-second countdown.
        StartCoroutine(StartBattleInSeconds(5, json));
    }
    
    /// <summary>
    /// The do-while always runs at least once. With seconds at 5, App is told 5, 4, 3, 2 and 1,
    /// each followed by a one-second wait; then the payload is read and the client connects. A
    /// start value of 0 still reports 0 once.
    /// </summary>
    private IEnumerator StartBattleInSeconds(int seconds, JsonObject json)
    {
        
        do
        {
            App.CallSyncBattleStartInSeconds(seconds);
            seconds -= 1;

            yield return new WaitForSeconds(1);
        } while (seconds > 0);
        
        var screenManager = Utils.FindTypeTag<ScreenManager>();
        var syncBattleJson = json["action"].DeserializeObject<StartSyncBattlejson>();
        
        screenManager.AppendWindow(_connectingWindow);
        Play(new MetagameHandlerClient.NetworkHostInfo(syncBattleJson.room.host, syncBattleJson.room.port, syncBattleJson.room.mapId, syncBattleJson.room.modeId, null, 0, false));
    }
    
    public class StartSyncBattlejson
    {
        public StartSyncBattlejson.Room room;
        public class Room
        {
            public string host;
            public int port;
            public UniqueId mapId;
            public UniqueId modeId;
            public int httpPort;
        }
    }

    /// <summary>
    /// Shows the connecting window, then connects to an "ip:port:httpPort" string through Play.
    /// </summary>
    private void BattleReconnect(string addr)
    {
        var screenManager = Utils.FindTypeTag<ScreenManager>();
        screenManager.AppendWindow(_connectingWindow);
        Play(addr);
    }
}
