/*
 * Per-player end-of-match records that are turned into SimpleJson objects. The base class builds
 * an envelope with isBot, playerId, playerPublicId and a nested results object holding rank,
 * score, kills, deaths and team. The bot and user subclasses call the base first and then add
 * their own keys into that same nested results object. They find it by the "results" key and its
 * exact type, so renaming that key or changing its type makes them log a warning and return the
 * base JSON without their extra fields.
 */
using System.Linq;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Networking;

namespace TankNetwork
{
	public class MatchEndBattleHistoryInfo
	{
		
		public UniqueId UserId;
		public UniqueId UserPublicId;
		public int BattlefieldRank;
		public int BattleHistoryScore;
		public int Kills;
		public int Deaths;
		public int Team;
		public bool IsBot;

		public MatchEndBattleHistoryInfo(){}
		
		/// <summary>
		/// Virtual so subclasses can extend the results; each call builds fresh objects.
		/// </summary>
		public virtual SimpleJson.JsonObject CreatePlayerJson()
		{
			var results = new SimpleJson.JsonObject();
			results["battlefieldRank"] = BattlefieldRank;
			results["battleHistoryScore"] = BattleHistoryScore;
			results["kills"] = Kills;
			results["deaths"] = Deaths;
			results["team"] = Team;
			
			// The results object is stored by reference, so later writes through the envelope's
			// "results" entry change this same object.
			return new SimpleJson.JsonObject
			{
				["isBot"] = IsBot,
				["playerId"] = UserId.ToString(),
		  		["playerPublicId"] = UserPublicId.ToString(),
				["results"] = results,
			};
		}
	}
    
	public class MatchEndBotInfo : MatchEndBattleHistoryInfo
	{
		
		public UniqueId FlagId;
		public UniqueId RankId;
		public string Nickname;
        
		public MatchEndBotInfo(){}
		
		public override SimpleJson.JsonObject CreatePlayerJson()
		{
			var json = base.CreatePlayerJson();

			object jsonResults = null;
			json.TryGetValue("results", out jsonResults);
			// This is an exact type comparison, so a value of a type derived from JsonObject would
			// also lead to the warning branch.
			if (jsonResults != null && jsonResults.GetType() == typeof(SimpleJson.JsonObject))
			{
				var results = (SimpleJson.JsonObject) jsonResults;
				// The flag and rank ids are stored as UniqueId values, whereas the base envelope
				// stores player ids as strings.
				results["flagId"] = FlagId;
				results["rankId"] = RankId;
				results["nickname"] = Nickname;
			}
			else
			{
				Debug.LogWarning("MatchEndBotInfo json results should be different from null");
			}
			
			return json;
		}
	}
	
	public class MatchEndUserInfo : MatchEndBattleHistoryInfo
	{
		public bool Victory;
		public int ShotsFired;
		public int ShotsHit;
		public int DistanceDriven;

		public int KillsScore;
		public int SoftPacks;
		public int HardPacks;
		public int ScorePacks;
		public int GasPacks;
		
		public int DamageInflicted;
		public bool HasFirstKill;
		public int HitsAtEnemyRear;
		public int MaxComboMultiplier;
		
		public int DropsTotal;
		
		public int CommonPowerupsUsed;
		public int RarePowerupsUsed;
		public int EpicPowerupsUsed;

		public bool FFABattlePlayed;
		public bool TeamBattlePlayed;
		public bool ConquestBattlePlayed;
		public bool WinTournamentBattle;

		public bool GainedChest;

		public TournamentData Tournament;
		public bool ClanWarSyncBattle;
		
		public bool NotifyBattleEnd;

		public MatchEndUserInfo() {} 

		public override SimpleJson.JsonObject CreatePlayerJson()
		{
			var json = base.CreatePlayerJson();
			
			object jsonResults = null;
			json.TryGetValue("results", out jsonResults);
			if (jsonResults != null && jsonResults.GetType() == typeof(SimpleJson.JsonObject))
			{
				var results = (SimpleJson.JsonObject) jsonResults;
				// Some JSON keys differ from the field names: KillsScore is written as score and
				// ShotsHit as shotsOnTarget.
				results["score"] = KillsScore;
				results["win"] = Victory;
				results["shotsFired"] = ShotsFired;
				results["shotsOnTarget"] = ShotsHit;
				results["distanceDriven"] = DistanceDriven;
				results["commonPowerupsUsed"] = CommonPowerupsUsed;
				results["rarePowerupsUsed"] = RarePowerupsUsed;
				results["epicPowerupsUsed"] = EpicPowerupsUsed;
				// These four flags are written as 1 or 0 integers, while other bools such as win
				// and firstKill are written as booleans.
				results["ffaBattlePlayed"] = FFABattlePlayed ? 1 : 0;
				results["teamBattlePlayed"] = TeamBattlePlayed ? 1 : 0;
				results["conquestBattlePlayed"] = ConquestBattlePlayed ? 1 : 0;
				results["winChallengeBattle"] = WinTournamentBattle ? 1 : 0;
				results["maxComboMultiplier"] = MaxComboMultiplier;
				results["hitsAtEnemyRear"] = HitsAtEnemyRear;
				results["damageInflicted"] = DamageInflicted;
				results["firstKill"] = HasFirstKill;
				results["hardPacks"] = HardPacks;
				results["softPacks"] = SoftPacks;
				results["gasPacks"] = GasPacks;
				results["scorePacks"] = ScorePacks;
				results["dropsTotal"] = DropsTotal;
				results["gainedChest"] = GainedChest;
				// Without a tournament the tournamentId key is left out entirely rather than set
				// to null.
				if (Tournament != null)
				{
					results["tournamentId"] = Tournament.UniqueId;
				}
				results["clanWarSyncBattle"] = ClanWarSyncBattle;
				results["notifyBattleEnd"] = NotifyBattleEnd;
			}
			else
			{
				Debug.LogWarning("MatchEndUserInfo json results should be different from null");
			}
			
			return json;
		}
	}
}
