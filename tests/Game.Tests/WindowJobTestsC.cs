/*
 * Drives the academy, admiralty, events and flyer windows by clicking through them, then checks
 * both what the screen shows and the player's server-side state. The helpers wrap the harness. On
 * and Set read or change a player and their window sheet under the world lock. Btn, Press and Off
 * find buttons by text prefix in the top window, and Sure and Wait poll through Until so refreshes
 * that land frames later are awaited. Tests that change state mid-way close and reopen the window
 * so it rebuilds from the new data. Admin identity, live event, flyer attack and base selection
 * are restored in finally blocks.
 */
using System;
using System.Linq;
using GameServer;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>Second round: academy, admiralty, events, flyer (helpers shared with HudJobTests).</summary>
    public class WindowJobTestsC
    {
        /// <summary>
        /// Shortcut to the harness world; its Lock guards every player and sheet read or write in
        /// these tests.
        /// </summary>
        internal static World W => Harness.World;

        /// <summary>Harness.AtBase with the player's window sheet at hand.</summary>
        internal static Player AtBase(Action<Player, Sheet> before) => Harness.AtBase(p => before(p, ApiWindows.X(W, p)));

        /// <summary>
        /// Reuses On by wrapping the action in a function that returns 0, so both paths take the
        /// lock and fetch the sheet the same way.
        /// </summary>
        internal static void Set(Player p, Action<Player, Sheet> f) => On(p, (p, s) => { f(p, s); return 0; });
        /// <summary>
        /// The whole callback runs under W.Lock with the sheet ApiWindows.X returns for the player,
        /// so return plain values and assert on them after the call.
        /// </summary>
        internal static T On<T>(Player p, Func<Player, Sheet, T> f) { lock (W.Lock) return f(p, ApiWindows.X(W, p)); }
        /// <summary>
        /// Null when no window is open or it has no label named "title".
        /// </summary>
        internal static string Title() => Top()?.Q<Label>("title")?.text;
        /// <summary>
        /// Null while no window is open, which lets pollers keep waiting instead of throwing.
        /// </summary>
        internal static VisualElement In(string cls) => Top()?.Q(className: cls);
        /// <summary>
        /// Matches by prefix, so texts with extra parts (a name line followed by "\n" and details)
        /// still match. The search falls back from the scope to the top window, then to the app
        /// root, so a null scope searches the whole top window.
        /// </summary>
        internal static Button Btn(string start, VisualElement scope = null) =>
            All(scope ?? Top() ?? App.I.Root).OfType<Button>().FirstOrDefault(b => b.text.StartsWith(start));

        /// <summary>Waits for the enabled button whose text starts so (in the scope if given), then clicks it.</summary>
        internal static void Press(string start, Func<VisualElement> scope = null)
        {
            Button b = null;
            // If a scope factory is given but still returns null, keep waiting rather than
            // searching the whole window. Otherwise a same-named button in another section, such
            // as claim in ev-mail rather than ev-orders, could be clicked. The assignment inside
            // the lambda keeps the last match for the click.
            Sure(() => (scope == null || scope() != null) && (b = Btn(start, scope?.Invoke())) != null && b.enabledInHierarchy, "no button " + start);
            UiInput.Click(b);
            // One frame step lets the click's handler start before the caller's next wait.
            FrameLoop.Step();
        }

        /// <summary>The button is there but off, with its reason under it.</summary>
        internal static void Off(string start, string why, VisualElement scope = null)
        {
            Button b = null;
            // Waits only for the button to exist, not for it to turn off, then checks enabledSelf,
            // the button's own flag rather than an inherited one.
            Sure(() => (b = Btn(start, scope)) != null, "no button " + start);
            Assert.False(b.enabledSelf, start);
            // A null reason skips the check; otherwise the reason is the label with class "why"
            // under the button's parent.
            if (why != null) Assert.Equal(why, b.parent.Q<Label>(className: "why")?.text);
        }

        internal static void Sure(Func<bool> done, string what = "") => Assert.True(Until(done), what);
        internal static VisualElement Has(string cls) { Sure(() => In(cls) != null, "no " + cls); return In(cls); }
        /// <summary>
        /// Checks at once without polling, so call it only after a Wait has shown the view is
        /// built.
        /// </summary>
        internal static void Seen(params string[] texts) { foreach (var t in texts) Assert.True(Shows(t), t); }
        internal static void Wait(string text) => Sure(() => Shows(text), "not on screen: " + text);
        /// <summary>
        /// Posts straight to the server, bypassing the UI, expects an ApiException and returns its
        /// message, so tests can prove the server also refuses what the UI turns off.
        /// </summary>
        static string Refused(string path, object body = null) => Assert.Throws<ApiException>(() => Post(path, body)).Message;

        [Fact]
        public void LegendaryRewardOpensTheCommandersStudy()
        {
            Harness.AtBase();
            EventsWindow.Open();
            UiInput.Click(Has("ev-legend"));
            Wait("A legend of the old fleets");
            Assert.Equal("game.academy.title", Title());
            Seen("Admiral Orin", "game.role.admiral", "game.academy.rarity.legendary", "+6% attack", "0/80", "game.academy.legendarySource");
            Off("game.academy.unlock", "game.academy.needShards");
            Press("game.academy.legendaryEvents");
            Sure(() => Title() == "game.events.title", "no way back");
        }

        [Fact]
        public void ShardPackHandsOutTenShardsOrWaitsForMetal()
        {
            var p = Harness.AtBase();
            // Sums shards over every officer, so the check holds however the pack splits them.
            double Shards() => On(p, (_, s) => s.Officers.Values.Sum(o => o.Shards));
            var before = Shards();
            AcademyWindow.Open();
            Press("game.academy.shardPack");
            Wait("10 shards handed out");
            // Each pack-n label reads like "+3"; the plus is stripped before parsing, and the
            // parts must add up to exactly 10.
            Assert.Equal(10, Has("pack-summary").Query<Label>(className: "pack-n").ToList().Sum(l => int.Parse(l.text.TrimStart('+'))));
            Assert.Equal(before + 10, Shards());
            Press("game.academy.packSummary.done");
            Sure(() => In("pack-summary") == null, "summary stays");
            // With metal at 50, the window is closed and reopened so it rebuilds, and the pack
            // shows as off with the no-metal reason.
            Set(p, (p, _) => p.Res["metal"] = 50);
            Window.Close();
            AcademyWindow.Open();
            Off("game.academy.shardPack", "game.academy.shardPackNoMetal");
        }

        [Fact]
        public void CrewIsSeatedAndConfirmedOnlyWhileDocked()
        {
            var p = Harness.AtBase();
            var ship = p.Fleets[0].Id;
            AcademyWindow.OpenCrew(ship);
            Wait("game.crew.needCaptain");
            Off("game.crew.confirm", null);
            // The officer button's text starts with the name and a line break, which keeps the
            // prefix from matching other text that starts with the name.
            Press("Mira Hale\n");
            Wait("game.crew.unsaved");
            // Before confirming, the seat button already shows the role and the picked officer.
            Assert.StartsWith("game.crew.seat · game.crew.captain\nMira Hale", Top().Q<Button>(className: "seat").text);
            Press("game.crew.confirm");
            Wait("game.crew.saved");
            // After confirming, the ship's first crew entry on the server holds only "hale".
            Assert.Equal(new[] { "hale" }, On(p, (_, s) => s.Crews[ship][0].ToArray()));
            Assert.True((bool)Get("/api/base")["fleets"][0]["captain"]);   // the no-captain tag and link go
            // Away from its dock nothing can be picked or saved.
            Set(p, (p, _) => p.Fleets[0].Docked = false);
            Window.Close();
            AcademyWindow.OpenCrew(ship);
            Wait("game.crew.notDocked");
            // Undocked, the officer button is still drawn but off, while confirm is not drawn at
            // all.
            Off("Mira Hale\n", null);
            Assert.Null(Btn("game.crew.confirm"));
            // The server refuses an undocked crew save directly, even with an empty bridge.
            Assert.Equal("Dock the ship at the base first", Refused("/api/academy/crew", new { id = ship, bridge = new string[0] }));
        }

        [Fact]
        public void ShieldGoesUpWithACountdownElseSaysWhyNot()
        {
            var p = Harness.AtBase();
            AdmiraltyWindow.Open();
            Press("game.shield.activate");
            Wait("The shield is up");
            // An ETA other than "0:00" shows the countdown is running.
            Sure(() => Shows("game.shield.active") && In("progress")?.Q<Label>("eta")?.text != "0:00", "no countdown");
            // Shield over: cooling down; then ready with no charge left.
            foreach (var (ready, text) in new[] { (300_000L, "game.shield.cooldown"), (0L, "game.shield.noCharges") })
            {
                // Each pass drops the shield and moves the ready time: 300000 ms ahead shows the
                // cooldown, while ready at W.Now shows no charges left. In both cases the activate
                // button is gone.
                Set(p, (p, s) => (p.Base.ShieldUntil, s.ShieldReadyAt) = (0, W.Now + ready));
                Window.Close();
                AdmiraltyWindow.Open();
                Wait(text);
                Assert.Null(Btn("game.shield.activate"));
            }
        }

        [Fact]
        public void DailyOrderIsSwappedThenClaimedWithTheDaysPack()
        {
            var p = Harness.AtBase();
            EventsWindow.Open();
            // Reads the first order id of the latest day, Days[^1].
            string First() => On(p, (_, s) => s.Days[^1].Orders[0].Id);
            Has("ev-orders");
            var was = First();
            Press("game.orders.swap", () => In("ev-orders"));
            Wait("game.orders.swapped");
            // The swap must change the first order and count exactly one swap.
            Assert.Equal((false, 1), (was == First(), On(p, (_, s) => s.Swaps)));
            // All done: one claimed, then the pack, which lifts the pass to tier 1.
            Set(p, (_, s) => s.Days[^1].Orders.ForEach(o => o.Base = -1e6));
            // Reopening rebuilds the order list from the changed order data.
            Window.Close();
            EventsWindow.Open();
            Press("game.events.claim", () => In("ev-orders"));
            Wait("game.events.rewardTaken");
            Press("game.orders.packClaim", () => In("ev-orders"));
            Wait("Pass tier 1 reached");
            // The pack gives 25 pass points and marks the day's pack as taken.
            Assert.Equal((25.0, true), On(p, (_, s) => (s.PassPoints, s.Days[^1].Pack)));
        }

        [Fact]
        public void ReachedSeasonTierIsClaimedOnce()
        {
            // Season from zero: ten building levels, 100 points: tier 1 (50) reached, tier 2 (200) not.
            var p = AtBase((p, s) => (s.SeasonN, s.SeasonBase) = (W.Now / 604_800_000, 0));
            var wood = On(p, (p, _) => p.Res["wood"]);
            EventsWindow.Open();
            Press("game.events.claim", () => In("ev-season"));
            Wait("game.events.rewardTaken");
            // The tier row's "ok" label turns into the claimed text.
            Sure(() => In("ev-season").Q(className: "ev-tier").Q<Label>(className: "ok")?.text == "game.events.claimed", "tier not marked");
            // The range allows for a little more than the 500 reward arriving while the test runs.
            Assert.InRange(On(p, (p, _) => p.Res["wood"]) - wood, 500, 520);
            Assert.Equal(1, On(p, (_, s) => s.Boosters["upgrade:15"]));
            // The server refuses a second claim of tier 1 and any claim of unreached tier 2.
            Assert.Equal("Already claimed", Refused("/api/events/claim", new { eventId = "season", tier = 1 }));
            Assert.Equal("Tier not reached yet", Refused("/api/events/claim", new { eventId = "season", tier = 2 }));
        }

        [Fact]
        public void AdminStartsAndStopsALiveEvent()
        {
            const string admin = "google:boss:admin";
            // Adding this identity gives the player the admin form in the events window.
            var p = AtBase((p, _) => p.Identities.Add(admin));
            // The finally block gives back admin rights and stops any live event, ignoring the
            // refusal when none is running, so no event outlives the test.
            try
            {
                EventsWindow.Open();
                TextField Field(string label) => All(Top()).OfType<TextField>().FirstOrDefault(f => f.Q<Label>()?.text == "game.events.live." + label);
                Sure(() => Field("roomLabel") != null, "no admin form");
                UiInput.Type(Field("roomLabel"), "grey shoals");
                UiInput.Type(Field("noteLabel"), "Bring torpedoes");
                Press("game.events.live.start");
                Wait("game.events.live.started");
                Sure(() => In("ev-live") is { } l && All(l).Any(e => TextOf(e) == "Boss hunt"), "no live card");
                var live = Get("/api/events")["live"]["event"];
                // The typed "grey shoals" comes back from the API as "Grey Shoals".
                Assert.Equal(("Grey Shoals", "Bring torpedoes"), ((string)live["room"]["name"], (string)live["note"]));
                Press("game.events.live.stop");
                Wait("game.events.live.over");
                Set(p, (p, _) => p.Identities.Clear());
                // Once the identity is removed, the stop call is refused.
                Assert.Equal("Only an admin may do that", Refused("/api/events/live/stop"));
            }
            finally
            {
                Set(p, (p, _) => p.Identities.Add(admin));
                try { Post("/api/events/live/stop"); } catch (ApiException) { }
            }
        }

        [Fact]
        public void FlyerGateNamesWhatHoldsItShut()
        {
            // Era 2 with the refinery at level 0 keeps the flyer gate shut.
            var p = AtBase((p, _) => (p.Era, p.Base.Levels["rafineria"]) = (2, 0));
            try
            {
                FlyerWindow.Open();
                Wait("game.flyer.gate.closed");
                Seen("Build a refinery first", "game.flyer.loot.noRefinery");
                Press("game.flyer.gate.build");
                // The gate's build button closes the window and sends the base to the refinery;
                // SelectAtStart returning to null shows the base view took the selection. The
                // finally clears it if the test fails earlier.
                Sure(() => !Window.IsOpen && BaseView.SelectAtStart == null, "base not on the refinery");
                // Refinery built: gate open, the 200 parts make it ready to build.
                Set(p, (p, _) => p.Base.Levels["rafineria"] = 1);
                FlyerWindow.Open();
                Wait("game.flyer.gate.open");
                Seen("200 / 200", "game.flyer.build.ready");
                Assert.True(Btn("game.flyer.build.go").enabledSelf);
            }
            finally { BaseView.SelectAtStart = null; }
        }

        [Fact]
        public void FlyerUpgradesFliesToARoomAndReturns()
        {
            // Unlocked flyer, dock 1 and Skyworks 1, which gives the research line checked below.
            var p = AtBase((p, _) => (p.Flyer.Unlocked, p.Flyer.Dock, p.Tech["skyworks"]) = (true, 1, 1));
            FlyerWindow.Open();
            // The refinery's loot part counting down, the research line, the hostile tickets of the day.
            Sure(() => Find("game.flyer.loot.item")?.parent.Q<Label>("eta") != null, "no loot job");
            Seen("• Skyworks 1: +10% flyer", "game.flyer.tickets.hostile", "0 / 1");
            Press("game.flyer.ship.upgrade");
            Wait("Flyer raised to tier 2");
            Wait("game.flyer.ship.needModules");
            // At tier 2 the upgrade button turns off, waiting for modules.
            Off("game.flyer.ship.upgrade", null);
            // Tier 2 reaches the second cloudbank, the farthest in range.
            Press("game.flyer.ship.flyOut");
            Wait("The flyer is over High Cloudbank");
            Press("game.flyer.ship.enter");
            Sure(() => App.I.Room3D.gameObject.activeSelf && App.I.Room3D.State != null, "room not open");
            // Leaves the room through the top bar button labelled with the base nav key.
            UiInput.Click(All(App.I.Root.Q(className: "kto-topbar")).OfType<Button>().First(b => b.Q<Label>(className: "cl")?.text == "common.nav.base"));
            Sure(() => App.I.Scene3D.gameObject.activeSelf, "not back at base");
            FlyerWindow.Open();
            Press("game.flyer.ship.return");
            Wait("The flyer is back in its dock");
            // The flyer keeps tier 2, and its location clears to null once docked.
            Assert.Equal((2, null), On(p, (p, _) => (p.Flyer.Tier, p.Flyer.Location)));
        }

        [Fact]
        public void FlyerAttackCountdownTurnsIntoTheFight()
        {
            var p = AtBase((p, _) => p.Flyer.Unlocked = true);
            // No room runs the fight, so the server's data stays the same once the start passes.
            Set(p, (p, _) => p.Flyer.Attack = new FlyerAttack { BossId = "b3", RoomId = "s1", StartsAt = Ui.Now + 5000, Slot = 1 });
            try
            {
                FlyerWindow.Open();
                Wait("game.flyer.attack.startsIn");
                Wait("game.flyer.attack.fighting");
                Off("game.flyer.attack.cancel", null);
            }
            finally { Set(p, (p, _) => p.Flyer.Attack = null); }
        }
    }
}
