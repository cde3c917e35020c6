// Stands in for the game server: the shop (packs, gold items, VIP, history, a billing stand-in that never takes money, phone store receipts) and the speed-ups.
using System.Runtime.CompilerServices;
using System.Text.Json;
using static GameServer.ApiCore;

namespace GameServer;

public static class ApiShop
{
    record Pack(string Id, string Name, string Desc, string Price, double Gold, double Bonus, double VipPoints, bool Best);
    record Item(string Id, string Name, string Desc, string Group, double Price, int Max, Func<World, Player, int> Count, Action<World, Player> Give);
    class Checkout { public string Id, PlayerId, PackId; public bool Paid, Credited; }
    class Till { public Dictionary<string, Checkout> Sessions = new(); }   // checkouts and store receipts, by session id or receipt

    static readonly string[] Groups = { "gold", "boost", "base" };
    static readonly Pack[] Packs =
    {
        new("gold_s", "Purse of gold", "A little gold for a quick start.", "€0.99", 100, 0, 10, false),
        new("gold_m", "Chest of gold", "Gold for a growing harbour.", "€4.99", 500, 50, 50, false),
        new("gold_l", "Hoard of gold", "The best value per coin.", "€9.99", 1200, 300, 120, true),
    };
    static readonly string[] Kinds = { "upgrade", "research", "repair" };
    static readonly Item[] Items = Kinds.Select(k => new Item("boost_" + k, "15 min speed-up (" + k + ")", "Cuts 15 minutes off a " + k + " job.", "boost", 10, 99,
            (w, p) => ApiWindows.X(w, p).Boosters.GetValueOrDefault(k + ":15"), (w, p) => ApiWindows.Boost(w, p, k, 15, 1)))
        .Concat(new Item[]
        {
            new("shield", "Shield charge", "One more activation of the base shield.", "base", 100, 3, (w, p) => ApiWindows.X(w, p).ShieldCharges, (w, p) => ApiWindows.X(w, p).ShieldCharges++),
            new("relocate", "Relocation token", "Moves the base to another room.", "base", 200, 2, (w, p) => p.Base.RelocateTokens, (w, p) => p.Base.RelocateTokens++),
            new("ticket", "Flyer ticket", "One more flyer attack.", "base", 50, 10, (w, p) => p.Flyer.Tickets, (w, p) => p.Flyer.Tickets++),
            new("drugi_tor", "Second build lane", "Two buildings go up at once.", "base", 300, 1, (w, p) => p.Lanes, (w, p) => p.Lanes++),
            new("tor_badan", "Second research lane", "Two researches run at once.", "base", 300, 1, (w, p) => p.LabLanes, (w, p) => p.LabLanes++),
            new("founder", "Founder's anchor", "The founder's anchor beside your name.", "base", 500, 1, (w, p) => ApiWindows.X(w, p).Founder ? 1 : 0, (w, p) => ApiWindows.X(w, p).Founder = true),
        }).ToArray();
    /// <summary>Gold price per speed-up size in minutes.</summary>
    static readonly Dictionary<int, double> Prices = new() { [5] = 4, [15] = 10, [60] = 35, [180] = 90 };
    static readonly double[] VipSteps = { 0, 10, 50, 150, 400, 1000 };

    static readonly ConditionalWeakTable<World, Till> Tills = new();
    static Till TillOf(World w) => Tills.GetValue(w, _ => new Till());

    /// <summary>
    /// Test hook, the only way a checkout or a store receipt becomes paid (the billing stand-in never takes money): marks
    /// the session (or a receipt the store handler has seen) paid; the player's next POST /api/shop/confirm (or the
    /// receipt's next POST /api/shop/store) credits it. False for an unknown session.
    /// </summary>
    public static bool MarkPaid(World w, string sessionId)
    {
        lock (w.Lock)
        {
            if (!TillOf(w).Sessions.TryGetValue(sessionId ?? "", out var c)) return false;
            return c.Paid = true;
        }
    }

    public static (int Level, double From, double? Next) Vip(double points)
    {
        var level = VipSteps.Count(x => x <= points) - 1;
        return (level, VipSteps[level], level + 1 < VipSteps.Length ? VipSteps[level + 1] : null);
    }

