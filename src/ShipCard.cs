using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // The fleet card inside the base room (GDD §36: you inspect a ship where you hold it) - lifted out
    // unchanged from base.js. The repair order stays where it always was: on the ship, at its own
    // base, captain optional.
    public static class ShipCard
    {
        // The captain's class maps onto the ship's icon pack - NEVER its emoji, those no longer exist.
        public static readonly Dictionary<string, string> ClassIcon = new()
        {
            ["strike"] = "uderzeniowy", ["support"] = "wsparcia",
            ["armored"] = "pancerny", ["miner"] = "gorniczy",
        };

        // The bare numbers - the room reuses them for the spin-out card (GDD §57).
        public static VisualElement Summary(JObject rec)
        {
            var box = new VisualElement();
            box.AddToClassList("ship-summary");
            // Only the first unit of the record feeds tier, class icon and the gauges.
            var unit = (rec["units"] as JArray)?.FirstOrDefault() as JObject;
            // Tier defaults to 1 when there is no unit or no tier; the range part is left out
            // entirely when jumpRange is missing.
            box.Add(Ui.Text(Tr.T("views3d.room.ship.tier", ("n", Tr.Num((double?) unit?["tier"] ?? 1)))
                            + ((double?) rec["jumpRange"] is { } jump ? $" · {Tr.T("views3d.room.ship.range", ("n", Tr.Num(jump)))}" : ""), "ship-meta"));

            // Strength: the score the ranking counts (fleetRepair's formula, GDD §40) - the dashboard
            // and the expedition wall showed this long before the room did.
            if ((double?) rec["power"] is { } power && power > 0)
            {
                var line = new VisualElement();
                line.AddToClassList("ship-strength");
                if ((string) unit?["cls"] is { } cls && ClassIcon.TryGetValue(cls, out var icon))
                {
                    var ico = Ui.Icon("klasy/" + icon, 18);
                    ico.tooltip = Tr.T("views3d.room.class." + cls);
                    line.Add(ico);
                }
                line.Add(Ui.Text(Tr.T("views3d.room.ship.strength"), "k"));
                line.Add(Ui.Text(Tr.Num(Math.Round(power)), "v"));
                box.Add(line);
            }

            // HP / shield / cargo as BARS, not "1800/1800" text (GDD §59).
            var gauges = new VisualElement();
            gauges.AddToClassList("ship-gauges");
            void Gauge(string key, double value, double max, string cls)
            {
                var g = new VisualElement { tooltip = Tr.T(key) };
                g.AddToClassList("gauge");
                g.AddToClassList(cls);
                g.Add(Ui.Text($"{Tr.Compact(value)}/{Tr.Compact(max)}", "v"));
                g.Add(Ui.Bar(value, max));
                gauges.Add(g);
            }
            // Cargo shows only with a positive capacity; a missing cargo value reads as 0.
            if ((double?) rec["cargoCap"] is { } cargoCap and > 0)
                Gauge("views3d.room.cargo", (double?) rec["cargo"] ?? 0, cargoCap, "cargo");
            if (unit is not null)
            {
                // A missing maxHp falls back to 1 so the bar always has a non-zero maximum, e.g.
                // hp 0 of 1.
                Gauge("views3d.room.hp", Math.Round((double?) unit["hp"] ?? 0), (double?) unit["maxHp"] ?? 1, "hull");
                if ((double?) unit["maxShield"] is { } maxShield and > 0)
                    Gauge("views3d.room.shield", Math.Round((double?) unit["shield"] ?? 0), maxShield, "shield");
            }
            // The gauge row is added only when at least one gauge was drawn.
            if (gauges.childCount > 0) box.Add(gauges);
            return box;
        }

        // The repair buttons, the whole rule in one place (the cockpit's paint and the roster's picker
        // used to say it twice, which is just a bug waiting). Returns (enabled, note, why, onClick):
        // ENABLED ONLY AT HOME, and 2D's fleetRepair toggle as ONE button that finishes its own job -
        // never one button to start and a second one to do it for real.
        public static (bool Enabled, VisualElement Note, string Why, Action OnClick) Repair(
            string fleetId, bool atHome, JObject quote, JObject repairState, Action<string> fail)
        {
            var busy = repairState?["inProgress"] as JObject;
            // A fleet counts as in the running repair only when its id appears in fleetIds; a
            // missing list or a null busy block gives false, never null.
            var mine = (busy?["fleetIds"] as JArray)?.Any(x => (string) x == fleetId) == true;
            // A missing finishAt falls back to 0, which is what the timed note then counts toward.
            var finish = (long?) busy?["finishAt"] ?? 0L;
            var canRepair = quote?["canRepair"] as JObject;
            VisualElement note = null;
            var enabled = true;
            // Order of checks matters: away from home wins over everything, then
            // waiting-for-fleet, then someone else's repair, then our own, then the quote. With no
            // running repair and no quote the button stays enabled with no note.
            if (!atHome)
            {
                enabled = false;
                note = Ui.Text(Tr.T("views3d.room.ship.repair.onlyHome"), "why");
            }
            else if (busy is not null && (bool?) repairState["waitingForFleet"] == true)
            {
                enabled = false;
                note = Ui.Text(Tr.T("views3d.panel.fleetRepair.waiting"), "why");
            }
            else if (busy is not null && !mine)
            {
                enabled = false;
                note = Ui.Timed("views3d.room.ship.repair.busy", finish);
            }
            else if (busy is not null)
            {
                note = Ui.Timed("views3d.room.ship.repair.inProgress", finish);
            }
            else if (quote is not null)
            {
                // Only an explicit ok = false blocks the order; a quote without canRepair, or
                // without ok, leaves the button enabled.
                enabled = (bool?) canRepair?["ok"] != false;
                note = Ui.Text(Tr.T("views3d.room.ship.repair.quote",
                                    ("cost", Ui.Cost(quote["cost"])),
                                    ("time", BaseView.Duration((double?) quote["seconds"] ?? 0))), "why");
            }
            // The reason string is passed on only when the button is disabled and the server sent
            // a string; any other token type, or a missing reason, gives null.
            var why = enabled ? null : canRepair?["reason"] is JValue reason && reason.Type == JTokenType.String ? (string) reason : null;
            return (enabled, note, why, () =>
            {
                // The click handler reads busy and mine as captured when the card was built, so a
                // rebuilt card is needed to see a newer repair state.
                if (busy is not null && mine) { SpeedupWindow.Open("repair"); return; }
                // The order is fire-and-forget; only an ApiException reaches fail, and the
                // speed-up window opens only after the post succeeds.
                _ = Order(fleetId, fail);
            });
        }

        private static async Task Order(string fleetId, Action<string> fail)
        {
            try
            {
                await Api.Post("/api/base/repair", new { fleetId });
                SpeedupWindow.Open("repair");
            }
            catch (ApiException e) { fail(e.Message); }
        }

        // "📜 Żaden kapitan nie płynie na tym statku" as a link, NOT a button: picking a captain is
        // AcademyWindow's job, never a dialog born inside the fleet room (GDD §58).
        public static Button NoCaptain(string fleetId)
        {
            var link = new Button(() => AcademyWindow.OpenCrew(fleetId)) { text = Tr.T("views3d.room.ship.noCaptain") };
            link.AddToClassList("nocap-link");
            return link;
        }
    }
}
