// Stands in for the game server: the base card (GET /api/base) and the base's actions.
using System.Text.Json;
using System.Text.Json.Nodes;
using static GameServer.ApiCore;

namespace GameServer;

public static class ApiBase
{
    /// <summary>Other files add their parts of the base card here (academy, tutorial, shield …).</summary>
    public static readonly List<Action<World, Player, JsonObject>> CardParts = new();

    /// <summary>The running job finish-free ends, per kind (another file may add "academy").</summary>
    public static readonly Dictionary<string, Func<World, Player, Job>> Jobs = new()
    {
        ["upgrade"] = (w, p) => p.Base.Upgrades.MinBy(j => j.FinishAt),
        ["research"] = (w, p) => p.Research.MinBy(j => j.FinishAt),
        ["repair"] = (w, p) => p.Base.Repair,
        ["yard"] = (w, p) => p.Base.Yard.FirstOrDefault(),
        ["shipTier"] = (w, p) => p.Fleets.Select(f => f.TierJob).Where(j => j != null).MinBy(j => j.FinishAt),
        ["shipRefit"] = (w, p) => p.Fleets.Select(f => f.ModuleJob).Where(j => j != null).MinBy(j => j.FinishAt),
    };

    static long At(World w, double seconds) => w.Now + (long)(seconds * 1000);

