/*
 * Drives the academy, missions, reports and admiralty windows through their main jobs against the
 * in-process server. Each test starts at a base from AtBase, in some tests after seeding the
 * player, opens a window, presses buttons and waits for texts, then checks the result in World
 * under World.Lock or through the HTTP API with Get and Post. Timers are passed by adding
 * milliseconds to World.Skew. On, Btn, Press, Why and Wait wrap the locked player edits, lookups
 * and waits the tests repeat.
 */
using System;
using System.Linq;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>The academy, missions, reports and admiralty windows doing their main job against the server.</summary>
    public class WindowJobTestsA
    {

        /// <summary>
        /// Runs change on the live player while holding World.Lock, so the edit does not interleave
        /// with the server's own access; a failing assert inside it propagates to the test.
        /// </summary>
        static void On(string id, Action<GameServer.Player> change) { lock (World.Lock) change(World.Players[id]); }

        /// <summary>The button whose text starts with the key, once it is on screen.</summary>
        static Button Btn(string key)
        {
            Button b = null;
            // Matches by prefix, so a button whose text adds a suffix to the key still matches;
            // the first in tree order wins.
            Assert.True(Until(() => (b = All().OfType<Button>().FirstOrDefault(x => x.text.StartsWith(key))) != null), "no button " + key);
            return b;
        }

        /// <summary>
        /// A false result from UiInput.Click fails with the button's text; one frame step after the
        /// click lets the window react before the next lookup.
        /// </summary>
        static void Press(Button b) { Assert.True(UiInput.Click(b), "button off or disabled: " + b.text); UnityEngine.FrameLoop.Step(); }

        /// <summary>The reason shown under a disabled action button.</summary>
        static string Why(Button b) => b.parent.Q<Label>(className: "why")?.text;

        static void Wait(string text) => Assert.True(Until(() => Shows(text)), "not on screen: " + text);

        [Fact]
        public void AcademyUnlocksAnOfficerAndTrainsHim()
        {
            // The player gets 10 brandt shards before the client starts, which the unlock below is
            // expected to accept.
            var id = AtBase(p => GameServer.ApiWindows.X(World, p).Officers["brandt"].Shards = 10).Id;
            AcademyWindow.Open();
            // The tile is looked up afresh on each call, since the window is closed and reopened
            // further down.
            Button Tile() => All().OfType<Button>().FirstOrDefault(b => b.ClassListContains("off-tile") && All(b).Any(e => TextOf(e) == "Otto Brandt"));
            Assert.True(Until(() => Tile() != null), "no officer tile");
            Press(Tile());
            Press(Btn("game.academy.unlock"));
            Wait("Otto Brandt joins your service");

            // Owned now, but the base has no academy: the train button says why it is off.
            var train = Btn("game.academy.trainTo");
            Assert.False(train.enabledSelf);
            Assert.Equal("Build the academy first", Why(train));

            // The academy level is set on the server, then the window is closed and reopened so it
            // shows the new state.
            On(id, p => p.Base.Levels["akademia"] = 1);
            Window.Close();
            AcademyWindow.Open();
            Assert.True(Until(() => Tile() != null), "no officer tile");
            Press(Tile());
            Press(Btn("game.academy.trainTo"));
            Wait("Otto Brandt is training");
            Assert.True(Shows("game.academy.training…"));
            // Starting the training is expected to leave the player with 450 metal.
            On(id, p => Assert.Equal(450, p.Res["metal"]));

            // The grid carries the training bar with its countdown.
            Press(Btn("← game.academy.title"));
            // The training bar is a progress element holding a label with the officer's name; it
            // must carry an eta label.
            var bar = All().FirstOrDefault(e => e.ClassListContains("progress") && All(e).Any(l => TextOf(l) == "game.academy.training: Otto Brandt"));
            Assert.NotNull(bar?.Q<Label>("eta"));

            // The server clock moves 21 s ahead; the Get right after must already see level 2,
            // with no wait in between.
            On(id, _ => World.Skew += 21_000);
            var brandt = Get("/api/base")["academy"]["officers"].First(o => (string)o["id"] == "brandt");
            Assert.Equal(2, (int)brandt["level"]);
        }

        [Fact]
        public void MissionIsAcceptedThenClaimedForItsReward()
        {
            var id = AtBase().Id;
            MissionsWindow.Open();
            Wait("New timber");
            Press(Btn("game.missions.accept"));
            Wait("game.missions.active");
            // Claiming before the goal is met must be refused; Post throws ApiException on an
            // error answer.
            Assert.Throws<ApiException>(() => Post("/api/missions/claim", new { id = "m1" }));

            // The goal: the sawmill at level 2.
            On(id, p => p.Base.Levels["tartak"] = 2);
            Window.Close();
            MissionsWindow.Open();
            double stone = 0;
            // The claim button is found before stone is read, so the range below measures the
            // reward: 200 to 210 allows a little production between the read and the claim.
            Button claim = Btn("game.missions.claim");
            On(id, p => stone = p.Res["stone"]);
            Press(claim);
            Wait("game.missions.claimed");
            Assert.True(Shows("✓  New timber"));
            On(id, p => Assert.InRange(p.Res["stone"] - stone, 200, 210));
        }

        [Fact]
        public void ReportIsReadThenDeletedAndTheRestMarkedRead()
        {
            var id = AtBase(p =>
            {
                GameServer.ApiWindows.AddReport(World, p, new { kind = "hostile", side = 0, winner = 0, roomName = "Grey Shoals" });
                GameServer.ApiWindows.AddReport(World, p, new { kind = "pvp", side = 0, winner = 1, roomName = "Harbour Reach" });
            }).Id;
            // unread starts at -1 so a count only appears once the window raises UnreadChanged;
            // the handler is removed in finally so it does not outlive the test.
            var unread = -1;
            Action<int> seen = n => unread = n;
            ReportsWindow.UnreadChanged += seen;
            try
            {
                Button[] Rows() => All().OfType<Button>().Where(b => b.ClassListContains("rep-row")).ToArray();
                ReportsWindow.Open();
                Assert.True(Until(() => Rows().Length == 2 && unread == 2), "no list");
                Assert.True(Shows("game.reports.filter.all (2)"));

                // The newest (the pvp fight) opens in detail and stops counting as unread.
                Press(Rows()[0]);
                // Btn only waits for the detail view's delete button; opening the detail is what
                // drops the count to 1.
                Btn("game.reports.delete");
                Assert.Equal(1, unread);
                Press(Btn("game.reports.back"));
                Assert.True(Until(() => Rows().Length == 2), "no list after back");
                // The rows are newest first: row 0, just opened, is read and row 1 is still
                // unread.
                Assert.False(Rows()[0].ClassListContains("unread"));
                Assert.True(Rows()[1].ClassListContains("unread"));
                Assert.True(Shows("game.reports.filter.all (1)"));

                // Deletes the read report, leaving the older unread one; readAll then clears it,
                // and its button must disappear once nothing is unread.
                Press(Rows()[0]);
                Press(Btn("game.reports.delete"));
                Assert.True(Until(() => Rows().Length == 1 && Shows("game.reports.filter.all (1)")), "not deleted");
                Press(Btn("game.reports.readAll"));
                Assert.True(Until(() => unread == 0 && !Rows()[0].ClassListContains("unread")), "not all read");
                Assert.DoesNotContain(All().OfType<Button>(), b => b.text == "game.reports.readAll");
                // Exactly one report is left on the server.
                On(id, p => Assert.Single(GameServer.ApiWindows.X(World, p).Reports));
                Assert.Equal(0, (int)Get("/api/reports/unread")["unread"]);
            }
            finally { ReportsWindow.UnreadChanged -= seen; }
        }

        /// <summary>J90 + J92: a fight in the live room files a report: units hull before→after, MVP, shot log; Back lists.</summary>
        [Fact]
        public void RoomFightReportShowsUnitsMvpAndShotLog()
        {
            var p = AtBase();
            // home is the player's current room, hx a fresh hostile id from the world, and link a
            // room connection used to join and give orders.
            var (home, hx, link) = (Session.RoomId, World.NextId("h"), new RoomLink());
            // The hostile is placed 100 units along x from the first fleet, with 500 of 500 hull.
            On(p.Id, _ => World.Rooms[home].Hostiles.Add(new GameServer.Hostile { Id = hx, DefId = "wydobywczy", X = p.Fleets[0].X + 100, Y = p.Fleets[0].Y, Hp = 500, MaxHp = 500 }));
            // The finally leaves the room and removes the hostile, so a failed wait does not leave
            // either behind.
            try
            {
                Await(link.Join(home));
                link.Order("attackHostile", p.Fleets[0].Id, new { id = hx });
                // The fight runs on the server; the test waits up to 20 s for a report to be
                // filed.
                Assert.True(Until(() => { lock (World.Lock) return GameServer.ApiWindows.X(World, p).Reports.Count > 0; }, 20000), "no report");
                ReportsWindow.OpenNth(1);
                Assert.True(Until(() => All().Any(e => e.ClassListContains("rep-shot"))), "no shot log");
                Assert.True(Shows("Mining barge game.reports.level") && Shows(p.Name + "  ★ game.reports.mvp"));
                // Only the before value, 500, is fixed; the after value depends on the fight.
                Assert.Contains(All().OfType<Label>(), l => l.text.StartsWith("game.reports.hull  500 → "));
                Press(Btn("game.reports.back"));
                Assert.True(Until(() => All().Any(e => e.ClassListContains("rep-row"))) && !Shows("game.reports.delete"), "no list after back");
            }
            finally { Await(link.Leave()); On(p.Id, _ => World.Rooms[home].Hostiles.RemoveAll(h => h.Id == hx)); }
        }

        [Fact]
        public void EraAdvanceIsRefusedUntilItsRequirementsAreMet()
        {
            var id = AtBase().Id;
            AdmiraltyWindow.Open();
            var advance = Btn("views3d.panel.era.advance");
            // With the Admiralty too low the advance button is off and its why label gives the
            // reason.
            Assert.False(advance.enabledSelf);
            Assert.Equal("Raise the Admiralty to level 3", Why(advance));

            // Admiralty 3 and a won fight with the era's gate boss (level 3).
            On(id, p =>
            {
                p.Base.Levels["admiralicja"] = 3;
                // winner matching side 0 makes the fight a win for the player, and the second side
                // holds a level 3 boss.
                GameServer.ApiWindows.AddReport(World, p, new { kind = "boss", side = 0, winner = 0, sides = new object[] { new object[0], new[] { new { kind = "boss", level = 3 } } } });
            });
            Window.Close();
            AdmiraltyWindow.Open();
            Press(Btn("views3d.panel.era.advance"));
            Press(Btn("common.yes"));
            Wait("Advancing to era 2");
            Wait("views3d.panel.era.advancing");
            // Starting the advance is expected to leave the player with 200 metal.
            On(id, p => Assert.Equal(200, p.Res["metal"]));

            // The clock moves 31 s ahead; the Get right after must report era 2.
            On(id, _ => World.Skew += 31_000);
            Assert.Equal(2, (int)Get("/api/base")["era"]["current"]);
        }
    }
}
