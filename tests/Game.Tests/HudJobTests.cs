/*
 * Runs the base screen's HUD and the windows it opens against the in-process server. Each test
 * starts a guest with AtBase, sometimes changing its server player and sheet first. It then
 * presses HUD controls and checks both what is shown and what the server stored. Helpers such as
 * Sure, Press, Wait, Title and Seen come in through the second static import. Several tests
 * restore static window state or the screen size in finally blocks, because static fields last
 * from one test to the next in the same process.
 */
using System;
using System.Linq;
using System.Reflection;
using GameServer;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;
using static KeelToOrbit.Tests.WindowJobTestsC;

namespace KeelToOrbit.Tests
{
    /// <summary>Second round: the HUD and what it opens (speed-ups, guide, news, chat, ranking, shop, events).</summary>
    public class HudJobTests
    {
        /// <summary>Runs with the server's clock on the client's (both judge the free window); other tests move it ahead.</summary>
        static void Synced(Action test)
        {
            long skew;
            // The saved skew is taken and zeroed in one locked step; finally restores it even when
            // the test fails.
            lock (W.Lock) (skew, W.Skew) = (W.Skew, 0);
            try { test(); } finally { lock (W.Lock) W.Skew = skew; }
        }
        static VisualElement Lane(string kind) => App.I.Root.Q(className: "kto-lanes")?.Q(className: kind);
        static VisualElement Guide() => App.I.Root.Q(className: "kto-guide");
        /// <summary>
        /// A card in the top window that has a direct child whose text equals the name.
        /// </summary>
        static VisualElement Card(string name) => All(Top()).FirstOrDefault(e => e.ClassListContains("card") && e.Children().Any(c => TextOf(c) == name));
        /// <summary>
        /// Reads only the inline style; a display set by a style sheet would not show here.
        /// </summary>
        static bool Hidden(VisualElement e) => e.style.display.value == DisplayStyle.None;
        /// <summary>
        /// Writes a private static field by reflection, to put a window's remembered state back.
        /// </summary>
        static void Reset(Type t, string field, object v) => t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        /// <summary>
        /// Hint ids the guide shows one after another; adding them to the sheet's Hints counts them
        /// as seen.
        /// </summary>
        static readonly string[] Hints = { "repair", "flyer" };

        [Fact]
        public void FpsReadoutShowsOnWideBarsOnly()
        {
            AtBase();
            Label Fps() => App.I.Root.Q<Label>(className: "kto-fps");
            try
            {
                Sure(() => !Hidden(Fps()), "no readout");
                // The stand-in's render counters always answer, so the line is frames with triangles.
                Assert.Equal("common.fps.tris", Fps().text);
                // A 500-pixel width makes the bar narrow enough to hide the readout; finally puts
                // 1280×720 back.
                Screen.SetResolution(500, 720);
                Sure(() => Hidden(Fps()), "readout stays on a narrow bar");
            }
            finally { Screen.SetResolution(1280, 720); }
        }

        [Fact]
        public void ResourceBarNamesAmountAndCapAndMarksAFullStore()
        {
            // 5000 stone fills the store, so the tooltip shows amount and cap as the same 5,000.
            AtBase((p, _) => p.Res["stone"] = 5000);
            Label Cell(string key) => All(App.I.Root.Q(className: "kto-topbar")).OfType<Label>().FirstOrDefault(l => l.tooltip?.StartsWith("common.res." + key + ":") == true);
            Sure(() => Cell("stone") != null, "no stone");
            Assert.Equal(("common.res.stone: 5,000 / 5,000", "5,000"), (Cell("stone").tooltip, Cell("stone").text));
            // The "full" class sits two levels above the label, on the cell's container.
            Assert.Equal((true, false), (Cell("stone").parent.parent.ClassListContains("full"), Cell("wood").parent.parent.ClassListContains("full")));
            // No cell exists for uranium.
            Assert.Null(Cell("uranium"));
            Assert.Equal("views3d.base.res.raw", Cell("gas").parent.Q<Label>(className: "res-note").text);   // raw gas waits for the refinery
        }

