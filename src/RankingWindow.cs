/*
 * Shows a ranking window with tabs for five kinds. Show opens the window and starts Load, which
 * fetches the ranking for the selected kind and renders the tabs, the player's place, a header row
 * and the top entries. The selected kind is static, so it persists when the window is reopened. A
 * response that arrives after the tab has changed is discarded.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    public class RankingWindow
    {
        ScrollView body;
        public static void Open() { new RankingWindow().Show(); }
        void Show() { body = Window.Open(Tr.T("game.rank.title")); _ = Load(); }

        static readonly string[] Kinds = { "points", "pve", "pvp", "mined", "raided" };
        /// <summary>
        /// Static, so the last chosen tab survives reopening the window.
        /// </summary>
        static string kind = "points";

        async Task Load()
        {
            // Captures the kind so a response arriving after a tab switch is ignored.
            var wanted = kind;
            try
            {
                var d = await Api.Get("/api/ranking?kind=" + wanted);
                if (kind == wanted) Render(d);
            }
            catch (ApiException e) { if (kind == wanted) { body.Clear(); body.Add(Ui.Text(e.Message, "error")); } }
        }

        void Render(JObject data)
        {
            body.Clear();
            var places = (data["me"] as JObject)?["places"] as JObject;
            body.Add(Ui.Tabs(
                Kinds.Select(k => (k, Tr.T("game.rank.kind." + k) + " · " + ((int?)places?[k] is int p && p > 0 ? "#" + Tr.Num(p) : "—"))),
                kind, k => { kind = k; _ = Load(); }));

            var total = (double?)data["total"] ?? 0;
            var place = (int?)(data["me"] as JObject)?["place"] ?? 0;
            body.Add(Ui.Text(Tr.T("game.rank.kind." + kind), "section"));
            // With a place, the plural form is chosen by the total count; otherwise only the total
            // is shown.
            body.Add(Ui.Text(place > 0
                ? Tr.Plural(total, "game.rank.myPlace", ("place", Tr.Num(place)))
                : Tr.T("game.rank.total", ("n", Tr.Num(total))), "sub"));

            var resources = (data["resources"] as JArray)?.Select(r => (string)r).ToList() ?? new System.Collections.Generic.List<string>();
            // Mined and raided add one column per resource listed in data["resources"], plus a
            // total.
            var showHist = kind is "mined" or "raided";
            var cells = new System.Collections.Generic.List<string>
                { "#", Tr.T("game.rank.col.player"), Tr.T("game.rank.col.faction") };
            if (kind == "points") cells.Add(Tr.T("game.rank.col.points"));
            if (kind == "pve") cells.Add(Tr.T("game.rank.col.bossKills"));
            if (kind == "pvp") cells.AddRange(new[] { Tr.T("game.rank.col.pvpKills"), Tr.T("game.rank.col.pvpLosses"), Tr.T("game.rank.col.kd") });
            if (showHist) { cells.AddRange(resources.Select(r => Tr.T("common.res." + r))); cells.Add(Tr.T("game.rank.col.total")); }
            body.Add(TableRow(cells, "thead"));

            var top = (data["top"] as JArray)?.OfType<JObject>().ToList() ?? new System.Collections.Generic.List<JObject>();
            for (int i = 0; i < top.Count; i++)
            {
                var e = top[i];
                var c = new System.Collections.Generic.List<string>
                    { Tr.Num(i + 1), (string)e["name"] + ((bool?)e["founder"] == true ? " ⚓ " + Tr.T("game.founder.title") : "") };
                c.Add(Tr.T("game.faction." + (string)e["faction"] + ".name"));
                // Cell order must match the header columns built above for the same kind.
                if (kind == "pvp") c.AddRange(new[] { Tr.Num((double?)e["kills"] ?? 0), Tr.Num((double?)e["losses"] ?? 0), Tr.Num((double?)e["kd"] ?? 0, 2) });
                else if (showHist) { c.AddRange(resources.Select(r => Tr.Num((double?)e["by"]?[r] ?? 0))); c.Add(Tr.Num((double?)e["value"] ?? 0)); }
                else c.Add(Tr.Num((double?)e["value"] ?? 0));
                // Marks the current player's row with the "me" class.
                body.Add(TableRow(c, (string)e["playerId"] == Session.PlayerId ? "me" : null));
            }
            body.Add(Ui.Text(Tr.T(kind == "points" ? "game.rank.scoring" : "game.rank.note." + kind), "why"));
            // Notes that only part of the ranking is listed when the total exceeds the rows
            // returned.
            if (total > top.Count) body.Add(Ui.Text(Tr.T("game.rank.limit", ("n", Tr.Num(top.Count))), "why"));
        }

        /// <summary>
        /// The first three cells get place, player and faction classes; the rest are styled as
        /// numbers.
        /// </summary>
        static VisualElement TableRow(System.Collections.Generic.IList<string> cells, string cls)
        {
            var row = new VisualElement(); row.AddToClassList("trow"); if (cls != null) row.AddToClassList(cls);
            for (int i = 0; i < cells.Count; i++)
                row.Add(Ui.Text(cells[i], i == 0 ? "place" : i == 1 ? "player" : i == 2 ? "faction" : "num"));
            return row;
        }
    }
}
