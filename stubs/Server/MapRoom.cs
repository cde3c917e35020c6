// Stands in for the game server: the live room `map_room` (a seat over HTTP, then one JSON WebSocket per client: state, tick, orders).
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using static GameServer.ApiCore;

namespace GameServer;

/// <summary>
/// One plain state per galaxy room with clients, built from the world; a 150 ms tick sails, mines and fights, orders
/// change it at once, and every change sends the whole state to each socket. Wire: see stubs/Colyseus/Client.cs.
/// </summary>
public class MapRoom
{
    const double Reach = 60, SpeedScale = 15;
    const long RaidMs = 300_000, RaidLockMs = 10_000, FlyerMs = 60_000, RespawnMs = 60_000;
    static readonly JsonSerializerOptions Wire = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    class Client { public string PlayerId; public WebSocket Socket; public readonly Channel<string> Out = Channel.CreateUnbounded<string>(); }
    class Live { public Room Room; public readonly List<Client> Clients = new(); public HashSet<string> Seen; public string Last, Frame; public long Tick; }
    // A fleet's order in the room: where it sails and what it does there.
    class Nav { public Fleet F; public string Room, Kind, Id; public double Tx, Ty; } // kind: node hostile fleet base boss home, null = plain move
    class Member { public string PlayerId, FleetId; public double Power; public bool Starred; }
    class Raid { public string Room, LeaderId; public long At; public readonly List<Member> Members = new(); }
    class Gun { public string Id, Who; public double Atk, Hp, Sh, Hp0, Sh0; public Fleet Fleet; public Unit Unit; public Hostile Hostile; public Boss Boss; }

    readonly World w;
    readonly Dictionary<string, (string Room, string PlayerId)> seats = new(); // session id → seat
    readonly Dictionary<string, Live> live = new();                             // galaxy room id → live room
    readonly Dictionary<string, Nav> navs = new();                              // fleet id → order
    readonly Dictionary<string, Raid> raids = new();                            // boss id → raid group
    readonly List<(Room Room, object Thing, long At)> dead = new();             // hostiles and bosses waiting to respawn
    long last;
    bool stopped;

    MapRoom(World w) { this.w = w; last = w.Now; }

