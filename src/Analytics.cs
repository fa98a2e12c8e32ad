/*
 * Turns match, store, clan, tutorial, chest and session activity into named analytics events. Each
 * event is a string-keyed parameter dictionary passed to the module logger's LogEvent, and most
 * values are read live from App.UserProfile. Match events are built by merging the dictionaries
 * returned by the shared helpers PlayerBattleInfo and PlayersInBattleInfo. Soft and hard currency
 * changes go through CurrencyVariation, which first runs IsCh: it compares each balance change
 * against a previous balance stored in PlayerPrefs and against the soft and hard ranges that
 * MetagameInjected builds from game data. UserInitialized seeds those stored balances, and until
 * MetagameInjected runs, the ranges accept any change.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BRIBEVEL.Modules;
using UnityEngine;
using static Store;

public class Analytics
{
	/// <summary>
	/// Inclusive bounds for an acceptable soft-currency balance change, read by CheckChCurrency. It
	/// starts as Maxed, so every change passes until MetagameInjected replaces it with bounds
	/// computed from leagues, packs, upgrades, customizations, tanks and store packs.
	/// </summary>
	private static Range _softCurrencyRange = Range.Maxed;
	/// <summary>
	/// Hard-currency counterpart of _softCurrencyRange. It is also Maxed until MetagameInjected
	/// runs, and it is checked whenever CurrencyVariation is called with Store.Currency.Hard.
	/// </summary>
	private static Range _hardCurrencyRange = Range.Maxed;

	/// <summary>
	/// Registers PublicId and Nickname as header modifiers on the module logger, then passes the
	/// private userId to AnalyticsEventX.Init. The header modifiers are set before the
	/// AnalyticsEventX call.
	/// </summary>
	public static void Init(UniqueId userId, UniqueId userPublicId, string nickName)
	{
		BRIBEVEL.Modules.Analytics.SetHeaderModifier("PublicId", userPublicId.ToString());
		BRIBEVEL.Modules.Analytics.SetHeaderModifier("Nickname", nickName);

		AnalyticsEventX.Init(userId);
	}

	/// <summary>
	/// Logs a parameterless event whose name contains a colon, passing unique as false.
	/// </summary>
	public static void RemoteNotificationsAccepted()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("ApplePopupPush:Yes", null, false);
	}

	/// <summary>
	/// The error text is sent as given. A null error is stored as a null value under the Error key,
	/// because Dictionary.Add accepts null values.
	/// </summary>
	public static void RemoteNotificationsRegistrationError(string error)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Error", error);
		BRIBEVEL.Modules.Analytics.LogEvent("RemoteNotificationsRegistrationError", eventParams, false);
	}

	public static void RemoteNotificationTokenSent()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("RemoteNotificationTokenSent", null, false);
	}

	/// <summary>
	/// Records which notification arrived, reading only the "id" entry of the payload and ignoring
	/// every other key.
	/// </summary>
	public static void RemoteNotificationReceived(IDictionary userInfo)
	{
		var eventParams = new Dictionary<string, object>();
		// A null userInfo still logs the event, with an empty parameter set. A payload that lacks
		// "id" logs the string "None" in place of an id.
		if (userInfo != null)
			eventParams.Add("Id", userInfo.Contains("id") ? userInfo["id"] : "None");
		BRIBEVEL.Modules.Analytics.LogEvent("RemoteNotificationReceived", eventParams, false);
	}

	/// <summary>
	/// Logs a matchmaking request with its party size and challenge name, where "none" stands for
	/// no tournament. A parallel tutorial event may follow.
	/// </summary>
	public static void FindMatch(int partyMembers = 0, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object> ();
		eventParams.Add ("PartyMembers", partyMembers);
		eventParams.Add ("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent ("FindMatch", eventParams, false);
		// The tutorial variant is logged only while Stats.Battles is still zero, and it is sent
		// with unique: true, unlike the main event.
		if (App.UserProfile.Stats.Battles == 0)
			BRIBEVEL.Modules.Analytics.LogEvent ("TutorialFindMatch", null, unique: true);
	}

	/// <summary>
	/// Same shape as FindMatch, plus the map id, and with its own tutorial variant that is gated on
	/// zero battles.
	/// </summary>
	public static void MatchFound(UniqueId map, int partyMembers = 0, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object> ();
		eventParams.Add ("Map", map);
		eventParams.Add ("PartyMembers", partyMembers);
		eventParams.Add ("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent ("MatchFound", eventParams, false);
		if (App.UserProfile.Stats.Battles == 0)
			BRIBEVEL.Modules.Analytics.LogEvent ("TutorialMatchFound", null, unique: true);
	}

	/// <summary>
	/// Failure counterpart of FindMatch. It carries identical parameters and also logs a
	/// zero-battle tutorial variant.
	/// </summary>
	public static void FindMatchError(int partyMembers = 0, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object> ();
		eventParams.Add ("PartyMembers", partyMembers);
		eventParams.Add ("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent ("FindMatchError", eventParams, false);
		if (App.UserProfile.Stats.Battles == 0)
			BRIBEVEL.Modules.Analytics.LogEvent ("TutorialFindMatchError", null, unique: true);
	}

	/// <summary>
	/// Logs a retry with no parameters through the shorter LogEvent overload. The tutorial variant
	/// is gated on zero battles, like the other matchmaking events.
	/// </summary>
	public static void FindMatchRetry()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("FindMatchRetry");
		if (App.UserProfile.Stats.Battles == 0)
			BRIBEVEL.Modules.Analytics.LogEvent("TutorialFindMatchRetry", null, unique: true);
	}

	/// <summary>
	/// Builds the richest match event: ping, user and tank info, battle id and mode, ranking,
	/// level, player counts, map, server region, deck and party. It reads the global profile
	/// throughout.
	/// </summary>
	public static void MatchStart(int ping, TankNetwork.MatchInfo matchInfo, int playingPlayers, TankNetwork.GameMode mode, int partyMembers, TournamentData tournamentData = null)
	{
		// AddUserInfo dereferences EquippedTank without checking it, so when no tank is equipped
		// the method returns here and no MatchStart event is logged at all.
		if (App.UserProfile.EquippedTank == null)
		{
			return;
		}
		
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Ping", ping);
		eventParams.Add("UserId", App.UserProfile.PublicId);
		AddUserInfo(eventParams, App.UserProfile);

		eventParams.Add("BattleId", matchInfo.BattleId);
		eventParams.Add("BattleMode", GameModeToString(mode));
		eventParams.Add("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add("PlayerLevel", App.UserProfile.PlayerLevel.Level);

		// Example: playingPlayers 1 gives NewBattle true and NumTotal 0, while playingPlayers 4
		// gives NewBattle false and NumTotal 3.
		eventParams.Add("NewBattle", playingPlayers == 1);
		eventParams.Add("NumTotal", playingPlayers - 1);
		eventParams.Add("Map", matchInfo.playDataId);
		// A null ServerRegion is reported as "default" rather than omitted.
		eventParams.Add("ServerRegion", App.ServerRegion == null ? "default" : App.ServerRegion.Region);

		// The deck string joins non-null slots with "-" as name_amount, where the amount is the
		// inventory count of that card. Example: two cards give "Shield_3-Boost_1". Null slots are
		// skipped without leaving an empty segment, and a deck with no cards yields an empty
		// string.
		var userDeck = string.Empty;
		for (var i = 0; i < App.UserProfile.BattleDeck.Count; i++)
		{
			if (App.UserProfile.BattleDeck[i] == null)
				continue;

			if (!string.IsNullOrEmpty(userDeck))
				userDeck += "-";
			userDeck += App.UserProfile.BattleDeck[i].name + "_" + App.UserProfile.Inventory.GetAmount(App.UserProfile.BattleDeck[i].CreateItem());
		}

		eventParams.Add("UserDeck", userDeck);
		eventParams.Add("PartyMembers", partyMembers);
		eventParams.Add("Challenge", tournamentData == null ? "none" : tournamentData.name);

		BRIBEVEL.Modules.Analytics.LogEvent("MatchStart", eventParams);
	}

	/// <summary>
	/// Adds tank, pattern, decal, tier and upgrade keys. The names come from the profile argument,
	/// but MaxTankTier and CurrentTankTier are read from App.UserProfile. EquippedTank must be
	/// non-null, while a missing pattern or decal becomes "none".
	/// </summary>
	static void AddUserInfo(Dictionary<string, object> eventParams, User.LocalProfile profile)
	{
		eventParams.Add("tank", profile.EquippedTank.Name);
		eventParams.Add("pattern", profile.EquippedPattern != null ? profile.EquippedPattern.Name : "none");
		eventParams.Add("decal", profile.EquippedDecal != null ? profile.EquippedDecal.Name : "none");
		eventParams.Add("MaxTankTier", App.UserProfile.MaxTankTier);
		eventParams.Add("CurrentTankTier", App.UserProfile.EquippedTank.Tier);

		// The part upgrade levels are joined with colons in a fixed order,
		// Muzzle:Turret:Track:Chassis:Engine. Example: "2:1:0:3:1". Consumers depend on this
		// position order.
		var upgrades = new System.Text.StringBuilder();
		upgrades.Append(profile.EquippedTank.PartsUpgrades.Muzzle);
		upgrades.Append(":");
		upgrades.Append(profile.EquippedTank.PartsUpgrades.Turret);
		upgrades.Append(":");
		upgrades.Append(profile.EquippedTank.PartsUpgrades.Track);
		upgrades.Append(":");
		upgrades.Append(profile.EquippedTank.PartsUpgrades.Chassis);
		upgrades.Append(":");
		upgrades.Append(profile.EquippedTank.PartsUpgrades.Engine);

		eventParams.Add("upgrades", upgrades.ToString());
	}

	/// <summary>
	/// Logs a start failure with only the error text. No user or battle context is attached.
	/// </summary>
	public static void StartMatchError(string error)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Error", error);
		BRIBEVEL.Modules.Analytics.LogEvent("StartMatchError", eventParams, false);
	}

	/// <summary>
	/// Periodic in-battle snapshot. It combines battle id, Jandaias, the player's battle stats,
	/// player counts, StepTime, party size and challenge.
	/// </summary>
	public static void MatchHistory(bool isTeams, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int timeStep, int partyMembers, int nJandaias, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("BattleId", matchInfo.BattleId);
		eventParams.Add("Jandaias", nJandaias);

		// ToDictionary throws ArgumentException on a repeated key, so the helpers' keys must
		// differ from keys already added here. Each Concat creates a new dictionary, which the
		// later Add calls then write into.
		eventParams = eventParams.Concat(PlayerBattleInfo(tc)).ToDictionary(x => x.Key, x => x.Value);
		eventParams = eventParams.Concat(PlayersInBattleInfo(isTeams, teamA, teamB)).ToDictionary(x => x.Key, x => x.Value);

		eventParams.Add("StepTime", timeStep);
		eventParams.Add("PartyMembers", partyMembers);
		eventParams.Add("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchHistory", eventParams, false);
	}

	/// <summary>
	/// Adds RankingPoints and PlayerLevel itself and merges only PlayersInBattleInfo. Also merging
	/// PlayerBattleInfo would repeat those two keys and make ToDictionary throw.
	/// </summary>
	public static void MatchEnd(bool isTeams, int teamA, int teamB, TankNetwork.MatchInfo matchInfo, TankNetwork.GameMode mode, int partyMembers, int nJandaias, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("BattleId", matchInfo.BattleId);
		eventParams.Add("BattleMode", GameModeToString(mode));
		eventParams.Add("Map", matchInfo.playDataId);
		eventParams.Add("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add("PlayerLevel", App.UserProfile.PlayerLevel.Level);
		eventParams.Add("Jandaias", nJandaias);

		eventParams = eventParams.Concat(PlayersInBattleInfo(isTeams, teamA, teamB)).ToDictionary(x => x.Key, x => x.Value);
		eventParams.Add("PartyMembers", partyMembers);
		eventParams.Add("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchEnd", eventParams, false);
	}

	/// <summary>
	/// Logs an early exit with the player's stats, the player counts and the elapsed match time.
	/// </summary>
	public static void LeaveGame(bool isTeams, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, TankNetwork.GameMode mode, bool connected, int gameTime, int partyMembers, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("BattleId", matchInfo.BattleId);
		eventParams.Add("BattleMode", GameModeToString(mode));
		eventParams.Add("Map", matchInfo.playDataId);

		eventParams = eventParams.Concat(PlayerBattleInfo(tc)).ToDictionary(x => x.Key, x => x.Value);
		eventParams = eventParams.Concat(PlayersInBattleInfo(isTeams, teamA, teamB)).ToDictionary(x => x.Key, x => x.Value);
		
		eventParams.Add("MatchTime", gameTime);
		// The connected flag picks the reason: true gives "giveup" and false gives "disconnect".
		eventParams.Add("Reason", connected ? "giveup" : "disconnect");
		eventParams.Add("PartyMembers", partyMembers);
		eventParams.Add("Challenge", tournamentData == null ? "none" : tournamentData.name);
		BRIBEVEL.Modules.Analytics.LogEvent("LeaveGame", eventParams, false);
	}

	public static void WhatsNewForcedDisplay()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("WhatsNewForcedDisplay");
	}

	public static void OnClientDisconnect()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("OnClientDisconnect");
	}

	public static void OnClientError()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("OnClientError");
	}

	public static void ConnectionTimeout()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("ConnectionTimeout");
	}

	/// <summary>
	/// Records a request for clan suggestions and whether it came through the tutorial.
	/// </summary>
	public static void GetClansSuggestion(bool viaTutorial)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("ViaTutorial", viaTutorial);
		BRIBEVEL.Modules.Analytics.LogEvent("GetClansSuggestion", eventParams, false);
	}

	/// <summary>
	/// Logs the joined clan's name and public id. The clan argument must be non-null.
	/// </summary>
	public static void JoinedClan(PlayerClanData.PlayerClan clan)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Name", clan.name);
		eventParams.Add("Id", clan.publicId);
		BRIBEVEL.Modules.Analytics.LogEvent("JoinedClan", eventParams, false);
	}

	public static void LeftClan()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("LeftClan");
	}

	/// <summary>
	/// All nine team, conquest and CTF result methods build their parameters with MatchResultTeam
	/// and differ only in the event name they log. The CTF methods log names spelled "Ctf".
	/// </summary>
	public static void MatchResultTeamsVictory(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultTeamsVictory", eventParams, false);
	}

	public static void MatchResultTeamsLost(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultTeamsLost", eventParams, false);
	}

	public static void MatchResultTeamsDraw(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultTeamsDraw", eventParams, false);
	}

	public static void MatchResultConquestVictory(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultConquestVictory", eventParams, false);
	}

	public static void MatchResultConquestLost(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultConquestLost", eventParams, false);
	}

	public static void MatchResultConquestDraw(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultConquestDraw", eventParams, false);
	}

	public static void MatchResultCTFVictory(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultCtfVictory", eventParams, false);
	}

	public static void MatchResultCTFLost(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultCtfLost", eventParams, false);
	}

	public static void MatchResultCTFDraw(int teamAScore, int teamBScore, int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = MatchResultTeam(teamA, teamB, tc, matchInfo, rewardSoft, gainedChest);
		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultCtfDraw", eventParams, false);
	}

	/// <summary>
	/// FFA result. It merges the player's battle info and adds the total player count, the soft
	/// reward, the won chest and challenge data.
	/// </summary>
	public static void MatchResultFFA(int totalPlayers, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest, TournamentData tournamentData = null)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("BattleId", matchInfo.BattleId);

		eventParams = eventParams.Concat(PlayerBattleInfo(tc)).ToDictionary(x => x.Key, x => x.Value);
		eventParams.Add("NumTotal", totalPlayers);
		eventParams.Add("RewardSoft", rewardSoft);
		var winChest = "none";
		// A chest name is reported only when a chest was gained, a slot is empty and GetLastChest
		// returns one. Every other case keeps "none".
		if (gainedChest && App.UserProfile.ChestSlots.HasEmptySlot)
		{
			ChestData chest = App.UserProfile.GetLastChest();
			if (chest != null)
				winChest = chest.name;
		}
		eventParams.Add("WinChest", winChest);
		eventParams.Add("Challenge", tournamentData == null ? "none" : tournamentData.name);
		// ChallengeBattleWin is true only when the match belongs to a tournament and a chest was
		// gained.
		eventParams.Add("ChallengeBattleWin", tournamentData != null && gainedChest);

		BRIBEVEL.Modules.Analytics.LogEvent("MatchResultFFA", eventParams, false);
	}

	/// <summary>
	/// NumTotal is always teamA plus teamB. Allies and enemies are split only for team modes.
	/// Example: isTeams false with 5 and 0 gives NumTotal 5, NumAllies 0 and NumEnemies 0.
	/// </summary>
	private static Dictionary<string, object> PlayersInBattleInfo(bool isTeams, int teamA, int teamB)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("NumTotal", teamA + teamB);
		if (!isTeams)
		{
			eventParams.Add("NumAllies", 0);
			eventParams.Add("NumEnemies", 0);
		}
		else
		{
			eventParams.Add("NumAllies", teamA);
			eventParams.Add("NumEnemies", teamB);
		}
		return eventParams;
	}

	/// <summary>
	/// Collects the local player's battle stats, collected resources, hit directions, cosmetics,
	/// deck and used cards. Callers merge the result into their own event dictionaries.
	/// </summary>
	private static Dictionary<string, object> PlayerBattleInfo(TankController tc)
	{
		var eventParams = new Dictionary<string, object>();
		// The controller is tested with Unity's object-to-bool conversion, so a null or destroyed
		// controller returns an empty dictionary. The caller's merged event then simply lacks
		// these keys.
		if (!tc)
			return eventParams;
		eventParams.Add("BattleScore", tc.UserProfile.Score);
		eventParams.Add("BattleKills", tc.UserProfile.Kills);
		eventParams.Add("BattleDeaths", tc.UserProfile.Deaths);
		// Collected soft currency is the pack count times the league's soft drop, scaled by
		// BattleRewardMultiplier for VIP users and rounded. Example: 3 packs × 20 = 60, and with a
		// multiplier of 1.5 the result is 90.
		int currentSoft = tc.nSoftPacks * App.UserProfile.League.RewardDropSoft;

		if (App.UserProfile.HasVip)
		{
			currentSoft = Mathf.RoundToInt(
				currentSoft * (App.UserProfile.HasVip ? App.UserProfileData.BattleRewardMultiplier : 1f)
			);
		}

		eventParams.Add("CollectSoft", currentSoft);
		// Hard, energy and score collections are each the pack count times the matching league
		// drop, with no VIP scaling.
		eventParams.Add("CollectHard", tc.nHardPacks * App.UserProfile.League.RewardDropHard);
		eventParams.Add("CollectEnergy", tc.nGasPack * App.UserProfile.League.RewardDropGas);
		eventParams.Add("CollectScore", tc.nScorePack * App.UserProfile.League.RewardDropScore);
		eventParams.Add("PlayerLeague", App.UserProfile.League.UniqueId);
		eventParams.Add("PlayerLevel", App.UserProfile.PlayerLevel.Level);
		eventParams.Add("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add("FrontHits", tc.FrontHits);
		eventParams.Add("BackHits", tc.BackHits);
		eventParams.Add("SideHits", tc.SideHits);
		// Missing cosmetics are logged as UniqueId.Empty rather than a string, unlike AddUserInfo,
		// which uses "none".
		eventParams.Add("Decal", tc.UserProfile.EquippedDecal != null ? tc.UserProfile.EquippedDecal.Data.UniqueId : UniqueId.Empty);
		eventParams.Add("Pattern", tc.UserProfile.EquippedPattern != null ? tc.UserProfile.EquippedPattern.Data.UniqueId : UniqueId.Empty);

		// userDeck starts as "none" and BattleDeck may be null here. Each non-null slot appends
		// "-name_amount", so a one-card deck gives "none-Shield_3".
		var userDeck = "none";
		if (App.UserProfile.BattleDeck != null)
		{
			for (var i = 0; i < App.UserProfile.BattleDeck.Count; i++)
			{
				if (App.UserProfile.BattleDeck[i] == null)
					continue;

				if (!string.IsNullOrEmpty(userDeck))
					userDeck += "-";
				userDeck += App.UserProfile.BattleDeck[i].name + "_" + App.UserProfile.Inventory.GetAmount(App.UserProfile.BattleDeck[i].CreateItem());
			}
		}

		var usedCards = "none";
		// Each used card is appended to UsedCards and to UserDeck. UsedCards also starts as
		// "none", so one used card gives "none-Boost".
		foreach (PowerUpCardData card in tc.UsedCards)
		{
			if (!string.IsNullOrEmpty(usedCards))
				usedCards += "-";
			usedCards += card.name;

			if (!string.IsNullOrEmpty(userDeck))
				userDeck += "-";
			// In UserDeck, a used card's amount is its inventory count plus one. Example: a card
			// with 2 left appears as "Boost_3".
			userDeck += card.name + "_" + (App.UserProfile.Inventory.GetAmount(card.CreateItem()) + 1);
		}

		eventParams.Add("UserDeck", userDeck);
		eventParams.Add("UsedCards", usedCards);

		return eventParams;
	}

	/// <summary>
	/// Shared body of the team result events. Allies and Enemies come first, then the player's
	/// battle info, then PlayersInBattleInfo with isTeams forced true, so NumAllies and NumEnemies
	/// repeat the same two counts.
	/// </summary>
	private static Dictionary<string, object> MatchResultTeam(int teamA, int teamB, TankController tc, TankNetwork.MatchInfo matchInfo, int rewardSoft, bool gainedChest)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Allies", teamA);
		eventParams.Add("Enemies", teamB);
		eventParams.Add("BattleId", matchInfo.BattleId);
		
		eventParams = eventParams.Concat(PlayerBattleInfo(tc)).ToDictionary(x => x.Key, x => x.Value);
		eventParams = eventParams.Concat(PlayersInBattleInfo(true, teamA, teamB)).ToDictionary(x => x.Key, x => x.Value);
		eventParams.Add("RewardSoft", rewardSoft);
		// Unlike the FFA path, this uses GetNextChest and falls back to the string "unknow".
		var winChest = "unknow";
		if (gainedChest && App.UserProfile.ChestSlots.HasEmptySlot)
		{
			ChestData chest = App.UserProfile.GetNextChest();
			if (chest != null)
				winChest = chest.name;
		}
		eventParams.Add("WinChest", winChest);
		return eventParams;
	}

	/// <summary>
	/// Maps game modes to short labels. Any mode not listed here is reported as "unknow".
	/// </summary>
	private static string GameModeToString(TankNetwork.GameMode mode)
	{
		var result = "unknow";
		switch (mode)
		{
			case TankNetwork.GameMode.FreeForAll:
				result = "FFA";
				break;
			case TankNetwork.GameMode.DeathMatch:
				result = "Team";
				break;
			case TankNetwork.GameMode.Conquest:
				result = "Conquest";
				break;
			case TankNetwork.GameMode.CaptureTheFlag:
				result = "CTF";
				break;
			case TankNetwork.GameMode.LastManStanding:
				result = "LastMan";
				break;
			case TankNetwork.GameMode.HardcoreDeathMatch:
				result = "HardcoreTeam";
				break;
		}
		return result;
	}

	/// <summary>
	/// Logs a level change with both the old and the new level.
	/// </summary>
	public static void LevelUp(int oldLevel, int newLevel)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("PlayerLevelOld", oldLevel);
		eventParams.Add("PlayerLevelNew", newLevel);
		BRIBEVEL.Modules.Analytics.LogEvent("LevelUp", eventParams, false);
	}

	/// <summary>
	/// Rank changes are logged under the event name "PatentUp". The two rank ids are stringified
	/// into the PlayerLevelOld and PlayerLevelNew keys.
	/// </summary>
	public static void RankUp(UniqueId oldRank, UniqueId newRank)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("PlayerLevelOld", oldRank.ToString());
		eventParams.Add("PlayerLevelNew", newRank.ToString());
		BRIBEVEL.Modules.Analytics.LogEvent("PatentUp", eventParams, false);
	}

	/// <summary>
	/// Called only from the two deposit methods, when the current deposit accounts for the bank's
	/// entire load.
	/// </summary>
	private static void NewPiggyBankEvent(int expiredBanksCount)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
		eventParams.Add ("IsPayingUser", App.UserProfile.Paying);
		eventParams.Add ("ExpiredBanksCount", expiredBanksCount);
		BRIBEVEL.Modules.Analytics.LogEvent("NewPiggyBank", eventParams, false);
	}

	/// <summary>
	/// Nothing is logged when GetCurrentBankInfo returns no value.
	/// </summary>
	public static void PiggyBattleDeposit()
	{
		var bankInfo = App.PiggyBankManager.GetCurrentBankInfo();
		if (bankInfo.HasValue)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
			eventParams.Add ("IsPayingUser", App.UserProfile.Paying);
			eventParams.Add ("BankLoad", bankInfo.Value.BankLoad);
			eventParams.Add ("MaxBankLoad", bankInfo.Value.MaxBankLoad);
			eventParams.Add ("ExpiredBanksCount", bankInfo.Value.ExpiredBanksCount);
			BRIBEVEL.Modules.Analytics.LogEvent("PiggyBankBattleDeposit", eventParams, false);

			// Example: load 20 and deposit 20 gives 0, so NewPiggyBank is also logged with the
			// same ExpiredBanksCount. A load of 0 triggers it as well.
			if (bankInfo.Value.BankLoad == 0 || bankInfo.Value.BankLoad - bankInfo.Value.BattleDeposit == 0)
			{
				NewPiggyBankEvent(bankInfo.Value.ExpiredBanksCount);
			}
		}
	}
	
	/// <summary>
	/// Same flow as PiggyBattleDeposit, except that UpgradeDeposit is compared against the load.
	/// </summary>
	public static void PiggyUpgradeDeposit()
	{
		var bankInfo = App.PiggyBankManager.GetCurrentBankInfo();
		if (bankInfo.HasValue)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
			eventParams.Add ("IsPayingUser", App.UserProfile.Paying);
			eventParams.Add ("BankLoad", bankInfo.Value.BankLoad);
			eventParams.Add ("MaxBankLoad", bankInfo.Value.MaxBankLoad);
			eventParams.Add ("ExpiredBanksCount", bankInfo.Value.ExpiredBanksCount);
			BRIBEVEL.Modules.Analytics.LogEvent("PiggyBankUpgradeDeposit", eventParams, false);

			if (bankInfo.Value.BankLoad == 0 || bankInfo.Value.BankLoad - bankInfo.Value.UpgradeDeposit == 0)
			{
				NewPiggyBankEvent(bankInfo.Value.ExpiredBanksCount);
			}
		}
	}

	/// <summary>
	/// Nothing is logged without bank info. Unlike the deposit events, this one omits MaxBankLoad
	/// and never triggers NewPiggyBank.
	/// </summary>
	public static void PiggyBankFilled()
	{
		var bankInfo = App.PiggyBankManager.GetCurrentBankInfo();
		if (bankInfo.HasValue)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
			eventParams.Add ("IsPayingUser", App.UserProfile.Paying);
			eventParams.Add ("BankLoad", bankInfo.Value.BankLoad);
			eventParams.Add ("ExpiredBanksCount", bankInfo.Value.ExpiredBanksCount);
			BRIBEVEL.Modules.Analytics.LogEvent("PiggyBankFilled", eventParams, false);
		}
	}
	
	public static void BoughtBank(int bankLoad, int maxLoad, TimeSpan? timeLeft, int expiredBanksCount)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
		eventParams.Add("BankLoad", bankLoad);
		eventParams.Add("MaxBankLoad", maxLoad);
		eventParams.Add("ExpiredBanksCount", expiredBanksCount);
		// The conditional mixes double and int, so it yields a double. A null timeLeft is
		// therefore logged as -1.0 seconds.
		eventParams.Add("SecondsLeft", timeLeft.HasValue ? timeLeft.Value.TotalSeconds : -1);
		BRIBEVEL.Modules.Analytics.LogEvent("PiggyBankBought", eventParams, false);
	}

	/// <summary>
	/// Logs a claim failure. UserId is attached only when a profile exists, so the event can be
	/// sent before login.
	/// </summary>
	public static void OrderClaimError()
	{
		var eventParams = new Dictionary<string, object>();
		if (App.UserProfile != null)
		{
			eventParams.Add("UserId", App.UserProfile.PublicId);
		}
		BRIBEVEL.Modules.Analytics.LogEvent("OrderClaimError", eventParams, false);
	}

	/// <summary>
	/// Requires EquippedTank whenever the buyable implements INamed, because ItemId is built as
	/// tankName_itemName. UpgradeLevel stays "-1" unless the buyable is a part upgrade.
	/// </summary>
	public static void OrderClaimed(Store.Order order)
	{
		var eventParams = new Dictionary<string, object>();
		var itemId = "unknown";
		var param2 = "-1";

		var namedBuyable = order.Buyable as INamed;
		if (namedBuyable != null)
		{
			itemId = App.UserProfile.EquippedTank.Name + "_" + namedBuyable.Name;
		}

		var tankUpgrade = order.Buyable as TankData.Item.BuyablePartUpgrade;
		if (tankUpgrade != null)
		{
			param2 = tankUpgrade.Level.ToString();
		}

		// A null or zero claim cost takes the free branch. That branch logs zeros under Price,
		// PlayerGemsOld and PlayerGemsNew.
		var instantDelivery = App.Store.GetOrderClaimCost(order);

		eventParams.Add("ItemId", itemId);
		eventParams.Add("UpgradeLevel", param2);
		if (instantDelivery.HasValue && instantDelivery.HasValue && instantDelivery.Value > 0)
		{
			eventParams.Add("PriceGems", instantDelivery);
			// PlayerGemsOld is rebuilt as the current balance plus the cost. Example: balance 70
			// and cost 30 give PlayerGemsOld 100 and PlayerGemsNew 70.
			eventParams.Add("PlayerGemsOld", App.UserProfile.HardCurrency + instantDelivery);
			eventParams.Add("PlayerGemsNew", App.UserProfile.HardCurrency);
		}
		else
		{
			eventParams.Add("Price", 0);
			eventParams.Add("PlayerGemsOld", 0);
			eventParams.Add("PlayerGemsNew", 0);
		}

		BRIBEVEL.Modules.Analytics.LogEvent("OrderClaimed", eventParams, false);
		
		// Only paid claims produce the negative hard-currency delta and the BuyItem event.
		if (instantDelivery.HasValue && instantDelivery.HasValue && instantDelivery.Value > 0)
		{
			CurrencyVariation (Store.Currency.Hard, "InstantDelivery", -instantDelivery.Value, App.UserProfile.HardCurrency);
			SendBuyEvent ("InstantDelivery", itemId, Store.Currency.Hard, instantDelivery.Value, param2, true);
		}
	}

	/// <summary>
	/// Produces three records for one respawn: a negative hard-currency delta, a BuyItem entry and
	/// the AnalyticsEventX call.
	/// </summary>
	public static void InstantRespawn(int cost)
	{
		CurrencyVariation(Store.Currency.Hard, "InstantRespawn", -cost, App.UserProfile.HardCurrency);
		SendBuyEvent ("InstantRespawn", "Respawn", Store.Currency.Hard, cost, "none", true);
		AnalyticsEventX.InstantRespawn (cost);
	}

	/// <summary>
	/// The event name is "Offer" followed by action. Example: "Show" gives "OfferShow". Nothing is
	/// logged without a profile, and LastMap is "NONE" when no last play exists.
	/// </summary>
	public static void OfferEvent(string action, string source, string type, bool forced=false, bool newPopUp=false)
	{
		if(App.UserProfile!= null)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add("LastMap", App.UserProfile.LastPlay != null ? App.UserProfile.LastPlay.ModeData.name : "NONE");
			eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
			eventParams.Add("ForcedPrint", forced);
			eventParams.Add("OfferSource", source);
			eventParams.Add("OfferType", type);
			eventParams.Add ("PlayerLeague", App.UserProfile.League.UniqueId);
			eventParams.Add("NewPopUp", newPopUp);
			BRIBEVEL.Modules.Analytics.LogEvent("Offer"+action, eventParams, false);
		}
	}

	/// <summary>
	/// Logs the mission reward and then a positive hard-currency delta of the same amount. Without
	/// a profile, neither is logged.
	/// </summary>
	public static void ClaimMission(MissionData.Item mission)
	{
		var eventParams = new Dictionary<string, object>();
		if(App.UserProfile!= null)
		{
			eventParams.Add("Kind", mission.Data.name);
			eventParams.Add("Value", mission.GoalAttribute);
			eventParams.Add("Reward", mission.Data.RewardValue);
			eventParams.Add ("RankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add ("PlayerLeague", App.UserProfile.League.UniqueId);
			eventParams.Add ("NumTotalMatches", App.UserProfile.Stats.Battles);
			BRIBEVEL.Modules.Analytics.LogEvent("CollectDailyMissionReward", eventParams, false);
			CurrencyVariation (Store.Currency.Hard, "DailyMissionReward", mission.Data.RewardValue, App.UserProfile.HardCurrency);
		}
	}

	/// <summary>
	/// Requires a profile, a PlayerClan and its Clan object. The reward from GetReward is logged in
	/// the event and again as a positive hard-currency delta.
	/// </summary>
	public static void ClainClanMission(ClanMissionData.Item mission)
	{
		var eventParams = new Dictionary<string, object>();
		if(App.UserProfile!= null && App.UserProfile.PlayerClan != null && App.UserProfile.PlayerClan.Clan != null)
		{
			eventParams.Add("Kind", mission.Data.name);
			eventParams.Add("UserProgress", mission.UserContribution);
			eventParams.Add("ClanProgress", mission.AccumulatedProgress);
			eventParams.Add("ProgressToMaxLevel", mission.GetLevelTarget(mission.Data.MaxMissionLevel));
			eventParams.Add("Level", mission.Level);
			eventParams.Add("Reward", mission.GetReward());
			eventParams.Add("UserRankingPoints", App.UserProfile.Stats.Score);
			eventParams.Add("UserLeague", App.UserProfile.League.UniqueId);
			eventParams.Add("UserNumTotalMatches", App.UserProfile.Stats.Battles);
			eventParams.Add("ClanRankingPoints", App.UserProfile.PlayerClan.Clan.score);
			eventParams.Add("ClanId", App.UserProfile.ClanId);
			BRIBEVEL.Modules.Analytics.LogEvent("CollectClanMissionReward", eventParams, false);
			CurrencyVariation (Store.Currency.Hard, "ClanMissionReward", mission.GetReward(), App.UserProfile.HardCurrency);
		}
	}

	/// <summary>
	/// Returns without logging unless the user has a profile, a PlayerClan and its Clan.
	/// </summary>
	public static void SetClanWarParticipation(bool join)
	{
		if(App.UserProfile== null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null)
			return;

		var eventParams = new Dictionary<string, object>();
		eventParams.Add("ClanId", App.UserProfile.ClanId);
		eventParams.Add("Join", join);
		BRIBEVEL.Modules.Analytics.LogEvent("SetClanWarParticipation", eventParams, false);
	}

	/// <summary>
	/// Both currencies are summed across every rewarded chest and logged as positive deltas, even
	/// when a sum is zero. Example: chests worth 10 and 5 gems log +15 hard.
	/// </summary>
	public static void ClaimClanWarRewards(HandlerResponses.ClanWrapper.ClanWarRewards rewards, long warLevel)
	{
		if(App.UserProfile== null || App.UserProfile.PlayerClan == null || App.UserProfile.PlayerClan.Clan == null || App.ClanWar == null)
			return;

		var eventParams = new Dictionary<string, object>();

		eventParams.Add("ClanId", App.UserProfile.ClanId);
		eventParams.Add("RewardTier", warLevel);
		eventParams.Add("ClanScore", App.ClanWar.clanScore);
		eventParams.Add("OpponentScore", App.ClanWar.opponentScore);
		eventParams.Add("ChestsAmount", rewards.rewards.Count);

		BRIBEVEL.Modules.Analytics.LogEvent("ClaimClanWarReward", eventParams, false);

		var hardCurrency = rewards.rewards.Sum(item => item.hardCurrency);
		var softCurrency = rewards.rewards.Sum(item => item.softCurrency);

		CurrencyVariation(Store.Currency.Hard, "ClanWarReward", hardCurrency, App.UserProfile.HardCurrency);
		CurrencyVariation(Store.Currency.Soft, "ClanWarReward", softCurrency, App.UserProfile.SoftCurrency);
	}

	/// <summary>
	/// Checks the suggestion against four types in turn, and a later match overwrites an earlier
	/// one. The price source is soft cost first, then hard cost, then IAP price tier. With none of
	/// them, "unknown" and -1 are kept.
	/// </summary>
	private static void SendAdvisingEvent(bool accepted, object suggestion, AdviseType type)
	{
		if (!Framework.Singleton<App>.IsValid || App.UserProfile == null)
			return;

		string kind = "unknown";
		string itemName = "unknown";
		string priceCurrency = "unknown";
		int price = -1;
		string upgradeLevel = "unknown";

		Store.BuyableInfo info = new Store.BuyableInfo();

		var tankUpgrade = suggestion as TankData.Item.BuyablePartUpgrade;
		if (tankUpgrade != null)
		{
			// A mismatched type only raises a warning. The event is still built and uses
			// type.ToString() as its kind.
			if (type != AdviseType.UpgradeBuy && type != AdviseType.UpgradeClaim)
				Debug.LogWarning("When suggesting an upgrade, type should always be UpgradeBuy or UpgradeClaim");

			kind = type.ToString();
			itemName = App.UserProfile.EquippedTank.Name + "_" + tankUpgrade.PartName.ToString();
			upgradeLevel = tankUpgrade.Level.ToString();
			info = tankUpgrade.BaseStoreInfo;
		}
		var tank = suggestion as TankData;
		if (tank != null)
		{
			kind = "Tank";
			itemName = tank.Name;
			info = tank.BaseStoreInfo;
		}
		var decal = suggestion as TankDecalData;
		if (decal != null)
		{
			kind = "Decal";
			itemName = decal.Name;
			info = decal.BaseStoreInfo;
		}
		var pattern = suggestion as TankPatternData;
		if (pattern != null)
		{
			kind = "Pattern";
			itemName = pattern.Name;
			info = pattern.BaseStoreInfo;
		}

		if (info.SoftCurrencyCost.HasValue)
		{
			price = info.SoftCurrencyCost.Value;
			priceCurrency = Store.Currency.Soft.ToString();
		}
		else if (info.HardCurrencyCost.HasValue)
		{
			price = info.HardCurrencyCost.Value;
			priceCurrency = Store.Currency.Hard.ToString();
		}
		else if (info.IapId != null)
		{
			price = info.IapId.ExpectedPriceTier;
			priceCurrency = Store.Currency.Iap.ToString();
		}

		// Price is sent as a string, while the balances are sent as ints.
		var eventParams = new Dictionary<string, object>
		{
			{ "Accepted", accepted },
			{ "Kind", kind },
			{ "ItemId", itemName },
			{ "Currency", priceCurrency },
			{ "Price", price.ToString() },
			{ "UpgradeLevel",upgradeLevel },
			{ "PlayerHard", App.UserProfile.HardCurrency },
			{ "PlayerSoft", App.UserProfile.SoftCurrency },
			{ "NumTotalMatches", App.UserProfile != null ? App.UserProfile.Stats.Battles : -1 }
		};

		BRIBEVEL.Modules.Analytics.LogEvent("AdviseEvent", eventParams, false);
	}

	/// <summary>
	/// Thin wrapper that records an accepted suggestion.
	/// </summary>
	public static void AcceptedTankAdvise(object suggestion, AdviseType type)
	{
		SendAdvisingEvent(true, suggestion, type);
	}

	/// <summary>
	/// Thin wrapper that records a refused suggestion.
	/// </summary>
	public static void RefusedTankAdvise(object suggestion, AdviseType type)
	{
		SendAdvisingEvent(false, suggestion, type);
	}

	public static void AABBPurchase(string productId)
	{
		// Logged only for players that AABBExtensions.IsTestingPlayer reports as testing for the
		// current AABBGroup.
		if (TempAABB.AABBExtensions.IsTestingPlayer(App.AABBGroup))
		{
			var dictionary = new Dictionary<string, object>();
			dictionary.Add("productId", productId);

			BRIBEVEL.Modules.Analytics.LogEvent("AABBPurchase", dictionary);
		}
	}

	/// <summary>
	/// The dictionary's "testing" value depends on which AABB flags the group has. The event is
	/// logged even when it stays empty.
	/// </summary>
	public static void AABBTestCohortEntry()
	{
		var dictionary = new Dictionary<string, object>();

		if (TempAABB.AABBExtensions.HasFlag(App.AABBGroup, TempAABB.AABB.Subscription))
		{
			dictionary.Add("testing", "subscription");
		}

		if (TempAABB.AABBExtensions.HasFlag(App.AABBGroup, TempAABB.AABB.IAP))
		{
			dictionary.Add("testing", "iap");
		}

		BRIBEVEL.Modules.Analytics.LogEvent("AABBCohortEntry", dictionary);
	}

	/// <summary>
	/// Logs a purchase attempt or result by buyable type. Currency spends are recorded only when
	/// successful, and exactly one BuyItem event plus the AnalyticsEventX.BoughtProduct call end
	/// every path.
	/// </summary>
	public static void ItemPurchased(Store.Order order, bool successful = true, string failedReason = null)
	{
		var buyable = order.Buyable;
		var currency = order.Currency;
		var kind = "unknown";
		var itemId = "unknown";
		string itemLvl = string.Empty;

		var namedBuyable = order.Buyable as INamed;

		// The cost for the order's currency is read with .Value, so that cost must be configured
		// or an InvalidOperationException is thrown. Other currencies leave the price at 0.
		var price = 0;
		if (currency == Store.Currency.Hard)
			price = order.Buyable.BaseStoreInfo.HardCurrencyCost.Value;
		else
			if (currency == Store.Currency.Soft)
			price = order.Buyable.BaseStoreInfo.SoftCurrencyCost.Value;
		else
			if (currency == Store.Currency.Iap)
			price = order.Buyable.BaseStoreInfo.IapId.ExpectedPriceTier;

		if (namedBuyable != null)
			itemId = namedBuyable.Name;

		var tank = buyable as TankData.Item;
		if (tank != null)
		{
			if (successful)
			{
				LogCurrencyVariationBuyable ("Tank", currency, buyable);
			}
			kind = "Tank";
		}
		else
		{
			var upgrade = buyable as TankData.Item.BuyablePartUpgrade;
			if (upgrade != null)
			{
				// For a part upgrade, ItemId becomes the equipped tank name plus the part name,
				// and the upgrade level is recorded.
				itemId = App.UserProfile.EquippedTank.Name + "_" + upgrade.PartName.ToString();
				itemLvl = upgrade.Level.ToString();
				if (successful)
				{
					// A part is being upgraded
					LogCurrencyVariationBuyable ("Upgrade", currency, buyable);
                }
                kind = "Upgrade";

                AnalyticsEventX.UpgradeBought(upgrade);
			}
			else
			{
				var pack = buyable as BuyablePackData.Item;
				if (pack != null)
				{
					// A pack is bought
					foreach (var c in pack.Claimables)
					{
						var currencyChange = c as User.LocalProfile.ICurrencyChange;
						if (currencyChange == null)
							continue;
						var extraSource = "Pack";
						if (successful)
						{
							if (currencyChange.HardCurrency > 0)
								CurrencyVariation (Store.Currency.Hard, extraSource, currencyChange.HardCurrency, App.UserProfile.HardCurrency);
							if (currencyChange.SoftCurrency > 0)
								CurrencyVariation (Store.Currency.Soft, extraSource, currencyChange.SoftCurrency, App.UserProfile.SoftCurrency);
						}
					}
						
					// Kind refinement order: the StarterPack analytics category wins, then the
					// ChestPack category gives "BuyChest", then the EnergyPack analytics category.
					// Otherwise the kind stays "Pack".
					kind = "Pack";
					var pack_ = pack as PackItemData.Item;
					if (pack_ != null)
					{
						if (pack_.Data.AnalyticsCategory == PackItemData.PackAnalyticsCategory.StarterPack)
						{
							kind = "StarterPack";
						}
						else
						{
							if (pack_.Data.Category == PackItemData.PackCategory.ChestPack)
								kind = "BuyChest";
							else
								if (pack_.Data.AnalyticsCategory == PackItemData.PackAnalyticsCategory.EnergyPack)
								kind = "EnergyPack";
						}
					}

					// A pack without an IapId logs its currency spend. An IAP pack instead reports
					// its IapId string through AABBPurchase.
					if (buyable.BaseStoreInfo.IapId == null)
					{
						// A special pack is bought
						if (successful)
						{
							LogCurrencyVariationBuyable (kind, currency, buyable);
						}
					}
					else
						AABBPurchase(buyable.BaseStoreInfo.IapId.ToString());
				}
				else
				{
					var decal = buyable as TankDecalData.Item;
					if (decal != null)
					{
						if (successful)
						{
							LogCurrencyVariationBuyable ("Decal", currency, buyable);
						}
						kind = "Decal";
						// Decal and pattern prices come from GetBuyableInfo, and a positive soft
						// cost overrides a positive hard cost. Example: hard 50 and soft 200 log
						// 200. The return keeps the shared BuyItem at the end from logging a
						// second time.
						var storeInfo = App.Store.GetBuyableInfo (buyable);
						var storeDataCost = 0;
						if (storeInfo.HardCurrencyCost.HasValue && storeInfo.HardCurrencyCost > 0)
						{
							storeDataCost = storeInfo.HardCurrencyCost.Value;
						}
						if (storeInfo.SoftCurrencyCost.HasValue && storeInfo.SoftCurrencyCost > 0)
						{
							storeDataCost = storeInfo.SoftCurrencyCost.Value;
						}

						SendBuyEvent (kind, itemId, currency, storeDataCost, itemLvl, successful, failedReason);
						AnalyticsEventX.BoughtProduct(order);

						return;
					}
					else
					{
						var pattern = buyable as TankPatternData.Item;
						if (pattern != null)
						{
							if (successful)
							{
								LogCurrencyVariationBuyable ("Pattern", currency, buyable);
							}
							kind = "Pattern";
							var storeInfo = App.Store.GetBuyableInfo (buyable);
							var storeDataCost = 0;
							if (storeInfo.HardCurrencyCost.HasValue && storeInfo.HardCurrencyCost > 0)
							{
								storeDataCost = storeInfo.HardCurrencyCost.Value;
							}
							if (storeInfo.SoftCurrencyCost.HasValue && storeInfo.SoftCurrencyCost > 0)
							{
								storeDataCost = storeInfo.SoftCurrencyCost.Value;
							}

							SendBuyEvent (kind, itemId, currency, storeDataCost, itemLvl, successful, failedReason);
							AnalyticsEventX.BoughtProduct(order);

							return;
						}
					}
				}
			}
		}

		// Tanks, upgrades and packs reach this common BuyItem event with the price chosen from the
		// order's currency.
		SendBuyEvent (kind, itemId, currency, price, itemLvl, successful, failedReason);
		AnalyticsEventX.BoughtProduct(order);
	}

	/// <summary>
	/// Successful is sent as "YES" or "NO", a null reason as "NONE", and NumTotalMatches as -1 when
	/// no profile exists.
	/// </summary>
	private static void SendBuyEvent(string kind, string name, Store.Currency currency, int price, string upgradeLevel, bool successful, string failedReason = null)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Kind", kind);
		eventParams.Add("ItemId", name);
		eventParams.Add("Currency", currency.ToString());
		eventParams.Add("Price", price.ToString());
		eventParams.Add("UpgradeLevel", upgradeLevel);
		eventParams.Add("Successful", successful ? "YES" : "NO");
		eventParams.Add("Reason", failedReason ?? "NONE");
		eventParams.Add("NumTotalMatches", App.UserProfile != null ? App.UserProfile.Stats.Battles : -1);
		BRIBEVEL.Modules.Analytics.LogEvent("BuyItem", eventParams, false);
	}

	/// <summary>
	/// Logs each configured cost as a negative delta. A buyable with both a hard and a soft cost
	/// produces two events. Each uses its own currency label and is paired with its own balance.
	/// </summary>
	public static void LogCurrencyVariationBuyable(string kind, Store.Currency currency, Store.IBuyable storeItem)
	{
		// Costs are read through App.Store.GetBuyableInfo at call time, not from the buyable's
		// base info, and zero or missing costs are skipped.
		var info = App.Store.GetBuyableInfo(storeItem);
		if (info.HardCurrencyCost.HasValue && info.HardCurrencyCost > 0)
		{
			CurrencyVariation(Store.Currency.Hard, kind, -info.HardCurrencyCost.Value, App.UserProfile.HardCurrency);
		}
		if (info.SoftCurrencyCost.HasValue && info.SoftCurrencyCost > 0)
		{
			CurrencyVariation(Store.Currency.Soft, kind, -info.SoftCurrencyCost.Value, App.UserProfile.SoftCurrency);
		}
	}

	/// <summary>
	/// IsCh runs before the event and records newTotalCurrency as the stored balance, so call this
	/// once per change with the balance after the change. The event name comes from the currency.
	/// Example: Hard gives "HardCurrencyVar".
	/// </summary>
	public static void CurrencyVariation(Store.Currency currency, string kind, int variation, int newTotalCurrency)
	{
        BRIBEVEL.Modules.Analytics.SetHeaderModifier("ch", IsCh(newTotalCurrency, currency));
        var eventName = currency.ToString() + "CurrencyVar";
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Kind", kind);
		eventParams.Add("Delta", variation);
		eventParams.Add("BalanceAfter", newTotalCurrency);
		BRIBEVEL.Modules.Analytics.LogEvent(eventName, eventParams, false);
	}

    /// <summary>
    /// Logs VIP point changes without the IsCh check or the "ch" header, so VIP points are never
    /// compared against a range.
    /// </summary>
    public static void VipPoinsVariation(int variation, int newTotalCurrency)
    {
        var eventName = "VipPoinsVar";
        var eventParams = new Dictionary<string, object>();
        eventParams.Add("Delta", variation);
        eventParams.Add("BalanceAfter", newTotalCurrency);
        BRIBEVEL.Modules.Analytics.LogEvent(eventName, eventParams, false);
    }

    /// <summary>
    /// Inclusive integer bounds. Maxed contains every int. Invalid has Min above Max, so it
    /// contains nothing and leaves any range unchanged under +. Example: Invalid + [-500, 50] =
    /// [-500, 50].
    /// </summary>
    private struct Range
	{
		public static Range Invalid = new Range(int.MaxValue, int.MinValue);
		public static Range Maxed = new Range(int.MinValue, int.MaxValue);

		public Range(int min, int max)
		{
			Min = min;
			Max = max;
		}

        public bool Contains(int delta)
		{
			return delta >= Min && delta <= Max;
		}

        /// <summary>
        /// Returns the smallest range that covers both operands, not their sum. Example: [-500, 0]
        /// + [10, 50] gives [-500, 50].
        /// </summary>
        public static Range operator+(Range a1, Range a2)
        {
			return new Range(Mathf.Min(a1.Min, a2.Min), Mathf.Max(a1.Max, a2.Max));
        }

        public int Min { get; private set; }
        public int Max { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} [Min={1}, Max={2}]", typeof(Range), Min, Max);
        }
    }

	/// <summary>
	/// An empty sequence returns Min int.MaxValue and Max int.MinValue, the same bounds as Invalid,
	/// so an empty source adds nothing when the ranges are combined.
	/// </summary>
	private static Range GetRange<TSource>(IEnumerable<TSource> items, Func<TSource, int> selector)
	{
		int min = int.MaxValue;
		int max = int.MinValue;
		foreach (var item in items)
		{
			int value = selector(item);
			if (value < min)
				min = value;
			if (value > max)
				max = value;
		}
		return new Range(min, max);
	}

	/// <summary>
	/// Seeds the stored soft and hard balances under keys suffixed with KeychainToShow, so the
	/// first CheckChCurrency measures its delta from these totals. Save flushes them to disk.
	/// </summary>
	public static void UserInitialized(int softCurrency, int hardCurrency)
	{
		PlayerPrefs.SetInt("ChSC_" + App.KeychainToShow(), softCurrency);
        PlayerPrefs.SetInt("ChHC_" + App.KeychainToShow(), hardCurrency);
        PlayerPrefs.Save();
	}

	/// <summary>
	/// Rebuilds both ranges from game data as the hull of positive single-source gains and negated
	/// single-item costs. claimableFactories is a deferred query and is enumerated once for each
	/// range.
	/// </summary>
	public static void MetagameInjected()
	{
		// Get range for soft currency
		var claimableFactories = App.Packs.SelectMany(p => p.ClaimablesFactories.OfType<CurrencyFactoryData>());
		var upgrades = App.NetworkManager.Tanks;

		// A missing cost becomes 0, because the negation is applied before ??. Example: league
		// drops 10–50, pack soft 0–1000 and tank costs 0–5000 give a soft range of [-5000, 1000].
		// The hard range also includes each upgrade's negated skip-delivery cost.
		_softCurrencyRange = 
			// LEAGUE
			GetRange(App.Leagues, l => l.RewardDropSoft) 
			// PACKS
			+ GetRange(claimableFactories, f => f.SoftCurrency)
			// UPGRADES
			+ GetRange(upgrades.SelectMany(t => t.Parts).SelectMany(p => p.Part), u => -u.Upgrade.BaseStoreInfo.SoftCurrencyCost ?? 0)
			// CUSTOMIZATION
			+ GetRange(App.NetworkManager.TankDecals, c => -c.BaseStoreInfo.SoftCurrencyCost ?? 0)
			+ GetRange(App.NetworkManager.TankPatterns, c => -c.BaseStoreInfo.SoftCurrencyCost ?? 0)
			// TANKS
			+ GetRange(App.NetworkManager.Tanks, t => -t.BaseStoreInfo.SoftCurrencyCost ?? 0)
			// STORE
			+ GetRange(App.Packs, p => -p.BaseStoreInfo.SoftCurrencyCost ?? 0);

		// Get range for hard currency
		_hardCurrencyRange = 
			// TOURNAMENTS
			GetRange(App.TournamentRewards, r => r.HCReward) 
			// PLAYER RANK
			+ GetRange(App.Ranks, r => r.HardCurrencyReward)
			// PLAYER LEVEL
			+ GetRange(App.PlayerLevels, l => l.HardCurrencyReward)
			// LEAGUE
			+ GetRange(App.Leagues, l => l.RewardDropHard)
			// MISSIONS
			+ GetRange(App.Missions, m => m.RewardValue)
			// PACKS
			+ GetRange(claimableFactories, f => f.HardCurrency)
			// UPGRADES
			+ GetRange(upgrades.SelectMany(t => t.Parts).SelectMany(p => p.Part), u => -u.Upgrade.BaseStoreInfo.HardCurrencyCost ?? 0)
			// UPGRADES' SKIP DELIVERY
			+ GetRange(upgrades.SelectMany(t => t.Parts).SelectMany(p => p.Part), u => -App.Store.GetSkipDeliveryCost(u.Upgrade.BaseStoreInfo.DeliveryTime))
			// CUSTOMIZATION
			+ GetRange(App.NetworkManager.TankDecals, c => -c.BaseStoreInfo.HardCurrencyCost ?? 0)
			+ GetRange(App.NetworkManager.TankPatterns, c => -c.BaseStoreInfo.HardCurrencyCost ?? 0)
			// TANKS
			+ GetRange(App.NetworkManager.Tanks, t => -t.BaseStoreInfo.HardCurrencyCost ?? 0)
			// STORE
			+ GetRange(App.Packs, p => -p.BaseStoreInfo.HardCurrencyCost ?? 0);
	}

	/// <summary>
	/// Reads the stored previous balance, which is 0 when the key is missing, overwrites it with
	/// the new one and tests the difference. Example: stored 1000, new 1300 and range [-5000, 1000]
	/// give delta 300, which passes; a new balance of 2500 gives 1500, which fails. Other
	/// currencies return true without touching PlayerPrefs.
	/// </summary>
	private static bool CheckChCurrency(int newTotalCurrency, Store.Currency currency)
    {
        // figure out our delta
        switch (currency)
        {
			case Store.Currency.Soft:
				{
					var userKey = "ChSC_" + App.KeychainToShow();
					var memory = PlayerPrefs.GetInt(userKey);
					PlayerPrefs.SetInt(userKey, newTotalCurrency);
					return _softCurrencyRange.Contains(newTotalCurrency - memory);
				}
            case Store.Currency.Hard:
                {
                    var userKey = "ChHC_" + App.KeychainToShow();
                    var memory = PlayerPrefs.GetInt(userKey);
					PlayerPrefs.SetInt(userKey, newTotalCurrency);
					return _hardCurrencyRange.Contains(newTotalCurrency - memory);
                }
        }
		return true;
	}

	/// <summary>
	/// Once the "IsCh" pref is 1, this returns true immediately, and the stored balances are no
	/// longer updated. The first failed check logs ChDetected and sets that pref. Prefs are saved
	/// on every call that reaches the check.
	/// </summary>
	private static bool IsCh(int newTotalCurrency, Store.Currency currency)
    {
        if (PlayerPrefs.GetInt("IsCh", 0) != 0)
        {
            return true;
        }

        var ch = !CheckChCurrency(newTotalCurrency, currency);
        if (ch)
        {
            BRIBEVEL.Modules.Analytics.LogEvent("ChDetected");
			PlayerPrefs.SetInt("IsCh", 1);
        }
        PlayerPrefs.Save();
		return ch;
    }

	public static void OnEnterConnectionScreen()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("OnEnterConnectionScreen");
	}

	/// <summary>
	/// The connection state is sent as its enum name.
	/// </summary>
	public static void OnConnectionResult(App.ConnectionState state)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("state", state.ToString());
		BRIBEVEL.Modules.Analytics.LogEvent("OnConnectionResult", eventParams, unique: false);
	}

	/// <summary>
	/// Skipped when the module's analytics singleton is not valid. The screen name is trimmed and
	/// the time is rounded to the nearest whole number.
	/// </summary>
	public static void ScreenOpenTime(GameScreen.UIScreen screen, double time)
	{
		if (!BRIBEVEL.Singleton<BRIBEVEL.Modules.Analytics>.IsValid)
			return;
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("screen", screen.name.Trim());
		eventParams.Add("time", Mathf.RoundToInt((float)time));
		BRIBEVEL.Modules.Analytics.LogEvent("ScreenOpenTime", eventParams);
	}
		
	public static void StartTutorial()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("StartTutorial", unique: true);
	}

	public static void TutorialStep0()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStep0", unique: true);
	}

	public static void TutorialStep1()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStep1", unique: true);
	}

	public static void TutorialStep2()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStep2", unique: true);
	}

	public static void TutorialStep3()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStep3", unique: true);
	}

	public static void TutorialStep4()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStep4", unique: true);
	}

	public static void FinishTutorial()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("FinishTutorial", unique: true);
	}

	//metagame tutorial analytics
	public static void MetagameTutorial1()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial1_BackMetagame", unique: true);
	}

	public static void MetagameTutorial6()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial2_ArrowEnterUpgrades", unique: true);
	}

	public static void MetagameTutorial7()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial3_DialogUpgrades", unique: true);
	}

	public static void MetagameTutorial8()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial4_UpgradeBought", unique: true);
	}

	public static void MetagameTutorial9()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial5_UpgradeClaim", unique: true);
	}

	public static void MetagameTutorial4()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial6_DialogEnterBattle", unique: true);
	}

	public static void MetagameTutorial5()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial7_ArrowEnterBattle", unique: true);
	}

	/// <summary>
	/// Unlike its neighbors, this call does not pass unique: true.
	/// </summary>
	public static void MetagameTutorial2()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial8_DialogBuyTank");
	}

	public static void MetagameTutorial3()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial9_TankBought", unique: true);
	}

	public static void MetagameTutorial10()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial10_ArrowOpenProfile", unique: true);
	}

	public static void MetagameTutorial11()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial11_ArrowRename", unique: true);
	}

	public static void MetagameTutorial12()
	{
		BRIBEVEL.Modules.Analytics.LogEvent ("MetagameTutorial12_ArrowChangeFlag", unique: true);
	}

	//Battle tutorial analytics
	public static void StartBattleTutorial()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("StartTutorialBattle", unique: true);
	}

	public static void TutorialBattleStep0()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("TutorialBattleStep0", unique: true);
	}

	public static void TutorialBattleStep1()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("TutorialBattleStep1", unique: true);
	}

	public static void TutorialBattleEnterScope()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("TutorialBattleEnterScope", unique: true);
	}

	public static void TutorialBattleExitScope()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("TutorialBattleExitScope", unique: true);
	}

	/// <summary>
	/// The parameter key is spelled "timout", and dashboards read it under that exact key.
	/// </summary>
	public static void FinishBattleTutorial(bool timeout)
	{
		var parametres = new Dictionary<string, object>();
		parametres.Add("timout", timeout);
		BRIBEVEL.Modules.Analytics.LogEvent("FinishBattleTutorial", parametres, unique: true);
	}
	
	public static void ShowLikeGamePopup()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("LikeGamePopup:Show", unique: true);
	}

	public static void LikeGameYesSelected()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("LikeGamePopup:YES", unique: true);
	}

	public static void LikeGameNoSelected()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("LikeGamePopup:NO", unique: true);
	}

	public static void ShowReviewPopup()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("RatingPopup:Show", unique: true);
	}

	public static void ReviewStarsGiven(int nStars)
	{
		var parametres = new Dictionary<string, object>();
		parametres.Add("nStars", nStars);
		BRIBEVEL.Modules.Analytics.LogEvent("RatingPopup:StarsGiven", parametres, false);
	}

	public static void ReviewComment(string comment, int nStars)
	{
		var parametres = new Dictionary<string, object>();
		parametres.Add("nStars", nStars);
		parametres.Add("comment", comment);
		BRIBEVEL.Modules.Analytics.LogEvent("RatingPopup:ReviewComment", parametres, false);
	}

	public static void ReviewAppSelected()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("RatingPopup:YES", unique: true);
	}

	public static void CancelReviewSelected()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("RatingPopup:NO", unique: true);
	}

	/// <summary>
	/// The tutorial variant fires only while ChestsReceived is zero.
	/// </summary>
	public static void StartedOpeningChest(ChestData chest)
	{ 
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Chest", chest.name);
		BRIBEVEL.Modules.Analytics.LogEvent("StartUnlockingChest", eventParams, false);
		if (App.UserProfile.ChestsReceived == 0)
			BRIBEVEL.Modules.Analytics.LogEvent ("TutorialStartUnlockingChest", unique: true);
	}

	public static void GotNewPowerupShop(HandlerResponses.PowerupShop shop)
	{ 
		var eventParams = new Dictionary<string, object>();
		string name = string.Empty;
		foreach (var p in shop.shop.powerups)
		{
			if (!string.IsNullOrEmpty(name))
				name += "-";
			name += App.NetworkManager.GetPowerUpCardData(p.id).name;
		}
		BRIBEVEL.Modules.Analytics.LogEvent("GotNewPowerupShop", eventParams, false);
	}

	/// <summary>
	/// Logs the powerup purchase with a snapshot of every power-up card in the inventory as
	/// name_amount. It then records the soft spend as a negative delta and a BuyItem entry.
	/// </summary>
	public static void BoughtPowerup(HandlerResponses.PowerupShopItem powerup)
	{
		var eventParams = new Dictionary<string, object>();
		var price = App.PowerupShopManager.GetPrice(powerup);
		var name = App.NetworkManager.GetPowerUpCardData(powerup.id).name;
		eventParams.Add("Name", name);
		eventParams.Add("Price", price);
		eventParams.Add("TimesBought", powerup.timesBought);
		eventParams.Add("Tier", powerup.tier);
		eventParams.Add("Rarity", powerup.rarity);
		string chestCards = string.Empty;
		foreach (var item in App.UserProfile.Inventory.OfType<PowerUpCardData.Item>())
		{
			if (!string.IsNullOrEmpty(chestCards))
				chestCards += "-";
			chestCards += item.Data.name + "_" + App.UserProfile.Inventory.GetAmount(item);
		}
		eventParams.Add("PlayerCardsNew", chestCards);
		BRIBEVEL.Modules.Analytics.LogEvent("BuyPowerup", eventParams, false);

		CurrencyVariation(Store.Currency.Soft, "PowerupDirect", -price, App.UserProfile.SoftCurrency);
		SendBuyEvent("PowerupDirect", name, Store.Currency.Soft, price, string.Empty, true);
	}

	/// <summary>
	/// AcquiredCards lists the reward cards as name_amount, and PlayerCardsNew is a full inventory
	/// snapshot. Soft and hard rewards are logged as positive deltas even when zero. The tutorial
	/// variant requires ChestsReceived to be zero.
	/// </summary>
	public static void OpenChest(ChestData chest, int timeLeftSec, HandlerResponses.ChestRewards rewards)
	{ 
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Chest", chest.name);
		eventParams.Add("TotalChestsOpened", App.UserProfile.ChestsReceived);
		eventParams.Add("TimeLeft", timeLeftSec);
		string chestCards = string.Empty;
		foreach (System.Collections.Generic.KeyValuePair<UniqueId, HandlerResponses.Amount> card in rewards.cards)
		{
			if (!string.IsNullOrEmpty(chestCards))
				chestCards += "-";
			chestCards += App.NetworkManager.GetPowerUpCardData(card.Key).name + "_" + card.Value.amount;
		}
		eventParams.Add("AcquiredCards", chestCards);
		chestCards = string.Empty;
		foreach (var item in App.UserProfile.Inventory.OfType<PowerUpCardData.Item>())
		{
			if (!string.IsNullOrEmpty(chestCards))
				chestCards += "-";
			chestCards += item.Data.name + "_" + App.UserProfile.Inventory.GetAmount(item);
		}
		eventParams.Add("PlayerCardsNew", chestCards);
		CurrencyVariation(Store.Currency.Soft, "ChestReward", rewards.softCurrency, App.UserProfile.SoftCurrency);
		eventParams.Add("AcquiredGold", rewards.softCurrency);
		CurrencyVariation(Store.Currency.Hard, "ChestReward", rewards.hardCurrency, App.UserProfile.HardCurrency);
		eventParams.Add("AcquiredGems", rewards.hardCurrency);
		eventParams.Add ("PlayerLeague", App.UserProfile.League.UniqueId);
		eventParams.Add("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add("PlayerLevel", App.UserProfile.PlayerLevel.Level);
		BRIBEVEL.Modules.Analytics.LogEvent("OpenChest", eventParams, false);

		if (App.UserProfile.ChestsReceived == 0)
			BRIBEVEL.Modules.Analytics.LogEvent ("TutorialOpenChest", unique: true);
	}

	/// <summary>
	/// The hard-currency spend is logged whether or not the purchase succeeded. HasAnyUnlocking is
	/// true when some chest slot is currently delivering.
	/// </summary>
	public static void BuyOpenChest(ChestData chest, int timeLeftSec, int price, bool successful)
	{ 
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Chest", chest.name);
		eventParams.Add("TotalChestsOpened", App.UserProfile.ChestsReceived);
		eventParams.Add("TimeLeft", timeLeftSec);
		eventParams.Add("Successful", successful);
		eventParams.Add("HasAnyUnlocking", App.UserProfile.ChestSlots.GetDeliveringChest() == null ? false : true);
		eventParams.Add ("PlayerLeague", App.UserProfile.League.UniqueId);
		eventParams.Add("RankingPoints", App.UserProfile.Stats.Score);
		eventParams.Add("PlayerLevel", App.UserProfile.PlayerLevel.Level);
		BRIBEVEL.Modules.Analytics.LogEvent("BuyOpenChest", eventParams, false);

		CurrencyVariation(Store.Currency.Hard, "BuyOpenChest", -price, App.UserProfile.HardCurrency);
		SendBuyEvent("BuyOpenChest", chest.name, Store.Currency.Hard, price, string.Empty, successful, Store.OrderError.NotEnoughCurrency.ToString());
	}

	public static void FinishPowerUpsTutorial()
	{
		BRIBEVEL.Modules.Analytics.LogEvent("FinishPowerUpTutorial", unique: true);
	}

	public static void VipLevelUp(int newLevel)
	{ 
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Level", newLevel);
		BRIBEVEL.Modules.Analytics.LogEvent("VipLevelUp", eventParams, false);
	}

	/// <summary>
	/// Requires a valid App singleton and a profile. Both ids are stringified.
	/// </summary>
	public static void CreateParty()
	{
		if (Framework.Singleton<App>.IsValid && App.UserProfile != null)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add("UserId", App.UserProfile.PublicId.ToString());
			eventParams.Add("ClanId", App.UserProfile.ClanId.ToString());
			BRIBEVEL.Modules.Analytics.LogEvent("CreateParty", eventParams, false);
		}
	}

	/// <summary>
	/// Requires a valid App singleton, a profile and a current party, and logs the user and clan
	/// ids.
	/// </summary>
	public static void StartedPartyBattle()
	{
		if (Framework.Singleton<App>.IsValid && App.UserProfile != null && App.UserProfile.CurrentParty != null)
		{
			var eventParams = new Dictionary<string, object>();
			eventParams.Add("UserId", App.UserProfile.PublicId.ToString());
			eventParams.Add("ClanId", App.UserProfile.ClanId.ToString());
			string welcomeParty = string.Empty; string unwelcomeParty = string.Empty;
			for (int i = 0; i < App.UserProfile.CurrentParty.members.Count; i++)
			{
				if (App.UserProfile.CurrentParty.members[i].ready)
				{
					if (!string.IsNullOrEmpty(welcomeParty))
						welcomeParty += "_";
					welcomeParty += App.UserProfile.CurrentParty.members[i].publicId.ToString();
				}
				else
				{
					if (!string.IsNullOrEmpty(unwelcomeParty))
						unwelcomeParty += "_";
					unwelcomeParty += App.UserProfile.CurrentParty.members[i].publicId.ToString();
				}
			}
			BRIBEVEL.Modules.Analytics.LogEvent("StartedPartyBattle", eventParams, false);
		}
	}

	public static void OnAssetsDataLoaded(AssetSystem.AssetsDataId id)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Id", id.ToString());
		BRIBEVEL.Modules.Analytics.LogEvent("AssetsDataLoaded", eventParams, false);
	}

	public static void OnAssetsDataLoadError(AssetSystem.AssetsDataId id, String error)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Id", id.ToString());
		eventParams.Add("Error", error);
		BRIBEVEL.Modules.Analytics.LogEvent("AssetsDataLoadError", eventParams, false);
	}

	/// <summary>
	/// Only downloaded bundles are logged. Bundles loaded locally produce no event.
	/// </summary>
	public static void OnAssetBundleLoaded(string name, bool isDownload)
	{
		if (!isDownload)
			return;
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Name", name);
		BRIBEVEL.Modules.Analytics.LogEvent("AssetBundleDownloaded", eventParams, false);
	}

	/// <summary>
	/// The isDownload flag chooses between the download-error and load-error event names.
	/// </summary>
	public static void OnAssetBundleLoadError(string name, string error, bool isDownload)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Name", name);
		eventParams.Add("Error", error);
		BRIBEVEL.Modules.Analytics.LogEvent(isDownload ? "AssetBundleDownloadError" : "AssetBundleLoadError", eventParams, false);
	}

	public static void AttemptBuyProduct(Store.Order order)
	{
		AnalyticsEventX.AttemptBuyProduct (order);
	}

	private const string SessionCountKey = "SessionCount";

	/// <summary>
	/// Sessions started on this device, this one included.
	/// </summary>
	public static int SessionCount { get { return PlayerPrefs.GetInt(SessionCountKey, 0); } }

	/// <summary>
	/// Increments the stored count before forwarding. Example: the first launch moves it from 0 to
	/// 1.
	/// </summary>
	public static void StartSession()
	{
		PlayerPrefs.SetInt(SessionCountKey, SessionCount + 1);
		PlayerPrefs.Save();
		AnalyticsEventX.StartSession ();
	}

	public static void BattleStatsChanged()
	{
		AnalyticsEventX.ScoreChanged ();
	}

	public static void EnteredTournament(TournamentData data, bool isFree, int price)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Challenge", data.name);
		eventParams.Add("ChallengeId", data.UniqueId);
		eventParams.Add("IsFree", isFree);
		BRIBEVEL.Modules.Analytics.LogEvent("EnteredChallenge", eventParams, false);
		// A currency event is logged only for paid entries. The price is passed as a negative
		// delta.
		if (!isFree)
			CurrencyVariation(Store.Currency.Hard, "ChallengeEntry", -price, App.UserProfile.HardCurrency);
	}

	public static void StartedTournamentBattle(TournamentData data, HandlerResponses.UserTournament tournament)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Challenge", data.name);
		eventParams.Add("ChallengeId", data.UniqueId);
		eventParams.Add("Wins", tournament.currentWins);
		eventParams.Add("Loses", tournament.currentLoses);
		BRIBEVEL.Modules.Analytics.LogEvent("StartedChallengeBattle", eventParams, false);
	}

	/// <summary>
	/// Example: WinsNeeded 7, MinWins 3 and 4 wins give WonChallenge false and WonMinPrize true. An
	/// error containing "not_enough_wins" logs placeholder rewards and no currency deltas.
	/// </summary>
	public static void TournamentEnded(TournamentData data, HandlerResponses.UserTournament tournament, HandlerResponses.ChestRewards rewards)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add("Challenge", data.name);
		eventParams.Add("ChallengeId", data.UniqueId);
		eventParams.Add("Wins", tournament.currentWins);
		eventParams.Add("Loses", tournament.currentLoses);
		eventParams.Add("WonChallenge", tournament.currentWins >= data.WinsNeeded);
		eventParams.Add("WonMinPrize", tournament.currentWins >= data.MinWins);
		if ((!string.IsNullOrEmpty(rewards.error) && rewards.error.Contains("not_enough_wins")))
		{
			eventParams.Add("AcquiredCards", "none");
			eventParams.Add("PlayerCardsNew", "none");
			eventParams.Add("AcquiredGold", 0);
			eventParams.Add("AcquiredGems", 0);
		}
		else
		{
			string chestCards = string.Empty;
			foreach (System.Collections.Generic.KeyValuePair<UniqueId, HandlerResponses.Amount> card in rewards.cards)
			{
				if (!string.IsNullOrEmpty(chestCards))
					chestCards += "-";
				chestCards += App.NetworkManager.GetPowerUpCardData(card.Key).name + "_" + card.Value.amount;
			}
			eventParams.Add("AcquiredCards", chestCards);
			chestCards = string.Empty;
			foreach (var item in App.UserProfile.Inventory.OfType<PowerUpCardData.Item>())
			{
				if (!string.IsNullOrEmpty(chestCards))
					chestCards += "-";
				chestCards += item.Data.name + "_" + App.UserProfile.Inventory.GetAmount(item);
			}
			eventParams.Add("PlayerCardsNew", chestCards);
			CurrencyVariation(Store.Currency.Soft, "ChallengeReward", rewards.softCurrency, App.UserProfile.SoftCurrency);
			eventParams.Add("AcquiredGold", rewards.softCurrency);
			CurrencyVariation(Store.Currency.Hard, "ChallengeReward", rewards.hardCurrency, App.UserProfile.HardCurrency);
			eventParams.Add("AcquiredGems", rewards.hardCurrency);
		}
		BRIBEVEL.Modules.Analytics.LogEvent("ChallengeEnded", eventParams, false);
	}

	/// <summary>
	/// Sends an empty parameter set through the shorter LogEvent overload.
	/// </summary>
	public static void CrossRewardHasReward()
	{
		var eventParams = new Dictionary<string, object>();
		BRIBEVEL.Modules.Analytics.LogEvent("CrossRewardHasReward", eventParams);
	}

	public static void CrossRewardCollectReward()
	{
		var eventParams = new Dictionary<string, object>();
		BRIBEVEL.Modules.Analytics.LogEvent("CrossRewardCollectReward", eventParams);
	}

	/// <summary>
	/// Records a join attempt from the suggested-clans list and whether it came through the
	/// tutorial.
	/// </summary>
	public static void TryiedToJoinClanOnSuggestedClans(bool viaTutorial)
	{
		var eventParams = new Dictionary<string, object>();
		eventParams.Add ("ViaTutorial", viaTutorial);
		BRIBEVEL.Modules.Analytics.LogEvent ("TryiedToJoinClanOnSuggestedClans", eventParams, false);
	}
}