        [Fact]
        public void LaneShowsTheJobAndItsTickFinishesItFree() => Synced(() =>
        {
            // A tartak upgrade due 100 seconds ahead; with the clocks in sync the ✓ tick finishes
            // it at no cost.
            var p = AtBase((p, _) => p.Base.Upgrades.Add(new Job("tartak", W.Now + 100_000)));
            Sure(() => Lane("build")?.Q<Label>("lane-name")?.text == "views3d.lanes.toLevel", "no build tile");
            Assert.NotNull(Lane("build").Q<Label>("eta"));
            Assert.Equal("views3d.lanes.free", Lane("tech").Q(className: "empty").Q<Label>().text);
            Press("✓", () => Lane("build"));
            Sure(() => Lane("build").Q(className: "empty") != null, "job still listed");
            // The finished job raises tartak to level 2.
            Assert.Equal(2, On(p, (p, _) => p.Base.Levels["tartak"]));
        });

        [Fact]
        public void BoostersThenAutoWithGoldFinishALongJob() => Synced(() =>
        {
            // The job ends 43 minutes from now, and two 15-minute boosters are owned.
            var p = AtBase((p, s) => { p.Base.Upgrades.Add(new Job("tartak", W.Now + 43 * 60_000)); s.Boosters["upgrade:15"] = 2; });
            int Boosters() => On(p, (_, s) => s.Boosters["upgrade:15"]);
            VisualElement Row(int i) => Top()?.Query<VisualElement>(className: "sp-row").ToList().ElementAtOrDefault(i);
            Press("»", () => Lane("build"));
            Sure(() => Title() == "views3d.speedup.title", "no speed-up window");
            // 38 minutes to cut, 30 owned: the smart finish is off and says what is missing.
            Off("views3d.speedup.smart", "views3d.speedup.smart.need");
            Press("views3d.speedup.use", () => Row(1));
            // Using one booster leaves one.
            Sure(() => Boosters() == 1, "15-minute booster not used");
            Press("views3d.speedup.buy", () => Row(0));
            // Buying 5 minutes takes 4 gold, from 500 down to 496.
            Sure(() => On(p, (p, _) => p.Gold) == 496, "5 minutes not bought");
            // 18 left, 15 owned: auto uses the booster, gold the other 3 minutes (a 5-minute size), and the job ends.
            Press("views3d.speedup.auto");
            // Auto takes one more booster and another 4 gold for the 5-minute size, from 496 down
            // to 492.
            Sure(() => Boosters() == 0 && On(p, (p, _) => p.Gold) == 492, "auto did not cover the rest with gold");
            Sure(() => !Window.IsOpen, "window stays after the job ended");
            // The job has ended: tartak is at level 2 and no upgrades remain.
            Assert.Equal((2, 0), On(p, (p, _) => (p.Base.Levels["tartak"], p.Base.Upgrades.Count)));
        });

        [Fact]
        public void LanePlusOpensTheShopOnTheLaneGoodAndBuyingItAddsALane()
        {
            var p = AtBase();
            try
            {
                Press("+", () => Lane("build"));
                // The + on the build lane opens the shop with the lane good highlighted.
                Sure(() => Card("Second build lane")?.ClassListContains("highlight") == true, "lane good not highlighted");
                Press("shop.buyForGold", () => Card("Second build lane"));
                // Two empty build slots, with the add button hidden, show that the second lane is
                // active.
                Sure(() => Lane("build").Query<VisualElement>(className: "empty").ToList().Count == 2 && Hidden(Lane("build").Q<Button>(className: "add")), "no second lane");
                // Gold drops to 200 after the purchase.
                Assert.Equal(200, On(p, (p, _) => p.Gold));
            }
            finally { Reset(typeof(ShopWindow), "tab", null); }
        }

        [Fact]
        public void InstantResearchBuysTheChosenLevelsForGold()
        {
            var p = AtBase();
            TechWindow.Open();
            Press("views3d.panel.instant", () => Card("Hulls"));
            Sure(() => Card("Hulls").Q<SliderInt>() != null, "no level slider");
            // The slider picks level 4 as the target, then the multi-level buy runs.
            Card("Hulls").Q<SliderInt>().value = 4;
            Press("views3d.panel.instantMulti", () => Card("Hulls"));
            Wait("Hulls is now level 4");
            Assert.True(On(p, (p, _) => p.Gold) < 500);
            // With no gold, the same instant research must be refused.
            Set(p, (p, _) => p.Gold = 0);
            Window.Close();
            TechWindow.Open();
            Press("views3d.panel.instant", () => Card("Hulls"));
            Wait("views3d.speedup.noGold");
            // The button whose text carries the " · " suffix is disabled in the Hulls card.
            Off("views3d.panel.instant · ", null, Card("Hulls"));
        }

