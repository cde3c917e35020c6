/*
 * Fetches the flyer state from /api/flyer and the base state from /api/base, keeps both in fields,
 * and rebuilds a scrolling window from them in sections chosen by whether the flyer is unlocked.
 * Loads run once on open, every fifteen seconds while the window is attached to a panel, and early
 * from the one-second Tick when Ui.TickEtas returns true. Actions go through Post, which allows
 * one request at a time, stores the server's text or a locally built message, then reloads. Render
 * compares a serialized signature of its inputs with the last one drawn, so unchanged reloads do
 * not rebuild the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Window for the flyer: unlocking and building it from shards, upgrading its tier
    // with modules, tickets, the refinery's loot queue, crew, research and the bosses
    // of the room it stands in.
    public class FlyerWindow
    {
        /// <summary>
        /// Period of the scheduled reload and also its first delay, since Show already loads once
        /// immediately.
        /// </summary>
        const int ReloadMs = 15_000;
        ScrollView body;
        /// <summary>
        /// f holds the /api/flyer response and baseCard the /api/base response; both stay null
        /// until a load succeeds, and while f is null Render draws only the message.
        /// </summary>
        JObject f, baseCard;
        /// <summary>
        /// message is the last error or action result and stays on top across reloads until
        /// replaced; shown is the signature of the last drawn view.
        /// </summary>
        string message, shown;
        /// <summary>
        /// busy keeps Post to one request at a time; loading stops Tick from starting a reload
        /// while one is running.
        /// </summary>
        bool busy, loading;
        /// <summary>
        /// Ui.Now at the last successful load; it anchors the relative ticket countdown and the 2.5
        /// second reload throttle in Tick.
        /// </summary>
        long loadedAt;

        public static void Open() => new FlyerWindow().Show();

        // Worth showing once the flyer is unlocked or any shards, fragments or refinery exist.
        public static bool Relevant(JObject flyer) =>
            (bool?)flyer["unlocked"] == true
            || (double?)flyer["shards"] > 0 || (double?)flyer["fragments"] > 0
            || (double?)flyer["refinery"]?["level"] > 0;

        void Show()
        {
            body = Window.Open(Tr.T("game.flyer.title"));
            // Checking body.panel stops the periodic fetch once the window's element is no longer
            // attached to a panel.
            body.schedule.Execute(async () =>
            {
                if (body.panel != null) await Load();
            }).StartingIn(ReloadMs).Every(ReloadMs);
            // Each second Tick updates countdowns and may reload when one has run out.
            body.schedule.Execute(Tick).Every(1000);
            // The task is discarded on purpose; the first view appears when this load finishes.
            _ = Load();
        }

        async Task Load()
        {
            loading = true;
            // The two requests run in sequence, so if the base request fails f is already replaced
            // while loadedAt keeps its old value.
            try
            {
                f = await Api.Get("/api/flyer");
                baseCard = await Api.Get("/api/base");
                loadedAt = Ui.Now;
            }
            catch (ApiException e) { message = e.Message; }
            finally { loading = false; }
            // Render runs after failures as well, so an error message is drawn; a successful load
            // leaves message as it was.
            Render();
        }

        async Task Post(string path, object payload, Func<JObject, string> done)
        {
            // A second click while a request is pending is dropped without any message.
            if (busy) return;
            busy = true;
            try
            {
                var r = await Api.Post(path, payload);
                // The server's text wins; otherwise done builds the message from the response, for
                // example an upgrade answer with tier 5 and no text gives the upgraded-to-5 line.
                message = (string)r["text"] ?? done(r);
            }
            catch (ApiException e) { message = e.Message; }
            // busy is cleared before reloading so the fresh render shows the buttons in their
            // normal state.
            busy = false;
            await Load();
        }

        /// <summary>
        /// Matches a room by string id, or, when the key is an integer token, also by its index
        /// field; the location can therefore be an id or an index, and RoomName(tier) with tier 3
        /// finds the room whose index is 3.
        /// </summary>
        JObject Room(JToken key) => (f?["rooms"] as JArray)?.OfType<JObject>()
            .FirstOrDefault(r => (string)r["id"] == (string)key || (key is { Type: JTokenType.Integer } && (int?)r["index"] == (int)key));

        /// <summary>
        /// Falls back to a numbered room label when no room matches the key.
        /// </summary>
        string RoomName(JToken index) => (string)Room(index)?["name"] ?? Tr.T("game.flyer.roomN", ("n", (string)index));

        // Rates as a whole percentage — the numbers are fractions on the wire.
        static string Pct(double v) => Tr.Num(Math.Round(v * 100)) + "%";

        /// <summary>
        /// The cls argument lets callers mark a row, such as "okrow" for a met condition or "warn"
        /// for the hangar.
        /// </summary>
        VisualElement Row(string key, string value, string cls = null)
        {
            var row = Ui.Row("stat", Ui.Text(key, "k"), Ui.Text(value, "v"));
            if (cls != null) row.AddToClassList(cls);
            return row;
        }

        /// <summary>
        /// Countdown row towards an absolute Ui.Now-based time, drawn by Ui.Eta.
        /// </summary>
        VisualElement Timer(string key, long until) => Ui.Row("stat", Ui.Text(key, "k"), Ui.Eta(until));

        // What research has lifted, in brackets next to the figure.
        static string Research(string amount) =>
            string.IsNullOrEmpty(amount) ? "" : $" ({Tr.T("game.flyer.research.note", ("n", amount))})";

        /// <summary>
        /// Adds the section to body unless a parent is given, and returns it for the caller to
        /// fill.
        /// </summary>
        VisualElement Section(string title, VisualElement parent = null)
        {
            var box = new VisualElement();
            box.AddToClassList("fl-sec");
            box.Add(Ui.Text(title, "section"));
            (parent ?? body).Add(box);
            return box;
        }

        void Render()
        {
            // The signature covers every input the view draws from, so a reload that changes
            // nothing skips the rebuild and keeps scroll position and focus; a new field read in a
            // section must be added here or its changes will not show. The attack's start passing
            // turns its countdown into the fight, with no change on the server.
            var sig = JsonConvert.SerializeObject(new object[]
                { f, baseCard?["gold"], baseCard?["era"]?["current"], baseCard?["academy"]?["officers"], message, busy, Api.Lang,
                  (long?)f?["attack"]?["startsAt"] <= Ui.Now });
            if (sig == shown) return;
            shown = sig;
            // Each rebuild discards the whole tree and draws every section again from f and
            // baseCard.
            body.Clear();
            if (message != null) body.Add(Ui.Text(message, "notice"));
            // Without flyer data only the message line can be shown.
            if (f == null) return;
            if (baseCard?["gold"] != null)
                body.Add(Ui.Text(Tr.T("views3d.speedup.balance", ("n", Tr.Num(Math.Floor((double)baseCard["gold"])))), "why"));
            body.Add(Ui.Text(Tr.T("game.flyer.intro"), "why"));
            Gate();
            // An unlocked flyer gets its attack, ship, crew and boss sections; a locked one gets
            // the unlock and build section in their place.
            if ((bool?)f["unlocked"] == true)
            {
                Attack();
                Ship();
                Tickets();
                Refinery();
                Crew();
                ResearchSec();
                Bosses();
            }
            else
            {
                Unlock();
                Tickets();
                Refinery();
                ResearchSec();
            }
        }

        void Gate()
        {
            var gate = f["gate"] as JObject;
            var open = (bool?)gate?["ok"] == true;
            var refinery = (int?)f["refinery"]?["level"] ?? 0;
            var era = (int?)baseCard?["era"]?["current"] ?? 0;
            // The era decides when it is known; without it the gate or the refinery stand in.
            var relevant = era > 0 ? era >= 2 : open || refinery >= 1;
            var sec = Section(Tr.T(open ? "game.flyer.gate.open" : "game.flyer.gate.closed"));
            sec.Add(Row(Tr.T("game.flyer.gate.era"), relevant ? "✓" : "✗", relevant ? "okrow" : null));
            sec.Add(Row(Tr.T("game.flyer.gate.refinery", ("level", Tr.Num(refinery))),
                refinery >= 1 ? "✓" : "✗", refinery >= 1 ? "okrow" : null));
            if (!open) sec.Add(Ui.Text((string)gate?["reason"] ?? "", "why"));
            // The build shortcut appears only when the gate is shut, no refinery exists and the
            // era condition holds; it preselects the refinery before switching to the base view.
            if (!open && refinery < 1 && relevant)
                sec.Add(Ui.Act(Tr.T("game.flyer.gate.build"), () => Go(() => { BaseView.SelectAtStart = "rafineria"; App.I.ShowBase(); })));
        }

        void Unlock()
        {
            // 200 shards are assumed when the server omits the requirement.
            var needed = (double?)f["shardsNeed"] ?? 200;
            var shards = (double?)f["shards"] ?? 0;
            var refinery = f["refinery"] as JObject;
            // Ready when the server reports the parts as ready or the shard count has reached the
            // requirement.
            var ready = (bool?)f["partsReady"] == true || shards >= needed;

            // Collecting — the shard count, with the odds of new fragments.
            var sec = Section(Tr.T("game.flyer.unlock.title"));
            // The count is clamped so 250 shards against 200 needed shows 200 / 200.
            sec.Add(Row(Tr.T("game.flyer.shards"), Tr.Num(Math.Min(shards, needed)) + " / " + Tr.Num(needed)));
            sec.Add(Ui.Bar(shards, needed));
            if (!ready)
            {
                sec.Add(Row(Tr.T("game.flyer.unlock.fragments"), Tr.Num((double?)f["fragments"] ?? 0)));
                var lift = (double?)f["research"]?["fragmentChance"] ?? 0;
                // The base chance defaults to 0.5, shown as 50%, with the research lift added in
                // brackets only when positive.
                sec.Add(Row(Tr.T("game.flyer.unlock.chance"), Pct((double?)f["fragmentChance"] ?? 0.5) + Research(lift > 0 ? "+" + Pct(lift) : null)));
                var job = refinery?["fragmentJob"] as JObject;
                if (job != null)
                    sec.Add(Timer(Tr.T("game.flyer.unlock.job"), (long?)job["finishAt"] ?? 0));
                else
                    sec.Add(Row(Tr.T("game.flyer.unlock.job"),
                        Tr.T(((double?)f["fragments"] ?? 0) > 0 ? "game.flyer.unlock.jobWaiting" : "game.flyer.unlock.jobIdle")));
                // Jobs a day, from the length of one refinery job.
                var cap = Math.Max(1, Math.Round(86_400_000d / ((double?)refinery?["fragmentMs"] ?? 43_200_000)));
                sec.Add(Row(Tr.T("game.flyer.unlock.limit"), Tr.T("game.flyer.unlock.limitValue", ("n", Tr.Num(cap)))));
                sec.Add(Ui.Text(Tr.T("game.flyer.unlock.how"), "why"));
            }

            // Building — the flyer made from the collected parts.
            sec.Add(Ui.Text(Tr.T("game.flyer.build.title"), "sub"));
            // A positive finish time means the build is in progress, which replaces the ready or
            // locked text with a countdown.
            var buildUntil = (long?)f["buildFinishAt"] ?? 0;
            if (buildUntil > 0)
                sec.Add(Timer(Tr.T("game.flyer.build.progress"), buildUntil));
            else
                sec.Add(Ui.Text(Tr.T(ready ? "game.flyer.build.ready" : "game.flyer.build.locked"), ready ? "ok" : "why"));
            // The build button opens the yard window and is switched off until the parts are
            // ready; the zone shortcut is added only while they are not.
            var buildActs = Ui.Row("fleet-acts", Ui.Act(Tr.T("game.flyer.build.go"), () => Go(YardWindow.Open), ready ? null : Off()));
            if (!ready)
                buildActs.Add(Ui.Act(Tr.T("game.flyer.showZone"), () => Go(() => { GalaxyView.SkyreachAtStart = true; App.I.ShowGalaxy(); })));
            sec.Add(buildActs);
        }

        void Ship()
        {
            var tier = (int?)f["tier"] ?? 1;
            var maxTier = (int?)f["maxTier"] ?? 18;
            var perTier = (double?)f["modulesPerTier"] ?? 8;
            // Modules are keyed by tier number as a string, so this counts only the modules toward
            // the current tier.
            var have = (double?)f["modules"]?[tier.ToString()] ?? 0;
            var atMax = tier >= maxTier;
            var attack = f["attack"] as JObject;
            // Upgrading needs room to grow, a full module set and no attack under way.
            var enough = !atMax && have >= perTier && attack == null;
            var here = Room(f["location"]);
            var dock = (int?)f["dock"] ?? -1;
            // A room takes precedence over a dock, and dock indexes are zero-based, so dock 0 is
            // shown as dock 1; with neither the flyer is in the hangar.
            var where = here != null ? (string)here["name"] : dock >= 0 ? Tr.T("game.flyer.ship.inDock", ("n", Tr.Num(dock + 1))) : Tr.T("game.flyer.ship.inHangar");

            var sec = Section(Tr.T("game.flyer.ship.title"));
            sec.Add(Row(Tr.T("game.flyer.tier"), Tr.T("game.flyer.tierValue", ("n", Tr.Num(tier)), ("max", Tr.Num(maxTier)))));
            var power = (double?)f["research"]?["power"] ?? 0;
            sec.Add(Row(Tr.T("game.flyer.power"), Tr.Num((double?)f["power"] ?? 0) + Research(power > 0 ? "+" + Pct(power) : null)));
            sec.Add(Row(Tr.T("game.flyer.ship.modules", ("tier", Tr.Num(tier))), Tr.Num(have) + " / " + Tr.Num(perTier)));
            sec.Add(Ui.Bar(have, perTier));
            // The reach is read as a room index equal to the tier, looked up through Room with an
            // integer key.
            sec.Add(Row(Tr.T("game.flyer.ship.range"), Tr.T("game.flyer.ship.rangeValue", ("n", Tr.Num(tier)), ("room", RoomName(tier)))));
            sec.Add(Row(Tr.T("game.flyer.ship.location"), where, here != null || dock >= 0 ? null : "warn"));
            if (here == null && dock < 0)
                sec.Add(Ui.Text(Tr.T("game.flyer.ship.hangarHint"), "why"));
            sec.Add(Row(Tr.T("game.flyer.ship.record"), Tr.T("game.flyer.ship.recordValue",
                ("wins", Tr.Num((double?)f["stats"]?["wins"] ?? 0)), ("losses", Tr.Num((double?)f["stats"]?["losses"] ?? 0)))));

            var acts = Ui.Row("fleet-acts",
                Ui.Act(atMax ? Tr.T("game.flyer.ship.maxTier") : Tr.T("game.flyer.ship.upgrade", ("n", Tr.Num(tier + 1))),
                    () => Post("/api/flyer/upgrade", new { }, r => Tr.T("game.flyer.ship.upgraded",
                        ("n", Tr.Num((double?)r["tier"] ?? (double?)r["flyer"]?["tier"] ?? tier + 1)))), enough ? null : Off(), "primary"));
            if (here != null)
                acts.Add(Ui.Act(Tr.T("game.flyer.ship.enter"), () => Go(() => App.I.ShowRoom((string)here["id"]))));
            // Flying out is offered only while docked outside any room, with no attack and an open
            // gate.
            if (here == null && dock >= 0 && attack == null && (bool?)f["gate"]?["ok"] == true)
            {
                // Picks the last reachable room in server order as the destination.
                var target = (f["rooms"] as JArray)?.OfType<JObject>().LastOrDefault(r => (bool?)r["reachable"] == true);
                if (target != null)
                    acts.Add(Ui.Act(Tr.T("game.flyer.ship.flyOut", ("room", (string)target["name"])), () =>
                        Post("/api/flyer/fly", new { roomId = (string)target["id"] }, _ =>
                            Tr.T("game.flyer.ship.flown", ("room", (string)target["name"])))));
            }
            // Returning is offered only inside a room and not during an attack.
            if (here != null && attack == null)
                acts.Add(Ui.Act(Tr.T("game.flyer.ship.return"), () => Post("/api/flyer/return", new { }, _ =>
                    Tr.T("game.flyer.ship.returned"))));
            sec.Add(acts);
            // Only the first reason that applies is shown: the tier cap, then an attack, then
            // missing modules.
            var reason = atMax ? Tr.T("game.flyer.ship.maxTier")
                : attack != null ? Tr.T("game.flyer.ship.busy")
                : have < perTier ? Tr.T("game.flyer.ship.needModules", ("n", Tr.Num(perTier - have))) : null;
            if (reason != null) sec.Add(Ui.Text(reason, "why"));
        }

        void Tickets()
        {
            // An empty object lets every field below fall back to its default.
            var t = f["tickets"] as JObject ?? new JObject();
            var have = (double?)t["have"] ?? 0;
            var max = (double?)t["holdMax"] ?? 10;
            var sec = Section(Tr.T("game.flyer.tickets.title"));
            // The research lift on tickets, beside the count.
            var lift = (double?)f["research"]?["tickets"] ?? 0;
            sec.Add(Row(Tr.T("game.flyer.tickets.have"), Tr.Num(have) + " / " + Tr.Num(max) + Research(lift > 0 ? "+" + Tr.Num(lift) : null)));
            // At or above the free cap no refill is counting, so a full message replaces the
            // timer.
            if (have >= ((double?)t["freeMax"] ?? 3))
                sec.Add(Row(Tr.T("game.flyer.tickets.nextFree"), Tr.T("game.flyer.tickets.freeFull", ("n", Tr.Num((double?)t["freeMax"] ?? 3)))));
            else
                sec.Add(Timer(Tr.T("game.flyer.tickets.nextFree"), loadedAt + (long)((double?)t["nextFreeInMs"] ?? 0)));
            // Negative when research shortens the wait.
            var cut = (double?)f["research"]?["ticketHours"] ?? 0;
            sec.Add(Row(Tr.T("game.flyer.tickets.every"), Tr.T("game.flyer.tickets.hours",
                ("h", Tr.Num(Math.Round(((double?)t["freeEveryMs"] ?? 86_400_000) / 3_600_000)))) + Research(cut < 0 ? "−" + Tr.Num(-cut) + " h" : null)));
            sec.Add(Row(Tr.T("game.flyer.tickets.hostile"), Tr.Num((double?)t["hostileToday"] ?? 0) + " / " + Tr.Num((double?)t["hostilePerDay"] ?? 1)));
            sec.Add(Ui.Text(Tr.T("game.flyer.tickets.how"), "why"));
        }

        void Attack()
        {
            // Without an active attack this section is left out.
            if (!(f["attack"] is JObject a)) return;
            JObject boss = null, room = null;
            // Searches every room's bosses for the attacked one; if none matches, room stays null
            // and the raw boss id is shown instead.
            foreach (var r in (f["rooms"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                foreach (var b in (r["bosses"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    if ((string)b["id"] == (string)a["bossId"]) { boss = b; room = r; }
            var startsAt = (long?)a["startsAt"] ?? 0;
            // Decided at render time; the start flag in Render's signature forces the redraw when
            // the countdown ends.
            var fighting = startsAt <= Ui.Now;
            var sec = Section(Tr.T("game.flyer.attack.title"));
            sec.AddToClassList("fl-attack");
            sec.Add(Row(Tr.T("game.flyer.attack.boss"), (boss != null ? (string)boss["name"] + " · " + (string)room["name"] : (string)a["bossId"])));
            if (boss != null) sec.Add(Row(Tr.T("game.flyer.attack.chance"), Pct((double?)boss["chance"] ?? 0)));
            if (fighting)
                sec.Add(Row(Tr.T("game.flyer.attack.fighting"), "…"));
            else
                sec.Add(Timer(Tr.T("game.flyer.attack.startsIn"), startsAt));
            // Cancelling is switched off once the fight has begun; the result message reports the
            // ticket count the server returns after the cancel.
            sec.Add(Ui.Row("fleet-acts",
                Ui.Act(Tr.T("game.flyer.attack.cancel"), () => Post("/api/flyer/cancel", new { },
                    r => Tr.T("game.flyer.attack.cancelled", ("n", Tr.Num((double?)r["flyer"]?["tickets"]?["have"] ?? 0)))), fighting ? Off() : null, "danger"),
                Ui.Act(Tr.T("game.flyer.ship.enter"), () => Go(() => App.I.ShowRoom((string)a["roomId"])))));
            sec.Add(Ui.Text(Tr.T("game.flyer.attack.refund"), "why"));
        }

        void Refinery()
        {
            var refinery = f["refinery"] as JObject ?? new JObject();
            var sec = Section(Tr.T("game.flyer.loot.title"));
            // Labels a loot entry by its room name and slot number, for the running job and the
            // queued ones alike.
            string Loot(JObject p) => Tr.T("game.flyer.loot.item", ("room", RoomName(p["room"])), ("slot", Tr.Num((double?)p["slot"] ?? 0)));
            if (refinery["lootJob"] is JObject job)
                sec.Add(Timer(Loot(job), (long?)job["finishAt"] ?? 0));
            else
                sec.Add(Row(Tr.T("game.flyer.loot.job"), Tr.T("game.flyer.loot.idle")));
            // A missing queue counts as empty.
            var queue = (refinery["queue"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            sec.Add(Row(Tr.T("game.flyer.loot.queue"), Tr.Num(queue.Count)));
            // At most six entries are listed; with 9 queued, six bullets appear and then a line
            // for the other 3.
            foreach (var p in queue.Take(6))
                sec.Add(Ui.Text("• " + Loot(p), "why"));
            if (queue.Count > 6) sec.Add(Ui.Text(Tr.T("game.flyer.loot.more", ("n", Tr.Num(queue.Count - 6))), "why"));
            // Time per part, with the cut research has made beside it.
            var lift = (double?)f["research"]?["lootRefine"] ?? 1;
            sec.Add(Row(Tr.T("game.flyer.loot.time"),
                Tr.T("game.flyer.loot.timeValue", ("time", BaseView.Duration(((double?)refinery["lootMs"] ?? 0) / 1000d))) + Research(lift < 1 ? "−" + Pct(1 - lift) : null)));
            if (f["loot"] is JObject loot)
            {
                var bonus = (double?)loot["shardsBonus"] ?? 0;
                var mul = (double?)loot["resourceMul"] ?? 1;
                var extra = (double?)loot["extraSpeedup"] ?? 0;
                // Shards are shown with the research bonus already added, and the bonus alone in
                // brackets.
                sec.Add(Row(Tr.T("game.flyer.loot.shards"), Tr.T("game.flyer.loot.shardsValue", ("n", Tr.Num(((double?)loot["shardsBase"] ?? 0) + bonus))) + Research(bonus > 0 ? "+" + Tr.Num(bonus) : null)));
                // The per-room resource is scaled and rounded, so 40 at a multiplier of 1.25 shows
                // 50 with "+25%" beside it.
                sec.Add(Row(Tr.T("game.flyer.loot.resource"), Tr.T("game.flyer.loot.resourceValue", ("n", Tr.Num(Math.Round(((double?)loot["resourcePerRoom"] ?? 0) * mul)))) + Research(mul > 1 ? "+" + Pct(mul - 1) : null)));
                if (extra > 0) sec.Add(Row(Tr.T("game.flyer.loot.extra"), Pct(extra) + Research("+" + Pct(extra))));
            }
            sec.Add(Ui.Text(Tr.T("game.flyer.loot.yields"), "why"));
            // Warns when there is no refinery to run the loot jobs.
            if (((int?)refinery["level"] ?? 0) < 1)
                sec.Add(Ui.Text(Tr.T("game.flyer.loot.noRefinery"), "notice"));
        }

        void Crew()
        {
            var officers = (baseCard?["academy"]?["officers"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // The bridge holds officer ids; below deck is shown only as a count.
            var bridge = (f["crew"]?["bridge"] as JArray)?.ToList() ?? new List<JToken>();
            var below = (f["crew"]?["below"] as JArray)?.Count ?? 0;
            var sec = Section(Tr.T("game.flyer.crew.title"));
            // Each bridge id is shown by the officer's displayName, then name, then the id itself
            // when no academy officer matches.
            sec.Add(Row(Tr.T("game.flyer.crew.bridge"), bridge.Count > 0
                ? string.Join(", ", bridge.Select(id => (string)officers.FirstOrDefault(c => (string)c["id"] == (string)id)?["displayName"]
                    ?? (string)officers.FirstOrDefault(c => (string)c["id"] == (string)id)?["name"] ?? (string)id))
                : Tr.T("game.flyer.crew.empty")));
            var belowResearch = (double?)f["research"]?["belowDeck"] ?? 0;
            // Below-deck seats default to 7, with the research lift in brackets when positive.
            sec.Add(Row(Tr.T("game.flyer.crew.below"), Tr.Num(below) + " / " + Tr.Num((double?)f["crew"]?["belowMax"] ?? 7) + Research(belowResearch > 0 ? "+" + Tr.Num(belowResearch) : null)));
            sec.Add(Row(Tr.T("game.flyer.crew.bonus"), "+" + Pct((double?)f["crew"]?["bonus"] ?? 0)));
            sec.Add(Ui.Act(Tr.T("game.flyer.crew.open"),
                () => Go(() => AcademyWindow.OpenCrew("latajacy_statek")), (bool?)f["unlocked"] == true ? null : Off()));
            sec.Add(Ui.Text(Tr.T("game.flyer.crew.how"), "why"));
            // The notice appears when the flyer is unlocked but the server does not report it as
            // docked.
            if ((bool?)f["unlocked"] == true && (bool?)f["docked"] != true)
                sec.Add(Ui.Text(Tr.T("game.flyer.crew.busy"), "notice"));
        }

        void ResearchSec()
        {
            // Research effects arrive as ready-made text lines and are listed as they are.
            var lines = (f["research"]?["lines"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
            var sec = Section(Tr.T("game.flyer.research.title"));
            if (lines.Count == 0) sec.Add(Ui.Text(Tr.T("game.flyer.research.none"), "why"));
            foreach (var line in lines)
                sec.Add(Ui.Text("• " + line, "ok"));
            sec.Add(Ui.Act(Tr.T("game.flyer.research.open"), () => Go(() => TechWindow.OpenBranch("starships"))));
        }

        void Bosses()
        {
            // Bosses are listed only while the flyer stands in a room.
            var room = Room(f["location"]);
            if (room == null) return;
            var sec = Section(Tr.T("game.flyer.bosses.title", ("room", (string)room["name"])));
            foreach (var b in (room["bosses"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // A boss already claimed by someone's attack carries that attacker's name beside
                // it.
                var taken = (string)b["attackBy"]?["name"];
                sec.Add(Row(Tr.Num((double?)b["slot"] ?? 0) + ". " + (string)b["name"] + (taken != null ? " — " + Tr.T("game.flyer.bosses.busy", ("name", taken)) : ""),
                    Tr.T("game.flyer.power") + " " + Tr.Num((double?)b["power"] ?? 0) + " · " + Tr.T("game.flyer.bosses.chance") + " " + Pct((double?)b["chance"] ?? 0)));
            }
            sec.Add(Ui.Act(Tr.T("game.flyer.bosses.go"), () => Go(() => App.I.ShowRoom((string)room["id"])), null, "primary"));
        }

        /// <summary>
        /// The object handed to Ui.Act in place of null where an action should not be available.
        /// </summary>
        static JObject Off() => JObject.FromObject(new { ok = false });
        /// <summary>
        /// Wraps a plain navigation call in the Task-returning shape that Ui.Act callbacks share
        /// with Post.
        /// </summary>
        static Task Go(Action open) { open(); return Task.CompletedTask; }

        void Tick()
        {
            // Nothing to update once the window is detached or before the first data arrives.
            if (body.panel == null || f == null) return;
            // Reloads only when no load or post is running and the last load is over 2.5 seconds
            // old, so an expired countdown cannot set off a reload every second.
            if (Ui.TickEtas(body) && !loading && !busy && Ui.Now - loadedAt > 2500) _ = Load();
        }
    }
}
