/*
 * Exercises the galaxy map screen end to end. Each test makes a guest through Galaxy, opens the
 * map from the top bar, then drives it with simulated mouse, keyboard and UI clicks. It checks
 * both the camera, through MapCamera's target and distance, and the server's World, read under its
 * lock. The helpers find UI by label text, accepting either the bare key or the key with the V
 * prefix. See fails the test when its condition does not come true in time. Aim and Ptr turn a
 * room into a screen click by panning the map until the room lies under a point that no UI element
 * covers.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests;

/// <summary>The galaxy screen's jobs J26–J36: map camera, buttons, keys, side panels, room card.</summary>
public class GalaxyJobTests
{
    /// <summary>
    /// Labels are compared both with and without the V prefix, so a key may be given in its short
    /// form.
    /// </summary>
    const string V = "views3d.galaxy.", Recall = "views3d.room.order.recall", Go = "travel.here";
    static GalaxyScene G => App.I.Galaxy3D;
    static MapCamera Map => G.Map;
    static IPanel Panel => App.I.Root.panel;
    static Mouse M => Mouse.current;
    static VisualElement Card => App.I.Root.Q(className: "kto-roomcard");
    static VisualElement Side => App.I.Root.Q(className: "kto-fleets");
    static Vector3 Pos(string room) => G.Rooms[room].Pos;

    // A guest on the galaxy (from the top bar), the camera settled on the overview.
    static GameServer.Player Galaxy(Action<GameServer.Player> before = null)
    {
        Reset();
        var id = Guest();
        var me = Locked(() => World.Players[id]);
        // before runs under World.Lock and before Start, so the client's first load already sees
        // the changed player.
        if (before != null) lock (World.Lock) before(me);
        Start();
        Press("common.nav.galaxy");
        // Waits for the side panel to list the home room, then for the camera to settle on the
        // origin at the fit distance, within 15 seconds.
        See(() => Says(Side, "Harbour Reach"));
        Ok(Flown(Vector3.zero, G.FitDistance, 15000));
        return me;
    }

    static Button Round(string k)
    {
        Button b = null;
        // Matches a button by its "cl" label, either the bare key or V plus the key; b is assigned
        // inside the predicate, so the button found on the last successful check is the one
        // returned.
        See(() => (b = All().OfType<Button>().FirstOrDefault(x => x.Q<Label>(className: "cl")?.text is { } t && (t == k || t == V + k))) != null);
        return b;
    }

    static bool On(VisualElement e) => e != null && e.resolvedStyle.display == DisplayStyle.Flex;
    /// <summary>
    /// A prefix match, so a text carrying a trailing count or detail still counts.
    /// </summary>
    static bool Says(VisualElement root, string s) => root != null && All(root).Any(e => TextOf(e) is { } t && (t.StartsWith(s) || t.StartsWith(V + s)));
    static bool CardOf(string name) => On(Card) && Card.Q<Label>("title")?.text == name;
    /// <summary>
    /// Button text may carry a suffix after " · "; only the part before it is compared, so
    /// "travel.here · 3" matches Go.
    /// </summary>
    static Button Btn(VisualElement root, string s) => All(root).OfType<Button>().FirstOrDefault(b => b.text.Split(" · ")[0] is var k && (k == s || k == V + s));
    /// <summary>
    /// Reads the value label of the card row whose key label is V + "row." + k; null when the card
    /// has no such row.
    /// </summary>
    static string Row(string k) => All(Card).Where(r => r.ClassListContains("row") && r.Q<Label>("k")?.text == V + "row." + k).Select(r => r.Q<Label>("v").text).FirstOrDefault();
    static bool Tag(string text) => On(All().OfType<Label>().FirstOrDefault(l => l.ClassListContains("tag") && l.text == text));
    static VisualElement Ship(string name) => All(Side).FirstOrDefault(e => e.ClassListContains("fleet") && e.Q<Label>("name")?.text == name);
    static bool Picked(string name) => Ship(name).ClassListContains("selected");
    static void See(Func<bool> done, int ms = 15000) => Ok(Until(done, ms));
    static void Ok(bool c) => Assert.True(c);
    static void Tap(VisualElement e) => UiInput.Click(e);
    static void Press(string k) => Tap(Round(k));
    static void Hit(VisualElement root, string text) { Button b = null; See(() => (b = Btn(root, text))?.enabledSelf == true); Tap(b); }
    static T Locked<T>(Func<T> f) { lock (World.Lock) return f(); }
    /// <summary>
    /// True while the map target lies within 0.5 world units of the given point.
    /// </summary>
    static bool Still(Vector3 was) => Vector3.Distance(was, Map.Target) < 0.5f;
    static bool Flown(Vector3 at, float d, int ms = 5000) => Until(() => Still(at) && Mathf.Abs(Map.Distance - d) < 0.5f, ms);

    // No UI here (without style sheets the UI stacks full width, leaving bands of map).
    static bool Clear(Vector2 p) => Panel.Pick(RuntimePanelUtils.ScreenToPanel(Panel, new Vector2(p.x, Screen.height - p.y))) == null;
    /// <summary>
    /// Scans x = 640, y = 10 to 700 in steps of 10, nearest to y = 360 first, and returns the first
    /// point where Clear equals c, so Free(false) gives a point over UI; Clear flips y because
    /// screen coordinates run upward and panel coordinates downward. First throws if no point
    /// matches.
    /// </summary>
    static Vector2 Free(bool c = true) => Enumerable.Range(1, 70).Select(i => new Vector2(640, i * 10)).OrderBy(p => Mathf.Abs(p.y - 360)).First(p => Clear(p) == c);

    // Pans the map until the room sits under a clear point, as the player does, then clicks it.
    static void Aim(string room, int button = 0)
    {
        Vector2? at = null;
        See(() =>
        {
            // A new point is chosen when there is none yet or when the one chosen has become
            // covered by UI.
            if (at is not Vector2 p || !Clear(p))
            {
                var ray = Camera.main.ScreenPointToRay((at = Free()).Value);
                // Intersects the ray through the point with the plane y = 0 (origin minus
                // direction scaled by origin.y / direction.y), then shifts the target by the
                // room's position minus that hit; if the ray meets (10, 0, 0) and the room sits at
                // (30, 0, 5), the target moves by (20, 0, 5).
                Map.FlyTo(Pos(room) + Map.Target - (ray.origin - ray.direction * (ray.origin.y / ray.direction.y)), Map.Distance);
            }
            // Done once the room projects within 2 pixels of the point and the point is still
            // uncovered.
            return Vector2.Distance(Camera.main.WorldToScreenPoint(Pos(room)), at.Value) < 2 && Clear(at.Value);
        }, 10000);
        Ptr(at.Value, button);
    }

    static void Ptr(Vector2 at, int button, float by = 0)
    {
        // Press, move by `by` pixels in x, release, one frame each; by = 0 gives a plain click,
        // any other value a drag.
        M.SetPosition(at); M.SetButton(button, true); FrameLoop.Step();
        M.SetPosition(at + new Vector2(by, 0)); FrameLoop.Step();
        M.SetButton(button, false); FrameLoop.Step();
    }

    /// <summary>
    /// Sets the key, runs ms of frames so a held key keeps acting, then one more frame.
    /// </summary>
    static void Keys(Key key, bool down, int ms = 0) { Keyboard.current.SetKey(key, down); FrameLoop.RunFor(ms); FrameLoop.Step(); }

    static void AddShip(GameServer.Player p)   // idle, away from home
    {
        // Location r2 with Docked false gives an idle ship away from home; both callers hold
        // World.Lock when they call this.
        var f = new GameServer.Fleet { Id = World.NextId("f"), OwnerId = p.Id, Location = "r2", State = "idle", Docked = false };
        f.Units.Add(new GameServer.Unit { Uid = World.NextId("u"), DefId = "pancernik" });
        World.Refresh(p, f);
        p.Fleets.Add(f);
    }

    [Fact]
    public void MapPansZoomsAndTurnsByMouseAndArrows()
    {
        Galaxy();
        try
        {
            var (at, was, look) = (Free(), Map.Target, Camera.main.transform.forward);
            // A left drag of 100 pixels must move the target more than 5 units toward lower x and
            // must not open a room card.
            Ptr(at, 0, 100);
            Ok(Map.Target.x < was.x - 5 && !On(Card));
            float d = Map.Distance;
            M.AddScroll(new Vector2(0, 120));
            // 120 scroll units zoom to 0.87 of the distance; two more seconds let the zoom finish
            // before the next step.
            See(() => Mathf.Abs(Map.Distance - d * 0.87f) < 1, 3000);
            FrameLoop.RunFor(2000);
            was = Map.Target;
            Ptr(Free(false), 0, 100);   // a drag from the UI leaves the map alone
            // A right drag turns the view: the target stays within 0.5 units while the forward
            // direction changes.
            Ptr(at, 1, 60);
            Ok(Still(was) && Vector3.Distance(look, Camera.main.transform.forward) > 0.1f);
            // Holding the right arrow for 300 ms pans the target toward higher x.
            Keys(Key.RightArrow, true, 300);
            Ok(Map.Target.x > was.x + 1);
            Press("find");   // typing: arrows are not the map's
            was = Map.Target;
            FrameLoop.RunFor(300);
            // With the find field focused, App.I.Typing() is true, and the arrow that is still
            // held no longer moves the map.
            Ok(App.I.Typing() && Still(was));
        }
        finally { Keys(Key.RightArrow, false); }
    }

    [Fact]
    public void HomeCenterSkyreachButtonsAndKeyPFlyTheCamera()
    {
        // Zero shards, so the skyreach button starts hidden.
        var me = Galaxy(p => p.Flyer.Shards = 0);
        Press("home");
        // Home flies to the home room r1 at distance 70.
        Ok(Flown(Pos("r1"), 70));
        Press("center");
        Ok(Flown(Vector3.zero, G.FitDistance));
        // Skyreach: offered from era 2 or with flyer progress.
        var (sky, d) = G.Skyreach.Value;
        var button = Round("skyreach.button");
        Assert.False(On(button));
        // Five shards count as flyer progress; the button must appear within 8 seconds without
        // reopening the screen.
        lock (World.Lock) me.Flyer.Shards = 5;
        See(() => On(button), 8000);
        Tap(button);
        Ok(Flown(sky, d));
        Press("center");
        Ok(Flown(Vector3.zero, G.FitDistance));
        // Pressing and releasing P flies to the same point as the button.
        Keys(Key.P, true); Keys(Key.P, false);
        Ok(Flown(sky, d));
    }

    [Fact]
    public void NamesToggleShowsAllRoomNamesThenPriorityOnly()
    {
        Galaxy();
        // By default only priority tags show: home, with its prefix, is tagged, while a plain room
        // such as Grey Shoals is not.
        See(() => Tag(V + "home · Harbour Reach") && !Tag("Grey Shoals"));
        var names = Round("labels");
        Tap(names);
        See(() => Tag("Grey Shoals") && Tag("Steam Narrows") && names.ClassListContains("on"));
        Tap(names);
        See(() => !Tag("Grey Shoals") && Tag(V + "home · Harbour Reach"));
    }

    [Fact]
    public void ShipRowSelectsAndFliesRecallAbortsVoyageOrSendsHome()
    {
        // Captains seats officers only on the fleets that exist at that moment, so the ship added
        // after it stays without a captain; swapping the two calls would change that.
        var me = Galaxy(p => { Captains(p); AddShip(p); });   // the new ironclad has no captain
        // A snapshot of the fleets: index 0 is the home cruiser, index 1 the added ironclad.
        var fleets = Locked(() => me.Fleets.ToArray());
        const string iron = "Ironclad · T1", cruiser = "Cruiser · T1", back = "→ Harbour Reach (";
        See(() => Ship(iron)?.Q<Label>("where")?.text == "Grey Shoals");
        // The cruiser is picked at first and, being docked at home, cannot be recalled.
        Ok(Picked(cruiser) && !Btn(Side, Recall).enabledSelf);   // docked at home
        Ok(Ship(iron).Q(className: "nocap") != null && Ship(cruiser).Q(className: "nocap") == null);   // no one crewed the new ship
        // Tapping a ship's location selects that row, shows its summary and flies the camera to
        // its room r2.
        Tap(Ship(iron).Q<Label>("where"));
        See(() => Picked(iron) && Ship(iron).Q(className: "ship-summary") != null && !Picked(cruiser));
        Ok(Ship(iron).Q(className: "nocap-link") != null);
        Ok(Flown(Pos("r2"), 70));
        Hit(Side, Recall);
        // Recalling an idle ship that is away sends it home: Returning is set, with TravelTo r1.
        See(() => Says(Ship(iron), back) && Locked(() => fleets[1].Returning && fleets[1].TravelTo == "r1"));
        // A voyage recalled turns back; again, the server refuses.
        Post("/api/fleet/travel", new { fleetId = fleets[0].Id, target = "r2" });
        Tap(Ship(cruiser).Q<Label>("name"));
        See(() => Says(Ship(cruiser), "→ Grey Shoals ("), 8000);
        Hit(Side, Recall);
        // A recall during a voyage turns the ship back toward r1 while it stays Travelling; the
        // second recall is refused with the server's text.
        See(() => Says(Ship(cruiser), back) && Locked(() => fleets[0].Travelling && fleets[0].TravelTo == "r1"));
        Hit(Side, Recall);
        See(() => Says(Side, "The ship is already turning back"));
    }

    [Fact]
    public void FindListsMatchesArrowsAndEnterPickOneEscCloses()
    {
        Galaxy();
        Press("find");
        var field = App.I.Root.Q<TextField>(className: "find");
        UiInput.Type(field, "cloud");
        var found = All(Side).OfType<Label>().Where(l => l.name == "name").Select(l => l.text).ToList();
        // The test sorts the names before comparing, so the order the search gives does not matter
        // here.
        Assert.Equal(new[] { "First Cloudbank", "High Cloudbank" }, found.OrderBy(x => x));
        UiInput.KeyDown(Panel, KeyCode.DownArrow);
        UiInput.KeyDown(Panel, KeyCode.Return);
        // Down then Return picks the second listed match, opens its card and closes the field.
        See(() => CardOf(found[1]) && !On(field));
        // The room id follows the name's first letter: High Cloudbank is s2, First Cloudbank s1.
        Ok(Flown(Pos(found[1][0] == 'H' ? "s2" : "s1"), 70));
        Press("find");
        UiInput.KeyDown(Panel, KeyCode.Escape);
        Ok(!On(field) && Says(Side, "Harbour Reach"));
    }

    [Fact]
    public void MarkSavedFromCardTakesANoteIsPickedAndRemoved()
    {
        var me = Galaxy();
        Aim("r2");
        Hit(Card, "marks.save");
        // Saving swaps the card's button to remove and stores exactly one mark, for r2, on the
        // server player.
        See(() => Btn(Card, "marks.remove") != null && Locked(() => me.Marks.Single().RoomId == "r2"));
        Press("marks");
        See(() => Says(Side, "marks.title · " + V + "marks.count") && Side.Q<TextField>(className: "note") != null);
        // The newline ends the typing and saves the note.
        UiInput.Type(Side.Q<TextField>(className: "note"), "deep water\n");
        See(() => Locked(() => me.Marks.Single().Note == "deep water"));
        // After closing the card, tapping the room's name in the marks list opens its card again.
        Hit(Card, "×");
        Tap(All(Side).OfType<Label>().First(l => l.text == "Grey Shoals"));
        See(() => CardOf("Grey Shoals"));
        Press("marks");
        // Removing the mark from the list empties it both on screen and on the server.
        Hit(Side, "×");
        See(() => Says(Side, "marks.empty") && Locked(() => me.Marks.Count == 0));
    }

    [Fact]
    public void ClickedRoomCardRightClickTravelAndWhyNot()
    {
        var me = Galaxy(Captains);
        Aim("r2");
        See(() => CardOf("Grey Shoals"));
        // Rows are read in the order region, coords, resources, nodes, bosses.
        Assert.Equal(new[] { V + "region.text", "23000:22500", "common.res.coal", "1", V + "bosses.value" },
            new[] { "region", "coords", "resources", "nodes", "bosses" }.Select(Row));
        Assert.NotNull(Btn(Card, "enterRoom"));
        Hit(Card, "×");
        Assert.False(On(Card));
        // An era-2 room never visited: level "?", no nodes, bosses or way in; out of jump range.
        Aim("r3");
        See(() => CardOf("Steam Narrows") && Says(Card, "?") && Says(Card, "fog.why.presence"));
        Ok(Row("nodes") == null && Row("bosses") == null && Btn(Card, "enterRoom") == null);
        // The travel button is still enabled out of range; clicking it answers with the reason.
        Hit(Card, Go);
        See(() => Says(Card, "Out of jump range (needs 2)"));
        // A right click sends the ship (the card closed: it covers most of the map's column); the
        // card then says why no second order.
        Hit(Card, "×");
        // A right click (button 1) on r2 orders the first fleet there.
        Aim("r2", 1);
        var f = Locked(() => me.Fleets[0]);
        See(() => Locked(() => f.Travelling && f.TravelTo == "r2"));
        Aim("r2");
        // With a voyage under way the travel button is disabled and the card shows travel.busy.
        See(() => CardOf("Grey Shoals") && Btn(Card, Go)?.enabledSelf == false && Says(Card, "travel.busy"));
    }

    [Fact]
    public void BaseRelocatesToTheSpotPickedOnThePlan()
    {
        var me = Galaxy();
        const string ask = "relocate.here";
        Aim("r2");
        // Relocating needs a ship in the room; without one the button is disabled and says so.
        See(() => Btn(Card, ask) is { enabledSelf: false } && Says(Card, "relocate.needShip"));
        lock (World.Lock) AddShip(me);
        Hit(Card, ask);
        See(() => Card.Q(className: "room-plan") != null && Says(Card, "relocate.pickSpot"));
        // One frame so the plan has a layout before it is tapped.
        FrameLoop.Step();
        Tap(Card.Q(className: "room-plan"));
        var w = World.Rooms["r2"].W;
        // Tapping the plan puts the base near the middle of the room, with X between 40% and 60%
        // of its width, and spends the relocate token.
        See(() => Locked(() => me.Base is { RoomId: "r2", RelocateTokens: 0 } b && b.X > w * 0.4 && b.X < w * 0.6));
        // Once the base has moved, the relocate offer is gone and the "you" row marks the room as
        // home.
        See(() => Btn(Card, ask) == null && Row("you")?.Contains(V + "you.home") == true);
    }
}
