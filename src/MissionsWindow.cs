/*
 * Shows story mission chains fetched from /api/missions, with one tab per chain, a list of that
 * chain's missions and a card for the picked or current mission. The JSON reply is kept in data;
 * Render reads it, and Act replaces it with the reply to an accept or claim post. While the body
 * is attached to a panel, Load refetches every ten seconds. Render skips the rebuild unless a
 * serialized key of chains, tab, visible mission id, message and language has changed. The tab is
 * static and carries over to the next time the window opens, while picked and message belong to
 * each instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Okno misji fabularnych: kto prosi, co o tym mówi, jaki jest postęp i co dalej.
    // Postęp i odbiór liczy serwer.
    public class MissionsWindow
    {
        private const int ReloadMs = 10000;

        /// <summary>
        /// If the stored id is not among the loaded chains, Render falls back to the first chain,
        /// or "story" when there are none.
        /// </summary>
        private static string tab;
        private ScrollView body;
        private JObject data;
        private string message;
        private string picked, shown;

        public static void Open() => new MissionsWindow().Show();

        private void Show()
        {
            body = Window.Open(Tr.T("game.missions.title"));
            // The panel check makes ticks after the window is closed skip loading.
            body.schedule.Execute(async () => { if (body.panel != null) await Load(); })
                .StartingIn(ReloadMs).Every(ReloadMs);          // odświeżanie postępu, póki okno jest otwarte
            Load();
        }

        private async System.Threading.Tasks.Task Load()
        {
            try { data = await Api.Get("/api/missions"); }
            catch (ApiException ex) { message = ex.Message; }
            Render();
        }

        private async System.Threading.Tasks.Task Act(string kind, string id)
        {
            try
            {
                // The reply becomes the new data and is rendered at once, with no separate GET.
                data = await Api.Post("/api/missions/" + kind, new { id });
                var reward = (data["reward"] as JArray)?.Select(r => (string)r).ToList();
                // A reward array like ["100 ore","Badge"] gives the text "100 ore · Badge"; with
                // no reward the old message is cleared. Resetting picked makes the card return to
                // the chain's current mission.
                message = reward == null ? null :
                    Tr.T("game.missions.claimed", ("reward", string.Join(" · ", reward)));
                picked = null;
                Render();
            }
            catch (ApiException ex) { message = ex.Message; await Load(); }
        }

        private void Render()
        {
            // Before any successful load only the message, if any, is shown.
            if (data == null) { body.Clear(); if (message != null) body.Add(Ui.Text(message, "notice")); return; }
            var chains = (data["chains"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            if (chains.All(c => (string)c["id"] != tab))
                tab = (string)chains.FirstOrDefault()?["id"] ?? "story";
            var chain = chains.FirstOrDefault(c => (string)c["id"] == tab);
            var missions = (chain?["missions"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // Jeśli nic nie wybrano, pokazujemy bieżącą misję.
            var visible = missions.FirstOrDefault(m => (string)m["id"] == picked) ?? chain?["current"] as JObject;

            // Przerysowujemy tylko wtedy, gdy coś się zmieniło (misja ukończona, odebrana, inna zakładka),
            // a nie co dziesięć sekund.
            var key = JsonConvert.SerializeObject(new object[] { chains, tab, visible?["id"], message, Api.Lang });
            // Message and language are part of the key, so a new notice or a language switch also
            // forces a redraw.
            if (key == shown) return;
            shown = key;
            body.Clear();
            body.Add(Ui.Text(Tr.T("game.missions.intro"), "why"));
            if (message != null) body.Add(Ui.Text(message, "notice"));

            // Tabs appear only with two or more chains, and a label reads like "Story · 3/10". "
            // !" is added when the chain's current mission is complete and waiting to be claimed.
            if (chains.Count > 1)
                body.Add(Ui.Tabs(chains.Select(c => (id: (string)c["id"],
                    label: $"{(string)c["name"]} · {Tr.Num((double?)c["done"] ?? 0)}/{Tr.Num((double?)c["total"] ?? 0)}"
                        + ((string)(c["current"] as JObject)?["state"] == "complete" ? " !" : ""))),
                    tab, id => { tab = id; picked = null; Render(); }));

            var row = Ui.Row("ms-columns");
            var list = new VisualElement();
            list.AddToClassList("ms-list");
            foreach (var m in missions)
            {
                var id = (string)m["id"];
                var state = (string)m["state"];
                // Done missions show a check mark and the others their number n. The state string
                // also becomes a CSS class, and the visible mission gets "on".
                var item = new Button(() => { picked = id; Render(); })
                    { text = $"{(state == "done" ? "✓" : Tr.Num((double)m["n"]))}  {(string)m["title"]}" };
                item.AddToClassList("ms-item");
                item.AddToClassList(state);
                if (id == (string)visible?["id"]) item.AddToClassList("on");
                list.Add(item);
            }
            row.Add(list);
            row.Add(Card(visible, chain));
            body.Add(row);
        }

        private VisualElement Card(JObject m, JObject chain)
        {
            var card = new VisualElement();
            card.AddToClassList("ms-card");
            // A null mission means picked was not found and the chain has no current mission, so
            // only the all-done text is shown.
            if (m == null) { card.Add(Ui.Text(Tr.T("game.missions.allDone"), "desc")); return card; }

            card.Add(Ui.Text(Tr.T("game.missions.count",
                ("n", Tr.Num((double)m["n"])), ("total", Tr.Num((double?)chain?["total"] ?? 0))), "sub"));
            card.Add(Ui.Text((string)m["title"], "section"));
            foreach (var t in (m["talk"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var role = (string)t["role"];
                var words = new VisualElement();
                words.AddToClassList("ms-words");
                words.Add(Ui.Text((string)t["name"] + (string.IsNullOrEmpty(role) ? "" : " · " + role), "who"));
                words.Add(Ui.Text((string)t["text"], "said"));
                var face = (string)t["kind"] == "you"
                    ? Ui.Icon("awatary/" + (string)t["id"], 40)
                    : Ui.Portrait((string)t["id"], 40);
                var line = Ui.Row("ms-line", face, words);
                if ((string)t["kind"] == "you") line.AddToClassList("you");
                card.Add(line);
            }
            card.Add(Ui.Text(Tr.T("game.missions.goal") + " " + (string)m["goal"], "desc"));

            var state = (string)m["state"];
            if (state == "active" || state == "complete")
            {
                // Progress is floored for the text but passed as-is to the bar: 2.7 of 5 reads
                // "2/5". A missing need counts as 1.
                var progress = (double?)m["progress"] ?? 0;
                var need = (double?)m["need"] ?? 1;
                card.Add(Ui.Text(Tr.T("game.missions.progress",
                    ("have", Tr.Num(Math.Floor(progress))), ("need", Tr.Num(need))), "sub"));
                card.Add(Ui.Bar(progress, need));
            }
            var reward = (m["reward"] as JArray)?.Select(r => (string)r) ?? Enumerable.Empty<string>();
            card.Add(Ui.Text(Tr.T("game.missions.reward") + " " + string.Join(" · ", reward), "desc"));

            var id = (string)m["id"];
            // Only available and complete missions get a button. Other states get a status line,
            // and locked names its era in Roman numerals, defaulting to era 1.
            if (state == "available")
                card.Add(Ui.Act(Tr.T("game.missions.accept"), () => Act("accept", id), null, "primary"));
            else if (state == "complete")
                card.Add(Ui.Act(Tr.T("game.missions.claim"), () => Act("claim", id), null, "primary"));
            else
                card.Add(Ui.Text(state == "locked"
                    ? Tr.T("game.missions.locked", ("era", Ui.Roman((int?)m["era"] ?? 1)))
                    : state == "done" ? Tr.T("game.missions.doneState")
                    : state == "upcoming" ? Tr.T("game.missions.upcoming")
                    : Tr.T("game.missions.active"), "ok"));
            return card;
        }
    }
}
