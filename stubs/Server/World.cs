// Stands in for the game server: the one plain in-memory world (seeded from Data/world.json) that every call reads and changes.
using System.Text.Json;

namespace GameServer;

/// <summary>A "no" from the world; the routes turn it into a 4xx reply with { error }.</summary>
public class Refuse : Exception
{
    public readonly int Status;
    public Refuse(int status, string message) : base(message) => Status = status;
}

// ---- Seed shapes (Data/world.json); rooms and their contents stay live in the world. ----
public class Node { public string Id, Kind; public double X, Y, Amount; }
public class Boss { public string Id, Name, EraRaid; public double X, Y, Level = 1, Slot, Hp, MaxHp, Shield, MaxShield, Power, RaidPool, RaidPoolMax; public bool Flyer; }
public class Hostile { public string Id, DefId; public double X, Y, Level = 1, Hp, MaxHp, Shield, MaxShield; }
public class Region { public string Kind, Faction, Name; }
public class Room
{
    public string Id, Name, Region, Type = "normal", Size = "medium";
    public int Era = 1, Level = 1, Range = 1, Zone; // Zone > 0 = index in the flyer zone
    public double X, Y, W = 2400, H = 1600;
    public List<string> Links = new();
    public List<Node> Nodes = new();
    public List<Boss> Bosses = new();
    public List<Hostile> Hostiles = new();
}
public class UnitDef
{
    public string Name, Cls, Ability, AbilityName, AbilityText;
    public double Hp, Attack, Shield, Cargo, Speed, JumpRange, Mining, Seconds, Parts;
    public Dictionary<string, double> Cost = new();
}
public class BuildingDef { public string Name; public double Wood, Stone, Seconds; public int Max = 10; }
public class TechDef { public string Id, Name, Branch, Desc, Requires, Effect; public int MaxLevel = 5; public double Per, Wood, Stone, Seconds; }
public class ModuleDef { public string Id, Name, Desc, Effect; public double Per, Wood, Stone, Seconds; }
public class FlyerDef { public string Name; public double ShardsNeed = 200, Seconds = 20, Power = 100, LootMs = 600_000, LootShards, LootMetal; public int MaxTier = 3, ModulesPerTier = 8; public Dictionary<string, double> Cost = new(); }
public class Named { public string Name; public List<string> Desc = new(); }
public class Alliance { public string Id, Name, Tag; public int Hq = 1; public double Materials; }
public class Loot { public string Room; public double Slot; }   // a sky boss's part waiting in the refinery
public class Tier { public double Points, Marks, Damage; public string Reward = ""; }
public class Stage { public string Name, Desc, Unit, Measure; public double Goal; }   // measure = a daily order id
public class Premiere { public int Era = 2, MinStages = 1; public string Name, Desc, Badge, Cosmetic, Reward = ""; public double StageDays = 1; public List<Stage> Stages = new(); }
public class RaidDef { public string Name, Desc; public double PoolMetal; public List<Tier> Tiers = new(); }
public class Events { public double ThemeDays = 3; public List<string> Themes = new(); public Premiere Premiere = new(); public RaidDef Raid = new(); public List<Tier> AllianceGoal = new(); }
public class Rules
{
    public bool AllowGuest = true;
    public int NickMax = 16, FreeFinishSeconds = 300, BuildLines = 1, MaxLines = 2, LevelCapPerAdmiralty = 3, MaxTier = 5, MarksMax = 20, NoteMax = 40, HostilePerDay = 1;
    public string DiscordUrl = "";
    public double StoragePerLevel = 5000, VaultPerLevel = 500, GoldPerMinute = 2, WoodPerLevel = 0.5, StonePerLevel = 0.4,
        HopSeconds = 8, RepairSecondsPerHp = 0.05, RepairCostPerHp = 0.2, TierSeconds = 20, TierMetal = 100, TierWood = 200,
        GoldTime = 60, RefinePerLevel = 0.05;   // gold time: minutes a day that gold may skip; refinery: raw units a second per level and kind
}
public class StartUnit { public string DefId; public double Hp = 1; }
public class Start
{
    public string Room; public double Gold, FlyerShards; public int RelocateTokens = 1, Tickets = 3;
    public Dictionary<string, double> Resources = new(), Raw = new();
    public Dictionary<string, int> Buildings = new(), FlyerModules = new();
    public List<StartUnit> Fleet = new();
    public List<Loot> FlyerLoot = new();
}
public class Seed
{
    public Rules Rules = new();
    public List<string> Eras = new();
    public Dictionary<string, Region> Regions = new();
    public List<Room> Rooms = new();
    public Dictionary<string, UnitDef> Units = new();
    public Dictionary<string, BuildingDef> Buildings = new();
    public Dictionary<string, Named> Branches = new(), Factions = new();
    public List<TechDef> Techs = new();
    public List<ModuleDef> Modules = new();
    public FlyerDef Flyer = new();
    public Start Start = new();
    public List<Alliance> Alliances = new();
    public Events Events = new();
}