    static ApiShop() => ApiBase.CardParts.Add((w, p, o) =>
    {
        o["speedupPrices"] = JsonSerializer.SerializeToNode(Prices.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value), Json);
        o["goldTime"] = JsonSerializer.SerializeToNode(new { left = w.GoldLeft(p), limit = w.Rules.GoldTime }, Json);
        o["speedupGrades"] = JsonSerializer.SerializeToNode(new[] { new { id = "standard", unlocked = true } }, Json);
        o["speedups"] = JsonSerializer.SerializeToNode(ApiWindows.X(w, p).Boosters.Where(kv => kv.Value > 0).Select(kv => new
        {
            kind = kv.Key.Split(':')[0], grade = "standard", minutes = int.Parse(kv.Key.Split(':')[1]), count = kv.Value
        }), Json);
    });

    static string ItemNo(World w, Player p, Item it) =>
        it.Count(w, p) >= it.Max ? "You have the most allowed" : p.Gold < it.Price ? "Not enough gold" : null;

    /// <summary>Credits a pack: gold, bonus, VIP points and a line in the history.</summary>
    static string Credit(World w, Player p, Pack k)
    {
        var s = ApiWindows.X(w, p);
        p.Gold += k.Gold + k.Bonus;
        s.VipPoints += k.VipPoints;
        s.Purchases.Insert(0, new { at = w.Now, gold = k.Gold + k.Bonus, name = k.Name, price = k.Price });
        return $"{k.Name}: +{k.Gold + k.Bonus} gold";
    }

    /// <summary>Credits a checkout or receipt once, and only when paid.</summary>
    static string Confirm(World w, Player p, string id)
    {
        var c = TillOf(w).Sessions.GetValueOrDefault(id ?? "");
        if (c == null || c.PlayerId != p.Id) throw new Refuse(404, "Unknown checkout");
        if (c.Credited) throw new Refuse(409, "Already credited");
        if (!c.Paid) throw new Refuse(402, "The payment has not arrived");
        c.Credited = true;
        return Credit(w, p, PackOf(c.PackId));
    }

    static Pack PackOf(string id) => Packs.FirstOrDefault(k => k.Id == id) ?? throw new Refuse(404, "Unknown pack");

    public static void Map(WebApplication app, World w)
    {
        Auth(app, w, "GET", "/api/shop", (p, b) =>
        {
            var s = ApiWindows.X(w, p);
            var (level, from, next) = Vip(s.VipPoints);
            return new
            {
                gold = p.Gold, founder = s.Founder, enabled = true, invoices = false, groups = Groups, accountToken = s.AccountToken,
                vip = new { level, points = s.VipPoints, levelPoints = from, next = next == null ? null : new { level = level + 1, points = next, need = next - s.VipPoints } },
                packs = Packs.Select(k => new { id = k.Id, name = k.Name, desc = k.Desc, group = "gold", price = k.Price, best = k.Best, gold = k.Gold, bonus = k.Bonus, vipPoints = k.VipPoints, buy = Check(null) }),
                items = Items.Select(it => new { id = it.Id, name = it.Name, desc = it.Desc, group = it.Group, price = it.Price, max = it.Max, count = it.Count(w, p), buy = Check(ItemNo(w, p, it)) }),
                purchases = s.Purchases
            };
        });
        Auth(app, w, "POST", "/api/shop/item", (p, b) =>
        {
            var it = Items.FirstOrDefault(x => x.Id == S(b, "itemId")) ?? throw new Refuse(404, "Unknown item");
            if (ItemNo(w, p, it) is string no) throw new Refuse(409, no);
            p.Gold -= it.Price;
            it.Give(w, p);
            return Text($"Bought: {it.Name}");
        });
        // The checkout page lives on the stand-in itself and takes no payment.
        Open(app, w, "POST", "/api/shop/checkout", (b, c) =>
        {
            var p = w.ByToken(Bearer(c)) ?? throw new Refuse(401, "Not signed in");
            var k = PackOf(S(b, "packId"));
            var id = World.Random(12);
            TillOf(w).Sessions[id] = new Checkout { Id = id, PlayerId = p.Id, PackId = k.Id };
            return new { sessionId = id, url = $"{c.Request.Scheme}://{c.Request.Host}/checkout/{id}" };
        });
        app.MapGet("/checkout/{id}", (string id) =>
        {
            lock (w.Lock)
                return TillOf(w).Sessions.TryGetValue(id, out var c)
                    ? Results.Content($"<!doctype html><title>Checkout</title><p>Billing stand-in: {PackOf(c.PackId).Name} ({PackOf(c.PackId).Price}). No payment can be made here.</p>", "text/html")
                    : Results.NotFound();
        });
        Auth(app, w, "POST", "/api/shop/confirm", (p, b) => Text(Confirm(w, p, S(b, "sessionId"))));
        Auth(app, w, "POST", "/api/shop/store", (p, b) =>
        {
            var store = S(b, "store");
            var receipt = store == "apple" ? S(b, "tx_id") : store == "google" ? S(b, "purchase_token") : throw new Refuse(400, "Unknown store");
            var k = PackOf(S(b, "id"));
            if (string.IsNullOrWhiteSpace(receipt)) throw new Refuse(400, "The receipt is missing");
            // A receipt is a checkout of its own: unpaid until a test marks it paid.
            TillOf(w).Sessions.TryAdd(receipt, new Checkout { Id = receipt, PlayerId = p.Id, PackId = k.Id });
            return Text(Confirm(w, p, receipt));
        });

        // ---- Speed-ups: owned boosters, gold, smart (exact) and auto use ----
        Auth(app, w, "POST", "/api/base/speedup", (p, b) =>
        {
            var kind = S(b, "kind");
            if (!Kinds.Contains(kind)) throw new Refuse(400, "Unknown job kind");
            var job = ApiBase.Jobs[kind](w, p) ?? throw new Refuse(409, "Nothing to speed up");
            var s = ApiWindows.X(w, p);
            var need = (int)Math.Ceiling((job.FinishAt - w.Now - w.Rules.FreeFinishSeconds * 1000.0) / 60000);
            if (need <= 0) throw new Refuse(409, "It can be finished for free");
            bool gold = S(b, "useGold") == "true", exact = S(b, "exact") == "true";
            var cap = D(b, "goldCap") ?? double.MaxValue;
            double price = 0, bought = 0;   // bought: minutes paid in gold, drawn from the gold time
            List<int> used;
            if (D(b, "minutes") is double m)
            {
                var size = (int)m;
                used = new() { size };
                if (gold) (price, bought) = (Prices.TryGetValue(size, out var x) ? x : throw new Refuse(400, "That size is not sold"), size);
                else if (s.Boosters.GetValueOrDefault(kind + ":" + size) < 1) throw new Refuse(409, "No speed-up of that size");
            }
            else
            {
                used = Cover(s.Boosters.Where(kv => kv.Key.StartsWith(kind + ":")).SelectMany(kv => Enumerable.Repeat(int.Parse(kv.Key.Split(':')[1]), kv.Value)).ToList(), need);
                if (gold) price = Cheapest((int)(bought = Math.Max(0, need - used.Sum())));   // auto or finish now: gold covers the rest
                else if (exact && used.Sum() < need) throw new Refuse(409, "Not enough speed-ups to finish");
                else if (used.Count == 0) throw new Refuse(409, "No speed-ups for this job");
            }
            if (price > cap) throw new Refuse(409, "The price has changed");
            if (price > p.Gold) throw new Refuse(409, "Not enough gold");
            if (w.GoldTimeNo(p, bought) is string no) throw new Refuse(409, no);
            p.Gold -= price;
            w.UseGold(p, bought);
            if (!(gold && D(b, "minutes") != null))
                foreach (var u in used) s.Boosters[kind + ":" + u]--;
            job.FinishAt = gold && D(b, "minutes") == null ? w.Now : Math.Max(w.Now, job.FinishAt - used.Sum() * 60_000L);
            w.Tick();
            return Text(job.FinishAt <= w.Now ? "Finished" : $"{used.Sum()} minutes cut");
        });
    }

    /// <summary>Owned sizes to use for `need` minutes: the largest that fit, then the smallest that covers the rest.</summary>
    static List<int> Cover(List<int> own, int need)
    {
        var used = new List<int>();
        foreach (var m in own.OrderByDescending(x => x).ToList())
            if (m <= need - used.Sum()) { used.Add(m); own.Remove(m); }
        var rest = need - used.Sum();
        if (rest > 0 && own.Where(x => x >= rest).DefaultIfEmpty().Min() is int c and > 0) used.Add(c);
        return used;
    }

    /// <summary>The least gold that buys at least `minutes` minutes from the sizes on sale.</summary>
    static double Cheapest(int minutes)
    {
        var best = new double[Math.Max(0, minutes) + 1];
        for (var n = 1; n < best.Length; n++)
            best[n] = Prices.Min(kv => kv.Value + best[Math.Max(0, n - kv.Key)]);
        return best[^1];
    }
}
