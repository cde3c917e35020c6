/*
 * Shows a window for speeding up one queue of the player's base: a building upgrade, research or
 * repair. Open creates the instance and Show opens the window, starts a one-second Tick and calls
 * Load, which fetches /api/base and then Render. Render rebuilds the body only when a serialized
 * signature of the values that do not follow the clock changes, so Tick can refresh the
 * remaining-time label without recreating the buttons. Each action goes through Do, which posts,
 * keeps the server text as message and reloads. Once loaded data holds no matching queue, the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>Окно «ускорения» текущей очереди (стройка, исследование, ремонт): бесплатный финиш, смарт-финиш,
    /// покупка за голду и список размеров ускорителей.</summary>
    public class SpeedupWindow
    {
        private ScrollView body;
        /// <summary>
        /// Queue kind: "repair" and "research" have their own branches in Job, and any other value
        /// is read as a building upgrade.
        /// </summary>
        private string kind;
        private string message;
        private string shown;                // подпись показанного — тики по 1 с не перерисовывают экран
        private JObject data;
        private Label left;
        /// <summary>
        /// Set while a fetch is in flight, so Tick does not start a second Load every second after
        /// the timer reaches zero.
        /// </summary>
        private bool loading;

        public static void Open(string kind)
        {
            new SpeedupWindow { kind = kind }.Show();
        }

        private void Show()
        {
            body = Window.Open(Tr.T("views3d.speedup.title"));
            // The schedule lives on the body element; Tick stops doing work once the body is no
            // longer attached to a panel.
            body.schedule.Execute(Tick).Every(1000);
            _ = Load();
        }

        private async Task Load()
        {
            // On a failed fetch, data keeps its previous value and Render still runs, so the
            // window shows the error message over the last known state.
            loading = true;
            try { data = await Api.Get("/api/base"); }          // там живут и ускорители, и цены по голде
            catch (ApiException e) { message = e.Message; }
            finally { loading = false; }
            Render();
        }

        private async Task Do(string path, object payload)
        {
            try { var r = await Api.Post(path, payload); message = (string)r["text"]; }
            catch (ApiException e) { message = e.Message; }
            await Load();                                         // окно закроет само, когда очередь встанет
        }

        // --- данные ---------------------------------------------------------------

        private double FreeWindowMs => (double?)data?["freeFinishSeconds"] * 1000 ?? Ui.FreeFinishSeconds * 1000;
        /// <summary>
        /// Keys are sizes in minutes written as strings, and values are gold prices; the empty
        /// fallback lets callers enumerate without a null check.
        /// </summary>
        private JObject Prices => data?["speedupPrices"] as JObject ?? new JObject();
        private double Gold => Math.Floor((double?)data?["gold"] ?? 0);
        private JObject GoldTime => data?["goldTime"] as JObject;
        // Остаток минут, которые ещё можно купить за голду; без лимита — бесконечность.
        private double GoldTimeLeft => (double?)GoldTime?["left"] ?? double.PositiveInfinity;
        /// <summary>
        /// Returns a price only when the size fits under the gold-time limit; with a limit of 60,
        /// Sold(120) is null even if a price exists.
        /// </summary>
        private double? Sold(int minutes) => minutes <= ((double?)GoldTime?["limit"] ?? double.PositiveInfinity) ? (double?)Prices[minutes.ToString()] : null;
        /// <summary>
        /// A speedup with no grade counts as standard; any other grade needs an entry in
        /// speedupGrades with the same id and unlocked set to true.
        /// </summary>
        private bool GradeOk(JObject sp)
        {
            if (((string)sp["grade"] ?? "standard") == "standard") return true;
            var grades = data?["speedupGrades"] as JArray;
            return grades?.Any(g => (string)g["id"] == (string)sp["grade"] && (bool?)g["unlocked"] == true) == true;
        }

        // «Свои» — ускорители этого вида с открытым грейдом.
        private List<JObject> Own => (data?["speedups"] as JArray)?.OfType<JObject>()
            .Where(sp => (string)sp["kind"] == kind && GradeOk(sp)).ToList() ?? new List<JObject>();
        /// <summary>
        /// Adds up the counts of every owned entry of that size, because the same size can appear
        /// once per grade.
        /// </summary>
        private int Have(int minutes) => Own.Where(sp => (int?)sp["minutes"] == minutes).Sum(sp => (int?)sp["count"] ?? 0);
        /// <summary>
        /// Total owned minutes; three 5-minute and one 60-minute speedups give 75.
        /// </summary>
        private int HaveMinutes => Own.Sum(sp => ((int?)sp["minutes"] ?? 0) * ((int?)sp["count"] ?? 0));

        /// <summary>Очередь, которую ускоряем: имя на экран и конец. Ни очереди — закрыть окно.</summary>
        private (string name, long finish)? Job()
        {
            // Null here means "nothing loaded yet", which Render treats differently from loaded
            // data with no queue.
            if (data == null) return null;
            if (kind == "repair")
            {
                // Имя корабля — по первому юниту первого флота в ремонте.
                var r = data["repair"] as JObject;
                // A repair still waiting for its fleet counts as no job, so the window closes.
                if (r?["inProgress"] is not JObject job || (bool?)r["waitingForFleet"] == true) return null;
                var fleetId = (string)(job["fleetIds"] as JArray)?.FirstOrDefault();
                var fleet = (data["fleets"] as JArray)?.OfType<JObject>().FirstOrDefault(f => (string)f["id"] == fleetId);
                var defId = (string)((fleet?["units"] as JArray)?.FirstOrDefault() as JObject)?["defId"];
                // Falls back to the raw defId when the shipyard has no unit with that id.
                var what = defId == null ? null : (string)(data["shipyard"]?["units"] as JArray)?.OfType<JObject>()
                    .FirstOrDefault(x => (string)x["id"] == defId)?["name"] ?? defId;
                // A missing finishAt becomes 0, which reads as already finished and makes Tick
                // reload.
                return (what != null ? Tr.T("views3d.repair.job", ("ship", what)) : Tr.T("views3d.repair.job.fleet"), (long?)job["finishAt"] ?? 0);
            }
            if (kind == "research")
            {
                // Слотов может быть несколько — показываем тот, что встанет раньше.
                var rslots = ((data["research"] as JObject)?["slots"] as JArray)?.OfType<JObject>().ToList()
                             ?? ((data["research"] as JObject)?["inProgress"] is JObject one ? new List<JObject> { one } : new List<JObject>());
                var job = rslots.OrderBy(s => (long?)s["finishAt"] ?? 0).FirstOrDefault();
                if (job == null) return null;
                var node = (((data["research"] as JObject)?["tree"]) as JArray)?.OfType<JObject>()
                    .FirstOrDefault(n => (string)n["id"] == (string)job["techId"]);
                return (node != null ? ToLevel((string)node["name"], (int?)node["level"] ?? 0) : (string)job["techId"], (long?)job["finishAt"] ?? 0);
            }
            var queue = (data["upgrades"] as JArray)?.OfType<JObject>().ToList()
                        ?? (data["upgrade"] is JObject upgrade ? new List<JObject> { upgrade } : new List<JObject>());
            var up = queue.OrderBy(x => (long?)x["finishAt"] ?? 0).FirstOrDefault();
            if (up == null) return null;
            var building = (string)up["building"];
            // The empty-string key avoids indexing with null when the upgrade names no building.
            var entry = (data["buildings"]?[building ?? ""]) as JObject;
            return (ToLevel((string)entry?["name"] ?? building, (int?)entry?["level"] ?? 0), (long?)up["finishAt"] ?? 0);
        }

        /// <summary>
        /// Shows level + 1, the level the job is raising the item to.
        /// </summary>
        private static string ToLevel(string name, int level) => Tr.T("views3d.lanes.toLevel", ("name", name), ("level", Tr.Num(level + 1)));

        // --- рендер ---------------------------------------------------------------

        private void Render()
        {
            var job = Job();
            // A fetch that never succeeded leaves data null, so only the message is shown instead
            // of closing.
            if (data != null && job == null) { Window.Close(); return; }
            if (job == null)
            {
                body.Clear();
                if (message != null) body.Add(Ui.Text(message, "notice"));
                return;
            }
            var (name, finish) = job.Value;
            var leftS = (finish - Ui.Now) / 1000.0;
            var free = leftS * 1000 <= FreeWindowMs;
            // Minutes beyond the free window, rounded up: 10 min 30 s left with a 5-minute window
            // gives 5.5, so need is 6.
            var need = (int)Math.Max(0, Math.Ceiling((finish - Ui.Now - FreeWindowMs) / 60000.0));
            var smart = Math.Max(0, need - HaveMinutes);                   // минуты, которые не покрыть своими ускорителями
            // The price table is filtered to sizes Sold accepts, so the gold cost never counts
            // sizes above the limit; it is null when none are left.
            var price = smart > 0 ? Cheapest(smart, new JObject(Prices.Properties().Where(p => int.TryParse(p.Name, out var m) && Sold(m) != null))) : 0;            // смарт-финиш по голде — ровно добить
            // Подпись только из того, что меняется не по часам (осталось — тикает раз в секунду, его не в подпись).
            var sig = Newtonsoft.Json.JsonConvert.SerializeObject(new object[] { name, finish, free, need, HaveMinutes, Gold, price, Own, Prices, GoldTime, message, Api.Lang });
            if (sig == shown) return;                                       // тики 1 с — без перерисовки: кнопки живут
            shown = sig;
            body.Clear();
            body.Add(Ui.Text(name, "section"));
            // Recreated on every rebuild; Tick writes the countdown into whichever label is
            // current.
            left = new Label();
            left.AddToClassList("eta");
            body.Add(Ui.Row("progress", Ui.Text(Tr.T("views3d.speedup.left")), left));
            if (message != null) body.Add(Ui.Text(message, "notice"));

            var hero = new VisualElement();
            hero.AddToClassList("sp-big");
            if (free)
            {
                hero.Add(Ui.Act(Tr.T("views3d.speedup.free"), () => Do("/api/base/finish-free", new { kind }), null, "sp-free"));
            }
            else
            {
                // «Сейчас» — за голду; без лимита минут или без голды кнопка гаснет с причиной.
                var affordable = price != null && Gold >= price;
                // Without goldTime data the remaining allowance is infinite, so this check always
                // passes.
                var inLimit = smart <= GoldTimeLeft;
                var wait = GoldTime != null ? Tr.T("views3d.goldTime.over", ("need", Tr.Num(smart)), ("left", Tr.Num((double?)GoldTime["left"] ?? 0)), ("limit", Tr.Num((double?)GoldTime["limit"] ?? 0))) : null;
                // goldCap sends the price shown on the button, limiting what the server may
                // charge.
                hero.Add(Ui.Act(Tr.T("views3d.speedup.now") + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(price ?? 0))),
                    () => Do("/api/base/speedup", new { kind, exact = true, useGold = true, useLimitedGold = true, goldCap = price ?? 0 }),
                    affordable && inLimit ? null : Off(!inLimit ? wait : price == null ? null : Tr.T("views3d.speedup.noGold", ("n", Tr.Num((price ?? 0) - Gold)))),
                    "primary"));
                if (affordable && inLimit) hero.Add(Ui.Text(Tr.T("views3d.speedup.now.hint"), "why"));
                // Smart finish is enabled only when owned speedups cover every minute needed.
                hero.Add(Ui.Act(Tr.T("views3d.speedup.smart"),
                    () => Do("/api/base/speedup", new { kind, exact = true }),
                    smart > 0 ? Off(Tr.T("views3d.speedup.smart.need", ("n", Tr.Num(smart)))) : null, "sp-free"));
                if (smart == 0) hero.Add(Ui.Text(Tr.T("views3d.speedup.smart.hint", ("n", Tr.Num(need))), "why"));
                // Auto is disabled only when no own minutes exist; it can then fall back on gold.
                hero.Add(Ui.Act(Tr.T("views3d.speedup.auto"),
                    () => Do("/api/base/speedup", new { kind, useGold = true, useLimitedGold = true }),
                    HaveMinutes > 0 ? null : Off(null), "sp-auto"));
                hero.Add(Ui.Text(AutoHint(need, leftS), "why"));
            }
            body.Add(hero);

            body.Add(Ui.Text(Tr.T("views3d.speedup.sizes") + " · " + Tr.T("views3d.speedup.balance", ("n", Tr.Num(Gold))), "section"));
            if (GoldTime != null) body.Add(Ui.Text(Tr.T("views3d.goldTime.left", ("left", Tr.Num((double?)GoldTime["left"] ?? 0)), ("limit", Tr.Num((double?)GoldTime["limit"] ?? 0))), "why"));
            // Rows cover sizes sold within the limit plus sizes held in stock, without duplicates
            // and in ascending order.
            foreach (var minutes in Prices.Properties().Select(p => int.TryParse(p.Name, out var x) ? x : 0).Where(m => m > 0 && Sold(m) != null)
                         .Concat(Own.Where(sp => (int?)sp["count"] > 0).Select(sp => (int)sp["minutes"])).Distinct().OrderBy(m => m))
            {
                int have = Have(minutes);
                var row = Ui.Row("sp-row",
                    Ui.Text(Size(minutes), "sp-name"),
                    Ui.Text(Tr.T("views3d.speedup.own", ("n", Tr.Num(have))), "why"));
                var each = Sold(minutes);
                // Owned stock takes precedence: a size that is held gets "use", and "buy" appears
                // only when none of that size is left.
                if (have > 0)
                    row.Add(Ui.Act(Tr.T("views3d.speedup.use"), () => Do("/api/base/speedup", new { kind, minutes }), null, "sp-own"));
                else if (each != null)
                    row.Add(Ui.Act(Tr.T("views3d.speedup.buy") + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(each.Value))),
                        () => Do("/api/base/speedup", new { kind, minutes, useGold = true, goldCap = each.Value }),
                        Gold >= each && minutes <= GoldTimeLeft ? null : Off(null), null));
                body.Add(row);
            }
            // Fills the new label at once; the Render inside Tick sees the same signature and
            // returns without rebuilding.
            Tick();
        }

        /// <summary>
        /// Builds the disabled state passed to Ui.Act, with an optional reason.
        /// </summary>
        private static JObject Off(string reason) =>
            reason != null ? JObject.FromObject(new { ok = false, reason }) : JObject.FromObject(new { ok = false });

        /// <summary>Каждую секунду: остаток — в строку, пересборка кнопок — только при смене подписи (Render сам).</summary>
        private void Tick()
        {
            // Stops work after the window is detached, and before the first successful load.
            if (body.panel == null || data == null) return;
            var job = Job();
            if (job != null)
            {
                var leftS = (job.Value.finish - Ui.Now) / 1000.0;
                if (left != null) left.text = Mmss(leftS);
                // When the timer reaches zero, the data is fetched again so the window can move on
                // or close.
                if (leftS <= 0 && !loading) _ = Load();                    // очередь встала — считать заново
            }
            // Runs every second, but rebuilds only if the signature changed, for example after a
            // reload.
            Render();
        }

        /// <summary>Подсказка под кнопкой «авто»: хватит ли своих ускорителей на всё, на часть или их нет.</summary>
        private string AutoHint(int need, double leftS)
        {
            int have = HaveMinutes;
            if (have <= 0) return Tr.T("views3d.speedup.auto.hint.empty");
            if (have >= need) return Tr.T("views3d.speedup.auto.hint.full", ("n", Tr.Num(need)));
            // Time left after spending own minutes: with 1800 s left and 20 minutes owned, the
            // hint shows "10:00".
            return Tr.T("views3d.speedup.auto.hint.partial", ("have", Tr.Num(have)), ("left", Mmss(Math.Max(0, leftS - have * 60))));
        }

        // --- общее ----------------------------------------------------------------

        /// <summary>Минимальная цена в голде, покрывающая не меньше <paramref name="minutes"/> минут: DP по объёмам из цен.
        /// null — если цен нет.</summary>
        public static double? Cheapest(int minutes, JObject prices)
        {
            // Nothing to cover costs nothing, even with an empty price table.
            if (minutes <= 0) return 0;
            // Keys that are not numbers or are not positive are dropped, and a null price counts
            // as 0.
            var sizes = prices.Properties()
                .Select(p => (m: int.TryParse(p.Name, out var x) ? x : 0, price: (double?)p.Value ?? 0))
                .Where(x => x.m > 0).OrderBy(x => x.m).ToList();
            if (sizes.Count == 0) return null;
            // best[n] is the lowest cost to cover at least n minutes; a size larger than n falls
            // back to best[0] = 0, so overshooting is allowed. With prices 5→10 and 60→50,
            // covering 70 costs 50 + 20 = 70.
            var best = new double[minutes + 1];
            for (var n = 1; n <= minutes; n++)
            {
                best[n] = double.PositiveInfinity;
                foreach (var (m, price) in sizes)
                    best[n] = Math.Min(best[n], price + best[Math.Max(0, n - m)]);
            }
            return double.IsInfinity(best[minutes]) ? (double?)null : best[minutes];
        }

        /// <summary>Название размера: минуты, часы или часы с минутами.</summary>
        public static string Size(int minutes) => minutes >= 60
            ? minutes % 60 == 0
                ? Tr.T("views3d.speedup.size.h", ("n", Tr.Num(minutes / 60)))
                : Tr.T("views3d.speedup.size.hmin", ("h", Tr.Num(minutes / 60)), ("m", Tr.Num(minutes % 60)))
            : Tr.T("views3d.speedup.size.min", ("n", Tr.Num(minutes)));

        /// <summary>MM:SS меньше часа; иначе HH:MM:SS; сутки и больше — с приставкой дней.</summary>
        private static string Mmss(double seconds)
        {
            // Rounds up and clamps negatives to zero; 3725.2 s becomes 3726 and formats as
            // "01:02:06".
            long s = (long)Math.Max(0, Math.Ceiling(seconds));
            var rest = string.Format("{0:00}:{1:00}", (s % 3600) / 60, s % 60);
            if (s < 3600) return rest;
            var clock = string.Format("{0:00}:{1}", s % 86400 / 3600, rest);
            // From 86400 s onward, whole days go into a prefix, so 90061 s shows one day before
            // "01:01:01".
            return s >= 86400 ? $"{Tr.T("game.events.daysShort", ("n", Tr.Num(s / 86400)))} {clock}" : clock;
        }
    }
}
