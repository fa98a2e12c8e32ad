/*
 * Drives the client against the fixture's server through gate status, bans, kicks, pushes, region
 * choice, options, platform linking, profile edits and abuse reports. Each test builds a
 * GameFixture, optionally seeding the server state and user through its lambda, then polls with
 * Run or Sync until the expected client or server state appears. Shown and Instance read App's
 * private screen fields by name. Several tests count syncs, expecting a second sync after a
 * reconnect, push, language change or refused edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Server;
using Server.State;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Game.Tests.GameFixture;

namespace Game.Tests
{
  public class JobsAccountTests
  {
    /// <summary>
    /// The App singleton whose private fields Shown and the tests read by name.
    /// </summary>
    private static App Instance { get { return Framework.Singleton<App>.Instance; } }

    private static bool Shown(string screen)
    {
      object field = Field<object>(Instance, screen);
      // A screen field may hold a component or a GameObject; any other type makes the cast throw
      // and fails the test.
      GameObject go = field is Component c ? c.gameObject : (GameObject)field;
      return go.activeInHierarchy;
    }

    // The gate's status stops the connect on its screen.
    [Theory]
    [InlineData("update_available", "_forceUpdate")]
    [InlineData("maintenance", "_maintenance")]
    public void GateStatusShowsItsScreenInsteadOfConnecting(string status, string screen)
    {
      using (var game = new GameFixture((server, user) => server.State.SetGateStatus(status)))
      {
        Assert.True(game.Run(() => Shown(screen)));
        // The condition never holds, so this simply lets five seconds pass; the checks after it
        // prove the screen stayed up and no sync started meanwhile.
        game.Run(() => false, 5f);
        Assert.Equal(0, game.Syncs);
        Assert.True(Shown(screen));
      }
    }

    // A banned user sees the countdown until the ban ends, then the game syncs.
    [Fact]
    public void BanShowsCountdownThenResyncsWhenItEnds()
    {
      // The ban ends three seconds after setup, so the later Sync can only succeed once the
      // countdown has run out.
      using (var game = new GameFixture((server, user) => server.State.BanUser(user.Id, DateTime.UtcNow.AddSeconds(3))))
      {
        Assert.True(game.Run(() => Shown("_banned")));
        Text countdown = Field<BRIBEVEL.Modules.LocalizedText>(Instance, "_bannedEndTimeText").GetComponent<Text>();
        Assert.True(game.Run(() => countdown.text.StartsWith("Your ban ends in ")));
        Assert.Equal(0, game.Syncs);

        // Waiting for the first sync spans the end of the ban; the banned screen must be gone
        // afterwards.
        Assert.True(game.Sync());
        Assert.False(Shown("_banned"));
      }
    }

    [Fact]
    public void BanOfMoreThanAYearHidesTheEndTime()
    {
      // 400 days is over a year, the case in which the end time is hidden.
      using (var game = new GameFixture((server, user) => server.State.BanUser(user.Id, DateTime.UtcNow.AddDays(400))))
      {
        Assert.True(game.Run(() => Shown("_banned")));
        // Gives the banned screen two seconds to settle before checking that the end-time text is
        // inactive.
        game.Run(() => false, 2f);
        Assert.False(Field<BRIBEVEL.Modules.LocalizedText>(Instance, "_bannedEndTimeText").gameObject.activeSelf);
      }
    }

    // The server's kick shows its reason; the kick screen's button reconnects.
    [Theory]
    [InlineData("account share", "Your account was opened on another device")]
    [InlineData("kick", "You were disconnected from the server")]
    public void KickShowsTheReasonAndReconnects(string reason, string shown)
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        // The test expects the kick to reach exactly one connection of this user.
        Assert.Equal(1, game.Server.Kick(game.User.Id, reason));

        Assert.True(game.Run(() => Shown("_kicked")));
        Assert.Equal(shown, Field<Text>(Field<GameKick>(Instance, "_kicked"), "_text").text);

        Instance.TryReconnectAfterKick();
        // Sync(2) passes only once a second sync follows the reconnect.
        Assert.True(game.Sync(2));
        Assert.False(Shown("_kicked"));
      }
    }

    [Fact]
    public void NewVersionPushResyncs()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        // A push with an empty payload; its name alone is expected to make the client sync again.
        Assert.Equal(1, game.Server.Push(game.User.Id, "game.newVersion", new JsonObject()));
        Assert.True(game.Sync(2));
      }
    }
    // The listed regions are pinged and one is chosen; a region picked twice in RegionSelectWindow wins on the next sync.
    [Fact]
    public void RegionsArePingedAndAManualPickWinsAfterTwoPicks()
    {
      using (var game = new GameFixture((server, user) =>
      {
        // Both regions point at the loopback address, so every ping is expected to succeed.
        server.State.Regions["europe"] = new List<string> { "127.0.0.1" };
        server.State.Regions["asia"] = new List<string> { "127.0.0.1" };
      }))
      {
        Assert.True(game.Sync());
        Assert.True(game.Run(() => App.ServerRegion != null));
        // Sorting before comparing makes the check independent of the order in which the regions
        // were listed.
        Assert.Equal(new[] { "asia", "europe" }, App.AvailableRegions.Select(r => r.Region).OrderBy(r => r));
        Assert.All(App.AvailableRegions, r => Assert.True(r.Success));

        var window = Create<RegionSelectWindow>(w => SetField(w, "_listItem", Template<RegionItem>()));
        window.FillRegions(App.AvailableRegions);
        RegionItem asia = Field<Transform>(window, "_content").Cast<Transform>()
          .Select(t => t.GetComponent<RegionItem>()).Single(i => Field<RegionPing>(i, "_region").Region == "asia");
        // Two clicks on the same region are expected to store a pick count of 2 under the
        // selected-region key plus "Times".
        asia.OnPointerClick(null);
        asia.OnPointerClick(null);
        Assert.Equal("asia", App.ServerRegion.Region);
        Assert.Equal(2, PlayerPrefs.GetInt(App.kUserSelectedRegion + "Times"));

        // The handler is attached after the manual pick, so it only counts updates caused by the
        // resync below.
        int updates = 0;
        App.ServerRegionUpdated += () => updates++;
        App.ResyncServer();
        Assert.True(game.Sync(2));
        Assert.True(game.Run(() => updates > 0));
        Assert.Equal("asia", App.ServerRegion.Region);
      }
    }

    // The options window's toggles, quality and language.
    [Fact]
    public void OptionsChangeSoundVibrationMentionsQualityAndLanguage()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        var options = Create<OptionsWindow>(w =>
        {
          JsonUtility.FromJsonOverwrite(@"{
            ""_languages"": [ { ""locale"": ""en"", ""language"": ""English"" }, { ""locale"": ""es"", ""language"": ""Espanol"" } ],
            ""_languageKey"": { ""id"": ""options.language"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Language"" } ] },
            ""_serverKey"": { ""id"": ""options.server"", ""Translations"": [ { ""Language"": ""en"", ""Text"": ""Server"" } ] } }", w);
          SetField(w, "_languageWindow", Create<LanguageSelectWindow>(l => SetField(l, "_listItem", Template<LanguageListItem>())));
          SetField(w, "_regionWindow", Create<RegionSelectWindow>(r => SetField(r, "_listItem", Template<RegionItem>())));
        });
        Engine.RunFrames(1);
        // The id label shows only the first eight characters of the user id.
        Assert.Equal(game.User.Id.Substring(0, 8), Field<Text>(options, "_idText").text);
        // The label is the language key's text, a colon and the current language's name.
        Assert.Equal("Language: English", Field<Text>(options, "_language").text);

        options.SetAudioToggle(false);
        options.SetMusicToggle(false);
        options.SetVibrationToggle(false);
        options.SetChatMention(false);
        options.SetQualityTo(1);
        Assert.False(App.AudioEnabled);
        Assert.False(App.MusicEnabled);
        Assert.False(GameSettings.VibrationEnabled);
        Assert.True(App.NotificationManager.MentionOptOut);
        // The quality preference is polled for up to ten seconds rather than read at once.
        Assert.True(game.Run(() => PlayerPrefs.GetInt("QualityOptions", -1) == 1, 10f));

        options.SetLanguageTo(new OptionsWindow.Language { locale = "es", language = "Espanol" });
        Assert.Equal("es", BRIBEVEL.Modules.LocalizationManager.CurrentLanguage);
        Assert.Equal("es", PlayerPrefs.GetString(OptionsWindow.LocalizationLanguageString));
        // The language change is expected to trigger another sync with the server.
        Assert.True(game.Sync(2));
      }
    }

    // Google Play links itself at start; Facebook links when the player presses its button.
    [Fact]
    public void LinksGooglePlayAndFacebookToTheAccount()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        ScreenManager();
        // Creating the loader is what starts the Google Play link; its only configuration is the
        // localized link hint.
        Create<AccountPlatformLoader>(loader => JsonUtility.FromJsonOverwrite(
          "{\"_linkInfo\":{\"id\":\"link.info\",\"Translations\":[{\"Language\":\"en\",\"Text\":\"Share your email to link\"}]}}", loader));
        var facebook = Create<FacebookUIBlock>();
        facebook.Link();

        // Two social ids, one from Google Play at start and one from the Facebook button, must
        // both reach the server's user record.
        Assert.True(game.Run(() => game.User.SocialIds.Count == 2));
        Assert.Equal(GooglePlayGames.PlayGamesPlatform.LocalPlayerEmail, game.User.SocialIds["googleplay"]);
        Assert.Equal(Facebook.Unity.FB.LocalUserId, game.User.SocialIds["facebook"]);
      }
    }

    // A Facebook id that belongs to another account shows it; confirming loads that account.
    [Fact]
    public void FacebookIdOfAnotherAccountOffersToLoadIt()
    {
      UserRecord other = null;
      using (var game = new GameFixture((server, user) =>
      {
        other = server.State.CreateUser();
        other.Name = "Veteran";
        // Seeds another account that owns the local Facebook id, so linking finds it instead of
        // linking the current user.
        foreach (string tutorial in UserRecord.Tutorials) other.TutorialFlags[tutorial] = true;
        other.SocialIds["facebook"] = Facebook.Unity.FB.LocalUserId;
      }))
      {
        Assert.True(game.Sync());
        ScreenManager();
        var facebook = Create<FacebookUIBlock>();
        facebook.Link();

        var found = Field<LinkAccountFoundWindow>(facebook, "_accountFoundWindow");
        var server = Field<LinkAccountProfile>(found, "_server");
        Assert.True(game.Run(() => Field<object>(facebook, "_foundAccount") != null));
        Assert.True(game.Run(() => server.gameObject.activeSelf));
        Assert.Equal("Veteran", Field<Text>(server, "_userName").text);
        // While the found account is only being offered, the Facebook id must not be attached to
        // the current user.
        Assert.False(game.User.SocialIds.ContainsKey("facebook"));

        facebook.LoadFoundAccount();
        Assert.True(game.Run(() => App.UserProfile.PublicId == new UniqueId(other.PublicId)));
        // Loading the found account stores its private id in the keychain, so the next start signs
        // in as that account.
        Assert.Equal(other.Id, BRIBEVEL.Core.UserSpace.KeychainAccess.GetKeychainString());
      }
    }

    [Fact]
    public void LinkingAFacebookIdOwnedByAnotherAccountAnswersItsCode()
    {
      // Another account already holds Facebook id "2000".
      using (var game = new GameFixture((server, user) => server.State.CreateUser().SocialIds["facebook"] = "2000")) 
      {
        Assert.True(game.Sync());
        var taken = App.LinkFacebookAccount("2000", "token");
        // An empty token is expected to be answered as an invalid token even though the id "3000"
        // is free.
        var empty = App.LinkFacebookAccount("3000", "");
        Assert.True(game.Run(() => taken.IsFinished && empty.IsFinished));
        Assert.Equal(MetagameHandlerClient.UrResponseCode.UR_FB_ACCOUNT_ALREADY_ASSOCIATED, taken.Result);
        Assert.Equal(MetagameHandlerClient.UrResponseCode.UR_INVALID_TOKEN, empty.Result);
      }
    }

    // The nickname and flag the edit window applies reach the server; a change with none left is refused and undone by the resync.
    [Fact]
    public void NicknameAndFlagChangesReachTheServer()
    {
      using (var game = new GameFixture())
      {
        Assert.True(game.Sync());
        FlagData flag = App.Flags.First(f => f != App.UserProfile.CountryFlag);
        App.UserProfile.Nickname = "Commander";
        App.UserProfile.CountryFlag = flag;
        Assert.True(game.Run(() => game.User.Name == "Commander" && game.User.CountryFlagId == flag.UniqueId.ToString()));
        // After the change the client is expected to show no nickname changes left.
        Assert.Equal(0, App.UserProfile.AvaiableNicknameChanges);

        // An unknown, freshly created flag is not accepted, and the profile keeps the flag set
        // before.
        App.UserProfile.CountryFlag = ScriptableObject.CreateInstance<FlagData>();
        Assert.Equal(flag, App.UserProfile.CountryFlag);

        // With no change left, the server refuses the new name, and the resync restores
        // "Commander" on both client and server.
        App.UserProfile.Nickname = "Another";
        Assert.True(game.Sync(2));
        Assert.Equal("Commander", App.UserProfile.Nickname);
        Assert.Equal("Commander", game.User.Name);
      }
    }

    // Another player's public profile, the battle history and an abuse report from ReportAbuseWindow.
    [Fact]
    public void PublicProfileBattleHistoryAndAbuseReport()
    {
      UserRecord rival = null;
      // AddBattle records a shared battle with a second user, whose record is kept as rival; the
      // test expects it to be named "Rival".
      using (var game = new GameFixture((server, user) => rival = AddBattle(server, user)))
      {
        Assert.True(game.Sync());
        var profile = App.GetPublicUserProfile(new UniqueId(rival.PublicId));
        var history = App.GetUserBattleHistory(App.UserProfile.PublicId);
        Assert.True(game.Run(() => profile.IsFinished && history.IsFinished));
        Assert.Equal("Rival", profile.Result.Create(App.UserProfileData).Nickname);
        var battle = Assert.Single(history.Result.battleHistories);
        Assert.Equal(2, battle.matchResults.playersResults.Count);

        var window = Create<ReportAbuseWindow>(w =>
        {
          // The reason list is built by hand with a single harassment item under a "_content"
          // transform, since the window reads its reasons from that transform's children.
          var content = new GameObject("_content").transform;
          var item = new GameObject("reason").AddComponent<AbuseReasonItem>();
          SetField(item, "_reason", MetagameHandlerClient.AbuseReason.HarassmentOrStalking);
          item.transform.SetParent(content, false);
          SetField(w, "_content", content);
        });
        // The message "gg" is sent with the report as its sentMessage metadata.
        window.Setup(new UniqueId(rival.PublicId), "gg", null);
        window.Show();
        Field<Transform>(window, "_content").GetChild(0).GetComponent<AbuseReasonItem>().OnClick();
        window.ReportAbuse();

        Assert.True(game.Run(() => game.Server.State.AbuseReports.Count == 1));
        JsonObject report = game.Server.State.AbuseReports[0];
        // The server stores the reason in camel case and the offender by public id.
        Assert.Equal("harassmentOrStalking", (string)report["reason"]);
        Assert.Equal(rival.PublicId, (string)report["offenderPublicId"]);
        Assert.Equal("gg", (string)report["metadata"]["sentMessage"]);
      }
    }
  }
}
