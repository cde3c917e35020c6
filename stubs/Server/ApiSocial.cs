// Stands in for the game server: chat, blocking, reports and alliances (/api/social…, /api/alliances…) plus the base card's alliance.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using static GameServer.ApiCore;

namespace GameServer;

public static class ApiSocial
{
    const int TextMax = 200, Kept = 500;

    record Line(long Seq, string Scope, string AllianceId, string From, string Name, string Tag, string Text, long At);

    /// <summary>The social state of one world; read and changed under world.Lock.</summary>
    class Hub
    {
        public readonly Dictionary<string, string> Member = new();          // player id → alliance id
        public readonly Dictionary<string, List<string>> Blocked = new();   // player id → blocked player ids
        public readonly List<Line> Lines = new();
        public long Seq;
    }

    static readonly ConditionalWeakTable<World, Hub> Hubs = new();
    static Hub Of(World w) => Hubs.GetValue(w, _ => new Hub());

    static ApiSocial() => ApiBase.CardParts.Add((w, p, o) =>
    {
        if (AllianceOf(w, p) is Alliance a)
            o["alliance"] = JsonSerializer.SerializeToNode(new
            {
                id = a.Id, name = a.Name, tag = a.Tag, hqMax = HqMax(w), materials = a.Materials,   // the world's alliance; a member's HQ upgrade raises its level
                hq = Of(w).Member.Where(kv => kv.Value == a.Id && w.Players.ContainsKey(kv.Key)).Select(kv => w.Lv(w.Players[kv.Key], "siedziba")).Append(a.Hq).Max()
            }, Json);
    });

    static int HqMax(World w) => w.Seed.Buildings.TryGetValue("siedziba", out var d) ? d.Max : 5;

    public static Alliance AllianceOf(World w, Player p)
    {
        var h = Of(w);
        return h.Member.TryGetValue(p.Id, out var id) ? w.Seed.Alliances.FirstOrDefault(a => a.Id == id) : null;
    }

    static List<string> BlockedBy(Hub h, Player p) => h.Blocked.TryGetValue(p.Id, out var l) ? l : h.Blocked[p.Id] = new List<string>();

    static object BlockedList(World w, Player p) =>
        BlockedBy(Of(w), p).Select(id => new { id, name = w.Players.TryGetValue(id, out var q) ? q.Name : id }).ToList();

    /// <summary>Lines the player may see: global ones and his alliance's, none from players he blocked.</summary>
    static IEnumerable<Line> Visible(World w, Player p)
    {
        var h = Of(w);
        var ally = AllianceOf(w, p)?.Id;
        var blocked = BlockedBy(h, p);
        return h.Lines.Where(l => (l.Scope == "global" || l.AllianceId == ally && ally != null) && !blocked.Contains(l.From ?? ""));
    }

    static void Say(Hub h, World w, string scope, string allianceId, Player from, string tag, string text)
    {
        h.Lines.Add(new Line(++h.Seq, scope, allianceId, from?.Id ?? "", from?.Name, tag, text, w.Now));
        if (h.Lines.Count > Kept) h.Lines.RemoveRange(0, h.Lines.Count - Kept);
    }

    /// <summary>Counts characters as the chat box does: a surrogate pair is one.</summary>
    static int Chars(string s) => s.Count(c => !char.IsLowSurrogate(c));

    public static void Map(WebApplication app, World w)
    {
        Open(app, w, "GET", "/api/social", (b, c) =>
        {
            var p = w.ByToken(Bearer(c)) ?? throw new Refuse(401, "Not signed in");
            long.TryParse(c.Request.Query["since"].ToString(), out var since);
            var a = AllianceOf(w, p);
            var h = Of(w);
            return new
            {
                state = new
                {
                    blocked = BlockedList(w, p),
                    alliance = a == null ? null : new
                    {
                        id = a.Id, name = a.Name, tag = a.Tag,
                        members = h.Member.Where(kv => kv.Value == a.Id && w.Players.ContainsKey(kv.Key))
                            .Select(kv => new { id = kv.Key, name = w.Players[kv.Key].Name }).ToList()
                    }
                },
                messages = Visible(w, p).Where(l => l.Seq > since).Select(l => new
                {
                    seq = l.Seq, scope = l.Scope, from = l.From, name = l.Name, tag = l.Tag, text = l.Text, at = l.At
                }).ToList()
            };
        });

        Auth(app, w, "POST", "/api/social/chat", (p, b) =>
        {
            var scope = S(b, "scope") ?? "global";
            var text = (S(b, "text") ?? "").Trim();
            if (text.Length == 0) throw new Refuse(400, "The line is empty");
            if (Chars(text) > TextMax) throw new Refuse(400, $"A line holds at most {TextMax} characters");
            var a = AllianceOf(w, p);
            if (scope == "alliance" && a == null) throw new Refuse(409, "You are not in an alliance");
            if (scope != "global" && scope != "alliance") throw new Refuse(400, "Unknown channel");
            Say(Of(w), w, scope, scope == "alliance" ? a.Id : null, p, a?.Tag, text);
            return new { };
        });

        Auth(app, w, "POST", "/api/social/block", (p, b) =>
        {
            var id = S(b, "id") ?? "";
            if (id == p.Id) throw new Refuse(400, "You cannot block yourself");
            if (!w.Players.ContainsKey(id)) throw new Refuse(404, "Unknown player");
            var list = BlockedBy(Of(w), p);
            if (!list.Contains(id)) list.Add(id);
            return new { blocked = BlockedList(w, p) };
        });

        Auth(app, w, "POST", "/api/social/unblock", (p, b) =>
        {
            BlockedBy(Of(w), p).Remove(S(b, "id") ?? "");
            return new { blocked = BlockedList(w, p) };
        });

        Auth(app, w, "POST", "/api/social/report", (p, b) =>
        {
            var seq = (long)(D(b, "seq") ?? 0);
            var line = Visible(w, p).FirstOrDefault(l => l.Seq == seq && l.Scope == (S(b, "scope") ?? l.Scope))
                ?? throw new Refuse(404, "That line is gone");
            if (line.From == p.Id) throw new Refuse(409, "You cannot report your own line");
            if (string.IsNullOrEmpty(line.From)) throw new Refuse(409, "System lines cannot be reported");
            return Text($"Thank you. The line from {line.Name} was sent to the moderators.");
        });

        Auth(app, w, "GET", "/api/alliances", (p, b) =>
        {
            var h = Of(w);
            return new { list = w.Seed.Alliances.Select(a => new { id = a.Id, name = a.Name, tag = a.Tag, members = h.Member.Values.Count(v => v == a.Id) }).ToList() };
        });

        Auth(app, w, "POST", "/api/alliances/join", (p, b) =>
        {
            var h = Of(w);
            var a = w.Seed.Alliances.FirstOrDefault(x => x.Id == S(b, "id")) ?? throw new Refuse(404, "Unknown alliance");
            if (AllianceOf(w, p) != null) throw new Refuse(409, "You are already in an alliance");
            h.Member[p.Id] = a.Id;
            Say(h, w, "alliance", a.Id, null, null, $"{p.Name} joined the alliance.");
            return Text($"You joined {a.Name} [{a.Tag}].");
        });
    }
}
