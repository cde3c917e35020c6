// Stands in for the game server: the calls of the academy, admiralty, missions, events, ranking, reports and profile windows, and their parts of the base card.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static GameServer.ApiCore;

namespace GameServer;

/// <summary>A reward: resources, gold and 15-minute build speed-ups, written "wood:400 gold:20 boost:1".</summary>
public class Prize
{
    public Dictionary<string, double> Res = new();
    public double Gold; public int Boost;
    public Prize(string s)
    {
        foreach (var part in s.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var (k, n) = (part.Split(':')[0], double.Parse(part.Split(':')[1]));
            if (k == "gold") Gold = n; else if (k == "boost") Boost = (int)n; else Res[k] = n;
        }
    }
    public string[] Lines => Res.Select(kv => $"+{kv.Value} {kv.Key}").Concat(Gold > 0 ? new[] { $"+{Gold} gold" } : new string[0])
        .Concat(Boost > 0 ? new[] { $"+{Boost} speed-up (15 min)" } : new string[0]).ToArray();
    public object Card => new { resources = Res, speedups = Boost > 0 ? new { n = Boost, size = "15 min" } : null };
    public void Give(World w, Player p)
    {
        foreach (var kv in Res) p.Res[kv.Key] = p.Res.GetValueOrDefault(kv.Key) + kv.Value;
        p.Gold += Gold;
        ApiWindows.Boost(w, p, "upgrade", 15, Boost);
    }
}

/// <summary>What the windows keep per player beside the world's own fields (read and changed under world.Lock).</summary>
public class Sheet
{
    public class Officer { public double Shards, Xp; public int Stars, Level = 1; public bool Owned; }
    public class Order { public string Id; public double Base, Frozen = -1; public bool Claimed; }
    public class Day { public long N; public List<Order> Orders = new(); public bool Pack; }
    public class Parcel { public string Id, Name, Kind; public long AutoAt; public Prize Prize; }
    public Dictionary<string, Officer> Officers = new();
    public Dictionary<string, List<string>[]> Crews = new();         // ship id → [bridge, below]
    public Job Train, Advance;                                       // Train.Id = officer id
    public int ShieldCharges = 1, Swaps;
    public long ShieldReadyAt, NickAt, FactionAt, SeasonN;
    public Dictionary<string, int> Missions = new(), Boosters = new(), Badges = new(); // mission: 1 accepted, 2 claimed; booster "kind:minutes"
    public List<JsonObject> Reports = new();
    public double PveWins, BestBoss, Kills, Losses, Raids, RaidsTaken, PassPoints, SeasonBase, VipPoints;
    public Dictionary<string, double> Mined = new(), Raided = new();
    public bool TutorialClosed, TutorialPaid, Founder;
    public HashSet<string> Hints = new(), Claimed = new();
    public List<Parcel> Mail = new();
    public List<Day> Days = new();
    public string AccountToken = Guid.NewGuid().ToString();
    public List<object> Purchases = new();
}

public static class ApiWindows
{
    record OfficerDef(string Id, string Name, string Role, int Rarity, int Era, bool Pvp, string Effect, double Per, string Bio);
    record MissionDef(string Id, string Title, string Goal, int Era, double Need, Func<World, Player, double> Progress, Prize Prize, string Who, string Line);
    record OrderDef(string Id, string Name, string Desc, double Goal, Func<World, Player, double> Measure, Prize Prize);
    class Live { public bool Active; public string Name, Note, RoomId, Template; public long EndsAt; public double BossLevel; public HashSet<string> Joined = new(); }

    static readonly string[] Rarities = { "common", "rare", "epic", "legendary" };
    static readonly OfficerDef[] Officers =
    {
        new("hale", "Mira Hale", "gunner", 0, 1, false, "attack", 0.02, "Learned her trade on river gunboats."),
        new("brandt", "Otto Brandt", "engineer", 0, 1, false, "hp", 0.02, "Can patch a hull with a hammer and a prayer."),
        new("quill", "Ada Quill", "navigator", 1, 1, false, "travelTime", 0.03, "Charts every shoal she has ever seen."),
        new("voss", "Ivan Voss", "quartermaster", 1, 1, false, "cargo", 0.03, "Knows the price of every barrel."),
        new("sable", "Lena Sable", "raider", 2, 2, true, "pvpAttack", 0.05, "Hunts other captains for sport."),
        new("orin", "Admiral Orin", "admiral", 3, 2, false, "attack", 0.06, "A legend of the old fleets; won only in events."),
    };
    const int MaxLevel = 30, PackMetal = 100, PackShards = 10, Bridge = 3;
    static readonly int[] BelowUnlocks = { 1, 2, 4, 6 };
    static readonly object[][] Ranks = { new object[] { 1, "Ensign" }, new object[] { 5, "Lieutenant" }, new object[] { 10, "Commander" }, new object[] { 20, "Captain" } };
    const long Day = 86_400_000, Week = 7 * Day, NickCooldown = 300_000, FactionCooldown = 600_000, ShieldMs = 600_000, ShieldCooldown = 300_000;
    const int KeepDays = 3, SwapsPerDay = 2, OrderPass = 5;
    static readonly string[] Avatars = { "kapitan", "admiral", "nawigator", "mechanik" };

    static double Levels(Player p) => p.Base.Levels.Values.Sum();
    static readonly MissionDef[] Missions =
    {
        new("m1", "New timber", "Raise the Sawmill to level 2", 1, 2, (w, p) => w.Lv(p, "tartak"), new("wood:400 stone:200"), "hale", "Our stacks are thin, captain. More timber first."),
        new("m2", "Book learning", "Complete one research", 1, 1, (w, p) => p.Tech.Values.Sum(), new("stone:400"), "brandt", "The laboratory is idle. Give the scholars something to chew on."),
        new("m3", "First blood", "Win a battle", 1, 1, (w, p) => X(w, p).PveWins + X(w, p).Kills, new("metal:200 gold:20"), "hale", "Raiders prowl the shoals. Show them our guns."),
        new("m4", "Growing fleet", "Have two ships", 1, 2, (w, p) => p.Fleets.Count, new("wood:600 stone:600"), "quill", "One hull is a boat. Two are a fleet."),
        new("m5", "Flag rank", "Raise the Admiralty to level 3", 1, 3, (w, p) => w.Lv(p, "admiralicja"), new("metal:300 gold:50"), "voss", "The Admiralty needs a bigger desk."),
        new("m6", "Into the clouds", "Visit a skyreach room", 2, 1, (w, p) => p.Visited.Count(r => w.Rooms.GetValueOrDefault(r)?.Zone > 0), new("gold:100"), "orin", "The sky is the next sea."),
    };
    static readonly OrderDef[] OrderDefs =
    {
        new("build", "Builder", "Gain a building level", 1, (w, p) => Levels(p), new("stone:300")),
        new("study", "Scholar", "Gain a research level", 1, (w, p) => p.Tech.Values.Sum(), new("wood:300")),
        new("fight", "Sharpshooter", "Win a battle", 1, (w, p) => X(w, p).PveWins + X(w, p).Kills, new("metal:150")),
        new("mine", "Prospector", "Mine resources", 500, (w, p) => X(w, p).Mined.Values.Sum(), new("coal:200")),
        new("yard", "Shipwright", "Launch a ship", 1, (w, p) => p.Fleets.Sum(f => f.Units.Count), new("wood:400")),
        new("train", "Mentor", "Train an officer", 1, (w, p) => X(w, p).Officers.Values.Sum(o => o.Level), new("metal:100")),
    };
    static readonly Prize OrderPack = new("stone:600 metal:100 boost:1");
    const double OrderPackPass = 20;
    static readonly (double Points, Prize Prize)[] Pass = { (20, new("metal:200")), (60, new("metal:400 boost:1")), (120, new("metal:800 boost:2")) };
    static readonly (double Points, Prize Prize, double Legendary)[] Season = { (50, new("wood:500 stone:500 boost:1"), 0), (200, new("metal:300 boost:2"), 0), (500, new("metal:600 boost:3"), 10) };
    static readonly (string Id, string Name, int Minutes)[] Templates = { ("hunt", "Boss hunt", 20), ("siege", "Harbour siege", 60) };
    static readonly Prize Tutorial = new("wood:500 stone:500 gold:50");
    static readonly Prize Welcome = new("wood:500 stone:500 boost:2");

