using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// The ship you are flying, made whole: its room, its crew, its upgrades and its hull, in
    /// one place instead of four.
    /// </summary>
    public class ShipWindow
    {
        ScrollView body;
        string fleetId;
        string message, loadError;
        string shown;
        string highlighted;
        JObject data, units;
        bool loading;
        long freeAt;
        bool embedded;
        Action<JObject> changed;

        public static void Open(string fleetId)
        {
            new ShipWindow { fleetId = fleetId }.Show();
        }

        public static ShipWindow Embed(ScrollView into, string fleetId, Action<JObject> changed)
        {
            var window = new ShipWindow { fleetId = fleetId, body = into, embedded = true, changed = changed };
            // The one-second tick is scheduled on the host's ScrollView, so its lifetime follows
            // that element rather than a window this class opens.
            into.schedule.Execute(window.Tick).Every(1000);
            window.Load();
            return window;
        }

        void Show()
        {
            body = Window.Open(Tr.T("views3d.refit.title"));
            body.schedule.Execute(Tick).Every(1000);
            Load();
        }

        /// <summary>
        /// Point at one modification. The card keeps the active marker and wins the scroll;
        /// the rest of the ship stays where it is.
        /// </summary>
        public void Highlight(string moduleId)
        {
            highlighted = moduleId;
            VisualElement target = null;
            body.Query<VisualElement>(null, "card").ForEach(card =>
            {
                // This matches the "mod-" name each module card gets in Modules. An id with no
                // card clears every highlight and leaves the scroll where it is.
                var on = card.name == "mod-" + moduleId;
                card.EnableInClassList("highlight", on);
                if (on) target = card;
            });
            if (target != null) body.ScrollTo(target);
        }

        async Task Load()
        {
            loading = true;
            try
            {
                // Unit definitions are fetched once; the ship itself comes from /api/base.
                if (units == null) units = await Ui.Units();
                data = await Api.Get("/api/base");
                // A load that works again clears its own earlier failure, not an action's message.
                if (message == loadError) message = null;
                loadError = null;
            }
            catch (ApiException e)
            {
                message = loadError = e.Message;
            }
            finally
            {
                loading = false;
            }
            // Render runs even after a failed fetch, so the error message shows above whatever
            // data was last loaded.
            Render();
            try
            {
                if (data != null) changed?.Invoke(data);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        async Task Do(string path, object payload)
        {
            try
            {
                var r = await Api.Post(path, payload);
                message = (string)r["text"];
            }
            catch (ApiException e)
            {
                message = e.Message;
            }
            // Reload after success or failure alike, so the panel reflects what the server
            // actually did and the message is shown with it.
            await Load();
        }

        JObject Fleet
        {
            get
            {
                var fleets = data?["fleets"] as JArray;
                return fleets?.OfType<JObject>().FirstOrDefault(f => (string)f["id"] == fleetId);
            }
        }

        /// <summary>
        /// What this unit is called: the units table's name for the first unit's register id,
        /// else the register id itself.
        /// </summary>
        public static string ShipName(JObject units, JObject fleet)
        {
            // An empty units list gives "?". That is also used as the name when the units table
            // has no entry for it.
            var defId = (string)((fleet?["units"] as JArray)?.FirstOrDefault() as JObject)?["defId"] ?? "?";
            return (string)units?[defId]?["name"] ?? defId;
        }

        public static string Where(JObject fleet)
        {
            // A travelling ship with no target name falls through to the home and location checks
            // below.
            if ((string)fleet["state"] == "travelling" && fleet["travelToName"] != null)
                return "→ " + (string)fleet["travelToName"];
            // A missing atHome counts as away, which shows the location name or an empty string.
            if ((bool?)fleet["atHome"] != true) return (string)fleet["locationName"] ?? "";
            var dock = (int?)fleet["dock"] ?? -1;
            // Dock indices start at zero but are shown from one. A negative value means the ship
            // sits in the hangar.
            return dock >= 0 ? Tr.T("views3d.panel.dock", ("n", Tr.Num(dock + 1))) : Tr.T("views3d.panel.hangar");
        }

        void Render()
        {
            var fleet = Fleet;
            var ship = (data?["academy"]?["ships"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["id"] == fleetId);
            // The key covers everything this panel draws from, including the message and the
            // language, so a Tick or reload that brings nothing new leaves the panel untouched.
            // Time is not in the key, so a countdown crossing into the free window needs the
            // forced repaint in Tick.
            var key = JsonConvert.SerializeObject(new[] { fleet, ship, data?["academy"]?["crewSlots"], message, Api.Lang });
            if (key == shown) return;
            shown = key;
            body.Clear();
            // Cleared before drawing so WatchFree only collects finish times still on screen.
            // Otherwise a finished job's wake time would keep triggering repaints.
            freeAt = 0;

            if (message != null) body.Add(Ui.Text(message, "notice"));

            if (fleet == null)
            {
                if (data != null) body.Add(Ui.Text(Tr.T("views3d.refit.noShip"), "why"));
                return;
            }

            var unit = (fleet["units"] as JArray)?.FirstOrDefault() as JObject;
            var upgrade = fleet["upgrade"] as JObject;
            var refit = fleet["refit"] as JObject;

            // From the base sheet the walk is one tap away. From here - already in the flight
            // view, already inside the ship - it would be a round trip for nothing.
            if (!embedded && refit != null)
                body.Add(new Button(() => { Window.Close(); App.I.ShowRefit(fleetId); })
                    { text = Tr.T("unity.view3d") });

            body.Add(Ui.Text(Tr.T("views3d.refit.title.named", ("name", ShipName(units, fleet))), "section"));
            body.Add(Ui.Text(Where(fleet), "why"));

            // Wrecked, there is nothing to refit until the hull is raised. Nothing below is wrong,
            // but everything in it is a promise the server will refuse to keep.
            if ((bool?)fleet["wreck"] == true)
            {
                body.Add(Ui.Text(Tr.T("views3d.room.ship.wreck.hint"), "notice"));
                return;
            }

            var grid = new VisualElement();
            grid.AddToClassList("ship-stats");
            // Level, shield and attack come only from the upgrade block. Hull points are always
            // shown, with no arrow when there is no next value.
            if (upgrade != null) grid.Add(Stat(Tr.T("views3d.panel.shipUpgrade.level"), Tr.Num((double?)upgrade["level"] ?? 1), null));
            grid.Add(Stat(Tr.T("views3d.panel.shipUpgrade.maxHp"), Tr.Num((double?)unit?["maxHp"] ?? 0), (double?)upgrade?["next"]?["maxHp"]));
            if (upgrade != null)
            {
                grid.Add(Stat(Tr.T("views3d.panel.shipUpgrade.maxShield"), Tr.Num((double?)unit?["maxShield"] ?? 0), (double?)upgrade["next"]?["maxShield"]));
                grid.Add(Stat(Tr.T("views3d.panel.shipUpgrade.attack"), Tr.Num((double?)upgrade["attack"] ?? 0), (double?)upgrade["next"]?["attack"]));
            }
            if (refit != null)
                grid.Add(Stat(Tr.T("views3d.panel.shipUpgrade.armor"), Tr.T("views3d.panel.percent", ("n", Tr.Num(Math.Round(((double?)refit["armor"] ?? 0) * 100)))), null));
            body.Add(grid);

            var tierUp = upgrade?["tierUp"] as JObject;
            if (tierUp != null) Tier(upgrade, tierUp);
            if (refit != null) Modules(refit);
            Crew(fleet, ship);
            if (upgrade != null) Xp(upgrade);
        }

        static VisualElement Stat(string key, string now, double? next)
        {
            return Ui.Row("stat",
                Ui.Text(key, "k"),
                Ui.Text(next.HasValue ? now + " → " + Tr.Num(next.Value) : now, "v"));
        }

        void Tier(JObject up, JObject tierUp)
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.tier"), "section"));
            body.Add(Ui.Row("progress",
                Ui.Text(Tr.T("views3d.panel.tier") + " " + Tr.T("views3d.panel.tier.of", ("tier", Tr.Num((double?)up["tier"] ?? 1)), ("max", Tr.Num((double?)up["maxTier"] ?? 1))), null),
                Ui.Text(Tr.T("views3d.panel.shipUpgrade.level") + " " + Tr.T("views3d.panel.shipUpgrade.levelOf",
                    ("level", Tr.Num((double?)up["level"] ?? 1)), ("max", Tr.Num((double?)up["tierMaxLevel"] ?? 1))), null)));

            var prog = tierUp["inProgress"] as JObject;
            if (prog != null)
            {
                var at = (long?)prog["finishAt"] ?? 0;
                var row = Ui.Row("progress",
                    Ui.Text(Tr.T("views3d.panel.tierUp.doing", ("tier", Tr.Num(((double?)up["tier"] ?? 1) + 1))), null),
                    Ui.Eta(at));
                // Within five minutes of the finish the free button is offered at once. Further
                // out, only a wake time is recorded, and Tick repaints when it arrives.
                if (Ui.Left(at) <= Ui.FreeFinishSeconds) row.Add(Ui.Act(Tr.T("views3d.panel.finishFree"), () => Do("/api/base/finish-free", new { kind = "shipTier" }), null, "sp-free"));
                else WatchFree(at);
                body.Add(row);
                return;
            }
            body.Add(Ui.Text(Ui.Cost(tierUp["cost"]) + " · " + BaseView.Duration((double?)tierUp["seconds"] ?? 0), "why"));
            body.Add(Ui.Act(Tr.T("views3d.panel.tierUp"), () => Do("/api/base/ship-tier", new { fleetId }), tierUp["canRaise"], "primary"));
        }

        void Crew(JObject fleet, JObject crew)
        {
            // A ship with no academy entry gets no crew section.
            if (crew == null) return;
            body.Add(Ui.Text(Tr.T("views3d.room.crew"), "section"));

            // Those standing and those below deck both count against the academy's seats plus
            // this ship's own below-deck slots.
            var standing = (crew["crew"] as JArray)?.Count ?? 0;
            var seated = (crew["below"] as JArray)?.Count ?? 0;
            // With no seat count from the academy, 3 is assumed. This ship's below-deck slots are
            // added on top.
            var total = ((int?)data["academy"]?["crewSlots"] ?? 3)
                + ((int?)crew["belowSlots"] ?? 0);
            // Crew can only be moved when the ship reports itself docked and also holds a real
            // dock index. A missing dock reads as -1.
            var docked = (bool?)crew["docked"] == true && ((int?)fleet["dock"] ?? -1) >= 0;

            body.Add(Ui.Text(Tr.T("views3d.room.crew.seats",
                ("n", Tr.Num(standing + seated)), ("total", Tr.Num(total)), ("power", Tr.Num((double?)crew["power"] ?? 0))), "desc"));

            // Away from the bay the academy lets you look but not move anyone. Say why, rather
            // than leaving the button greyed out with no explanation.
            var away = (string)fleet["state"] == "travelling" ? "views3d.room.crew.travelling" : "views3d.room.crew.notDocked";
            body.Add(Ui.Act(Tr.T("views3d.room.crew.open"), () => { AcademyWindow.OpenCrew((string)fleet["id"]); return Task.CompletedTask; },
                             docked ? null : JObject.FromObject(new { ok = false, reason = Tr.T(away) })));
        }

        void Xp(JObject up)
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.xp"), "section"));
            // A missing or JSON-null xpToNext means the level is capped for this tier. The bar is
            // then drawn full at 1 of 1.
            var capped = up["xpToNext"] == null || up["xpToNext"].Type == JTokenType.Null;
            var cur = (double?)up["xp"] ?? 0;
            var fromLevel = (double?)up["xpThisLevel"] ?? 0;
            var toLevel = (double?)up["xpNextLevel"] ?? 0;
            // Clamped at zero so stale xp below the level floor never shows a negative count.
            var gained = Math.Max(0, cur - fromLevel);
            var span = capped ? 0 : toLevel - fromLevel;

            body.Add(Ui.Text(capped
                ? Tr.T("views3d.panel.xp.capped")
                : Tr.T("views3d.panel.xp.of", ("xp", Tr.Num(gained)), ("next", Tr.Num(span))), "desc"));
            // The maximum of 1 keeps the bar from dividing by a zero span when both level bounds
            // are missing.
            body.Add(Ui.Bar(capped ? 1 : gained, capped ? 1 : Math.Max(1, span)));

            if (capped)
                body.Add(Ui.Text(Tr.T("views3d.panel.xp.tierBlocked", ("tier", Tr.Num(((double?)up["tier"] ?? 1) + 1))), "why"));
        }

        // ── Interior modules ──────────────────────────────────────────────────

        void Modules(JObject refit)
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.refit.heading"), "section"));
            var active = refit["inProgress"] as JObject;
            // The tier's level cap takes precedence over the module's absolute maximum. If neither
            // is present, the cap shows as 1.
            var cap = (double?)refit["tierMaxLevel"] ?? (double?)refit["maxLevel"] ?? 1;
            var cards = Ui.Row("cards");
            foreach (var m in (refit["modules"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var id = (string)m["id"];
                var lvl = (int?)m["level"] ?? 0;
                var card = new VisualElement { name = "mod-" + id };
                card.AddToClassList("card");
                // The highlight lets a walk be drawn on without touching the server or the numbers.
                card.EnableInClassList("highlight", id == highlighted);
                card.Add(Ui.Text((string)m["name"], "name"));
                card.Add(Ui.Text(Tr.T("views3d.refit.slotLevel") + ": " + (lvl > 0 ? Tr.T("views3d.panel.refit.level", ("level", Tr.Num(lvl))) : Tr.T("views3d.panel.refit.factory")) + " / " + Tr.Num(cap), "sub"));
                if (!string.IsNullOrEmpty((string)m["effect"])) card.Add(Ui.Text(Tr.T("views3d.refit.nowGives") + ": " + (string)m["effect"], "sub"));
                card.Add(Ui.Text((string)m["desc"] ?? "", "desc"));
                if (active != null && (string)active["moduleId"] == id)
                {
                    card.AddToClassList("active");
                    var at = (long?)active["finishAt"] ?? 0;
                    card.Add(Ui.Row("progress", Ui.Text(Tr.T("views3d.panel.refit.doing", ("level", Tr.Num(lvl + 1))), null), Ui.Eta(at)));
                    // Same rule as the tier raise. Only the module currently being worked on
                    // carries a countdown.
                    if (Ui.Left(at) <= Ui.FreeFinishSeconds) card.Add(Ui.Act(Tr.T("views3d.panel.finishFree"), () => Do("/api/base/finish-free", new { kind = "shipRefit" }), null, "sp-free"));
                    else WatchFree(at);
                }
                else
                {
                    var next = (string)m["nextEffect"];
                    card.Add(Ui.Text(string.IsNullOrEmpty(next) ? Tr.T("views3d.panel.refit.max") : Tr.T("views3d.panel.refit.next", ("text", next)), "ok"));
                    // An empty nextEffect means the module is at its cap, so no cost or upgrade
                    // button is offered.
                    if (!string.IsNullOrEmpty(next))
                    {
                        card.Add(Ui.Text(Ui.Cost(m["cost"]) + " · " + BaseView.Duration((double?)m["seconds"] ?? 0), "cost"));
                        card.Add(Ui.Act(Tr.T("views3d.panel.refit.do"), () => Do("/api/base/ship-module", new { fleetId, moduleId = id }), m["canUpgrade"], "primary"));
                    }
                }
                cards.Add(card);
            }
            body.Add(cards);
        }

        void WatchFree(long finishAt)
        {
            // The wake time sits 300000 before the finish, the same five minutes the free button
            // waits for. For example, a finish at 1,000,000 wakes at 700,000.
            var wake = finishAt - 300000;
            // Zero means nothing is being watched. With a tier raise and a module refit both
            // running, the earlier wake wins, and the repaint it causes collects the later one
            // again.
            freeAt = freeAt == 0 ? wake : Math.Min(freeAt, wake);
        }

        /// <summary>
        /// Second by second so a build ends on the reader's clock. A window open on a ship being
        /// tiered would otherwise stay frozen on "…" with the server long happy.
        /// </summary>
        void Tick()
        {
            // A null panel means the ScrollView is no longer attached, so the schedule keeps
            // firing but has nothing to draw. Before the first fetch there is no data to count
            // against.
            if (body.panel == null || data == null) return;
            // Let the sheet refetch so the finished work turns into its finished row; repainting a
            // countdown is no use once the thing it counts down to has happened.
            if (Ui.TickEtas(body) && !loading) { Load(); return; }
            // Clearing shown bypasses the unchanged-key check. The free button then appears once
            // the five-minute window opens, even though the data has not changed.
            if (freeAt > 0 && Ui.Now >= freeAt) { shown = null; Render(); }
        }
    }
}