    public static void Map(WebApplication app, World w)
    {
        Auth(app, w, "GET", "/api/base", (p, b) => Card(w, p));
        Auth(app, w, "POST", "/api/base/upgrade", (p, b) =>
        {
            var id = Building(w, p, S(b, "id"));
            if (UpgradeNo(w, p, id) is string no) throw new Refuse(409, no);
            var (cost, seconds) = w.Step(id, w.Lv(p, id));
            w.Pay(p, cost);
            p.Base.Upgrades.Add(new Job(id, At(w, seconds)));
            return Text("Upgrade started");
        });
        Auth(app, w, "POST", "/api/base/instant-upgrade", (p, b) =>
        {
            var id = Building(w, p, S(b, "id"));
            var s = Pick(Instant(w, p, id), D(b, "levels"));
            if (D(b, "maxGold") < s[2]) throw new Refuse(409, "The price has changed");
            if (p.Gold < s[2]) throw new Refuse(409, "Not enough gold");
            if (w.GoldTimeNo(p, s[3]) is string no) throw new Refuse(409, no);
            w.Pay(p, new() { ["wood"] = s[0], ["stone"] = s[1] });
            p.Gold -= s[2];
            w.UseGold(p, s[3]);
            p.Base.Levels[id] = w.Lv(p, id) + (int)D(b, "levels");
            return Text($"Raised to level {p.Base.Levels[id]}");
        });
        Auth(app, w, "POST", "/api/base/finish-free", (p, b) =>
        {
            var job = (Jobs.GetValueOrDefault(S(b, "kind") ?? S(b, "queue") ?? "") ?? throw new Refuse(400, "Unknown job kind"))(w, p)
                ?? throw new Refuse(409, "Nothing to finish");
            if (job.FinishAt - w.Now > w.Rules.FreeFinishSeconds * 1000L)
                throw new Refuse(409, $"Free finishing opens in the last {w.Rules.FreeFinishSeconds} s");
            job.FinishAt = w.Now;
            w.Tick();
            return Text("Finished");
        });
        Auth(app, w, "POST", "/api/base/dock", (p, b) =>
        {
            var n = (int)(D(b, "dock") ?? -1);
            var id = S(b, "fleetId");
            var fl = p.Flyer;
            if (n < 0 || n > 7 || w.Lv(p, "dok" + (n + 1)) < 1) throw new Refuse(400, "No such dock");
            var holder = p.Fleets.FirstOrDefault(f => f.Dock == n);
            var flyerHere = fl.Unlocked && fl.Dock == n;
            int from;
            if (id == World.FlyerId)
            {
                if (!fl.Unlocked) throw new Refuse(409, "The flyer is not built yet");
                if (fl.Location != null || fl.Attack != null) throw new Refuse(409, "The flyer is away");
                if (flyerHere) throw new Refuse(409, "Already in that dock");
                (from, fl.Dock) = (fl.Dock, n);
            }
            else
            {
                var f = Own(p, id);
                if (!w.AtHome(p, f)) throw new Refuse(409, "The ship is not at home");
                if (f.Wreck) throw new Refuse(409, "Repair the wreck first");
                if (holder == f) throw new Refuse(409, "Already in that dock");
                (from, f.Dock) = (f.Dock, n);
                f.Docked = true; f.State = "docked"; (f.X, f.Y) = (p.Base.X, p.Base.Y);
            }
            // Whatever held the dock takes the mover's old place (-1 = hangar).
            if (holder != null && holder.Id != id) holder.Dock = from;
            if (flyerHere && id != World.FlyerId) fl.Dock = from;
            return Text($"Moved to dock {n + 1}");
        });
        Auth(app, w, "POST", "/api/base/relocate", (p, b) =>
        {
            var r = RoomOf(w, S(b, "roomId"));
            double x = D(b, "x") ?? -1, y = D(b, "y") ?? -1;
            if (p.Base.RelocateTokens < 1) throw new Refuse(409, "No relocation token");
            if (r.Id == p.Base.RoomId) throw new Refuse(409, "The base is already here");
            if (!w.Known(p, r) || r.Zone > 0 || r.Type != "normal" && r.Type != "starting") throw new Refuse(409, "A base cannot be settled here");
            if (!p.Fleets.Any(f => !f.Travelling && f.Location == r.Id)) throw new Refuse(409, "A ship of yours must be in that room");
            if (x < 0 || y < 0 || x > r.W || y > r.H) throw new Refuse(400, "That spot is outside the room");
            // Ships docked at the old base move with it.
            foreach (var f in p.Fleets.Where(f => w.AtHome(p, f) && f.Docked)) (f.Location, f.X, f.Y) = (r.Id, x, y);
            (p.Base.RoomId, p.Base.X, p.Base.Y) = (r.Id, x, y);
            p.Base.RelocateTokens--;
            return Text("The base moved to " + r.Name);
        });
        Auth(app, w, "POST", "/api/base/repair", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId") ?? S(b, "id"));
            if (RepairNo(w, p, f) is string no) throw new Refuse(409, no);
            var (cost, seconds) = RepairQuote(w, f);
            w.Pay(p, cost);
            p.Base.Repair = new Job(f.Id, At(w, seconds));
            return Text("Repair started");
        });
        Auth(app, w, "POST", "/api/base/build", (p, b) =>
        {
            var id = S(b, "id") ?? "";
            var flyer = id == World.FlyerId;
            if (!flyer && !w.Seed.Units.ContainsKey(id)) throw new Refuse(404, "Unknown ship design");
            if (BuildNo(w, p, id) is string no) throw new Refuse(409, no);
            var (cost, seconds) = flyer ? (w.Seed.Flyer.Cost, w.Seed.Flyer.Seconds) : (w.Seed.Units[id].Cost, w.Seed.Units[id].Seconds);
            w.Pay(p, cost);
            if (flyer) p.Flyer.Shards -= w.Seed.Flyer.ShardsNeed;
            p.Base.Yard.Add(new Job(id, At(w, seconds * YardSpeed(w, p))));
            return Text("Keel laid");
        });
        Auth(app, w, "POST", "/api/base/ship-tier", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId"));
            if (TierNo(w, p, f) is string no) throw new Refuse(409, no);
            w.Pay(p, TierCost(w, f));
            f.TierJob = new Job("tier", At(w, w.Rules.TierSeconds * f.Tier));
            return Text("Raising the tier");
        });
        Auth(app, w, "POST", "/api/base/ship-module", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId"));
            var m = w.Seed.Modules.FirstOrDefault(x => x.Id == S(b, "moduleId")) ?? throw new Refuse(404, "Unknown module");
            if (ModuleNo(w, p, f, m) is string no) throw new Refuse(409, no);
            var (cost, seconds) = Step(m.Wood, m.Stone, m.Seconds, f.Modules.GetValueOrDefault(m.Id));
            w.Pay(p, cost);
            f.ModuleJob = new Job(m.Id, At(w, seconds));
            return Text("Refit started");
        });
        Auth(app, w, "POST", "/api/base/research", (p, b) =>
        {
            var t = Tech(w, S(b, "type"));
            if (ResearchNo(w, p, t) is string no) throw new Refuse(409, no);
            var (cost, seconds) = Step(t.Wood, t.Stone, t.Seconds, p.Tech.GetValueOrDefault(t.Id));
            w.Pay(p, cost);
            p.Research.Add(new Job(t.Id, At(w, seconds)));
            return Text("Research started");
        });
        Auth(app, w, "POST", "/api/base/instant-research", (p, b) =>
        {
            var t = Tech(w, S(b, "id"));
            var s = Pick(TechInstant(w, p, t), D(b, "levels"));
            if (D(b, "gold") < s[2]) throw new Refuse(409, "The price has changed");
            if (p.Gold < s[2]) throw new Refuse(409, "Not enough gold");
            w.Pay(p, new() { ["wood"] = s[0], ["stone"] = s[1] });
            p.Gold -= s[2];
            p.Tech[t.Id] = p.Tech.GetValueOrDefault(t.Id) + (int)D(b, "levels");
            foreach (var f in p.Fleets) w.Refresh(p, f);
            return Text($"{t.Name} is now level {p.Tech[t.Id]}");
        });
    }

    // ---- Rules: each *No returns the refusal, or null when allowed ----
    /// <summary>Fixed buildings, then the built docks/towers and the next one of each.</summary>
    public static IEnumerable<string> BuildingIds(World w, Player p)
    {
        foreach (var id in World.Fixed) yield return id;
        foreach (var (kind, max) in new[] { ("dok", 8), ("wieza", 6) })
            for (var n = 1; n <= max; n++)
            {
                yield return kind + n;
                if (w.Lv(p, kind + n) < 1) break;
            }
    }

    static string Building(World w, Player p, string id) => BuildingIds(w, p).Contains(id ?? "") ? id : throw new Refuse(404, "Unknown building");

    static string UpgradeNo(World w, Player p, string id)
    {
        var lv = w.Lv(p, id);
        if (p.Base.Upgrades.Any(j => j.Id == id)) return "Already being upgraded";
        if (p.Base.Upgrades.Count >= w.Rules.BuildLines + p.Lanes) return "All build lanes are busy";
        if (lv >= w.MaxLevel(p, id)) return lv >= w.BuildingDef(id).Max ? "Highest level reached" : "Raise the Admiralty first";
        return w.Short(p, w.Step(id, lv).Cost);
    }

    /// <summary>Cumulative steps for 1..5 levels: [wood, stone, gold, minutes].</summary>
    static List<double[]> Steps(World w, int from, int to, Func<int, (Dictionary<string, double> Cost, double Seconds)> step)
    {
        var list = new List<double[]>();
        double wood = 0, stone = 0, sec = 0;
        for (var k = from; k < to && k < from + 5; k++)
        {
            var s = step(k);
            wood += s.Cost["wood"]; stone += s.Cost["stone"]; sec += s.Seconds;
            var min = Math.Ceiling(sec / 60);
            list.Add(new[] { wood, stone, min * w.Rules.GoldPerMinute, min });
        }
        return list;
    }

    static double[] Pick(List<double[]> steps, double? levels)
    {
        if (steps.Count == 0) throw new Refuse(409, "Cannot be finished at once now");
        var n = (int)(levels ?? 0);
        if (n < 1 || n > steps.Count) throw new Refuse(400, $"Levels must be 1 to {steps.Count}");
        return steps[n - 1];
    }

    static List<double[]> Instant(World w, Player p, string id) => p.Base.Upgrades.Any(j => j.Id == id) ? new()
        : Steps(w, w.Lv(p, id), w.MaxLevel(p, id), k => w.Step(id, k));

    static List<double[]> TechInstant(World w, Player p, TechDef t) => Studying(p, t) || Locked(w, p, t) != null ? new()
        : Steps(w, p.Tech.GetValueOrDefault(t.Id), t.MaxLevel, k => Step(t.Wood, t.Stone, t.Seconds, k));

    /// <summary>Cost and seconds of level lv+1 of a module or research.</summary>
    static (Dictionary<string, double>, double) Step(double wood, double stone, double seconds, int lv) =>
        (new() { ["wood"] = Math.Round(wood * Math.Pow(1.5, lv)), ["stone"] = Math.Round(stone * Math.Pow(1.5, lv)) }, seconds * (lv + 1));

    static double YardSpeed(World w, Player p) => Math.Max(0.5, 1 - 0.05 * (w.Lv(p, "stocznia") - 1));

    static string BuildNo(World w, Player p, string id)
    {
        var flyer = id == World.FlyerId;
        if (flyer && p.Flyer.Unlocked) return "The flyer is already built";
        if (flyer && p.Flyer.Shards < w.Seed.Flyer.ShardsNeed) return "Not enough parts";
        if (w.Lv(p, "stocznia") < 1) return "Build a shipyard first";
        if (p.Base.Yard.Count > 0) return "The shipyard is busy";
        if (!flyer && w.Seed.Units[id].Parts > p.Parts.GetValueOrDefault(id)) return "Parts missing";
        return w.Short(p, flyer ? w.Seed.Flyer.Cost : w.Seed.Units[id].Cost);
    }

    static (Dictionary<string, double>, double) RepairQuote(World w, Fleet f)
    {
        var missing = f.Units.Sum(u => u.MaxHp - u.Hp);
        var c = Math.Ceiling(missing * w.Rules.RepairCostPerHp);
        return (new() { ["wood"] = c, ["stone"] = c }, Math.Max(5, Math.Ceiling(missing * w.Rules.RepairSecondsPerHp)));
    }

    static string Away(World w, Player p, Fleet f) => w.AtHome(p, f) && f.Docked ? null : "Dock the ship at the base first";

    static string RepairNo(World w, Player p, Fleet f) =>
        f.Units.All(u => u.Hp >= u.MaxHp) ? "Nothing to repair" : p.Base.Repair != null ? "The repair slip is busy"
        : Away(w, p, f) ?? w.Short(p, RepairQuote(w, f).Item1);

    static Dictionary<string, double> TierCost(World w, Fleet f) => new() { ["wood"] = w.Rules.TierWood * f.Tier, ["metal"] = w.Rules.TierMetal * f.Tier };

    static string TierNo(World w, Player p, Fleet f) =>
        f.Tier >= w.Rules.MaxTier ? "Highest tier reached" : f.TierJob != null ? "The tier is already being raised"
        : Away(w, p, f) ?? w.Short(p, TierCost(w, f));

    static string ModuleNo(World w, Player p, Fleet f, ModuleDef m)
    {
        var lv = f.Modules.GetValueOrDefault(m.Id);
        if (lv >= Math.Min(10, f.Tier * 2)) return lv >= 10 ? "Highest level reached" : "Raise the tier first";
        return f.ModuleJob != null ? "A refit is already under way" : Away(w, p, f) ?? w.Short(p, Step(m.Wood, m.Stone, m.Seconds, lv).Item1);
    }

    static TechDef Tech(World w, string id) => w.Seed.Techs.FirstOrDefault(t => t.Id == id) ?? throw new Refuse(404, "Unknown research");

    static bool Studying(Player p, TechDef t) => p.Research.Any(j => j.Id == t.Id);

    /// <summary>"Forestry 2: +20% wood" for each researched tech (of one effect when given).</summary>
    public static IEnumerable<string> Bonuses(World w, Player p, string effect = null) =>
        w.Seed.Techs.Where(t => p.Tech.GetValueOrDefault(t.Id) > 0 && (effect ?? t.Effect) == t.Effect).Select(t => $"{t.Name} {p.Tech[t.Id]}: {Effect(t, p.Tech[t.Id])} {t.Effect}");

    static string Effect(TechDef t, int lv) => $"+{Math.Round(lv * t.Per * 100)}%";

    static string Locked(World w, Player p, TechDef t) => t.Requires != null && p.Tech.GetValueOrDefault(t.Requires) < 1 ? "Needs " + Tech(w, t.Requires).Name : null;

    static string ResearchNo(World w, Player p, TechDef t)
    {
        var lv = p.Tech.GetValueOrDefault(t.Id);
        if (w.Lv(p, "laboratorium") < 1) return "Build a laboratory first";
        if (lv >= t.MaxLevel) return "Fully researched";
        return Locked(w, p, t) ?? (Studying(p, t) ? "Already being researched" : p.Research.Count > p.LabLanes ? "The laboratory is busy" : w.Short(p, Step(t.Wood, t.Stone, t.Seconds, lv).Item1));
    }

    // ---- The card ----
    public static JsonObject Card(World w, Player p)
    {
        var b = p.Base;
        var r = w.Rules;
        var tree = w.Seed.Techs;
        var towers = Enumerable.Range(1, 6).Sum(n => w.Lv(p, "wieza" + n));
        var units = p.Fleets.SelectMany(f => f.Units).ToList();
        var loc = p.Flyer.Location;
        var yard = YardSpeed(w, p);
        var o = JsonSerializer.SerializeToNode(new
        {
            homeRoomId = b.RoomId, missionClaimable = false, gold = p.Gold, storageCap = w.StorageCap(p), levelCap = w.LevelCap(p),
            maxLines = r.MaxLines, buildLines = r.BuildLines + p.Lanes, freeFinishSeconds = r.FreeFinishSeconds, resources = Res(p.Res), raw = Res(p.Raw),
            refinery = new { perSecond = w.Refine(p), next = w.Refine(p, 1) },
            production = World.ResKeys.ToDictionary(k => k, k => Math.Round(w.Production(p, k), 2)),
            productionNext = new { wood = Math.Round(w.Production(p, "wood", 1), 2), stone = Math.Round(w.Production(p, "stone", 1), 2) },
            vault = new { wood = w.Lv(p, "magazyn") * r.VaultPerLevel, stone = w.Lv(p, "magazyn") * r.VaultPerLevel },
            relocate = new { tokens = b.RelocateTokens },
            station = new { repairMul = 1, towerMul = 1 + 0.1 * towers, towerDamage = 10 * towers },
            era = new { current = p.Era, num = p.Era, name = w.Seed.Eras.ElementAtOrDefault(p.Era - 1) ?? "" },
            faction = new { name = w.Seed.Factions[p.Faction].Name, desc = w.Seed.Factions[p.Faction].Desc },
            buildings = BuildingIds(w, p).ToDictionary(id => id, id =>
            {
                var (cost, seconds) = w.Step(id, w.Lv(p, id));
                return new
                {
                    name = w.BuildingDef(id).Name.Replace("{n}", new string(id.Where(char.IsDigit).ToArray())), level = w.Lv(p, id), hidden = false,
                    canUpgrade = Check(UpgradeNo(w, p, id)), nextCost = Res(cost), nextSeconds = seconds, instant = Instant(w, p, id)
                };
            }),
            upgrades = b.Upgrades.Select(j => new { building = j.Id, finishAt = j.FinishAt }),
            upgrade = b.Upgrades.Select(j => new { building = j.Id, finishAt = j.FinishAt }).FirstOrDefault(),
            queue = b.Yard.Select(j => new { defId = j.Id, finishAt = j.FinishAt }),
            shipyard = new
            {
                speed = yard, partsSources = new { hostileChance = 0.1, bossParts = 5 },
                units = w.Seed.Units.Select(kv => new
                {
                    id = kv.Key, name = kv.Value.Name, cls = kv.Value.Cls,
                    parts = new { need = kv.Value.Parts, have = p.Parts.GetValueOrDefault(kv.Key), unlocked = p.Parts.GetValueOrDefault(kv.Key) >= kv.Value.Parts },
                    ability = new { name = kv.Value.AbilityName, text = kv.Value.AbilityText }, mining = kv.Value.Mining,
                    cost = Res(kv.Value.Cost), seconds = kv.Value.Seconds * yard, canBuild = Check(BuildNo(w, p, kv.Key))
                }),
                flyer = new
                {
                    id = World.FlyerId, name = w.Seed.Flyer.Name,
                    parts = new { need = w.Seed.Flyer.ShardsNeed, have = p.Flyer.Shards, unlocked = p.Flyer.Unlocked || p.Flyer.Shards >= w.Seed.Flyer.ShardsNeed },
                    cost = Res(w.Seed.Flyer.Cost), seconds = w.Seed.Flyer.Seconds * yard, built = p.Flyer.Unlocked,
                    queued = b.Yard.Any(j => j.Id == World.FlyerId), canBuild = Check(BuildNo(w, p, World.FlyerId))
                }
            },
            fleets = p.Fleets.Select(f => FleetCard(w, p, f)),
            repair = new
            {
                hp = units.Sum(u => Math.Max(0, u.Hp)), maxHp = units.Sum(u => u.MaxHp), seconds = b.Repair == null ? 0 : Math.Max(0, (b.Repair.FinishAt - w.Now) / 1000.0),
                waitingForFleet = false, inProgress = b.Repair == null ? null : new { fleetIds = new[] { b.Repair.Id }, finishAt = b.Repair.FinishAt }
            },
            flyerDock = !p.Flyer.Unlocked ? null : new
            {
                dock = p.Flyer.Dock, docked = loc == null, tier = p.Flyer.Tier, attack = p.Flyer.Attack != null, location = loc,
                locationName = loc == null ? "" : w.Rooms[loc].Name
            },
            research = new
            {
                laboratoriumLevel = w.Lv(p, "laboratorium"), researched = p.Tech.Values.Sum(), total = tree.Sum(t => t.MaxLevel), era = p.Era, researchLines = 1 + p.LabLanes,
                bonusLines = Bonuses(w, p), slots = p.Research.Select(j => new { techId = j.Id, finishAt = j.FinishAt }),
                branches = w.Seed.Branches.ToDictionary(kv => kv.Key, kv => new { name = kv.Value.Name, desc = string.Join(" ", kv.Value.Desc) }),
                branchProgress = w.Seed.Branches.Keys.ToDictionary(id => id, id => new
                {
                    done = tree.Where(t => t.Branch == id).Sum(t => p.Tech.GetValueOrDefault(t.Id)), total = tree.Where(t => t.Branch == id).Sum(t => t.MaxLevel), era = 1
                }),
                tree = tree.Select(t =>
                {
                    var lv = p.Tech.GetValueOrDefault(t.Id);
                    var (cost, seconds) = Step(t.Wood, t.Stone, t.Seconds, lv);
                    return new
                    {
                        id = t.Id, name = t.Name, branch = t.Branch, desc = t.Desc, level = lv, maxLevel = t.MaxLevel,
                        requires = t.Requires == null ? null : new { tech = t.Requires, level = 1 }, locked = Locked(w, p, t) != null,
                        inProgress = Studying(p, t), can = Check(ResearchNo(w, p, t)),
                        effectNow = Effect(t, lv), effectPerLevel = Effect(t, 1),
                        nextCost = lv < t.MaxLevel ? Res(cost) : null, nextSeconds = seconds,
                        instant = TechInstant(w, p, t).Select(s => new { minutes = s[3], cost = new { wood = s[0], stone = s[1] }, gold = s[2] })
                    };
                })
            }
        }, ApiCore.Json).AsObject();
        foreach (var part in CardParts) part(w, p, o);
        return o;
    }

    public static object FleetCard(World w, Player p, Fleet f)
    {
        var home = w.AtHome(p, f);
        var lv = Math.Min(f.Tier * 10, 1 + (int)(f.Xp / 100));
        var next = new Fleet { Tier = f.Tier + 1, Modules = f.Modules, Units = f.Units };
        var lead = f.Units.Count > 0 ? w.Seed.Units[f.Units[0].DefId] : null; // the ship window shows the lead ship
        var (repairCost, repairSeconds) = RepairQuote(w, f);
        return new
        {
            id = f.Id, dock = f.Dock, captain = ApiWindows.Crew(ApiWindows.X(w, p), f.Id)[0].Count > 0, atHome = home, docked = home && f.Docked, wreck = f.Wreck, state = f.State, location = f.Location,
            locationName = w.Rooms.GetValueOrDefault(f.Location ?? "")?.Name ?? "", travelToName = f.Travelling ? w.Rooms[f.TravelTo].Name : null,
            travelPath = f.Travelling ? f.Path : null, departAt = f.DepartAt, arriveAt = f.ArriveAt,
            jumpRange = w.JumpRange(f), power = w.Power(p, f), cargo = Math.Floor(f.Cargo.Values.Sum()), cargoCap = w.CargoCap(f),
            units = f.Units.Select(u => new
            {
                defId = u.DefId, hp = Math.Round(u.Hp), maxHp = u.MaxHp, shield = Math.Round(u.Shield), maxShield = u.MaxShield, tier = f.Tier, cls = w.Seed.Units[u.DefId].Cls
            }),
            repair = f.Units.All(u => u.Hp >= u.MaxHp) ? null : new { cost = Res(repairCost), seconds = repairSeconds, canRepair = Check(RepairNo(w, p, f)) },
            upgrade = new
            {
                level = lv, tier = f.Tier, maxTier = w.Rules.MaxTier, tierMaxLevel = f.Tier * 10, attack = w.Attack(p, f), xp = f.Xp,
                xpThisLevel = (lv - 1) * 100, xpNextLevel = lv * 100, xpToNext = lv < f.Tier * 10 ? lv * 100 - f.Xp : (double?)null,
                next = new
                {
                    maxHp = Math.Round((lead?.Hp ?? 0) * w.Mul(p, next, "hp")), maxShield = Math.Round((lead?.Shield ?? 0) * w.Mul(p, next, "shield")), attack = w.Attack(p, next)
                },
                tierUp = new
                {
                    inProgress = f.TierJob == null ? null : new { finishAt = f.TierJob.FinishAt }, cost = Res(TierCost(w, f)),
                    seconds = w.Rules.TierSeconds * f.Tier, canRaise = Check(TierNo(w, p, f))
                }
            },
            refit = new
            {
                armor = w.ModMul(f, "hp") - 1, tierMaxLevel = Math.Min(10, f.Tier * 2), maxLevel = 10,
                inProgress = f.ModuleJob == null ? null : new { moduleId = f.ModuleJob.Id, finishAt = f.ModuleJob.FinishAt },
                modules = w.Seed.Modules.Select(m =>
                {
                    var ml = f.Modules.GetValueOrDefault(m.Id);
                    var (cost, seconds) = Step(m.Wood, m.Stone, m.Seconds, ml);
                    return new
                    {
                        id = m.Id, name = m.Name, desc = m.Desc, level = ml, effect = ml > 0 ? $"+{Math.Round(ml * m.Per * 100)}% {m.Effect}" : "",
                        nextEffect = ml < 10 ? $"+{Math.Round((ml + 1) * m.Per * 100)}% {m.Effect}" : "", cost = Res(cost), seconds, canUpgrade = Check(ModuleNo(w, p, f, m))
                    };
                })
            }
        };
    }
}