    static readonly ConditionalWeakTable<Player, Sheet> Sheets = new();
    static readonly ConditionalWeakTable<World, Live> Lives = new();

    /// <summary>The player's sheet, made on first use (a starting officer, the welcome parcel, this week's season baseline).</summary>
    public static Sheet X(World w, Player p) => Sheets.GetValue(p, _ =>
    {
        var s = new Sheet();
        s.Officers["hale"] = new Sheet.Officer { Owned = true, Stars = 1 };
        s.Officers["brandt"] = new Sheet.Officer { Shards = 5 };
        s.Mail.Add(new Sheet.Parcel { Id = "welcome", Name = "Welcome aboard", Kind = "gift", AutoAt = w.Now + KeepDays * Day, Prize = Welcome });
        return s;
    });

    public static void Boost(World w, Player p, string kind, int minutes, int n)
    {
        if (n == 0) return;
        var s = X(w, p);
        s.Boosters[kind + ":" + minutes] = s.Boosters.GetValueOrDefault(kind + ":" + minutes) + n;
    }

    /// <summary>
    /// Files a battle report for a player (the live room calls it once per player per battle) and returns the
    /// player's unread count for the room's `report` message. The report has the shape of GET /api/reports/{id}'s
    /// `report`; id and at are filled in when absent. Call under world.Lock.
    /// </summary>
    public static int AddReport(World w, Player p, object report)
    {
        var s = X(w, p);
        var r = report as JsonObject ?? JsonSerializer.SerializeToNode(report, Json).AsObject();
        r["id"] ??= w.NextId("rep");
        r["at"] ??= w.Now;
        s.Reports.Insert(0, r);
        var side = Int(r["side"]) ?? 0;
        var won = (Int(r["winner"]) ?? -1) == side;
        var kind = (string)r["kind"];
        var foes = Side(r, 1 - side);
        if (won && kind is "boss" or "hostile") s.PveWins++;
        if (won && kind == "hostile") w.HostileWon(p);
        if (won && kind == "boss") s.BestBoss = Math.Max(s.BestBoss, foes.Select(f => Num(f?["level"])).DefaultIfEmpty(0).Max());
        if (Pvp(kind) && Side(r, side).FirstOrDefault(x => (string)x?["id"] == p.Id) is JsonNode me)
        {
            s.Kills += Num(me["kills"]);
            s.Losses += Num(me["losses"]);
        }
        if (kind == "raid") _ = side == 0 ? s.Raids++ : s.RaidsTaken++;
        if (kind == "raid" && side == 0 && r["loot"] is JsonObject loot)
            foreach (var kv in loot) s.Raided[kv.Key] = s.Raided.GetValueOrDefault(kv.Key) + Num(kv.Value);
        // Keeps the newest 50 of each of pvp and pve.
        foreach (var group in s.Reports.GroupBy(x => Pvp((string)x["kind"])).ToList())
            foreach (var old in group.Skip(50)) s.Reports.Remove(old);
        return Unread(s);
    }

    /// <summary>Counts resources a player's ships mined (the live room calls it when a hold is unloaded); call under world.Lock.</summary>
    public static void Mined(World w, Player p, string res, double n) => X(w, p).Mined[res] = X(w, p).Mined.GetValueOrDefault(res) + n;

    static int? Int(JsonNode n) => n is JsonValue v && v.TryGetValue(out double d) ? (int)d : null;
    static double Num(JsonNode n) => n is JsonValue v && v.TryGetValue(out double d) ? d : 0;
    static bool Pvp(string kind) => kind is "pvp" or "raid";
    static List<JsonNode> Side(JsonObject r, int i) => ((r["sides"] as JsonArray)?.ElementAtOrDefault(i) as JsonArray)?.ToList() ?? new();
    static int Unread(Sheet s) => s.Reports.Count(r => r["read"]?.GetValue<bool>() != true);

    static ApiWindows()
    {
        ApiBase.Jobs["academy"] = (w, p) => X(w, p).Train;
        ApiBase.CardParts.Add((w, p, o) =>
        {
            Settle(w, p);
            var s = X(w, p);
            o["academy"] = Node(Academy(w, p));
            o["era"] = Node(Era(w, p));
            o["shield"] = Node(Shield(w, p));
            o["missionClaimable"] = Enumerable.Range(0, Missions.Length).Any(i => State(w, p, i) == "complete");
            if (!s.TutorialClosed) o["tutorial"] = Node(TutorialCard(w, p));
            o["hints"] = Node(new { seen = s.Hints, due = Due(w, p) });
        });
    }

    public static JsonNode Node(object o) => JsonSerializer.SerializeToNode(o, Json);

    /// <summary>Ends the player's finished jobs (training, era advance) and opens mail past its auto date.</summary>
    static void Settle(World w, Player p)
    {
        var s = X(w, p);
        if (s.Train?.FinishAt <= w.Now)
        {
            var o = s.Officers[s.Train.Id];
            o.Xp += 100;
            o.Level = Math.Min(MaxLevel, 1 + (int)(o.Xp / 100));
            s.Train = null;
        }
        if (s.Advance?.FinishAt <= w.Now) { p.Era++; s.Advance = null; }
        foreach (var m in s.Mail.Where(m => m.AutoAt <= w.Now).ToList()) { m.Prize.Give(w, p); s.Mail.Remove(m); }
    }

