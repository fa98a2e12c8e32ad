// Stand-in for the metagame's social account routes of userHandler: look up and link Facebook, Game Center
// and Google Play ids (error codes as MetagameHandlerClient.UrResponseCode).
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class AccountHandler
    {
        const string Prefix = "metagame.userHandler.";
        const int MissingFields = 449;
        const int InvalidToken = 444;
        const int NoAccountAssociated = 445;
        const int AccountAlreadySynced = 446;
        const int FacebookAlreadyAssociated = 447;
        const int GameCenterAlreadyAssociated = 448;
        readonly GameState _state;

        public AccountHandler(GameState state)
        {
            _state = state;
        }

        public void Register(PomeloServer pomelo)
        {
            Register(pomelo, "Facebook", "facebook", "fb", FacebookAlreadyAssociated);
            Register(pomelo, "Gamecenter", "gamecenter", "gamecenter", GameCenterAlreadyAssociated);
            Register(pomelo, "Googleplay", "googleplay", "googleplay", GameCenterAlreadyAssociated);
        }

        void Register(PomeloServer pomelo, string name, string platform, string field, int alreadyAssociated)
        {
            pomelo.Register(Prefix + "getUserWith" + name + "Id", (s, b) => GetUserWithSocialId(b, platform, field));
            pomelo.Register(Prefix + "link" + name + "Account", (s, b) => LinkAccount(b, platform, field, alreadyAssociated));
        }

        /// <summary>The social id of the request; the platform's token must come with it.</summary>
        static string SocialId(JsonObject body, string field)
        {
            string id = Json.Str(body, field + "Id");
            string token = Json.Str(body, field + "Token");
            if (id == null || token == null)
            {
                throw new HandlerException(MissingFields, "missing " + field + "Id or " + field + "Token");
            }
            if (id.Length == 0 || token.Length == 0)
            {
                throw new HandlerException(InvalidToken, "invalid " + field + " token");
            }
            return id;
        }

        UserRecord Owner(string platform, string socialId)
        {
            return _state.Users.Values.FirstOrDefault(u =>
            {
                string linked;
                return u.SocialIds.TryGetValue(platform, out linked) && linked == socialId;
            });
        }

        JsonNode GetUserWithSocialId(JsonObject body, string platform, string field)
        {
            var owner = Owner(platform, SocialId(body, field));
            if (owner == null)
            {
                throw new HandlerException(NoAccountAssociated, "no account associated");
            }
            return new JsonObject { ["userId"] = owner.Id, ["publicId"] = owner.PublicId };
        }

        /// <summary>Links the social id to the user: refused when another user has it, or when the
        /// user already has another id of that platform.</summary>
        JsonNode LinkAccount(JsonObject body, string platform, string field, int alreadyAssociated)
        {
            var user = _state.User(body);
            string socialId = SocialId(body, field);
            var owner = Owner(platform, socialId);
            if (owner != null && owner != user)
            {
                throw new HandlerException(alreadyAssociated, platform + " account already associated");
            }
            string linked;
            if (user.SocialIds.TryGetValue(platform, out linked) && linked != socialId)
            {
                throw new HandlerException(AccountAlreadySynced, "account already linked to another " + platform + " id");
            }
            user.SocialIds[platform] = socialId;
            return new JsonObject();
        }
    }
}
