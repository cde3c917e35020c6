using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>The server jobs through the client's own screens: login, base, upgrade, travel.</summary>
    public class ScreenJobTests
    {
        static bool OnBase() => Session.PlayerId != null && App.I.Scene3D.gameObject.activeSelf;

        static Label Tag(string text) => All().OfType<Label>().FirstOrDefault(l => l.ClassListContains("tag") && l.text == text);

        static Button ButtonOf(string text) =>
            All().OfType<Button>().FirstOrDefault(b => b.text == text || b.text.StartsWith(text + " · "));

        [Fact]
        public void GuestLoginShowsSeededBase()
        {
            Reset();
            Start();
            Assert.True(Until(() => App.I.Root.Q<TextField>() != null), "no login card");
            UiInput.Type(App.I.Root.Q<TextField>(), "Seafarer");
            Click("game.login.guest");
            Assert.True(Until(OnBase), "guest login did not reach the base");
            lock (World.Lock) Assert.Equal("Seafarer", World.Players[Session.PlayerId].Name);

            // The seeded buildings tag the base with their names and levels.
            Assert.True(Until(() => Tag("Admiralty · " + Tr.T("unity.level", ("n", 2))) != null), "no admiralty tag");
            Assert.NotNull(Tag("Sawmill · " + Tr.T("unity.level", ("n", 1))));
            Assert.NotNull(Tag("Dock 2 · " + Tr.T("unity.level", ("n", 1))));
            Assert.Null(Tag("Academy · " + Tr.T("unity.level", ("n", 1))));

            // The resource bar: wood and stone from the seed, metal shown, gas for its raw load, uranium (zero) left out.
            var tips = All().Where(e => e.ClassListContains("res")).SelectMany(e => All(e)).OfType<Label>()
                .Select(l => l.tooltip).Where(t => !string.IsNullOrEmpty(t)).ToList();
            Assert.Contains(tips, t => t.StartsWith("common.res.wood: 3,0"));
            Assert.Contains(tips, t => t.StartsWith("common.res.stone: 3,0"));
            Assert.Contains(tips, t => t == "common.res.metal: 500 / 5,000");
            Assert.Contains(tips, t => t.StartsWith("common.res.gas"));
            Assert.DoesNotContain(tips, t => t.StartsWith("common.res.uranium"));
        }

        [Fact]
        public void UpgradeSpendsThenRaisesLevel()
        {
            Reset();
            var id = Guest();
            Start();
            Assert.True(Until(() => OnBase() && App.I.Scene3D.ActiveAnchors.ContainsKey("tartak")), "no base scene");
            // The player clicks a level-1 building that the overlay leaves in view; its panel offers the upgrade.
            var cam = Camera.main;
            var panel = App.I.Root.panel;
            string b = null;
            Assert.True(Until(() => (b = new[] { "tartak", "kamieniolom", "laboratorium", "magazyn", "stocznia", "rafineria" }.FirstOrDefault(k =>
            {
                var q = cam.WorldToScreenPoint(App.I.Scene3D.ActiveAnchors[k]);
                return q.z > 0 && panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(q.x, Screen.height - q.y))) == null;
            })) != null, 3000), "every building is under the UI");
            string name;
            double wood, stone, spend, spendStone, secs;
            lock (World.Lock)
            {
                var p = World.Players[id];
                (wood, stone) = (p.Res["wood"], p.Res["stone"]);
                var (cost, seconds) = World.Step(b, 1);
                (spend, spendStone, secs) = (cost["wood"], cost["stone"], seconds);
                name = World.BuildingDef(b).Name;
            }
            Assert.True(Until(() => Tag(name + " · " + Tr.T("unity.level", ("n", 1))) != null), "no tag for " + name);

            var upgrade = Tr.T("unity.upgrade");
            ClickWorld(Camera.main, App.I.Scene3D.ActiveAnchors[b]);
            Assert.True(Until(() => ButtonOf(upgrade)?.enabledInHierarchy == true), name + " panel has no upgrade");
            UiInput.Click(ButtonOf(upgrade));
            Assert.True(Until(() => { lock (World.Lock) return World.Players[id].Base.Upgrades.Count == 1; }), "no upgrade started");
            lock (World.Lock)
            {
                var p = World.Players[id];
                Assert.Equal(b, p.Base.Upgrades[0].Id);
                Assert.Equal(1, p.Base.Levels[b]);
                Assert.InRange(wood - p.Res["wood"], spend - 10, spend);   // a little produced meanwhile
                Assert.InRange(stone - p.Res["stone"], spendStone - 10, spendStone);
            }
            // The panel now counts down instead of offering a second upgrade.
            Assert.True(Until(() => All().OfType<Label>().Any(l => l.name == "eta")), "no countdown");

            // The server clock passes the timer; the base screen's own poll shows the new level.
            lock (World.Lock) World.Skew += (long)(secs * 1000) + 1000;
            Assert.True(Until(() => Tag(name + " · " + Tr.T("unity.level", ("n", 2))) != null, 8000), "level not raised on screen");
            lock (World.Lock) Assert.Equal(2, World.Players[id].Base.Levels[b]);
        }

        [Fact]
        public void TravelOrderMovesFleetToRoom()
        {
            Reset();
            var id = Guest();
            lock (World.Lock) Captains(World.Players[id]);   // a ship without a captain takes no travel order
            Start();
            Assert.True(Until(OnBase), "no base");
            GalaxyView.SelectAtStart = "r2";   // the room card the player opens
            Click("common.nav.galaxy");
            Assert.True(Until(() => App.I.Galaxy3D.gameObject.activeSelf && Shows("Grey Shoals")), "no room card");
            var go = Tr.T("views3d.galaxy.travel.here");
            Assert.True(Until(() => ButtonOf(go)?.enabledInHierarchy == true), "no travel button");
            UiInput.Click(ButtonOf(go));

            GameServer.Fleet f;
            lock (World.Lock) f = World.Players[id].Fleets[0];
            Assert.True(Until(() => { lock (World.Lock) return f.Travelling; }), "fleet did not set out");
            lock (World.Lock) Assert.Equal("r2", f.TravelTo);
            // The selected fleet's card now says it is under way; a second order is not offered.
            Assert.True(Until(() => ButtonOf(go)?.enabledSelf == false), "travel still offered");

            lock (World.Lock) World.Skew += 9_000;   // one hop of 8 s
            var fleet = Get("/api/base")["fleets"].First(x => (string)x["id"] == f.Id);
            Assert.Equal("r2", (string)fleet["location"]);
            Assert.NotEqual("travelling", (string)fleet["state"]);
        }
    }
}
