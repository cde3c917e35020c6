/*
 * Runs the academy panel inside a window. It fetches the base state from the server, adds the
 * light flyer to the ship list as one more ship, and rebuilds the whole body from that data after
 * every change. The navigation fields (crew, officerId, shipId, seat) make Render pick one of
 * three views: the era grid, one officer's study, or the crew tab. Do, BuyPack and Confirm each
 * post to the server and then call Load, so the next redraw shows the server's answer. Crew edits
 * stay in per-ship drafts until Confirm posts them or Reset drops them, and a one-second tick
 * keeps timers moving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Officer academy. A grid of commanders by era, with their stars and shard progress. Tap one to
    /// study it: role, rarity, level, shards toward the next star, training, and the ship it serves.
    /// Unlocking and star-ups are shard gates; training raises the level. A crew tab seats owned
    /// officers on each docked ship.
    /// </summary>
    public class AcademyWindow
    {
        /// <summary>The light flyer's id on the crew tab.</summary>
        public const string FlyerId = "latajacy_statek";

        /// <summary>The crew bonuses, in display order.</summary>
        static readonly string[] Bonuses = { "attack", "hp", "mining", "cargo", "speed", "travelTime", "research", "pvpAttack", "pvpHp" };

        /// <summary>Bonuses where less is better — they are shown with a minus sign.</summary>
        static readonly HashSet<string> BonusDown = new() { "travelTime", "research" };

        /// <summary>Orders for the officer grid, in the same order as the sort drop-down.</summary>
        static readonly string[] Sorts = { "power", "level", "stars", "name" };

        /// <summary>
        /// The scroll view returned by Window.Open. Every render clears it and refills it, and its
        /// scrollOffset is carried across redraws of the same view.
        /// </summary>
        ScrollView body;
        /// <summary>
        /// The /api/base response. Academy, Officers and Ships all read from it, and it stays null
        /// until a load succeeds.
        /// </summary>
        JObject data;
        /// <summary>
        /// Messages drawn at the top of every render. Actions set them, and Go clears both when the
        /// view changes.
        /// </summary>
        string notice, error;
        /// <summary>
        /// officerId selects the study view. shipId selects the crew tab's ship, and RenderCrew
        /// resets it to the first listed ship when it is null or not listed.
        /// </summary>
        string officerId, shipId;
        /// <summary>
        /// Key of the last rendered view, such as "crew:" plus a ship id, "off:" plus an officer
        /// id, or "grid". Render keeps the scroll position only while this key stays the same.
        /// </summary>
        string view;
        /// <summary>
        /// When true, the crew tab is shown, and it takes precedence over officerId in Render.
        /// </summary>
        bool crew;
        /// <summary>The working crew per ship, kept until it is confirmed or reset.</summary>
        readonly Dictionary<string, (List<string> bridge, List<string> below)> drafts = new();
        /// <summary>
        /// The selected seat for the next pick: a bridge index from 0 to Seats-1, -1 for below
        /// deck, or null for no selection. Pick reads it to place an officer.
        /// </summary>
        int? seat;
        /// <summary>
        /// The picker's sort key (one of Sorts) and filter text. They are kept across renders and
        /// ship switches.
        /// </summary>
        string sort = "power", filter = "";
        /// <summary>
        /// Set by Training when the last grid draw included the free-finish button. Tick uses it to
        /// redraw exactly once when the job enters the free window.
        /// </summary>
        bool freeShown;
        /// <summary>
        /// Drops from the last shard pack. It is non-null only while the summary should be shown,
        /// and the summary's Done button clears it.
        /// </summary>
        JArray packDrops;

        /// <summary>
        /// Each open builds a fresh instance, so no view state carries over between windows.
        /// </summary>
        public static void Open() => new AcademyWindow().Show();

        /// <summary>Opens the academy straight on a ship's crew.</summary>
        public static void OpenCrew(string ship) => new AcademyWindow { crew = true, shipId = ship }.Show();

        /// <summary>Opens the academy straight on one commander.</summary>
        public static void OpenOfficer(string officer) => new AcademyWindow { officerId = officer }.Show();

        /// <summary>
        /// Schedules Tick every 1000 ms on the body, then starts Load without awaiting it. The body
        /// stays empty until the first load finishes and renders.
        /// </summary>
        void Show()
        {
            body = Window.Open(Tr.T("game.academy.title"));
            body.schedule.Execute(Tick).Every(1000);
            Load();
        }

        /// <summary>
        /// On an ApiException only error is set and data keeps its previous value, so Render still
        /// draws the last known state under the error. Render runs on both paths.
        /// </summary>
        async Task Load()
        {
            try
            {
                // AddFlyer runs after the new data is assigned, because it appends to that
                // response's ship array.
                data = await Api.Get("/api/base");
                await AddFlyer();
            }
            catch (ApiException exc) { error = exc.Message; }
            Render();
        }

        /// <summary>The light flyer shows up on the crew tab as a ship of its own once it is unlocked.</summary>
        async Task AddFlyer()
        {
            JObject flyer;
            // This load's ship list, taken before the await lets another load replace the data.
            var ships = Academy?["ships"] as JArray;
            // A failed flyer fetch is swallowed: the crew tab just has no flyer, and no error is
            // shown.
            try { flyer = await Api.Get("/api/flyer"); }
            catch (ApiException) { return; }
            // ships is null when the response has no academy ships. A flyer that is not unlocked
            // is not added.
            if (ships == null || flyer["unlocked"]?.ToObject<bool?>() != true)
                return;
            // A missing dock becomes -2, which forces docked to false below. RenderCrew still
            // lists the flyer, because it lets flyers through without a dock check.
            var docked = flyer["dock"]?.ToObject<int?>() ?? -2;
            var crewData = flyer["crew"] as JObject;
            // The appended object has the same fields the crew tab reads from a real ship, and
            // "flyer": true marks it for IsFlyer. docked is true only when the flyer reports
            // docked, has a dock index of at least 0, and has no attack object. DeepClone gives
            // the node its own copies of the crew arrays.
            ships.Add(new JObject
            {
                ["id"] = FlyerId,
                ["flyer"] = true,
                ["shipName"] = Tr.T("game.flyer.title"),
                ["dock"] = docked,
                ["level"] = flyer["tier"]?.ToObject<int?>() ?? 1,
                ["crew"] = crewData?["bridge"]?.DeepClone() ?? new JArray(),
                ["below"] = crewData?["below"]?.DeepClone() ?? new JArray(),
                ["belowSlots"] = crewData?["belowMax"]?.ToObject<int?>() ?? 7,
                ["docked"] = flyer["docked"]?.ToObject<bool?>() == true && docked >= 0 && flyer["attack"] is not JObject,
            });
        }

        /// <summary>
        /// True only for entries added by AddFlyer. A null ship or a missing flag gives false.
        /// </summary>
        static bool IsFlyer(JObject ship) => ship?["flyer"]?.ToObject<bool?>() == true;

        /// <summary>
        /// Ui.Call wraps the post and returns a notice/error pair that replaces both current
        /// messages. The reload that follows redraws with fresh data.
        /// </summary>
        async Task Do(string path, object payload)
        {
            (notice, error) = await Ui.Call(() => Api.Post(path, payload));
            await Load();
        }

        /// <summary>
        /// packDrops is set before Load, so the render after the reload shows the summary against
        /// the updated shard counts.
        /// </summary>
        async Task BuyPack()
        {
            try
            {
                var packed = await Api.Post("/api/academy/shard-pack", new { });
                notice = (string)packed["text"];
                error = null;
                // A missing or empty drops array leaves packDrops null, so only the notice
                // appears.
                packDrops = packed["drops"] is JArray drops && drops.Count > 0 ? drops : null;
            }
            catch (ApiException exc) { error = exc.Message; notice = null; }
            await Load();
        }

        /// <summary>One card per commander the pack handed out — who got what, how many shards, and how
        /// close each is now to unlocking or the next star. Stays on screen until dismissed.</summary>
        void PackSummary(List<JObject> officers)
        {
            // Grouping by id and keeping the first entry means a duplicated commander id cannot
            // make ToDictionary throw.
            var byId = officers.GroupBy(c => (string)c["id"]).ToDictionary(g => g.Key, g => g.First());
            // Only called from RenderGrid after it has checked that packDrops is non-null.
            var drops = packDrops!.OfType<JObject>().ToList();
            var summary = new VisualElement();
            summary.AddToClassList("pack-summary");
            summary.Add(Ui.Text(Tr.T("game.academy.packSummary.title"), "section"));
            // The shard total adds each drop's n, and a missing n counts as 0. For example, drops
            // of 3 and 5 give 8 shards across 2 officers.
            summary.Add(Ui.Text(Tr.T("game.academy.packSummary.sub",
                ("shards", Tr.Plural(drops.Sum(d => (double?)d["n"] ?? 0), "game.academy.shardCount")),
                ("officers", Tr.Plural(drops.Count, "game.academy.packSummary.officers"))), "why"));
            var cards = Ui.Row("pack-cards");
            foreach (var drop in drops)
            {
                var id = (string)drop["commander"];
                // A commander missing from the current list gets a stub named by its id, with
                // shard counts taken from the drop's shards and need fields.
                var officer = byId.TryGetValue(id, out var known) ? known
                    : new JObject { ["id"] = id, ["name"] = id, ["shards"] = drop["shards"], ["shardsNeeded"] = drop["need"] };
                var card = new VisualElement();
                card.AddToClassList("pack-card");
                card.AddToClassList("r-" + Rarity(officer));
                // A null need means there is no next shard threshold. The bar then falls back to a
                // total of 1 and the text shows the max label.
                var need = officer["shardsNeeded"]?.ToObject<double?>();
                // Shards are floored and clamped at zero, so 7.6 shows as 7 and -1 shows as 0.
                var have = Math.Max(0, Math.Floor(officer["shards"]?.ToObject<double?>() ?? 0));
                var bar = Ui.Bar(have, need ?? 1);
                if (officer["canUnlock"]?.ToObject<bool?>() == true || officer["canStarUp"]?.ToObject<bool?>() == true)
                    bar.AddToClassList("ready");
                card.Add(Ui.Text(Name(officer), "name"));
                card.Add(Ui.Portrait(id, 72));
                card.Add(Ui.Text("+" + Tr.Num(drop["n"]?.ToObject<double?>() ?? 0), "pack-n"));
                card.Add(bar);
                // Shows have/need, for example "7/10", or the max label when need is null.
                card.Add(Ui.Text(need == null ? Tr.T("game.academy.shardsMax") : $"{Tr.Num(have)}/{Tr.Num(need.Value)}",
                    "why"));
                cards.Add(card);
            }
            summary.Add(cards);
            // Done only clears packDrops and redraws; it does not reload.
            summary.Add(new Button(() => { packDrops = null; Render(); }) { text = Tr.T("game.academy.packSummary.done") });
            body.Add(summary);
        }

        /// <summary>
        /// Null when data is null or has no academy object. Render then stops after drawing the
        /// messages.
        /// </summary>
        JObject Academy => data?["academy"] as JObject;

        /// <summary>
        /// Builds a new list from the current data on each call, so readers always see the latest
        /// load.
        /// </summary>
        List<JObject> Officers => (Academy?["officers"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        /// <summary>A commander by id.</summary>
        JObject Officer(string id) => string.IsNullOrEmpty(id) ? null : Officers.FirstOrDefault(o => (string)o["id"] == id);

        List<JObject> Ships => (Academy?["ships"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();

        /// <summary>
        /// Returns null when no ship matches, including for a null id.
        /// </summary>
        JObject Ship(string id) => Ships.FirstOrDefault(s => (string)s["id"] == id);

        /// <summary>The display name, else the name, else empty.</summary>
        static string Name(JObject c) => (string)c?["displayName"] ?? (string)c?["name"] ?? "";

        /// <summary>The officer's power as the server reports it.</summary>
        static double Power(JObject c) => c?["power"]?.ToObject<double?>() ?? 0;

        /// <summary>
        /// Draws n gold stars followed by grey ones up to five. For example, n=2 gives two stars
        /// and three greyed; for n of 5 or more, Math.Max leaves no grey ones.
        /// </summary>
        static string Stars(int n) => new string('★', n) + "<color=#4a5568>" + new string('★', Math.Max(0, 5 - n)) + "</color>";

        /// <summary>The four rarity classes; anything else reads as common.</summary>
        static string Rarity(JObject c) => (string)c["rarity"] is "rare" or "epic" or "legendary"
            ? (string)c["rarity"] : "common";

        /// <summary>
        /// Builds a roman-numeral heading, with the era's name only when a translation key for it
        /// exists, otherwise an empty name.
        /// </summary>
        static string EraHead(int era) => Tr.T("game.academy.eraHead", ("roman", Ui.Roman(era)),
            ("name", Tr.Has($"common.era.{era}") ? Tr.T($"common.era.{era}") : ""));

        /// <summary>
        /// The view key is computed from the same precedence used below: crew, then officer, then
        /// grid. The old offset is kept only when the key is unchanged, so switching views starts
        /// at the top.
        /// </summary>
        void Render()
        {
            var id = crew ? "crew:" + shipId : officerId != null ? "off:" + officerId : "grid";
            var keep = id == view ? body.scrollOffset : Vector2.zero;
            view = id;
            body.Clear();
            if (error != null) body.Add(Ui.Text(error, "error"));
            if (notice != null) body.Add(Ui.Text(notice, "notice"));
            // Without academy data only the messages are drawn.
            if (Academy == null) return;
            if (crew) RenderCrew();
            else if (Officer(officerId) is { } officer) RenderOfficer(officer);
            else RenderGrid();
            // Restored after the content is rebuilt, since Clear and the new content change the
            // scroll position.
            body.scrollOffset = keep;
        }

        /// <summary>
        /// Navigation resets messages and the selected seat. A null ship argument keeps the
        /// previous shipId.
        /// </summary>
        void Go(string officer, bool toCrew, string ship = null)
        {
            officerId = officer;
            crew = toCrew;
            if (ship != null) shipId = ship;
            notice = error = null;
            seat = null;
            Render();
        }

        void RenderGrid()
        {
            var academy = Academy;
            var officers = Officers;
            var gold = data["gold"]?.ToObject<double?>() ?? 0;
            // The cap chip falls back to the academy level when commanderCap is missing.
            body.Add(Ui.Row("chips",
                Ui.Chip($"{Tr.T("game.building.akademia")} {Tr.T("game.level.short", ("n", Tr.Num(academy["level"]?.ToObject<double?>() ?? 0)))} · {Tr.T("game.academy.cap", ("n", Tr.Num(academy["commanderCap"]?.ToObject<double?>() ?? academy["level"]?.ToObject<double?>() ?? 0)))}"),
                Ui.Chip(Tr.T("game.academy.owned", ("owned", Tr.Num(officers.Count(o => o["owned"]?.ToObject<bool?>() == true))), ("total", Tr.Num(officers.Count)))),
                Ui.Chip(Tr.Plural(gold, "shop.gold"))));
            // The pack button appears only when the server sends a shardPack object.
            if (academy["shardPack"] is JObject pack)
            {
                var have = Math.Floor(data["resources"]?["metal"]?.ToObject<double?>() ?? 0);
                var cost = pack["metal"]?.ToObject<double?>() ?? 0;
                var label = Tr.T("game.academy.shardPack") + " · " + Tr.T("common.res.metal") + " " + Tr.Num(cost)
                    + " → " + Tr.Plural(pack["shards"]?.ToObject<double?>() ?? 0, "game.academy.shardCount");
                // A failure check is passed only when the floored metal is below the cost, with
                // the shortfall shown as the reason. Otherwise the check is null.
                body.Add(Ui.Act(label, BuyPack, have < cost
                    ? JObject.FromObject(new { ok = false, reason = Tr.T("game.academy.shardPackNoMetal", ("have", Tr.Num(have)), ("n", Tr.Num(cost))) }) : null));
            }
            // The pack summary sits above the training bar and the era rows.
            if (packDrops != null) PackSummary(officers);
            Training();
            body.Add(Ui.Text(Tr.T("game.academy.hint"), "why"));
            // The crew button appears only when at least one ship exists.
            if (Ships.Count > 0) body.Add(Ui.Act(Tr.T("game.crew.open"), () => { Go(null, true); return Task.CompletedTask; }));
            if (officers.Count == 0) body.Add(Ui.Text(Tr.T("game.academy.empty"), "why"));
            // A missing era counts as era 1. Eras are listed in ascending order, and within each
            // era owned officers come first, since OrderByDescending on a bool puts true first.
            foreach (var era in officers.Select(o => (int?)o["era"] ?? 1).Distinct().OrderBy(e => e))
            {
                var tier = officers.Where(o => ((int?)o["era"] ?? 1) == era).ToList();
                body.Add(Ui.Text($"{EraHead(era)} · {tier.Count(o => o["owned"]?.ToObject<bool?>() == true)}/{tier.Count}", "section"));
                var row = Ui.Row("cards");
                foreach (var c in tier.OrderByDescending(o => o["owned"]?.ToObject<bool?>() == true)) row.Add(Tile(c));
                body.Add(row);
            }
        }

        /// <summary>The running training job with its timer; within its last five minutes it offers
        /// the free finish.</summary>
        void Training()
        {
            // Reset on every grid draw so Tick knows whether the current panel already holds the
            // button.
            freeShown = false;
            // Only a job whose kind is "train" gets a bar.
            if (!(Academy["job"] is JObject job) || (string)job["kind"] != "train") return;
            // finishAt is read as a number that both Ui.Eta and Ui.Left take.
            var finish = (long)job["finishAt"];
            var bar = Ui.Row("progress", Ui.Text(Tr.T("game.academy.training") + ": "
                + (Officer((string)job["commanderId"]) is JObject trainee ? Name(trainee) : (string)job["commanderId"]), null), Ui.Eta(finish));
            // The free finish is offered once the time left reaches Ui.FreeFinishSeconds or less.
            if (Ui.Left(finish) <= Ui.FreeFinishSeconds)
            {
                freeShown = true;
                bar.Add(Ui.Act(Tr.T("game.freeFinish"), () => Do("/api/base/finish-free", new { queue = "academy" })));
            }
            body.Add(bar);
        }

        /// <summary>A commander on the grid — the portrait, rarity, the era and role, the star count
        /// once owned, and the shard bar.</summary>
        VisualElement Tile(JObject c)
        {
            var owned = c["owned"]?.ToObject<bool?>() == true;
            // Tapping a tile opens that officer's study through Go.
            var tile = new Button(() => Go((string)c["id"], false));
            tile.AddToClassList("off-tile");
            tile.AddToClassList("r-" + Rarity(c));
            if (!owned) tile.AddToClassList("locked");
            // Flag tiles that can be unlocked or starred up right now.
            if (c["canUnlock"]?.ToObject<bool?>() == true || c["canStarUp"]?.ToObject<bool?>() == true)
                tile.AddToClassList("ready");
            tile.Add(Ui.Portrait((string)c["id"], 64));
            tile.Add(Ui.Text(Name(c), "name"));
            // The subline shows the era tier and the role label, and adds the PvP tag only for
            // officers flagged pvp.
            var head = $"{Tr.T("game.academy.tier", ("n", c["era"]?.ToObject<int?>() ?? 1))} · {Tr.T("game.role." + (string)c["role"])}"
                + (c["pvp"]?.ToObject<bool?>() == true ? " · " + Tr.T("game.academy.pvp") : "");
            tile.Add(Ui.Text(head, "sub"));
            if (owned) tile.Add(Ui.Rich(Stars(c["stars"]?.ToObject<int?>() ?? 0), "stars"));
            var needed = c["shardsNeeded"]?.ToObject<double?>();
            var shards = Math.Max(0, Math.Floor(c["shards"]?.ToObject<double?>() ?? 0));
            // With no next threshold the bar is drawn full as 1 of 1; otherwise it shows floored
            // shards out of needed.
            tile.Add(Ui.Bar(needed == null ? 1 : shards, needed ?? 1));
            tile.Add(Ui.Text(needed == null ? Tr.T("game.academy.shardsMax") : $"{Tr.Num(shards)}/{Tr.Num(needed.Value)}", "sub"));
            return tile;
        }

        /// <summary>One commander's study: shards, what they are worth, the star rules, and the crew
        /// line that names the hull he serves (or says plainly that he is in the reserve).</summary>
        void RenderOfficer(JObject c)
        {
            var academy = Academy;
            var owned = c["owned"]?.ToObject<bool?>() == true;
            // Level and stars default to 0 when missing.
            var level = c["level"]?.ToObject<int?>() ?? 0;
            var stars = c["stars"]?.ToObject<int?>() ?? 0;
            body.Add(Ui.Act("← " + Tr.T("game.academy.title"), () => { Go(null, false); return Task.CompletedTask; }, cls: "link"));
            body.Add(Ui.Row("off-head", Ui.Portrait((string)c["id"], 120), Ui.Text(Name(c), "section")));
            body.Add(Ui.Row("chips",
                Ui.Chip(Tr.T("game.role." + (string)c["role"])),
                Ui.Chip(Tr.T("game.academy.rarity." + Rarity(c))),
                Ui.Chip(EraHead(c["era"]?.ToObject<int?>() ?? 1)),
                Ui.Chip(Tr.T(c["pvp"]?.ToObject<bool?>() == true ? "game.academy.pvp" : "game.academy.pve"))));
            if (owned) body.Add(Ui.Rich(Stars(stars), "stars"));
            var xp = c["xp"]?.ToObject<double?>() ?? 0;
            var xpNext = c["xpNext"]?.ToObject<double?>();
            var line = Tr.T("game.level.full", ("n", level));
            if (owned) line += " · " + (xpNext != null
                ? Tr.T("game.academy.xpOf", ("xp", Tr.Num(xp)), ("next", Tr.Num(xpNext.Value)))
                : Tr.T("game.academy.xp", ("xp", Tr.Num(xp))));
            body.Add(Ui.Text(line, "sub"));
            if (owned)
            {
                var from = c["xpLevel"]?.ToObject<double?>() ?? 0;
                // The bar measures progress inside the current level: xp minus xpLevel over xpNext
                // minus xpLevel, with at least 1 as the total. For example, xp 150, xpLevel 100
                // and xpNext 200 give 50 of 100. A null xpNext draws a full bar.
                body.Add(xpNext == null ? Ui.Bar(1, 1) : Ui.Bar(xp - from, Math.Max(1, xpNext.Value - from)));
                // ranks is read as [level, name] pairs. The first pair in server order whose level
                // is above the current one names the next rank; for example, at level 4 with
                // [[5,…],[10,…]] it shows the level-5 rank.
                if (academy["ranks"] is JArray ranks && ranks.OfType<JArray>()
                    .FirstOrDefault(rank => (int)rank[0] > level) is { } next)
                    body.Add(Ui.Text(Tr.T("game.academy.nextRank", ("rank", (string)next[1]), ("level", Tr.Num((int)next[0]))), "sub"));
            }
            body.Add(Ui.Text((string)c["effectsText"] ?? "", "desc"));
            body.Add(Ui.Text((string)c["bio"] ?? "", "why"));
            var needed = c["shardsNeeded"]?.ToObject<double?>();
            var shards = Math.Max(0, Math.Floor(c["shards"]?.ToObject<double?>() ?? 0));
            // The label depends on the state: unlock for unowned officers, max stars when there is
            // no threshold, otherwise the next star number.
            var shardReason = !owned ? Tr.T("game.academy.shardsUnlock")
                : needed == null ? Tr.T("game.academy.shardsMaxStars") : Tr.T("game.academy.shardsStar", ("n", Tr.Num(stars + 1)));
            body.Add(Ui.Row("stat", Ui.Text(shardReason, "k"),
                Ui.Text(needed == null ? Tr.T("game.academy.shardsMax") : $"{Tr.Num(shards)}/{Tr.Num(needed.Value)}", "v")));
            body.Add(Ui.Bar(needed == null ? 1 : shards, needed ?? 1));
            // The shortfall, for example 7 of 10 leaves 3. It is null when there are enough shards
            // or no threshold, and it becomes the reason in the unlock and star-up checks.
            var shy = needed != null && shards < needed ? Tr.T("game.academy.needShards", ("n", Tr.Num(needed.Value - shards))) : null;
            // Legendaries are event prizes, not pack drops — a pointer to the events board.
            if (Rarity(c) == "legendary")
            {
                body.Add(Ui.Text(Tr.T("game.academy.legendarySource"), "why"));
                // Closes the academy window before opening the events board.
                body.Add(Ui.Act(Tr.T("game.academy.legendaryEvents"), () =>
                {
                    Window.Close();
                    EventsWindow.Open();
                    return Task.CompletedTask;
                }));
            }
            var id = (string)c["id"];
            // An unowned officer gets only the unlock action. The return skips star-up, training
            // and the crew lines.
            if (!owned)
            {
                body.Add(Ui.Act(Tr.T("game.academy.unlock"), () => Do("/api/academy/unlock", new { id }),
                    Check(c["canUnlock"]?.ToObject<bool?>() == true, shy), "primary"));
                return;
            }
            // Star-up is offered only while a next shard threshold exists.
            if (needed != null)
                body.Add(Ui.Act(Tr.T("game.academy.starUp", ("n", Tr.Num(stars + 1))),
                    () => Do("/api/academy/star-up", new { id }), Check(c["canStarUp"]?.ToObject<bool?>() == true, shy), "primary"));
            // A running training job for this officer replaces the training offer. The offer needs
            // a train object with a check.
            if (Academy["job"] is JObject job && (string)job["kind"] == "train" && (string)job["commanderId"] == id)
                body.Add(Ui.Text(Tr.T("game.academy.training") + "…", "sub"));
            else if (c["train"] is JObject train && train["check"] != null)
            {
                body.Add(Ui.Text(Ui.Cost(train["cost"]) + " · " + BaseView.Duration(train["seconds"]?.ToObject<double?>() ?? 0), "sub"));
                // The server's check object goes straight to Ui.Act, and the target level is one
                // above the current level.
                body.Add(Ui.Act(Tr.T("game.academy.trainTo", ("level", level + 1)), () => Do("/api/academy/train", new { id }), train["check"], "primary"));
            }
            // serves is null when fleetId is null or names no listed ship, and the text then says
            // reserve.
            var fleetId = (string)c["fleetId"];
            var serves = Ship(fleetId);
            body.Add(Ui.Text(serves != null
                ? Tr.T("game.crew.serves", ("ship", (string)serves["shipName"]))
                : Tr.T("game.academy.reserve"), "sub"));
            // Jumps to the ship he serves, or keeps the previous shipId when he is in reserve.
            if (Ships.Count > 0)
                body.Add(Ui.Act(Tr.T("game.crew.open"), () => { Go(null, true, serves != null ? fleetId : null); return Task.CompletedTask; }));
        }

        /// <summary>
        /// Builds the same {ok, reason} shape that the server's checks use, for client-side gates.
        /// </summary>
        static JObject Check(bool ok, string reason) => JObject.FromObject(new { ok, reason });

        /// <summary>Bridge seats per ship; three when the server leaves the count out.</summary>
        int Seats => Academy["crewSlots"]?.ToObject<int?>() ?? 3;

        /// <summary>
        /// Fraction applied to below-deck power and bonuses; 0.5 when the server leaves it out.
        /// </summary>
        double BelowShare => Academy["belowShare"]?.ToObject<double?>() ?? 0.5;

        /// <summary>Whether a ship has no warship left — its crew only decorates the wreck.</summary>
        bool Wreck(string id)
        {
            // The server's wreck flag wins when present. Otherwise a fleet counts as a wreck only
            // if it has units and all of them have hp of 0 or less. A missing fleet or an empty
            // unit list gives false, which covers the flyer.
            var fleet = (data["fleets"] as JArray)?.OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
            var units = (fleet?["units"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            return fleet?["wreck"]?.ToObject<bool?>() ?? (units.Count > 0 && units.All(u => (double)u["hp"] <= 0));
        }

        /// <summary>The saved bridge and below-deck seats, the bridge padded to full length with blanks.</summary>
        (List<string> bridge, List<string> below) Saved(JObject ship)
        {
            // Ids that match no known officer are dropped before the list is padded or cut to
            // Seats. For example, with Seats 3 and crew ["a","zz"] where zz is unknown, the result
            // is ["a","",""]. Below-deck ids are kept as sent.
            var onBridge = (ship["crew"] as JArray)?.Select(x => (string)x).Where(x => Officer(x) != null).ToList()
                        ?? new List<string>();
            var bridge = Enumerable.Range(0, Seats).Select(i => i < onBridge.Count ? onBridge[i] : "").ToList();
            var below = (ship["below"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
            return (bridge, below);
        }

        /// <summary>The ship's working lists — bridge and below-deck — shown, picked and confirmed, one
        /// copy per ship so switching hulls keeps the other edits until confirm or reset.</summary>
        (List<string> bridge, List<string> below) Slots(JObject ship)
        {
            var id = (string)ship["id"];
            // The draft is built from Saved only the first time a ship is seen. Later reloads
            // leave an existing draft untouched.
            if (!drafts.TryGetValue(id, out var slots)) drafts[id] = slots = Saved(ship);
            // A kept draft gets the bridge seats a reload added since.
            while (slots.bridge.Count < Seats) slots.bridge.Add("");
            return slots;
        }

        /// <summary>Whether the ship's working crew differs from what the server has saved.</summary>
        bool Dirty(JObject ship)
        {
            // Slots creates the draft if it is absent. Both sides are padded to the same bridge
            // length, so blank seats compare equal, and the joined strings compare order as well
            // as content.
            var slots = Slots(ship);
            var saved = Saved(ship);
            return string.Join(",", slots.bridge) != string.Join(",", saved.bridge)
                || string.Join(",", slots.below) != string.Join(",", saved.below);
        }

        /// <summary>The crew tab: a ship's bridge seats and below-deck seats, each filled from your owned
        /// officers. Edits stay local until Confirm saves them. A ship that is away or a wreck shows its
        /// seats but keeps the picker disabled.</summary>
        void RenderCrew()
        {
            body.Add(Ui.Act("← " + Tr.T("game.academy.title"), () => { Go(null, false); return Task.CompletedTask; }, cls: "link"));
            // Only ships at a dock (dock of 0 or more) are listed, plus the flyer whatever its
            // dock.
            var ships = Ships.Where(s => ((int?)s["dock"] ?? -1) >= 0 || IsFlyer(s)).ToList();
            if (ships.Count == 0)
            {
                // Separates "ships exist but none are docked" from "no ships at all".
                body.Add(Ui.Text(Tr.T(Ships.Count > 0 ? "game.crew.noDockedShips" : "game.crew.noShips"), "why"));
                return;
            }
            // Falls back to the first listed ship when shipId is null or no longer listed.
            if (ships.All(s => (string)s["id"] != shipId)) shipId = (string)ships[0]["id"];
            var ship = ships.First(s => (string)s["id"] == shipId);
            var slots = Slots(ship);
            // A ship that is not docked, or is a wreck, is blocked. Blocking disables the seats
            // and picks and hides Reset and Confirm.
            var blocked = ship["docked"]?.ToObject<bool?>() != true || Wreck(shipId);
            body.Add(Ui.Text(Tr.T("game.crew.titleShip", ("ship", (string)ship["shipName"])), "section"));
            // Switching tabs keeps every draft and only clears the seat selection.
            body.Add(Ui.Tabs(ships.Select(s => ((string)s["id"], TabLabel(s))),
                shipId, id => { shipId = id; seat = null; Render(); }));
            if (blocked)
                body.Add(Ui.Text(Tr.T(IsFlyer(ship) ? "game.flyer.crew.busy"
                    : Wreck(shipId) ? "game.crew.wreck"
                    : ship["travelling"]?.ToObject<bool?>() == true ? "game.crew.travelling" : "game.crew.notDocked"), "notice"));
            else if (Dirty(ship))
                body.Add(Ui.Text(Tr.T("game.crew.unsaved"), "notice"));

            body.Add(Ui.Text(Tr.T("game.crew.bridge"), "sub"));
            var board = Ui.Row("seats");
            for (var i = 0; i < Seats; i++)
            {
                var n = i; // capture for the closures below
                // A blank seat id resolves to null and shows the assign prompt.
                var officer = Officer(slots.bridge[i]);
                // The first bridge seat is labelled captain.
                var picked = Tr.T("game.crew.seat", ("n", i + 1))
                    + (i == 0 ? " · " + Tr.T("game.crew.captain") : "") + "\n"
                    + (officer == null ? Tr.T("game.crew.assignAny")
                        : $"{Name(officer)}\n{Stars(officer["stars"]?.ToObject<int?>() ?? 0)} · {Tr.T("game.crew.power", ("n", Tr.Num(Power(officer))))}");
                // Tapping toggles this seat's selection. The × blanks the seat and selects it, so
                // the next pick fills the same place.
                board.Add(Seat(picked, seat == i, blocked, () => { seat = seat == n ? null : n; Render(); },
                    officer == null ? null : () => { slots.bridge[n] = ""; seat = n; Render(); }));
            }
            body.Add(board);

            // The below-deck ladder: one seat per step earned, the locked ones showing the level that
            // opens them.
            var opened = ship["belowSlots"]?.ToObject<int?>() ?? 0;
            // The light flyer manages its own compartment, what its hull holds at this tier; real ships
            // work the academy's below-deck ladder.
            var onShip = IsFlyer(ship) ? opened : (Academy["belowTotal"]?.ToObject<int?>() ?? 0);
            // The below-deck row is skipped when the ship has no below seats at all.
            if (onShip > 0)
            {
                body.Add(Ui.Text(Tr.T("game.crew.belowDeck") + " · " + Tr.T("game.crew.belowShare", ("pct", Ui.Percent(BelowShare))), "sub"));
                var below = Ui.Row("seats");
                for (var i = 0; i < onShip; i++)
                {
                    var n = i;
                    // Seats at or past the opened count are drawn locked and can't be tapped.
                    if (i >= opened)
                    {
                        // belowUnlocks is indexed by seat position, giving the level that opens
                        // each seat; 0 when missing.
                        var unlock = Academy["belowUnlocks"]?[i]?.ToObject<int?>() ?? 0;
                        below.Add(Seat(Tr.T("game.crew.lockedSeat", ("level", Tr.Num(unlock))), false, true, null));
                        continue;
                    }
                    // Below-deck seats fill in list order, and any seat past the list's end shows
                    // as free.
                    var officer = i < slots.below.Count ? Officer(slots.below[i]) : null;
                    var picked = officer == null ? Tr.T("game.crew.freeSeat")
                        : Name(officer) + "\n" + Tr.T("game.crew.power", ("n", Tr.Num(Math.Round(Power(officer) * BelowShare))));
                    // Every below seat shares selection value -1, because below deck is a plain
                    // list. The × removes by index, so later officers shift left.
                    below.Add(Seat(picked, seat == -1, blocked, () => { seat = seat == -1 ? null : -1; Render(); },
                        officer == null ? null : () => { slots.below.RemoveAt(n); seat = -1; Render(); }));
                }
                body.Add(below);
            }
            Stats(ship, slots);

            // Reset drops the draft so the next Slots call rebuilds it from Saved. Both buttons
            // are enabled only while the draft differs from the saved crew.
            if (!blocked)
                body.Add(Ui.Row("progress",
                    Ui.Act(Tr.T("game.crew.reset"), () => { drafts.Remove(shipId); Render(); return Task.CompletedTask; }, Check(Dirty(ship), null)),
                    Ui.Act(Tr.T("game.crew.confirm"), () => Confirm(ship), Check(Dirty(ship), null), "primary")));
            // Without owned officers there is nothing to pick, so the filter and grid are left
            // out.
            if (!Officers.Any(o => o["owned"]?.ToObject<bool?>() == true))
            {
                body.Add(Ui.Text(Tr.T("game.crew.noCommanders"), "why"));
                return;
            }
            var search = new TextField { value = filter };
            search.textEdition.placeholder = Tr.T("game.crew.filter");
            // The drop-down entries follow Sorts' order, so its index maps back to a sort key.
            var order = new DropdownField(Sorts.Select(k => Tr.T("game.crew.sort." + k)).ToList(), Array.IndexOf(Sorts, sort));
            // Filter and sort changes refill only the picks row, not the whole body, so the text
            // field stays in place while typing.
            search.RegisterValueChangedCallback(e => { filter = e.newValue ?? ""; FillPicks(ship, slots, blocked); });
            // An index of -1 is clamped to 0, which selects "power".
            order.RegisterValueChangedCallback(_ => { sort = Sorts[Math.Max(0, order.index)]; FillPicks(ship, slots, blocked); });
            body.Add(Ui.Row("crew-filter", search, order));
            // picks must be assigned before FillPicks, which clears and fills it.
            picks = Ui.Row("cards");
            body.Add(picks);
            FillPicks(ship, slots, blocked);
        }

        /// <summary>The officer grid under the slot board, filtered and sorted. Officers already on
        /// this ship are marked; one on another of your ships shows where it will move from; one
        /// stronger than your weakest bridge seat is flagged.</summary>
        VisualElement picks;

        void FillPicks(JObject ship, (List<string> bridge, List<string> below) slots, bool blocked)
        {
            picks.Clear();
            var owned = Officers.Where(o => o["owned"]?.ToObject<bool?>() == true).ToList();
            var needle = filter.Trim().ToLowerInvariant();
            // The power sort uses Power. Other keys read the field of that name, such as level or
            // stars, and missing values count as 0.
            double Key(JObject c) => sort == "power" ? Power(c) : c[sort]?.ToObject<double?>() ?? 0;
            var shown = owned.Where(c => needle.Length == 0 || Name(c).ToLowerInvariant().Contains(needle))
                .OrderByDescending(c => sort == "name" ? 0 : Key(c)).ThenBy(c => (string)c["name"], StringComparer.CurrentCulture).ToList();
            if (shown.Count == 0)
            {
                picks.Add(Ui.Text(Tr.T("game.crew.noneMatch"), "why"));
                return;
            }
            // Blank bridge seats count as power 0. So while any bridge seat is empty, every
            // unseated officer with positive power gets the ▲ mark.
            var weakest = slots.bridge.Min(id => Power(Officer(id)));
            foreach (var c in shown) picks.Add(Pick(c, ship, slots, blocked, weakest));
        }

        string TabLabel(JObject s)
        {
            var id = (string)s["id"];
            // The dock index is zero-based and shown plus one; no dock means hangar.
            var dock = (int?)s["dock"] ?? -1;
            var where = IsFlyer(s)
                ? Tr.T("game.flyer.tierShort", ("n", Tr.Num(s["level"]?.ToObject<double?>() ?? 1)))
                : (dock >= 0 ? Tr.T("game.dock.no", ("n", Tr.Num(dock + 1))) : Tr.T("game.dock.hangar"))
                  + " · " + Tr.T("game.level.short", ("n", Tr.Num(s["level"]?.ToObject<double?>() ?? 1)));
            // Counts the server's saved crew, not the draft. The total is Seats plus opened below
            // slots; for example, 2 bridge and 1 below on 3+2 seats gives 3 of 5.
            var aboard = ((s["crew"] as JArray)?.Count ?? 0) + ((s["below"] as JArray)?.Count ?? 0);
            var fit = Tr.T("game.crew.crewCount", ("n", Tr.Num(aboard)), ("total", Tr.Num(Seats + (s["belowSlots"]?.ToObject<int?>() ?? 0))));
            var wreck = Wreck(id);
            // The state suffix is shown only for ships that are neither docked nor wrecks; wrecks
            // get the wreck tag instead.
            var state = s["docked"]?.ToObject<bool?>() != true && !wreck
                ? " · " + Tr.T(IsFlyer(s) ? "game.flyer.crew.busyShort"
                    : s["travelling"]?.ToObject<bool?>() == true ? "game.shipState.travelling" : "game.shipState.notDocked")
                : "";
            return (string)s["shipName"] + (wreck ? " " + Tr.T("game.crew.wreckTag") : "") + " · " + where + " · " + fit + state;
        }

        /// <summary>One seat on the bridge or below deck: tapping selects it for the next pick, and
        /// the × (only when something sits there) clears it.</summary>
        static Button Seat(string label, bool on, bool blocked, Action pick, Action clear = null)
        {
            // A seat is enabled only when the ship isn't blocked and there is a pick action, so
            // locked below seats stay inert.
            var b = new Button(() => pick?.Invoke()) { text = label };
            b.AddToClassList("seat");
            if (on) b.AddToClassList("on");
            b.SetEnabled(!blocked && pick != null);
            // The × is added only for occupied seats on an unblocked ship.
            if (clear != null && !blocked)
            {
                var x = new Button(clear) { text = "×", tooltip = Tr.T("game.crew.clear") };
                x.AddToClassList("seat-clear");
                b.Add(x);
            }
            return b;
        }

        /// <summary>The expected combat strength of everything in the slots, the change against the
        /// saved crew, the vacancy warnings and the summed bonuses.</summary>
        void Stats(JObject ship, (List<string> bridge, List<string> below) slots)
        {
            // A below-deck officer's power counts at the below-deck share.
            double Strength((List<string> bridge, List<string> below) s)
                => Math.Round(s.bridge.Sum(id => Power(Officer(id))) + s.below.Sum(id => Power(Officer(id))) * BelowShare);
            // now uses the working draft and was uses the server's saved crew, both through
            // Strength.
            double now = Strength(slots), was = Strength(Saved(ship));
            // The change is relative to the saved strength. For example, 800 to 1000 gives 0.25,
            // and going from 0 to any positive value counts as 100%.
            var diff = was > 0 ? (now - was) / was : now > 0 ? 1 : 0;
            var change = now == was ? ""
                : " <color=" + (now > was ? "#7fd87f" : "#ff8a80") + ">" + (now > was ? "+" : "−") + Tr.Num(Math.Round(Math.Abs(diff) * 1000) / 10) + "%</color>";
            body.Add(Ui.Row("chips", Ui.Rich(Tr.T("game.crew.strength") + " " + Tr.Num(now) + change, "chip")));
            // Counts blank bridge seats. When all of them are blank, the captain warning replaces
            // the free-seat count.
            var vacant = slots.bridge.Count(id => string.IsNullOrEmpty(id));
            if (vacant == slots.bridge.Count)
                body.Add(Ui.Text(Tr.T("game.crew.needCaptain"), "notice"));
            else if (vacant > 0)
                body.Add(Ui.Text(Tr.T("game.crew.freeSeats", ("n", Tr.Num(vacant))), "sub"));
            // The active bonuses, below-deck officers at the below-deck share — stacked additively.
            var sum = new Dictionary<string, double>();
            // Each officer's effects are added up weighted by share. Ids with no known officer or
            // no effects object add nothing.
            void Add(List<string> ids, double share)
            {
                foreach (var id in ids)
                    foreach (var pr in Officer(id)?["effects"] is JObject eff ? eff.Properties()
                        : Enumerable.Empty<JProperty>())
                        sum[pr.Name] = (sum.TryGetValue(pr.Name, out var have) ? have : 0)
                            + (double)pr.Value * share;
            }

            Add(slots.bridge, 1);
            Add(slots.below, BelowShare);
            // Only keys in Bonuses with a positive total are shown, in Bonuses order; other effect
            // keys are ignored. For example, two bridge officers with attack 0.05 each plus a
            // below-deck one with 0.1 at 0.5 give 0.15.
            var lines = Bonuses.Where(k => sum.TryGetValue(k, out var v) && v > 0)
                .Select(k => Tr.T("game.crew.bonus." + k) + " " + (BonusDown.Contains(k) ? "−" : "+") + Ui.Percent(sum[k])).ToList();
            if (lines.Count > 0) body.Add(Ui.Text(string.Join(" · ", lines), "sub"));
        }

        /// <summary>One pickable officer on the filtered grid: picking one already seated takes him
        /// off; otherwise he goes to the selected seat or the first free one — the bridge first, then
        /// below deck up to its capacity — and a full ship says so.</summary>
        VisualElement Pick(JObject c, JObject ship, (List<string> bridge, List<string> below) slots,
            bool blocked, double weakest)
        {
            var id = (string)c["id"];
            var onBridge = slots.bridge.Contains(id);
            var onBelow = slots.below.Contains(id);
            var fleetId = (string)c["fleetId"];
            // Another ship is named only when the officer is not in this draft and serves a
            // different, listed ship.
            var other = onBridge || onBelow || fleetId == null || fleetId == (string)ship["id"] ? null : Ship(fleetId);
            var tag = onBridge ? Tr.T("game.crew.onBridge") : onBelow ? Tr.T("game.crew.belowDeck")
                : other != null ? Tr.T("game.crew.onShip", ("ship", (string)other["shipName"])) : Tr.T("game.crew.reserve");
            // ▲ marks an unseated officer whose power is above the weakest bridge seat.
            var mark = !onBridge && !onBelow && Power(c) > weakest ? " ▲" : "";
            var pick = new Button(() =>
            {
                // cap is the ship's opened below-deck count, which limits how long the below list
                // can grow.
                var cap = ship["belowSlots"]?.ToObject<int?>() ?? 0;
                bool overflow = false;
                // The order matters. A seated officer is taken off first. Then a below selection
                // adds him below if there is room. A selected bridge seat is overwritten.
                // Otherwise the first blank bridge seat is filled, then below deck, and anything
                // else is an overflow.
                if (onBridge) slots.bridge[slots.bridge.IndexOf(id)] = "";
                else if (onBelow) slots.below.Remove(id);
                else if (seat == -1) { if (slots.below.Count < cap) slots.below.Add(id); else overflow = true; }
                else if (seat is { } n && n < slots.bridge.Count) slots.bridge[n] = id;
                else if (slots.bridge.Contains("")) slots.bridge[slots.bridge.IndexOf("")] = id;
                else if (slots.below.Count < cap) slots.below.Add(id);
                else overflow = true;
                // On success this also clears any earlier notice.
                notice = overflow ? Tr.T("game.crew.noFreeSeat") : null;
                // Only the draft and the view change here; nothing is sent until Confirm. The seat
                // selection is kept.
                Render();
            })
            {
                text = Name(c) + "\n" + Stars(c["stars"]?.ToObject<int?>() ?? 0) + " · "
                    + Tr.Num(Power(c)) + mark + "\n" + tag,
            };
            pick.AddToClassList("pick");
            pick.AddToClassList("r-" + Rarity(c));
            if (onBridge || onBelow) pick.AddToClassList("on");
            // Picks are disabled on a blocked ship.
            pick.SetEnabled(!blocked);
            return pick;
        }

        /// <summary>
        /// Blank ids are stripped, so the server receives only filled seats. The flyer posts bridge
        /// and below to its own endpoint, while ships post with their id to the academy endpoint.
        /// </summary>
        async Task Confirm(JObject ship)
        {
            var id = (string)ship["id"];
            var slots = Slots(ship);
            var bridge = slots.bridge.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            var below = slots.below.Where(x => !string.IsNullOrEmpty(x)).ToArray();
            try
            {
                if (IsFlyer(ship))
                {
                    var flyer = (await Api.Post("/api/flyer/crew", new { bridge, below }))["flyer"] as JObject;
                    notice = Tr.T("game.flyer.crew.saved", ("power", Tr.Num(flyer?["power"]?.ToObject<double?>() ?? 0)),
                        ("bonus", Ui.Percent((flyer?["crew"] as JObject)?["bonus"]?.ToObject<double?>() ?? 0)));
                }
                else
                {
                    var saved = await Api.Post("/api/academy/crew", new { id, bridge, below });
                    notice = Tr.T("game.crew.saved", ("n", Tr.Num(saved["power"]?.ToObject<double?>() ?? 0)));
                }
                // The draft is dropped only after a successful save, so a failed save keeps the
                // edits.
                drafts.Remove(id);
                error = null;
            }
            catch (ApiException exc)
            {
                error = exc.Message;
                notice = null;
            }
            // Reloads on both outcomes, so Saved and the tab labels reflect the server.
            await Load();
        }

        void Tick()
        {
            // Does nothing once the body has left its panel, or before any data has loaded.
            if (body.panel == null || data == null) return;
            // When Ui.TickEtas returns true the data is reloaded instead of redrawn, and the
            // redraw follows from Load.
            if (Ui.TickEtas(body))
            {
                Load();
                return;
            }
            // The moment a training stint ends its free-finish button belongs in the panel — redraw once,
            // before the server calls it done and drops the job.
            if (!crew && officerId == null && !freeShown
                && Academy?["job"] is JObject job && (string)job["kind"] == "train"
                && Ui.Left((long)job["finishAt"]) <= Ui.FreeFinishSeconds)
                Render();
        }
    }
}
