using System;
using System.Collections.Generic;
using System.Linq;
using TankNetwork;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Game.Tests
{
  // Power-ups in battle, cards and map pickups, on the room server.
  public class JobsPowerUpTests
  {
    /// <summary>A match on the room server (the program started with --room-server) joined over UNET by the program's own
    /// user, so that App's profile is the player's local inventory and deck: the client's copy of its tank (the local
    /// player, made by a spawn handler as the client's network manager makes it) and the server's.</summary>
    internal sealed class Match : IDisposable
    {
      public GameFixture Game;
      public NetworkClient Client = new NetworkClient();
      public TankController ServerTank;
      public TankController ClientTank;
      public readonly List<PowerUpEvent> PickUps = new List<PowerUpEvent>();
      public readonly List<WorldEvent> WorldEvents = new List<WorldEvent>();

      public Match(Action<Server.ServerStandIn, Server.State.UserRecord> arrange = null)
      {
        int roomPort = GameFixture.FreePort();
        Game = new GameFixture(arrange, roomPort);
        Assert.True(Game.Run(() => App.NetworkManager.GameRules != null, 60f));

        var tank = App.UserProfile.EquippedTank.Data;
        ClientScene.RegisterSpawnHandler(tank.PrefabAssetId, (position, assetId) =>
        {
          ClientScene.UnregisterSpawnHandler(assetId);
          var copy = (GameObject)UnityEngine.Object.Instantiate(tank.Prefab, position, Quaternion.identity);
          copy.GetComponent<TankController>().SetVisual(new ServerTankVisual());
          return copy;
        }, go => UnityEngine.Object.Destroy(go));
        bool accepted = false;
        Client.RegisterHandler(TankNetworkManager.ClientToken, msg => accepted = true);
        Client.RegisterHandler(MsgType.Connect, msg => Client.Send(TankNetworkManager.ClientToken, GameFixture.GameMessage("NetworkUniqueIdMessage", new UniqueId(Game.User.PublicId))));
        Client.RegisterHandler(TankNetworkManager.TankPickUpItem, msg => PickUps.Add(msg.ReadMessage<PowerUpEvent>()));
        Client.RegisterHandler(TankNetworkManager.ServerWorldEvents, msg =>
        {
          var list = msg.ReadMessage<NetworkMessageList<WorldEvent>>();
          for (int i = 0; i < list.Count; i++)
            WorldEvents.Add(list[i]);
        });
        Client.Connect("127.0.0.1", roomPort);
        Engine.RunRealtime(20f, () => accepted);
        Assert.True(accepted);
        ClientScene.Ready(Client.connection);
        ClientScene.AddPlayer(0);
        Engine.RunRealtime(10f, () => ClientTank != null || (ClientTank = ClientScene.localPlayers.Select(p => p.gameObject ? p.gameObject.GetComponent<TankController>() : null).FirstOrDefault()) != null);
        Assert.NotNull(ClientTank);
        ServerTank = App.NetworkManager.SpawnedOnServer.Values.First(c => !c.IsBot && c.isValid).TankController;
      }

      public void Dispose()
      {
        Client.Shutdown();
        NetworkServer.Shutdown();
        Game.Dispose();
      }
    }

    [Fact]
    public void ShieldCardLeavesTheInventoryAndAbsorbsHalfTheDamageOnTheRoomServer()
    {
      using (var match = new Match())
      {
        var shield = Resources.Load<PowerUpCardData>("Data/PowerUpCards/Shield");
        Assert.Equal(shield.UniqueId, App.UserProfile.GetPowerUpCardIdForSlot(0));
        int cards = App.UserProfile.Inventory.GetAmount(shield.CreateItem());

        match.ClientTank.ActivateCardPowerUp(0, match.ClientTank.transform.position);
        Assert.Equal(cards - 1, App.UserProfile.Inventory.GetAmount(shield.CreateItem()));
        Assert.Equal(UniqueId.Empty, App.UserProfile.GetPowerUpCardIdForSlot(0));

        var me = match.ServerTank;
        Engine.RunRealtime(5f, () => me.ActivePowerUpArmor > 0f);
        Assert.Equal(((DefenseCardData)shield).ShieldProtection, me.ActivePowerUpArmor);
        int energy = me.Energy;
        var bot = App.NetworkManager.SpawnedOnServer.Values.First(c => c.IsBot && c.isValid).TankController;
        me.ApplyDamage(10, bot);
        Assert.Equal(energy - 5, me.Energy);
      }
    }

    /// <summary>In an online battle (the game joined to the room server process), the shield card pressed on the HUD's
    /// deck, its button and then the card, leaves the inventory and its slot, and the room spawns the shield for the player.
    /// The card shows its active background and its activate clip folds the deck, the card staying while its shield runs;
    /// a hit flashes the shield on the client until the flash's end. The client shows the room's fix pack, none of its own.</summary>
    [Fact]
    public void ShieldCardPressedOnTheHudDeckIsPlayedInTheRoom()
    {
      using (var match = new RoomMatch())
      {
        var shield = Resources.Load<PowerUpCardData>("Data/PowerUpCards/Shield");
        int cards = App.UserProfile.Inventory.GetAmount(shield.CreateItem());
        var hud = Utils.FindTypeTag<GameHud>();
        var deck = GameFixture.Field<GameplayBattleDeck>(hud, "_battleDeck");
        var card = GameFixture.Field<List<PowerUpCardButton>>(hud, "_powerUpCardButtons")[0];
        var activeBackground = GameFixture.Field<UnityEngine.UI.Image>(card, "_activeBG").gameObject;
        // The deck shows its cards as the battle starts and folds them 3 s later.
        Assert.True(match.Game.Run(() => deck.Opened, 30f));
        Assert.True(match.Game.Run(() => !deck.Opened, 10f));
        GameFixture.Press(GameFixture.Field<GameScreen.Window>(deck, "_openButton"));
        Assert.True(match.Game.Run(() => card.Interactable, 2f));
        Assert.False(activeBackground.activeSelf);
        GameFixture.Press(card);
        Assert.Equal(cards - 1, App.UserProfile.Inventory.GetAmount(shield.CreateItem()));
        Assert.Equal(UniqueId.Empty, App.UserProfile.GetPowerUpCardIdForSlot(0));
        Assert.True(activeBackground.activeSelf);
        Assert.True(match.Game.Run(() => !deck.Opened, 2f));
        ShieldPowerUpController controller = null;
        // The shield is the room's (another process): its spawn is waited for in real time, as the fix pack's below.
        Assert.True(GameFixture.Realtime(() => (controller = UnityEngine.Object.FindObjectsOfType<ShieldPowerUpController>().FirstOrDefault(s => GameFixture.Field<TankController>(s, "_caster") == match.Player)) != null, 20f));
        Assert.True(card.gameObject.activeSelf && card.Activated);

        // The room's hit message on the shielded tank (the client's ClientReceiveHit) flashes the shield for its curve's time.
        match.Player.ClientReceiveHit(match.OtherTank, match.Player.transform.position, Vector3.up, TankController.TankArea.Front);
        var material = GameFixture.Field<Renderer>(controller, "_renderer").material;
        Assert.True(match.Game.Run(() => material.GetFloat("_AlphaMin") > 0f, 1f));
        Assert.True(match.Game.Run(() => !GameFixture.Field<bool>(controller, "_wasHit"), 2f));
        Assert.Equal(0f, material.GetFloat("_AlphaMin"));

        Assert.True(GameFixture.Realtime(() => UnityEngine.Object.FindObjectsOfType<FixPackItem>().Any(), 15f));
        Assert.All(UnityEngine.Object.FindObjectsOfType<FixPackItem>(), pack => Assert.True(pack.GetComponent<NetworkIdentity>().isClient));
      }
    }

    [Fact]
    public void TankDrivenOntoAFixPackIsRepairedAndTheClientToldOfThePickUp()
    {
      using (var match = new Match())
      {
        var me = match.ServerTank;
        me.ApplyDamage(me.Energy / 2, me);
        int damaged = me.Energy;
        // The map's pack point is put a few metres ahead of the player's tank, before the spawner's first drop (a bot
        // may take a pack first: the spawner drops another 10 s later).
        var spawner = Utils.FindTypeTag<ItemsSpawner>();
        Assert.False(spawner.Spawned.Any());
        var item = me.transform.position + me.transform.forward * 5f;
        spawner.transform.Find("ItemPoint1").position = item;
        Engine.RunRealtime(25f, () => FindPack(item));
        Assert.True(FindPack(item));

        // The stick is relative to the turret: the turret aims at the pack and the stick pushes straight ahead.
        for (int tick = 1; tick < 200 && match.PickUps.Count == 0; tick++)
        {
          var toItem = item - me.transform.position;
          var inputs = new NetworkMessageList<UserInput>();
          inputs.Add(new UserInput { tick = tick, direction = new Vector2(0, 1), turretAngle = Mathf.Atan2(toItem.x, toItem.z) * Mathf.Rad2Deg });
          match.Client.Send(TankNetworkManager.ClientInputs, inputs);
          Engine.RunRealtime(0.05f);
        }
        Assert.Equal((short)2, Assert.Single(match.PickUps).powerUpType);
        Assert.Equal(me.UserId, match.PickUps[0].whoId);
        Assert.Equal(1, me.nFixPacks);
        Assert.True(me.Energy > damaged);
        Assert.False(FindPack(item));
      }
    }

    private static TankController Bot()
    {
      TankController bot = null;
      Engine.RunRealtime(10f, () => (bot = App.NetworkManager.SpawnedOnServer.Values.Where(c => c.IsBot && c.isValid).Select(c => c.TankController).FirstOrDefault()) != null);
      Assert.NotNull(bot);
      return bot;
    }

    [Fact]
    public void ActivePickUpPowerUpsAndCardChangesMultiplyTheDamageOfAHit()
    {
      using (var match = new Match())
      {
        var me = match.ServerTank;
        var bot = Bot();
        Func<int> hit = () => bot.ServerRegisterUserReceiveHit(me, bot.transform.position, Vector3.up, TankController.TankArea.Front);
        Func<int, int> front = damage => Mathf.CeilToInt(bot.Tank.FrontArmorMultiplier * damage);
        int baseDamage = me.OriginalAtributes.BaseDamage;
        Assert.Equal(front(baseDamage), hit());

        // An active damage pick-up (x1.5) and an attack card's change (x2) multiply in, each floored; an inactive
        // power-up (fire rate) and a deactivated one count for nothing.
        me.ActivatePowerUp(Item.ItemType.DamagePowerUpItem);
        Assert.Equal(front(Mathf.FloorToInt(baseDamage * 1.5f)), hit());
        var doubleDamage = new TankData.AttributesChange(ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.One, ScaleBias.Scaled(2f));
        me.CardPowerUpsAttributesChange.Add(7, doubleDamage);
        Assert.Equal(front(Mathf.FloorToInt(Mathf.FloorToInt(baseDamage * 1.5f) * 2f)), hit());
        me.TankRelatedPowerUps.First(p => p.PowerUpData.ItemType == Item.ItemType.DamagePowerUpItem).Deactivate();
        Assert.Equal(front(baseDamage * 2), hit());
      }
    }

    [Fact]
    public void ShieldEndsSoonerForEachHitAndWithItsCastersDeath()
    {
      using (var match = new Match())
      {
        var me = match.ServerTank;
        var bot = Bot();
        var shield = (DefenseCardData)Resources.Load<PowerUpCardData>("Data/PowerUpCards/Shield");
        var controller = CastShield(shield, me);
        Assert.Equal(shield.ShieldProtection, me.ActivePowerUpArmor);

        // Each hit takes 5 s off the shield's time: four hits use up 20 s at once.
        me.ServerRegisterUserReceiveHit(bot, me.transform.position, Vector3.up, TankController.TankArea.Side);
        Assert.True(controller.Timer >= 5f);
        for (int i = 0; i < 3; i++)
          me.ServerRegisterUserReceiveHit(bot, me.transform.position, Vector3.up, TankController.TankArea.Side);
        Engine.RunUntil(() => !controller, 0.1f);
        Assert.False(controller);
        Assert.Equal(0f, me.ActivePowerUpArmor);

        // A new shield ends with its caster.
        controller = CastShield(shield, me);
        App.NetworkManager.PowerUpHit(bot, me, 1000f, 0);
        Assert.False(me.IsAlive);
        Engine.RunUntil(() => !controller, 0.1f);
        Assert.False(controller);
      }
    }

    /// <summary>The shield the server casts for the tank (bots may have shields of their own).</summary>
    private static ShieldPowerUpController CastShield(PowerUpCardData shield, TankController tank)
    {
      var before = UnityEngine.Object.FindObjectsOfType<ShieldPowerUpController>();
      App.NetworkManager.UsePowerUp(shield.UniqueId, tank, tank.transform.position);
      return UnityEngine.Object.FindObjectsOfType<ShieldPowerUpController>().Except(before).Single();
    }

    [Fact]
    public void AirstrikeHitsTheTanksInsideItsRadiusAfterItsDelay()
    {
      using (var match = new Match())
      {
        var me = match.ServerTank;
        var bot = Bot();
        var airstrike = (AttackCardData)Resources.Load<PowerUpCardData>("Data/PowerUpCards/Airstrike");
        var hits = new List<WorldEvent>();
        match.Client.RegisterHandler(TankNetworkManager.ServerPowerUpHit, msg => hits.Add(msg.ReadMessage<WorldEvent>()));
        int energy = me.Energy;
        App.NetworkManager.UsePowerUp(airstrike.UniqueId, bot, me.transform.position + Vector3.right * (airstrike.AreaRadius + 0.5f));
        App.NetworkManager.UsePowerUp(airstrike.UniqueId, bot, me.transform.position);
        Engine.RunRealtime(airstrike.AnimDelay - 0.5f);
        Assert.Empty(hits);
        Engine.RunRealtime(2f, () => hits.Count > 0 && match.WorldEvents.Any(e => e.eventType == TankNetworkManager.WorldEventType_PowerUpHit && e.targetId == me.UserId));
        Engine.RunRealtime(0.2f);

        // Only the strike on the tank hit it, not the one just outside its radius: 1540 to its player, world event 3
        // to all.
        var hitMe = Assert.Single(hits);
        Assert.Equal(bot.UserId, hitMe.whoId);
        Assert.Contains(match.WorldEvents, e => e.eventType == TankNetworkManager.WorldEventType_PowerUpHit && e.whoId == bot.UserId && e.targetId == me.UserId);
        Assert.True(me.Energy <= energy - Mathf.CeilToInt(bot.OriginalAtributes.BaseDamage * airstrike.DamageMultiplier));

        // A power-up hit takes the caster's base damage times the multiplier, rounded up (bots may shoot the tank
        // meanwhile, so the damage is read in one frame here).
        energy = me.Energy;
        App.NetworkManager.PowerUpHit(bot, me, 0.3f, 0);
        Assert.Equal(energy - Mathf.CeilToInt(bot.OriginalAtributes.BaseDamage * 0.3f), me.Energy);
      }
    }

    /// <summary>Each of the twelve cards, first in the player's battle deck, played by the player (1520 → InitPowerUp on
    /// the room server) reaches its effect. An enemy bot is held 8 m ahead of the player; placed cards go between them.</summary>
    [Theory]
    [InlineData("Area")]
    [InlineData("Drone")]
    [InlineData("Emp")]
    [InlineData("Extermination")]
    [InlineData("Helicopter")]
    [InlineData("InstantRecover")]
    [InlineData("Penetration")]
    [InlineData("RandomDrop")]
    [InlineData("Seeker")]
    [InlineData("TeamInstantRecover")]
    [InlineData("Turret")]
    [InlineData("Uav")]
    public void EachCardPlayedFromTheDeckReachesItsEffect(string name)
    {
      var card = Resources.Load<PowerUpCardData>("Data/PowerUpCards/" + name);
      using (var match = new Match((server, user) => user.CardCollection[user.BattleDeck[0] = card.UniqueId.ToString()] = 1))
      {
        // The client's network manager registers the power-ups and lists the tanks it knows (its own copy here).
        foreach (var prefab in App.NetworkManager.spawnPrefabs)
          ClientScene.RegisterPrefab(prefab);
        var onClient = new List<TankController> { match.ClientTank };
        GameFixture.SetField(App.NetworkManager, "_spawnedOnClient", onClient);
        var me = match.ServerTank;
        var enemy = App.NetworkManager.SpawnedOnServer.Values.First(c => c.IsBot && c.isValid && c.TankController.Team != me.Team).TankController;
        var spot = me.transform.position + me.transform.forward * 8f;
        me.ApplyDamage(me.Energy / 2, me);
        int energy = me.Energy;
        Func<bool> effect = () => match.WorldEvents.Any(e => e.eventType == TankNetworkManager.WorldEventType_PowerUpHit && e.whoId == me.UserId && e.targetId == enemy.UserId);
        if (name == "Area" || name == "Penetration")
          effect = () => me.CurrentAtributes.BaseDamage > me.OriginalAtributes.BaseDamage;
        else if (name.EndsWith("InstantRecover"))
          effect = () => me.Energy > energy;
        else if (name == "RandomDrop")
          effect = () => match.PickUps.Any(p => p.whoId == me.UserId);
        else if (name == "Uav")
          effect = () => match.ClientTank.UAV == 1;
        else if (name == "Emp")
        {
          // The jam is on the other team's clients: the player's EMP reaches its client and leaves it clear; then an
          // enemy's, played as bots play cards (its tank known to the client), jams it.
          effect = () =>
          {
            if (onClient.Contains(enemy))
              return match.ClientTank.EMP == 1;
            if (!UnityEngine.Object.FindObjectsOfType<EmpPowerUpController>().Any(e => e.isClient) || match.ClientTank.EMP != 0)
              return false;
            onClient.Add(enemy);
            App.NetworkManager.UsePowerUp(card.UniqueId, enemy, spot);
            return false;
          };
        }

        match.ClientTank.ActivateCardPowerUp(0, card.RequiresPosition ? (me.transform.position + spot) / 2f : me.transform.position);
        Assert.Null(App.UserProfile.BattleDeck[0]);
        bool done = false;
        Engine.RunRealtime(20f, () =>
        {
          enemy.transform.position = spot;
          return done = effect();
        });
        Assert.True(done);
      }
    }

    private static bool FindPack(Vector3 position)
    {
      return UnityEngine.Object.FindObjectsOfType<FixPackItem>().Any(i => (i.transform.position - position).magnitude < 0.01f);
    }
  }
}
