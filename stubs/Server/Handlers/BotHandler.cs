// Stand-in for the metagame's bot check: clearBotFlag against the captcha the player was shown.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Server.Http;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class BotHandler
    {
        const int MaxWrongAnswers = 3;
        readonly GameState _state;
        readonly Captcha _captcha;
        readonly Dictionary<string, int> _wrongAnswers = new Dictionary<string, int>();

        public BotHandler(GameState state, Captcha captcha)
        {
            _state = state;
            _captcha = captcha;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register("metagame.metagameHandler.clearBotFlag", ClearBotFlag);
        }

        /// <summary>A right answer clears the flag; the third wrong one in a row bans the player for a day.</summary>
        JsonNode ClearBotFlag(Session session, JsonObject body)
        {
            var user = _state.RequirePublicUser(body, "userId");
            bool valid = _captcha.Check(user.PublicId, Json.Str(body, "answer"));
            bool banned = false;
            if (valid)
            {
                user.BotFlag = false;
                _wrongAnswers.Remove(user.PublicId);
            }
            else
            {
                int wrong;
                _wrongAnswers.TryGetValue(user.PublicId, out wrong);
                _wrongAnswers[user.PublicId] = ++wrong;
                if (wrong >= MaxWrongAnswers)
                {
                    banned = true;
                    user.BannedUntil = _state.Now.AddDays(1);
                    _wrongAnswers.Remove(user.PublicId);
                }
            }
            return new JsonObject { ["valid"] = valid, ["banned"] = banned };
        }
    }
}
