/*
 * Runs the galaxy screen: a UI Toolkit overlay on the 3D galaxy scene, with a side rail that shows
 * one of three lists (the player's fleets, a name search or saved marks) and a card for the
 * selected room. Scheduled polls load base, flyer, galaxy and live-instance data from the API into
 * shared fields (baseCard, flyer, liveRooms). The rail, the card and the floating name tags all
 * read those fields, and each refresh redraws them. Scene click events lead into OnRoom and
 * QuickTravel. Stop pauses the polls and drops those handlers. Static *AtStart fields carry
 * one-off requests from elsewhere that are used up once the first load finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using static KeelToOrbit.App;

namespace KeelToOrbit
{
    // "Galaktyka": każdy punkt to pokój świata (baza odświeżana co 5 s, mapa co 30 s, żywe instancje co 10 s);
    // lewy klik w kropkę rozwija kartę pokoju, prawy klik wysyła wybrany statek od razu; wejście w pokój
    // jest świadome, przyciskiem z karty.
    public class GalaxyView
    {
        private const long BasePollMs = 5000L;
        private const long GalaxyPollMs = 30000L;
        /// <summary>
        /// Camera distance used when flying in close to a room or a fleet.
        /// </summary>
        private const float Near = 70f;
        /// <summary>
        /// Camera distance below which every on-screen room may show a name. OnRoom also caps its
        /// fly-to distance at this value, so picking a room from far out zooms in to where names
        /// appear.
        /// </summary>
        private const float NamesBelow = 200f;

        /// <summary>
        /// Requests set before the view opens. Start and RenderFleets each read one once and then
        /// reset it, so a later opening begins plain.
        /// </summary>
        public static string SelectAtStart, FindAtStart, FleetAtStart;
        public static bool PickAtStart, SkyreachAtStart;

        /// <summary>
        /// A relocation spot given as a fraction of the plan's content size, not in pixels. Plan
        /// scales it by the laid-out box once the box has its final height. Example: (0.5, 0.25) on
        /// a 300×150 box becomes (150, 37.5), which RelocateTo converts into room units.
        /// </summary>
        public static Vector2? RelocateAtStart;

        /// <summary>
        /// Unit catalogue from /api/units. It is static, so it is fetched once and shared by every
        /// instance of the view. While it is null, ShipName falls back to the raw defId.
        /// </summary>
        private static JObject units;

        /// <summary>
        /// Indexed directly by era number, with index 0 left empty. Eras at or past the array's
        /// length are printed as plain digits. Example: era 3 gives "III", era 9 gives "9".
        /// </summary>
        private static readonly string[] Roman = { "", "I", "II", "III", "IV", "V", "VI", "VII" };

        /// <summary>
        /// HTML colour per resource node kind, used for the dots in the relocation plan. Plan uses
        /// a fallback colour for any kind not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> NodeDot = new Dictionary<string, string>
        {
            ["wood"] = "#8a9a5b",
            ["stone"] = "#9a9a9a",
            ["coal"] = "#5a5a5a",
            ["oil"] = "#6b4a26",
            ["gas"] = "#63b8c9",
            ["metal"] = "#b0b8c0",
            ["uranium"] = "#7bd66b",
            ["energy"] = "#f4c542"
        };

        private VisualElement screen;
        private VisualElement fleetList;
        private VisualElement labels;
        /// <summary>
        /// The room card. ShowCard clears and refills it on every redraw.
        /// </summary>
        private ScrollView card;
        /// <summary>
        /// Room id the card last showed. A redraw for the same id keeps the scroll offset.
        /// </summary>
        private string cardFor;
        private Label error;
        /// <summary>
        /// Last /api/base response. It stays null until the first successful refresh, which is why
        /// readers reach into it with null-conditional access.
        /// </summary>
        private JObject baseCard;
        /// <summary>
        /// Last /api/flyer response. It is null when that request failed, which hides every
        /// flyer-dependent row and button.
        /// </summary>
        private JObject flyer;
        private Button skyreachButton;
        private Button findButton;
        private Button marksButton;
        private Button namesButton;
        /// <summary>
        /// Toggled by the names button and read by PlaceTags each frame to lift the far-out name
        /// filter.
        /// </summary>
        private bool allNames;
        private Label flyerTag;
        private TextField findField;
        private Side side;
        /// <summary>
        /// Index into hits of the highlighted search result. It resets to 0 on each search redraw.
        /// </summary>
        private int hit;
        /// <summary>
        /// Set when RenderMarks skipped a redraw because a note was being edited. The rail's
        /// focus-out handler redraws later while it is set.
        /// </summary>
        private bool marksLater;
        /// <summary>
        /// Open relocation plan: the room it is for, that room's fetched content, and the line
        /// shown above the plan. It outlives card rebuilds until a relocation succeeds.
        /// </summary>
        private (string Room, JObject Content, string Message)? relocating;
        private string selectedRoom;
        private string selectedFleet;
        /// <summary>
        /// The schedule handles are kept so Stop can pause them. livePoll stays null until Start
        /// gets past its first loads.
        /// </summary>
        private IVisualElementScheduledItem basePoll;
        private IVisualElementScheduledItem galaxyPoll;
        private IVisualElementScheduledItem livePoll;

        private readonly GuideCard guide = new GuideCard("galaxy");
        private readonly LanesBar lanes = new LanesBar();
        private readonly ResBar resBar = new ResBar();
        /// <summary>
        /// Search results paired with their rows, rebuilt with every RenderFind. FindKey moves
        /// through it and picks from it.
        /// </summary>
        private readonly List<(GalaxyScene.Room Room, VisualElement Row)> hits = new List<(GalaxyScene.Room Room, VisualElement Row)>();
        private readonly GalaxyMarks marks = new GalaxyMarks();
        /// <summary>
        /// Live instances keyed by galaxy room id. The whole dictionary is replaced on each
        /// RefreshLive.
        /// </summary>
        private readonly Dictionary<string, JObject> liveRooms = new Dictionary<string, JObject>();
        /// <summary>
        /// One label per scene room, keyed by room id. RebuildTags recreates them, and PlaceTags
        /// shows, hides and moves them.
        /// </summary>
        private readonly Dictionary<string, Label> tags = new Dictionary<string, Label>();
        private readonly List<(GalaxyRegions.Region, Label)> regionTags = new List<(GalaxyRegions.Region, Label)>();

        /// <summary>
        /// Which list the rail's scroll view currently holds. Each Render* method returns at once
        /// unless its own value is active.
        /// </summary>
        private enum Side
        {
            Fleets,
            Find,
            Marks
        }

        /// <summary>
        /// Read on every use, so the view always works on whatever scene App.I currently holds.
        /// </summary>
        private GalaxyScene Scene => App.I.Galaxy3D;

        /// <summary>
        /// Builds the screen, wires the scene events and the polls, starts the first load without
        /// awaiting it, and returns the root element straight away.
        /// </summary>
        public VisualElement Build()
        {
            // With picking ignored on the root and the tag layer, clicks fall through to the 3D
            // scene except over children that accept them, such as the rail and the card.
            screen = new VisualElement { pickingMode = PickingMode.Ignore };
            screen.AddToClassList("kto-base");
            screen.AddToClassList("with-side");

            // Pasek etykiet: absolutnie ułożony, poza panelem bocznym.
            labels = new VisualElement { pickingMode = PickingMode.Ignore };
            labels.AddToClassList("kto-tags");
            screen.Add(labels);

            // This local `side` is the rail element. It is not the `side` field that records which
            // list is open.
            var side = new VisualElement(); side.AddToClassList("kto-side");
            side.Add(new Label(Tr.T("common.nav.galaxy")) { name = "side-title" });
            var center = TopBar.Round("hud/wysrodkuj", "views3d.galaxy.center", Overview);
            var home = TopBar.Round("hud/dom", "views3d.galaxy.home", FlyHome);
            skyreachButton = TopBar.Round("hud/przestworza", "views3d.galaxy.skyreach.button", FlySkyreach);
            skyreachButton.style.display = DisplayStyle.None;
            // Flips allNames and mirrors the new value in the button's "on" class in one
            // expression.
            namesButton = TopBar.Round("hud/nazwy", "views3d.galaxy.labels", () => namesButton.EnableInClassList("on", allNames = !allNames));
            findButton = TopBar.Round("hud/szukaj", "views3d.galaxy.find", () => Switch(Side.Find));
            marksButton = TopBar.Round("hud/zakladki", "views3d.galaxy.marks", () => Switch(Side.Marks));

            findField = new TextField { tooltip = Tr.T("views3d.galaxy.find.title") };
            findField.textEdition.placeholder = Tr.T("views3d.galaxy.find.placeholder");
            findField.AddToClassList("find");
            findField.style.display = DisplayStyle.None;
            // Every change to the text redraws the results, including the programmatic assignment
            // Start makes.
            findField.RegisterValueChangedCallback(_ => RenderFind());
            // Registered on the trickle-down phase so arrows, Enter and Escape reach FindKey
            // before the text field acts on them.
            findField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (FindKey(e.keyCode)) e.StopPropagation();
            }, TrickleDown.TrickleDown);
            side.Add(findField);

            fleetList = new ScrollView { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            fleetList.AddToClassList("kto-fleets");
            // The marks list redraws on every refresh, polls included — a draw on a note field
            // being typed would drop the focus. A draw owed while typing waits for the focus to leave.
            fleetList.RegisterCallback<FocusOutEvent>(_ => fleetList.schedule.Execute(() =>
            {
                if (marksLater) RenderMarks();
            }));
            side.Add(fleetList);
            error = new Label(); error.AddToClassList("error"); side.Add(error);
            screen.Add(side);

            card = new ScrollView(); card.AddToClassList("kto-roomcard");
            card.style.display = DisplayStyle.None;
            screen.Add(card);

            // These subscriptions are undone in Stop. Left attached, a scene click would reach a
            // view that is no longer shown.
            Scene.RoomClicked += OnRoom;
            Scene.RoomRightClicked += QuickTravel;

            // The base poll fires from its first tick, alongside the RefreshBase call inside
            // Start.
            basePoll = screen.schedule.Execute(async () => await RefreshBase()).Every(BasePollMs);
            // The galaxy poll waits one full period, because Start does the first galaxy load
            // itself.
            galaxyPoll = screen.schedule.Execute(async () => await RefreshGalaxy(false))
                .StartingIn(GalaxyPollMs).Every(GalaxyPollMs);
            // Every(0) moves the name tags on every scheduler update, so they follow the camera.
            screen.schedule.Execute(PlaceTags).Every(0);
            // Counts down the ETA labels in the rail once a second, between base polls.
            fleetList.schedule.Execute(() => Ui.TickEtas(fleetList)).Every(1000);
            screen.schedule.Execute(() =>
            {
                // The 'p' shortcut is polled rather than bound. It is ignored while a window is
                // open or the player is typing, so a 'p' typed into the search or a note does not
                // move the camera.
                if (ShortcutDown('p') && !Window.IsOpen && !App.I.Typing()) FlySkyreach();
            }).Every(0);

            // Re-sends the player marker and selection each second, between the five-second base
            // polls.
            screen.schedule.Execute(() => Scene.ShowPlayer(baseCard, selectedRoom)).Every(1000);

            // Leaving the panel stops the polls and drops the scene handlers.
            screen.RegisterCallback<DetachFromPanelEvent>(_ => Stop());
            // Not awaited. Start catches its own API errors and shows them in the error label.
            Start();
            screen.Add(lanes.El);
            screen.Add(guide.El);
            guide.PageHint("galaxy");
            screen.Add(TopBar.Build("galaxy", resBar.El, Stop,
                new VisualElement[] { center, home, skyreachButton, namesButton, findButton, marksButton }));

            return screen;
        }

        /// <summary>
        /// Pauses all three polls and drops the scene handlers. It runs on detach, from the top
        /// bar, and after a 401. Removing a handler that is no longer attached has no effect.
        /// </summary>
        private void Stop()
        {
            basePoll?.Pause(); galaxyPoll?.Pause(); livePoll?.Pause();
            Scene.RoomClicked -= OnRoom;
            Scene.RoomRightClicked -= QuickTravel;
        }

        /// <summary>
        /// First load, in dependency order. Units come before the fleets so ship names resolve. The
        /// galaxy comes before the base so rooms exist for tags and the player marker. Marks and
        /// live rooms follow, and only then are the start requests applied. An API error partway
        /// stops the sequence: the live poll is never scheduled and later start requests stay
        /// unread.
        /// </summary>
        private async Task Start()
        {
            try
            {
                units ??= await Api.Get("/api/units");
                await RefreshGalaxy(true);
                await RefreshBase();
                // Save notes are a comfort — a galaxy that fails to load its marks still opens.
                try { await marks.Load(); } catch (ApiException) { }
                // The live poll is only created here, after the base and galaxy loaded
                // successfully.
                livePoll = screen.schedule.Execute(async () => await RefreshLive()).Every(10000);
                await RefreshLive();
                Overview();
                // Runs after Overview, so a skyreach request replaces the overview camera move.
                if (SkyreachAtStart) FlySkyreach();
                SkyreachAtStart = false;
                // A requested room is only opened if the scene knows it. The request is cleared
                // either way.
                if (SelectAtStart != null && Scene.Rooms.TryGetValue(SelectAtStart, out var room)) OnRoom(room);
                SelectAtStart = null;
                if (FindAtStart != null)
                {
                    // The side is switched before the value is set, so the value-change callback's
                    // RenderFind passes its side check and fills hits.
                    Switch(Side.Find);
                    findField.value = FindAtStart;
                    FindAtStart = null;
                    // Simulates Enter, which picks the first search result if there is one.
                    if (PickAtStart) FindKey(KeyCode.Return);
                    PickAtStart = false;
                }
            }
            catch (ApiException e) { error.text = e.Message; }
        }

        /// <summary>
        /// Reloads the galaxy map and rebuilds every tag, because the set of rooms may have
        /// changed. On later polls the open card is redrawn from the new room data. The first load
        /// skips the card, since Start has not applied any selection yet.
        /// </summary>
        private async Task RefreshGalaxy(bool first)
        {
            try
            {
                var scene = Scene;
                var galaxy = await Api.Get("/api/galaxy");
                scene.ShowGalaxy(galaxy);
                RebuildTags();
                if (!first && selectedRoom != null) ShowCard(selectedRoom);
            }
            catch (ApiException e) { error.text = e.Message; }
        }

        /// <summary>
        /// Refreshes the base and the flyer and redraws everything that depends on them. A
        /// successful base load clears any previous error text.
        /// </summary>
        private async Task RefreshBase()
        {
            try
            {
                baseCard = await Api.Get("/api/base");
                error.text = "";
                // A failing flyer request is not an error for this screen. It only clears the
                // flyer, which hides the flyer rows and buttons.
                try { flyer = await Api.Get("/api/flyer"); } catch (ApiException) { flyer = null; }
                // The skyreach button needs a skyreach in the scene plus any one of: era 2 or
                // later, an unlocked flyer, or some shards or fragments. A missing era counts as
                // 1. Example: era 1, flyer locked, 0 shards, 3 fragments shows the button.
                skyreachButton.style.display = Scene.Skyreach != null
                        && (((int?)(baseCard["era"] as JObject)?["current"] ?? 1) >= 2
                            || flyer?["unlocked"]?.Value<bool>() == true
                            || (flyer?["shards"]?.Value<int>() ?? 0) > 0
                            || (flyer?["fragments"]?.Value<int>() ?? 0) > 0)
                    ? DisplayStyle.Flex : DisplayStyle.None;
                guide.Update(baseCard);
                lanes.Update(baseCard);
                resBar.Update(baseCard);
                RenderFleets();
                Scene.ShowPlayer(baseCard, selectedRoom);
                RebuildTags(); // Patch the labels so the home and the fleets stand out.
                if (selectedRoom != null) ShowCard(selectedRoom); // Refresh the card as well.
            }
            catch (ApiException e) when (e.Status == 401)
            {
                Stop(); App.I.ShowLogin();
            }
            catch (ApiException e) { error.text = e.Message; }
        }

        /// <summary>
        /// Re-read from baseCard on every use. It is empty before the first base load or when the
        /// response has no fleets array.
        /// </summary>
        private IEnumerable<JObject> Fleets => baseCard?["fleets"]
            is JArray fleets ? fleets.OfType<JObject>() : Enumerable.Empty<JObject>();

        // A fleet is named by its first hull, looked up in the unit catalogue.
        private static string ShipName(JObject fleet)
        {
            // Falls back to "?" when the fleet has no hulls. A defId missing from the catalogue is
            // shown as it stands.
            var defId = (string)fleet["units"]?[0]?["defId"] ?? "?";
            return (string)units?[defId]?["name"] ?? defId;
        }

        /// <summary>
        /// Redraws the fleets rail from baseCard. It does nothing while the search or marks list is
        /// open.
        /// </summary>
        private void RenderFleets()
        {
            if (side != Side.Fleets) return;
            fleetList.Clear();
            VisualElement flyerCard;
            int flyerDock;
            // One timestamp is taken for the whole redraw, so every ETA label and the fly-to
            // position agree.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A fleet asked for at start outranks the held selection.
            if (FleetAtStart != null && Fleets.Any(f => (string)f["id"] == FleetAtStart))
            {
                selectedFleet = FleetAtStart;
                FleetAtStart = null;
            }
            // When nothing valid is selected, the first docked fleet (dock ≥ 0) wins, then the
            // first fleet at all, and with no fleets the selection becomes null. Example: fleets A
            // (dock −1) and B (dock 2) with no selection selects B.
            if (selectedFleet == null || Fleets.All(f => (string)f["id"] != selectedFleet))
                selectedFleet = (string)(Fleets.FirstOrDefault(f => (int?)f["dock"] is int d && d >= 0) ?? Fleets.FirstOrDefault())?["id"];
            // The flyer's row falls at its dock position among the fleets; fleets keep the server's order.
            flyerCard = FlyerCard();
            flyerDock = (baseCard?["flyerDock"] as JObject)?["dock"]?.Value<int>() ?? -1;
            foreach (var f in Fleets)
            {
                int dock = f["dock"]?.Value<int>() ?? -1;
                // The flyer row is inserted before the first fleet that is undocked or sits at a
                // higher dock. Example: flyer at dock 1 and fleets at docks 0, 2 and −1 give the
                // order 0, flyer, 2, −1.
                if (flyerCard != null && flyerDock >= 0 && (dock < 0 || flyerDock < dock))
                {
                    fleetList.Add(flyerCard);
                    flyerCard = null;
                }
                string id = (string)f["id"];
                var row = new VisualElement();
                row.AddToClassList("fleet");
                if (id == selectedFleet) row.AddToClassList("selected");

                // The tier of the first hull, defaulting to 1.
                int tier = f["units"]?[0]?["tier"]?.Value<int>() ?? 1;
                // The hull disc uses hp and maxHp defaults of 1, so a hull without those values
                // draws as full.
                if (f["units"] is JArray rowHulls && rowHulls.FirstOrDefault() is JObject rowHull)
                    row.Add(Ui.ShipDisc((string)rowHull["defId"],
                        rowHull["hp"]?.Value<double>() ?? 1, rowHull["maxHp"]?.Value<double>() ?? 1));
                row.Add(new Label($"{ShipName(f)} · T{tier}") { name = "name" });

                long arrive = f["arriveAt"]?.Value<long>() ?? 0;
                // While travelling, the row shows the destination and the remaining time.
                // Otherwise it shows the location name, or nothing. Example: arriveAt 90 000 ms
                // after now passes 90 seconds to Duration.
                string where = arrive > now && f["travelToName"] != null
                    ? "→ " + (string)f["travelToName"] + " (" + BaseView.Duration((arrive - now) / 1000.0) + ")"
                    : (string)f["locationName"] ?? "";
                row.Add(new Label(where) { name = "where" });
                // The short no-captain tag only marks unselected, non-wrecked rows. The selected
                // row gets the full NoCaptain block further down instead.
                if (!IsWreck(f) && f["captain"]?.Value<bool>() == false && id != selectedFleet)
                    row.Add(Ui.Text(Tr.T("views3d.room.ship.noCaptain.short"), "nocap"));
                // Only the selected fleet is expanded with its summary and action buttons.
                if (id == selectedFleet)
                {
                    row.Add(ShipCard.Summary(f));
                    var recall = new Button(() => Recall(f)) { text = Tr.T("views3d.room.order.recall") };
                    // Recall is disabled for a fleet docked at home, since it has nowhere to
                    // return, and for a wreck.
                    recall.SetEnabled(!(f["docked"]?.Value<bool>() == true && f["atHome"]?.Value<bool>() == true)
                        && f["wreck"]?.Value<bool>() != true);
                    var locate = new Button(() => App.I.ShowRoom((string)f["location"])) { text = Tr.T("views3d.room.locate") };
                    // Locate needs a known location and a fleet that is not in transit.
                    locate.SetEnabled(f["location"] != null && (string)f["state"] != "travelling");
                    var actions = Ui.Row("fleet-acts",
                        new Button(() => ShipWindow.Open(id)) { text = Tr.T("views3d.room.ship.manage") }, recall, locate);
                    // Only docked fleets can swap docks. After a swap, the base is refreshed so
                    // the rail shows the new order.
                    if (dock >= 0) actions.Add(DockSwap.Button(dock, IsWreck(f), () => baseCard, ShipName, () => RefreshBase()));
                    row.Add(actions);

                    // Repair is offered only when the first hull's hp is below its maxHp. When
                    // both are missing, 0 < 0 is false and nothing is shown.
                    if (f["units"] is JArray hulls && hulls.FirstOrDefault() is JObject hull
                        && (hull["hp"]?.Value<double>() ?? 0) < (hull["maxHp"]?.Value<double>() ?? 0))
                    {
                        // A missing atHome counts as at home here, since only an explicit false
                        // rules it out.
                        var (canRepair, repairHint, repairWhy, repair) = ShipCard.Repair(id,
                            f["docked"]?.Value<bool>() == true && f["atHome"]?.Value<bool>() != false,
                            f["repair"] as JObject, baseCard?["repair"] as JObject,
                            m => News.Say(m, "warn"));
                        var fix = new Button(repair) { text = Tr.T("views3d.room.ship.repair") };
                        fix.SetEnabled(canRepair);
                        actions.Add(fix);
                        if (repairHint != null) row.Add(repairHint);
                        if (repairWhy != null) row.Add(Ui.Text(repairWhy, "why"));
                    }
                    if (!IsWreck(f) && f["captain"]?.Value<bool>() == false) row.Add(ShipCard.NoCaptain(id));
                }
                // A click on the row but not on one of its buttons selects the fleet, redraws the
                // rail, flies to the fleet if the scene can place it, and redraws the open card so
                // its travel button names the new fleet.
                row.RegisterCallback<ClickEvent>(e =>
                {
                    if (e.target is Button) return;
                    selectedFleet = id;
                    RenderFleets();
                    if (Scene.FleetPos(f, now) is Vector3 at) Scene.Map.FlyTo(at, Near);
                    if (selectedRoom != null) ShowCard(selectedRoom);
                });
                fleetList.Add(row);
            }
            // A flyer docked latest (its own dock cascade) sits after the last ship.
            if (flyerCard != null) fleetList.Add(flyerCard);
        }

        // The flyer's row in the rail: where it waits, and the door to its panel.
        private VisualElement FlyerCard()
        {
            // Returns null when the base reports no flyer dock, so no flyer row is added.
            if (baseCard?["flyerDock"] is not JObject flyer) return null;
            int dock = flyer["dock"]?.Value<int>() ?? -1;
            string location = (string)flyer["location"];
            var row = new VisualElement();
            row.AddToClassList("fleet");
            row.AddToClassList("flyer");
            if (flyer["attack"]?.Value<bool>() == true) row.AddToClassList("attack");
            row.Add(Ui.Icon("hud/statek", 40));
            // Dock indices are 0-based in the data and shown 1-based.
            string spot = dock >= 0
                ? Tr.T("views3d.room.dock", ("n", Tr.Num(dock + 1)))
                : Tr.T("views3d.panel.hangar");
            row.Add(new Label(Tr.T("views3d.flyer.cardDock", ("dock", spot), ("name", Tr.T("game.flyer.title")),
                ("n", Tr.Num(flyer["tier"]?.Value<double>() ?? 1)))) { name = "name" });
            // The row shows the location's name, or its raw id when no name came with it. With no
            // location, it shows the docked text.
            row.Add(new Label(!string.IsNullOrEmpty(location)
                ? (string)flyer["locationName"] ?? location
                : Tr.T("views3d.room.docked")) { name = "where" });
            var actions = Ui.Row("fleet-acts", new Button(FlyerWindow.Open) { text = Tr.T("views3d.flyer.openPanel") });
            if (dock >= 0) actions.Add(DockSwap.Button(dock, false, () => baseCard, ShipName, () => RefreshBase()));
            row.Add(actions);
            // A click outside the buttons enters the flyer's room, or opens its panel while it is docked.
            row.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target is Button) return;
                if (string.IsNullOrEmpty(location)) FlyerWindow.Open();
                else App.I.ShowRoom(location);
            });
            return row;
        }

        /// <summary>
        /// Selects a room: flies to it, refreshes the player marker with the selection, and opens
        /// its card.
        /// </summary>
        private void OnRoom(GalaxyScene.Room room)
        {
            selectedRoom = room.Id;
            // Mathf.Min only ever brings the camera closer. A camera already nearer than
            // NamesBelow keeps its distance.
            Scene.Map.FlyTo(room.Pos, Mathf.Min(Scene.Map.Distance, NamesBelow));
            Scene.ShowPlayer(baseCard, selectedRoom);
            ShowCard(room.Id);
        }

        /// <summary>
        /// Rebuilds the whole card from the scene's room data plus baseCard, flyer, liveRooms and
        /// marks. An id the scene does not know leaves the card as it was.
        /// </summary>
        private void ShowCard(string id)
        {
            if (!Scene.Rooms.TryGetValue(id, out var room)) return;
            var r = room.Data;
            card.Clear();
            card.style.display = DisplayStyle.Flex;
            // Reshowing the same card keeps the reader where they stopped; another card starts at the top.
            if (cardFor != id) card.scrollOffset = Vector2.zero;
            cardFor = id;

            var head = new VisualElement(); head.AddToClassList("head");
            head.Add(new Label((string)r["name"]) { name = "title" });
            // The close button hides the card and clears the selection, both here and in the
            // scene's player marker.
            head.Add(new Button(() => { card.style.display = DisplayStyle.None; selectedRoom = null; Scene.ShowPlayer(baseCard, null); }) { text = "×" });
            card.Add(head);

            // zone is the skyreach index for rooms in that zone and 0 for every other room. The
            // rest of the card uses 0 to mean an ordinary room.
            int zone = (string)(r["zone"] as JObject)?["id"] == "przestworza" ? (int?)r["zone"]["index"] ?? 0 : 0;
            bool flyerHere = FlyerRoom == id;
            int flyerTier = flyer?["tier"]?.Value<int>() ?? 0;
            Row("views3d.galaxy.row.region", RegionText(r));
            // A room without an era counts as era 1. Example: era 2 gives "II" along with the
            // era's translated name.
            int era = r["era"]?.Value<int?>() ?? 1;
            Row("views3d.galaxy.row.era", Tr.T("views3d.galaxy.era.value",
                ("roman", era < Roman.Length ? Roman[era] : era.ToString()),
                ("name", Tr.T($"common.era.{era}"))));
            Row("views3d.galaxy.row.size", Tr.T("views3d.galaxy.size.dims",
                ("size", Tr.T("views3d.galaxy.size." + (string)r["size"])),
                ("w", r["dimensions"]?["w"]), ("h", r["dimensions"]?["h"])));
            Row("views3d.galaxy.row.type", Tr.T("views3d.galaxy.type." + (string)r["type"]));
            if ((string)r["type"] == "territorial")
                Row("views3d.galaxy.row.owner", r["owner"] is JObject owner ? (string)owner["name"] + " [" + (string)owner["tag"] + "]" : Tr.T("views3d.galaxy.owner.none"));
            Row("views3d.galaxy.row.coords", r["x"] + ":" + r["y"]);
            var kinds = (r["resourceKinds"] as JArray)?.Select(k => Tr.T("common.res." + k)).ToList();
            // Resources belong to ordinary rooms only.
            if (zone == 0) Row("views3d.galaxy.row.resources", kinds?.Count > 0 ? string.Join(", ", kinds) : Tr.T("views3d.galaxy.none"));
            // A room under fog shows no level.
            if (room.Known)
            {
                Row("unity.roomLevel", Tr.T("unity.level", ("n", r["level"])));
                if (zone == 0)
                    Row("views3d.galaxy.row.nodes", ((int?)r["resourceNodes"] ?? 0).ToString());
                Row("views3d.galaxy.row.bosses", ((int?)r["bossCount"] ?? 0) > 0
                    ? Tr.T("views3d.galaxy.bosses.value", ("level", r["bossLevel"]), ("n", r["bossCount"]))
                    : Tr.T("views3d.galaxy.none"));
            }
            else Row("unity.roomLevel", "?");
            Row("views3d.galaxy.row.links", ((r["links"] as JArray)?.Count ?? 0).ToString());
            Row("views3d.galaxy.row.range", ((int?)r["requiredRange"] ?? 0).ToString());

            // The instance row shows one of three states: fog for unknown rooms, live counts when
            // this server runs the room, or inactive.
            if (!room.Known)
            {
                Row("views3d.galaxy.row.instance", Tr.T("views3d.galaxy.fog.value"), "muted");
            }
            else if (liveRooms.TryGetValue(id, out var live))
            {
                Row("views3d.galaxy.row.instance", Tr.T("views3d.galaxy.instance.live",
                    ("clients", Tr.Num((double?)live["clients"] ?? 0)),
                    ("fleets", Tr.Num((double?)live["fleets"] ?? 0)),
                    ("bases", Tr.Num((double?)live["bases"] ?? 0))), "live");
            }
            else
            {
                Row("views3d.galaxy.row.instance", Tr.T("views3d.galaxy.instance.inactive"));
            }

            // Who of yours is here: the home, the player, and fleets that have arrived.
            var presence = new List<string>();
            if ((string)baseCard?["homeRoomId"] == id) presence.Add(Tr.T("views3d.galaxy.you.home"));
            if (Session.RoomId == id) presence.Add(Tr.T("views3d.galaxy.you.here"));
            // Counts the player's fleets located in this room that are not still arriving. A fleet
            // whose arriveAt lies in the future is left out even if its location already names
            // this room. The count also gates relocation below.
            int mine = Fleets.Count(f => (string)f["location"] == id
                && !((f["arriveAt"]?.Value<long>() ?? 0) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            if (mine > 0) presence.Add(Tr.Plural(mine, "views3d.galaxy.you.fleets"));
            if (presence.Count > 0)
                Row("views3d.galaxy.row.you", string.Join(" · ", presence));

            // Rooms of the skyreach show their index, the gate and the flyer's range.
            if (zone > 0)
            {
                Row("views3d.galaxy.skyreach.row",
                    Tr.T("views3d.galaxy.skyreach.index", ("n", Tr.Num(zone)), ("max", Tr.Num(Scene.SkyreachRooms))));
                // A flyer without a gate object counts as gate closed.
                bool gateOk = flyer?["gate"] is JObject gate && gate["ok"]?.Value<bool>() == true;
                if (flyer != null)
                    Row("views3d.galaxy.skyreach.gate", Tr.T(gateOk ? "views3d.galaxy.skyreach.gateOk" : "views3d.galaxy.skyreach.gateNo"));
                if (flyer?["unlocked"]?.Value<bool>() == true)
                    Row("views3d.galaxy.skyreach.ship", flyerHere
                        ? Tr.T("views3d.galaxy.skyreach.shipHere", ("n", Tr.Num(flyerTier)))
                        : flyerTier >= zone
                            ? Tr.T("views3d.galaxy.skyreach.inRange")
                            : Tr.T("views3d.galaxy.skyreach.outOfRange", ("n", Tr.Num(zone))));
            }

            // A fogged room can still be entered when the flyer is in it. Otherwise the card
            // explains the fog, with an extra line from era 2 on.
            if (room.Known || flyerHere) card.Add(new Button(() => App.I.ShowRoom(id)) { text = Tr.T("views3d.galaxy.enterRoom") });
            else
            {
                card.Add(Ui.Text(Tr.T("views3d.galaxy.fog.why"), "why"));
                if (era >= 2) card.Add(Ui.Text(Tr.T("views3d.galaxy.fog.why.presence"), "why"));
            }

            if (zone > 0)
            {
                if (flyer?["unlocked"]?.Value<bool>() == true && !flyerHere)
                {
                    // The gate answers first; past it, the flyer's tier must reach the zone.
                    var gate = flyer["gate"] as JObject;
                    // A null reason enables the fly button. A closed gate gives the server's
                    // reason or a default. An open gate can still be blocked by the flyer's own
                    // attack object, then by a tier below the zone. Example: gate open, no attack,
                    // tier 1, zone 2 gives the tier reason with need 2 and have 1.
                    string why = gate?["ok"]?.Value<bool>() == true
                        ? flyer["attack"] is JObject
                            ? Tr.T("views3d.flyer.why.ownAttack")
                            : flyerTier < zone
                                ? Tr.T("views3d.flyer.why.tier", ("need", Tr.Num(zone)), ("have", Tr.Num(flyerTier)))
                                : null
                        : (string)gate?["reason"] ?? Tr.T("views3d.galaxy.skyreach.gateNo");
                    var fly = new Button(async () => await FlyFlyer(id)) { text = Tr.T("views3d.galaxy.skyreach.fly") };
                    fly.AddToClassList("primary");
                    fly.SetEnabled(why == null);
                    card.Add(fly);
                    if (why != null) card.Add(Ui.Text(why, "why"));
                }

                // Every skyreach room card links to the flyer panel, whatever the flyer's state.
                card.Add(new Button(FlyerWindow.Open) { text = Tr.T("views3d.flyer.openPanel") });
            }

            // The travel button is only built when a selected fleet still exists in the base data.
            var selected = Fleets.FirstOrDefault(f => (string)f["id"] == selectedFleet);
            if (selected != null)
            {
                bool travelling = (string)selected["state"] == "travelling";
                bool hereAlready = (string)selected["location"] == id;
                bool selectedWreck = IsWreck(selected);
                bool noCaptain = selected["captain"]?.Value<bool>() == false;
                var goHere = new Button(async () => await Travel(id))
                { text = Tr.T("views3d.galaxy.travel.here") + " · " + ShipName(selected) };
                goHere.AddToClassList("primary");
                goHere.SetEnabled(!travelling && !hereAlready && !selectedWreck && !noCaptain);
                card.Add(goHere);
                // Only the first matching reason is shown, checked in this order: wreck, no
                // captain, travelling, already here.
                if (selectedWreck || noCaptain || travelling || hereAlready)
                    card.Add(Ui.Text(Tr.T(selectedWreck ? "views3d.room.ship.wreck.hint" : noCaptain
                        ? "views3d.room.ship.noCaptain" : travelling ? "views3d.galaxy.travel.busy" : "views3d.galaxy.travel.sameRoom"), "why"));
            }

            // Relocation is given whether one of the player's fleets has arrived in this room.
            Relocation(r, room, zone, mine > 0);

            // Has returns non-null for a saved room. Saving is disabled once the marks are full,
            // but removing is always allowed.
            bool saved = marks.Has(id) != null;
            var saving = new Button(async () => await ToggleMark(id)) { text = Tr.T(saved ? "views3d.galaxy.marks.remove" : "views3d.galaxy.marks.save") };
            saving.SetEnabled(saved || !marks.Full);
            card.Add(saving);
        }

        // A fleet is a wreck when the server says so, or when every hull is down.
        private static bool IsWreck(JObject fleet) => fleet["wreck"]?.Value<bool?>()
            ?? ((fleet["units"] as JArray)?.OfType<JObject>().ToList() is { Count: > 0 } hulls
                && hulls.All(u => (u["hp"]?.Value<double?>() ?? 0) <= 0));

        // Moving the base here: ordinary and starting rooms, or the alliance's own territory; it costs a
        // relocation token and needs a fleet in the room.
        private void Relocation(JObject r, GalaxyScene.Room room, int zone, bool shipHere)
        {
            string id = room.Id;
            string type = (string)r["type"];
            string mineId = (string)(baseCard?["alliance"] as JObject)?["id"];
            // Territory only counts as the player's own when the base has an alliance and its id
            // matches the owner's.
            bool own = type == "territorial" && mineId != null && (string)(r["owner"] as JObject)?["id"] == mineId;
            // Nothing is added for a missing base, a fogged room, any skyreach room, the current
            // home, or a room type not allowed here.
            if (baseCard == null || !room.Known || zone > 0 || id == (string)baseCard["homeRoomId"]
                || type != "normal" && type != "starting" && !own) return;
            // A plan already open for this very room rides the card rebuild, so its click and canvas
            // survive a refresh; any other card starts the plan over.
            if (relocating is { } plan && plan.Room == id)
            {
                card.Add(Ui.Text(plan.Message, "why"));
                card.Add(Plan(id, plan.Content));
                return;
            }
            // Missing token data counts as zero tokens. The button needs at least one token and a
            // fleet present.
            int tokens = (baseCard["relocate"] as JObject)?["tokens"]?.Value<int>() ?? 0;
            var relocate = new Button(async () => await StartRelocate(id)) { text = Tr.T("views3d.galaxy.relocate.here") };
            relocate.SetEnabled(tokens >= 1 && shipHere);
            card.Add(relocate);
            if (!shipHere) card.Add(Ui.Text(Tr.T("views3d.galaxy.relocate.needShip"), "why"));
            card.Add(Ui.Text(Tr.T("views3d.galaxy.relocate.tokens", ("tokens", Tr.Num(tokens))), "why"));
        }

        /// <summary>
        /// Fetches the room's content for the plan. On failure or missing content, a note is added
        /// to the card and the plan state is left untouched. On success the plan opens with a
        /// prompt and the card is rebuilt, so Relocation draws the plan.
        /// </summary>
        private async Task StartRelocate(string id)
        {
            JObject content = null;
            try
            {
                var room = await Api.Get("/api/rooms/" + Uri.EscapeDataString(id));
                content = room["content"] as JObject;
            }
            catch (ApiException) { }
            if (content == null)
            {
                card.Add(Ui.Text(Tr.T("views3d.galaxy.relocate.planFailed"), "why"));
                return;
            }
            relocating = (id, content, Tr.T("views3d.galaxy.relocate.pickSpot"));
            ShowCard(id);
        }

        // The room drawn where the base would land: its nodes and bosses on the room's own scale; a click picks the spot.
        private VisualElement Plan(string id, JObject content)
        {
            // Width and height are clamped to at least 1 so the scaling below never divides by
            // zero.
            float cw = Mathf.Max(1, (float?)content["width"] ?? 1);
            float ch = Mathf.Max(1, (float?)content["height"] ?? 1);
            var plan = new VisualElement();
            plan.AddToClassList("room-plan");
            // Setting the height triggers another geometry change. On that second pass the height
            // matches within half a pixel, and only then is a pending start spot applied, against
            // the final box size. Example: width 300 for a 200×100 room gives 150; the result
            // never drops below 40.
            plan.RegisterCallback<GeometryChangedEvent>(geometry =>
            {
                var box = plan.contentRect;
                float h = Mathf.Max(40, Mathf.Round(box.width * ch / cw));
                if (Mathf.Abs(box.height - h) > 0.5f)
                {
                    // Keep the content at the room's aspect; padding and border ride on top.
                    plan.style.height = h + (plan.layout.height - box.height);
                }
                else if (RelocateAtStart is Vector2 from && box.width > 0)
                {
                    RelocateAtStart = null;
                    _ = RelocateTo(id, content, Vector2.Scale(from, box.size), box.size);
                }
            });
            // Node and boss positions are scaled from room units into the content box. Example:
            // with a room width of 200 and a box width of 300, a node at x 50 is drawn 75 units
            // from the box's left edge.
            plan.generateVisualContent += ctx =>
            {
                var box = plan.contentRect;
                if (box.width <= 0 || box.height <= 0) return;
                var p = ctx.painter2D;
                Vector2 pt(JToken t) => box.position
                    + new Vector2((float?)t["x"] ?? 0, (float?)t["y"] ?? 0) * new Vector2(box.width / cw, box.height / ch);
                foreach (var node in content["nodes"] is JArray n ? n.OfType<JObject>() : Enumerable.Empty<JObject>())
                {
                    // Kinds without an entry use a fallback colour. If the string does not parse,
                    // the dot is white.
                    p.fillColor = ColorUtility.TryParseHtmlString(
                        NodeDot.TryGetValue((string)node["kind"] ?? "", out var hex) ? hex : "#4da3ff", out var c) ? c : Color.white;
                    p.BeginPath(); p.Arc(pt(node), 2.5f, Angle.Degrees(0), Angle.Degrees(360)); p.Fill();
                }
                foreach (var boss in content["bosses"] is JArray b ? b.OfType<JObject>() : Enumerable.Empty<JObject>())
                {
                    p.fillColor = new Color(1, 107 / 255f, 94 / 255f, .9f); p.strokeColor = Color.white; p.lineWidth = 1;
                    // Bosses are drawn larger than nodes and with a white outline, over the node
                    // dots.
                    p.BeginPath(); p.Arc(pt(boss), 5, Angle.Degrees(0), Angle.Degrees(360)); p.Fill(); p.Stroke();
                }
            };
            // The content rect's offset is subtracted so the click is measured from the content
            // box, the same origin the drawing uses.
            plan.RegisterCallback<ClickEvent>(e => _ = RelocateTo(id, content, (Vector2)e.localPosition - plan.contentRect.position, plan.contentRect.size));
            return plan;
        }

        // The spot goes to the server in the room's own units.
        private async Task RelocateTo(string id, JObject content, Vector2 at, Vector2 size)
        {
            // Ignored unless a plan is open for this same room and the box has a size.
            if (relocating is not { } plan || plan.Room != id || size.x <= 0 || size.y <= 0) return;
            // Example: a click at 75 in a 300-wide box for a room 200 wide sends x = 50.
            int x = Mathf.RoundToInt(at.x / size.x * ((float?)content["width"] ?? 1));
            int y = Mathf.RoundToInt(at.y / size.y * ((float?)content["height"] ?? 1));
            // The card is redrawn at once with the moving message while the request is in flight.
            relocating = (id, content, Tr.T("views3d.galaxy.relocate.moving"));
            ShowCard(id);
            try
            {
                await Api.Post("/api/base/relocate", new { roomId = id, x, y });
                // The plan is cleared before the refresh. Once the base reports its new home,
                // Relocation stops offering a move to that room.
                relocating = null;
                await RefreshBase();
            }
            catch (ApiException e)
            {
                // A refused spot keeps the plan open with the server's message, so another spot
                // can be picked. The card is only redrawn if this room is still selected.
                relocating = (id, content, e.Message);
                if (selectedRoom == id) ShowCard(id);
            }
        }

        /// <summary>
        /// Appends a key/value row to the card. The key is translated and the value is shown as
        /// given. cls adds a style class such as "muted" or "live".
        /// </summary>
        private void Row(string key, string value, string cls = null)
        {
            var r = new VisualElement(); r.AddToClassList("row");
            if (cls != null) r.AddToClassList(cls);
            r.Add(new Label(Tr.T(key)) { name = "k" }); r.Add(new Label(value) { name = "v" });
            card.Add(r);
        }

        /// <summary>
        /// Translates the region kind and builds the text, using a faction variant when the region
        /// names a faction.
        /// </summary>
        private static string RegionText(JObject r)
        {
            var region = r["region"];
            var kind = Tr.T("views3d.galaxy.region.kind." + (string)region?["kind"]);
            var faction = (string)region?["faction"];
            return faction == null
                ? Tr.T("views3d.galaxy.region.text", ("kind", kind), ("name", region?["name"]))
                : Tr.T("views3d.galaxy.region.textFaction", ("kind", kind), ("faction", Tr.T("views3d.galaxy.region.faction." + faction)), ("name", region?["name"]));
        }

        /// <summary>
        /// A travelling fleet is aborted; any other fleet gets a return order. The error label is
        /// added to the rail and disappears at the next RenderFleets clear.
        /// </summary>
        private async Task Recall(JObject fleet)
        {
            string id = (string)fleet["id"];
            try
            {
                if ((string)fleet["state"] == "travelling") await Api.Post("/api/fleet/abort", new { fleetId = id });
                else await Api.Post("/api/fleet/order", new { fleetId = id, type = "return" });
                await RefreshBase();
            }
            catch (ApiException e)
            {
                var failed = new Label(e.Message);
                failed.AddToClassList("error");
                fleetList.Add(failed);
            }
        }

        // One side at a time; clicking the open side's button again returns to the fleets.
        private void Switch(Side next)
        {
            // Example: with Find open, pressing Find goes back to Fleets, while pressing Marks
            // goes straight to Marks.
            side = side == next ? Side.Fleets : next;
            findButton.EnableInClassList("on", side == Side.Find);
            marksButton.EnableInClassList("on", side == Side.Marks);
            findField.style.display = side == Side.Find ? DisplayStyle.Flex : DisplayStyle.None;
            if (side == Side.Find) findField.Focus(); else findField.Blur();
            // The marks list is drawn now from what is cached, then redrawn once the reload
            // finishes.
            if (side == Side.Marks) _ = ReloadMarks();
            RenderSide();
        }

        private void RenderSide()
        {
            if (side == Side.Find) RenderFind();
            else if (side == Side.Marks) RenderMarks();
            else RenderFleets();
        }

        // Search by name: up and down walk the matching places, Enter flies to the highlighted one.
        private void RenderFind()
        {
            if (side != Side.Find) return;
            fleetList.Clear();
            // hits and hit are reset before anything else, so FindKey never walks stale rows.
            hits.Clear(); hit = 0;
            string text = findField.value ?? "";
            if (text.Trim().Length == 0)
            {
                fleetList.Add(Ui.Text(Tr.T("views3d.galaxy.find.hint"), "why"));
                return;
            }
            // Search returns the rooms to list, the total number of matches, and a flag that shows
            // the nearest-match note. Only the listed rooms become rows; the rest are counted in a
            // closing line.
            var (all, total, nearby) = GalaxyFind.Search(Scene.Rooms.Values, text);
            if (all.Count == 0)
            {
                fleetList.Add(Ui.Text(Tr.T("views3d.galaxy.find.empty"), "why"));
                return;
            }
            if (nearby) fleetList.Add(Ui.Text(Tr.T("views3d.galaxy.find.nearest"), "why"));
            foreach (var room in all)
            {
                var row = PlaceRow((string)room.Data["name"], Where(room.Data), () => Pick(room));
                hits.Add((room, row));
                fleetList.Add(row);
            }
            if (total > all.Count) fleetList.Add(Ui.Text(Tr.Plural(total - all.Count, "views3d.galaxy.find.more"), "why"));
            Highlight();
        }

        // A handled key is stopped so the field keeps focus for the next step.
        private bool FindKey(KeyCode key)
        {
            // Escape leaves the search even when there are no results.
            if (key == KeyCode.Escape) { Switch(Side.Fleets); return true; }
            if (hits.Count == 0) return false;
            if (key == KeyCode.DownArrow || key == KeyCode.UpArrow)
            {
                // Up adds Count − 1, so both directions wrap around. Example: with 3 hits, Up from
                // 0 goes to 2 and Down from 2 goes to 0.
                hit = (hit + (key == KeyCode.DownArrow ? 1 : hits.Count - 1)) % hits.Count;
                Highlight();
                ((ScrollView)fleetList).ScrollTo(hits[hit].Row);
                return true;
            }
            if (key == KeyCode.Return || key == KeyCode.KeypadEnter) { Pick(hits[hit].Room); return true; }
            return false;
        }

        private void Highlight()
        {
            for (int i = 0; i < hits.Count; i++) hits[i].Row.EnableInClassList("selected", i == hit);
        }

        // Whether the focused element is a mark's note field in this list.
        private bool TypingNote()
        {
            var typing = fleetList.panel?.focusController?.focusedElement as VisualElement;
            // Focus may sit on an element inside the TextField, so the nearest ancestor TextField
            // is checked as well.
            var note = (typing as TextField) ?? typing?.GetFirstAncestorOfType<TextField>();
            return note != null && note.ClassListContains("note") && fleetList.Contains(note);
        }

        private void RenderMarks()
        {
            if (side != Side.Marks) return;
            // While a note is being edited, the redraw is skipped and marked as owed.
            marksLater = TypingNote();
            if (marksLater) return;
            fleetList.Clear();
            fleetList.Add(Ui.Text(Tr.T("views3d.galaxy.marks.title") + " · "
                + Tr.T("views3d.galaxy.marks.count", ("n", Tr.Num(marks.List.Count)), ("max", Tr.Num(marks.Max))), "why"));
            if (marks.List.Count == 0) { fleetList.Add(Ui.Text(Tr.T("views3d.galaxy.marks.empty"), "why")); return; }
            foreach (var b in marks.List)
            {
                string roomId = (string)b["roomId"];
                string where = (b["region"] != null && b["region"].Type != JTokenType.Null)
                    ? $"{b["x"]}:{b["y"]} · {b["region"]}" : $"{b["x"]}:{b["y"]}";
                var row = PlaceRow((string)b["name"], where, () =>
                {
                    // A mark whose room is not in the scene does nothing when clicked.
                    if (Scene.Rooms.TryGetValue(roomId, out var room)) Pick(room);
                });
                var note = new TextField { value = (string)b["note"] ?? "", maxLength = marks.NoteMax, tooltip = Tr.T("views3d.galaxy.marks.note") };
                note.textEdition.placeholder = Tr.T("views3d.galaxy.marks.note");
                note.AddToClassList("note");
                // Enter ends the note; leaving the field saves it.
                note.RegisterCallback<KeyDownEvent>(e =>
                {
                    // Enter only blurs the field. The focus-out handler below does the saving.
                    if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) note.Blur();
                }, TrickleDown.TrickleDown);
                note.RegisterCallback<FocusOutEvent>(async _ =>
                {
                    // Saves only when the text differs from the stored note, so tabbing through
                    // unchanged notes sends nothing.
                    if ((note.value ?? "") != ((string)b["note"] ?? ""))
                        await MarkAction(() => marks.Save(roomId, note.value));
                });
                var drop = new Button(async () => await MarkAction(() => marks.Remove(roomId)))
                { text = "×", tooltip = Tr.T("views3d.galaxy.marks.remove") };
                row.Add(Ui.Row("mark-edit", note, drop));
                fleetList.Add(row);
            }
        }

        // A find result / saved place: a click outside its buttons and fields picks it.
        private VisualElement PlaceRow(string name, string where, Action pick)
        {
            var row = new VisualElement(); row.AddToClassList("fleet");
            row.Add(new Label(name) { name = "name" });
            row.Add(new Label(where) { name = "where" });
            row.RegisterCallback<ClickEvent>(e =>
            {
                // Clicks on buttons, on text fields or inside them are ignored, so editing a note
                // or pressing × does not pick the row.
                if (e.target is VisualElement source
                    && (source is Button || source.GetFirstAncestorOfType<TextField>() != null || source is TextField)) return;
                pick();
            });
            return row;
        }

        /// <summary>
        /// Coordinates, followed by the region name when the room has one.
        /// </summary>
        private static string Where(JObject room)
            => room["region"] is JObject reg && reg["name"] is JToken name && name.Type != JTokenType.Null
                ? $"{room["x"]}:{room["y"]} · {name}"
                : $"{room["x"]}:{room["y"]}";

        // Picking a place returns to the fleets, opens its card and flies close to it.
        private void Pick(GalaxyScene.Room room)
        {
            Switch(Side.Fleets);
            OnRoom(room);
            // Flies in again at the closer Near distance after OnRoom's own fly-to.
            Scene.Map.FlyTo(room.Pos, Near);
        }

        private async Task ReloadMarks()
        {
            // A failed load is ignored, and the list is redrawn from whatever marks already holds.
            try { await marks.Load(); } catch (ApiException) { }
            RenderMarks();
        }

        /// <summary>
        /// Runs a mark change, then redraws the marks list and the open card, whose save or remove
        /// button depends on the marks.
        /// </summary>
        private async Task MarkAction(Func<Task> action)
        {
            try { await action(); error.text = ""; }
            catch (ApiException e) { error.text = e.Message; }
            RenderMarks();
            if (selectedRoom != null) ShowCard(selectedRoom);
        }

        private Task ToggleMark(string roomId)
            => MarkAction(() => marks.Has(roomId) != null ? marks.Remove(roomId) : marks.Save(roomId, null));

        // Who else is here comes from this server's rooms list; /api/galaxy is not instance-scoped.
        private async Task RefreshLive()
        {
            try
            {
                var list = (((await Api.Get("/api/rooms"))["list"]) as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
                // The dictionary is cleared before refilling, so instances that closed drop out.
                // Rooms without a galaxyRoomId are skipped. On an API error, the previous entries
                // stay.
                liveRooms.Clear();
                foreach (var room in list)
                    if ((string)room["galaxyRoomId"] is string gal) liveRooms[gal] = room;
                Scene.SetLive(liveRooms.Keys);
            }
            catch (ApiException) { }
        }

        private async Task FlyFlyer(string roomId)
        {
            try
            {
                // After a successful flight, the view enters the target room. A refusal is added
                // to the card as an error line.
                await Api.Post("/api/flyer/fly", new { roomId });
                App.I.ShowRoom(roomId);
            }
            catch (ApiException e) { card.Add(Ui.Text(e.Message, "error")); }
        }

        // Right click sends the selected fleet straight there whenever it is free to go.
        private void QuickTravel(GalaxyScene.Room room)
        {
            var s = Fleets.FirstOrDefault(f => (string)f["id"] == selectedFleet);
            // Applies the same conditions that disable the card's travel button. A right click
            // that fails them does nothing.
            if (s == null || (string)s["state"] == "travelling" || (string)s["location"] == room.Id || IsWreck(s)
                || s["captain"]?.Value<bool>() == false) return;
            _ = Travel(room.Id);
        }

        private async Task Travel(string roomId)
        {
            try
            {
                // Sends whichever fleet is selected when the call runs, then refreshes so the rail
                // shows it in transit.
                await Api.Post("/api/fleet/travel", new { fleetId = selectedFleet, target = roomId });
                await RefreshBase();
            }
            catch (ApiException e)
            {
                // A news line when the card is hidden, an in-card reason when it is open.
                if (card.resolvedStyle.display == DisplayStyle.None) News.Say(e.Message, "warn");
                else
                {
                    var failed = new Label(e.Message);
                    failed.AddToClassList("error");
                    card.Add(failed);
                }
            }
        }

        private void FlyHome()
        {
            // Does nothing when the base or its home room is unknown to the scene.
            if (Scene.Rooms.TryGetValue((string)baseCard?["homeRoomId"] ?? "", out var home)) Scene.Map.FlyTo(home.Pos, Near);
        }

        /// <summary>
        /// Frames the whole galaxy: the scene origin at the scene's fit distance.
        /// </summary>
        private void Overview() => Scene.Map.FlyTo(Vector3.zero, Scene.FitDistance);

        private void FlySkyreach()
        {
            // Does nothing when the scene has no skyreach.
            if (Scene.Skyreach is { } sky) Scene.Map.FlyTo(sky.center, sky.distance);
        }

        // The flyer's room, once the flyer is unlocked.
        private string FlyerRoom => flyer?["unlocked"]?.Value<bool>() == true ? (string)flyer["location"] : null;

        // Tags are rebuilt on every refresh; PlaceTags moves them every frame.
        private void RebuildTags()
        {
            // All old labels are removed from the tag layer before new ones are made, so nothing
            // is doubled.
            foreach (var tag in tags.Values) tag.RemoveFromHierarchy();
            tags.Clear();
            foreach (var (_, regionLabel) in regionTags) regionLabel.RemoveFromHierarchy();
            regionTags.Clear();
            // Only regions flagged for a label and with a name get one, upper-cased and drawn in
            // the region's colour.
            foreach (var region in Scene.Regions.Where(g => g.Label && !string.IsNullOrEmpty(g.Name)))
            {
                var regionLabel = new Label(region.Name.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                regionLabel.AddToClassList("tag");
                regionLabel.AddToClassList("region");
                regionLabel.style.color = (Color)region.Rgb;
                labels.Add(regionLabel);
                regionTags.Add((region, regionLabel));
            }
            foreach (var room in Scene.Rooms.Values)
            {
                var tag = new Label((string)room.Data["name"]) { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("tag");
                tag.AddToClassList("room");
                if (!room.Known) tag.AddToClassList("fog");
                labels.Add(tag);
                tags[room.Id] = tag;
            }
            flyerTag?.RemoveFromHierarchy();
            flyerTag = null;
            var flyerIn = FlyerRoom;
            // The flyer tag is only made when the flyer's room exists in the scene. PlaceTags
            // relies on this when it indexes Rooms by that room.
            if (flyerIn != null && Scene.Rooms.ContainsKey(flyerIn))
            {
                flyerTag = new Label(Tr.T("views3d.galaxy.skyreach.mark", ("n", Tr.Num((double?)flyer["tier"] ?? 1))))
                    { pickingMode = PickingMode.Ignore };
                flyerTag.AddToClassList("tag");
                flyerTag.AddToClassList("flyer");
                labels.Add(flyerTag);
            }
            if (tags.TryGetValue((string)baseCard?["homeRoomId"] ?? "", out var home))
            {
                // The home prefix is added to a freshly built label each time, so it never stacks
                // across refreshes.
                home.text = Tr.T("views3d.galaxy.home") + " · " + home.text;
                home.AddToClassList("home");
            }
        }

        // Tags are placed by priority (own rooms, then marks, then nearness to the screen centre); a tag that
        // would overlap one already placed stays hidden.
        private void PlaceTags()
        {
            var cam = Camera.main;
            var panel = screen.panel;
            // Nothing is placed until a main camera exists and the screen is attached to a panel.
            if (cam == null || panel == null) return;
            bool close = Scene.Map.Distance < NamesBelow;
            // wide is true within 0.62 of the fit distance, where zone and notable rooms may show
            // a name.
            bool wide = Scene.Map.Distance < Scene.FitDistance * 0.62f;
            // Rooms the player is tied to: fleet locations, the home, the selected room, and the
            // flyer's room.
            var own = new HashSet<string>(Fleets.Select(f => (string)f["location"]))
            {
                (string)baseCard?["homeRoomId"] ?? "",
                selectedRoom ?? "",
                FlyerRoom ?? ""
            };
            var saved = marks.Ids;
            var centre = new Vector2(Screen.width, Screen.height) / 2;
            var shown = new List<(float P, string Id, Vector2 Pos)>();
            foreach (var (id, tag) in tags)
            {
                tag.style.display = DisplayStyle.None;
                if (!Scene.Rooms.TryGetValue(id, out var room)) continue;
                // The anchor sits just above the room's sphere, at radius + 1.
                Vector3 s = cam.WorldToScreenPoint(room.Pos + Vector3.up * (room.Radius + 1));
                // Points behind the camera or off screen are skipped.
                if (s.z <= 0 || s.x < 0 || s.y < 0 || s.x > Screen.width || s.y > Screen.height) continue;
                bool mine = own.Contains(id);
                // Far out, only own rooms, zones and notable rooms keep a name, unless all names are on.
                if (!mine && !close && !allNames
                    && (!wide || !(room.Data["zone"] is JObject) && (bool?)room.Data["notable"] != true)) continue;
                // Priority: own rooms −2, marked rooms −1, any other room its pixel distance from
                // the screen centre. Lower values claim space first.
                shown.Add((mine ? -2 : saved.Contains(id) ? -1 : Vector2.Distance(s, centre), id,
                    RuntimePanelUtils.ScreenToPanel(panel, new Vector2(s.x, Screen.height - s.y))));
            }
            var boxes = new List<Rect>();
            // The flyer tag is placed first with no overlap test, so its box is reserved before
            // any other label.
            if (flyerTag != null)
            {
                flyerTag.style.display = DisplayStyle.None;
                Vector3 w = cam.WorldToScreenPoint(Scene.Rooms[FlyerRoom].Pos + Vector3.up * (Scene.Rooms[FlyerRoom].Radius + 1));
                if (w.z > 0 && w.x >= 0 && w.y >= 0 && w.x <= Screen.width && w.y <= Screen.height)
                {
                    Vector2 at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(w.x, Screen.height - w.y)) + Vector2.down * 20;
                    // Label width is estimated from the character count, not measured.
                    float width = flyerTag.text.Length * 6.5f + 16;
                    boxes.Add(new Rect(at.x - width / 2, at.y - 18, width, 18));
                    flyerTag.style.display = DisplayStyle.Flex;
                    flyerTag.style.left = at.x;
                    flyerTag.style.top = at.y;
                }
            }
            // Region labels come next and skip any overlap with the flyer tag or an earlier region
            // label.
            foreach (var (region, regionLabel) in regionTags)
            {
                regionLabel.style.display = DisplayStyle.None;
                Vector3 s = cam.WorldToScreenPoint(region.LabelAt);
                if (s.z <= 0 || s.x < 0 || s.y < 0 || s.x > Screen.width || s.y > Screen.height) continue;
                Vector2 at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(s.x, Screen.height - s.y));
                float width = regionLabel.text.Length * 9f + 16;
                var box = new Rect(at.x - width / 2, at.y - 11, width, 22);
                if (boxes.Any(r => r.Overlaps(box))) continue;
                boxes.Add(box);
                regionLabel.style.display = DisplayStyle.Flex;
                regionLabel.style.left = at.x;
                regionLabel.style.top = at.y;
            }
            // Room tags are placed in priority order, and the first placed keeps the space.
            // Example: an own room at −2 is placed before a plain room 40 px from the centre, and
            // if their boxes overlap the plain one stays hidden.
            foreach (var (_, id, at) in shown.OrderBy(t => t.P))
            {
                var tag = tags[id];
                float width = tag.text.Length * 6.2f + 14;
                var box = new Rect(at.x - width / 2, at.y - 18, width, 18);
                if (boxes.Any(r => r.Overlaps(box))) continue;
                boxes.Add(box);
                tag.style.display = DisplayStyle.Flex;
                tag.style.left = at.x;
                tag.style.top = at.y;
                tag.EnableInClassList("selected", id == selectedRoom);
            }
        }
    }
}
