/*
 * Checks the top bar's buttons against the in-process server. Bar waits for the bar button whose
 * cl label equals the given key, and Titled looks for an open kto-shade window whose title label
 * equals a key; both compare with the raw key, not a translated text. The tests open and close
 * each window button, toggle the chat box, switch between the base, galaxy and room scenes, and
 * check the reports badge, the missions marker and the chat marker, driven by server data or by
 * calls on TopBar, ReportsWindow and Social.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class TopBarTests
    {
        /// <summary>The button of the bar on screen whose label is the key.</summary>
        static Button Bar(string key)
        {
            Button b = null;
            // Until repeats the lookup until a button matches, leaving it in b; if it never
            // appears the assert fails with the key.
            Assert.True(Until(() => (b = All(App.I.Root.Q(className: "kto-topbar")).OfType<Button>()
                .FirstOrDefault(x => x.Q<Label>(className: "cl")?.text == key)) != null), "no bar button " + key);
            return b;
        }

        static bool Titled(string key) =>
            All().Any(e => e.ClassListContains("kto-shade") && e.Q<Label>("title")?.text == key);

        [Fact]
        public void BarButtonsOpenTheirWindowsAndSwitchScreens()
        {
            AtBase();
            // Each pair is a bar key and the title key of the window it should open; closing each
            // window before the next click lets the check after Close see that this window is
            // gone.
            foreach (var (button, title) in new[]
            {
                ("common.nav.missions", "game.missions.title"), ("common.nav.events", "game.events.title"),
                ("common.nav.ranking", "game.rank.title"), ("common.nav.reports", "game.reports.title"),
                ("common.nav.shop", "shop.title"), ("common.nav.alliance", "game.alliance.title"),
            })
            {
                UiInput.Click(Bar(button));
                Assert.True(Until(() => Titled(title)), button + " did not open " + title);
                Window.Close();
                // No wait here: Window.Close is expected to remove the window at once.
                Assert.False(Titled(title));
            }

            // The profile button holds the avatar and the player's name instead of a label.
            UiInput.Click(App.I.Root.Q<Button>(className: "profile"));
            Assert.True(Until(() => Titled("game.profile.title")), "profile window");
            Window.Close();

            // Chat toggles: the first click opens the box, the second closes it.
            UiInput.Click(Bar("common.nav.chat"));
            Assert.True(Until(() => App.I.Root.Q(className: "kto-chat") != null), "chat");
            UiInput.Click(Bar("common.nav.chat"));
            Assert.True(Until(() => App.I.Root.Q(className: "kto-chat") == null), "chat stays open");

            // Each pair is a bar key and a getter for the scene it should show; the getter is
            // called again on every Until poll.
            foreach (var (button, scene) in new (string, Func<UnityEngine.Component>)[]
                { ("common.nav.galaxy", () => App.I.Galaxy3D), ("common.nav.room", () => App.I.Room3D) })
            {
                UiInput.Click(Bar(button));
                // A switch counts only with the target scene active, the base scene off and the
                // top bar still on screen; the room scene must also have loaded its State.
                Assert.True(Until(() => scene().gameObject.activeSelf && !App.I.Scene3D.gameObject.activeSelf
                    && App.I.Root.Q(className: "kto-topbar") != null
                    && (scene() != App.I.Room3D || App.I.Room3D.State != null)), button);
                UiInput.Click(Bar("common.nav.base"));
                Assert.True(Until(() => App.I.Scene3D.gameObject.activeSelf && !scene().gameObject.activeSelf), "back to base from " + button);
            }
        }

        [Fact]
        public void ReportsButtonShowsTheServersUnreadCount()
        {
            // Two battle reports filed on the server before the player comes in.
            AtBase(p => { for (var i = 0; i < 2; i++) GameServer.ApiWindows.AddReport(World, p, new { kind = "hostile", side = 0, winner = 1 }); });
            // The server count is checked first, so a failure below points at the client's badge
            // rather than at the filing.
            Assert.Equal(2, (int)Get("/api/reports/unread")["unread"]);
            var badge = Bar("common.nav.reports").Q<Label>(className: "badge");
            Assert.True(Until(() => badge.text == "2"), "badge reads '" + badge.text + "'");
            // With a count the badge is shown as Flex; SetUnread(0) is expected to hide it
            // immediately, with no wait.
            Assert.Equal(DisplayStyle.Flex, badge.style.display.value);
            ReportsWindow.SetUnread(0);
            Assert.Equal(DisplayStyle.None, badge.style.display.value);
        }

        [Fact]
        public void MissionNewsMarksTheMissionsButton()
        {
            AtBase();
            var missions = Bar("common.nav.missions");
            // MissionNews adds or removes the news class on the missions button directly, so the
            // checks need no wait.
            TopBar.MissionNews(true);
            Assert.True(missions.ClassListContains("news"));
            TopBar.MissionNews(false);
            Assert.False(missions.ClassListContains("news"));
        }

        [Fact]
        public void ChatButtonMarksAnotherPlayersLineUntilTheBoxOpens()
        {
            AtBase();
            var chat = Bar("common.nav.chat");
            // Waits for the bar's chat poll to fill Social.State; MarkRead then counts what is
            // loaded as read and the marker must clear.
            Assert.True(Until(() => Social.State != null), "the bar does not poll the chat");
            Social.MarkRead();
            Assert.True(Until(() => !chat.ClassListContains("news")), "marked with nothing new");
            // The line comes from a fresh guest posting through the server's API, so the marker
            // can only come from the bar's own poll.
            var (_, _, token) = SocialTests.Other();
            SocialTests.Call("/api/social/chat", token, new JObject { ["scope"] = "global", ["text"] = "ahoy" });
            Assert.True(Until(() => chat.ClassListContains("news")), "another player's line not marked");
            UiInput.Click(chat);
            Assert.True(Until(() => !chat.ClassListContains("news")), "still marked with the box open");
            // The second click toggles the box shut again.
            UiInput.Click(chat);
        }
    }
}