        [Fact]
        public void TutorialStepLeadsToItsPlaceOrIsSkipped()
        {
            // Hints already seen and tartak at level 2 move the guide on to the research step.
            var p = AtBase((p, s) => { s.Hints.UnionWith(Hints); p.Base.Levels["tartak"] = 2; });
            Wait("views3d.guide.research.title");
            Press("views3d.guide.go.research", Guide);
            Sure(() => Title() == "game.tech.title", "research not opened");
            Window.Close();
            Press("views3d.guide.skip", Guide);
            Press("views3d.guide.skip.yes", Guide);
            // Skip asks for confirmation; after yes the guide hides and the sheet records
            // TutorialClosed.
            Sure(() => Hidden(Guide()) && On(p, (_, s) => s.TutorialClosed), "guide not closed");
        }

        [Fact]
        public void FinishedTutorialPaysItsRewardOnClaim()
        {
            // Every tutorial goal is met beforehand, so the guide opens on the done step showing
            // +50 gold.
            var p = AtBase((p, s) => { s.Hints.UnionWith(Hints); p.Base.Levels["tartak"] = 2; p.Tech["hulls"] = 1; s.PveWins = 1; s.Mined["wood"] = 10; });
            Sure(() => Shows("views3d.guide.done.title") && Shows("• +50 gold"), "no reward");
            Press("views3d.guide.claim", Guide);
            Wait("views3d.guide.claimed.title");
            Sure(() => On(p, (_, s) => s.TutorialPaid), "not paid");
            // 500 plus the 50-gold reward.
            Assert.Equal(550, On(p, (p, _) => p.Gold));
            Press("views3d.guide.ok", Guide);
            Sure(() => Hidden(Guide()), "guide stays");
        }

        [Fact]
        public void HintOkHidesItForGoodAndCollapseIsKept()
        {
            var p = AtBase();
            foreach (var h in Hints)
            {
                Wait("views3d.guide.hint." + h);
                Press("views3d.guide.ok", Guide);
            }
            Wait("views3d.guide.build.title");
            // Both hints are recorded as seen on the server.
            Sure(() => On(p, (_, s) => s.Hints.SetEquals(Hints)), "hints not kept");
            Press("–", Guide);
            Assert.True(Guide().ClassListContains("collapsed"));
            // The next base screen starts collapsed, with no hint again.
            App.I.ShowBase();
            Sure(() => Guide()?.ClassListContains("collapsed") == true, "collapse not kept");
            FrameLoop.RunFor(500);
            Assert.False(Shows("views3d.guide.hint"));
        }

        [Fact]
        public void NewsTickerPutsMessagesOverThePinnedOne()
        {
            AtBase();
            var bar = App.I.Root.Q(className: "kto-newsbar");
            News.Hold("Shield up");
            // A held message shows its text and unhides the bar.
            Assert.Equal(("Shield up", false), (bar.Q<Label>().text, Hidden(bar)));
            News.Say("Raiders sighted", "warn");
            // A spoken message replaces the held text and adds the given class.
            Assert.Equal(("Raiders sighted", true), (bar.Q<Label>().text, bar.ClassListContains("warn")));
        }

        [Fact]
        public void WindowsStackAndCloseFromTheTop()
        {
            AtBase();
            RankingWindow.Open();
            ShopWindow.Open();
            Assert.Equal(2, App.I.Root.Query<VisualElement>(className: "kto-shade").ToList().Count);
            // Clicking the top window's title does not close it.
            UiInput.Click(Top().Q<Label>("title"));
            Assert.Equal("shop.title", Title());
            // The head's button closes only the top window, leaving the ranking open.
            UiInput.Click(Top().Q(className: "head").Q<Button>());
            Assert.Equal("game.rank.title", Title());
            // A click on the shade itself closes the last window.
            UiInput.Click(Top());
            Assert.False(Window.IsOpen);
        }

