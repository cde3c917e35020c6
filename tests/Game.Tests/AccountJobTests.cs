/*
 * Drives the game client's account screens end to end against the in-process game server. Each
 * test either resets the world or reuses it, starts the client, and polls until a screen appears.
 * It then clicks or types into the UI Toolkit tree and checks both what the UI shows and what the
 * server's player records hold. World state is read and written under World.Lock. AtLogin and
 * AtProfile bring the client to a known screen, and Press waits for an enabled button, clicks it
 * and steps one frame. Tests that change statics or world rules restore them in finally blocks so
 * later tests start from defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>Login links, provider sign-in, dev server field, profile actions, start options, report from a notification.</summary>
    public class AccountJobTests
    {
        /// <summary>
        /// The login card is the parent of the first TextField under the root; it is null when no
        /// text field is on screen, which is how tests tell the login screen has gone.
        /// </summary>
        static VisualElement LoginCard() => App.I.Root.Q<TextField>()?.parent;
        /// <summary>
        /// The base counts as reached only when a player id is set and the 3D scene object is
        /// active, so a signed-in session whose scene is not yet shown does not pass.
        /// </summary>
        static bool OnBase() => Session.PlayerId != null && App.I.Scene3D.gameObject.activeSelf;
        /// <summary>
        /// GetValueOrDefault gives null for an unknown id instead of throwing, which lets the
        /// delete test check that the player was removed.
        /// </summary>
        static GameServer.Player P(string id) { lock (World.Lock) return World.Players.GetValueOrDefault(id); }

        /// <summary>
        /// Matching is on the exact button text, so most buttons are found by their translation
        /// key; when several share a text, the first in tree order wins.
        /// </summary>
        static Button Btn(string text, VisualElement scope) => All(scope).OfType<Button>().FirstOrDefault(b => b.text == text);

        static void Press(string text)
        {
            Button b = null;
            // Assigning b inside the condition keeps the instance found on the last poll, and the
            // button must also be enabled in its hierarchy, so a greyed-out button fails the wait
            // instead of taking a useless click.
            Wait(() => (b = Btn(text, Top())) != null && b.enabledInHierarchy, "no button " + text);
            UiInput.Click(b);
            // One frame lets the click's handlers run before the caller checks anything.
            FrameLoop.Step();
        }

        /// <summary>What OpenURL printed while the action ran.</summary>
        static string Opened(Action act)
        {
            var (old, sw) = (Console.Out, new StringWriter());
            Console.SetOut(sw);
            // The finally puts the old writer back even when the action throws, so a failing
            // assertion inside does not leave console output captured.
            try { act(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>
        /// Until polls the condition, and a false result fails the test with the given message.
        /// </summary>
        static void Wait(Func<bool> done, string what) => Assert.True(Until(done), what);

        static void AtLogin()
        {
            Start();
            Wait(() => LoginCard() != null, "no login card");
        }

        /// <summary>A fresh guest at the base, its profile open.</summary>
        static string AtProfile(Action<GameServer.Player> before = null)
        {
            Reset();
            var id = Guest();
            // The hook runs under the lock before the client starts, so the client's first load
            // already sees the changed player.
            if (before != null) lock (World.Lock) before(World.Players[id]);
            Start();
            Wait(OnBase, "no base");
            AccountWindow.Open();
            // The profile counts as open once its stats key is on screen.
            Wait(() => Shows("game.profile.stats"), "no profile");
            return id;
        }

        [Fact]
        public void LoginLinksOpenCommunityRulesInLanguageAndPrivacy()
        {
            Reset();
            const string chat = "https://chat.example/kto";
            // The chat link comes from world rules; it is set before the client starts and cleared
            // in finally so other tests see an empty link.
            lock (World.Lock) World.Rules.DiscordUrl = chat;
            try
            {
                AtLogin();
                Assert.Contains("OpenURL: " + chat, Opened(() => Click("game.login.discord")));
                // The rules page is built from the server URL plus the current language, here the
                // default "en".
                Assert.Contains("OpenURL: " + Url + "/rules.html?lang=en", Opened(() => Click("game.rules.gate")));
                Assert.Contains("OpenURL: https://game.example/privacy/", Opened(() => Click("game.login.privacy")));
            }
            finally { lock (World.Lock) World.Rules.DiscordUrl = ""; }
        }

        [Fact]
        public void ProviderSignInFromLoginCardReachesBase()
        {
            Reset();
            AtLogin();
            UiInput.Type(LoginCard().Q<TextField>(), "Skywright");
            Click(Tr.T("unity.login.google"));
            Wait(OnBase, "no base after provider sign-in");
            // The provider sign-in records an identity of the form provider:subject on the new
            // player.
            Assert.Contains("google:player", P(Session.PlayerId).Identities);
            // The provider's error reply comes back as a refusal with its text.
            Assert.Equal("unknown_provider", Assert.Throws<ApiException>(() => Await(AppAuth.SignIn("github"))).Message);
        }

        [Fact]
        public void DevServerFieldRestartsAgainstTypedServer()
        {
            Reset();
            AtLogin();
            // The dev field is the only text field on the login card with the "dev" class; Single
            // throws if there is none or more than one.
            var field = All(LoginCard()).OfType<TextField>().Single(f => f.ClassListContains("dev"));
            const string dead = "http://127.0.0.1:9";
            // One backspace per character of the current value clears it before the address is
            // typed; the saved preference checked below has no trailing space.
            UiInput.Type(field, new string('\b', field.value.Length) + dead + " ");
            // Blurring commits the field, after which the client is expected to restart and show
            // the offline text naming the typed server.
            field.Blur();
            Wait(() => Shows(Tr.T("unity.offline", ("server", dead))), "no restart");
            Assert.Equal(dead, PlayerPrefs.GetString("kto.server"));
        }

        [Fact]
        public void FactionChangesOnSecondPressThenWaits()
        {
            var p = P(AtProfile());
            Press("game.faction.change");
            // The first press only asks for confirmation; the faction is still "gornik"
            // afterwards.
            Wait(() => Shows("game.faction.confirm"), "no confirmation");
            lock (World.Lock) Assert.Equal("gornik", p.Faction);
            Press("game.faction.change");
            Wait(() => Shows("game.profile.faction.changed"), "not changed");
            lock (World.Lock) Assert.NotEqual("gornik", p.Faction);
            // Reloaded inside the cooldown: off, with the server's reason.
            Wait(() => Shows("Faction changes open again in"), "no reason");
            Assert.False(Btn("game.faction.change", Top()).enabledInHierarchy);
        }

        [Fact]
        public void AvatarPickIsMarkedCurrent()
        {
            var p = P(AtProfile());
            Press("game.profile.avatar.admiral");
            // The picked avatar's button gains the "on" class, and the previously current one
            // loses it.
            Wait(() => Btn("game.profile.avatar.admiral", Top())?.ClassListContains("on") == true, "not marked");
            Assert.False(Btn("game.profile.avatar.kapitan", Top()).ClassListContains("on"));
            lock (World.Lock) Assert.Equal("admiral", p.Avatar);
        }

        [Fact]
        public void OptionsApplyAndStayOnDevice()
        {
            AtProfile();
            // The starting shadow setting is kept so the expected toggled values can be worked out
            // and the original restored.
            bool shadows = Gfx.Shadows;
            // Each option's button is the first Button inside the parent of the element labelled
            // with that option's key.
            Button Opt(string key) => Find(key).parent.Q<Button>();
            try
            {
                UiInput.Click(Opt("common.anim"));
                Assert.False(Gfx.Anim);
                // The default of 1 in the read means a missing key would fail the check, so the 0
                // must really have been written.
                Assert.Equal(0, PlayerPrefs.GetInt("kto_anim", 1));
                var t = Gfx.Time;
                FrameLoop.RunFor(200);
                Assert.Equal(t, Gfx.Time);   // animation clock stands still

                UiInput.Click(Opt("common.shadows"));
                Assert.Equal(!shadows, Gfx.Shadows);
                // Worked case: with shadows on at the start, one click turns them off, saves 0 and
                // leaves the sun with LightShadows.None; with shadows off, the click saves 1 and
                // the sun gets Soft; the -1 default catches a missing key.
                Assert.Equal(shadows ? 0 : 1, PlayerPrefs.GetInt("kto_shadows", -1));
                // Inactive children are searched too, and the sun light is picked by its object
                // name.
                var sun = App.I.Scene3D.GetComponentsInChildren<Light>(true).Single(l => l.name == "Słońce").shadows;
                Assert.Equal(shadows ? LightShadows.None : LightShadows.Soft, sun);

                // Language: the base reloads and the profile reopens; the rules link follows it.
                var before = Top();
                Find("common.lang.label").parent.Q<DropdownField>().index = Array.IndexOf(Tr.Langs, "es");
                // Requiring a different Top() than before proves the profile was rebuilt after the
                // reload, not merely still shown.
                Wait(() => Top() != null && Top() != before && Shows("game.profile.stats"), "not reopened");
                Assert.Contains("?lang=es", Opened(() => Press("common.nav.rules")));
            }
            finally { Gfx.Anim = true; Gfx.Shadows = shadows; Api.Lang = "en"; }
        }

        [Fact]
        public void RestartTutorialReopensGuide()
        {
            // Closed earlier, hints seen: no guide card.
            var p = P(AtProfile(q =>
            {
                // X returns the player's window state; marking the tutorial closed and these three
                // hints seen before start means no guide card should show.
                var s = GameServer.ApiWindows.X(World, q);
                s.TutorialClosed = true;
                foreach (var h in new[] { "academy", "repair", "flyer" }) s.Hints.Add(h);
            }));
            Assert.False(Shows("views3d.guide.build.title"));
            Press("game.profile.tutorial.restart");
            Wait(() => Shows("game.profile.tutorial.started"), "no notice");
            Wait(() => Shows("views3d.guide.build.title"), "guide not reopened");
            // Restarting clears the closed flag on the server as well as reopening the guide.
            lock (World.Lock) Assert.False(GameServer.ApiWindows.X(World, p).TutorialClosed);
        }

        [Fact]
        public void LogoutReturnsToLogin()
        {
            var id = AtProfile();
            Press("game.header.logout");
            Wait(() => LoginCard() != null && Top() == null, "no login screen");
            // Logging out empties the token saved for this server URL and removes the player from
            // the server's token map.
            Assert.Equal("", PlayerPrefs.GetString("kto.token@" + Url, ""));
            lock (World.Lock) Assert.DoesNotContain(id, World.Tokens.Values);
        }

        [Fact]
        public void GuestLinksProviderAndSignsInWithIt()
        {
            // Removing the apple identity from every player first leaves it free, so this guest's
            // link succeeds whatever earlier tests did.
            var id = AtProfile(_ => { foreach (var q in World.Players.Values) q.Identities.Remove("apple:player"); });
            Press(Tr.T("unity.link.apple"));
            Wait(() => Shows(Tr.T("unity.link.done")) && Shows(Tr.T("unity.link.apple.on")), "not linked");
            // Linking a provider turns the guest into a full account.
            lock (World.Lock) Assert.False(World.Players[id].Guest);

            // Another guest cannot take it; on another device it signs in as this captain.
            Guest();
            Api.Token = PlayerPrefs.GetString("kto.token@" + Url);
            var e = Assert.Throws<ApiException>(() => Await(Session.LinkWith("apple", Await(AppAuth.SignIn("apple")))));
            // A second link of an identity already owned is refused with HTTP 409 Conflict.
            Assert.Equal(409L, e.Status);
            Await(Session.LoginWith("apple", Await(AppAuth.SignIn("apple")), "", "gornik"));
            // Signing in with the linked provider yields the first guest's id, not a new player.
            Assert.Equal(id, Session.PlayerId);
        }

        [Fact]
        public void DeleteAccountNeedsItsNameThenShowsLogin()
        {
            var id = AtProfile();
            var name = P(id).Name;
            // The confirm field is found by its placeholder key and looked up again on each use,
            // since the window can be rebuilt between calls.
            TextField Confirm() => All(Top()).OfType<TextField>().First(f => f.textEdition.placeholder == "game.profile.delete.placeholder");
            UiInput.Type(Confirm(), "nobody");
            Press("game.profile.delete.button");
            Press("common.yes");
            Wait(() => Shows("Type your nick to confirm") && Btn("game.profile.delete.button", Top()) != null, "no refusal");
            // Six backspaces erase "nobody", which is six characters, before the real name is
            // typed.
            UiInput.Type(Confirm(), new string('\b', 6) + name);
            Press("game.profile.delete.button");
            Press("common.yes");
            Wait(() => Top() == null && LoginCard() != null && Shows($"The account of {name} was deleted"), "no notice");
            // After deletion the server no longer has the player.
            Assert.Null(P(id));
        }

        [Fact]
        public void StartOptionsOpenExteriorAndPickFoundRoom()
        {
            Reset();
            Guest();
            Start();
            // As -exterior, -find "Grey Shoals" -pick leave them after App read the command line.
            BaseView.ExteriorAtStart = true;
            try
            {
                Wait(() => OnBase() && App.I.Scene3D.IsExterior, "base not in exterior");
                // These are set before the galaxy is opened so that the galaxy view can act on
                // them when it opens.
                GalaxyView.FindAtStart = "Grey Shoals";
                GalaxyView.PickAtStart = true;
                Click("common.nav.galaxy");
                Wait(() => All().OfType<Label>().Any(l => l.name == "title" && l.text == "Grey Shoals"), "no room card");
            }
            finally { BaseView.ExteriorAtStart = false; GalaxyView.FindAtStart = null; GalaxyView.PickAtStart = false; }
        }

        [Fact]
        public void ReportFromNotificationOpensWithShotLog()
        {
            Reset();
            var id = Guest();
            // Each side has one ship holding one index into the report's units list: 0 for the
            // player's side and 1 for the hostile side.
            object Side(string kind, string who, int unit) => new[] { new { kind, id = who, name = who, ships = new[] { new { units = new[] { unit } } } } };
            lock (World.Lock)
            {
                var p = World.Players[id];
                GameServer.ApiWindows.AddReport(World, p, new
                {
                    kind = "hostile", side = 0, winner = 0, units = new[] { new { defId = "a" }, new { defId = "b" } },
                    sides = new[] { Side("player", id, 0), Side("hostile", "h", 1) },
                    log = new[] { new object[] { 1, 0, 1, 30, 0, true }, new object[] { 1, 1, 0, 5 } }
                });
                // A second report with only a kind has no shot log.
                GameServer.ApiWindows.AddReport(World, p, new { kind = "pvp" });
            }
            Start();
            Wait(OnBase, "no base");
            // The hostile report, added first, is expected second in the list, and the pvp report
            // first.
            ReportsWindow.OpenNth(2);
            VisualElement[] Shots() => All().Where(e => e.ClassListContains("rep-shot")).ToArray();
            // Two log entries give two shot rows; the first is marked as ours and the second as
            // theirs.
            Wait(() => Shots().Length == 2, "shot log not open");
            Assert.True(Shots()[0].ClassListContains("ours"));
            Assert.True(Shots()[1].ClassListContains("theirs"));

            // A report without a shot log: Back shows the list and stays there.
            Window.Close();
            ReportsWindow.OpenNth(1);
            Press("game.reports.back");
            // Back returns to a list showing both reports.
            Wait(() => All().Count(e => e.ClassListContains("rep-row")) == 2, "no list");
        }

        [Fact]
        public void UpdateVersionsCompareAsNumbers()
        {
            // Updater itself is off in debug builds without -updater; its version rule:
            Assert.True(Updater.Newer("0.2.11", "0.2.9"));
            // A version equal to the current one is not newer.
            Assert.False(Updater.Newer("0.2.9", "0.2.9"));
            // Any version counts as newer than an empty one; together with the first case
            // ("0.2.11" over "0.2.9", though "11" sorts before "9" as text), this shows parts are
            // compared as numbers.
            Assert.True(Updater.Newer("1.0.0", ""));
        }
    }
}
