// Stand-in for the metagame's clanHandler: clans with a commander and members, joining by type
// (open, on request, closed), search and suggestions; members get a clan.update push on changes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ClanRecord
    {
        public string Id;
        public string Name;
        public int ClanType;
        public JsonObject Metadata;
        public long Score;
        /// <summary>Member private id → membership level, in joining order.</summary>
        public List<KeyValuePair<string, int>> Members = new List<KeyValuePair<string, int>>();
        public List<string> PendingApplications = new List<string>();
    }

    public class ClanHandler
    {
        const string Prefix = "metagame.clanHandler.";
        readonly GameState _state;
        readonly Dictionary<string, ClanRecord> _clans = new Dictionary<string, ClanRecord>();
        PomeloServer _pomelo;

        public ClanHandler(GameState state)
        {
            _state = state;
            state.ClansOfUser = ClansJson;
        }

        public void Register(PomeloServer pomelo)
        {
            _pomelo = pomelo;
            pomelo.Register(Prefix + "createClan", CreateClan);
            pomelo.Register(Prefix + "updateClan", UpdateClan);
            pomelo.Register(Prefix + "getUserClans", GetUserClans);
            pomelo.Register(Prefix + "getClan", GetClan);
            pomelo.Register(Prefix + "searchClans", SearchClans);
            pomelo.Register(Prefix + "getSuggestedClans", GetSuggestedClans);
            pomelo.Register(Prefix + "applyForMembership", ApplyForMembership);
            pomelo.Register(Prefix + "leaveClan", LeaveClan);
        }

        JsonNode Rules { get { return _state.Catalogue.Root["clan"]; } }

        int Level(string role)
        {
            return Catalogue.Int(Rules?["membership"]?["levels"], role, role == "Commander" ? 5 : 1);
        }

        /// <summary>The clan type's flags; clanType is the index of the type in the catalogue.</summary>
        JsonNode Type(ClanRecord clan)
        {
            var types = (Rules?["types"] as JsonObject ?? new JsonObject()).Select(p => p.Value).ToList();
            return clan.ClanType >= 0 && clan.ClanType < types.Count ? types[clan.ClanType] : null;
        }

        bool Flag(ClanRecord clan, string flag)
        {
            var type = Type(clan);
            return type != null && type[flag] != null && (bool)type[flag];
        }

        ClanRecord Clan(JsonObject body)
        {
            string id = Json.RequireId(body, "clanId");
            ClanRecord clan;
            if (!_clans.TryGetValue(id, out clan))
            {
                throw new HandlerException(404, "unknown clan " + id);
            }
            return clan;
        }

        JsonObject MetadataJson(ClanRecord clan)
        {
            var metadata = (JsonObject)clan.Metadata.DeepClone();
            metadata["score"] = clan.Score;
            return metadata;
        }

        /// <summary>The clan lists of a user's profile (approved, pendingApplications, pendingInvites).</summary>
        JsonObject ClansJson(UserRecord user)
        {
            Func<ClanRecord, JsonNode> info = clan => new JsonObject
            {
                ["clanId"] = clan.Id,
                ["name"] = clan.Name,
                ["metadata"] = MetadataJson(clan),
                ["level"] = clan.Members.Where(m => m.Key == user.Id).Select(m => m.Value).FirstOrDefault(),
                ["allowApplication"] = Flag(clan, "allowApplication"),
                ["autoJoin"] = Flag(clan, "autoJoin"),
                ["membershipCount"] = clan.Members.Count
            };
            return new JsonObject
            {
                ["approved"] = new JsonArray(_clans.Values.Where(c => c.Members.Any(m => m.Key == user.Id)).Select(info).ToArray()),
                ["pendingApplications"] = new JsonArray(_clans.Values.Where(c => c.PendingApplications.Contains(user.Id)).Select(info).ToArray()),
                ["pendingInvites"] = new JsonArray()
            };
        }

        JsonObject PlayerJson(UserRecord user)
        {
            return new JsonObject
            {
                ["publicId"] = user.PublicId,
                ["name"] = user.Name,
                ["metadata"] = new JsonObject
                {
                    ["countryFlagId"] = user.CountryFlagId,
                    ["rankId"] = user.RankId,
                    ["totalScore"] = user.TotalScore,
                    ["leagueScore"] = user.LeagueScore,
                    ["leagueId"] = user.LeagueId
                }
            };
        }

        void Notify(ClanRecord clan, string exceptUserId)
        {
            var members = new HashSet<string>(clan.Members.Select(m => m.Key).Where(id => id != exceptUserId));
            foreach (var session in _pomelo.Sessions.Where(s => s.UserId != null && members.Contains(s.UserId)))
            {
                session.Push("clan.update", new JsonObject { ["clanId"] = clan.Id });
            }
        }

        void Join(ClanRecord clan, UserRecord user, int level)
        {
            clan.PendingApplications.Remove(user.Id);
            foreach (var other in _clans.Values)
            {
                other.PendingApplications.Remove(user.Id);
            }
            clan.Members.Add(new KeyValuePair<string, int>(user.Id, level));
            user.ClanId = clan.Id;
            user.ClanName = clan.Name;
        }

        JsonNode CreateClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            if (!string.IsNullOrEmpty(user.ClanId))
            {
                throw new HandlerException(403, "already in a clan");
            }
            string name = Json.RequireStr(body, "name").Trim();
            if (_clans.Values.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new HandlerException(409, "clan name taken");
            }
            var clan = new ClanRecord
            {
                Id = _state.NewId(),
                Name = name,
                ClanType = Json.Int(body, "clanType") ?? 0,
                Metadata = body["metadata"] as JsonObject != null ? (JsonObject)body["metadata"].DeepClone() : new JsonObject()
            };
            _clans[clan.Id] = clan;
            Join(clan, user, Level("Commander"));
            return new JsonObject { ["clanId"] = clan.Id };
        }

        JsonNode UpdateClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = Clan(body);
            if (!clan.Members.Any(m => m.Key == user.Id && m.Value >= Level("ViceCommander")))
            {
                throw new HandlerException(403, "only the clan's leaders may change it");
            }
            var changes = body["clan"] as JsonObject ?? new JsonObject();
            if (changes["name"] != null)
            {
                clan.Name = (string)changes["name"];
                foreach (var member in clan.Members)
                {
                    _state.Users[member.Key].ClanName = clan.Name;
                }
            }
            if (changes["clanType"] != null)
            {
                clan.ClanType = Json.Int(changes, "clanType") ?? clan.ClanType;
            }
            if (changes["metadata"] is JsonObject)
            {
                clan.Metadata = (JsonObject)changes["metadata"].DeepClone();
            }
            Notify(clan, user.Id);
            return new JsonObject();
        }

        JsonNode GetUserClans(Session session, JsonObject body)
        {
            var user = _state.User(body);
            return new JsonObject { ["clans"] = ClansJson(user) };
        }

        JsonNode GetClan(Session session, JsonObject body)
        {
            var clan = Clan(body);
            var owner = clan.Members.OrderByDescending(m => m.Value).Select(m => _state.Users[m.Key]).First();
            var now = _state.Now;
            var warDate = UserHandler.ClanWarDate(now);
            return new JsonObject
            {
                ["name"] = clan.Name,
                ["metadata"] = MetadataJson(clan),
                ["clanType"] = clan.ClanType,
                ["membershipCount"] = clan.Members.Count,
                ["owner"] = PlayerJson(owner),
                ["roster"] = new JsonArray(clan.Members.Select(m => (JsonNode)new JsonObject
                {
                    ["level"] = m.Value,
                    ["user"] = PlayerJson(_state.Users[m.Key])
                }).ToArray()),
                ["memberships"] = new JsonObject
                {
                    ["pendingApplications"] = new JsonArray(clan.PendingApplications.Select(id => (JsonNode)new JsonObject
                    {
                        ["level"] = 0,
                        ["user"] = PlayerJson(_state.Users[id])
                    }).ToArray()),
                    ["pendingInvites"] = new JsonArray(),
                    ["denied"] = new JsonArray(),
                    ["banned"] = new JsonArray()
                },
                ["clanWar"] = new JsonObject
                {
                    ["participating"] = false,
                    ["isBattleDay"] = warDate["isWarBattleDay"].DeepClone(),
                    ["isDefinitionDay"] = warDate["isWarDefinitionDay"].DeepClone()
                }
            };
        }

        JsonNode SearchClans(Session session, JsonObject body)
        {
            string term = (Json.Str(body, "term") ?? string.Empty).Trim();
            var found = _clans.Values.Where(c => c.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(c => c.Name);
            return new JsonObject
            {
                ["clans"] = new JsonArray(found.Select(c => (JsonNode)new JsonObject
                {
                    ["name"] = c.Name,
                    ["metadata"] = MetadataJson(c),
                    ["membershipCount"] = c.Members.Count,
                    ["clanId"] = c.Id
                }).ToArray())
            };
        }

        /// <summary>Clans the user could join at once: open and not full, the most populated first.</summary>
        JsonNode GetSuggestedClans(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int max = Catalogue.Int(Rules, "maxMembers", 30);
            var open = _clans.Values.Where(c => Flag(c, "autoJoin") && c.Members.Count < max && c.Id != user.ClanId)
                .OrderByDescending(c => c.Members.Count).ThenBy(c => c.Name)
                .Skip(Json.Int(body, "from") ?? 0).Take(Json.Int(body, "size") ?? 10);
            return new JsonObject
            {
                ["clans"] = new JsonArray(open.Select(c => (JsonNode)new JsonObject
                {
                    ["publicId"] = c.Id,
                    ["name"] = c.Name,
                    ["membershipCount"] = c.Members.Count,
                    ["metadata"] = MetadataJson(c)
                }).ToArray())
            };
        }

        /// <summary>An open clan takes the user at once, a clan on request records the application,
        /// a closed or full clan refuses.</summary>
        JsonNode ApplyForMembership(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = Clan(body);
            if (!string.IsNullOrEmpty(user.ClanId))
            {
                throw new HandlerException(403, "already in a clan");
            }
            if (clan.Members.Count >= Catalogue.Int(Rules, "maxMembers", 30))
            {
                throw new HandlerException(403, "clan is full");
            }
            if (Flag(clan, "autoJoin"))
            {
                Join(clan, user, Level("Member"));
            }
            else if (Flag(clan, "allowApplication"))
            {
                if (!clan.PendingApplications.Contains(user.Id))
                {
                    clan.PendingApplications.Add(user.Id);
                }
            }
            else
            {
                throw new HandlerException(403, "clan takes no applications");
            }
            Notify(clan, user.Id);
            return new JsonObject();
        }

        /// <summary>A commander who leaves hands the command to the longest-serving member of the
        /// highest level; the last member to leave ends the clan.</summary>
        JsonNode LeaveClan(Session session, JsonObject body)
        {
            var user = _state.User(body);
            var clan = Clan(body);
            int index = clan.Members.FindIndex(m => m.Key == user.Id);
            if (index < 0)
            {
                throw new HandlerException(403, "not a member");
            }
            bool commander = clan.Members[index].Value >= Level("Commander");
            clan.Members.RemoveAt(index);
            user.ClanId = null;
            user.ClanName = null;
            if (clan.Members.Count == 0)
            {
                _clans.Remove(clan.Id);
                return new JsonObject();
            }
            if (commander)
            {
                int best = clan.Members.Max(m => m.Value);
                int heir = clan.Members.FindIndex(m => m.Value == best);
                clan.Members[heir] = new KeyValuePair<string, int>(clan.Members[heir].Key, Level("Commander"));
            }
            Notify(clan, user.Id);
            return new JsonObject();
        }
    }
}