        [Fact]
        public void ChatBoxIsDraggedByItsHeaderAndKeepsItsPlace()
        {
            AtBase();
            VisualElement Box() => App.I.Root.Q(className: "kto-chat");
            // The stylesheet, not loaded on the stand-ins, places the box absolutely.
            void Open() { ChatWindow.Open(); Box().style.position = Position.Absolute; FrameLoop.Step(); }
            var to = new Vector2(300, 200);
            try
            {
                // Starts closed, since the chat's open state lasts across tests.
                if (ChatWindow.IsOpen) ChatWindow.Toggle();
                Open();
                var (panel, at) = (Box().panel, Box().Q(className: "chat-head").Q<Label>().worldBound.center);
                // A new box starts at the origin; Reset gives each test fresh prefs, so no saved
                // place exists yet.
                Assert.Equal(Vector2.zero, Box().layout.position);
                UiInput.PointerDown(panel, at);
                UiInput.PointerMove(panel, at + to);
                FrameLoop.Step();
                UiInput.PointerUp(panel, at + to);
                // Dragging the header by (300, 200) moves the box by the same amount and saves
                // "300,200" under kto.chat.pos.
                Assert.Equal((to, "300,200"), (Box().layout.position, PlayerPrefs.GetString("kto.chat.pos", "")));
                UiInput.Click(Box().Q<Button>(className: "chat-x"));
                // The close button removes the box from the tree.
                Assert.Null(Box());
                Open();
                // Opening it again restores the saved place.
                Assert.Equal(to, Box().layout.position);
            }
            finally { if (ChatWindow.IsOpen) ChatWindow.Toggle(); }
        }

        [Fact]
        public void RankingTabsShowOwnPlaceAndMarkOwnRow()
        {
            // A million PvE wins puts the player first in the pve ranking; the pvp tab shows "—"
            // in place of a rank.
            var p = AtBase((_, s) => s.PveWins = 1e6);
            try
            {
                RankingWindow.Open();
                Sure(() => Btn("game.rank.kind.points · #") != null && Btn("game.rank.kind.pvp · —") != null, "no own places");
                Press("game.rank.kind.pve · #1");
                Sure(() => Top().Q<Label>(className: "section")?.text == "game.rank.kind.pve", "pve tab");
                var me = Top().Q(className: "me");
                // The own row shows the player's name and the win count with thousands separators.
                Assert.Equal((p.Name, "1,000,000"), (me.Q<Label>(className: "player").text, me.Q<Label>(className: "num").text));
            }
            finally { Reset(typeof(RankingWindow), "kind", "points"); }
        }

        [Fact]
        public void ShopVipTabShowsTierProgressAndHistoryThePurchases()
        {
            // 60 VIP points and one past purchase are put in the sheet.
            AtBase((_, s) => { s.VipPoints = 60; s.Purchases.Add(new { at = W.Now, gold = 550.0, name = "Chest of gold", price = "€4.99" }); });
            try
            {
                ShopWindow.Open();
                Press("shop.tab.vip");
                Wait("shop.vip.next");
                // Tier 2 runs from 50 to 150 points: 60 is a tenth of the way.
                Assert.Equal(10f, Top().Q(className: "fill").style.width.value.value);
                // The tier label and, on the history tab, the purchase with its price must appear.
                Wait("VIP 2");
                Press("shop.tab.history");
                Wait("Chest of gold");
                Seen("€4.99");
            }
            finally { Reset(typeof(ShopWindow), "tab", null); }
        }

        [Fact]
        public void EventsWindowOpensWithItsSections()
        {
            AtBase();
            // Joins alliance a2 through the API before the window opens.
            Post("/api/alliances/join", new { id = "a2" });   // a member sees the alliance goal
            EventsWindow.Open();
            // The season section lists three tiers, and each named section must exist.
            Assert.Equal(3, Has("ev-season").Query<VisualElement>(className: "ev-tier").ToList().Count);
            foreach (var c in new[] { "ev-mail", "ev-orders", "ev-pass", "ev-next", "ev-prem", "ev-raid", "ev-ally" }) Assert.NotNull(In(c));
            Seen("game.events.intro", "Harbour season", "game.events.nextSeason", "game.events.nextTheme", "game.events.scoringTitle", "Leviathan hunt", "Premiere of the Age of Steam");
        }
    }
}
