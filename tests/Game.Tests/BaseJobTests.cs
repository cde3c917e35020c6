/*
 * Exercises the base screen and its windows in the running client. Each test brings a player to
 * the base with AtBase, opens a building, window or 3D view, and drives input through UiInput
 * clicks, simulated keys or world clicks. Frames are advanced with FrameLoop before UI text and
 * the server player's state are checked. Server values are read through On or changed inside lock
 * (World.Lock). Buttons are matched by their key text, optionally followed by " · " and more text,
 * and Press clicks only enabled ones and then steps a frame.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;
using P = GameServer.Player;

namespace KeelToOrbit.Tests
{
    /// <summary>Jobs of the base screen, its people, the ship, yard and refit screens.</summary>
    public class BaseJobTests
    {

        static VisualElement R => App.I.Root;
        /// <summary>
        /// Runs f under World.Lock, so a tuple of several fields is read in one locked step.
        /// </summary>
        static T On<T>(Func<T> f) { lock (World.Lock) return f(); }
        static void Wait(Func<bool> ok, string what = null) => Assert.True(Until(ok), what);
        static VisualElement Panel() => R.Q(className: "kto-bpanel");
        static bool Titled(string key) => Top()?.Q<Label>("title")?.text == key;
        /// <summary>
        /// A null scope gives null, so callers can poll before a window exists. Text may be the key
        /// alone or the key followed by " · " and anything, so "views3d.panel.instant · 20" matches
        /// "views3d.panel.instant".
        /// </summary>
        static Button Btn(VisualElement at, string text) => at == null ? null
            : All(at).OfType<Button>().FirstOrDefault(b => b.text == text || b.text.StartsWith(text + " · "));
        /// <summary>
        /// True only when each given text is a substring of the text of some element under the
        /// scope.
        /// </summary>
        static bool Has(VisualElement at, params string[] texts) => at != null && texts.All(t => All(at).Any(e => TextOf(e)?.Contains(t) == true));
        // A window's card by element name or name line.
        static VisualElement Card(string name) => Top() == null ? null
            : All(Top()).FirstOrDefault(e => e.ClassListContains("card") && (e.name == name || e.Children().Any(c => TextOf(c) == name)));

        // The button is off and shows the server's reason.
        static void Off(VisualElement at, string text, string why) =>
            Assert.Equal((false, why), (Btn(at, text).enabledSelf, Btn(at, text).parent.Q<Label>(className: "why")?.text));

        static Button Press(Func<VisualElement> at, string text)
        {
            Button b = null;
            // The null-conditional lets the wait go on while the button is missing; only an
            // enabled button ends it.
            Wait(() => (b = Btn(at(), text))?.enabledInHierarchy == true, "no button " + text);
            // UiInput.Click returns a bool, which must be true for the click to count.
            Assert.True(UiInput.Click(b));
            FrameLoop.Step();
            return b;
        }

        // A building or plot asked for from elsewhere opens on the base's next poll.
        static void Select(string id)
        {
            BaseView.SelectAtStart = id;
            // The base clears SelectAtStart once it has taken the id, so waiting for null confirms
            // the request was consumed; if it never clears, the failure message is the id.
            Wait(() => BaseView.SelectAtStart == null, id);
        }

        static void Hold(Key key)
        {
            Keyboard.current.SetKey(key, true);
            // The key stays down while RunFor(300) advances frames; the step after the release
            // lets the release be seen.
            FrameLoop.RunFor(300);
            Keyboard.current.SetKey(key, false);
            FrameLoop.Step();
        }

        [Fact]
        public void ArrowsPanUnlessAWindowOrTypingAndViewButtonToggles()
        {
            AtBase();
            Wait(() => App.I.Scene3D.People?.BubbleTitle != null);
            var orbit = Camera.main.GetComponent<CameraOrbit>();
            // The loop steps frames until the camera target moves less than 1e-3 in a frame; the
            // result is ignored, so the test goes on even if the camera never settles.
            Until(() => { var a = orbit.Target; FrameLoop.Step(); return (orbit.Target - a).magnitude < 1e-3f; });
            var at = orbit.Target;
            Hold(Key.RightArrow);
            Assert.True(Vector3.Distance(orbit.Target, at) > 1, "no pan");
            at = orbit.Target;
            var field = new TextField();
            R.Add(field);
            // The two busy states are an open window, and then a closed window with a text field
            // focused.
            foreach (var busy in new Action[] { () => Window.Open("x"), () => { Window.Close(); field.Focus(); } })
            {
                busy();
                Hold(Key.UpArrow);
                // In the first case the window is open and typing is false, so true equals true;
                // in the second, typing is true and no window is open, so false equals false.
                Assert.True(Vector3.Distance(at, orbit.Target) < 0.05f && !App.I.Typing() == Window.IsOpen, "keys moved the camera");
            }
            field.RemoveFromHierarchy();
            // The view button toggles, offering the other view.
            var (view, station) = (R.Q<Button>("view"), App.I.Scene3D.transform.Find("Stacja").gameObject);
            foreach (var outside in new[] { true, false })
            {
                Assert.True(UiInput.Click(view));
                FrameLoop.Step();
                // Per the assertion, going outside sets IsExterior and deactivates the "Stacja"
                // object; going back reverses both.
                Assert.Equal((outside, !outside), (App.I.Scene3D.IsExterior, station.activeSelf));
                // The label names the view the button would switch to, not the current one.
                Assert.Equal(outside ? "common.nav.interior" : "common.nav.exterior", view.Q<Label>(className: "cl").text);
            }
        }

        [Fact]
        public void InstantUpgradesForGoldAndMissingGold()
        {
            var p = AtBase();
            Select("tartak");
            bool Shown(int n) => Panel()?.Q<Label>("level")?.text == Tr.T("unity.level", ("n", n));
            // The button's userData holds a tuple of levels gained and gold cost; only the cost is
            // used here.
            var (_, one) = ((int, double))Press(Panel, "views3d.panel.instant").userData;
            Wait(() => Shown(2));
            // One instant step: level 2, and the starting 500 gold less the cost.
            Assert.Equal((2, 500 - one), On(() => (p.Base.Levels["tartak"], p.Gold)));
            Panel().Q<SliderInt>().value = 3;
            var (n, three) = ((int, double))Press(Panel, "views3d.panel.instantMulti").userData;
            // With the slider at 3, the multi-step raises level 2 by three to level 5, and
            // userData reports 3 steps.
            Wait(() => Shown(5));
            Assert.Equal((3, 500 - one - three), (n, On(() => p.Gold)));
            // Gold spent elsewhere: refused, and the missing gold is shown.
            lock (World.Lock) p.Gold = 1;
            Press(Panel, "views3d.panel.instant");
            Wait(() => Has(Panel(), "Not enough gold", "views3d.speedup.noGold"));
            // Today's gold time spent: no step fits any more, and the gold-time hint says so.
            lock (World.Lock) (p.Gold, p.GoldUsed, p.GoldDay) = (500, World.Rules.GoldTime, World.Today);
            Wait(() => Has(Panel(), "views3d.goldTime.over") && !Btn(Panel(), "views3d.panel.instant").enabledSelf);
        }

        [Fact]
        public void HarbourShipsAtHomeAndFreePlotInfo()
        {
            var p = AtBase();
            // After the first pass the fleet leaves for "r2", so the second visit to the same dock
            // shows it empty; the third entry is a free plot.
            foreach (var (id, title, text) in new[] { ("dok", "views3d.base.building.dok", "views3d.base.dock.ship"),
                ("dok", "views3d.base.building.dok", "views3d.base.dock.empty"), ("dzialka1", "views3d.base.plot.name", "views3d.base.plot.free") })
            {
                Select(id);
                Wait(() => Titled(title) && Has(Top(), text), text);
                Window.Close();
                lock (World.Lock) p.Fleets[0].Location = "r2";   // away: no longer in the harbour
            }
        }

        [Fact]
        public void GreeterMeetsTheCameraAndTappedCrewGreets()
        {
            AtBase();
            Wait(() => App.I.Scene3D.People?.BubbleTitle != null);
            var people = App.I.Scene3D.People;
            Gfx.Anim = false;   // people stand still
            try
            {
                var title = people.BubbleTitle;
                // The greeter's bubble title is a name, " · ", then the dock role key.
                Assert.EndsWith(" · views3d.people.role.dok", title);
                Wait(() => R.Q<Label>(className: "bubble-title")?.text == title);
                var orbit = Camera.main.GetComponent<CameraOrbit>();
                var all = people.transform.Cast<Transform>().ToList();
                // The greeter is the person whose name prefixes the title; the camera must target
                // within 10 units of a point one unit above them and sit within 30 of that target.
                Wait(() => all.Any(b => title.StartsWith(b.name + " · ") && Vector3.Distance(orbit.Target, b.position + Vector3.up) < 10f)
                    && Vector3.Distance(orbit.transform.position, orbit.Target) < 30, "camera not at the greeter");
                Wait(() => people.BubbleTitle == null);
                // A crew member in view and off the UI is tapped.
                var (cam, ui) = (Camera.main, R.panel);
                // The head point is 0.66 units above the person's local position, converted to
                // world space.
                Vector3 Head(Transform b) => people.transform.TransformPoint(b.localPosition + Vector3.up * 0.66f);
                // A head counts only when it is in front of the camera (z > 0), inside the screen
                // and under no UI element; y is flipped because panel coordinates run down from
                // the top.
                var who = all.Select(Head).First(h => cam.WorldToScreenPoint(h) is var s && s.z > 0 && new Rect(0, 0, Screen.width, Screen.height).Contains(s)
                    && ui.Pick(RuntimePanelUtils.ScreenToPanel(ui, new Vector2(s.x, Screen.height - s.y))) == null);
                ClickWorld(cam, who);
                Assert.Contains(" · views3d.people.role.", people.BubbleTitle);
                // The base panel stays hidden, showing the click went to the person and not to a
                // building.
                Assert.Equal(DisplayStyle.None, Panel().style.display.value);   // the person took the click
            }
            finally { Gfx.Anim = true; }
        }

        [Fact]
        public void WalkersGoOnAtEachNodeWithoutTurningBack()
        {
            AtBase();
            Wait(() => App.I.Scene3D.People != null);
            var people = App.I.Scene3D.People;
            const System.Reflection.BindingFlags own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // The people component's private "nodes" and "persons" lists are read by reflection.
            System.Collections.IList Field(string name) => (System.Collections.IList)typeof(People).GetField(name, own).GetValue(people);
            object Get(object o, string f) => o.GetType().GetField(f).GetValue(o);
            var (nodes, persons) = (Field("nodes"), Field("persons"));
            int arrivals = 0;
            for (int round = 0; round < 10; round++)
            {
                // Walkers off the bridges are set on the node they head for; the next frame they arrive.
                var walkers = persons.Cast<object>().Where(w => (string)Get(w, "State") == "walk"
                    && ((System.Collections.IList)Get(nodes[(int)Get(w, "To")], "Bridge")).Count == 0).Select(w => (w, from: (int)Get(w, "From"))).ToList();
                foreach (var (w, _) in walkers)
                    foreach (var f in new[] { "X", "Z" }) w.GetType().GetField(f).SetValue(w, Get(nodes[(int)Get(w, "To")], f));
                FrameLoop.Step();
                // Each arrival must choose a next node other than the one it came from.
                foreach (var (w, from) in walkers) { arrivals++; Assert.NotEqual(from, (int)Get(w, "To")); }
            }
            // Ten rounds must yield at least 20 arrivals in total.
            Assert.True(arrivals >= 20, arrivals + " arrivals");
        }

        [Fact]
        public void ShipWindowRefitsAndRaisesTier()
        {
            // Metal starts at zero, so raising the tier is refused with the metal reason.
            var p = AtBase(q => q.Res["metal"] = 0);
            var f = p.Fleets[0];
            Select("dok1");
            Press(Panel, "views3d.room.ship.manage");
            Wait(() => Titled("views3d.refit.title") && Card("mod-kotly") != null);
            Assert.True(Has(Top(), "views3d.panel.shipUpgrade.maxHp", "200 → ", "views3d.panel.xp"));
            Off(Top(), "views3d.panel.tierUp", "Not enough metal");
            Press(() => Card("mod-dziala"), "views3d.panel.refit.do");
            // An "eta" label on the module's card shows that the refit job started.
            Wait(() => Card("mod-dziala")?.Q<Label>("eta") != null);   // the refit counts down on its card
            Assert.Equal("dziala", On(() => f.ModuleJob?.Id));
            Window.Close();
            // With metal raised to 500 and the window reopened, the tier button is expected to be
            // enabled.
            lock (World.Lock) p.Res["metal"] = 500;
            ShipWindow.Open(f.Id);
            Press(Top, "views3d.panel.tierUp");
            Wait(() => Has(Top(), "views3d.panel.tierUp.doing") && On(() => f.TierJob != null));
        }

        [Fact]
        public void YardBuildsDocksAndRepairsAtHomeOnly()
        {
            // With the fleet away at "r2", the yard offers neither repair nor dock buttons and
            // shows the away text.
            var p = AtBase(q => q.Fleets[0].Location = "r2");
            var f = p.Fleets[0];
            Select("stocznia");
            Press(Panel, "common.nav.shipyard");
            Wait(() => Titled("common.nav.shipyard") && Card("Skyship") != null);
            Assert.True(Has(Top(), "Cruiser · Grey Shoals", "game.repair.away") && Btn(Top(), "game.repair.do") == null
                && Btn(Top(), "views3d.panel.dock") == null);
            Press(() => Card("Torpedo boat"), "game.yard.build");
            Wait(() => Has(Top(), "game.yard.building") && Top().Q<Label>("eta") != null);
            // The first yard job is the torpedo boat; while it runs, other builds are refused as
            // busy.
            Assert.Equal("torpedowiec", On(() => p.Base.Yard.FirstOrDefault()?.Id));
            Off(Card("Cruiser"), "game.yard.build", "The shipyard is busy");
            Window.Close();
            lock (World.Lock) f.Location = p.Base.RoomId;
            YardWindow.Open();
            Press(Top, "views3d.panel.dock");
            // The message says dock 2 while Dock is 1, so dock numbers are shown one-based and
            // stored zero-based.
            Wait(() => Has(Top(), "Moved to dock 2") && On(() => f.Dock) == 1);
            Press(Top, "game.repair.do");
            Wait(() => On(() => p.Base.Repair?.Id) == f.Id);
        }

        [Fact]
        public void GalaxyRowChangeShipSwapsDocks()
        {
            // The flyer is unlocked in dock index 1.
            var p = AtBase(q => (q.Flyer.Unlocked, q.Flyer.Dock) = (true, 1));   // the flyer waits in dock 2
            Click("common.nav.galaxy");
            VisualElement Row() => All().FirstOrDefault(e => e.ClassListContains("fleet") && TextOf(e.Q<Label>("name"))?.StartsWith("Cruiser") == true);
            Wait(() => Row() != null);
            UiInput.Click(Row());
            Press(Row, "views3d.room.ship.swap");
            Wait(() => Titled("views3d.room.ship.swap.title"));
            Press(Top, "views3d.panel.swap.flyerOption");
            // Swapping puts the cruiser in index 1 and the flyer in 0, and the swap window closes.
            Wait(() => On(() => (p.Fleets[0].Dock, p.Flyer.Dock)) == (1, 0) && !Window.IsOpen);
        }

        [Fact]
        public void RefitScreenSpinsHighlightsGoesBack()
        {
            var p = AtBase();
            ShipWindow.Open(p.Fleets[0].Id);
            Press(Top, Tr.T("unity.view3d"));
            // The refit scene is recognised as the RefitScene component on the main camera's
            // parent, with no window open.
            Wait(() => Camera.main?.transform.parent.GetComponent<RefitScene>() != null && !Window.IsOpen);
            var scene = Camera.main.transform.parent.GetComponent<RefitScene>();
            Wait(() => R.Q<Label>("title")?.text == "views3d.refit.title.named" && R.Q("mod-pancerz") != null);
            (bool, bool) Lit(string id) => (R.Q<Button>(id, "slot").ClassListContains("on"), R.Q("mod-" + id).ClassListContains("highlight"));
            // Armour is selected at first: its slot has "on" and its module has "highlight".
            Assert.Equal((true, true), Lit("pancerz"));
            FrameLoop.RunFor(300);   // every module's tile sits on its anchor, none hidden
            Assert.Equal(3, R.Query<Button>(className: "slot").ToList().Count(t => t.style.display.value == DisplayStyle.Flex));
            Assert.True(UiInput.Click(R.Q<Button>("dziala", "slot")));
            // Clicking the "dziala" slot moves both marks from armour to it.
            Assert.Equal(((true, true), (false, false)), (Lit("dziala"), Lit("pancerz")));
            var orbit = Camera.main.GetComponent<CameraOrbit>();
            // Spin starts on, so the first press turns it off and the second on; the scene, the
            // button class and the orbit must agree each time.
            foreach (var on in new[] { false, true })
            {
                var spin = Press(() => R, "views3d.refit.spin");
                FrameLoop.Step();
                Assert.Equal((on, on, on), (scene.Spin, spin.ClassListContains("on"), orbit.Spin != 0));
            }
            Press(() => R, "views3d.refit.back");
            // Back reactivates the base scene, deactivates the refit scene and restores the view
            // button.
            Wait(() => App.I.Scene3D.gameObject.activeSelf && !scene.gameObject.activeSelf && R.Q<Button>("view") != null);
        }
    }
}
