// Stand-in for the metagame's clanHandler routes: create, edit, search and suggest clans, memberships
// (apply, invite, approve or deny, promote or demote, kick, leave), clan war opt-in and the clan ranking.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ClanHandler
    {
        const string Prefix = "metagame.clanHandler.";
        readonly GameState _state;
        PomeloServer _pomelo;

        public ClanHandler(GameState state)
        {
            _state = state;
        }

        Clans Clans { get { return _state.Clans; } }

        JsonNode Rules { get { return _state.Catalogue.Root["clan"]; } }

        public void Register(PomeloServer pomelo)
        {
            _pomelo = pomelo;
            pomelo.Register(Prefix + "createClan", CreateClan);
            pomelo.Register(Prefix + "updateClan", UpdateClan);
            pomelo.Register(Prefix + "getUserClans", GetUserClans);
            pomelo.Register(Prefix + "getClan", GetClan);
            pomelo.Register(Prefix + "searchClans", SearchClans);
            pomelo.Register(Prefix + "getSuggestedClans", GetSuggestedClans);
            pomelo.Register(Prefix + "listClansSummaries", ListClansSummaries);
            pomelo.Register(Prefix + "applyForMembership", ApplyForMembership);
            pomelo.Register(Prefix + "inviteForMembership", InviteForMembership);
            pomelo.Register(Prefix + "approveOrDenyMembershipApplication", ApproveOrDenyMembershipApplication);
            pomelo.Register(Prefix + "approveOrDenyMembershipInvitation", ApproveOrDenyMembershipInvitation);
            pomelo.Register(Prefix + "promoteOrDemoteMember", PromoteOrDemoteMember);
            pomelo.Register(Prefix + "kickMember", KickMember);
            pomelo.Register(Prefix + "leaveClan", LeaveClan);
            pomelo.Register(Prefix + "setClanWarParticipation", SetClanWarParticipation);
            pomelo.Register(Prefix + "getTopClansByTrophies", GetTopClansByTrophies);
            pomelo.Register(Prefix + "getClanPositionInClansRanking", GetClanPositionInClansRanking);
        }

        /// <summary>The catalogue's clan type at the client's index (types in catalogue order).</summary>
        JsonNode Type(int clanType)
        {
            var types = Rules["types"] as JsonObject;
            if (types == null || clanType < 0 || clanType >= types.Count)
            {
                throw new HandlerException(400, "unknown clan type " + clanType);
            }
            return types.ElementAt(clanType).Value;
        }

        static bool Flag(JsonNode node, string key)
        {
            return node != null && node[key] != null && (bool)node[key];
        }

        /// <summary>Pushes clan.update to the online users among the given private ids.</summary>
        public static void PushUpdate(PomeloServer pomelo, IEnumerable<string> userIds, string clanId)
        {
            var ids = new HashSet<string>(userIds);
            foreach (var session in pomelo.Sessions.Where(s => s.UserId != null && ids.Contains(s.UserId)))
            {
                session.Push("clan.update", new JsonObject { ["clanId"] = clanId });
            }
        }

        void Changed(ClanRecord clan, params string[] others)
        {
            PushUpdate(_pomelo, clan.Members.Select(m => m.Key).Concat(others), clan.Id);
        }

        ClanRecord MemberClan(JsonObject body, UserRecord user)
        {
            var clan = Clans.Get(Json.RequireId(body, "clanId"));
            if (clan.Level(user.Id) == 0)
            {
                throw new HandlerException(403, "not a member of the clan");
            }
            return clan;
        }

        void ApplyFields(ClanRecord clan, JsonObject fields)
        {
            var metadata = fields["metadata"] as JsonObject ?? new JsonObject();
            var icon = metadata["icon"] as JsonObject ?? new JsonObject();
            int clanType = Json.Int(fields, "clanType") ?? 0;
            Type(clanType);
            string minimumRank = Json.Id(metadata, "minimumRank");
            if (minimumRank != null && Catalogue.Get(_state.Catalogue.Ranks, minimumRank) == null)
            {
                throw new HandlerException(400, "unknown rank " + minimumRank);
            }
            clan.ClanType = clanType;
            clan.MinimumRank = minimumRank ?? _state.Catalogue.Lowest(_state.Catalogue.Ranks, "scoreNeeded");
            clan.Pattern = Json.Id(icon, "pattern");
            clan.Background = Json.Id(icon, "background");
            clan.Description = Json.Str(metadata, "description") ?? string.Empty;
        }

        JsonNode CreateClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            if (Clans.ClanOf(user) != null)
            {
                throw new HandlerException(403, "already in a clan");
            }
            string name = Json.RequireStr(body, "name").Trim();
            if (name.Length < 3 || name.Length > 20)
            {
                throw new HandlerException(400, "invalid clan name");
            }
            if (Clans.All.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new HandlerException(409, "clan name taken");
            }
            var clan = new ClanRecord
            {
                Id = _state.NewId(),
                Name = name,
                OwnerId = user.Id,
                Medals = Catalogue.Int(_state.Catalogue.Root["clanWars"]?["medals"], "startingValue")
            };
            ApplyFields(clan, body);
            Clans.All[clan.Id] = clan;
            Clans.Join(clan, user, ClanRecord.OwnerLevel);
            return new JsonObject { ["clanId"] = clan.Id };
        }

        /// <summary>Badge, type, minimum rank and description; the name stays. Vice commanders and
        /// the owner may edit.</summary>
        JsonNode UpdateClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            if (clan.Level(user.Id) < ClanRecord.OwnerLevel - 1)
            {
                throw new HandlerException(403, "rank too low to edit the clan");
            }
            ApplyFields(clan, body["clan"] as JsonObject ?? new JsonObject());
            Changed(clan);
            return new JsonObject();
        }

        JsonObject InfoJson(ClanRecord clan)
        {
            return new JsonObject
            {
                ["clanId"] = clan.Id,
                ["name"] = clan.Name,
                ["metadata"] = Clans.MetadataJson(clan),
                ["membershipCount"] = clan.Members.Count
            };
        }

        /// <summary>The user's clans as the profile's "clans" field (HandlerResponses.UserProfile.Clan).</summary>
        public JsonObject ProfileClansJson(UserRecord user)
        {
            Func<ClanRecord, JsonObject> info = c =>
            {
                var json = InfoJson(c);
                var type = Type(c.ClanType);
                json["level"] = c.Level(user.Id);
                json["allowApplication"] = Flag(type, "allowApplication");
                json["autoJoin"] = Flag(type, "autoJoin");
                return json;
            };
            var now = _state.Now;
            var clans = Clans.All.Values;
            return new JsonObject
            {
                ["approved"] = List(clans.Where(c => c.Level(user.Id) > 0), info),
                ["pendingApplications"] = List(clans.Where(c => c.Applications.Contains(user.Id)), info),
                ["pendingInvites"] = List(clans.Where(c => c.Invites.Contains(user.Id)), info),
                ["denied"] = List(clans.Where(c => c.Denied.ContainsKey(user.Id) && c.Denied[user.Id] > now), info),
                ["banned"] = List(clans.Where(c => c.Banned.ContainsKey(user.Id) && c.Banned[user.Id] > now), info)
            };
        }

        static JsonArray List<T>(IEnumerable<T> items, Func<T, JsonObject> json)
        {
            return new JsonArray(items.Select(i => (JsonNode)json(i)).ToArray());
        }

        JsonNode GetUserClans(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clans = ProfileClansJson(user);
            clans.Remove("denied");
            clans.Remove("banned");
            return new JsonObject { ["clans"] = clans };
        }

        JsonObject MembershipJson(string userId, int level)
        {
            UserRecord user;
            _state.Users.TryGetValue(userId, out user);
            return new JsonObject { ["level"] = level, ["user"] = Clans.PlayerJson(user) };
        }

        JsonNode GetClan(Session session, JsonObject body)
        {
            var clan = Clans.Get(Json.RequireId(body, "clanId"));
            var now = _state.Now;
            bool monday = now.DayOfWeek == DayOfWeek.Monday;
            return new JsonObject
            {
                ["name"] = clan.Name,
                ["metadata"] = Clans.MetadataJson(clan),
                ["clanType"] = clan.ClanType,
                ["membershipCount"] = clan.Members.Count,
                ["owner"] = Clans.PlayerJson(_state.Users[clan.OwnerId]),
                ["roster"] = List(clan.Members, m => MembershipJson(m.Key, m.Value)),
                ["memberships"] = new JsonObject
                {
                    ["pendingApplications"] = List(clan.Applications, id => MembershipJson(id, 0)),
                    ["pendingInvites"] = List(clan.Invites, id => MembershipJson(id, 0)),
                    ["denied"] = List(clan.Denied.Where(d => d.Value > now), d => MembershipJson(d.Key, 0)),
                    ["banned"] = List(clan.Banned.Where(d => d.Value > now), d => MembershipJson(d.Key, 0))
                },
                ["clanWar"] = new JsonObject
                {
                    ["participating"] = clan.ParticipatingInWar,
                    ["isBattleDay"] = !monday,
                    ["isDefinitionDay"] = monday
                }
            };
        }

        JsonNode SearchClans(Session session, JsonObject body)
        {
            string term = (Json.Str(body, "term") ?? string.Empty).Trim();
            var found = Clans.All.Values.Where(c => c.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(c => c.Medals).Take(50);
            return new JsonObject { ["clans"] = List(found, InfoJson) };
        }

        /// <summary>Clans the user may join: taking applications, not full, the user's rank at
        /// least their minimum, best first.</summary>
        JsonNode GetSuggestedClans(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int from = Math.Max(0, Json.Int(body, "from") ?? 0);
            int size = Math.Max(0, Json.Int(body, "size") ?? 10);
            int maxMembers = Catalogue.Int(Rules, "maxMembers");
            var suggested = Clans.Ranking().Where(c => c.Level(user.Id) == 0 && Flag(Type(c.ClanType), "allowApplication") &&
                                                        c.Members.Count < maxMembers && RankAllows(user, c))
                .Skip(from).Take(size);
            return new JsonObject
            {
                ["clans"] = List(suggested, c => new JsonObject
                {
                    ["publicId"] = c.Id,
                    ["name"] = c.Name,
                    ["membershipCount"] = c.Members.Count,
                    ["metadata"] = Clans.MetadataJson(c)
                })
            };
        }

        bool RankAllows(UserRecord user, ClanRecord clan)
        {
            return Catalogue.Int(Catalogue.Get(_state.Catalogue.Ranks, user.RankId), "scoreNeeded") >=
                   Catalogue.Int(Catalogue.Get(_state.Catalogue.Ranks, clan.MinimumRank), "scoreNeeded");
        }

        JsonNode ListClansSummaries(Session session, JsonObject body)
        {
            var ids = (body["clanIds"] as JsonArray ?? new JsonArray()).Select(n => ((string)n).ToLowerInvariant());
            var clans = ids.Where(id => Clans.All.ContainsKey(id)).Select(id => Clans.All[id]);
            return new JsonObject
            {
                ["success"] = true,
                ["clans"] = List(clans, c => new JsonObject
                {
                    ["publicID"] = c.Id,
                    ["name"] = c.Name,
                    ["metadata"] = Clans.MetadataJson(c),
                    ["membershipCount"] = c.Members.Count,
                    ["allowApplication"] = Flag(Type(c.ClanType), "allowApplication"),
                    ["autoJoin"] = Flag(Type(c.ClanType), "autoJoin")
                })
            };
        }

        /// <summary>Adds the user as a member, checking that the clan has room.</summary>
        void Admit(ClanRecord clan, UserRecord user)
        {
            if (Clans.ClanOf(user) != null)
            {
                throw new HandlerException(403, "already in a clan");
            }
            if (clan.Members.Count >= Catalogue.Int(Rules, "maxMembers"))
            {
                throw new HandlerException(403, "clan full");
            }
            Clans.Join(clan, user, 1);
        }

        /// <summary>Open clans take the user at once, clans on request keep the application;
        /// closed clans, a rank under the minimum, a ban or a recent denial refuse it.</summary>
        JsonNode ApplyForMembership(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = Clans.Get(Json.RequireId(body, "clanId"));
            var type = Type(clan.ClanType);
            DateTime until;
            if (!Flag(type, "allowApplication"))
            {
                throw new HandlerException(403, "clan takes no applications");
            }
            if (!RankAllows(user, clan))
            {
                throw new HandlerException(403, "rank under the clan's minimum");
            }
            if ((clan.Banned.TryGetValue(user.Id, out until) || clan.Denied.TryGetValue(user.Id, out until)) && until > _state.Now)
            {
                throw new HandlerException(403, "may not apply again yet");
            }
            if (Flag(type, "autoJoin"))
            {
                Admit(clan, user);
            }
            else if (Clans.ClanOf(user) != null)
            {
                throw new HandlerException(403, "already in a clan");
            }
            else if (!clan.Applications.Contains(user.Id))
            {
                clan.Applications.Add(user.Id);
            }
            Changed(clan);
            return new JsonObject();
        }

        JsonNode InviteForMembership(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            var invitee = _state.RequirePublicUser(body, "inviteeId");
            if (user.Id != clan.OwnerId && clan.Level(user.Id) < Catalogue.Int(Rules, "minLevelToCreateInvitation"))
            {
                throw new HandlerException(403, "rank too low to invite");
            }
            if (Clans.ClanOf(invitee) != null)
            {
                throw new HandlerException(403, "invitee already in a clan");
            }
            if (!clan.Invites.Contains(invitee.Id))
            {
                clan.Invites.Add(invitee.Id);
            }
            Changed(clan, invitee.Id);
            return new JsonObject();
        }

        static bool Approves(JsonObject body)
        {
            string action = Json.RequireStr(body, "action");
            if (action != "approve" && action != "deny")
            {
                throw new HandlerException(400, "action must be approve or deny");
            }
            return action == "approve";
        }

        JsonNode ApproveOrDenyMembershipApplication(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            var applicant = _state.RequirePublicUser(body, "applicantId");
            bool approve = Approves(body);
            if (user.Id != clan.OwnerId && clan.Level(user.Id) < Catalogue.Int(Rules, "minLevelToAcceptApplication"))
            {
                throw new HandlerException(403, "rank too low to answer applications");
            }
            if (!clan.Applications.Contains(applicant.Id))
            {
                throw new HandlerException(404, "no such application");
            }
            if (approve)
            {
                Admit(clan, applicant);
            }
            else
            {
                clan.Applications.Remove(applicant.Id);
                clan.Denied[applicant.Id] = _state.Now.AddSeconds(Catalogue.Int(Rules, "cooldownAfterDeny"));
            }
            Changed(clan, applicant.Id);
            return new JsonObject();
        }

        JsonNode ApproveOrDenyMembershipInvitation(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = Clans.Get(Json.RequireId(body, "clanId"));
            bool approve = Approves(body);
            if (!clan.Invites.Contains(user.Id))
            {
                throw new HandlerException(404, "no such invitation");
            }
            if (approve)
            {
                Admit(clan, user);
            }
            else
            {
                clan.Invites.Remove(user.Id);
            }
            Changed(clan, user.Id);
            return new JsonObject();
        }

        /// <summary>The acting member must outrank the target by the catalogue's offset (the owner
        /// always may); levels stay between member (1) and vice commander (4).</summary>
        UserRecord Target(JsonObject body, UserRecord user, ClanRecord clan, string offsetField, int minLevel)
        {
            var target = _state.RequirePublicUser(body, "playerId");
            int level = clan.Level(target.Id);
            if (level == 0)
            {
                throw new HandlerException(404, "player not in the clan");
            }
            if (target.Id == clan.OwnerId || target.Id == user.Id)
            {
                throw new HandlerException(403, "cannot change the owner or oneself");
            }
            int own = clan.Level(user.Id);
            if (user.Id != clan.OwnerId && (own < minLevel || own - level < Catalogue.Int(Rules, offsetField)))
            {
                throw new HandlerException(403, "rank too low");
            }
            return target;
        }

        JsonNode PromoteOrDemoteMember(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            string action = Json.RequireStr(body, "action");
            if (action != "promote" && action != "demote")
            {
                throw new HandlerException(400, "action must be promote or demote");
            }
            bool promote = action == "promote";
            var target = Target(body, user, clan, promote ? "minLevelOffsetToPromoteMember" : "minLevelOffsetToDemoteMember", 1);
            int level = clan.Level(target.Id) + (promote ? 1 : -1);
            if (level < 1 || level >= ClanRecord.OwnerLevel)
            {
                throw new HandlerException(403, "no level to " + action + " to");
            }
            clan.SetLevel(target.Id, level);
            Changed(clan);
            return new JsonObject();
        }

        JsonNode KickMember(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            var target = Target(body, user, clan, "minLevelOffsetToRemoveMember", Catalogue.Int(Rules, "minLevelToRemoveMember"));
            Clans.Remove(clan, target);
            clan.Banned[target.Id] = _state.Now.AddSeconds(Catalogue.Int(Rules, "cooldownAfterDelete"));
            Changed(clan, target.Id);
            return new JsonObject();
        }

        JsonNode LeaveClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            Clans.Remove(clan, user);
            Changed(clan, user.Id);
            return new JsonObject();
        }

        /// <summary>Commanders and vice commanders opt the clan in or out; clans that opted in are
        /// paired into wars, and every member hears of it.</summary>
        JsonNode SetClanWarParticipation(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = MemberClan(body, user);
            if (clan.Level(user.Id) < ClanRecord.OwnerLevel - 1)
            {
                throw new HandlerException(403, "rank too low to opt in");
            }
            clan.ParticipatingInWar = Json.Bool(body, "participate");
            var changed = new List<ClanRecord> { clan };
            foreach (var war in Clans.PairClans(_state))
            {
                changed.AddRange(war.ClanIds.Select(id => Clans.All[id]));
            }
            foreach (var c in changed.Distinct())
            {
                var ids = new HashSet<string>(c.Members.Select(m => m.Key));
                foreach (var s in _pomelo.Sessions.Where(s => s.UserId != null && ids.Contains(s.UserId)))
                {
                    s.Push("clanwar.setParticipation", new JsonObject { ["participating"] = c.ParticipatingInWar });
                }
                Changed(c);
            }
            return new JsonObject { ["participating"] = clan.ParticipatingInWar };
        }

        JsonObject RankJson(ClanRecord clan, int rank)
        {
            return new JsonObject
            {
                ["clanId"] = clan.Id,
                ["score"] = clan.Medals,
                ["rank"] = rank,
                ["name"] = clan.Name,
                ["lastWarResult"] = clan.LastWarResult,
                ["currentRank"] = rank,
                ["previousRank"] = rank,
                ["metadata"] = Clans.MetadataJson(clan)
            };
        }

        JsonNode GetTopClansByTrophies(Session session, JsonObject body)
        {
            int size = Math.Max(0, Json.Int(body, "pageSize") ?? 10);
            int page = Math.Max(0, Json.Int(body, "page") ?? 0);
            Clans.EndWars(_state);
            var ranking = Clans.Ranking();
            return new JsonObject
            {
                ["success"] = true,
                ["clans"] = List(Enumerable.Range(page * size, Math.Max(0, Math.Min(size, ranking.Count - page * size))), i => RankJson(ranking[i], i + 1))
            };
        }

        JsonNode GetClanPositionInClansRanking(Session session, JsonObject body)
        {
            var clan = Clans.Get(Json.RequireId(body, "clanId"));
            Clans.EndWars(_state);
            return RankJson(clan, Clans.Ranking().IndexOf(clan) + 1);
        }
    }
}
