// Stand-in for the metagame's chest slots: chests won into free slots, one timed opening at a time,
// opening when the time is up or earlier for hard currency.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Server.Pomelo;
using Server.State;

namespace Server.Handlers
{
    public class ChestHandler
    {
        const string Prefix = "metagame.metagameHandler.";
        readonly GameState _state;
        readonly StoreHandler _store;

        public ChestHandler(GameState state, StoreHandler store)
        {
            _state = state;
            _store = store;
        }

        public void Register(PomeloServer pomelo)
        {
            pomelo.Register(Prefix + "getUserSlots", GetUserSlots);
            pomelo.Register(Prefix + "startOpeningChest", StartOpeningChest);
            pomelo.Register(Prefix + "openChest", OpenChest);
            pomelo.Register(Prefix + "openChestEarlier", OpenChestEarlier);
        }

        /// <summary>The chest a user wins next: every (cycle × order length)-th chest is the cycle's
        /// chest (largest cycle first), the others follow the catalogue's order. It goes into the first
        /// free slot; with none free it is lost. Answers the slot index or -1.</summary>
        public static int GiveChest(GameState state, UserRecord user)
        {
            var chests = state.Catalogue.Root["chests"];
            var order = (chests?["order"] as JsonArray ?? new JsonArray()).Select(n => ((string)n).ToLowerInvariant()).ToList();
            var cycles = (chests?["cycle"] as JsonObject ?? new JsonObject()).Select(p => new { Every = int.Parse(p.Key), Chest = ((string)p.Value).ToLowerInvariant() });
            if (order.Count == 0)
            {
                return -1;
            }
            int count = user.NumberReceivedChests + 1;
            var cycle = cycles.OrderByDescending(c => c.Every).FirstOrDefault(c => count % (c.Every * order.Count) == 0);
            string chestId = cycle != null ? cycle.Chest : order[(count - 1) % order.Count];
            user.NumberReceivedChests = count;
            int slot = user.ChestSlots.IndexOf(null);
            if (slot >= 0)
            {
                var chest = Catalogue.Get(state.Catalogue.Chests, chestId);
                user.ChestSlots[slot] = new ChestSlotRecord
                {
                    ItemId = chestId,
                    Rarity = (string)chest?["rarity"],
                    OpenSeconds = Catalogue.ReadPrice(chest)?.DeliverSeconds ?? 0
                };
            }
            return slot;
        }

        ChestSlotRecord Slot(UserRecord user, JsonObject body, out int index)
        {
            index = Json.Int(body, "slotIndex") ?? -1;
            if (index < 0 || index >= user.ChestSlots.Count || user.ChestSlots[index] == null)
            {
                throw new HandlerException(404, "no chest in slot " + index);
            }
            return user.ChestSlots[index];
        }

        JsonNode GetUserSlots(Session session, JsonObject body)
        {
            var user = _state.User(body);
            return new JsonObject { ["chestSlots"] = user.SlotsJson() };
        }

        JsonNode StartOpeningChest(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int index;
            var slot = Slot(user, body, out index);
            if (user.ChestSlots.Any(s => s != null && s.TimeOpened.HasValue))
            {
                throw new HandlerException(403, "a chest is already opening");
            }
            var now = _state.Now;
            double speed = Math.Max(1, Vip.Level(_state.Catalogue, user, now, "chestSpeedMultiplier", 1));
            slot.TimeOpened = now;
            slot.DeliverTimeNoVip = now.AddSeconds(slot.OpenSeconds);
            slot.DeliverTime = now.AddSeconds(slot.OpenSeconds / speed);
            return new JsonObject { ["chest"] = UserRecord.SlotJson(slot) };
        }

        JsonNode OpenChest(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int index;
            var slot = Slot(user, body, out index);
            if (!slot.DeliverTime.HasValue || slot.DeliverTime.Value > _state.Now)
            {
                throw new HandlerException(403, "chest not ready");
            }
            return Open(user, index, slot);
        }

        /// <summary>Opens a chest before its time for the skip cost of the time left (the whole
        /// opening time when it was not started).</summary>
        JsonNode OpenChestEarlier(Session session, JsonObject body)
        {
            var user = _state.User(body);
            int index;
            var slot = Slot(user, body, out index);
            var remaining = slot.DeliverTime.HasValue ? slot.DeliverTime.Value - _state.Now : TimeSpan.FromSeconds(slot.OpenSeconds);
            int cost = _store.SkipCost(remaining);
            if (user.HardCurrency < cost)
            {
                throw new HandlerException(403, "not enough currency");
            }
            user.HardCurrency -= cost;
            return Open(user, index, slot);
        }

        JsonNode Open(UserRecord user, int index, ChestSlotRecord slot)
        {
            user.ChestSlots[index] = null;
            return new JsonObject { ["chestRewards"] = Rewards.OpenChest(_state, user, slot.ItemId) };
        }
    }
}