// ---- Player state ----
public class Job { public string Id; public long FinishAt; public Job(string id, long at) { Id = id; FinishAt = at; } }
public class Unit { public string Uid, DefId; public double Hp, MaxHp, Shield, MaxShield; }
public class Fleet
{
    public string Id, OwnerId, Location, TravelTo, State = "docked"; // docked | idle | travelling | what the live room sets
    public int Dock = -1, Tier = 1;                                   // dock index, -1 = hangar
    public bool Docked = true, Returning;
    public double X, Y, Xp;
    public long DepartAt, ArriveAt;
    public List<string> Path;
    public List<Unit> Units = new();
    public Dictionary<string, double> Cargo = new();
    public Dictionary<string, int> Modules = new();
    public Job TierJob, ModuleJob;
    public bool Travelling => State == "travelling";
    public bool Wreck => Units.Count > 0 && Units.All(u => u.Hp <= 0);
}
public class FlyerAttack { public string BossId, RoomId; public long StartsAt; public double Slot; }
public class Flyer
{
    public bool Unlocked; public double Shards, Fragments;
    public int Tier = 1, Dock = -1, Tickets, Wins, Losses, HostileToday;
    public string Location; // room id; null = at home
    public long NextTicketAt, HostileDay, LootAt;   // LootAt: when the refinery is done with Loot[0]; 0 = idle
    public List<Loot> Loot = new();
    public Dictionary<int, int> Modules = new();
    public FlyerAttack Attack;
}
public class Mark { public string RoomId, Note; }
public class Base
{
    public string Id, RoomId; public double X, Y; public int RelocateTokens; public long ShieldUntil;
    public Dictionary<string, int> Levels = new();
    public List<Job> Upgrades = new(), Yard = new(); // yard job id = unit defId or the flyer id
    public Job Repair;                               // job id = fleet id
}
public class Player
{
    public string Id, Name, Faction, Avatar = "kapitan";
    public bool Guest = true; public int Era = 1, Lanes, LabLanes; public long CreatedAt, GoldDay; public double Gold, GoldUsed; // lanes bought beyond the first
    public Dictionary<string, double> Res = new(), Parts = new(), Raw = new();
    public Dictionary<string, int> Tech = new();
    public List<Job> Research = new();
    public Base Base = new();
    public List<Fleet> Fleets = new();
    public Flyer Flyer = new();
    public List<Mark> Marks = new();
    public HashSet<string> Visited = new(), Identities = new(); // identity = "provider:subject"
}

public class World
{
    public const string FlyerId = "latajacy_statek", Zone = "przestworza";
    public static readonly string[] ResKeys = { "wood", "stone", "coal", "oil", "gas", "metal", "uranium", "energy" };
    public static readonly string[] Fixed = { "admiralicja", "stocznia", "tartak", "kamieniolom", "magazyn", "laboratorium", "akademia", "rafineria", "siedziba" };

