// Stand-in for the metagame's battle history and abuse report routes of metagameHandler.
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ProfileHandler
    {
        const string Prefix = "metagame.metagameHandler.";
        const int HistoryLength = 10;
        static readonly string[] Reasons =
        {
            "realLifeThreat", "childSolicitationOrViolence", "sexualObsceneOrVulgarContent",
            "hateSpeechOrDerogatoryReligiousReferences", "harassmentOrStalking", "spamOrAdvertising",
            "cheatOrHackInfo", "offensiveLanguageOrContent", "scrollingOrExcessiveChat"
        };
        readonly GameState _state;

        public ProfileHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getBattleHistory", GetBattleHistory);
            pomelo.Register(Prefix + "reportAbuse", ReportAbuse);
        }

        static bool Played(JsonObject battle, string publicId)
        {
            var players = battle["matchResults"]?["playersResults"] as JsonArray;
            return players != null && players.Any(p => string.Equals((string)p["publicId"], publicId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The player's latest battles, newest first.</summary>
        JsonNode GetBattleHistory(Session session, JsonObject body)
        {
            var user = _state.RequirePublicUser(body, "userPublicId");
            var battles = _state.BattleHistory.Where(b => Played(b, user.PublicId)).Reverse().Take(HistoryLength);
            return new JsonObject { ["battleHistories"] = new JsonArray(battles.Select(b => b.DeepClone()).ToArray()) };
        }

        JsonNode ReportAbuse(Session session, JsonObject body)
        {
            var reporter = _state.User(body);
            var offender = _state.RequirePublicUser(body, "offenderPublicId");
            string reason = Json.Str(body, "reason");
            if (reason != null && !Reasons.Contains(reason))
            {
                throw new HandlerException(400, "unknown reason " + reason);
            }
            if (offender == reporter)
            {
                throw new HandlerException(400, "cannot report yourself");
            }
            _state.AbuseReports.Add(new JsonObject
            {
                ["reporterPublicId"] = reporter.PublicId,
                ["offenderPublicId"] = offender.PublicId,
                ["reason"] = reason,
                ["metadata"] = body["metadata"] == null ? null : body["metadata"].DeepClone(),
                ["date"] = Json.Date(_state.Now)
            });
            return new JsonObject();
        }
    }
}
