/*
 * Builds a window that either lists alliances the player can join or shows the player's own
 * alliance headquarters, both drawn into the scroll view returned by Window.Open. Open and OpenHq
 * each create a fresh instance, keep its body and start a load without awaiting it. A join posts
 * to the server, keeps the returned notice and error on the instance, refreshes the social state
 * on success, and then redraws the list so the message shows above it. An ApiException during a
 * load replaces the body with the error text.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>Sojusze: lista do dołączenia albo siedziba własnego sojuszu.</summary>
    public class AllianceWindow
    {
        ScrollView body;
        /// <summary>
        /// Both stay null until the first join, then persist across redraws of this window and are
        /// shown at the top of every later LoadList.
        /// </summary>
        string notice, error;

        public static void Open() { var w = new AllianceWindow(); w.body = Window.Open(Tr.T("game.alliance.title")); _ = w.LoadList(); }
        public static void OpenHq() { var w = new AllianceWindow(); w.body = Window.Open(Tr.T("game.alliance.hq.title")); _ = w.LoadHq(); }

        async Task LoadList()
        {
            try
            {
                var d = await Api.Get("/api/alliances");
                // Clearing only after the request returns keeps the previous content visible while
                // the list loads.
                body.Clear();
                if (notice != null) body.Add(Ui.Text(notice, "notice"));
                if (error != null) body.Add(Ui.Text(error, "error"));
                // Entries that are not objects are skipped; a missing or non-array "list" gives
                // null, which shows the empty message and loops over an empty list.
                var list = (d["list"] as JArray)?.OfType<JObject>().ToList();
                if (list == null || list.Count == 0) body.Add(Ui.Text(Tr.T("game.alliance.none"), "why"));
                // Each row's lambda captures its own alliance, so each join button posts that
                // row's id; a missing member count shows as 0.
                foreach (var a in list ?? new System.Collections.Generic.List<JObject>())
                    body.Add(Ui.Row("stat",
                        Ui.Text((string)a["name"] + " [" + (string)a["tag"] + "]", "k"),
                        Ui.Text(Tr.T("game.alliance.members", ("n", Tr.Num((double?)a["members"] ?? 0))), "v"),
                        Ui.Act(Tr.T("game.alliance.join"), () => Join((string)a["id"]))));
            }
            catch (ApiException e) { body.Clear(); body.Add(Ui.Text(e.Message, "error")); }
        }

        async Task Join(string id)
        {
            (notice, error) = await Ui.Call(() => Api.Post("/api/alliances/join", new { id }));
            // On success, ForceReload empties the held chat lines and resets the poll cursor, so
            // the next Poll fetches them again and, once State holds an alliance, also opens the
            // alliance channel.
            if (error == null)
            {
                Social.ForceReload();
                await Social.Poll();
            }
            // Redrawn in both cases so the new notice or error appears.
            await LoadList();
        }

        async Task LoadHq()
        {
            try
            {
                var a = (await Api.Get("/api/base"))["alliance"] as JObject;
                // The member list below comes from Social.State, which is polled here only if it
                // was never loaded.
                if (Social.State == null) await Social.Poll();
                body.Clear();
                if (a == null) { body.Add(Ui.Text(Tr.T("views3d.base.hq.none"), "why")); return; }
                body.Add(Ui.Text((string)a["name"] + " [" + (string)a["tag"] + "]", "section"));
                body.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.hq.level"), "k"), Ui.Text(Tr.T("views3d.base.hq.levelValue", ("n", Tr.Num((double?)a["hq"] ?? 0)), ("max", Tr.Num((double?)a["hqMax"] ?? 0))), "v")));
                body.Add(Ui.Row("stat", Ui.Text(Tr.T("views3d.base.hq.materials"), "k"), Ui.Text(Tr.Num((double?)a["materials"] ?? 0), "v")));
                body.Add(Ui.Text(Tr.T("game.alliance.memberList"), "section"));
                // The member whose id equals Session.PlayerId gets the "me" class instead of "v".
                foreach (var m in ((Social.State?["alliance"] as JObject)?["members"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    body.Add(Ui.Text((string)m["name"], m["id"]?.ToString() == Session.PlayerId ? "me" : "v"));
            }
            catch (ApiException e) { body.Clear(); body.Add(Ui.Text(e.Message, "error")); }
        }
    }
}
