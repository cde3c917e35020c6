using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace KeelToOrbit
{
    /// <summary>Czat i stan społeczny (blokady, sojusz) z jednego odczytu /api/social.</summary>
    public static class Social
    {
        /// <summary>Channel → lines, oldest first; a list for every channel in Scopes.</summary>
        public static readonly Dictionary<string, List<JObject>> Msgs = new() { ["global"] = new List<JObject>() };
        public static JObject State;
        public static bool ChatOpen { get; set; }

        static long since, readSeq;

        /// <summary>"global", and "alliance" while the player is in one.</summary>
        public static IEnumerable<string> Scopes =>
            State?["alliance"] is JObject ? new[] { "global", "alliance" } : new[] { "global" };

        /// <summary>Lines from other players that came after the last MarkRead.</summary>
        public static bool Unread => Msgs.Values.Any(l => l.Any(m =>
            ((long?)m["seq"] ?? 0) > readSeq && !string.IsNullOrEmpty((string)m["from"]) && (string)m["from"] != Session.PlayerId));

        public static void MarkRead() => readSeq = since;

        public static void ForceReload()
        {
            since = 0;
            foreach (var list in Msgs.Values) list.Clear();
        }

        /// <summary>Takes the state and the lines after the last one held; true when anything changed.</summary>
        public static async Task<bool> Poll()
        {
            var res = await Api.Get("/api/social?since=" + since);
            var state = res["state"] as JObject;
            bool changed = !JToken.DeepEquals(state, State);
            State = state;
            foreach (var s in Scopes)
                if (!Msgs.ContainsKey(s)) Msgs[s] = new List<JObject>();
            foreach (var m in (res["messages"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var seq = (long?)m["seq"] ?? 0;
                if (seq <= since) continue;
                since = seq;
                if (Msgs.TryGetValue((string)m["scope"] ?? "global", out var list)) list.Add(m);
                changed = true;
            }
            if (ChatOpen) MarkRead();
            return changed;
        }
    }
}