    public static void Map(WebApplication app, World w)
    {
        // Jobs and the live event move on before every call.
        app.Use(async (c, next) =>
        {
            lock (w.Lock)
            {
                foreach (var q in w.Players.Values) Settle(w, q);
                SettleLive(w);
            }
            await next(c);
        });

        // ---- Academy ----
        Auth(app, w, "POST", "/api/academy/shard-pack", (p, b) =>
        {
            if (p.Res.GetValueOrDefault("metal") < PackMetal) throw new Refuse(409, "Not enough metal");
            w.Pay(p, new() { ["metal"] = PackMetal });
            var pool = Officers.Where(d => d.Rarity < 3 && d.Era <= p.Era).ToList();
            var got = Enumerable.Range(0, PackShards).Select(_ => pool[Random.Shared.Next(pool.Count)]).GroupBy(d => d).ToList();
            var s = X(w, p);
            foreach (var g in got) Of(s, g.Key.Id).Shards += g.Count();
            return new
            {
                text = $"{PackShards} shards handed out",
                drops = got.Select(g => new { commander = g.Key.Id, n = g.Count(), shards = s.Officers[g.Key.Id].Shards, need = Need(g.Key, s.Officers[g.Key.Id]) ?? 0 })
            };
        });
        Auth(app, w, "POST", "/api/academy/unlock", (p, b) =>
        {
            var (d, o) = Find(w, p, b);
            if (o.Owned) throw new Refuse(409, "Already in your service");
            if (o.Shards < Need(d, o)) throw new Refuse(409, $"{Need(d, o) - o.Shards} more shards needed");
            o.Shards -= Need(d, o).Value;
            (o.Owned, o.Stars) = (true, 1);
            return Text(d.Name + " joins your service");
        });
        Auth(app, w, "POST", "/api/academy/star-up", (p, b) =>
        {
            var (d, o) = Find(w, p, b);
            var need = Need(d, o);
            if (!o.Owned) throw new Refuse(409, "Unlock the officer first");
            if (need == null) throw new Refuse(409, "Highest star reached");
            if (o.Shards < need) throw new Refuse(409, $"{need - o.Shards} more shards needed");
            o.Shards -= need.Value;
            o.Stars++;
            return Text($"{d.Name} now has {o.Stars} stars");
        });
        Auth(app, w, "POST", "/api/academy/train", (p, b) =>
        {
            var (d, o) = Find(w, p, b);
            if (TrainNo(w, p, d.Id) is string no) throw new Refuse(409, no);
            var (cost, seconds) = TrainCost(o);
            w.Pay(p, cost);
            X(w, p).Train = new Job(d.Id, w.Now + seconds * 1000L);
            return Text($"{d.Name} is training");
        });
        Auth(app, w, "POST", "/api/academy/crew", (p, b) =>
        {
            var f = Own(p, S(b, "id"));
            if (!(w.AtHome(p, f) && f.Docked)) throw new Refuse(409, "Dock the ship at the base first");
            if (f.Wreck) throw new Refuse(409, "Repair the wreck first");
            var c = SetCrew(w, p, f.Id, b, BelowSlots(w, p));
            return new { power = w.Power(p, f) + Strength(w, p, c) };
        });
        Auth(app, w, "POST", "/api/flyer/crew", (p, b) =>
        {
            var fl = p.Flyer;
            if (!fl.Unlocked) throw new Refuse(409, "The flyer is not built yet");
            if (fl.Location != null || fl.Attack != null || fl.Dock < 0) throw new Refuse(409, "The flyer must be in its dock");
            SetCrew(w, p, World.FlyerId, b, FlyerBelow(p));
            var crew = FlyerCrew(w, p);
            return new { flyer = new { power = Math.Round(w.FlyerPower(p) * (1 + crew.bonus)), crew } };
        });

        // ---- Admiralty ----
        Auth(app, w, "POST", "/api/era/advance", (p, b) =>
        {
            if (AdvanceNo(w, p) is string no) throw new Refuse(409, no);
            w.Pay(p, EraCost(p.Era));
            X(w, p).Advance = new Job("era", w.Now + 30_000L * p.Era);
            return Text("Advancing to era " + (p.Era + 1));
        });
        Auth(app, w, "POST", "/api/base/shield", (p, b) =>
        {
            var s = X(w, p);
            if (p.Base.ShieldUntil > w.Now) throw new Refuse(409, "The shield is already up");
            if (s.ShieldReadyAt > w.Now) throw new Refuse(409, "The shield generator is cooling down");
            if (s.ShieldCharges < 1) throw new Refuse(409, "No shield charges left");
            s.ShieldCharges--;
            p.Base.ShieldUntil = w.Now + ShieldMs;
            s.ShieldReadyAt = p.Base.ShieldUntil + ShieldCooldown;
            return Text("The shield is up");
        });

        // ---- Missions ----
        Auth(app, w, "GET", "/api/missions", (p, b) => MissionsCard(w, p, null));
        Auth(app, w, "POST", "/api/missions/{act}", (p, b) =>
        {
            var i = Array.FindIndex(Missions, m => m.Id == S(b, "id"));
            if (i < 0) throw new Refuse(404, "Unknown mission");
            var m = Missions[i];
            var s = X(w, p);
            var state = State(w, p, i);
            if (S(b, "act") == "accept")
            {
                if (state != "available") throw new Refuse(409, "This mission cannot be accepted now");
                s.Missions[m.Id] = 1;
                return MissionsCard(w, p, null);
            }
            if (S(b, "act") != "claim") throw new Refuse(404, "Unknown action");
            if (state != "complete") throw new Refuse(409, "Nothing to claim yet");
            s.Missions[m.Id] = 2;
            m.Prize.Give(w, p);
            return MissionsCard(w, p, m.Prize.Lines);
        });

        // ---- Events ----
        Auth(app, w, "GET", "/api/events", (p, b) => EventsCard(w, p));
        Auth(app, w, "POST", "/api/events/claim", (p, b) =>
        {
            var s = X(w, p);
            var n = (int)(D(b, "tier") ?? 0);
            if (S(b, "eventId") != "season") throw new Refuse(404, "Unknown event");
            if (n < 1 || n > Season.Length) throw new Refuse(400, "Unknown tier");
            var key = $"season:{w.Now / Week}:{n}";
            var t = Season[n - 1];
            if (s.Claimed.Contains(key)) throw new Refuse(409, "Already claimed");
            if (SeasonPoints(w, p) < t.Points) throw new Refuse(409, "Tier not reached yet");
            s.Claimed.Add(key);
            t.Prize.Give(w, p);
            if (t.Legendary > 0) Of(s, "orin").Shards += t.Legendary;
            return EventsReply(w, p, string.Join(", ", t.Prize.Lines.Concat(t.Legendary > 0 ? new[] { $"+{t.Legendary} Admiral Orin shards" } : new string[0])));
        });
        Auth(app, w, "POST", "/api/events/mail/claim", (p, b) =>
        {
            var s = X(w, p);
            var id = S(b, "id");
            var taken = s.Mail.Where(m => id == null || m.Id == id).ToList();
            if (taken.Count == 0) throw new Refuse(409, "Nothing to claim");
            foreach (var m in taken) { m.Prize.Give(w, p); s.Mail.Remove(m); }
            return EventsReply(w, p, string.Join(", ", taken.SelectMany(m => m.Prize.Lines)));
        });
        Auth(app, w, "POST", "/api/events/orders/claim", (p, b) =>
        {
            var s = X(w, p);
            Roll(w, p);
            var d = s.Days.FirstOrDefault(x => x.N == (long)(D(b, "day") ?? -1)) ?? throw new Refuse(404, "No such day");
            var was = s.PassPoints;
            Prize prize;
            if (D(b, "index") is double i)
            {
                var o = d.Orders.ElementAtOrDefault((int)i) ?? throw new Refuse(404, "No such order");
                if (o.Claimed) throw new Refuse(409, "Already claimed");
                if (Progress(w, p, o) < Def(o).Goal) throw new Refuse(409, "The order is not done yet");
                (o.Claimed, prize) = (true, Def(o).Prize);
                s.PassPoints += OrderPass;
            }
            else
            {
                if (d.Pack) throw new Refuse(409, "Already claimed");
                if (d.Orders.Any(o => Progress(w, p, o) < Def(o).Goal)) throw new Refuse(409, "Finish every order of the day first");
                (d.Pack, prize) = (true, OrderPack);
                s.PassPoints += OrderPackPass;
            }
            prize.Give(w, p);
            var notices = new List<string>();
            foreach (var (t, n) in Pass.Select((t, k) => (t, k + 1)).Where(x => was < x.t.Points && s.PassPoints >= x.t.Points))
            {
                t.Prize.Give(w, p);
                notices.Add($"Pass tier {n} reached: {string.Join(", ", t.Prize.Lines)}");
            }
            return EventsReply(w, p, string.Join(", ", prize.Lines), notices);
        });
        Auth(app, w, "POST", "/api/events/orders/swap", (p, b) =>
        {
            var s = X(w, p);
            Roll(w, p);
            var d = s.Days[^1];
            var i = (int)(D(b, "index") ?? -1);
            var o = d.Orders.ElementAtOrDefault(i) ?? throw new Refuse(404, "No such order");
            if (s.Swaps < 1) throw new Refuse(409, "No swaps left today");
            if (o.Claimed || Progress(w, p, o) >= Def(o).Goal) throw new Refuse(409, "A finished order stays");
            var k = Array.FindIndex(OrderDefs, x => x.Id == o.Id);
            var next = Enumerable.Range(1, OrderDefs.Length).Select(j => OrderDefs[(k + j) % OrderDefs.Length]).First(x => d.Orders.All(y => y.Id != x.Id));
            d.Orders[i] = new Sheet.Order { Id = next.Id, Base = next.Measure(w, p) };
            s.Swaps--;
            return EventsReply(w, p, "");
        });
        Auth(app, w, "POST", "/api/events/live/start", (p, b) =>
        {
            Admin(p);
            var l = LiveOf(w);
            var t = Templates.FirstOrDefault(x => x.Id == S(b, "template"));
            var name = (S(b, "room") ?? "").Trim();
            var r = w.Rooms.Values.FirstOrDefault(x => x.Id == name || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (l.Active) throw new Refuse(409, "A live event is already running");
            if (t.Id == null) throw new Refuse(400, "Pick a template");
            if (r == null) throw new Refuse(404, "No room by that name");
            Lives.AddOrUpdate(w, new Live
            {
                Active = true, Name = t.Name, Template = t.Id, RoomId = r.Id, Note = (S(b, "note") ?? "").Trim(), EndsAt = w.Now + t.Minutes * 60_000L,
                BossLevel = r.Bosses.Select(x => x.Level).DefaultIfEmpty(r.Level).Max()
            });
            return EventsReply(w, p, "");
        });
        Auth(app, w, "POST", "/api/events/live/stop", (p, b) =>
        {
            Admin(p);
            if (!LiveOf(w).Active) throw new Refuse(409, "No live event is running");
            EndLive(w, LiveOf(w));
            return EventsReply(w, p, "");
        });

        // ---- Ranking ----
        Open(app, w, "GET", "/api/ranking", (b, c) =>
        {
            var p = w.ByToken(Bearer(c)) ?? throw new Refuse(401, "Not signed in");
            var kind = (string)c.Request.Query["kind"] ?? "points";
            if (!Kinds.Contains(kind)) throw new Refuse(400, "Unknown ranking");
            var list = Ranked(w, kind);
            var by = (Player q) => kind == "mined" ? X(w, q).Mined : kind == "raided" ? X(w, q).Raided : null;
            return new
            {
                me = new { place = list.IndexOf(p) + 1, places = Kinds.ToDictionary(k => k, k => Ranked(w, k).IndexOf(p) + 1) },
                total = list.Count, resources = World.ResKeys.Where(k => list.Any(q => by(q)?.GetValueOrDefault(k) > 0)),
                top = list.Take(50).Select(q => new
                {
                    playerId = q.Id, name = q.Name, faction = q.Faction, founder = X(w, q).Founder, value = Value(w, q, kind), kills = X(w, q).Kills, losses = X(w, q).Losses,
                    kd = Math.Round(X(w, q).Kills / Math.Max(1, X(w, q).Losses), 2), by = by(q)
                })
            };
        });

        // ---- Reports ----
        Auth(app, w, "GET", "/api/reports", (p, b) => new
        {
            unread = Unread(X(w, p)), keep = new { pvp = 50, pve = 50 }, reports = X(w, p).Reports.Select(r => Row(w, p, r))
        });
        Auth(app, w, "GET", "/api/reports/unread", (p, b) => new { unread = Unread(X(w, p)) });
        Auth(app, w, "POST", "/api/reports/read", (p, b) =>
        {
            foreach (var r in X(w, p).Reports) r["read"] = true;
            return new { unread = 0 };
        });
        Auth(app, w, "GET", "/api/reports/{rid}", (p, b) =>
        {
            var r = Report(w, p, b);
            r["read"] = true;
            return new { unread = Unread(X(w, p)), report = r };
        });
        Auth(app, w, "DELETE", "/api/reports/{rid}", (p, b) =>
        {
            X(w, p).Reports.Remove(Report(w, p, b));
            return new { unread = Unread(X(w, p)) };
        });

        // ---- Profile, tutorial, hints, account ----
        Auth(app, w, "POST", "/api/profile/nick", (p, b) =>
        {
            var s = X(w, p);
            var nick = Regex.Replace((S(b, "nick") ?? "").Trim(), @"\s+", " ");
            if (s.NickAt > w.Now) throw new Refuse(409, $"The nick can change again in {(s.NickAt - w.Now + 999) / 1000} s");
            if (nick.Length < 3 || nick.Length > w.Rules.NickMax) throw new Refuse(400, $"The nick needs 3 to {w.Rules.NickMax} characters");
            if (!Regex.IsMatch(nick, @"^[\p{L}\p{N} ._-]+$")) throw new Refuse(400, "The nick may hold letters, digits, space, dot, _ and -");
            if (nick == p.Name) throw new Refuse(409, "That is already your nick");
            if (w.Players.Values.Any(q => q != p && string.Equals(q.Name, nick, StringComparison.OrdinalIgnoreCase))) throw new Refuse(409, "That nick is taken");
            p.Name = nick;
            s.NickAt = w.Now + NickCooldown;
            return new { name = nick };
        });
        Auth(app, w, "POST", "/api/faction", (p, b) =>
        {
            var f = S(b, "faction") ?? "";
            if (!w.Seed.Factions.ContainsKey(f)) throw new Refuse(400, "Unknown faction");
            if (FactionNo(w, p) is string no) throw new Refuse(409, no);
            if (f == p.Faction) throw new Refuse(409, "You already serve that faction");
            p.Faction = f;
            X(w, p).FactionAt = w.Now + FactionCooldown;
            return Text("You now serve the " + w.Seed.Factions[f].Name);
        });
        Auth(app, w, "POST", "/api/profile/avatar", (p, b) =>
        {
            p.Avatar = Avatars.Contains(S(b, "avatar")) ? S(b, "avatar") : throw new Refuse(400, "Unknown avatar");
            return Text("Avatar saved");
        });
        Auth(app, w, "POST", "/api/tutorial/restart", (p, b) =>
        {
            X(w, p).TutorialClosed = false;
            return new { tutorial = TutorialCard(w, p) };
        });
        Auth(app, w, "POST", "/api/tutorial/close", (p, b) =>
        {
            var s = X(w, p);
            var paid = !s.TutorialPaid && Steps(w, p).All(x => x.done);
            s.TutorialClosed = true;
            if (paid) { Tutorial.Give(w, p); s.TutorialPaid = true; }
            return new { reward = paid ? Tutorial.Lines : new string[0] };
        });
        Auth(app, w, "POST", "/api/hints/seen", (p, b) =>
        {
            var id = S(b, "id") ?? "";
            if (id.Length is < 1 or > 40) throw new Refuse(400, "Unknown hint");
            X(w, p).Hints.Add(id);
            return null;
        });
        Auth(app, w, "POST", "/api/account/delete", (p, b) =>
        {
            if ((S(b, "confirm") ?? "").Trim() != p.Name) throw new Refuse(400, "Type your nick to confirm");
            w.Players.Remove(p.Id);
            foreach (var t in w.Tokens.Where(kv => kv.Value == p.Id).Select(kv => kv.Key).ToList()) w.Tokens.Remove(t);
            return Text($"The account of {p.Name} was deleted");
        });
    }

    // ---- Academy ----
    static (OfficerDef, Sheet.Officer) Find(World w, Player p, JsonObject b)
    {
        var d = Officers.FirstOrDefault(x => x.Id == S(b, "id")) ?? throw new Refuse(404, "Unknown officer");
        return (d, Of(X(w, p), d.Id));
    }

    static Sheet.Officer Of(Sheet s, string id) => s.Officers.TryGetValue(id, out var o) ? o : s.Officers[id] = new Sheet.Officer();

    /// <summary>Shards for the unlock or the next star; null at five stars.</summary>
    static double? Need(OfficerDef d, Sheet.Officer o) => !o.Owned ? 10 << d.Rarity : o.Stars >= 5 ? null : (10 << d.Rarity) * o.Stars;
    static double Power(OfficerDef d, Sheet.Officer o) => Math.Round((100 + 60 * d.Rarity) * (1 + 0.1 * (o.Level - 1)) * (1 + 0.25 * (Math.Max(1, o.Stars) - 1)));
    static double Effect(OfficerDef d, Sheet.Officer o) => Math.Round(d.Per * Math.Max(1, o.Stars) * (1 + 0.05 * (o.Level - 1)), 4);
    static (Dictionary<string, double>, int) TrainCost(Sheet.Officer o) => (new() { ["wood"] = 200 * o.Level, ["metal"] = 50 * o.Level }, 20 * o.Level);
    static int BelowSlots(World w, Player p) => BelowUnlocks.Count(u => u <= w.Lv(p, "akademia"));
    static int FlyerBelow(Player p) => Math.Min(7, 2 * p.Flyer.Tier + 1);

    static string TrainNo(World w, Player p, string id)
    {
        var o = Of(X(w, p), id);
        var lv = w.Lv(p, "akademia");
        if (!o.Owned) return "Unlock the officer first";
        if (lv < 1) return "Build the academy first";
        if (X(w, p).Train != null) return "The academy is already training";
        if (o.Level >= MaxLevel) return "Highest level reached";
        if (o.Level >= lv * 5) return "Raise the academy first";
        return w.Short(p, TrainCost(o).Item1);
    }

    public static List<string>[] Crew(Sheet s, string ship) => s.Crews.GetValueOrDefault(ship) ?? new[] { new List<string>(), new List<string>() };
    static double Strength(World w, Player p, List<string>[] c) =>
        Math.Round(c[0].Sum(id => Power(Officers.First(d => d.Id == id), X(w, p).Officers[id])) + 0.5 * c[1].Sum(id => Power(Officers.First(d => d.Id == id), X(w, p).Officers[id])));

    static List<string>[] SetCrew(World w, Player p, string ship, JsonObject b, int belowMax)
    {
        var s = X(w, p);
        List<string> Ids(string k) => (b[k] as JsonArray)?.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new();
        var c = new[] { Ids("bridge"), Ids("below") };
        var all = c[0].Concat(c[1]).ToList();
        if (c[0].Count > Bridge) throw new Refuse(400, $"The bridge seats {Bridge}");
        if (c[1].Count > belowMax) throw new Refuse(409, $"Below deck seats {belowMax}");
        if (all.Distinct().Count() < all.Count) throw new Refuse(400, "An officer can take one seat only");
        if (all.Any(id => s.Officers.GetValueOrDefault(id)?.Owned != true)) throw new Refuse(409, "Only officers in your service can serve");
        foreach (var other in s.Crews.Values) { other[0].RemoveAll(all.Contains); other[1].RemoveAll(all.Contains); }
        return s.Crews[ship] = c;
    }

    public record CrewCard(List<string> bridge, List<string> below, int belowMax, double bonus);

    /// <summary>The flyer's crew for GET /api/flyer's `crew` (bonus = share added to the flyer's power).</summary>
    public static CrewCard FlyerCrew(World w, Player p)
    {
        var c = Crew(X(w, p), World.FlyerId);
        return new(c[0], c[1], FlyerBelow(p), Math.Round(Strength(w, p, c) / 1000, 3));
    }

    static object Academy(World w, Player p)
    {
        var s = X(w, p);
        var lv = w.Lv(p, "akademia");
        return new
        {
            level = lv, commanderCap = lv * 5, crewSlots = Bridge, belowShare = 0.5, belowTotal = BelowUnlocks.Length, belowUnlocks = BelowUnlocks, ranks = Ranks,
            shardPack = new { metal = PackMetal, shards = PackShards },
            job = s.Train == null ? null : new { kind = "train", commanderId = s.Train.Id, finishAt = s.Train.FinishAt },
            officers = Officers.Select(d =>
            {
                var o = s.Officers.GetValueOrDefault(d.Id) ?? new Sheet.Officer();
                var (cost, seconds) = TrainCost(o);
                var need = Need(d, o);
                return new
                {
                    id = d.Id, displayName = d.Name, name = d.Name, role = d.Role, bio = d.Bio, rarity = Rarities[d.Rarity], era = d.Era, pvp = d.Pvp,
                    effectsText = $"+{Math.Round(Effect(d, o) * 100, 1)}% {d.Effect}", effects = new Dictionary<string, double> { [d.Effect] = Effect(d, o) },
                    fleetId = s.Crews.FirstOrDefault(kv => kv.Value[0].Contains(d.Id) || kv.Value[1].Contains(d.Id)).Key,
                    stars = o.Stars, level = o.Level, power = Power(d, o), xp = o.Xp, xpLevel = (o.Level - 1) * 100, shards = o.Shards,
                    xpNext = o.Level >= MaxLevel ? (double?)null : o.Level * 100, shardsNeeded = need, owned = o.Owned,
                    canUnlock = !o.Owned && o.Shards >= need, canStarUp = o.Owned && o.Shards >= need,
                    train = o.Owned ? new { check = Check(TrainNo(w, p, d.Id)), cost = cost, seconds } : null
                };
            }),
            ships = p.Fleets.Select(f => new
            {
                id = f.Id, shipName = w.Seed.Units.GetValueOrDefault(f.Units.FirstOrDefault()?.DefId ?? "")?.Name ?? f.Id, dock = f.Dock, level = f.Tier,
                power = w.Power(p, f) + Strength(w, p, Crew(s, f.Id)), crew = Crew(s, f.Id)[0], below = Crew(s, f.Id)[1], belowSlots = BelowSlots(w, p),
                docked = w.AtHome(p, f) && f.Docked, travelling = f.Travelling
            })
        };
    }

    // ---- Admiralty ----
    static Dictionary<string, double> EraCost(int era) => new() { ["wood"] = 2000 * era, ["stone"] = 2000 * era, ["metal"] = 300 * era };
    static double GateLevel(World w, int era) => w.Rooms.Values.Where(r => r.Era == era && r.Zone == 0).SelectMany(r => r.Bosses).Select(x => x.Level).DefaultIfEmpty(1).Max();

    static string AdvanceNo(World w, Player p)
    {
        if (p.Era >= w.Seed.Eras.Count) return "The last era is reached";
        if (X(w, p).Advance != null) return "Already advancing";
        if (w.Lv(p, "admiralicja") < 3 * p.Era) return $"Raise the Admiralty to level {3 * p.Era}";
        if (X(w, p).BestBoss < GateLevel(w, p.Era)) return $"Defeat a level {GateLevel(w, p.Era)} boss first";
        return w.Short(p, EraCost(p.Era));
    }

    static object Era(World w, Player p)
    {
        var s = X(w, p);
        int n = p.Era;
        string Name(int k) => w.Seed.Eras.ElementAtOrDefault(k - 1) ?? "";
        return new
        {
            current = n, num = n, name = Name(n), advancing = s.Advance == null ? null : new { finishAt = s.Advance.FinishAt },
            next = n >= w.Seed.Eras.Count ? null : new
            {
                num = n + 1, name = Name(n + 1), admiralicja = new { have = w.Lv(p, "admiralicja"), need = 3 * n },
                gate = new { passed = s.BestBoss >= GateLevel(w, n), bossLevel = GateLevel(w, n), players = 1 },
                cost = EraCost(n), seconds = 30 * n, can = Check(AdvanceNo(w, p))
            }
        };
    }

    static object Shield(World w, Player p)
    {
        var s = X(w, p);
        var active = p.Base.ShieldUntil > w.Now;
        return new
        {
            active, until = p.Base.ShieldUntil, canActivate = !active && s.ShieldReadyAt <= w.Now, charges = s.ShieldCharges, durationMs = ShieldMs,
            cooldownRemainingMs = Math.Max(0, s.ShieldReadyAt - w.Now)
        };
    }

    // ---- Missions ----
    static string State(World w, Player p, int i)
    {
        var s = X(w, p);
        var m = Missions[i];
        var st = s.Missions.GetValueOrDefault(m.Id);
        if (st == 2) return "done";
        if (i > 0 && s.Missions.GetValueOrDefault(Missions[i - 1].Id) != 2) return "upcoming";
        if (m.Era > p.Era) return "locked";
        return st == 0 ? "available" : m.Progress(w, p) >= m.Need ? "complete" : "active";
    }

    static object MissionsCard(World w, Player p, string[] reward)
    {
        var list = Missions.Select((m, i) =>
        {
            var d = Officers.First(x => x.Id == m.Who);
            return new
            {
                id = m.Id, title = m.Title, goal = m.Goal, n = i + 1, era = m.Era, progress = Math.Min(m.Need, m.Progress(w, p)), need = m.Need,
                reward = m.Prize.Lines, state = State(w, p, i), talk = new[] { new { role = d.Role, name = d.Name, text = m.Line, id = d.Id, kind = "officer" } }
            };
        }).ToList();
        return new
        {
            chains = new[]
            {
                new { id = "story", name = "Harbour tales", done = list.Count(m => m.state == "done"), total = list.Count, current = list.FirstOrDefault(m => m.state != "done"), missions = list }
            },
            reward
        };
    }

    // ---- Events ----
    static double SeasonValue(World w, Player p)
    {
        var s = X(w, p);
        return 10 * Levels(p) + 20 * p.Tech.Values.Sum() + 50 * s.PveWins + 100 * s.Kills + Math.Floor(s.Mined.Values.Sum() / 100);
    }

    static double SeasonPoints(World w, Player p)
    {
        var s = X(w, p);
        if (s.SeasonN != w.Now / Week) (s.SeasonN, s.SeasonBase) = (w.Now / Week, SeasonValue(w, p));
        return SeasonValue(w, p) - s.SeasonBase;
    }

    static OrderDef Def(Sheet.Order o) => OrderDefs.First(d => d.Id == o.Id);
    static double Progress(World w, Player p, Sheet.Order o) => Math.Min(Def(o).Goal, o.Frozen >= 0 ? o.Frozen : Def(o).Measure(w, p) - o.Base);

    /// <summary>Starts today's orders (three from the pool, by the day's number), freezes earlier days and drops old ones.</summary>
    static void Roll(World w, Player p)
    {
        var s = X(w, p);
        var today = w.Now / Day;
        if (s.Days.Count > 0 && s.Days[^1].N == today) return;
        foreach (var o in s.Days.SelectMany(d => d.Orders).Where(o => o.Frozen < 0)) o.Frozen = Progress(w, p, o);
        s.Days.RemoveAll(d => d.N <= today - KeepDays);
        var day = new Sheet.Day { N = today };
        for (var k = 0; k < 3; k++)
        {
            var d = OrderDefs[(today + k) % OrderDefs.Length];
            day.Orders.Add(new Sheet.Order { Id = d.Id, Base = d.Measure(w, p) });
        }
        s.Days.Add(day);
        s.Swaps = SwapsPerDay;
    }

    static void Admin(Player p)
    {
        if (!p.Identities.Any(i => i.EndsWith(":admin"))) throw new Refuse(403, "Only an admin may do that");
    }

    static Live LiveOf(World w) => Lives.GetValue(w, _ => new Live());

    static void SettleLive(World w)
    {
        var l = LiveOf(w);
        if (!l.Active) return;
        if (l.EndsAt <= w.Now) { EndLive(w, l); return; }
        foreach (var q in w.Players.Values.Where(q => q.Fleets.Any(f => !f.Travelling && !f.Docked && f.Location == l.RoomId))) l.Joined.Add(q.Id);
    }

    /// <summary>Ends the live event: each player who took part gets its badge and a parcel.</summary>
    static void EndLive(World w, Live l)
    {
        l.Active = false;
        l.EndsAt = Math.Min(l.EndsAt, w.Now);
        foreach (var q in l.Joined.Select(id => w.Players.GetValueOrDefault(id)).Where(q => q != null))
        {
            var s = X(w, q);
            s.Badges["live_" + l.Template] = s.Badges.GetValueOrDefault("live_" + l.Template) + 1;
            s.Mail.Add(new Sheet.Parcel { Id = w.NextId("mail"), Name = l.Name, Kind = "live", AutoAt = w.Now + KeepDays * Day, Prize = new("metal:300 boost:1") });
        }
    }

    static object EventsReply(World w, Player p, string text, List<string> notices = null) => new { events = EventsCard(w, p), notices, text };

    static object EventsCard(World w, Player p)
    {
        var s = X(w, p);
        Roll(w, p);
        var now = w.Now;
        var reset = (now / Week + 1) * Week;
        var points = SeasonPoints(w, p);
        var l = LiveOf(w);
        var admin = p.Identities.Any(i => i.EndsWith(":admin"));
        return new
        {
            now,
            mail = s.Mail.Select(m => new { id = m.Id, eventName = m.Name, kind = m.Kind, tiers = new int[0], autoAt = m.AutoAt, resources = m.Prize.Res,
                speedups = m.Prize.Boost > 0 ? new[] { new { n = m.Prize.Boost, size = "15 min" } } : null, parts = 0 }),
            orders = new
            {
                swapsLeft = s.Swaps, resetAt = (now / Day + 1) * Day, keepDays = KeepDays,
                pack = new { resources = OrderPack.Res, speedups = new { n = OrderPack.Boost, size = "15 min" }, passPoints = OrderPackPass },
                days = Enumerable.Reverse(s.Days).Select(d => new
                {
                    day = d.N, today = d.N == now / Day, autoAt = (d.N + KeepDays) * Day, pack = d.Pack ? "full" : "open",
                    tasks = d.Orders.Select((o, i) => new
                    {
                        index = i, done = Progress(w, p, o) >= Def(o).Goal, claimed = o.Claimed, goal = Def(o).Goal, progress = Progress(w, p, o),
                        name = Def(o).Name, desc = Def(o).Desc, reward = Def(o).Prize.Card
                    })
                }),
                pass = new { resetAt = reset, points = s.PassPoints, tiers = Pass.Select((t, i) => new { n = i + 1, points = t.Points, reached = s.PassPoints >= t.Points, reward = t.Prize.Card }) }
            },
            nextSeason = new { startsAt = reset, name = "Next harbour season" }, nextTheme = NextTheme(w), premiere = PremiereCard(w, p), raid = RaidCard(w, p),
            live = l.Name == null && !admin ? null : new
            {
                @event = l.Name == null ? null : new
                {
                    active = l.Active, joined = l.Joined.Contains(p.Id), name = l.Name, desc = "Gather in the room and fight the boss together.", note = l.Note, endsAt = l.EndsAt,
                    room = new { name = w.Rooms.GetValueOrDefault(l.RoomId)?.Name }, bossLevel = l.BossLevel, participants = l.Joined.Count,
                    badge = new { id = "live_" + l.Template, name = l.Name + " badge" }
                },
                admin = !admin ? null : new { templates = Templates.Select(t => new { id = t.Id, name = t.Name, minutes = t.Minutes }) }
            },
            events = new[]
            {
                new
                {
                    id = "season", name = "Harbour season", desc = "Grow your harbour and win battles to climb the tiers.", periodLabel = "Season", period = "season",
                    resetAt = reset, points, tierMul = 1, alliance = AllianceGoal(w, p),
                    tiers = Season.Select((t, i) => new
                    {
                        n = i + 1, points = t.Points, claimed = s.Claimed.Contains($"season:{now / Week}:{i + 1}"), reached = points >= t.Points, reward = t.Prize.Res,
                        speedups = t.Prize.Boost, legendaryShards = t.Legendary, legendary = t.Legendary > 0 ? new { id = "orin", name = "Admiral Orin" } : null
                    }),
                    scoring = new object[]
                    {
                        new { label = "Building level", per = 10 }, new { label = "Research level", per = 20 }, new { label = "Battle won", per = 50 },
                        new { label = "Player defeated", per = 100 }, new { label = "Resources mined", per = 1, unit = 100 }
                    }
                }
            }
        };
    }

    static object NextTheme(World w)
    {
        var (every, themes) = ((long)(w.Seed.Events.ThemeDays * Day), w.Seed.Events.Themes);
        var k = w.Now / every + 1;
        return themes.Count == 0 ? null : new { startsAt = k * every, name = themes[(int)(k % themes.Count)] };
    }

    /// <summary>The era premiere of this week: its stages one after another, each met by a daily order's measure.</summary>
    static object PremiereCard(World w, Player p)
    {
        var d = w.Seed.Events.Premiere;
        var eligible = p.Era >= d.Era;
        long span = (long)(d.StageDays * Day), start = w.Now / Week * Week, end = start + span * d.Stages.Count;
        var stages = d.Stages.Select((st, i) =>
        {
            long from = start + span * i, to = from + span;
            var got = OrderDefs.First(o => o.Id == st.Measure).Measure(w, p);
            var done = eligible && w.Now >= from && got >= st.Goal;
            return new
            {
                n = i + 1, name = st.Name, desc = st.Desc, unit = st.Unit, done, over = w.Now >= to && !done, live = w.Now >= from && w.Now < to, qualified = done,
                startsAt = from, endsAt = to, goal = st.Goal, progress = Math.Min(st.Goal, got), myPoints = got, minPoints = st.Goal
            };
        }).ToList();
        var qualified = stages.Count(x => x.qualified);
        // Enough stages met: the reward and the badge, once a week.
        if (qualified >= d.MinStages && X(w, p).Claimed.Add("premiere:" + start))
        {
            new Prize(d.Reward).Give(w, p);
            X(w, p).Badges["premiere"] = X(w, p).Badges.GetValueOrDefault("premiere") + 1;
        }
        return new
        {
            era = d.Era, name = d.Name, desc = d.Desc, active = w.Now < end, over = w.Now >= end, eligible, startsAt = start, endsAt = end, reward = new Prize(d.Reward).Lines, stages,
            completion = new { badgeId = "premiere", badge = d.Badge, minStages = d.MinStages, qualified, cosmetic = new { id = "premiere", name = d.Cosmetic } }
        };
    }

    /// <summary>This week's era raid: the era bosses' shared pool, and each player's damage from his boss reports there.</summary>
    static object RaidCard(World w, Player p)
    {
        var d = w.Seed.Events.Raid;
        var bosses = w.Rooms.Values.SelectMany(r => r.Bosses.Where(x => x.EraRaid != null).Select(x => (Room: r, Boss: x))).ToList();
        if (bosses.Count == 0) return null;
        long start = w.Now / Week * Week;
        double Damage(Player q) => X(w, q).Reports.Where(r => (string)r["kind"] == "boss" && bosses.Any(x => x.Room.Id == (string)r["room"]) && (long)r["at"] >= start)
            .Sum(r => Side(r, Int(r["side"]) ?? 0).Where(x => (string)x?["id"] == q.Id).Sum(x => Num(x["hull"]) + Num(x["shields"])));
        double mine = Damage(p), max = bosses.Sum(x => x.Boss.RaidPoolMax), left = Math.Max(0, max - bosses.Sum(x => x.Boss.RaidPool));
        foreach (var (t, n) in d.Tiers.Select((t, i) => (t, i + 1)).Where(x => mine >= x.t.Damage).ToList())
            if (X(w, p).Claimed.Add($"raid:{start}:{n}")) new Prize(t.Reward).Give(w, p);
        return new
        {
            active = true, done = left <= 0, name = d.Name, desc = d.Desc, era = bosses.Min(x => x.Room.Era), startsAt = start, endsAt = start + Week,
            poolMax = max, pool = left, participants = w.Players.Values.Count(q => Damage(q) > 0), myDamage = mine, poolMetal = d.PoolMetal,
            tiers = d.Tiers.Select((t, i) => new { n = i + 1, damage = t.Damage, reward = string.Join(", ", new Prize(t.Reward).Lines), reached = mine >= t.Damage }),
            rooms = bosses.Select(x => new { name = x.Room.Name, level = x.Boss.Level })
        };
    }

    /// <summary>The season's alliance goal: the members' season points together.</summary>
    static object AllianceGoal(World w, Player p)
    {
        if (ApiSocial.AllianceOf(w, p) is not Alliance a) return null;
        var points = w.Players.Values.Where(q => ApiSocial.AllianceOf(w, q) == a).Sum(q => SeasonPoints(w, q));
        return new
        {
            member = true, tag = a.Tag, points, tiers = w.Seed.Events.AllianceGoal.Select((t, i) => new { n = i + 1, points = t.Points, marks = t.Marks, reached = points >= t.Points })
        };
    }

    // ---- Ranking ----
    static readonly string[] Kinds = { "points", "pve", "pvp", "mined", "raided" };

    static double Value(World w, Player p, string kind) => kind switch
    {
        "pve" => X(w, p).PveWins, "pvp" => X(w, p).Kills, "mined" => X(w, p).Mined.Values.Sum(), "raided" => X(w, p).Raided.Values.Sum(), _ => Levels(p) * 10
    };

    static List<Player> Ranked(World w, string kind) =>
        w.Players.Values.Where(q => kind == "points" || Value(w, q, kind) > 0).OrderByDescending(q => Value(w, q, kind)).ThenBy(q => q.CreatedAt).ToList();

    // ---- Reports ----
    static JsonObject Report(World w, Player p, JsonObject b) =>
        X(w, p).Reports.FirstOrDefault(r => (string)r["id"] == S(b, "rid")) ?? throw new Refuse(404, "No such report");

    static object Row(World w, Player p, JsonObject r)
    {
        var side = Int(r["side"]) ?? 0;
        var winner = Int(r["winner"]) ?? -1;
        var units = r["units"] as JsonArray;
        var bs = r["base"];
        return new
        {
            id = (string)r["id"], kind = (string)r["kind"], result = winner < 0 ? "draw" : winner == side ? "win" : "loss", roomName = r["roomName"], room = r["room"],
            speedupName = r["speedupName"], read = r["read"] ?? false, at = r["at"], side, loot = r["loot"], reward = r["reward"],
            lossesMine = Side(r, side).Where(x => (string)x?["id"] == p.Id).Sum(x => Num(x["losses"])),
            enemies = Side(r, 1 - side).Select(x => new
            {
                kind = x?["kind"], name = x?["name"], tag = x?["tag"], level = x?["level"],
                defId = units?.ElementAtOrDefault(Int(((x?["ships"] as JsonArray)?.FirstOrDefault()?["units"] as JsonArray)?.FirstOrDefault()) ?? -1)?["defId"]
            }),
            @base = bs is JsonValue v && v.TryGetValue(out string owner) ? new { name = w.Players.GetValueOrDefault(owner)?.Name ?? "", mine = owner == p.Id } : (object)bs
        };
    }

    // ---- Profile, tutorial, hints ----
    static string FactionNo(World w, Player p) => X(w, p).FactionAt > w.Now ? $"Faction changes open again in {(X(w, p).FactionAt - w.Now + 999) / 1000} s" : null;

    /// <summary>Adds the profile window's parts to GET /api/profile's reply: nick cooldown, faction change, avatars, VIP, PvP, badges, commanders.</summary>
    public static void ProfileParts(World w, Player p, JsonObject o)
    {
        var s = X(w, p);
        var no = FactionNo(w, p);
        var place = Ranked(w, "pvp").IndexOf(p) + 1;
        o["nick"] = Node(new { max = w.Rules.NickMax, availableAt = s.NickAt, cooldownMs = NickCooldown });
        o["avatars"] = Node(Avatars);
        o["factionChange"] = Node(new
        {
            ok = no == null, reason = no ?? "", options = w.Seed.Factions.Where(kv => kv.Key != p.Faction).Select(kv => new { id = kv.Key, name = kv.Value.Name, desc = kv.Value.Desc })
        });
        o["vip"] = Node(new { level = ApiShop.Vip(s.VipPoints).Level });
        o["founder"] = s.Founder;
        o["pvp"] = Node(new
        {
            kills = s.Kills, losses = s.Losses, kd = Math.Round(s.Kills / Math.Max(1, s.Losses), 2), place, players = w.Players.Count,
            raids = s.Raids, raidsTaken = s.RaidsTaken, looted = s.Raided.Values.Sum(), lootPlace = Ranked(w, "raided").IndexOf(p) + 1
        });
        o["collection"] = Node(new { cosmetics = new int[0], badges = s.Badges.Select(kv => new { id = kv.Key, name = kv.Key.Replace('_', ' '), count = kv.Value }) });
        if (o["stats"] is JsonObject st) st["commanders"] = s.Officers.Values.Count(x => x.Owned);
    }

    static List<(string id, bool done)> Steps(World w, Player p) => new()
    {
        ("build", Levels(p) > w.Seed.Start.Buildings.Values.Sum()), ("research", p.Tech.Values.Sum() > 0),
        ("fight", X(w, p).PveWins + X(w, p).Kills > 0), ("unload", X(w, p).Mined.Values.Sum() > 0)
    };

    static object TutorialCard(World w, Player p) => new
    {
        steps = Steps(w, p).Select(x => new { x.id, x.done }), reward = X(w, p).TutorialPaid ? new string[0] : Tutorial.Lines
    };

    static IEnumerable<string> Due(World w, Player p)
    {
        if (w.Lv(p, "akademia") > 0) yield return "academy";
        if (p.Fleets.Any(f => f.Units.Any(u => u.Hp < u.MaxHp))) yield return "repair";
        if (!p.Flyer.Unlocked && p.Flyer.Shards >= w.Seed.Flyer.ShardsNeed) yield return "flyer";
    }
}
