using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine.UIElements;

namespace KeelToOrbit;

/// Shield + advance-era in one modal. Advancing my era IS my raid shield, so
/// the shield lives beside it: here is what protects me, and here is what
/// my next step changes.
public class AdmiraltyWindow
{
    ScrollView body;
    JObject data;
    string message;
    string shown;
    bool asking;
    bool loading;

    public static void Open() => new AdmiraltyWindow().Show();

    void Show()
    {
        body = Window.Open(Tr.T("game.building.admiralicja"));
        body.schedule.Execute(Tick).Every(1000);
        _ = Load();
    }

    async Task Load()
    {
        loading = true;
        try { data = await Api.Get("/api/base"); }
        catch (ApiException e) { message = e.Message; }
        finally { loading = false; }
        // Render runs on failure too, so the error message appears even with no data.
        Render();
    }

    async Task Do(string path)
    {
        // The confirm prompt closes before the request, so a reload never shows it again for an
        // advance already sent.
        asking = false;
        try
        {
            // Both responses carry `text`; that is all this window shows.
            var r = await Api.Post(path, new { });
            message = (string)r["text"];
        }
        catch (ApiException e) { message = e.Message; }
        // Reloading after success or failure makes the shown era and shield come from the server,
        // not from a guess.
        await Load();
    }