    public readonly object Lock = new();   // hold it while reading or changing anything below
    public readonly Seed Seed;
    public readonly Dictionary<string, Room> Rooms = new();
    public readonly Dictionary<string, Player> Players = new();
    public readonly Dictionary<string, string> Tokens = new();        // bearer token → player id
    public readonly Dictionary<string, string> Credentials = new();   // provider credential → identity
    public readonly Dictionary<string, (string Challenge, string Identity)> Codes = new(); // sign-in code → PKCE challenge
    public readonly Dictionary<string, int> Clients = new();          // live room → connected clients (the live room keeps it)
    public long Skew;                                                  // ms added to the clock (lets a test jump ahead)
    long last;
    int serial;

    public World(string json)
    {
        Seed = JsonSerializer.Deserialize<Seed>(json, new JsonSerializerOptions
            { IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
        foreach (var r in Seed.Rooms) Rooms[r.Id] = r;
        last = Now;
    }

    public static World Load(string path) => new(File.ReadAllText(path));

    public long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Skew;
    public Rules Rules => Seed.Rules;
    public string NextId(string prefix) => prefix + (++serial);
    public static string Random(int bytes) =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public Player ByToken(string token) =>
        token != null && Tokens.TryGetValue(token, out var id) && Players.TryGetValue(id, out var p) ? p : null;

    public string Issue(Player p) { var t = Random(24); Tokens[t] = p.Id; return t; }

    public Player NewPlayer(string name, string faction)
    {
        var s = Seed.Start;
        var p = new Player { Id = NextId("p"), Name = name, Faction = faction, CreatedAt = Now, Gold = s.Gold, Raw = new(s.Raw) };
        foreach (var k in ResKeys) p.Res[k] = s.Resources.GetValueOrDefault(k);
        // The home room: the starting room with the fewest bases.
        var home = Rooms.Values.Where(r => r.Type == "starting").OrderBy(r => Players.Values.Count(q => q.Base.RoomId == r.Id))
            .FirstOrDefault() ?? Rooms[s.Room];
        var n = Players.Values.Count(q => q.Base.RoomId == home.Id);
        p.Base = new Base
        {
            Id = "b" + p.Id, RoomId = home.Id, RelocateTokens = s.RelocateTokens,
            X = home.W * (0.2 + 0.15 * (n % 5)), Y = home.H * (0.25 + 0.25 * (n / 5 % 3)),
            Levels = new Dictionary<string, int>(s.Buildings)
        };
        p.Visited.Add(home.Id);
        var fleet = new Fleet { Id = NextId("f"), OwnerId = p.Id, Location = home.Id, Dock = 0, X = p.Base.X, Y = p.Base.Y };
        foreach (var u in s.Fleet)
            fleet.Units.Add(new Unit { Uid = NextId("u"), DefId = u.DefId });
        Refresh(p, fleet);
        for (var i = 0; i < s.Fleet.Count; i++) fleet.Units[i].Hp = Math.Round(fleet.Units[i].MaxHp * s.Fleet[i].Hp);
        p.Fleets.Add(fleet);
        p.Flyer = new Flyer { Shards = s.FlyerShards, Tickets = s.Tickets, Loot = new(s.FlyerLoot) };
        foreach (var kv in s.FlyerModules) p.Flyer.Modules[int.Parse(kv.Key)] = kv.Value;
        Players[p.Id] = p;
        return p;
    }

    // ---- Derived numbers shared by the cards and the actions ----
    public int Lv(Player p, string id) => p.Base.Levels.GetValueOrDefault(id);
    public double StorageCap(Player p) => Math.Max(1, Lv(p, "magazyn")) * Rules.StoragePerLevel;
    public int LevelCap(Player p) => Math.Max(1, Lv(p, "admiralicja")) * Rules.LevelCapPerAdmiralty;
    public double TechMul(Player p, string effect) => 1 + Seed.Techs.Where(t => t.Effect == effect).Sum(t => p.Tech.GetValueOrDefault(t.Id) * t.Per);
    public double ModMul(Fleet f, string effect) => 1 + Seed.Modules.Where(m => m.Effect == effect).Sum(m => f.Modules.GetValueOrDefault(m.Id) * m.Per);
    public double Production(Player p, string res, int plus = 0) =>
        res == "wood" ? (Lv(p, "tartak") + plus) * Rules.WoodPerLevel * TechMul(p, "wood")
        : res == "stone" ? (Lv(p, "kamieniolom") + plus) * Rules.StonePerLevel * TechMul(p, "stone") : 0;
    public double Refine(Player p, int plus = 0) => (Lv(p, "rafineria") + plus) * Rules.RefinePerLevel;
    public long Today => Now / 86_400_000;

    /// <summary>Minutes gold may still skip today (instant upgrades, gold speed-ups); UseGold spends them.</summary>
    public double GoldLeft(Player p) => Rules.GoldTime - (p.GoldDay == Today ? p.GoldUsed : 0);
    public string GoldTimeNo(Player p, double minutes) => minutes > GoldLeft(p) ? "Today's gold time is used up" : null;
    public void UseGold(Player p, double minutes) => (p.GoldUsed, p.GoldDay) = (Rules.GoldTime - GoldLeft(p) + minutes, Today);

    /// <summary>A hostile beaten: one more flyer ticket, up to the day's allowance and the hold.</summary>
    public void HostileWon(Player p)
    {
        var fl = p.Flyer;
        if (fl.HostileDay != Today) (fl.HostileDay, fl.HostileToday) = (Today, 0);
        if (fl.HostileToday < Rules.HostilePerDay && fl.Tickets < 10) (fl.HostileToday, fl.Tickets) = (fl.HostileToday + 1, fl.Tickets + 1);
    }

    public BuildingDef BuildingDef(string id) =>
        Seed.Buildings.GetValueOrDefault(id.StartsWith("dok") ? "dok" : id.StartsWith("wieza") ? "wieza" : id);

    /// <summary>Name, cost and seconds of the level after `level`.</summary>
    public (Dictionary<string, double> Cost, double Seconds) Step(string id, int level)
    {
        var d = BuildingDef(id);
        var k = Math.Pow(1.6, level);
        return (new() { ["wood"] = Math.Round(d.Wood * k), ["stone"] = Math.Round(d.Stone * k) }, d.Seconds * (level + 1) * (level + 1));
    }

    public int MaxLevel(Player p, string id) => id == "admiralicja" ? BuildingDef(id).Max : Math.Min(BuildingDef(id).Max, LevelCap(p));

    /// <summary>Ship stat multiplier from tier, research and refit modules.</summary>
    public double Mul(Player p, Fleet f, string stat) =>
        (stat == "speed" ? 1 : 1 + 0.25 * (f.Tier - 1)) * TechMul(p, stat) * ModMul(f, stat);

    /// <summary>Recomputes unit maxima after a tier, module or research change; damage taken stays.</summary>
    public void Refresh(Player p, Fleet f)
    {
        foreach (var u in f.Units)
        {
            var d = Seed.Units[u.DefId];
            double hp = Math.Round(d.Hp * Mul(p, f, "hp")), sh = Math.Round(d.Shield * Mul(p, f, "shield"));
            u.Hp = Math.Max(0, u.Hp + hp - u.MaxHp); u.MaxHp = hp;
            u.Shield = Math.Max(0, u.Shield + sh - u.MaxShield); u.MaxShield = sh;
        }
    }

    public double Attack(Player p, Fleet f) => Math.Round(f.Units.Sum(u => Seed.Units[u.DefId].Attack) * Mul(p, f, "attack"));
    public double Power(Player p, Fleet f) => Math.Round(Attack(p, f) + f.Units.Sum(u => u.MaxHp + u.MaxShield) / 10);
    public double JumpRange(Fleet f) => f.Units.Count == 0 ? 0 : f.Units.Min(u => Seed.Units[u.DefId].JumpRange) + f.Tier - 1;
    public double CargoCap(Fleet f) => f.Units.Sum(u => Seed.Units[u.DefId].Cargo);
    public double HopMs(Player p, Fleet f) => Rules.HopSeconds * 1000 / Mul(p, f, "speed");
    public bool AtHome(Player p, Fleet f) => !f.Travelling && f.Location == p.Base.RoomId;
    public double FlyerPower(Player p) => Math.Round(Seed.Flyer.Power * p.Flyer.Tier * TechMul(p, "flyer"));
    public double LootMs(Player p) => Math.Round(Seed.Flyer.LootMs / TechMul(p, "flyer"));

    /// <summary>Fog: a room is known in the player's era or once visited.</summary>
    public bool Known(Player p, Room r) => r.Era <= p.Era || p.Visited.Contains(r.Id);

    /// <summary>Shortest room path along links (both ends included); null when none.</summary>
    public List<string> Route(string from, string to)
    {
        var back = new Dictionary<string, string> { [from] = null };
        var todo = new Queue<string>(new[] { from });
        while (todo.Count > 0)
        {
            var at = todo.Dequeue();
            if (at == to) break;
            foreach (var n in Rooms[at].Links.Concat(Rooms.Values.Where(r => r.Links.Contains(at)).Select(r => r.Id)))
                if (Rooms.ContainsKey(n) && back.TryAdd(n, at)) todo.Enqueue(n);
        }
        if (!back.ContainsKey(to)) return null;
        var path = new List<string>();
        for (var r = to; r != null; r = back[r]) path.Insert(0, r);
        return path;
    }

    /// <summary>Checks and spends a cost; refuses with the first missing resource.</summary>
    public void Pay(Player p, Dictionary<string, double> cost)
    {
        var miss = Short(p, cost);
        if (miss != null) throw new Refuse(409, miss);
        foreach (var kv in cost) p.Res[kv.Key] = p.Res.GetValueOrDefault(kv.Key) - kv.Value;
    }

    public string Short(Player p, Dictionary<string, double> cost) =>
        cost.Where(kv => p.Res.GetValueOrDefault(kv.Key) < kv.Value).Select(kv => "Not enough " + kv.Key).FirstOrDefault();

    /// <summary>Moves the clock: production, finished jobs, arrivals, free flyer tickets.</summary>
    public void Tick()
    {
        var now = Now;
        var dt = Math.Max(0, now - last) / 1000.0;
        last = now;
        foreach (var p in Players.Values)
        {
            var b = p.Base;
            foreach (var k in new[] { "wood", "stone" })
                if (p.Res[k] < StorageCap(p)) p.Res[k] = Math.Min(StorageCap(p), p.Res[k] + Production(p, k) * dt);
            foreach (var j in b.Upgrades.Where(j => j.FinishAt <= now).ToList())
            {
                b.Upgrades.Remove(j);
                b.Levels[j.Id] = Lv(p, j.Id) + 1;
            }
            foreach (var j in b.Yard.Where(j => j.FinishAt <= now).ToList())
            {
                b.Yard.Remove(j);
                if (j.Id == FlyerId)
                {
                    p.Flyer.Unlocked = true;
                    p.Flyer.Dock = FreeDock(p);
                    continue;
                }
                var f = new Fleet { Id = NextId("f"), OwnerId = p.Id, Location = b.RoomId, Dock = FreeDock(p), X = b.X, Y = b.Y };
                f.Units.Add(new Unit { Uid = NextId("u"), DefId = j.Id });
                Refresh(p, f);
                f.Units[0].Hp = f.Units[0].MaxHp; f.Units[0].Shield = f.Units[0].MaxShield;
                p.Fleets.Add(f);
            }
            if (b.Repair != null && b.Repair.FinishAt <= now)
            {
                foreach (var u in p.Fleets.Where(f => f.Id == b.Repair.Id).SelectMany(f => f.Units)) { u.Hp = u.MaxHp; u.Shield = u.MaxShield; }
                b.Repair = null;
            }
            foreach (var j in p.Research.Where(j => j.FinishAt <= now).ToList())
            {
                p.Research.Remove(j);
                p.Tech[j.Id] = p.Tech.GetValueOrDefault(j.Id) + 1;
                foreach (var f in p.Fleets) Refresh(p, f);
            }
            foreach (var k in p.Raw.Keys.ToList())
            {
                var n = Math.Min(p.Raw[k], Refine(p) * dt);
                (p.Raw[k], p.Res[k]) = (p.Raw[k] - n, p.Res.GetValueOrDefault(k) + n);
            }
            foreach (var f in p.Fleets)
            {
                if (f.TierJob != null && f.TierJob.FinishAt <= now) { f.Tier++; f.TierJob = null; Refresh(p, f); }
                if (f.ModuleJob != null && f.ModuleJob.FinishAt <= now)
                {
                    f.Modules[f.ModuleJob.Id] = f.Modules.GetValueOrDefault(f.ModuleJob.Id) + 1;
                    f.ModuleJob = null;
                    Refresh(p, f);
                }
                if (f.Travelling && f.ArriveAt <= now) Arrive(p, f);
            }
            var fl = p.Flyer;
            // The refinery takes the sky loot one part at a time: shards and metal when a part is done.
            if (fl.LootAt > 0 && fl.LootAt <= now)
            {
                (fl.Shards, p.Res["metal"], fl.LootAt) = (fl.Shards + Seed.Flyer.LootShards, p.Res.GetValueOrDefault("metal") + Seed.Flyer.LootMetal, 0);
                fl.Loot.RemoveAt(0);
            }
            if (fl.LootAt == 0 && fl.Loot.Count > 0 && Lv(p, "rafineria") > 0) fl.LootAt = now + (long)LootMs(p);
            if (fl.Tickets >= 3) fl.NextTicketAt = 0;
            else if (fl.NextTicketAt == 0) fl.NextTicketAt = now + 86_400_000;
            else if (fl.NextTicketAt <= now) { fl.Tickets++; fl.NextTicketAt = fl.Tickets < 3 ? now + 86_400_000 : 0; }
        }
    }

    public void Depart(Player p, Fleet f, List<string> path, bool home)
    {
        (f.State, f.Docked, f.Returning, f.Path, f.TravelTo, f.DepartAt) = ("travelling", false, home, path, path[^1], Now);
        f.ArriveAt = f.DepartAt + (long)(HopMs(p, f) * Math.Max(1, path.Count - 1));
    }

    void Arrive(Player p, Fleet f)
    {
        var r = Rooms[f.TravelTo];
        f.Location = r.Id;
        p.Visited.Add(r.Id);
        f.Path = null; f.TravelTo = null;
        f.Docked = f.Returning && r.Id == p.Base.RoomId;
        f.State = f.Docked ? "docked" : "idle";
        f.Returning = false;
        (f.X, f.Y) = f.Docked ? (p.Base.X, p.Base.Y) : (r.W * 0.1, r.H * 0.5);
    }

    /// <summary>Lowest dock with a slip built and nothing in it; -1 = hangar.</summary>
    public int FreeDock(Player p)
    {
        for (var n = 0; n < 8; n++)
            if (Lv(p, "dok" + (n + 1)) > 0 && p.Fleets.All(f => f.Dock != n) && !(p.Flyer.Unlocked && p.Flyer.Dock == n)) return n;
        return -1;
    }
}
