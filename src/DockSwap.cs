using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // the in-ship "change ship" button. Everywhere a ship is inspected there's a swap button; it lists
    // the fleets the card knows of that sit at home elsewhere, plus the free flyer, and swaps to one.
    public static class DockSwap
    {
        // one "change ship" button for a ship docked at `dock`; the caller hangs this on its card.
        public static Button Button(int dock, bool wreck, Func<JObject> card, Func<JObject, string> name, Action reload)
        {
            // The card is read at click time, not when the button is built, so the list reflects
            // the latest fleet state.
            Button b = new(() => Open(dock, card(), name, reload));
            b.text = Tr.T("views3d.room.ship.swap");
            b.tooltip = Tr.T(wreck ? "views3d.room.ship.swap.wreck" : "views3d.panel.swap");
            b.AddToClassList("swap");
            b.SetEnabled(!wreck);
            // Stops the click from reaching the card underneath, which has its own click handling.
            b.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            return b;
        }

        public static void Open(int dock, JObject card, Func<JObject, string> name, Action reload)
        {
            // Docks are zero-based internally; the title shows dock 0 as 1.
            ScrollView body = Window.Open(Tr.T("views3d.room.ship.swap.title", ("n", Tr.Num(dock + 1))));
            Label why = Ui.Text("", "why");

            // fleets at home that aren't at this dock already, with a unit aboard, and not wrecked.
            var fleets = (card?["fleets"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            var free = fleets
                .Where(f => ((int?)f["dock"] ?? -1) != dock
                    && (bool?)f["atHome"] == true
                    && (f["units"] as JArray)?.FirstOrDefault() is JObject
                    && (bool?)f["wreck"] != true)
                .ToList();

            // and the free flyer, if it's docked somewhere else and not off attacking.
            var flyer = card?["flyerDock"] as JObject;
            // The flyer is offered only when it is docked, not attacking, and at another dock; a
            // missing dock counts as -1, the hangar.
            JObject offered = flyer != null
                && (bool?)flyer["docked"] == true
                && (bool?)flyer["attack"] != true
                && ((int?)flyer["dock"] ?? -1) != dock ? flyer : null;

            List<Button> options = new();
            if (offered != null)
            {
                Button f = new(() => Swap(dock, "latajacy_statek", options, why, reload));
                f.text = Tr.T("views3d.panel.swap.flyerOption", ("name", Tr.T("game.flyer.title")),
                    ("n", Tr.Num((double?)offered["tier"] ?? 1)), ("where", Place((int?)offered["dock"] ?? -1)));
                options.Add(f);
            }
            foreach (JObject u in free)
            {
                // Safe to index: the filter above kept only fleets whose first unit is an object.
                JObject first = (JObject)((JArray)u["units"])[0];
                string id = (string)u["id"];
                Button o = new(() => Swap(dock, id, options, why, reload));
                o.text = Tr.T("views3d.panel.swap.option", ("name", name(u)), ("hp", Tr.Num(Math.Round((double?)first["hp"] ?? 0))),
                    ("max", Tr.Num(Math.Round((double?)first["maxHp"] ?? 0))), ("where", Place((int?)u["dock"] ?? -1)));
                options.Add(o);
            }
            // With nothing to offer, a plain message replaces the list; the empty why label is
            // still added for errors.
            if (options.Count == 0)
                body.Add(Ui.Text(Tr.T("views3d.panel.swap.none"), "why"));
            foreach (Button o in options)
            {
                o.AddToClassList("opt");
                body.Add(o);
            }
            body.Add(why);
        }

        // asks the server to seat the fleet at this dock; a notice from it keeps the window open.
        static async Task Swap(int dock, string fleetId, List<Button> options, Label why, Action reload)
        {
            why.text = "";
            // Every option is disabled while the request runs so a second pick can't send a
            // competing swap; finally re-enables them even when the call throws.
            foreach (Button o in options) o.SetEnabled(false);
            try
            {
                // The server may answer with a notice instead of failing; the view is reloaded
                // either way, and only a reply without a string notice closes the window.
                JObject r = await Api.Post("/api/base/dock", new { dock, fleetId });
                reload();
                if (r["notice"] is JValue { Type: JTokenType.String } note) why.text = (string)note;
                else Window.Close();
            }
            catch (ApiException e) { why.text = e.Message; }
            finally { foreach (Button o in options) o.SetEnabled(true); }
        }

        // "berth n" / "the hangar".
        internal static string Place(int d) => d >= 0 ? Tr.T("views3d.panel.dock", ("n", Tr.Num(d + 1))) : Tr.T("views3d.panel.hangar");
    }
}