    void Render()
    {
        // Rebuilding happens only when this signature changes, so a tick or reload that brings
        // back identical state keeps the existing elements and any tap in progress.
        var sig = JsonConvert.SerializeObject(new object[]
            { data?["era"], data?["shield"], data?["faction"], message, asking, Api.Lang });
        // Unchanged state: clearing and re-adding would drop live countdown elements for no
        // visible difference.
        if (sig == shown) return;
        shown = sig;

        body.Clear();
        if (message != null) body.Add(Ui.Text(message, "notice"));
        // Without data only the message is shown.
        if (data == null) return;

        Era(data["era"] as JObject);
        Shield(data["shield"] as JObject);

        // Shown, not scored. The line under it IS the law.
        if (data["faction"] is JObject f)
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.faction"), "section"));
            body.Add(Ui.Text((string)f["name"], "desc"));
            if (f["desc"] is JArray d && d.Count > 0)
            {
                body.Add(Ui.Text(string.Join(" · ", d.Select(x => (string)x)), "why"));
            }
        }
    }

    /// One line per condition, checked where the player will see whether it
    /// passed: an advance that says only "no" tells the player nothing.
    void Req(bool ok, string text)
    {
        body.Add(Ui.Row("stat",
            Ui.Text(text, "k"),
            Ui.Text(ok ? "✓" : "✗", ok ? "ok" : "v")
        ));
    }

    void Era(JObject e)
    {
        if (e == null) return;
        body.Add(Ui.Text(Tr.T("views3d.panel.era"), "section"));
        body.Add(Ui.Text(Tr.T("views3d.panel.era.value",
            ("num", (string)e["num"]), ("name", (string)e["name"])), "desc"));

        if (e["advancing"] is JObject adv)
        {
            body.Add(Ui.Row("progress",
                Ui.Text(Tr.T("views3d.panel.era.advancing", ("num", (string)e["next"]?["num"] ?? ""))),
                Ui.Eta((long?)adv["finishAt"] ?? 0)
            ));
            // During an advance only its countdown is shown, so no second advance can be offered.
            return;
        }

        var next = e["next"] as JObject;
        if (next == null)
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.era.top"), "why"));
            return;
        }

        var num = (string)next["num"];
        var name = (string)next["name"];
        body.Add(Ui.Text(Tr.T("views3d.panel.era.next", ("num", num), ("name", name)), "desc"));

        // Missing have and need both read as 0, which counts as met.
        Req(((double?)next["admiralicja"]?["have"] ?? 0) >= ((double?)next["admiralicja"]?["need"] ?? 0),
            Tr.T("views3d.panel.era.reqAdmiralicja",
                ("need", Tr.Num((double?)next["admiralicja"]?["need"] ?? 0)),
                ("have", Tr.Num((double?)next["admiralicja"]?["have"] ?? 0))));

        // Numbers or nothing: the player is told the level and how many
        // players need to be there.
        Req((bool?)next["gate"]?["passed"] == true,
            Tr.T("views3d.panel.era.reqGate",
                ("level", Tr.Num((double?)next["gate"]?["bossLevel"] ?? 0)),
                ("players", Tr.Num((double?)next["gate"]?["players"] ?? 0))));

        // "cost" is gross, "pool" is what was banked in advance, and the rest
        // is what actually comes out of my warehouse. No pool → the block is
        // empty and the wording is unchanged.
        var pool = next["pool"] as JObject ?? new JObject();
        var cost = new JObject();
        foreach (var it in (next["cost"] as JObject ?? new JObject()).Properties())
            cost[it.Name] = ((double?)it.Value ?? 0) - ((double?)pool[it.Name] ?? 0);
        if (pool.HasValues)
            body.Add(Ui.Text(Tr.T("views3d.panel.era.pool") + ": " + Ui.Cost(pool), "why"));
        body.Add(Ui.Text(Ui.Cost(cost) + " · " + BaseView.Duration((double?)next["seconds"] ?? 0), "why"));

        // Confirmed tap: the advance asks first before it is sent.
        if (!asking)
        {
            body.Add(Ui.Act(Tr.T("views3d.panel.era.advance", ("num", num)),
                () => { asking = true; Render(); return Task.CompletedTask; },
                next["can"], "primary"));
        }
        else
        {
            body.Add(Ui.Text(Tr.T("views3d.panel.era.confirm", ("num", num), ("name", name)), "notice"));
            body.Add(Ui.Row("progress",
                Ui.Act(Tr.T("common.yes"), () => Do("/api/era/advance"), null, "primary"),
                Ui.Act(Tr.T("common.no"), () => { asking = false; Render(); return Task.CompletedTask; })
            ));
        }
    }

    void Shield(JObject s)
    {
        if (s == null) return;
        body.Add(Ui.Text(Tr.T("game.base.shield"), "section"));

        if ((bool?)s["active"] == true)
        {
            body.Add(Ui.Row("progress",
                Ui.Text(Tr.T("game.shield.active")),
                Ui.Eta((long?)s["until"] ?? 0)
            ));
            return;
        }

        if ((bool?)s["canActivate"] == true)
        {
            var charges = (double?)s["charges"] ?? 0;
            // Activation allowed but no charges left still gets a reason instead of a dead button.
            if (charges <= 0)
            {
                body.Add(Ui.Text(Tr.T("game.shield.noCharges"), "why"));
                return;
            }
            // Milliseconds to hours, defaulting to 7200000 ms, i.e. 2 hours; 5400000 shows as 1.5.
            var hours = ((double?)s["durationMs"] ?? 7200000) / 3600000.0;
            body.Add(Ui.Text(Tr.T("game.shield.charges", ("n", Tr.Num(charges))), "desc"));
            body.Add(Ui.Act(Tr.T("game.shield.activate", ("hours", Tr.Num(Math.Round(hours, 1)))),
                () => Do("/api/base/shield"), null, "primary"));
            return;
        }

        // On cooldown: say what is left, because an empty block otherwise
        // looks like nothing at all.
        body.Add(Ui.Row("progress",
            Ui.Text(Tr.T("game.shield.cooldown")),
            Ui.Eta(Ui.Now + (long)((double?)s["cooldownRemainingMs"] ?? 0))
        ));
    }

    void Tick()
    {
        // A closed window has no panel; stopping here keeps the repeating schedule from reloading
        // for a screen nobody sees.
        if (body.panel == null || data == null) return;
        // The era line changes with its own clock hitting zero, not with a tap.
        if (Ui.TickEtas(body) && !loading) _ = Load();
    }
}
