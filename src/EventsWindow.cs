/*
 * Builds a scrollable window of game events from one JSON payload fetched at /api/events and keeps
 * it refreshed: reward mail, daily orders with their pass, timers for the next theme and season, a
 * live event with an admin form, a premiere, a raid and point-tier event cards. Load fetches the
 * payload, Apply stores it with the server clock offset, and Render rebuilds the visual tree only
 * when a snapshot of the shown data, the message or the language differs from the last one. Every
 * Clock label built during Render goes into a shared list. Tick redraws that list each second from
 * the offset-corrected time, and a reloading clock that reaches zero starts another Load. Claim
 * and admin buttons go through Post, which may replace the stored payload with the one in the
 * response and sets the message shown at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>Centrum wydarzeń: motywy, sezony, poczta z nagrodami, zlecenia, live, premiera
    ///          i rajd. Wszystko z /api/events; zegary liczone lokalnie z poprawką na czas
    ///          serwera, dane dociągane od nowa co 15 s.</summary>
    public class EventsWindow
    {
        /// <summary>
        /// Period of the background reload in milliseconds. It is also the delay before the first
        /// scheduled reload, because Show loads once right away.
        /// </summary>
        const int ReloadMs = 15_000;
        /// <summary>
        /// Content area returned by Window.Open. Render clears and refills it, and a null panel
        /// tells the scheduled reload that the window is gone.
        /// </summary>
        ScrollView body;
        /// <summary>
        /// Countdown labels of the current tree, each with its target stamp, text builder and
        /// whether reaching zero should reload. The list is cleared at every rebuild, so only
        /// labels in the current tree are ticked.
        /// </summary>
        readonly List<(Label label, long at, Func<string, string> text, bool reload)> clocks = new();
        /// <summary>
        /// Last payload from /api/events or from an action's response. It stays null until the
        /// first load succeeds, and until then Render shows only the intro texts.
        /// </summary>
        JObject data;
        /// <summary>
        /// Server clock minus local clock. Tick adds it to Ui.Now so countdowns follow server time.
        /// </summary>
        long skew;
        /// <summary>
        /// message is the notice at the top, shown is the snapshot key of the current tree, and
        /// loadError remembers which message came from a failed load so a later good load can clear
        /// just that one.
        /// </summary>
        string message, shown, loadError;
        /// <summary>
        /// Set while a Load is in flight. Both Load and Tick check it, so reloads never overlap.
        /// </summary>
        bool loading;
        /// <summary>
        /// Admin form inputs are kept outside the widgets because every rebuild creates new fields,
        /// which are refilled from these values.
        /// </summary>
        string liveRoom = "", liveNote = "";
        /// <summary>
        /// Chosen template index in the admin dropdown. It is clamped to the template list wherever
        /// it is read.
        /// </summary>
        int liveTemplate;

        /// <summary>
        /// Each call creates its own window instance with its own state.
        /// </summary>
        public static void Open() => new EventsWindow().Show();

        void Show()
        {
            body = Window.Open(Tr.T("game.events.title"));
            // The periodic reload is skipped when body.panel is null, that is once the content is
            // no longer attached to a panel, so a closed window stops fetching.
            body.schedule.Execute(async () => { if (body.panel != null) await Load(); })
                .StartingIn(ReloadMs).Every(ReloadMs);
            // Clocks are redrawn every second, separately from reloads. Tick only updates label
            // text and never rebuilds the tree.
            body.schedule.Execute(Tick).Every(1000);
            // First load right away, without waiting for the first 15 second tick.
            Load();
        }

        async Task Load()
        {
            // If a load is already running, this call returns at once without rendering.
            if (loading) return;
            loading = true;
            try
            {
                // On success the whole payload replaces data. An ApiException skips Apply, so the
                // previous data stays on screen with the error as the message.
                Apply(await Api.Get("/api/events"));
                // A load that works again clears its own earlier failure, not an action's message.
                if (message == loadError) message = null;
                loadError = null;
            }
            catch (ApiException e) { message = loadError = e.Message; }
            finally { loading = false; }
            // Render runs after both success and failure, so a new error or a cleared one shows up
            // even when the data did not change.
            Render();
        }

        void Apply(JObject events)
        {
            data = events;
            // A payload without now falls back to the local time, which makes the offset zero.
            skew = (long?)events["now"] ?? Ui.Now;
            // This finishes skew = server now − local now. Server now 1 005 000 and local 1 000
            // 000 give skew 5 000, which Tick adds back to the local time.
            skew -= Ui.Now;
        }

        /// <summary>
        /// Shared path of every action. It posts the payload, takes a fresh events object from the
        /// response when there is one, and builds the message from the ok text followed by any
        /// server notices.
        /// </summary>
        async Task Post(string path, object payload, Func<JObject, string> ok)
        {
            try
            {
                var r = await Api.Post(path, payload);
                // A response without an events object leaves data as it is until the next reload.
                if (r["events"] is JObject events) Apply(events);
                var notices = (r["notices"] as JArray)?.Select(n => (string)n)
                    ?? Enumerable.Empty<string>();
                // The parts are joined with spaces. An ok text "Taken" with notices ["A", "B"]
                // gives "Taken A B".
                message = string.Join(" ", new[] { ok(r) }.Concat(notices));
            }
            catch (ApiException e) { message = e.Message; }
            // Render follows either outcome. The message is part of the snapshot key, so the tree
            // is rebuilt to show it.
            Render();
        }

        /// <summary>
        /// Claims one tier of a point event, identified by the tier's n value. The reward text
        /// comes from the response's text field.
        /// </summary>
        Task Claim(string eventId, int tier) => Post(
            "/api/events/claim", new { eventId, tier },
            r => Tr.T("game.events.rewardTaken", ("reward", (string)r["text"])));

        // Pojedyncza paczka (id) albo cała skrzynka (null).
        Task ClaimMail(string id) => Post(
            "/api/events/mail/claim", id != null ? new { id } : new object(),
            r => Tr.T("game.events.rewardTaken", ("reward", (string)r["text"])));

        /// <summary>
        /// A null index claims the day's pack instead of a single task; Orders uses this for the
        /// pack button.
        /// </summary>
        Task ClaimOrder(long day, int? index) => Post(
            "/api/events/orders/claim", new { day, index },
            r => Tr.T("game.events.rewardTaken", ("reward", (string)r["text"])));

        /// <summary>
        /// Replaces one of today's tasks. Orders offers it only for today's unfinished, unclaimed
        /// tasks while swaps remain.
        /// </summary>
        Task Swap(int index) => Post(
            "/api/events/orders/swap", new { index },
            _ => Tr.T("game.orders.swapped"));

        // --- render -------------------------------------------------------------------

        void Render()
        {
            // Zegary tykają co sekundę same; drzewo budujemy od nowa tylko, gdy zmieniły się dane.
            var key = JsonConvert.SerializeObject(new object[]
            {
                data?["mail"], data?["orders"], data?["nextTheme"],
                data?["nextSeason"], data?["live"], data?["premiere"],
                data?["raid"], data?["events"], message, Api.Lang,
            });
            // Equal keys mean nothing shown has changed. The current labels stay, and only Tick
            // keeps updating them.
            if (key == shown) return;
            shown = key;
            // Clocks are dropped before the tree is cleared. Each Clock call below registers its
            // label again.
            clocks.Clear();
            body.Clear();
            body.Add(Ui.Text(Tr.T("game.events.intro"), "why"));
            body.Add(Ui.Text(Tr.T("game.events.timerNote"), "why"));
            body.Add(Ui.Text(Tr.T("game.events.rewardNote"), "why"));
            if (message != null) body.Add(Ui.Text(message, "notice"));
            // Until data arrives, only the intro notes and any error are shown.
            if (data == null) return;
            // Mail is shown only while there is at least one parcel.
            if (data["mail"] is JArray mail && mail.Count > 0) body.Add(Mail(mail));
            // Orders and the pass share the orders object; Pass reads its pass, pack and badges
            // fields.
            if (data["orders"] is JObject o)
            {
                body.Add(Orders(o));
                body.Add(Pass(o));
            }
            // The next theme clock does not reload at zero, unlike the next season clock below.
            if (data["nextTheme"] is JObject next) body.Add(Clock(Stamp(next["startsAt"]),
                t => Tr.T("game.events.nextTheme", ("name", (string)next["name"]), ("time", t)),
                reload: false, cls: "ev-next"));
            if (data["nextSeason"] is JObject season) body.Add(Clock(Stamp(season["startsAt"]),
                t => Tr.T("game.events.nextSeason", ("name", (string)season["name"]), ("time", t)),
                reload: true, cls: "ev-next"));
            // Live adds its own cards to body because it can produce a player card, an admin card,
            // both or none.
            if (data["live"] is JObject live) Live(live);
            if (data["premiere"] is JObject premiere) body.Add(Premiere(premiere));
            if (data["raid"] is JObject raid) body.Add(Raid(raid));
            foreach (var e in (data["events"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                body.Add(Card(e));
            // Fills every new clock label at once, so none stays empty until the next one second
            // tick.
            Tick();
        }

        /// <summary>
        /// Every card gets ev-card. A null cls adds no second class.
        /// </summary>
        static VisualElement Box(string cls)
        {
            var v = new VisualElement();
            v.AddToClassList("ev-card");
            if (cls != null) v.AddToClassList(cls);
            return v;
        }

        /// <summary>
        /// Adds the title, a chip with the period text, an optional tag and a reset countdown that
        /// reloads the data at zero. The season flag picks the season-end text instead of the reset
        /// text.
        /// </summary>
        void Head(VisualElement card, string name, string period, long resetAt,
                  string tag = null, bool season = false)
        {
            card.Add(Ui.Text(name, "section"));
            var when = Ui.Row("ev-when", Ui.Chip(period));
            if (tag != null) when.Add(Ui.Text(tag, "ev-theme-tag"));
            when.Add(Clock(resetAt, t => Tr.T(season ? "game.events.seasonEndsIn"
                                                     : "game.events.resetIn", ("time", t)),
                reload: true));
            card.Add(when);
        }

        /// <summary>
        /// Draws one row per parcel, each with its own claim button, plus a single claim-all button
        /// that posts without an id.
        /// </summary>
        VisualElement Mail(JArray mail)
        {
            var box = Box("ev-mail");
            box.Add(Ui.Text(Tr.T("game.events.mailTitle"), "section"));
            box.Add(Ui.Text(Tr.T("game.events.mailNote"), "desc"));
            foreach (var m in mail.OfType<JObject>())
            {
                var reward = Reward();
                // Each property of resources is a resource name mapped to an amount, shown with
                // that resource's icon.
                foreach (var res in (m["resources"] as JObject)?.Properties()
                         ?? Enumerable.Empty<JProperty>())
                    reward.Add(Amount(Ui.ResIcon(res.Name), (double)res.Value));
                // Speedups are listed with their count and size; a missing n shows as 0.
                foreach (var su in (m["speedups"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    reward.Add(Amount("hud/badania", (double?)su["n"] ?? 0, (string)su["size"]));
                if (m["legendary"] is JObject leg) reward.Add(Ui.Text(
                    "★ " + Tr.Num((double?)leg["n"] ?? 0) + " " + (string)leg["name"], "ev-legend"));
                foreach (var c in (m["cosmetics"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    reward.Add(Cosmetic(c));
                // Parts are added only when above zero. A missing value compares as false and is
                // skipped.
                if ((double?)m["parts"] > 0) reward.Add(Amount("hud/statek", (double)m["parts"]));
                var what = Ui.Row("ev-what", Ui.Text((string)m["eventName"], "ev-what-name"));
                // Tier numbers are listed for every kind except premiere. For a premiere parcel
                // the list stays empty and the tiers line is left out.
                var tiers = (string)m["kind"] != "premiere"
                    ? (m["tiers"] as JArray)?.Select(n => Tr.Num((double)n)).ToList()
                      ?? new List<string>()
                    : new List<string>();
                if (tiers.Count > 0)
                    what.Add(Ui.Text(Tr.T("game.events.mailTiers", ("tiers", string.Join(", ", tiers))), "why"));
                // The auto-claim clock does not reload. Stamp turns a missing autoAt into 0, which
                // reads as already due.
                what.Add(Clock(Stamp(m["autoAt"]), t => Tr.T("game.events.mailAuto", ("time", t)), cls: "why"));
                // The id is read once while the row is built, so the button claims the parcel it
                // was drawn for.
                var id = (string)m["id"];
                box.Add(Ui.Row("ev-ord-row", what, reward,
                    Ui.Act(Tr.T("game.events.claim"), () => ClaimMail(id), cls: "primary")));
            }

            // Claim-all shows the parcel count (3 parcels give n = 3) and posts an empty object.
            box.Add(Ui.Act(Tr.T("game.events.mailClaimAll", ("n", Tr.Num(mail.Count))),
                () => ClaimMail(null), cls: "primary"));
            return box;
        }

        /// <summary>
        /// Draws each order day in turn. First comes a header: today, or an earlier day with its
        /// auto-claim clock. Then there is one row per task with progress and an action, and
        /// finally the day's pack row.
        /// </summary>
        VisualElement Orders(JObject o)
        {
            var box = Box("ev-orders");
            Head(box, Tr.T("game.orders.title"),
                 Tr.T("game.orders.swapsLeft", ("n", Tr.Num((double?)o["swapsLeft"] ?? 0))),
                 Stamp(o["resetAt"]));
            box.Add(Ui.Text(Tr.T("game.orders.note", ("days", Tr.Num((double?)o["keepDays"] ?? 3))), "desc"));
            // Swaps left is read once for the whole list. A swap button appears only on today's
            // rows while this is above zero.
            var swaps = (int?)o["swapsLeft"] ?? 0;
            // The same pack object gives every day's pack reward and its pass points.
            var pack = o["pack"] as JObject;
            foreach (var d in (o["days"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var day = (long?)d["day"] ?? 0;
                // Only an explicit true counts as today; earlier days show the auto-claim
                // countdown instead.
                var today = (bool?)d["today"] == true;
                if (today) box.Add(Ui.Text(Tr.T("game.orders.today"), "ev-ord-day"));
                else box.Add(Ui.Row("ev-ord-dayrow", Ui.Text(Tr.T("game.orders.earlier"), "ev-ord-day"),
                    Clock(Stamp(d["autoAt"]), t => Tr.T("game.orders.autoIn", ("time", t)), cls: "why")));
                var tasks = (d["tasks"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                foreach (var t in tasks)
                {
                    var index = (int?)t["index"] ?? 0;
                    var done = (bool?)t["done"] == true;
                    // The goal is at least 1, so a missing or zero goal reads as 1; progress 0
                    // then shows 0 / 1.
                    var goal = Math.Max(1, (double?)t["goal"] ?? 1);
                    var progress = (double?)t["progress"] ?? 0;
                    var left = Ui.Row("ev-what",
                        Ui.Text((string)t["name"], "ev-what-name"),
                        Ui.Text((string)t["desc"], "why"));
                    var bar = Ui.Row("ev-ord-progress",
                        Ui.Text(Tr.Num(progress) + " / " + Tr.Num(goal), "why"),
                        Ui.Bar(progress, goal));
                    VisualElement act = null;
                    // Action precedence: a claimed task shows a label and a done task offers
                    // Claim. Otherwise Swap appears only for today while swaps are left, and any
                    // other task gets no action.
                    if ((bool?)t["claimed"] == true)
                        act = Ui.Text(Tr.T("game.events.claimed"), "ev-state");
                    else if (done)
                        act = Ui.Act(Tr.T("game.events.claim"),
                            () => ClaimOrder(day, index), cls: "primary");
                    else if (today && swaps > 0)
                        act = Ui.Act(Tr.T("game.orders.swap"),
                            () => Swap(index), cls: "ev-swap");
                    var row = Ui.Row("ev-ord-row", left, bar,
                        OrderReward((t["reward"] as JObject), 0));
                    if (act != null) row.Add(act);
                    if (done) row.AddToClassList("done");
                    box.Add(row);
                }

                // A day with no tasks never counts as all done, so its pack stays locked.
                var allDone = tasks.Count > 0 && tasks.All(x => (bool?)x["done"] == true);
                VisualElement packState;
                // full means the pack is claimed, and half shows its own label. Any other value
                // offers the pack claim once every task is done.
                switch ((string)d["pack"])
                {
                    case "full": packState = Ui.Text(Tr.T("game.events.claimed"), "ev-state"); break;
                    case "half": packState = Ui.Text(Tr.T("game.orders.packHalf"), "ev-state"); break;
                    default:
                        packState = allDone
                            ? Ui.Act(Tr.T("game.orders.packClaim"),
                                () => ClaimOrder(day, null), cls: "primary")
                            : Ui.Text(Tr.T("game.orders.packLocked"), "ev-state");
                        break;
                }
                // The pack row shows the pack's pass points next to its reward. A missing pack
                // gives an empty reward and 0 points.
                var packRow = Ui.Row("ev-ord-row",
                    Ui.Row("ev-what", Ui.Text(Tr.T("game.orders.pack"), "ev-what-name")),
                    OrderReward(pack, (double?)pack?["passPoints"] ?? 0), packState);
                packRow.AddToClassList("ev-ord-pack");
                box.Add(packRow);
            }

            return box;
        }

        /// <summary>Przepustka: punkty i progi z nagrodami.</summary>
        VisualElement Pass(JObject o)
        {
            // A missing pass object becomes an empty one, so the card still renders with zero
            // points, no tiers and a reset stamp of 0.
            var p = o["pass"] as JObject ?? new JObject();
            var box = Box("ev-pass");
            Head(box, Tr.T("game.orders.passTitle"), Tr.T("game.orders.passFree"), Stamp(p["resetAt"]));
            box.Add(Ui.Text(Tr.T("game.orders.passNote",
                ("n", Tr.Num((double?)o["pack"]?["passPoints"] ?? 0))), "desc"));
            var points = (double?)p["points"] ?? 0;
            var tiers = (p["tiers"] as JArray)?.OfType<JObject>().ToList()
                        ?? new List<JObject>();
            box.Add(Ui.Text(Tr.T("game.events.myPoints", ("points", Tr.Num(points))), "ev-points"));
            // The bar's maximum is the last tier's points, or 1 with no tiers. The code takes the
            // last element, so tiers are expected in ascending order.
            box.Add(Ui.Bar(points, (double?)tiers.LastOrDefault()?["points"] ?? 1));
            foreach (var t in tiers)
            {
                var reached = (bool?)t["reached"] == true;
                // Unreached tiers show the missing points, clamped at zero: a 500-point tier with
                // 320 points shows 180.
                var row = Ui.Row("ev-tier",
                    Ui.Text(Tr.T("game.events.tier", ("n", Tr.Num((double?)t["n"] ?? 0))), "ev-tier-n"),
                    Ui.Text(Tr.T("game.events.tierPoints", ("points", Tr.Num((double?)t["points"] ?? 0))),
                        "ev-tier-pts"),
                    OrderReward((t["reward"] as JObject), 0),
                    Ui.Text(reached ? Tr.T("game.orders.passReached")
                        : Tr.T("game.events.missing",
                            ("points", Tr.Num(Math.Max(0, ((double?)t["points"] ?? 0) - points)))),
                        reached ? "ok" : "why"));
                if (reached) row.AddToClassList("done");
                box.Add(row);
            }

            // The badges line appears only when the count is above zero; a missing field is
            // skipped.
            if ((double?)o["badges"] > 0)
                box.Add(Ui.Text(Tr.T("game.orders.badges", ("n", Tr.Num((double?)o["badges"] ?? 0))), "desc"));
            return box;
        }

        /// <summary>Wydarzenie live: karta dla graczy oraz formularz startu i stopu dla admina.</summary>
        void Live(JObject l)
        {
            // The player card is drawn only when an event object exists. An inactive event shows
            // an over text instead of a clock.
            if (l["event"] is JObject e)
            {
                var box = Box("ev-live");
                var on = (bool?)e["active"] == true;
                box.Add(Ui.Text((string)e["name"], "section"));
                box.Add(Ui.Row("ev-when", Ui.Chip(Tr.T("game.events.live.tag")),
                    on ? Clock(Stamp(e["endsAt"]), t => Tr.T("game.events.live.endsIn", ("time", t)),
                            reload: true, cls: "why")
                       : Ui.Text(Tr.T("game.events.live.over"), "why")));
                box.Add(Ui.Text((string)e["desc"], "desc"));
                var eventNote = (string)e["note"];
                if (!string.IsNullOrEmpty(eventNote))
                    box.Add(Ui.Text(Tr.T("game.events.live.note", ("note", eventNote)), "desc"));
                // A missing room object gives a null name in the where text, and a missing boss
                // level shows 0.
                box.Add(Ui.Text(Tr.T("game.events.live.where",
                    ("room", (string)(e["room"] as JObject)?["name"]),
                    ("level", Tr.Num((double?)e["bossLevel"] ?? 0))), "ev-points"));
                var joined = (bool?)e["joined"] == true;
                // A missing badge becomes an empty object, so its name and id read as null.
                var badge = e["badge"] as JObject ?? new JObject();
                var joinState = Ui.Text(
                    Tr.T(joined ? "game.events.live.joined" : "game.events.live.join",
                         ("n", Tr.Num((double?)e["participants"] ?? 0)),
                         ("badge", (string)badge["name"])), "ev-points");
                if (joined) joinState.AddToClassList("ok");
                box.Add(joinState);
                box.Add(Ui.Row("ev-cosm", Ui.Icon("kolekcja/" + (string)badge["id"], 22f),
                    Ui.Text((string)badge["name"])));
                body.Add(box);
            }

            // The admin card is built only when the payload has an admin object.
            if (l["admin"] is not JObject admin) return;
            var adminBox = Box("ev-live-admin");
            adminBox.Add(Ui.Text(Tr.T("game.events.live.adminTitle"), "section"));
            adminBox.Add(Ui.Text(Tr.T("game.events.live.adminNote"), "desc"));
            if (admin["suggest"] is JObject s)
            {
                // The suggested start is a millisecond stamp, shown in local time with weekday,
                // day, month and hour in the translation culture.
                var when = DateTimeOffset.FromUnixTimeMilliseconds(Stamp(s["at"])).ToLocalTime()
                    .ToString("dddd, d MMMM HH:mm", Tr.Culture);
                adminBox.Add(Ui.Text(Tr.T("game.events.live.suggest", ("when", when),
                    ("zone", Tr.T("game.events.live.zone." + (string)s["zone"]))), "why"));
            }
            var templates = (admin["templates"] as JArray)?.OfType<JObject>().ToList()
                            ?? new List<JObject>();
            var names = templates.Select(t =>
                Tr.T("game.events.live.template", ("name", (string)t["name"]),
                    ("minutes", Tr.Num((double?)t["minutes"] ?? 0)))).ToList();
            // The starting index is clamped to the list. With 3 templates and a stored 5 it
            // becomes 2. With no templates Math.Min gives -1, which Math.Max raises to 0.
            var template = new DropdownField(Tr.T("game.events.live.templateLabel"), names,
                Math.Max(0, Math.Min(liveTemplate, names.Count - 1)));
            // The choice is stored in liveTemplate so it survives the next rebuild.
            template.RegisterValueChangedCallback(_ => liveTemplate = template.index);
            var room = new TextField(Tr.T("game.events.live.roomLabel"))
            { maxLength = 60, value = liveRoom };
            room.textEdition.placeholder = Tr.T("game.events.live.roomHint");
            // Typed text goes straight into the backing fields, which the start button reads when
            // clicked.
            room.RegisterValueChangedCallback(ev => liveRoom = ev.newValue);
            var note = new TextField(Tr.T("game.events.live.noteLabel"))
            { maxLength = 200, value = liveNote };
            note.textEdition.placeholder = Tr.T("game.events.live.noteHint");
            note.RegisterValueChangedCallback(ev => liveNote = ev.newValue);
            foreach (var f in new VisualElement[] { template, room, note })
            { f.AddToClassList("field"); adminBox.Add(f); }
            // The start button reads the template index and texts at click time and clamps the
            // index again. It sends an empty template id when there are no templates.
            var acts = Ui.Row("instant-acts",
                Ui.Act(Tr.T("game.events.live.start"), () => Post(
                    "/api/events/live/start",
                    new
                    {
                        template = templates.Count > 0
                            ? (string)templates[Math.Max(0, Math.Min(liveTemplate, templates.Count - 1))]["id"]
                            : "",
                        room = liveRoom, note = liveNote,
                    },
                    _ => Tr.T("game.events.live.started")), cls: null));
            // Stop is offered only while the event is active.
            if ((bool?)(l["event"] as JObject)?["active"] == true)
                acts.Add(Ui.Act(Tr.T("game.events.live.stop"), () => Post(
                    "/api/events/live/stop", new { },
                    _ => Tr.T("game.events.live.stopped")), cls: "danger"));
            adminBox.Add(acts);
            body.Add(adminBox);
        }

        /// <summary>
        /// Draws the raid card: era chip and countdown, pool progress for an active raid, damage
        /// tiers, pool reward and the list of rooms.
        /// </summary>
        VisualElement Raid(JObject r)
        {
            var box = Box("ev-raid");
            var on = (bool?)r["active"] == true;
            box.Add(Ui.Text((string)r["name"], "section"));
            // Era defaults to 1 when missing. The clock counts to the end while active and to the
            // start otherwise, and both reload at zero so the card switches state.
            box.Add(Ui.Row("ev-when", Ui.Chip(Tr.T("game.events.raid.tag",
                                                    ("era", Ui.Roman((int?)r["era"] ?? 1)))),
                on ? Clock(Stamp(r["endsAt"]), t => Tr.T("game.events.raid.endsIn", ("time", t)), reload: true)
                   : Clock(Stamp(r["startsAt"]), t => Tr.T("game.events.raid.startsIn", ("time", t)), reload: true)));
            box.Add(Ui.Text((string)r["desc"], "desc"));
            var max = (double?)r["poolMax"] ?? 0;
            // Pool figures appear only for an active raid with a positive maximum.
            if (on && max > 0)
            {
                var left = Math.Max(0, (double?)r["pool"] ?? 0);
                var who = Tr.Num((double?)r["participants"] ?? 0);
                box.Add(Ui.Text((bool?)r["done"] == true
                    ? Tr.T("game.events.raid.done", ("n", who))
                    : Tr.T("game.events.raid.pool",
                        ("left", Tr.Num(left)), ("max", Tr.Num(max)), ("n", who)),
                    "ev-points"));
                // The bar shows damage dealt as maximum minus what is left: poolMax 1000 and pool
                // 250 fill 750 of 1000. A negative pool is clamped to 0, which fills the bar.
                box.Add(Ui.Bar(max - left, max));
                box.Add(Ui.Text(Tr.T("game.events.raid.mine",
                    ("n", Tr.Num((double?)r["myDamage"] ?? 0))), "ev-points"));
            }

            // Each tier row shows its damage threshold and a reward text; reached tiers add a paid
            // label.
            foreach (var t in (r["tiers"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var reached = (bool?)t["reached"] == true;
                var row = Ui.Row("ev-tier",
                    Ui.Text(Tr.T("game.events.tier", ("n", Tr.Num((double?)t["n"] ?? 0))), "ev-tier-n"),
                    Ui.Text(Tr.T("game.events.raid.damage", ("n", Tr.Num((double?)t["damage"] ?? 0))),
                        "ev-tier-dmg"),
                    Ui.Row("ev-reward", Ui.Row("ev-amount",
                        Ui.Icon("hud/badania", 14f), Ui.Text((string)t["reward"]))));
                if (reached)
                {
                    row.AddToClassList("done");
                    row.Add(Ui.Text(Tr.T("game.events.raid.paid"), "ok"));
                }
                box.Add(row);
            }

            box.Add(Ui.Text(Tr.T("game.events.raid.poolReward",
                ("metal", Tr.Num((double?)r["poolMetal"] ?? 0))), "desc"));
            // Room names are joined with commas. With no rooms, the text after the label is empty.
            var rooms = (r["rooms"] as JArray)?.OfType<JObject>()
                .Select(x => Tr.T("game.events.raid.room", ("name", (string)x["name"]),
                    ("level", Tr.Num((double?)x["level"] ?? 0)))) ?? Enumerable.Empty<string>();
            var names = string.Join(", ", rooms);
            box.Add(Ui.Text(Tr.T("game.events.raid.rooms") + " " + names, "desc"));
            box.Add(Ui.Text(Tr.T("game.events.raid.note"), "why"));
            return box;
        }

        /// <summary>Premiera: etapy, wymagania, status i postęp.</summary>
        VisualElement Premiere(JObject p)
        {
            var box = Box("ev-prem");
            // Era defaults to 2 when missing, unlike the raid's default of 1.
            var era = Ui.Roman((int?)p["era"] ?? 2);
            box.Add(Ui.Text((string)p["name"], "section"));
            var when = Ui.Row("ev-when", Ui.Chip(Tr.T("game.events.premiere.tag", ("era", era))));
            // When active, the end countdown runs. When over, a fixed text shows. Otherwise the
            // start countdown runs.
            if ((bool?)p["active"] == true)
                when.Add(Clock(Stamp(p["endsAt"]), 
                    t => Tr.T("game.events.premiere.endsIn", ("time", t)), reload: true, cls: "why"));
            else if ((bool?)p["over"] == true)
                when.Add(Ui.Text(Tr.T("game.events.premiere.over"), "why"));
            else when.Add(Clock(Stamp(p["startsAt"]), 
                t => Tr.T("game.events.premiere.startsIn", ("time", t)), reload: true, cls: "why"));
            // Formats a stamp as local day and short month in the translation culture. A missing
            // stamp gives the Unix epoch date.
            string Day(JToken at)
            {
                var d = DateTimeOffset.FromUnixTimeMilliseconds(Stamp(at)).ToLocalTime();
                return d.ToString("d MMM", Tr.Culture);
            }

            box.Add(when);
            box.Add(Ui.Text((string)p["desc"], "desc"));
            var eligible = (bool?)p["eligible"] == true;
            if (!eligible) box.Add(Ui.Text(Tr.T("game.events.premiere.notEligible", ("era", era)),
                "notice"));
            foreach (var stage in (p["stages"] as JArray)?.OfType<JObject>()
                     ?? Enumerable.Empty<JObject>())
            {
                var finished = (bool?)stage["done"] == true;
                var failed = (bool?)stage["over"] == true;
                var active = (bool?)stage["live"] == true;
                var qualified = (bool?)stage["qualified"] == true;
                // State precedence: done, then failed, then live, then upcoming. The same word is
                // a CSS class and the suffix of the state text key.
                var state = finished ? "done" : failed ? "failed" : active ? "live" : "upcoming";
                var card = new VisualElement();
                card.AddToClassList("ev-prem-stage");
                card.AddToClassList(state);
                // Finished stages show an icon instead of their number.
                var icon = finished ? Ui.Icon("kolekcja/premiera_etap", 20f)
                    : Ui.Text(Tr.Num((double?)stage["n"] ?? 0), "ev-prem-n");
                card.Add(Ui.Row("ev-prem-head", icon, Ui.Text((string)stage["name"], "ev-what-name"),
                    Ui.Text(Tr.T("game.events.premiere.days", 
                        ("from", Day(stage["startsAt"])), ("to", Day(stage["endsAt"]))), "why"),
                    Ui.Text(Tr.T("game.events.premiere.state." + state), "ev-prem-state")));
                card.Add(Ui.Text((string)stage["desc"], "why"));
                if (active) card.Add(Clock(Stamp(stage["endsAt"]), 
                    t => Tr.T("game.events.premiere.stageEndsIn", ("time", t)), reload: true, cls: "why"));
                // Goal and progress are shown only when goal is a number, and the bar's maximum is
                // at least 1.
                if (stage["goal"] is JValue goal && goal.Type is JTokenType.Integer
                    or JTokenType.Float)
                {
                    var progress = (double?)stage["progress"] ?? 0;
                    card.Add(Ui.Text(Tr.T("game.events.premiere.goal", ("progress", Tr.Num(progress)),
                        ("goal", Tr.Num((double)goal)), ("unit", (string)stage["unit"])),
                        "ev-points"));
                    card.Add(Ui.Bar(progress, Math.Max(1, (double)goal)));
                }
                // The player's own line appears only for eligible players on an active or failed
                // stage.
                if (eligible && (active || failed))
                {
                    // Text choice for a qualified player: paid when the stage is both done and
                    // over, qualifiedDone when done, mineOver when over, else qualified. An
                    // unqualified player sees mineOver when over, else mine.
                    var mine = Ui.Text(Tr.T(qualified ? finished && failed ? "game.events.premiere.paid"
                            : finished ? "game.events.premiere.qualifiedDone"
                            : failed ? "game.events.premiere.mineOver"
                            : "game.events.premiere.qualified"
                            : failed ? "game.events.premiere.mineOver" : "game.events.premiere.mine", 
                        ("n", Tr.Num((double?)stage["myPoints"] ?? 0)),
                        ("min", Tr.Num((double?)stage["minPoints"] ?? 0))), "ev-points");
                    if (qualified && finished) mine.AddToClassList("ok");
                    card.Add(mine);
                }

                box.Add(card);
            }

            // Reward entries are strings, joined with commas after the reward label.
            var bonus = ((p["reward"] as JArray)?.Select(x => (string)x) ?? Enumerable.Empty<string>());
            box.Add(Ui.Text(Tr.T("game.events.premiere.reward") + " " + string.Join(", ", bonus), "desc"));
            if (p["completion"] is JObject cp)
            {
                var cosmetic = cp["cosmetic"] as JObject ?? new JObject();
                // The completion cosmetic is passed with owned false, so it always shows the
                // not-owned text and no owned class.
                box.Add(Ui.Row("ev-prem-complete", Ui.Icon("kolekcja/" + (string)cp["badgeId"], 28f),
                    Cosmetic(new JObject
                    {
                        ["id"] = cosmetic["id"],
                        ["name"] = cosmetic["name"],
                        ["owned"] = false,
                    }),
                    Ui.Text(Tr.T("game.events.premiere.completion",
                        ("badge", (string)cp["badge"]),
                        ("cosmetic", (string)cosmetic["name"]),
                        ("min", Tr.Num((double?)cp["minStages"] ?? 0)),
                        ("have", Tr.Num((double?)cp["qualified"] ?? 0))), "why")));
            }
            return box;
        }

        VisualElement Card(JObject e)
        {
            // A theme object marks a themed card. Both season and special periods show the
            // season-end text, but only season adds the ev-season class.
            var theme = e["theme"] is JObject;
            var season = (string)e["period"] == "season";
            var endsWithSeason = season || (string)e["period"] == "special";
            var card = Box(theme ? "ev-theme" : null);
            if (season) card.AddToClassList("ev-season");
            Head(card, (string)e["name"], (string)e["periodLabel"], Stamp(e["resetAt"]),
                 theme ? Tr.T("game.events.themeTag") : null, endsWithSeason);
            card.Add(Ui.Text((string)e["desc"], "desc"));
            var points = (double?)e["points"] ?? 0;
            card.Add(Ui.Text(Tr.T("game.events.myPoints", ("points", Tr.Num(points))), "ev-points"));
            // The tier multiplier line appears only when the multiplier is above 1.
            if ((double?)e["tierMul"] is double tm && tm > 1)
                card.Add(Ui.Text(Tr.T("game.events.tierMul", ("mul", Tr.Num(tm))), "why"));
            var tiers = (e["tiers"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // The bar's maximum is the last tier's points, or 0 with no tiers.
            card.Add(Ui.Bar(points, (double?)tiers.LastOrDefault()?["points"] ?? 0));
            foreach (var t in tiers) card.Add(Tier(e, t, points));
            if (e["alliance"] is JObject ally) card.Add(AllianceGoal(ally));
            card.Add(Ui.Text(Tr.T("game.events.scoringTitle"), "ev-scoring"));
            foreach (var s in (e["scoring"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // A unit above 1 selects the per-unit wording, such as 5 points per 100; otherwise
                // the plain wording without a unit is used.
                var unit = (double?)s["unit"] is double u && u > 1;
                card.Add(Ui.Text(unit
                    ? Tr.T("game.events.scoringLinePer", ("label", (string)s["label"]),
                        ("points", Tr.Num((double?)s["per"] ?? 0)), ("unit", Tr.Num((double)s["unit"])))
                    : Tr.T("game.events.scoringLine", ("label", (string)s["label"]),
                        ("points", Tr.Num((double?)s["per"] ?? 0))), "why"));
            }

            return card;
        }

        /// <summary>
        /// Claimed shows a label, reached offers a Claim button for this event id and tier n, and
        /// otherwise the missing points are shown, clamped at zero. Claimed and reached rows both
        /// get the done class.
        /// </summary>
        VisualElement Tier(JObject e, JObject tier, double points)
        {
            var claimed = (bool?)tier["claimed"] == true;
            var reached = (bool?)tier["reached"] == true;
            var row = Ui.Row("ev-tier",
                Ui.Text(Tr.T("game.events.tier", ("n", Tr.Num((double?)tier["n"] ?? 0))), "ev-tier-n"),
                Ui.Text(Tr.T("game.events.tierPoints", ("points", Tr.Num((double?)tier["points"] ?? 0))),
                        "ev-tier-pts"),
                TierReward(tier));
            if (claimed || reached) row.AddToClassList("done");
            if (claimed) row.Add(Ui.Text(Tr.T("game.events.claimed"), "ok"));
            else if (reached)
            {
                var id = (string)e["id"];
                var n = (int?)tier["n"] ?? 0;
                row.Add(Ui.Act(Tr.T("game.events.claim"), () => Claim(id, n), cls: "primary"));
            }
            else row.Add(Ui.Text(Tr.T("game.events.missing",
                ("points", Tr.Num(Math.Max(0, ((double?)tier["points"] ?? 0) - points)))), "why"));
            return row;
        }

        /// <summary>Cel sojuszu: punkty i pasek widzi tylko członek, progi widzą wszyscy.</summary>
        VisualElement AllianceGoal(JObject a)
        {
            // One class prefix names the box, the bar and the tier rows.
            const string cls = "ev-ally";
            var box = Ui.Row(cls);
            var tiers = (a["tiers"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // Only members see points and a bar. The bar maximum is the last tier's points, or 0
            // with no tiers.
            if ((bool?)a["member"] == true)
            {
                var points = (double?)a["points"] ?? 0;
                box.Add(Ui.Text(Tr.T("game.events.allianceGoal",
                    ("tag", (string)a["tag"]), ("points", Tr.Num(points))), "ev-points"));
                var bar = Ui.Bar(points, (double?)tiers.LastOrDefault()?["points"] ?? 0);
                bar.AddToClassList(cls + "-bar");
                box.Add(bar);
            }
            else box.Add(Ui.Text(Tr.T("game.events.allianceGoalNone"), "desc"));
            // The counts-from clock appears only for a numeric stamp and does not reload at zero.
            if (a["countsFrom"] is JValue cf &&
                cf.Type is JTokenType.Integer or JTokenType.Float)
                box.Add(Clock((long)cf, t => Tr.T("game.events.allianceCountsIn", ("time", t))));
            foreach (var t in tiers)
            {
                var row = Ui.Row(cls + "-tier",
                    Ui.Text(Tr.T("game.events.tier", ("n", Tr.Num((double?)t["n"] ?? 0))), "ev-tier-n"),
                    Ui.Text(Tr.T("game.events.allianceGoalTier",
                        ("points", Tr.Num((double?)t["points"] ?? 0)),
                        ("marks", Tr.Num((double?)t["marks"] ?? 0)))));
                // Reached tiers get a check mark and the done class. Every tier is listed for
                // members and non-members alike.
                if ((bool?)t["reached"] == true) { row.AddToClassList("done"); row.Add(Ui.Text("✓", "ok")); }
                box.Add(row);
            }

            box.Add(Ui.Text(Tr.T("game.events.allianceGoalNote"), "why"));
            return box;
        }

        /// <summary>Wiersz nagrody - wspólna rodzina pigułek <c>.ev-reward</c> dla progów,
        ///          zleceń i poczty.</summary>
        static VisualElement Reward()
            => Ui.Row("ev-reward");

        /// <summary>
        /// Builds the pill row for an event tier: resources, speedups, legendary shards with a
        /// clickable portrait, and a cosmetic.
        /// </summary>
        static VisualElement TierReward(JObject tier)
        {
            var box = Reward();
            foreach (var res in (tier["reward"] as JObject)?.Properties()
                     ?? Enumerable.Empty<JProperty>())
                box.Add(Amount(Ui.ResIcon(res.Name), (double)res.Value));
            // A null speedups value compares as false, so a missing value is skipped just like
            // zero.
            if ((double?)tier["speedups"] > 0)
                box.Add(Amount("hud/badania", (double)tier["speedups"]));
            // The legend pill needs both a positive shard count and a legendary object.
            if ((double?)tier["legendaryShards"] > 0 && tier["legendary"] is JObject leg)
            {
                // Portret, liczba odłamków i pełne imię legendy.
                var legend = Ui.Row("ev-amount",
                    Ui.Portrait((string)leg["id"], 18f),
                    Ui.Text(Tr.Num((double)tier["legendaryShards"])),
                    Ui.Text((string)leg["name"], cls: "ev-size"));
                legend.AddToClassList("ev-legend");
                // Clicking the pill opens the officer with this legend's id.
                legend.RegisterCallback<ClickEvent>(_ => AcademyWindow.OpenOfficer((string)leg["id"]));
                box.Add(legend);
            }

            if (tier["cosmetic"] is JObject c) box.Add(Cosmetic(c));
            return box;
        }

        /// <summary>
        /// Builds reward pills for orders, packs and pass tiers. A null object gives an empty row,
        /// and pass points are added only when above zero.
        /// </summary>
        static VisualElement OrderReward(JObject r, double passPoints = 0)
        {
            var box = Reward();
            if (r == null) return box;
            foreach (var res in (r["resources"] as JObject)?.Properties()
                     ?? Enumerable.Empty<JProperty>())
                box.Add(Amount(Ui.ResIcon(res.Name), (double)res.Value));
            if (r["speedups"] is JObject s)
                box.Add(Amount("hud/badania", (double?)s["n"] ?? 0, (string)s["size"]));
            if ((double?)r["shards"] > 0)
                box.Add(Amount("przedmioty/odlamek", (double)r["shards"]));
            if ((double?)r["marks"] > 0)
                box.Add(Amount("hud/alians", (double)r["marks"]));
            // A badge is shown as text only when it is a non-empty string.
            if ((string)r["badge"] is string badge && badge.Length > 0)
                box.Add(Ui.Text(badge, cls: "ev-ord-pass"));
            if (passPoints > 0)
                box.Add(Ui.Text(Tr.T("game.orders.passPoints", ("n", Tr.Num(passPoints))), "ev-ord-pass"));
            return box;
        }

        /// <summary>Ikona i liczba obok, opcjonalnie z rozmiarem.</summary>
        static VisualElement Amount(string icon, double n, string size = null)
        {
            var row = Ui.Row("ev-amount", Ui.Icon(icon, 14f), Ui.Text(Tr.Num(n)));
            // An empty or null size adds nothing.
            if (!string.IsNullOrEmpty(size)) row.Add(Ui.Text(size, cls: "ev-size"));
            return row;
        }

        /// <summary>
        /// Owned cosmetics get the owned text and class. A missing owned flag counts as not owned.
        /// </summary>
        static VisualElement Cosmetic(JObject c)
        {
            var owned = (bool?)c["owned"] == true;
            var row = Ui.Row("ev-cosm",
                Ui.Icon("kolekcja/" + (string)c["id"], 18f),
                Ui.Text(Tr.T(owned ? "game.events.cosmeticOwned" : "game.events.cosmetic",
                             ("name", (string)c["name"]))));
            if (owned) row.AddToClassList("owned");
            return row;
        }

        /// <summary>
        /// Reads a numeric stamp. Anything else, including a missing token, gives 0, which every
        /// clock treats as already past.
        /// </summary>
        static long Stamp(JToken t) => t is JValue v &&
            v.Type is JTokenType.Integer or JTokenType.Float ? (long)v : 0;

        /// <summary>Etykieta-zegar odliczana w Tick; z reload dojście do zera przeładowuje dane.</summary>
        Label Clock(long at, Func<string, string> text, bool reload = false, string cls = "why")
        {
            // The label starts empty, and Tick fills it.
            var label = Ui.Text("", cls);
            // Registering ties the label to the current tree; Render clears the list before each
            // rebuild.
            clocks.Add((label, at, text, reload));
            return label;
        }

        /// <summary>
        /// Updates every registered label from the server-corrected time. It starts one Load when
        /// any reloading clock is at or past zero and no load is running.
        /// </summary>
        void Tick()
        {
            var reload = false;
            foreach (var (label, at, text, doReload) in clocks)
            {
                // Seconds left: with at 1 065 000, local now 995 000 and skew 5 000, left is (1
                // 065 000 − 1 000 000) / 1000 = 65.
                var left = (at - (Ui.Now + skew)) / 1000.0;
                if (doReload && left <= 0) reload = true;
                label.text = text(Time(left));
            }

            // The load is started without awaiting, because Tick runs from the scheduler.
            if (reload && !loading) _ = Load();
        }

        /// <summary>
        /// Rounds up to whole seconds and clamps negatives to 0. It then prints hours, minutes and
        /// seconds, with a day count in front once a full day is left.
        /// </summary>
        static string Time(double seconds)
        {
            var s = (long)Math.Max(0, Math.Ceiling(seconds));
            var time = $"{s % 86400 / 3600:00}:{s % 3600 / 60:00}:{s % 60:00}";
            // For example, 90 061.2 s rounds up to 90 062, which is 1 day and 3 662 s, so the
            // result is the day text for 1 plus 01:01:02. 59.1 s gives 00:01:00.
            return s >= 86400 ? Tr.T("game.events.daysShort", ("n", Tr.Num(s / 86400))) + " " + time : time;
        }
    }
}