    public static void Map(WebApplication app, World w)
    {
        var m = new MapRoom(w);
        var timer = new Timer(_ =>
        {
            try { m.Tick(); }
            catch (Exception e) { Console.Error.WriteLine("map_room tick: " + e); }
        }, null, 150, 150);
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            timer.Dispose();
            lock (w.Lock)
            {
                m.stopped = true;
                foreach (var c in m.live.Values.SelectMany(l => l.Clients)) c.Socket.Abort();
            }
        });
        app.MapPost("/matchmake/joinOrCreate/{name}", async (HttpContext c, string name) =>
        {
            JsonObject b;
            try { b = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return Err(400, "Bad JSON"); }
            lock (w.Lock)
            {
                try { return Ok(m.Seat(name, b)); }
                catch (Refuse e) { return Err(e.Status, e.Message); }
            }
        });
        app.Map("/{roomId}", (HttpContext c, string roomId) => m.Connect(c, roomId));
    }

    // ---- Seats and sockets ----
    object Seat(string name, JsonObject b)
    {
        if (name != "map_room") throw new Refuse(404, "No such room type");
        var r = w.Rooms.GetValueOrDefault(S(b, "galaxyRoomId") ?? "") ?? throw new Refuse(404, "Unknown room");
        var p = w.ByToken(S(b, "token"));
        var spectate = S(b, "spectate") == "true";
        if (p == null && !spectate) throw new Refuse(401, "Not signed in");
        if (p != null && !w.Known(p, r)) throw new Refuse(403, "That room is still hidden in fog");
        var session = World.Random(12);
        seats[session] = (r.Id, spectate ? null : p.Id);
        return new { roomId = r.Id, sessionId = session };
    }

    async Task Connect(HttpContext c, string roomId)
    {
        (string Room, string PlayerId) seat;
        lock (w.Lock)
            if (!c.WebSockets.IsWebSocketRequest || !seats.Remove(c.Request.Query["sessionId"].ToString(), out seat) || seat.Room != roomId)
            {
                c.Response.StatusCode = c.WebSockets.IsWebSocketRequest ? 403 : 404;
                return;
            }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var me = new Client { PlayerId = seat.PlayerId, Socket = ws };
        Live l;
        lock (w.Lock)
        {
            if (!live.TryGetValue(roomId, out l))
                live[roomId] = l = new Live { Room = w.Rooms[roomId], Seen = Here(w.Rooms[roomId]).Select(f => f.Id).ToHashSet() };
            l.Clients.Add(me);
            w.Clients[roomId] = l.Clients.Count;
            w.Tick();
            Publish(l, me);
        }
        var pump = Pump(me);
        var code = WebSocketCloseStatus.EndpointUnavailable;
        try { code = await Receive(me, l); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        lock (w.Lock)
        {
            l.Clients.Remove(me);
            if (l.Clients.Count > 0) w.Clients[roomId] = l.Clients.Count;
            else if (live.GetValueOrDefault(roomId) == l) { live.Remove(roomId); w.Clients.Remove(roomId); }
        }
        me.Out.Writer.TryComplete();
        await pump;
        // Answer the client's close.
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(code, null, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    }

    async Task<WebSocketCloseStatus> Receive(Client me, Live l)
    {
        var buf = new byte[16384];
        var data = new MemoryStream();
        while (true)
        {
            var r = await me.Socket.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return r.CloseStatus ?? WebSocketCloseStatus.NormalClosure;
            data.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            JsonObject msg = null;
            try { msg = JsonNode.Parse(Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length)) as JsonObject; }
            catch (JsonException) { }
            data.SetLength(0);
            if (msg == null) continue;
            lock (w.Lock)
            {
                if (stopped) continue;
                w.Tick();
                try { Order(me, l, S(msg, "type") ?? "", msg["message"] as JsonObject ?? new JsonObject()); }
                catch (Refuse e) { Send([me], "notice", new { text = e.Message }); }
                catch (Exception e) { Console.Error.WriteLine("map_room order: " + e); Send([me], "notice", new { text = "The order failed" }); }
                Publish(l);
            }
        }
    }

    static async Task Pump(Client c)
    {
        try
        {
            await foreach (var s in c.Out.Reader.ReadAllAsync())
                await c.Socket.SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    // Sends a {type, message} frame to these clients.
    static void Send(IEnumerable<Client> to, string type, object message)
    {
        var s = JsonSerializer.Serialize(new { type, message }, Wire);
        foreach (var c in to) c.Out.Writer.TryWrite(s);
    }

    IEnumerable<Client> Of(string playerId) => live.Values.SelectMany(l => l.Clients).Where(c => c.PlayerId == playerId).ToList();

    void Tell(string playerId, string text) => Send(Of(playerId), "notice", new { text });

    // Sends the state to everyone when it changed (tick counts the changes), else to the newcomer only.
    void Publish(Live l, Client fresh = null)
    {
        var s = State(l);
        var body = JsonSerializer.Serialize(s, Wire);
        if (body != l.Last)
        {
            l.Last = body;
            s["tick"] = ++l.Tick;
            l.Frame = JsonSerializer.Serialize(new { state = s }, Wire);
            foreach (var c in l.Clients) c.Out.Writer.TryWrite(l.Frame);
        }
        else fresh?.Out.Writer.TryWrite(l.Frame);
    }

    // ---- The state (field names of the client's schema classes; every field sent, nulls included) ----
    List<Fleet> Here(Room r) => w.Players.Values.SelectMany(p => p.Fleets).Where(f => !f.Travelling && f.Location == r.Id).ToList();

    static double R(double v) => Math.Round(v, 1);

    double Speed(Fleet f) => f.Units.Count == 0 ? 0
        : f.Units.Min(u => w.Seed.Units[u.DefId].Speed) * w.Mul(w.Players[f.OwnerId], f, "speed") * SpeedScale;

    double MineRate(Fleet f) => f.Units.Where(u => u.Hp > 0).Sum(u => Math.Max(0.5, w.Seed.Units[u.DefId].Mining));

    double Free(Fleet f) => w.CargoCap(f) - f.Cargo.Values.Sum();

    static double Reward(Boss b) => b.Level * 100;

    static int Level(Fleet f) => Math.Min(f.Tier * 10, 1 + (int)(f.Xp / 100));

    Dictionary<string, object> State(Live l)
    {
        var r = l.Room;
        var here = Here(r);
        var online = live.Values.SelectMany(x => x.Clients).Select(c => c.PlayerId).Where(x => x != null).ToHashSet();
        var who = here.Select(f => f.OwnerId)
            .Concat(w.Players.Values.Where(p => p.Base.RoomId == r.Id || p.Flyer.Unlocked && p.Flyer.Location == r.Id).Select(p => p.Id))
            .Concat(l.Clients.Select(c => c.PlayerId).Where(x => x != null)).Distinct();
        return new Dictionary<string, object>
        {
            ["tick"] = 0, ["era"] = r.Era, ["worldW"] = r.W, ["worldH"] = r.H, ["galaxyRoomId"] = r.Id,
            ["players"] = who.Select(id => w.Players[id]).ToDictionary(p => p.Id, p =>
            {
                var o = new Dictionary<string, object> { ["id"] = p.Id, ["name"] = p.Name, ["faction"] = p.Faction, ["homeRoomId"] = p.Base.RoomId };
                foreach (var k in World.ResKeys) o[k] = Math.Floor(p.Res.GetValueOrDefault(k));
                o["storageCap"] = w.StorageCap(p);
                o["connected"] = online.Contains(p.Id);
                return o;
            }),
            ["fleets"] = here.ToDictionary(f => f.Id, FleetState),
            ["nodes"] = r.Nodes.ToDictionary(n => n.Id, n => new { id = n.Id, kind = n.Kind, x = n.X, y = n.Y, amount = Math.Floor(n.Amount) }),
            ["bosses"] = r.Bosses.ToDictionary(b => b.Id, BossState),
            ["hostiles"] = r.Hostiles.ToDictionary(h => h.Id, h => new
            {
                id = h.Id, defId = h.DefId, x = h.X, y = h.Y, tx = h.X, ty = h.Y, level = h.Level,
                hp = R(h.Hp), maxHp = h.MaxHp, shield = R(h.Shield), maxShield = h.MaxShield
            }),
            ["bases"] = w.Players.Values.Where(p => p.Base.RoomId == r.Id).ToDictionary(p => p.Base.Id, p => new
            {
                id = p.Base.Id, ownerId = p.Id, ownerName = p.Name, x = p.Base.X, y = p.Base.Y, level = w.Lv(p, "admiralicja"),
                queue = p.Base.Yard.Select(j => new { defId = j.Id, finishAt = j.FinishAt }),
                shieldUntil = p.Base.ShieldUntil, repairFinishAt = p.Base.Repair?.FinishAt ?? 0, ownerLook = 0
            }),
            ["flyers"] = w.Players.Values.Where(p => p.Flyer.Unlocked && p.Flyer.Location == r.Id).Select((p, i) =>
            {
                var a = p.Flyer.Attack;
                var boss = r.Bosses.FirstOrDefault(b => b.Id == a?.BossId);
                return new
                {
                    id = "flyer-" + p.Id, ownerId = p.Id, ownerName = p.Name, tier = p.Flyer.Tier,
                    x = boss != null ? boss.X - 90 : r.W * 0.15, y = boss?.Y ?? r.H * (0.3 + 0.1 * (i % 5)),
                    attackBossId = a?.BossId, attackAt = a?.StartsAt ?? 0, ownerLook = 0
                };
            }).ToDictionary(x => x.id)
        };
    }

    static string Is(Nav n, string kind) => n?.Kind == kind ? n.Id : null;

    object FleetState(Fleet f)
    {
        var p = w.Players[f.OwnerId];
        var n = navs.GetValueOrDefault(f.Id);
        var level = Level(f);
        return new
        {
            id = f.Id, ownerId = f.OwnerId, x = R(f.X), y = R(f.Y), tx = R(n?.Tx ?? f.X), ty = R(n?.Ty ?? f.Y), speed = R(Speed(f)),
            jumpRange = w.JumpRange(f), state = f.State, miningNodeId = Is(n, "node"), attackTargetId = Is(n, "fleet"), attackBaseId = Is(n, "base"),
            attackBossId = Is(n, "boss"), attackHostileId = Is(n, "hostile"),
            units = f.Units.Select(u => new
            {
                uid = u.Uid, defId = u.DefId, hp = R(u.Hp), maxHp = u.MaxHp, shield = R(u.Shield), maxShield = u.MaxShield,
                level, xp = Math.Floor(f.Xp), tier = f.Tier, modules = f.Modules
            }),
            power = w.Power(p, f), cargo = f.Cargo.ToDictionary(kv => kv.Key, kv => R(kv.Value)), cargoCap = w.CargoCap(f),
            mineRate = MineRate(f), mineRates = new Dictionary<string, double>(), returning = f.Returning, travelTo = f.TravelTo,
            arriveAt = 0, docked = f.Docked
        };
    }

    object BossState(Boss b)
    {
        var raid = raids.GetValueOrDefault(b.Id);
        var flyer = w.Players.Values.FirstOrDefault(p => p.Flyer.Attack?.BossId == b.Id);
        var leader = raid != null ? w.Players.GetValueOrDefault(raid.LeaderId) : flyer;
        return new
        {
            id = b.Id, x = b.X, y = b.Y, level = b.Level, hp = R(b.Hp), maxHp = b.MaxHp, shield = R(b.Shield), maxShield = b.MaxShield,
            raidAt = raid?.At ?? flyer?.Flyer.Attack.StartsAt ?? 0, raidAllianceId = leader == null ? null : ApiSocial.AllianceOf(w, leader)?.Id, raidFailed = false,
            raidLeaderId = leader?.Id, raidLeaderName = leader?.Name,
            raidMembers = (raid?.Members ?? new List<Member>())
                .Select(m => new { playerId = m.PlayerId, name = w.Players[m.PlayerId].Name, fleetId = m.FleetId, power = m.Power, starred = m.Starred }),
            reward = b.Flyer ? 0 : Reward(b), rewardKind = b.Flyer ? null : "metal", flyer = b.Flyer, slot = b.Slot, power = b.Power,
            eraRaid = b.EraRaid, raidPool = R(b.RaidPool), raidPoolMax = b.RaidPoolMax, live = (string)null
        };
    }

    // ---- Orders ----
    void Order(Client me, Live l, string type, JsonObject m)
    {
        if (type == "ping") { Send([me], "pong", null); return; }
        var p = w.Players.GetValueOrDefault(me.PlayerId ?? "") ?? throw new Refuse(403, "Spectators cannot give orders");
        var r = l.Room;
        var now = w.Now;
        var fl = p.Flyer;
        switch (type)
        {
            case "flyerAttack":
                var sky = r.Bosses.FirstOrDefault(b => b.Id == S(m, "bossId") && b.Flyer) ?? throw new Refuse(404, "Unknown sky boss");
                if (!fl.Unlocked) throw new Refuse(409, "The flyer is not built yet");
                if (FlyerGate(w, p) is string no) throw new Refuse(409, no);
                if (fl.Location != r.Id) throw new Refuse(409, "The flyer is not over this room");
                if (r.Zone > fl.Tier) throw new Refuse(409, $"Out of the flyer's range (needs tier {r.Zone})");
                if (fl.Attack != null) throw new Refuse(409, "The flyer is already attacking");
                if (w.Players.Values.Any(q => q.Flyer.Attack?.BossId == sky.Id)) throw new Refuse(409, "Another flyer is attacking that boss");
                if (fl.Tickets < 1) throw new Refuse(409, "No attack tickets left");
                fl.Tickets--;
                fl.Attack = new FlyerAttack { BossId = sky.Id, RoomId = r.Id, StartsAt = now + FlyerMs, Slot = sky.Slot };
                return;
            case "flyerCancel":
                if (fl.Attack == null) throw new Refuse(409, "No attack to cancel");
                if (fl.Attack.StartsAt <= now) throw new Refuse(409, "The battle has begun");
                fl.Attack = null;
                fl.Tickets++;
                return;
            case "bossRaidStar":
                var group = raids.GetValueOrDefault(S(m, "bossId") ?? "") ?? throw new Refuse(404, "No raid group there");
                if (group.LeaderId != p.Id) throw new Refuse(403, "Only the raid leader gives stars");
                var star = group.Members.FirstOrDefault(x => x.PlayerId == S(m, "playerId")) ?? throw new Refuse(404, "Not in the raid group");
                star.Starred = S(m, "starred") == "true";
                return;
        }
        var f = p.Fleets.FirstOrDefault(x => x.Id == S(m, "fleetId")) ?? throw new Refuse(404, "That is not your ship");
        if (f.Travelling || f.Location != r.Id) throw new Refuse(409, "The ship is not in this room");
        if (f.Wreck) throw new Refuse(409, "A wreck cannot take orders");
        if (p.Base.Repair?.Id == f.Id) throw new Refuse(409, "The ship is under repair");
        if (f.Docked && f.Dock < 0 && type != "return") throw new Refuse(409, "The ship is laid up in the hangar");
        var id = S(m, "id");
        switch (type)
        {
            case "move":
                var x = D(m, "x") ?? throw new Refuse(400, "Where to?");
                var y = D(m, "y") ?? throw new Refuse(400, "Where to?");
                Go(f, r, "moving", null, null, Math.Clamp(x, 0, r.W), Math.Clamp(y, 0, r.H));
                break;
            case "mine":
                var node = r.Nodes.FirstOrDefault(n => n.Id == id) ?? throw new Refuse(404, "Unknown resource node");
                if (node.Amount < 1) throw new Refuse(409, "The node is exhausted");
                if (Free(f) < 1) throw new Refuse(409, "The hold is full");
                Go(f, r, "moving", "node", node.Id, node.X, node.Y);
                break;
            case "attack":
                var t = Here(r).FirstOrDefault(g => g.Id == id) ?? throw new Refuse(404, "Unknown target");
                if (t.OwnerId == p.Id) throw new Refuse(409, "That is your own ship");
                if (t.Docked) throw new Refuse(409, "That ship lies safe in its dock");
                if (t.Wreck) throw new Refuse(409, "That ship is already a wreck");
                Go(f, r, "attacking", "fleet", t.Id, t.X, t.Y);
                break;
            case "attackBase":
                var owner = w.Players.Values.FirstOrDefault(q => q.Base.Id == id && q.Base.RoomId == r.Id) ?? throw new Refuse(404, "Unknown base");
                if (owner == p) throw new Refuse(409, "That is your own base");
                if (owner.Base.ShieldUntil > now) throw new Refuse(409, "The base is under a shield");
                Go(f, r, "attacking", "base", id, owner.Base.X, owner.Base.Y);
                break;
            case "attackHostile":
                var h = r.Hostiles.FirstOrDefault(g => g.Id == id) ?? throw new Refuse(404, "Unknown target");
                Go(f, r, "attacking", "hostile", h.Id, h.X, h.Y);
                break;
            case "attackBoss":
                JoinRaid(p, f, r, id);
                break;
            case "joinBattle":
                if (r.Hostiles.Any(g => g.Id == id)) goto case "attackHostile";
                if (r.Bosses.Any(b => b.Id == id)) goto case "attackBoss";
                var mate = Here(r).FirstOrDefault(g => g.Id == id) ?? throw new Refuse(404, "Unknown battle");
                var fight = navs.GetValueOrDefault(mate.Id) is { Kind: "hostile" or "boss" or "fleet" } n ? n
                    : navs.Values.FirstOrDefault(n => n.Kind == "fleet" && n.Id == mate.Id) is { } foe ? new Nav { Kind = "fleet", Id = foe.F.Id }
                    : throw new Refuse(409, "That ship is not fighting");
                id = fight.Id;
                if (fight.Kind == "hostile") goto case "attackHostile";
                if (fight.Kind == "boss") goto case "attackBoss";
                goto case "attack";
            case "return":
                if (f.Location == p.Base.RoomId)
                {
                    if (f.Docked) throw new Refuse(409, "The ship is already in its dock");
                    Go(f, r, "returning", "home", null, p.Base.X, p.Base.Y);
                    f.Returning = true;
                }
                else
                {
                    var route = w.Route(f.Location, p.Base.RoomId) ?? throw new Refuse(409, "No route home");
                    navs.Remove(f.Id);
                    w.Depart(p, f, route, true);
                    Send([me], "notice", new { text = "Heading home" });
                }
                break;
            default:
                throw new Refuse(400, "Unknown order: " + type);
        }
    }

    void Go(Fleet f, Room r, string state, string kind, string id, double x, double y)
    {
        (f.Docked, f.Returning, f.State) = (false, false, state);
        navs[f.Id] = new Nav { F = f, Room = r.Id, Kind = kind, Id = id, Tx = x, Ty = y };
    }

    void Stop(Nav n)
    {
        navs.Remove(n.F.Id);
        if (!n.F.Docked && !n.F.Wreck && !n.F.Travelling) (n.F.State, n.F.Returning) = ("idle", false);
    }

    void JoinRaid(Player p, Fleet f, Room r, string id)
    {
        var boss = r.Bosses.FirstOrDefault(b => b.Id == id && !b.Flyer) ?? throw new Refuse(404, "Unknown boss");
        if (!raids.TryGetValue(id, out var raid)) raids[id] = raid = new Raid { Room = r.Id, LeaderId = p.Id, At = w.Now + RaidMs };
        else if (raid.At - w.Now < RaidLockMs) throw new Refuse(409, "The raid group is locked");
        var mine = raid.Members.FirstOrDefault(x => x.PlayerId == p.Id);
        if (mine == null)
        {
            if (raid.Members.Count >= 10) throw new Refuse(409, "The raid group is full");
            raid.Members.Add(mine = new Member { PlayerId = p.Id });
        }
        else if (mine.FleetId != f.Id && navs.GetValueOrDefault(mine.FleetId) is { Kind: "boss" } old && old.Id == id) Stop(old);
        (mine.FleetId, mine.Power) = (f.Id, w.Power(p, f));
        Go(f, r, "raiding", "boss", id, boss.X, boss.Y);
    }

    // ---- The tick ----
    void Tick()
    {
        lock (w.Lock)
        {
            var now = w.Now;
            var dt = Math.Max(0, now - last) / 1000.0;
            last = now;
            if (stopped || live.Count == 0) return;
            w.Tick();
            foreach (var kv in navs.Where(kv => kv.Value.F.Travelling || kv.Value.F.Docked || kv.Value.F.Wreck || kv.Value.F.Location != kv.Value.Room).ToList())
                navs.Remove(kv.Key);
            foreach (var d in dead.Where(d => d.At <= now).ToList())
            {
                dead.Remove(d);
                if (d.Thing is Hostile h) { (h.Hp, h.Shield) = (h.MaxHp, h.MaxShield); d.Room.Hostiles.Add(h); }
                if (d.Thing is Boss b) { (b.Hp, b.Shield) = (b.MaxHp, b.MaxShield); d.Room.Bosses.Add(b); }
            }
            foreach (var p in w.Players.Values)
                foreach (var f in p.Fleets.Where(f => f.Docked && f.Cargo.Count > 0 && w.AtHome(p, f))) Unload(p, f);
            foreach (var l in live.Values.ToList())
            {
                Step(l, dt, now);
                Publish(l);
            }
        }
    }

    void Step(Live l, double dt, long now)
    {
        var r = l.Room;
        var here = Here(r);
        foreach (var f in here.Where(f => !l.Seen.Contains(f.Id) && f.ArriveAt > now - 5000 && f.ArriveAt <= now))
            Send(l.Clients.Where(c => c.PlayerId == f.OwnerId), "travel", new { fleetId = f.Id });
        l.Seen = here.Select(f => f.Id).ToHashSet();
        foreach (var n in navs.Values.Where(n => n.Room == r.Id).ToList())
            if (navs.GetValueOrDefault(n.F.Id) == n) Steer(l, n, dt);
        foreach (var (id, raid) in raids.Where(kv => kv.Value.Room == r.Id && kv.Value.At <= now).ToList()) BossFight(l, id, raid);
        foreach (var p in w.Players.Values.Where(p => p.Flyer.Attack is { } a && a.RoomId == r.Id && a.StartsAt <= now).ToList()) FlyerFight(l, p);
    }

    // Sails a fleet toward its order's target and acts there.
    void Steer(Live l, Nav n, double dt)
    {
        var (f, r) = (n.F, l.Room);
        object it = n.Kind switch
        {
            "node" => r.Nodes.FirstOrDefault(x => x.Id == n.Id && x.Amount > 0),
            "hostile" => r.Hostiles.FirstOrDefault(x => x.Id == n.Id),
            "fleet" => Here(r).FirstOrDefault(x => x.Id == n.Id && !x.Docked && !x.Wreck),
            "base" => w.Players.Values.FirstOrDefault(q => q.Base.Id == n.Id && q.Base.RoomId == r.Id),
            "boss" => r.Bosses.FirstOrDefault(x => x.Id == n.Id),
            _ => n
        };
        if (it == null)
        {
            Stop(n);
            Tell(f.OwnerId, n.Kind == "node" ? "The node is exhausted" : "The target is gone");
            return;
        }
        (n.Tx, n.Ty) = it switch
        {
            Node x => (x.X, x.Y), Hostile x => (x.X, x.Y), Fleet x => (x.X, x.Y), Player x => (x.Base.X, x.Base.Y), Boss x => (x.X, x.Y),
            _ => (n.Tx, n.Ty)
        };
        var reach = it is Nav ? 0 : Reach;
        double dx = n.Tx - f.X, dy = n.Ty - f.Y, d = Math.Sqrt(dx * dx + dy * dy), step = Math.Min(Math.Max(0, d - reach), Speed(f) * dt);
        if (d > 0) { f.X += dx / d * step; f.Y += dy / d * step; }
        if (d - step > reach + 0.5) return;
        if (it is Boss) { f.State = "raiding"; return; }
        Stop(n);
        switch (it)
        {
            case Node x: Mine(n, x, dt); break;
            case Hostile x: Battle(l, Guns(f), new() { HostileGun(x) }, 5, "hostile"); break;
            case Fleet x: Battle(l, Guns(f), Guns(x), 5, "pvp"); break;
            case Player x: RaidBase(l, f, x); break;
            default:
                if (n.Kind != "home") break;
                var p = w.Players[f.OwnerId];
                (f.Docked, f.State, f.X, f.Y) = (true, "docked", p.Base.X, p.Base.Y);
                Unload(p, f);
                break;
        }
    }

    void Mine(Nav n, Node node, double dt)
    {
        var f = n.F;
        var got = Math.Min(Math.Min(MineRate(f) * dt, node.Amount), Math.Max(0, Free(f)));
        node.Amount -= got;
        f.Cargo[node.Kind] = f.Cargo.GetValueOrDefault(node.Kind) + got;
        if (Free(f) > 1e-6 && node.Amount > 0)
        {
            (navs[f.Id], f.State) = (n, "mining");
            return;
        }
        Tell(f.OwnerId, Free(f) <= 1e-6 ? "The hold is full" : "The node is exhausted");
    }

    void Unload(Player p, Fleet f)
    {
        foreach (var (k, v) in f.Cargo)
        {
            var have = p.Res.GetValueOrDefault(k);
            p.Res[k] = Math.Max(have, Math.Min(have + v, w.StorageCap(p)));
            ApiWindows.Mined(w, p, k, v);
        }
        f.Cargo.Clear();
    }

    void RaidBase(Live l, Fleet f, Player owner)
    {
        var b = owner.Base;
        if (b.ShieldUntil > w.Now) { Tell(f.OwnerId, "The base is under a shield"); return; }
        // One volley at the undefended base, then the loot.
        var (mine, theirs) = (Guns(f), new List<Gun> { new() { Id = b.Id, Who = owner.Id, Hp = 1e9 } });
        var (msg, log) = Fight(mine, theirs, 1);
        msg["winner"] = 0;
        Send(l.Clients, "combat", msg);
        var loot = new Dictionary<string, double>();
        foreach (var k in new[] { "wood", "stone" })
        {
            loot[k] = Math.Floor(Math.Min(owner.Res.GetValueOrDefault(k) * 0.1, Free(f) / 2));
            owner.Res[k] = owner.Res.GetValueOrDefault(k) - loot[k];
            f.Cargo[k] = f.Cargo.GetValueOrDefault(k) + loot[k];
        }
        Report(l, msg, log, "raid", mine, theirs, loot, owner.Id);
        b.ShieldUntil = w.Now + 600_000;
        Tell(f.OwnerId, $"Raided the base of {owner.Name}: {loot["wood"]} wood, {loot["stone"]} stone");
        Tell(owner.Id, $"{w.Players[f.OwnerId].Name} raided your base");
    }

    void BossFight(Live l, string id, Raid raid)
    {
        raids.Remove(id);
        var r = l.Room;
        var boss = r.Bosses.FirstOrDefault(b => b.Id == id);
        foreach (var n in navs.Values.Where(n => n.Kind == "boss" && n.Id == id).ToList()) Stop(n);
        if (boss == null) return;
        var fleets = raid.Members.Select(m => Here(r).FirstOrDefault(f => f.Id == m.FleetId))
            .Where(f => f != null && !f.Wreck && Math.Sqrt((f.X - boss.X) * (f.X - boss.X) + (f.Y - boss.Y) * (f.Y - boss.Y)) <= Reach + 1).ToList();
        if (fleets.Count == 0) { Send(l.Clients, "notice", new { text = "The raid broke up: no ship reached the boss" }); return; }
        var before = boss.Hp + boss.Shield;
        var won = Battle(l, fleets.SelectMany(Guns).ToList(), new() { BossGun(boss) }, 8, "boss") == 0;
        // An era raid's pool fills with the damage its raids deal.
        if (boss.EraRaid != null) boss.RaidPool = Math.Min(boss.RaidPoolMax, boss.RaidPool + before - boss.Hp - boss.Shield);
        if (!won) return;
        var share = Reward(boss) / fleets.Count;
        foreach (var f in fleets.Where(f => !f.Wreck)) f.Cargo["metal"] = f.Cargo.GetValueOrDefault("metal") + Math.Floor(Math.Min(share, Math.Max(0, Free(f))));
    }

    void FlyerFight(Live l, Player p)
    {
        var a = p.Flyer.Attack;
        p.Flyer.Attack = null;
        var boss = l.Room.Bosses.FirstOrDefault(b => b.Id == a.BossId);
        if (boss == null) return;
        double power = w.FlyerPower(p), chance = power / (power + Math.Max(1, boss.Power));
        var win = Random.Shared.NextDouble() < chance;
        if (win) { p.Flyer.Wins++; p.Flyer.Fragments += 10 * Math.Max(1, boss.Slot); }
        else p.Flyer.Losses++;
        Send(l.Clients, "flyerBattle", new
        {
            bossId = boss.Id, slot = boss.Slot, playerId = p.Id, win, name = p.Name, chance = Math.Round(chance, 3), shipPower = power, bossPower = boss.Power
        });
    }

    // ---- Combat: rounds of one shot per living unit and side, shields first ----
    List<Gun> Guns(Fleet f)
    {
        var p = w.Players[f.OwnerId];
        return f.Units.Where(u => u.Hp > 0).Select(u => new Gun
        {
            Id = u.Uid, Who = p.Id, Atk = w.Seed.Units[u.DefId].Attack * w.Mul(p, f, "attack"), Hp = u.Hp, Sh = u.Shield, Fleet = f, Unit = u
        }).ToList();
    }

    Gun HostileGun(Hostile h) => new()
    {
        Id = h.Id, Who = "hostile", Atk = (w.Seed.Units.GetValueOrDefault(h.DefId ?? "")?.Attack ?? 20) * (1 + 0.25 * (h.Level - 1)),
        Hp = h.Hp, Sh = h.Shield, Hostile = h
    };

    static Gun BossGun(Boss b) => new() { Id = b.Id, Who = "boss", Atk = Math.Max(20, b.Power / 4), Hp = b.Hp, Sh = b.Shield, Boss = b };

    // Returns the combat message and the report's log: [round, from, to, hull, shield, killed], units numbered over a then b.
    (Dictionary<string, object> Msg, List<object[]> Log) Fight(List<Gun> a, List<Gun> b, int most)
    {
        var (shots, log, all) = (new List<object>(), new List<object[]>(), a.Concat(b).ToList());
        foreach (var g in all) (g.Hp0, g.Sh0) = (g.Hp, g.Sh);
        var per = all.Select(g => g.Who).Where(w.Players.ContainsKey).Distinct()
            .ToDictionary(x => x, _ => new Dictionary<string, double> { ["damageDealt"] = 0, ["kills"] = 0, ["losses"] = 0 });
        var round = 0;
        while (round < most && a.Any(g => g.Hp > 0) && b.Any(g => g.Hp > 0))
        {
            round++;
            foreach (var (from, to) in new[] { (a, b), (b, a) })
                foreach (var g in from.Where(g => g.Hp > 0 && g.Atk > 0).ToList())
                {
                    var alive = to.Where(t => t.Hp > 0).ToList();
                    if (alive.Count == 0) break;
                    var t = alive[Random.Shared.Next(alive.Count)];
                    var dmg = Math.Round(g.Atk * (0.8 + 0.4 * Random.Shared.NextDouble()));
                    var soak = Math.Min(t.Sh, dmg);
                    t.Sh -= soak;
                    t.Hp = Math.Max(0, t.Hp - (dmg - soak));
                    var killed = t.Hp <= 0;
                    if (per.TryGetValue(g.Who, out var mine)) { mine["damageDealt"] += dmg; if (killed) mine["kills"]++; }
                    if (killed && per.TryGetValue(t.Who, out var theirs)) theirs["losses"]++;
                    if (g.Fleet != null) g.Fleet.Xp += dmg / 10;
                    shots.Add(new { round, attacker = g.Id, target = t.Id, damage = dmg - soak, killed });
                    log.Add(new object[] { round, all.IndexOf(g), all.IndexOf(t), dmg - soak, soak, killed });
                }
        }
        foreach (var g in all)
        {
            if (g.Unit != null) (g.Unit.Hp, g.Unit.Shield) = (g.Hp, g.Sh);
            if (g.Hostile != null) (g.Hostile.Hp, g.Hostile.Shield) = (g.Hp, g.Sh);
            if (g.Boss != null) (g.Boss.Hp, g.Boss.Shield) = (g.Hp, g.Sh);
        }
        var sides = new[] { a, b }.Select(s => s.Select(g => g.Who).Distinct().ToList()).ToList();
        return (new Dictionary<string, object>
        {
            ["winner"] = !b.Any(g => g.Hp > 0) ? 0 : !a.Any(g => g.Hp > 0) ? 1 : -1, ["sides"] = sides,
            ["names"] = sides.SelectMany(s => s).Where(w.Players.ContainsKey).Distinct().ToDictionary(x => x, x => w.Players[x].Name),
            ["perPlayer"] = per, ["rounds"] = Math.Max(1, round), ["shots"] = shots
        }, log);
    }

    // Sends the combat, then a kill for each side member brought to 0; returns the winner index (-1 = draw).
    int Battle(Live l, List<Gun> a, List<Gun> b, int most, string kind)
    {
        var (msg, log) = Fight(a, b, most);
        Send(l.Clients, "combat", msg);
        Deaths(l, a.Concat(b));
        Report(l, msg, log, kind, a, b);
        return (int)msg["winner"];
    }

    // Every player in the fight gets a report of it (GET /api/reports/{id}'s shape) and the room's `report` message with his unread count.
    void Report(Live l, Dictionary<string, object> msg, List<object[]> log, string kind, List<Gun> a, List<Gun> b,
        Dictionary<string, double> loot = null, string @base = null)
    {
        var all = a.Concat(b).ToList();
        var units = all.Select(g => new
        {
            defId = g.Unit?.DefId ?? g.Hostile?.DefId ?? (g.Boss != null ? "boss" : "base"),
            level = g.Fleet != null ? Level(g.Fleet) : g.Boss?.Level ?? g.Hostile?.Level ?? 1,
            hp0 = R(g.Hp0), hp1 = g.Hp > 0 ? R(g.Hp) : (double?)null, maxHp = g.Unit?.MaxHp ?? g.Hostile?.MaxHp ?? g.Boss?.MaxHp ?? g.Hp0,
            sh0 = R(g.Sh0), sh1 = R(g.Sh), maxSh = g.Unit?.MaxShield ?? g.Hostile?.MaxShield ?? g.Boss?.MaxShield ?? 0
        });
        var sides = new[] { a, b }.Select(s => s.GroupBy(g => g.Who).Select(g =>
        {
            var q = w.Players.GetValueOrDefault(g.Key);
            var shots = log.Where(x => all[(int)x[1]].Who == g.Key).ToList();
            return new
            {
                id = g.Key, kind = q != null ? "player" : g.First().Boss != null ? "boss" : "hostile",
                name = q?.Name ?? g.First().Boss?.Name ?? g.First().Hostile?.DefId, tag = q == null ? null : ApiSocial.AllianceOf(w, q)?.Tag,
                level = g.First().Boss?.Level ?? g.First().Hostile?.Level ?? 0,
                hull = shots.Sum(x => (double)x[3]), shields = shots.Sum(x => (double)x[4]), kills = shots.Count(x => (bool)x[5]), losses = g.Count(x => x.Hp <= 0),
                ships = g.GroupBy(x => (object)x.Fleet ?? x.Hostile ?? (object)x.Boss).Where(x => x.Key != null)
                    .Select(x => new { units = x.Select(y => all.IndexOf(y)), wreck = x.Key is Fleet f && f.Wreck })
            };
        }).ToList()).ToList();
        var mvp = sides.SelectMany(s => s).Where(x => x.kind == "player").MaxBy(x => x.hull + x.shields)?.id;
        for (int i = 0; i < 2; i++)
            foreach (var me in sides[i].Where(x => x.kind == "player"))
                Send(Of(me.id), "report", new { unread = ApiWindows.AddReport(w, w.Players[me.id], new
                {
                    kind, side = i, winner = msg["winner"], rounds = msg["rounds"], roomName = l.Room.Name, room = l.Room.Id, mvp, @base,
                    sides, units, loot, reward = new { xp = R((me.hull + me.shields) / 10) }, log
                }) });
    }

    void Deaths(Live l, IEnumerable<Gun> guns)
    {
        var r = l.Room;
        foreach (var g in guns.Where(g => g.Hp <= 0))
        {
            if (g.Hostile != null && r.Hostiles.Remove(g.Hostile))
            {
                dead.Add((r, g.Hostile, w.Now + RespawnMs));
                Send(l.Clients, "kill", new { kind = "hostile", id = g.Hostile.Id, x = g.Hostile.X, y = g.Hostile.Y });
            }
            if (g.Boss != null && r.Bosses.Remove(g.Boss))
            {
                raids.Remove(g.Boss.Id);
                dead.Add((r, g.Boss, w.Now + RespawnMs * 5));
                Send(l.Clients, "kill", new { kind = "boss", id = g.Boss.Id, x = g.Boss.X, y = g.Boss.Y });
            }
        }
        // A sunk fleet is towed home as a wreck, its hold lost.
        foreach (var f in guns.Select(g => g.Fleet).Where(f => f != null && f.Wreck).Distinct().ToList())
        {
            Send(l.Clients, "kill", new { kind = "fleet", id = f.Id, x = f.X, y = f.Y });
            var p = w.Players[f.OwnerId];
            navs.Remove(f.Id);
            foreach (var raid in raids.Values) raid.Members.RemoveAll(m => m.FleetId == f.Id);
            f.Cargo.Clear();
            (f.Location, f.Docked, f.State, f.Returning, f.X, f.Y) = (p.Base.RoomId, true, "docked", false, p.Base.X, p.Base.Y);
            Send(Of(p.Id), "fleetLost", new { fleetId = f.Id });
        }
    }
}
