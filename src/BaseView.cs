/*
 * Builds and drives the base screen. Build assembles an overlay that ignores the pointer, holding
 * a tag layer, a speech bubble and a side panel, then schedules three repeating jobs: a
 * five-second server poll (Refresh), a one-second countdown (Tick) and a per-frame tag placement
 * (PlaceTags). Refresh stores the fetched base JSON in the shared data field, and Render rebuilds
 * a row for every listed building from it, putting only the selected row into the panel while
 * updating the world-space tags for all of them. Select receives scene clicks and the close
 * button; it either opens a separate window for special ids or re-renders the panel. Upgrades post
 * to the server and then call Refresh, and a countdown that reaches zero also triggers Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// The base screen. The buildings stand in world space and an overlay of
    /// labels follows their screen positions; the building panel opens from
    /// the side. The overlay ignores the pointer, so clicks reach the model.
    /// </summary>
    public class BaseView
    {
        /// <summary>
        /// A building to select once the base has loaded.
        /// </summary>
        public static string SelectAtStart;

        /// <summary>
        /// Switch to the exterior view once the base has loaded.
        /// </summary>
        public static bool ExteriorAtStart;

        /// <summary>
        /// Listed yields these fixed ids first, in this order. Any of them, plus any id starting
        /// with "dok" or "wieza", gets an overlay tag in Render.
        /// </summary>
        public static readonly string[] Buildings = { "admiralicja", "stocznia", "tartak", "kamieniolom", "magazyn",
            "laboratorium", "akademia", "rafineria" };

        /// <summary>
        /// Build converts this to milliseconds for the scheduler: 5.0f * 1000 = 5000.
        /// </summary>
        private const float PollSeconds = 5.0f;

        /// <summary>
        /// Refresh updates the card with each successfully fetched payload.
        /// </summary>
        private readonly GuideCard guide = new GuideCard("base");

        private readonly LanesBar lanes = new LanesBar();
        private readonly ResBar resBar = new ResBar();

        /// <summary>
        /// The number of levels picked on each building's instant slider. It survives the rebuilds
        /// done by Render, so the slider keeps its position across polls. InstantUpgrade removes
        /// the entry once a purchase is sent.
        /// </summary>
        private readonly Dictionary<string, int> instantChoice = new Dictionary<string, int>();
        /// <summary>
        /// Maps a building id to its row, cleared and refilled on every Render. Refresh checks it
        /// before opening SelectAtStart, and Render checks it before showing the panel.
        /// </summary>
        private readonly Dictionary<string, VisualElement> rows = new Dictionary<string, VisualElement>();
        /// <summary>
        /// One overlay label per building, created on first use in Tag and then reused. PlaceTags
        /// positions these labels, and Tick counts down those whose userData holds a (name,
        /// finishAt) pair.
        /// </summary>
        private readonly Dictionary<string, Label> tags = new Dictionary<string, Label>();

        private VisualElement screen;
        private VisualElement list;
        private VisualElement labels;
        private VisualElement panel;
        /// <summary>
        /// Holds the message of the last failed poll, so a failure repeated by every poll goes to
        /// the news only once. A successful Refresh clears it.
        /// </summary>
        private string lastError;
        private Label error;
        /// <summary>
        /// The last successful /api/base payload. It is null until the first Refresh succeeds,
        /// which Select and Harbour check; a failed fetch leaves the previous payload in place.
        /// </summary>
        private JObject data;
        /// <summary>
        /// Makes the dock greeting in Refresh happen on the first successful load only.
        /// </summary>
        private bool greeted;
        /// <summary>
        /// The repeating Refresh job. It is paused on detach, on a 401 and through the top bar's
        /// callback.
        /// </summary>
        private IVisualElementScheduledItem poll;
        /// <summary>
        /// The id whose row Render puts in the panel; null hides the panel.
        /// </summary>
        private string selected;

        /// <summary>
        /// When the player took hold of the level slider; while it is held
        /// (up to twenty seconds) the panel is not rebuilt.
        /// </summary>
        private long heldAt;

        /// <summary>
        /// The crew speech bubble. It sits inside the labels layer and PlaceTags positions it every
        /// frame.
        /// </summary>
        private VisualElement bubble;
        private Label bubbleTitle;
        private Label bubbleText;
        private Button viewButton;

        /// <summary>
        /// Switches between the interior and the exterior view and updates
        /// the toggle button to offer the other one.
        /// </summary>
        private void SetView(bool exterior)
        {
            // The scene switches first. Then the button shows the opposite view, e.g. exterior =
            // true gives the "hud/wnetrze" icon and the interior label.
            App.I.Scene3D.SetExterior(exterior);
            var tex = Ui.IconImage(exterior ? "hud/wnetrze" : "hud/zewnatrz");
            // If the icon can't be loaded, the button keeps its previous background image.
            if (tex != null)
            {
                viewButton.Q(className: "icon").style.backgroundImage = new StyleBackground(tex);
            }

            viewButton.Q<Label>(className: "cl").text = Tr.T(exterior ? "common.nav.interior" : "common.nav.exterior");
        }

        public VisualElement Build()
        {
            // The root ignores picking, so clicks on empty screen areas reach the 3D scene, while
            // the panel and buttons still take the pointer.
            screen = new VisualElement { pickingMode = PickingMode.Ignore };
            screen.AddToClassList("kto-base");

            // The toggle reads the scene's current state rather than a local flag, so it stays
            // correct after SetView calls from Refresh.
            viewButton = TopBar.Round("hud/zewnatrz", "common.nav.exterior", () => SetView(!App.I.Scene3D.IsExterior));
            viewButton.name = "view";
            // Brings the button in line with whatever view the scene already shows.
            SetView(App.I.Scene3D.IsExterior);

            panel = new VisualElement();
            panel.AddToClassList("kto-bpanel");
            // Select(null) clears the selection; Render then finds no selected row and hides the
            // panel.
            var close = new Button(() => Select(null)) { text = "×", tooltip = Tr.T("common.close") };
            close.AddToClassList("bp-close");
            // The field is typed VisualElement but holds a ScrollView; Render and Select cast it
            // back to save, restore or reset the scroll offset.
            list = new ScrollView();
            panel.Add(list);
            panel.Add(close);
            error = new Label();
            error.AddToClassList("error");
            panel.Add(error);
            // The panel starts hidden and only Render makes it visible, when the selected id has a
            // row.
            panel.style.display = DisplayStyle.None;

            // The tag layer, its labels and the bubble all ignore picking, so the overlay never
            // blocks clicks on the model.
            labels = new VisualElement { pickingMode = PickingMode.Ignore };
            labels.AddToClassList("kto-tags");
            screen.Add(labels);
            bubble = new VisualElement { pickingMode = PickingMode.Ignore };
            bubble.AddToClassList("bubble");
            bubbleTitle = Ui.Text("", "bubble-title");
            bubbleText = Ui.Text("", "bubble-text");
            bubble.Add(bubbleTitle);
            bubble.Add(bubbleText);
            var tail = new VisualElement { pickingMode = PickingMode.Ignore };
            tail.AddToClassList("bubble-tail");
            bubble.Add(tail);
            bubble.style.display = DisplayStyle.None;
            labels.Add(bubble);
            screen.Add(panel);

            // Nothing calls Refresh directly here, so data stays null until the first scheduled
            // run succeeds.
            poll = screen.schedule.Execute(async () => await Refresh()).Every((long)(PollSeconds * 1000));
            // Drives the one-second countdowns of running upgrades on rows and tags.
            screen.schedule.Execute(Tick).Every(1000);
            // Follows the camera every frame.
            screen.schedule.Execute(PlaceTags).Every(0);
            // Scene clicks feed Select. The handler is removed on detach, so a screen that has
            // been taken down no longer reacts to them.
            App.I.Scene3D.BuildingClicked += Select;
            screen.RegisterCallback<DetachFromPanelEvent>(
                _ =>
                {
                    poll.Pause();
                    App.I.Scene3D.BuildingClicked -= Select;
                });

            // The lanes bar reloads the base when it changes.
            screen.Add(lanes.El);
            // Any change in the lanes bar starts a fresh fetch, so the base reflects it.
            lanes.Changed = () => Refresh();

            // The guide card, then the top bar with the view toggle.
            screen.Add(guide.El);
            // The top bar receives the resource bar, the view toggle and a callback that pauses
            // the poll.
            screen.Add(TopBar.Build("base", resBar.El, () => poll?.Pause(), viewButton));
            return screen;
        }

        private async System.Threading.Tasks.Task Refresh()
        {
            try
            {
                // data is replaced only on success. A failure keeps the old payload for later
                // renders and selections.
                data = await Api.Get("/api/base");
                error.text = "";
                lastError = null;
                // Render reads the data just assigned, so it must come after the fetch. It may
                // skip while the slider is held, but the guide, lanes and scene below still
                // update.
                Render();
                guide.Update(data);
                lanes.Update(data);
                App.I.Scene3D.Show(data);
                // A dock hand meets the visitor once, on entry.
                if (!greeted) { greeted = true; App.I.Scene3D.GreetAtStart("dok"); }
                // This is a one-shot flag: it is cleared before switching, so later polls don't
                // force the exterior view again.
                if (ExteriorAtStart)
                {
                    ExteriorAtStart = false;
                    SetView(true);
                }

                // A building requested from elsewhere opens once its row,
                // or its own window, exists.
                if (SelectAtStart != null && (rows.ContainsKey(SelectAtStart)
                    || SelectAtStart is "siedziba" or "dok" || SelectAtStart.StartsWith("dzialka")))
                {
                    // The id is copied and the field cleared before scheduling, so no later
                    // Refresh schedules the same selection again.
                    var id = SelectAtStart;
                    SelectAtStart = null;
                    // Runs 200 ms later on the list's scheduler, opening the building through
                    // Select and pointing the camera at it with Focus.
                    list.schedule.Execute(() =>
                    {
                        Select(id);
                        App.I.Scene3D.Focus(id);
                    }).StartingIn(200);
                }
            }
            catch (ApiException ex) when (ex.Status == 401)
            {
                // On 401 polling stops, the 3D scene is emptied and the login screen takes over.
                poll.Pause();
                App.I.Scene3D.Clear();
                App.I.ShowLogin();
            }
            catch (ApiException ex)
            {
                // Any other API error goes to the panel's error label, whether or not the panel is
                // visible.
                error.text = ex.Message;
                // The error label sits in the panel; while the panel is
                // hidden, a new error goes to the news instead.
                if (panel.resolvedStyle.display == DisplayStyle.None && ex.Message != lastError)
                {
                    News.Say(ex.Message, "warn");
                }

                // Stored after the comparison above. If two polls fail with the same message, only
                // the first goes to the news.
                lastError = ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the building rows; only the selected one goes into the
        /// panel.
        /// </summary>
        private void Render()
        {
            // While the slider has been held for less than 20000 ms, the whole rebuild is skipped,
            // resource bar included.
            if (heldAt > 0 && Ui.Now - heldAt < 20000)
            {
                return;
            }

            // Clearing the hold here means a late pointer-up finds heldAt at 0, and Release
            // returns without a second render.
            heldAt = 0;
            resBar.Update(data);

            // The scroll offset is saved before Clear, so the rebuilt list doesn't jump back to
            // the top.
            var at = (list as ScrollView)?.scrollOffset ?? Vector2.zero;
            list.Clear();
            rows.Clear();
            // The running upgrades; a missing "upgrades" array counts as none.
            var queue = (data["upgrades"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            foreach (var id in Listed((data["buildings"] as JObject) ?? new JObject()))
            {
                // A listed id absent from the payload gets no row, tag update or entry in rows.
                if (!(data["buildings"]?[id] is JObject b))
                {
                    continue;
                }

                // Every listed building gets a full row here, even though only the selected one is
                // added to the list at the end.
                var row = new VisualElement();
                row.AddToClassList("building");
                if (id == selected)
                {
                    row.AddToClassList("selected");
                }

                // Registered for every row, so rows can tell which ids exist.
                rows[id] = row;
                row.RegisterCallback<ClickEvent>(
                    e =>
                    {
                        // Clicks on the row's buttons run their own actions without moving the
                        // camera.
                        if (e.target is Button)
                        {
                            return; // a button on the row is its own click
                        }

                        App.I.Scene3D.Focus(id);
                    });

                // The first queued upgrade for this building; its finishAt, or 0 when none runs,
                // drives the tag.
                var one = queue.FirstOrDefault(u => (string)u["building"] == id);

                // The overlay label over the building.
                if (Buildings.Contains(id) || id.StartsWith("dok") || id.StartsWith("wieza"))
                {
                    // ready counts only when canUpgrade.ok is exactly true; a missing level shows
                    // as 0.
                    Tag(id, (string)b["name"], (int?)b["level"] ?? 0, (long?)one?["finishAt"] ?? 0,
                        (bool?)b["canUpgrade"]?["ok"] == true);
                }

                var head = new VisualElement();
                head.AddToClassList("head");
                head.Add(Ui.Icon(Ui.BuildingIcon(id), 22));
                head.Add(new Label((string)b["name"]) { name = "name" });
                var level = (int?)b["level"] ?? 0;
                // Level 0 shows the unbuilt label instead of a level.
                head.Add(new Label(level > 0 ? Tr.T("unity.level", ("n", level)) : Tr.T("views3d.base.unbuilt")) { name = "level" });
                row.Add(head);
                row.Add(Stats(id, level));

                // A built slip with a ship in it offers to manage that ship.
                if (id.StartsWith("dok") && level > 0 && DockedFleet(id) is JObject docked)
                {
                    // DockedFleet matches slip "dokN" to the fleet whose dock index is N - 1, and
                    // that fleet's id opens its window.
                    row.Add(new Button(() => ShipWindow.Open((string)docked["id"])) { text = Tr.T("views3d.room.ship.manage") });
                }

                // The admiralty links to its era and shield window.
                if (id == "admiralicja")
                {
                    // The button text joins the era and shield labels with " · ".
                    row.Add(new Button(AdmiraltyWindow.Open) { text = Tr.T("views3d.panel.era") + " · " + Tr.T("game.base.shield") });
                }

                (string Text, Action Act) tab = id switch
                {
                    "laboratorium" => ("views3d.panel.techTree", TechWindow.Open),
                    "stocznia" => ("common.nav.shipyard", YardWindow.Open),
                    "akademia" => ("common.nav.academy", AcademyWindow.Open),
                    "rafineria" => ("views3d.panel.flyer", FlyerWindow.Open),
                    _ => (null, null),
                };
                // Only the four ids in the switch above map to a window link; every other id gets
                // (null, null) and no link.
                if (tab.Act != null)
                {
                    var link = new Button(tab.Act) { text = Tr.T(tab.Text) };
                    link.AddToClassList("tech-link");
                    row.Add(link);
                }

                var busy = queue.FirstOrDefault(u => (string)u["building"] == id);
                if (busy != null)
                {
                    // Tick finds this label by its name "eta" and counts down the finishAt stored
                    // in userData.
                    row.Add(new Label { name = "eta", userData = (long?)busy["finishAt"] ?? 0 });
                    // Only the upgrade that finishes soonest in the whole queue offers a speed-up.
                    // With finishAt 500 and 900, only the 500 row gets the button; entries without
                    // finishAt count as 0 and sort first.
                    if (busy == queue.OrderBy(u => (long?)u["finishAt"] ?? 0).First())
                    {
                        row.Add(new Button(() => SpeedupWindow.Open("upgrade")) { text = Tr.T("views3d.speedup.title") });
                    }
                }
                else
                {
                    // For example, nextCost {wood: 120, stone: 80} becomes "<wood> 120 · <stone>
                    // 80", and the build time is appended after it.
                    var cost = string.Join(" · ",
                        (b["nextCost"] as JObject ?? new JObject()).Properties()
                            .Select(p => Tr.T("common.res." + p.Name) + " " + Tr.Num((double)p.Value)));
                    row.Add(new Label(cost + " · " + Duration((double?)b["nextSeconds"] ?? 0)) { name = "cost" });
                    // Anything other than an explicit true, including a missing canUpgrade,
                    // disables the button.
                    var ok = (bool?)b["canUpgrade"]?["ok"] == true;
                    var button = new Button(async () => await Upgrade(id));
                    button.text = Tr.T(level == 0 ? "views3d.panel.build" : "unity.upgrade");
                    button.SetEnabled(ok);
                    if (!ok)
                    {
                        // The server's reason appears both as a tooltip and as a label under the
                        // button.
                        button.tooltip = (string)b["canUpgrade"]?["reason"];
                    }

                    row.Add(button);
                    if (!ok && b["canUpgrade"]?["reason"] != null)
                    {
                        var why = new Label((string)b["canUpgrade"]["reason"]);
                        why.AddToClassList("why");
                        row.Add(why);
                    }
                }

                // The instant block is added to every row, including rows whose building is
                // already upgrading.
                row.Add(Instant(id, b));

                // The other rows stay out of the panel, but building them kept rows and tags
                // current.
                if (id == selected)
                {
                    list.Add(row);
                }
            }

            if (list is ScrollView scroll)
            {
                // Restores the offset saved before the rebuild, or the zero that Select set for a
                // newly chosen building.
                scroll.scrollOffset = at;
            }

            // If the selected building is missing from the payload, the panel closes even though
            // selected keeps its id.
            panel.style.display = selected != null && rows.ContainsKey(selected) ? DisplayStyle.Flex : DisplayStyle.None;
            // An immediate Tick fills the new ETA labels without waiting up to a second.
            Tick();
        }

        /// <summary>
        /// The fixed buildings, then the numbered slips and towers that exist
        /// and are not hidden.
        /// </summary>
        private static IEnumerable<string> Listed(JObject buildings)
        {
            // Fixed ids are yielded even when the payload lacks them; Render skips those.
            foreach (var id in Buildings)
            {
                yield return id;
            }

            foreach (var prefix in new[] { "dok", "wieza" })
            {
                // Numbered ids are scanned from 1 until the first gap. With dok1 and dok2 present
                // and dok3 missing, the scan stops and dok4 is never checked. A hidden entry is
                // skipped but does not end the scan.
                for (var n = 1; buildings[prefix + n] is JObject x; n++)
                {
                    if ((bool?)x["hidden"] != true)
                    {
                        yield return prefix + n;
                    }
                }
            }
        }

        /// <summary>
        /// The harbour window with the ships at home.
        /// </summary>
        private void Harbour()
        {
            // The window opens first, so a missing payload or an empty harbour still shows a
            // message inside it.
            var win = Window.Open(Tr.T("views3d.base.building.dok"));
            // Only fleets whose atHome is exactly true count as docked.
            var docked = (data?["fleets"] as JArray)?.OfType<JObject>().Where(f => (bool?)f["atHome"] == true).ToList();
            if (docked == null || docked.Count == 0)
            {
                win.Add(Ui.Text(data == null ? Tr.T("views3d.base.dock.noData") : Tr.T("views3d.base.dock.empty"), "why"));
                return;
            }

            foreach (var f in docked)
            {
                // A fleet without a first unit object has nothing to describe and is skipped.
                if ((f["units"] as JArray)?.FirstOrDefault() is not JObject u)
                {
                    continue;
                }

                var wreck = (bool?)f["wreck"] == true;
                var name = wreck ? Tr.T("views3d.panel.fleetRepair.wreck", ("name", ShipName((string)u["defId"])))
                    : ShipName((string)u["defId"]);
                // The dock index is zero-based: dock 0 shows as slip 1. A missing index falls back
                // to -1, which shows the hangar.
                var dock = (int?)f["dock"] ?? -1;
                var where = dock >= 0 ? Tr.T("views3d.panel.dock", ("n", Tr.Num(dock + 1))) : Tr.T("views3d.panel.hangar");
                var hp = (double?)u["hp"] ?? 0;
                // maxHp defaults to 1 so the bar never gets a zero maximum.
                var max = (double?)u["maxHp"] ?? 1;
                var row = new VisualElement();
                row.AddToClassList("harbour-ship");
                if (wreck)
                {
                    row.AddToClassList("wreck");
                }

                row.Add(Ui.Row("head", Ui.Text(name, "name"), Ui.Text(Tr.T("views3d.base.dock.ship", ("where", where), ("hp", Tr.Num(Math.Round(hp))), ("max", Tr.Num(max))), "why")));
                row.Add(Ui.Bar(hp, max));
                // The prototype line appears only when a translation exists for this unit's defId.
                if (Tr.Has("views3d.base.proto." + u["defId"]))
                {
                    row.Add(Ui.Text(Tr.T("views3d.base.dock.proto", ("proto", Tr.T("views3d.base.proto." + u["defId"]))), "why"));
                }

                win.Add(row);
            }
        }

        /// <summary>
        /// The alliance headquarters and the free plots beside it.
        /// </summary>
        private void PlotInfo(string id)
        {
            // "siedziba" shows alliance headquarters details; every other id reaching here is
            // treated as a "dzialka" plot.
            if (id == "siedziba")
            {
                var win = Window.Open(Tr.T("views3d.base.building.siedziba"));
                if (data?["alliance"] is JObject a)
                {
                    win.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.hq.alliance"), "k"), Ui.Text((string)a["name"] + " [" + (string)a["tag"] + "]", "v")));
                    win.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.hq.level"), "k"), Ui.Text(Tr.T("views3d.base.hq.levelValue", ("n", Tr.Num((double?)a["hq"] ?? 0)), ("max", Tr.Num((double?)a["hqMax"] ?? 0))), "v")));
                    win.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.hq.materials"), "k"), Ui.Text(Tr.Num((double?)a["materials"] ?? 0), "v")));
                    // A headquarters at level 0 or below also shows the building-site note.
                    if (((double?)a["hq"] ?? 0) <= 0)
                    {
                        win.Add(Ui.Text(Tr.T("views3d.base.hq.site"), "why"));
                    }
                }
                else
                {
                    win.Add(Ui.Text(Tr.T("views3d.base.hq.none"), "why"));
                }

                // The label reflects membership when the window opens, but the action checks data
                // again at click time, so a poll in between changes what it opens.
                win.Add(Ui.Act(Tr.T(data?["alliance"] is JObject ? "views3d.base.hq.open" : "views3d.base.hq.join"),
                    () =>
                    {
                        if (data?["alliance"] is JObject)
                        {
                            AllianceWindow.OpenHq();
                        }
                        else
                        {
                            AllianceWindow.Open();
                        }

                        // Ui.Act takes a Task-returning action; this one finishes synchronously.
                        return System.Threading.Tasks.Task.CompletedTask;
                    }, null, "primary"));
                return;
            }

            // The plot number is the id's suffix after "dzialka", e.g. "dzialka3" gives "3".
            var seat = Window.Open(Tr.T("views3d.base.plot.name", ("n", id.Substring("dzialka".Length))));
            seat.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.plot.state"), "k"), Ui.Text(Tr.T("views3d.base.plot.free"), "v")));
            seat.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.plot.purpose"), "k"), Ui.Text(Tr.T("views3d.base.plot.future"), "v")));
            seat.Add(Ui.Text(Tr.T("views3d.base.plot.why"), "why"));
        }

        /// <summary>
        /// Collects (translation key, formatted value) pairs per building type, then renders each
        /// pair as a stat row.
        /// </summary>
        private VisualElement Stats(string id, int level)
        {
            string Rate(double perSecond) => Tr.T("views3d.panel.rate", ("rate", Fmt(perSecond)));
            string Mul(double mul) => Tr.T("views3d.panel.mul", ("n", mul.ToString("0.00", Tr.Culture)));
            string Damage(double damage) => Tr.Plural(damage, "views3d.panel.damage");
            var stats = new List<(string, string)>();
            var production = data["production"] as JObject;
            var next = data["productionNext"] as JObject;
            switch (id)
            {
                case "admiralicja":
                    stats.Add(("views3d.panel.baseLevel", Tr.Num(level)));
                    stats.Add(("views3d.panel.levelCap", Tr.Num((double?)data["levelCap"] ?? level)));
                    break;
                case "tartak":
                case "kamieniolom":
                    var key = id == "tartak" ? "wood" : "stone";
                    var rate = (double?)production?[key] ?? 0;
                    stats.Add((id == "tartak" ? "views3d.panel.prodWood" : "views3d.panel.prodStone", Rate(rate)));
                    // Uses the server's next-level rate when present, otherwise a linear estimate:
                    // rate 10 at level 2 gives 10 * 3 / 2 = 15. Level 0 gives 0, avoiding a
                    // division by zero.
                    stats.Add(("views3d.panel.nextLevel", Rate((double?)next?[key] ?? (level > 0 ? rate * (level + 1) / level : 0))));
                    break;
                case "stocznia":
                    // The first entry of the build queue is shown as the ship under construction.
                    var working = (data["queue"] as JArray)?.OfType<JObject>().FirstOrDefault();
                    // Without a server value, the time multiplier drops 0.05 per level: level 1
                    // gives 1.00 and level 5 gives 0.80.
                    stats.Add(("views3d.panel.shipTime", Mul((double?)data["shipyard"]?["speed"] ?? (1 - 0.05 * (level - 1)))));
                    stats.Add(("views3d.panel.building", working != null ? ShipName((string)working["defId"]) : Tr.T("views3d.panel.none")));
                    break;
                case "magazyn":
                    stats.Add(("views3d.panel.vaultWood", Fmt((double?)data["vault"]?["wood"] ?? 0)));
                    stats.Add(("views3d.panel.vaultStone", Fmt((double?)data["vault"]?["stone"] ?? 0)));
                    break;
                case "laboratorium":
                    var done = (data["research"]?["bonusLines"] as JArray)?.Select(l => (string)l).ToList()
                               ?? new List<string>();
                    stats.Add(("views3d.panel.research", done.Count > 0 ? string.Join(" · ", done) : Tr.T("views3d.panel.none")));
                    break;
                case "akademia":
                    var officers = (data["academy"]?["officers"] as JArray)?.OfType<JObject>().ToList()
                                   ?? new List<JObject>();
                    stats.Add(("views3d.panel.commanderMax", Tr.Num((double?)data["academy"]?["commanderCap"] ?? level)));
                    // Shows owned over total officers, e.g. 3 / 7.
                    stats.Add(("views3d.panel.roster", Tr.Num(officers.Count(c => (bool?)c["owned"] == true)) + " / " + Tr.Num(officers.Count)));
                    break;
                case "rafineria":
                    stats.Add(("views3d.panel.refine", Rate((double?)data["refinery"]?["perSecond"] ?? 0)));
                    stats.Add(("views3d.panel.nextLevel", Rate((double?)data["refinery"]?["next"] ?? 0)));
                    foreach (var raw in new[] { "coal", "oil", "gas" })
                    {
                        // Raw stocks are floored before display.
                        stats.Add(("views3d.panel.raw." + raw, Tr.Num(Math.Floor((double?)data["raw"]?[raw] ?? 0))));
                    }

                    break;
                default:
                    if (id.StartsWith("dok"))
                    {
                        // Ids here come from Listed as dok1, dok2, and so on, so the suffix
                        // parses. The number is made zero-based to match the fleets' dock field.
                        var slip = int.Parse(id.Substring(3)) - 1;
                        var ship = (data["fleets"] as JArray)?.OfType<JObject>().FirstOrDefault(f => (int?)f["dock"] == slip);
                        var unit = (ship?["units"] as JArray)?.OfType<JObject>().FirstOrDefault();
                        var flyer = data["flyerDock"] as JObject;
                        // The flyer counts only when it sits in this very slip.
                        if ((int?)flyer?["dock"] != slip)
                        {
                            flyer = null;
                        }

                        // Checked in order: an unbuilt slip shows a dash, then the flyer, then a
                        // ship's unit, and otherwise the slip is free. The flyer shows
                        // locationName when its location is a string, and the docked label
                        // otherwise.
                        var dock = level <= 0 ? "—"
                            : flyer != null
                                ? Tr.T("views3d.panel.dockShip.flyer", ("name", Tr.T("game.flyer.title")), ("n", Tr.Num((double?)flyer["tier"] ?? 1)),
                                    ("where", flyer["location"] is JValue && flyer["location"].Type == JTokenType.String ? (string)flyer["locationName"] : Tr.T("views3d.room.docked")))
                                : unit is JObject u
                                    ? Tr.T("views3d.panel.dockShip.value", ("name", (bool?)ship["wreck"] == true ? Tr.T("views3d.panel.fleetRepair.wreck", ("name", ShipName((string)u["defId"]))) : ShipName((string)u["defId"])), ("hp", Tr.Num(Math.Round((double?)u["hp"] ?? 0))), ("max", Tr.Num((double?)u["maxHp"] ?? 0)))
                                    : Tr.T("views3d.panel.dockShip.free");
                        stats.Add(("views3d.panel.dockShip", dock));
                        // The repair multiplier defaults to 1 when the station doesn't send one.
                        stats.Add(("views3d.panel.repair", Mul((double?)data["station"]?["repairMul"] ?? 1)));
                    }
                    else if (id.StartsWith("wieza"))
                    {
                        var mul = (double?)data["station"]?["towerMul"] ?? 1;
                        // The salvo is 300 * level * multiplier, rounded: level 3 with multiplier
                        // 1.1 gives 990 now and 1320 at the next level.
                        stats.Add(("views3d.panel.towerSalvo", Damage(Math.Round(300 * level * mul))));
                        stats.Add(("views3d.panel.nextLevel", Damage(Math.Round(300 * (level + 1) * mul))));
                        // The combined damage of all towers comes straight from the server.
                        stats.Add(("views3d.panel.towersSalvo", Damage((double?)data["station"]?["towerDamage"] ?? 0)));
                    }

                    break;
            }

            var col = new VisualElement();
            col.AddToClassList("stats");
            foreach (var (head, value) in stats)
            {
                col.Add(Ui.Row("stat", Ui.Text(Tr.T(head), "k"), Ui.Text(value, "v")));
            }

            return col;
        }

        /// <summary>
        /// The instant-upgrade buttons under a building: one level for gold,
        /// or several at once, picked with a slider, with the resources and
        /// gold each costs.
        /// </summary>
        private VisualElement Instant(string id, JObject b)
        {
            // Each step array holds wood, stone, gold and time at indexes 0 to 3. Entry i covers i
            // + 1 levels in total, as Choose shows by reading all[n - 1] for level + n.
            var view = new VisualElement();
            view.AddToClassList("instant");
            var all = (b["instant"] as JArray)?.OfType<JArray>().ToList() ?? new List<JArray>();
            if (all.Count == 0)
            {
                return view; // nothing to offer
            }

            // The steps whose time still fits in what is left of the
            // gold-time allowance.
            var goldTime = data["goldTime"] as JObject;
            // Without a goldTime object the limit is infinite, so every step fits.
            var steps = all.Where(s => Cost(s, 3) <= ((double?)goldTime?["left"] ?? double.PositiveInfinity)).ToList();
            // Gold is floored before any comparison with a price.
            var gold = Math.Floor((double?)data["gold"] ?? 0);
            var level = (int?)b["level"] ?? 0;
            // The button carries (levels, price) in userData and reads it at click time, so Choose
            // can retarget the multi-level button later. It disables itself on click, so a second
            // click can't send again before the rebuild.
            Button Button(string text, double price, bool ok, int levels)
            {
                var b = new Button
                {
                    text = text + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(price))),
                    userData = (levels, price),
                };
                b.clicked += () =>
                {
                    b.SetEnabled(false);
                    var (n, p) = ((int, double))b.userData;
                    InstantUpgrade(id, n, p);
                };
                b.AddToClassList("gold");
                b.SetEnabled(ok);
                return b;
            }

            // The one-level price is all[0]'s gold. The button is enabled only if at least one
            // step fits the time allowance and the gold covers that price.
            var row = Ui.Row("instant-acts", Button(Tr.T("views3d.panel.instant"), Cost(all[0], 2), steps.Count > 0 && gold >= Cost(all[0], 2), 1));
            var hint = Ui.Text("", "why");
            // k stays 0 when fewer than two steps fit, meaning no multi-level picker is shown.
            var k = 0;
            if (steps.Count >= 2)
            {
                // The pick is clamped to the range 2 to steps.Count, defaulting to 2. A remembered
                // 6 with only 4 fitting steps becomes 4.
                k = Math.Max(2, Math.Min(steps.Count, instantChoice.TryGetValue(id, out var pick) ? pick : 2));
                var target = Ui.Text("", "instant-target");
                var cost = Ui.Row("instant-cost");
                // Created disabled with a placeholder; Choose fills in the real text, price and
                // enabled state.
                var multi = Button("", 0, false, k);

                // Reads the cumulative step for n levels and updates the target text, the resource
                // costs, the button's label, payload and enabled state, and the gold hint
                // together.
                void Choose(int n)
                {
                    var step = all[n - 1];
                    target.text = Tr.T("views3d.panel.instantTarget", ("from", Tr.Num(level)), ("to", Tr.Num(level + n)));
                    cost.Clear();
                    cost.Add(Ui.Row("res", Ui.Icon("drewno", 14), Ui.Text(Tr.Num(Cost(step, 0)))));
                    cost.Add(Ui.Row("res", Ui.Icon("kamien", 14), Ui.Text(Tr.Num(Cost(step, 1)))));
                    multi.text = Tr.T("views3d.panel.instantMulti", ("n", Tr.Num(n))) + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(Cost(step, 2))));
                    multi.userData = (n, Cost(step, 2));
                    multi.SetEnabled(gold >= Cost(step, 2));
                    hint.text = GoldHint(steps, n, gold);
                }

                view.Add(Ui.Row("instant-head", Ui.Text(Tr.T("views3d.panel.instantLevels"), "why"), target));
                // The slider appears only with more than two fitting steps; with exactly two, the
                // fixed 2-level button is shown alone.
                if (steps.Count > 2)
                {
                    // Holding the slider holds the panel, so the poll does
                    // not rebuild it in the middle of a drag.
                    var range = new SliderInt(2, steps.Count, SliderDirection.Horizontal) { value = k };
                    range.AddToClassList("instant-range");
                    range.RegisterValueChangedCallback(e =>
                    {
                        instantChoice[id] = e.newValue;
                        Choose(e.newValue);
                    });
                    // Both handlers run in the trickle-down phase, before the slider's own
                    // handlers receive the events.
                    range.RegisterCallback<PointerDownEvent>(_ => heldAt = Ui.Now, TrickleDown.TrickleDown);
                    range.RegisterCallback<PointerUpEvent>(_ => Release(), TrickleDown.TrickleDown);
                    // Also covers the pointer being released elsewhere. Release returns early when
                    // the hold is already cleared, so both events can fire safely.
                    range.RegisterCallback<PointerCaptureOutEvent>(_ => Release());
                    view.Add(range);
                }

                view.Add(cost);
                row.Add(multi);
                // Applies the initial pick so the texts and button are filled before the first
                // drag.
                Choose(k);
            }

            view.Add(row);
            if (steps.Count == 0)
            {
                // When no step fits, the hint compares the time needed with what is left; the
                // limit defaults to 60 for display.
                hint.text = Tr.T("views3d.goldTime.over", ("need", Tr.Num(Cost(all[0], 3))), ("left", Tr.Num((double?)goldTime?["left"] ?? 0)), ("limit", Tr.Num((double?)goldTime?["limit"] ?? 60)));
            }
            else if (k == 0)
            {
                // With only one fitting step there is no picked step, so the hint checks the first
                // step only.
                hint.text = GoldHint(steps, 0, gold);
            }

            view.Add(hint);

            // The allowance line appears only when the server sends goldTime.
            if (goldTime != null)
            {
                view.Add(Ui.Text(Tr.T("views3d.goldTime.left", ("left", Tr.Num((double?)goldTime["left"] ?? 0)), ("limit", Tr.Num((double?)goldTime["limit"] ?? 0))), "why"));
            }

            return view;
        }

        /// <summary>
        /// A missing index or a null value counts as 0.
        /// </summary>
        private double Cost(JArray s, int i) => s.Count > i ? (double?)s[i] ?? 0 : 0;

        /// <summary>
        /// How much gold is missing for the first step, or for the picked one;
        /// empty when both can be paid.
        /// </summary>
        private static string GoldHint(List<JArray> steps, int n, double gold)
        {
            // Checks the first step, then the picked one, and reports only the shortfall. With
            // gold 40 and a first step of 50, it reports 10. With gold 60, a first step of 50 and
            // a picked third step of 90, it reports 30. n = 0 skips the picked check.
            double Gold(JArray s) => s.Count > 2 ? (double?)s[2] ?? 0 : 0;
            var deficit = steps.Count == 0 ? 0
                : gold < Gold(steps[0]) ? Gold(steps[0])
                : n > 0 && gold < Gold(steps[n - 1]) ? Gold(steps[n - 1])
                : 0;
            return deficit > 0 ? Tr.T("views3d.speedup.noGold", ("n", Tr.Num(deficit - gold))) : "";
        }

        private async System.Threading.Tasks.Task InstantUpgrade(string id, int levels, double maxGold)
        {
            // The remembered pick is dropped, so the rebuilt slider starts at 2 again.
            instantChoice.Remove(id);
            string failed = null;
            try
            {
                // maxGold is the price the player saw on the button.
                await Api.Post("/api/base/instant-upgrade", new { id, levels, maxGold });
            }
            catch (ApiException ex)
            {
                failed = ex.Message;
            }

            // Refreshes even after a failure, so the rows reflect the server's current state.
            await Refresh();
            if (failed != null)
            {
                // Set after Refresh, because a successful Refresh clears the error label and would
                // wipe the message.
                error.text = failed;
            }
        }

        /// <summary>
        /// Lets go of the slider hold and rebuilds the panel; called on
        /// pointer-up and when the slider loses the pointer.
        /// </summary>
        private void Release()
        {
            // Returns early if Render already ended the hold or another release ran first.
            if (heldAt == 0)
            {
                return;
            }

            heldAt = 0;
            Render();
        }

        /// <summary>
        /// Looks the unit up in the shipyard's unit list by id, falling back to the defId itself
        /// when no name is found.
        /// </summary>
        private string ShipName(string defId) =>
            (string)(data["shipyard"]?["units"] as JArray)?.OfType<JObject>().FirstOrDefault(u => (string)u["id"] == defId)?["name"] ?? defId;

        /// <summary>
        /// A multiplier or rate: two decimals, without trailing zeros.
        /// </summary>
        private static string Fmt(double n)
        {
            // Rounds to two places, then drops unneeded decimals: 2.0 shows 0 decimals, 1.5 shows
            // 1, and 1.25 shows 2.
            var v = Math.Round(n, 2);
            return Tr.Num(v, v % 1 == 0 ? 0 : (Math.Round(v * 10) == v * 10 ? 1 : 2));
        }

        private void Select(string id)
        {
            // Headquarters and plot ids open their own windows and leave the current selection
            // unchanged.
            if (id != null && (id == "siedziba" || id.StartsWith("dzialka")))
            {
                PlotInfo(id);
                return;
            }

            if (id == "dok")
            {
                // No building has that id; it opens the harbour's ships.
                Harbour();
                return;
            }

            // Reselecting the same building keeps the scroll position.
            if (id != selected)
            {
                // A new building opens at its top, not where the last one was
                // left.
                if (list is ScrollView s)
                {
                    // Render saves and restores the offset, so resetting it here makes the rebuilt
                    // panel start at the top.
                    s.scrollOffset = Vector2.zero;
                }
            }

            selected = id;
            // Highlights only the tag of the new selection; null clears all highlights.
            foreach (var (key, label) in tags)
            {
                label.EnableInClassList("selected", key == id);
            }

            // Errors from the previous building don't carry over to the new one.
            error.text = "";
            if (data != null)
            {
                Render();
            }
            else
            {
                // Before the first successful fetch there is nothing to render, so the panel stays
                // closed.
                panel.style.display = DisplayStyle.None;
            }
        }

        private JObject DockedFleet(string id)
        {
            // Ids like "dok2" map to the fleet in dock 1. A non-numeric suffix returns null, and
            // so does a missing payload.
            if (!int.TryParse(id.Substring(3), out var n))
            {
                return null;
            }

            return (data?["fleets"] as JArray)?.OfType<JObject>().FirstOrDefault(f => (int?)f["dock"] == n - 1);
        }
        private void Tag(string id, string name, int level, long finishAt, bool ready)
        {
            // A tag is created on first use and kept in the tags map, then reused on every later
            // render.
            if (!tags.TryGetValue(id, out var tag))
            {
                tag = new Label { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("tag");
                labels.Add(tag);
                tags[id] = tag;
            }

            // A running upgrade or a built level shows the level; otherwise the tag offers to
            // build.
            tag.text = level > 0 || finishAt > 0 ? name + " · " + Tr.T("unity.level", ("n", level)) : name + " · " + Tr.T("views3d.panel.build");
            // The (name, finishAt) pair is what Tick counts down; an idle tag has null.
            tag.userData = finishAt > 0 ? (name, finishAt) : null;
            tag.EnableInClassList("busy", finishAt > 0);
            tag.EnableInClassList("ready", finishAt <= 0 && ready);
            // An unbuilt, idle building whose upgrade is not available gets no tag at all.
            tag.style.display = level > 0 || finishAt > 0 || ready ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// The overlay follows the buildings — it labels the model, so it
        /// only shows when the model is on the screen.
        /// </summary>
        private void PlaceTags()
        {
            // Runs every frame and does nothing until a main camera and the screen's panel exist.
            var camera = Camera.main;
            var panel = screen.panel;
            if (camera == null || panel == null)
            {
                return;
            }

            var scene = App.I.Scene3D;
            foreach (var (id, tag) in tags)
            {
                // A building with no anchor in the current scene hides its tag.
                if (!scene.ActiveAnchors.TryGetValue(id, out var anchor))
                {
                    tag.style.visibility = Visibility.Hidden;
                    continue;
                }

                // The tag sits above the anchor by the scene's lift.
                var point = camera.WorldToScreenPoint(anchor + Vector3.up * scene.TagLift);
                // The point must be in front of the camera. Outside, the scene decides which slots
                // show; inside, only the selected building, busy ones, or those nearer than 170
                // units show.
                var shown = point.z > 0 && (scene.IsExterior
                    ? scene.SlotShown(id) // outside, only the slots the scene shows
                    : (id == selected || point.z < 170f || tag.ClassListContains("busy")));

                // A hidden tag keeps its last position; only shown ones move.
                tag.style.visibility = shown ? Visibility.Visible : Visibility.Hidden;
                if (!shown)
                {
                    continue;
                }

                // UITK paints in panel space, which isn't the window's pixels
                // — and the docked editor shifts the panel's origin as well.
                var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(point.x, Screen.height - point.y));
                tag.style.left = p.x;
                tag.style.top = p.y;
            }

            // The speech bubble over the crew inside the hull.
            var people = scene.People;
            // The bubble shows only in the interior view, when the crew reports one along with its
            // position and opacity.
            if (!scene.IsExterior && people != null && people.Bubble(out var at, out var alpha))
            {
                var point = camera.WorldToScreenPoint(at);
                if (point.z > 0)
                {
                    var p = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(point.x, Screen.height - point.y));
                    bubble.style.left = p.x;
                    bubble.style.top = p.y;
                    bubble.style.opacity = alpha;
                    bubbleTitle.text = people.BubbleTitle;
                    bubbleText.text = people.BubbleText;
                    bubble.style.display = DisplayStyle.Flex;
                    // Returns early so the hide below doesn't undo the bubble that was just shown.
                    return;
                }
            }

            bubble.style.display = DisplayStyle.None;
        }

        private async System.Threading.Tasks.Task Upgrade(string id)
        {
            try
            {
                // Only a successful post triggers a reload; a failure just shows its message.
                await Api.Post("/api/base/upgrade", new { id });
                await Refresh();
            }
            catch (ApiException ex)
            {
                error.text = ex.Message;
            }
        }

        /// <summary>
        /// Counts down the running upgrades on the rows and the tags.
        /// </summary>
        private void Tick()
        {
            // finishAt is compared in Unix milliseconds and the gap is divided by 1000 to get
            // seconds.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var ended = false;
            list?.Query<Label>("eta").ForEach(eta =>
            {
                var s = ((long)eta.userData - now) / 1000.0;
                if (s <= 0)
                {
                    ended = true;
                }

                // An overdue upgrade shows 0:00 instead of a negative time.
                eta.text = Tr.T("unity.upgrading", ("time", Duration(Math.Max(0, s))));
            });
            foreach (var tag in tags.Values)
            {
                // Only tags carrying a (string, long) pair are counting down; idle tags hold null
                // and are skipped.
                if (tag.userData is ITuple { Length: 2 } t
                    && t[0] is string name
                    && t[1] is long end)
                {
                    if (end <= now)
                    {
                        // An upgrade has finished; the base is reloaded below.
                        ended = true;
                    }

                    tag.text = name + " · " + Tr.T("unity.upgrading", ("time", Duration(Math.Max(0, (end - now) / 1000.0))));
                }
            }

            // However many upgrades ended, one Refresh is started per tick.
            if (ended)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Rounds up to whole seconds, then uses H:MM:SS at an hour or more and M:SS below that.
        /// 3725.2 becomes 3726 and shows "1:02:06"; 59.1 becomes 60 and shows "1:00".
        /// </summary>
        public static string Duration(double seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return t.TotalHours >= 1
                ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
                : $"{t.Minutes}:{t.Seconds:00}";
        }
    }
}
