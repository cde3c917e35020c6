/*
 * Shows the base's shipyard, docks and ship repairs in one window, built from the JSON the server
 * returns for the base. Show opens the window, starts a one-second Tick and calls Load. Load
 * fetches the unit definitions and the base data, then calls Render, which clears the body and
 * redraws everything from the fields data, units, notice and error. Render draws the queue head,
 * then Repairs (which calls Ships first), then the build cards. Each button goes through Do, which
 * posts, keeps the result messages and reloads. Tick either reloads or redraws so that timers and
 * the free-finish button stay current.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // The Yard window: the ships that can be built, with cost, parts gate and
    // what each one can do; the ships and the flyer in the docks, which can be
    // moved between docks; and the repair of damaged ships.
    public class YardWindow
    {
        /// <summary>
        /// Each call makes a new instance with its own loaded data and messages.
        /// </summary>
        public static void Open() => new YardWindow().Show();

        /// <summary>
        /// Scroll view returned by Window.Open; Render empties it and rebuilds it on every pass.
        /// </summary>
        ScrollView body;
        /// <summary>
        /// data is the /api/base response; units maps a unit id to its definition, used for stats
        /// and as a last name source.
        /// </summary>
        JObject data, units;
        /// <summary>
        /// error can come from an action or from a load; loadError remembers the load message so
        /// Load can clear only that one.
        /// </summary>
        string notice, error, loadError;
        /// <summary>
        /// Set by Repairs when the free-finish button is drawn; while true, Tick does not call
        /// CheckDone.
        /// </summary>
        bool freeShown;

        void Show()
        {
            body = Window.Open(Tr.T("common.nav.shipyard"));
            // Tick runs through the panel scheduler every 1000 ms.
            body.schedule.Execute(Tick).Every(1000);
            Load();
        }

        /// <summary>
        /// Unit definitions are fetched before the base data. On ApiException the old data stays,
        /// so Render still draws the last good state beneath the error. Render runs in both cases.
        /// </summary>
        async Task Load()
        {
            try
            {
                units = await Ui.Units();
                data = await Api.Get("/api/base");
                // A load that works again clears its own earlier failure, not an action's error.
                if (error == loadError) error = null;
                loadError = null;
            }
            catch (ApiException ex) { error = loadError = ex.Message; }
            Render();
        }

        /// <summary>
        /// notice and error are both overwritten with what Ui.Call returns. The reload that follows
        /// makes the window show the server's state after the action.
        /// </summary>
        async Task Do(string path, object payload)
        {
            (notice, error) = await Ui.Call(() => Api.Post(path, payload));
            await Load();
        }

        /// <summary>
        /// Name lookup order: shipyard units, then the flyer, then the unit definitions, then the
        /// raw id, and "—" when the id is null and nothing matched.
        /// </summary>
        string ShipName(string defId)
        {
            return (string)(data["shipyard"]?["units"] as JArray)
                       ?.FirstOrDefault(u => (string)u["id"] == defId)?["name"]
                   ?? (data["shipyard"]?["flyer"] is JObject f && defId == (string)f["id"]
                         ? (string)f["name"] : null)
                   ?? (string)units?[defId ?? ""]?["name"] ?? defId ?? "—";
        }

        void Render()
        {
            // The offset is saved before Clear so the rebuild does not jump back to the top.
            var scroll = body.scrollOffset;
            body.Clear();
            if (error != null) body.Add(Ui.Text(error, "error"));
            if (notice != null) body.Add(Ui.Text(notice, "notice"));
            // Messages are shown even before any data has loaded.
            if (data == null) return;

            var sy = data["shipyard"] as JObject ?? new JObject();
            // A missing stocznia building or level counts as level 0.
            int shipyard = (int?)data["buildings"]?["stocznia"]?["level"] ?? 0;
            body.Add(Ui.Row("chips",
                Ui.Chip(Tr.T("game.building.stocznia") + " " +
                        Tr.T("game.level.short", ("n", Tr.Num(shipyard)))),
                Ui.Chip(Tr.T("game.yard.buildTime",
                    ("factor", Tr.Num(Math.Round((double?)sy["speed"] ?? 1, 2))))) ));

            var job = data["queue"] as JArray ?? new JArray();
            // Only the first queue entry is shown.
            if (job.FirstOrDefault() is JObject q)
                body.Add(Ui.Row("progress",
                    Ui.Text(Tr.T("game.yard.building", ("ship", ShipName((string)q["defId"]))), null),
                    Ui.Eta((long)q["finishAt"])));
            // The ship list and repair section land between the queue row and the build cards.
            Repairs();

            if (sy["partsSources"] is JObject src)
                body.Add(Ui.Text(Tr.T("game.yard.partsHow",
                    ("chance", Ui.Percent((double?)src["hostileChance"] ?? 0)),
                    ("n", Tr.Num((double?)src["bossParts"] ?? 0))), "why"));

            var cards = Ui.Row("cards");
            // Entries that are not objects are skipped.
            foreach (var u in sy["units"] as JArray ?? new JArray())
                if (u is JObject ship) cards.Add(ShipCard(ship));
            if (sy["flyer"] is JObject f) cards.Add(FlyerCard(f));
            body.Add(cards);
            body.scrollOffset = scroll;
        }

        VisualElement ShipCard(JObject u)
        {
            var card = new VisualElement();
            card.AddToClassList("card");
            var parts = u["parts"] as JObject;
            // A card is locked only when parts are needed (need > 0) and unlocked is not true; a
            // missing need compares as false, so such a ship is never locked.
            if ((int?)parts?["need"] > 0 && (bool?)parts["unlocked"] != true) card.AddToClassList("locked");
            card.Add(Ui.Text((string)u["name"], "name"));
            string cls = (string)u["cls"];
            card.Add(Ui.Text(Tr.T("game.yard.class",
                ("cls", Tr.Has("game.class." + cls) ? Tr.T("game.class." + cls) : cls)), "sub"));
            Parts(card, parts);
            var ability = u["ability"] as JObject;
            card.Add(Ui.Text((string)ability?["name"] + " — " + (string)ability?["text"], "desc"));
            // Stats appear only when a definition exists for this id. Mining is the exception: it
            // comes from the shipyard entry and defaults to 0.
            if (units?[(string)u["id"]] is JObject d)
            {
                Stat(card, "game.yard.hp", Tr.Num((double)d["hp"]));
                Stat(card, "game.yard.attack", Tr.Num((double)d["attack"]));
                Stat(card, "game.yard.shield", Tr.Num((double)d["shield"]));
                Stat(card, "game.yard.cargo", Tr.Num((double)d["cargo"]));
                Stat(card, "game.yard.mining", Tr.T("game.yard.miningRate",
                    ("n", Tr.Num((double?)u["mining"] ?? 0))));
                Stat(card, "game.yard.speed", Tr.Num((double)d["speed"]));
                Stat(card, "game.yard.jumpRange",
                    Tr.Num((double)d["jumpRange"]) + " " + Tr.T("game.yard.jumpRangeTier"));
            }
            card.Add(Ui.Text(Ui.Cost(u["cost"]) + " · " + BaseView.Duration((double?)u["seconds"] ?? 0),
                "cost"));
            card.Add(Ui.Act(Tr.T("game.yard.build"),
                () => Do("/api/base/build", new { id = (string)u["id"] }), u["canBuild"], "primary"));
            return card;
        }

        VisualElement FlyerCard(JObject f)
        {
            var card = new VisualElement();
            card.AddToClassList("card");
            // Unlike ship cards, the flyer is locked whenever unlocked is not true, whatever the
            // parts need.
            if ((bool?)(f["parts"] as JObject)?["unlocked"] != true) card.AddToClassList("locked");
            card.Add(Ui.Text((string)f["name"], "name"));
            card.Add(Ui.Text(Tr.T("game.yard.flyer.cls"), "sub"));
            Parts(card, f["parts"] as JObject);
            card.Add(Ui.Text(Tr.T("game.yard.flyer.desc"), "desc"));
            card.Add(Ui.Text(Ui.Cost(f["cost"]) + " · " + BaseView.Duration((double?)f["seconds"] ?? 0), "cost"));
            // built takes precedence over queued.
            string note = (bool?)f["built"] == true ? Tr.T("game.yard.flyer.built")
                        : (bool?)f["queued"] == true ? Tr.T("game.yard.flyer.queued") : null;
            card.Add(Ui.Act(Tr.T("game.yard.build"),
                () => Do("/api/base/build", new { id = (string)f["id"] }),
                note == null ? f["canBuild"] : null, "primary"));
            if (note != null) card.Add(Ui.Text(note, "ok"));
            return card;
        }

        /// <summary>
        /// With no parts object, nothing is drawn. A need of 0 or less shows the starter label.
        /// Otherwise it shows have against need as text and a bar (for example 3 of 5), then the
        /// lock state.
        /// </summary>
        static void Parts(VisualElement card, JObject parts)
        {
            if (parts == null) return;
            double need = (double?)parts["need"] ?? 0;
            if (need <= 0) { card.Add(Ui.Text(Tr.T("game.yard.starter"), "sub")); return; }
            double have = (double?)parts["have"] ?? 0;
            card.Add(Ui.Text(Tr.T("game.yard.parts") + " " +
                             Tr.T("game.yard.partsValue", ("have", Tr.Num(have)), ("need", Tr.Num(need))), "sub"));
            card.Add(Ui.Bar(have, need));
            card.Add(Ui.Text(Tr.T((bool?)parts["unlocked"] == true ? "game.yard.unlocked" : "game.yard.locked"), "sub"));
        }

        static void Stat(VisualElement card, string key, string value)
            => card.Add(Ui.Row("stat", Ui.Text(Tr.T(key), "k"), Ui.Text(value, "v")));

        // The base's ships and the flyer with where they are. A ship at home
        // that is not a wreck, and the docked flyer when it is not attacking,
        // can be moved into any other built dock.
        void Ships()
        {
            var fleets = (data["fleets"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            if (fleets.Count == 0) return;
            body.Add(Ui.Text(Tr.T("views3d.room.ships"), "section"));
            // Dock indexes are zero-based: n = 2 checks building dok3 and is shown as dock 3. Only
            // docks with level above 0 count.
            var docks = Enumerable.Range(0, 8).Where(n => (int?)data["buildings"]?[$"dok{n + 1}"]?["level"] > 0)
                .ToList();
            foreach (var f in fleets)
            {
                string id = (string)f["id"];
                var u = (f["units"] as JArray)?.FirstOrDefault() as JObject;
                string hp = "HP " + Tr.Num(Math.Round((double?)u?["hp"] ?? 0)) +
                    " / " + Tr.Num(Math.Round((double?)u?["maxHp"] ?? 0));
                var row = Ui.Row("progress",
                    Ui.Text(Name(f) + " · " + ShipWindow.Where(f) + " · " + hp, null),
                    new Button(() => ShipWindow.Open(id))
                        { text = Tr.T("views3d.room.ship.manage") });
                int dock = (int?)f["dock"] ?? -1;
                // Only ships at home that are not wrecks may move, and never into their own dock.
                // A ship with no dock (-1) is offered every built dock.
                var swap = (bool?)f["atHome"] == true && (bool?)f["wreck"] != true
                    ? docks.Where(n => n != dock).ToList() : new System.Collections.Generic.List<int>();
                if (swap.Count > 0)
                    row.Add(Ui.Text(Tr.T("views3d.room.ship.swap") + ":", "why"));
                foreach (int n in swap)
                    row.Add(Ui.Act(Tr.T("views3d.panel.dock", ("n", Tr.Num(n + 1))),
                        () => Do("/api/base/dock", new { dock = n, fleetId = id })));
                body.Add(row);
            }
            if (data["flyerDock"] is JObject flyerDock)
            {
                int fdock = (int?)flyerDock["dock"] ?? -1;
                string where = fdock < 0 ? Tr.T("views3d.panel.hangar")
                    : Tr.T("views3d.panel.dock", ("n", Tr.Num(fdock + 1)));
                // While away, the flyer shows locationName, falling back to its dock or hangar
                // label.
                string location = (bool?)flyerDock["docked"] != true ? (string)flyerDock["locationName"] ?? where : where;
                var row = Ui.Row("progress",
                    Ui.Text(Tr.T("game.flyer.title") + " · T" + Tr.Num((double?)flyerDock["tier"] ?? 1) +
                            " · " + location, null),
                    new Button(() => FlyerWindow.Open()) { text = Tr.T("views3d.room.ship.manage") });
                // An away or attacking flyer gets a note instead of move buttons.
                if ((bool?)flyerDock["docked"] != true || (bool?)flyerDock["attack"] == true)
                    row.Add(Ui.Text(Tr.T("views3d.panel.swap.flyerAway"), "why"));
                else
                {
                    var into = docks.Where(n => n != fdock).ToList();
                    if (into.Count > 0)
                        row.Add(Ui.Text(Tr.T("views3d.room.ship.swap") + ":", "why"));
                    foreach (int n in into)
                        row.Add(Ui.Act(Tr.T("views3d.panel.dock", ("n", Tr.Num(n + 1))),
                            () => Do("/api/base/dock", new { dock = n, fleetId = "latajacy_statek" })));
                }
                body.Add(row);
            }
        }

        /// <summary>
        /// A fleet without a units array yields an empty array.
        /// </summary>
        static JObject[] Units(JObject fleet) =>
            fleet["units"] is JArray a ? a.OfType<JObject>().ToArray() : new JObject[0];

        string Name(JObject f)
        {
            string n = ShipName((string)Units(f).FirstOrDefault()?["defId"]);
            // An explicit wreck flag wins even when false. Without it, a fleet is a wreck when it
            // has units and all have hp ≤ 0.
            return ((bool?)f["wreck"] ??
                    (Units(f).Length > 0 && Units(f).All(u => (double)u["hp"] <= 0)))
                ? Tr.T("game.repair.wreck", ("name", n)) : n;
        }

        // Per-ship repair.
        void Repairs()
        {
            Ships();
            // Without a repair object, the ship list is still drawn but the repair section is not.
            if (data["repair"] is not JObject r) return;
            var fleets = (data["fleets"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            body.Add(Ui.Text(Tr.T("game.repair.title"), "section"));
            body.Add(Ui.Text(Tr.T("game.repair.hp",
                ("hp", Tr.Num(Math.Round((double?)r["hp"] ?? 0))),
                ("maxHp", Tr.Num(Math.Round((double?)r["maxHp"] ?? 0)))), "sub"));
            var busy = r["inProgress"] as JObject;
            // The fleet under repair is the one whose id matches the first entry of the job's
            // fleetIds.
            var fixing = busy == null ? null : fleets.FirstOrDefault(f => (string)f["id"] == (string)busy["fleetIds"]?[0]);
            // Reset on every render, so it is true only while the button is actually on screen.
            freeShown = false;
            if (busy != null && ((bool?)r["waitingForFleet"] == true))
                body.Add(Ui.Text(Tr.T("game.repair.waiting"), "sub"));
            else if (busy != null)
            {
                long at = (long)busy["finishAt"];
                var row = Ui.Row("progress", Ui.Text(Tr.T("game.repair.inProgress",
                    ("ship", fixing != null ? Name(fixing) : "—")), null), Ui.Eta(at));
                // Within Ui.FreeFinishSeconds of the end, a free-finish button replaces the
                // speed-up button.
                if (Ui.Left(at) <= Ui.FreeFinishSeconds) { freeShown = true; row.Add(
                    Ui.Act(Tr.T("game.freeFinish"), () => Do("/api/base/finish-free", new { kind = "repair" }))); }
                else row.Add(new Button(() => SpeedupWindow.Open("repair"))
                    { text = Tr.T("views3d.speedup.title") });
                body.Add(row);
            }
            // Lists every fleet except the one under repair that has a repair offer or any unit
            // below max HP.
            var hurt = fleets.Where(f => f != fixing && (f["repair"] is JObject ||
                Units(f).Any(u => (double)u["hp"] < (double)u["maxHp"]))).ToList();
            // "None" appears only when nothing is hurt and no repair is running.
            if (hurt.Count == 0 && busy == null)
                body.Add(Ui.Text(Tr.T("game.repair.none"), "sub"));
            foreach (var f in hurt)
            {
                // Negative HP is clamped to zero: units at -20 and 50 with max 100 each show 50 /
                // 200.
                double hp = Units(f).Sum(u => Math.Max(0.0, (double)u["hp"]));
                double max = Units(f).Sum(u => (double)u["maxHp"]);
                int dock = (int?)f["dock"] ?? -1;
                string where = dock >= 0 ? Tr.T("game.dock.no", ("n", Tr.Num(dock + 1)))
                                         : Tr.T("game.dock.hangar");
                var row = new VisualElement();
                row.AddToClassList("repair");
                row.Add(Ui.Text(Name(f) + " · " + where + " · " +
                                Tr.T("game.repair.hp", ("hp", Tr.Num(Math.Round(hp))), ("maxHp", Tr.Num(Math.Round(max)))), "name"));
                // Away fleets only get a note; docked fleets without a repair offer get just the
                // HP row.
                if ((bool?)f["docked"] != true)
                    row.Add(Ui.Text(Tr.T("game.repair.away"), "why"));
                else if (f["repair"] is JObject o)
                {
                    row.Add(Ui.Text(Ui.Cost(o["cost"]) + " · " + BaseView.Duration((double?)o["seconds"] ?? 0), "cost"));
                    row.Add(Ui.Act(Tr.T("game.repair.do"), () => Do("/api/base/repair", new { fleetId = (string)f["id"] }), o["canRepair"]));
                }
                body.Add(row);
            }
        }

        /// <summary>
        /// Does nothing once the window is detached (panel is null) or before data exists. It
        /// reloads when Ui.TickEtas returns true; otherwise it checks for a newly eligible free
        /// finish unless that button is already shown.
        /// </summary>
        void Tick() { if (body.panel == null || data == null) return; if (Ui.TickEtas(body)) Load(); else if (!freeShown) CheckDone(); }
        void CheckDone()
        {
            // Redraws only while a repair is running, not waiting for its fleet, and within the
            // free-finish threshold. That Render makes Repairs draw the button and set freeShown,
            // which stops further checks.
            var busy = (data["repair"] as JObject)?["inProgress"] as JObject;
            if (busy != null && (bool?)data["repair"]?["waitingForFleet"] != true && Ui.Left((long)busy["finishAt"]) <= Ui.FreeFinishSeconds) Render();
        }
    }
}
