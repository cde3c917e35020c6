// Stands in for the game server: the HTTP calls of the start, login, galaxy and room screens, plus the route helpers every file uses.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GameServer;

/// <summary>An update offered to clients (--offer-update VERSION ZIPFILE).</summary>
public record Offer(string Version, string Zip, string Sha256, long Size);

public static class ApiCore
{
    // ---- Replies (null members are left out) and request readers ----
    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
    public static IResult Ok(object o) => Results.Text(JsonSerializer.Serialize(o, Json), "application/json");
    public static IResult Err(int status, string msg) => Results.Text(JsonSerializer.Serialize(new { error = msg }, Json), "application/json", statusCode: status);

    public static string S(JsonObject b, string k) => b?[k] is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : null;
    public static double? D(JsonObject b, string k) => double.TryParse(S(b, k), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    public static string Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : null;

    public static Dictionary<string, double> Res(IEnumerable<KeyValuePair<string, double>> r) => r.ToDictionary(kv => kv.Key, kv => Math.Floor(kv.Value));
    public static object Check(string refusal) => new { ok = refusal == null, reason = refusal ?? "" };
    public static object Text(string t) => new { text = t };

    /// <summary>Maps a call without sign-in: JSON body (or {}) plus route values, world locked and ticked; Refuse → 4xx.</summary>
    public static void Open(WebApplication app, World w, string method, string path, Func<JsonObject, HttpContext, object> act) =>
        app.MapMethods(path, new[] { method }, async (HttpContext c) =>
        {
            JsonObject body;
            try
            {
                var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
                body = (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject) ?? new JsonObject();
            }
            catch (JsonException) { return Err(400, "Bad JSON"); }
            foreach (var kv in c.Request.RouteValues) body[kv.Key] = kv.Value?.ToString();
            lock (w.Lock)
            {
                w.Tick();
                try { return Ok(act(body, c) ?? new { }); }
                catch (Refuse e) { return Err(e.Status, e.Message); }
            }
        });

    /// <summary>Same as Open, for a signed-in player (401 without a valid bearer token).</summary>
    public static void Auth(WebApplication app, World w, string method, string path, Func<Player, JsonObject, object> act) =>
        Open(app, w, method, path, (b, c) => act(w.ByToken(Bearer(c)) ?? throw new Refuse(401, "Not signed in"), b));

    public static Fleet Own(Player p, string id) => p.Fleets.FirstOrDefault(f => f.Id == id) ?? throw new Refuse(404, "Unknown ship");
    public static Room RoomOf(World w, string id) => w.Rooms.GetValueOrDefault(id ?? "") ?? throw new Refuse(404, "Unknown room");

    public static void Map(WebApplication app, World w, Offer offer = null)
    {
        // ---- Start: config, texts, models, update file ----
        Open(app, w, "GET", "/api/config", (b, c) => new
        {
            allowGuest = w.Rules.AllowGuest, nick = new { max = w.Rules.NickMax }, discordUrl = w.Rules.DiscordUrl,
            downloads = offer == null ? null : new[]
            {
                new { id = "windows", version = offer.Version, url = "/downloads/" + Path.GetFileName(offer.Zip), sha256 = offer.Sha256, size = offer.Size }
            }
        });
        app.MapGet("/downloads/{name}", (string name) =>
            offer != null && name == Path.GetFileName(offer.Zip) ? Results.File(offer.Zip, "application/zip") : Err(404, "No such file"));
        app.MapGet("/i18n/{file}", (string file) =>
        {
            var m = Regex.Match(file, @"^(common|game|views3d|shop|social)\.(pl|en|es|zh)\.js$");
            if (!m.Success) return Err(404, "No such catalog");
            var path = Path.Combine(ServerApp.DataDir, "i18n", m.Groups[1].Value + "." + m.Groups[2].Value + ".json");
            return Results.Text("I18N.register(" + (File.Exists(path) ? File.ReadAllText(path) : "{}") + ");\n", "application/javascript; charset=utf-8");
        });
        app.MapGet("/models/{**stem}", (string stem) =>
        {
            var path = Path.Combine(ServerApp.DataDir, "placeholder.gltf");
            return stem.EndsWith(".gltf") && File.Exists(path) ? Results.Text(File.ReadAllText(path), "model/gltf+json") : Err(404, "No such model");
        });

        // ---- Login ----
        Open(app, w, "POST", "/api/session", (b, c) =>
        {
            Player p;
            if (S(b, "guest") == "true")
                p = w.Rules.AllowGuest ? Create(w, b) : throw new Refuse(403, "Guest play is closed");
            else
            {
                var identity = Redeem(w, b);
                p = w.Players.Values.FirstOrDefault(q => q.Identities.Contains(identity)) ?? Create(w, b);
                p.Identities.Add(identity);
                p.Guest = false;
            }
            return SessionCard(p, w.Issue(p));
        });
        Open(app, w, "POST", "/api/session/resume", (b, c) =>
            SessionCard(w.ByToken(Bearer(c)) ?? throw new Refuse(401, "Session expired"), Bearer(c)));
        Auth(app, w, "POST", "/api/session/link", (p, b) =>
        {
            var identity = Redeem(w, b);
            if (w.Players.Values.Any(q => q != p && q.Identities.Contains(identity))) throw new Refuse(409, "That account belongs to another captain");
            p.Identities.Add(identity);
            p.Guest = false;
            return Text("Account linked");
        });
        Open(app, w, "POST", "/api/logout", (b, c) => { w.Tokens.Remove(Bearer(c) ?? ""); return null; });
        // The provider's page: the stand-in signs in at once as `user` (default "player") and
        // redirects back with a one-time code bound to the PKCE challenge.
        app.MapGet("/auth/{provider}/start", (string provider, string @return, string state, string challenge, string user) =>
        {
            if (string.IsNullOrEmpty(@return) || string.IsNullOrEmpty(state)) return Results.BadRequest("return and state are required");
            var back = @return + (@return.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(state);
            if (provider != "google" && provider != "apple") return Results.Redirect(back + "&error=unknown_provider");
            if (string.IsNullOrEmpty(challenge)) return Results.Redirect(back + "&error=invalid_request&message=PKCE%20challenge%20missing");
            var code = World.Random(16);
            lock (w.Lock) w.Codes[code] = (challenge, provider + ":" + (string.IsNullOrEmpty(user) ? "player" : user));
            return Results.Redirect(back + "&code=" + code);
        });
        Open(app, w, "POST", "/api/auth/app/token", (b, c) =>
        {
            if (!w.Codes.Remove(S(b, "code") ?? "", out var grant)) throw new Refuse(400, "Unknown or used sign-in code");
            var hash = SHA256.HashData(Encoding.ASCII.GetBytes(S(b, "verifier") ?? ""));
            if (Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_') != grant.Challenge)
                throw new Refuse(400, "PKCE verifier does not match");
            var credential = World.Random(24);
            w.Credentials[credential] = grant.Identity;
            return new { credential };
        });
        Auth(app, w, "GET", "/api/profile", (p, b) =>
        {
            var f = w.Seed.Factions[p.Faction];
            int levels = p.Base.Levels.Values.Sum();
            var o = (JsonObject)ApiWindows.Node(new
            {
                name = p.Name, avatar = p.Avatar, faction = p.Faction, factionName = f.Name, factionDesc = f.Desc, avatars = new[] { p.Avatar },
                account = new { guest = p.Guest, google = p.Identities.Any(i => i.StartsWith("google:")), apple = p.Identities.Any(i => i.StartsWith("apple:")) },
                nick = new { max = w.Rules.NickMax }, factionEra = new { num = p.Era, scale = 1 },
                factionChange = new { ok = false, reason = "Faction changes are closed", options = Array.Empty<object>() },
                vip = new { level = 0 }, createdAt = p.CreatedAt,
                stats = new
                {
                    place = w.Players.Values.Count(q => q.Base.Levels.Values.Sum() > levels) + 1, players = w.Players.Count, points = levels * 10,
                    baseLevel = w.Lv(p, "admiralicja"), ships = p.Fleets.Sum(x => x.Units.Count), buildingLevels = levels,
                    techLevels = p.Tech.Values.Sum(), moduleLevels = p.Fleets.Sum(x => x.Modules.Values.Sum()), visited = p.Visited.Count
                }
            });
            ApiWindows.ProfileParts(w, p, o);
            return o;
        });
        Open(app, w, "GET", "/api/units", (b, c) => w.Seed.Units.ToDictionary(kv => kv.Key, kv => new
        {
            name = kv.Value.Name, cls = kv.Value.Cls, hp = kv.Value.Hp, attack = kv.Value.Attack, shield = kv.Value.Shield, cargo = kv.Value.Cargo,
            speed = kv.Value.Speed, jumpRange = kv.Value.JumpRange, ability = new { id = kv.Value.Ability, name = kv.Value.AbilityName }
        }));

        // ---- Galaxy and rooms ----
        Auth(app, w, "GET", "/api/galaxy", (p, b) =>
        {
            var zone = w.Rooms.Values.Where(r => r.Zone > 0).ToList();
            double x0 = zone.Select(r => r.X).DefaultIfEmpty().Min() - 1500, y0 = zone.Select(r => r.Y).DefaultIfEmpty().Min() - 1500;
            return new
            {
                width = 48000, height = 48000,
                reserved = zone.Count == 0 ? null : new[]
                {
                    new
                    {
                        id = World.Zone, x = x0, y = y0, w = zone.Max(r => r.X) + 1500 - x0, h = zone.Max(r => r.Y) + 1500 - y0, rooms = zone.Count,
                        gatewayRoomId = w.Rooms.Values.FirstOrDefault(r => r.Zone == 0 && r.Links.Any(l => zone.Any(z => z.Id == l)))?.Id
                    }
                },
                rooms = w.Rooms.Values.Select(r =>
                {
                    var reg = w.Seed.Regions.GetValueOrDefault(r.Region ?? "") ?? new Region { Kind = "neutral", Name = "" };
                    return new
                    {
                        id = r.Id, name = r.Name, x = r.X, y = r.Y, known = w.Known(p, r), notable = r.Bosses.Count > 0, size = r.Size, type = r.Type,
                        era = r.Era, level = r.Level, bossLevel = r.Bosses.Select(x => x.Level).DefaultIfEmpty().Max(), resourceNodes = r.Nodes.Count,
                        bossCount = r.Bosses.Count, requiredRange = r.Range, dimensions = new { w = r.W, h = r.H }, links = r.Links,
                        resourceKinds = r.Nodes.Select(n => n.Kind).Distinct(), zone = r.Zone > 0 ? new { id = World.Zone, index = r.Zone } : null,
                        region = new { kind = reg.Kind, faction = reg.Faction, name = reg.Name }
                    };
                })
            };
        });
        Auth(app, w, "GET", "/api/rooms", (p, b) => w.Rooms.Values
            .Select(r => new
            {
                galaxyRoomId = r.Id, clients = w.Clients.GetValueOrDefault(r.Id),
                fleets = w.Players.Values.Sum(q => q.Fleets.Count(f => !f.Travelling && f.Location == r.Id)),
                bases = w.Players.Values.Count(q => q.Base.RoomId == r.Id)
            })
            .Where(x => x.clients + x.fleets + x.bases > 0));
        Auth(app, w, "GET", "/api/rooms/{id}", (p, b) =>
        {
            var r = RoomOf(w, S(b, "id"));
            var known = w.Known(p, r);
            return new
            {
                canView = known, galaxy = new { name = r.Name, era = r.Era, dimensions = new { w = r.W, h = r.H } },
                content = !known ? null : new
                {
                    width = r.W, height = r.H,
                    nodes = r.Nodes.Select(n => new { id = n.Id, kind = n.Kind, x = n.X, y = n.Y, amount = Math.Floor(n.Amount) }),
                    bosses = r.Bosses.Select(x => new { id = x.Id, x = x.X, y = x.Y, level = x.Level, slot = x.Slot, flyer = x.Flyer })
                }
            };
        });

        // ---- Fleets ----
        Auth(app, w, "POST", "/api/fleet/travel", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId"));
            var r = RoomOf(w, S(b, "target"));
            if (f.Travelling) throw new Refuse(409, "The ship is already under way");
            if (f.Wreck) throw new Refuse(409, "A wreck cannot sail");
            if (w.AtHome(p, f) && f.Dock < 0) throw new Refuse(409, "The ship is laid up in the hangar");
            if (p.Base.Repair?.Id == f.Id) throw new Refuse(409, "The ship is under repair");
            if (f.Location == r.Id) throw new Refuse(409, "The ship is already there");
            if (r.Zone > 0) throw new Refuse(409, "Only the flyer reaches the skyreach");
            if (w.JumpRange(f) < r.Range) throw new Refuse(409, $"Out of jump range (needs {r.Range})");
            w.Depart(p, f, w.Route(f.Location, r.Id) ?? throw new Refuse(409, "No route there"), false);
            return Text("Under way to " + r.Name);
        });
        Auth(app, w, "POST", "/api/fleet/abort", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId"));
            if (!f.Travelling) throw new Refuse(409, "The ship is not under way");
            if (f.Path.Count < 2) throw new Refuse(409, "The ship is already turning back");
            // Back to where it set out, taking as long as it has sailed so far.
            var spent = Math.Max(1000, w.Now - f.DepartAt);
            w.Depart(p, f, new List<string> { f.Path[0] }, f.Path[0] == p.Base.RoomId);
            f.ArriveAt = f.DepartAt + spent;
            return Text("Turning back to " + w.Rooms[f.TravelTo].Name);
        });
        Auth(app, w, "POST", "/api/fleet/order", (p, b) =>
        {
            var f = Own(p, S(b, "fleetId"));
            if ((S(b, "type") ?? S(b, "order")) != "return") throw new Refuse(400, "Unknown order");
            if (f.Travelling) throw new Refuse(409, "The ship is under way; abort the voyage instead");
            if (!w.AtHome(p, f))
            {
                w.Depart(p, f, w.Route(f.Location, p.Base.RoomId) ?? throw new Refuse(409, "No route home"), true);
                return Text("Heading home");
            }
            f.Docked = true; f.State = "docked"; (f.X, f.Y) = (p.Base.X, p.Base.Y);
            return Text("Docked at the base");
        });

        // ---- Flyer ----
        Auth(app, w, "GET", "/api/flyer", (p, b) => FlyerCard(w, p));
        Auth(app, w, "POST", "/api/flyer/fly", (p, b) =>
        {
            var fl = p.Flyer;
            var r = RoomOf(w, S(b, "roomId"));
            if (!fl.Unlocked) throw new Refuse(409, "The flyer is not built yet");
            if (FlyerGate(w, p) is string no) throw new Refuse(409, no);
            if (fl.Attack != null) throw new Refuse(409, "The flyer is attacking");
            if (fl.Location == null && fl.Dock < 0) throw new Refuse(409, "The flyer is laid up in the hangar");
            if (r.Zone == 0) throw new Refuse(409, "The flyer flies only in the skyreach");
            if (r.Zone > fl.Tier) throw new Refuse(409, $"Out of the flyer's range (needs tier {r.Zone})");
            if (fl.Location == r.Id) throw new Refuse(409, "The flyer is already there");
            fl.Location = r.Id;
            p.Visited.Add(r.Id);
            return Text("The flyer is over " + r.Name);
        });
        Auth(app, w, "POST", "/api/flyer/return", (p, b) =>
        {
            if (p.Flyer.Location == null) throw new Refuse(409, "The flyer is at home");
            if (p.Flyer.Attack != null) throw new Refuse(409, "Cancel the attack first");
            p.Flyer.Location = null;
            return new { text = "The flyer is back in its dock", flyer = FlyerCard(w, p) };
        });
        Auth(app, w, "POST", "/api/flyer/upgrade", (p, b) =>
        {
            var fl = p.Flyer;
            var need = w.Seed.Flyer.ModulesPerTier - fl.Modules.GetValueOrDefault(fl.Tier);
            if (!fl.Unlocked) throw new Refuse(409, "The flyer is not built yet");
            if (fl.Tier >= w.Seed.Flyer.MaxTier) throw new Refuse(409, "Highest tier reached");
            if (fl.Attack != null) throw new Refuse(409, "The flyer is attacking");
            if (need > 0) throw new Refuse(409, $"{need} more modules needed");
            fl.Tier++;
            return new { text = "Flyer raised to tier " + fl.Tier, tier = fl.Tier };
        });
        Auth(app, w, "POST", "/api/flyer/cancel", (p, b) =>
        {
            if (p.Flyer.Attack == null) throw new Refuse(409, "No attack to cancel");
            p.Flyer.Attack = null;
            p.Flyer.Tickets++;
            return new { text = "Attack cancelled; ticket returned", flyer = FlyerCard(w, p) };
        });

        // ---- Bookmarks ----
        Auth(app, w, "GET", "/api/bookmarks", (p, b) => Marks(w, p));
        Auth(app, w, "POST", "/api/bookmarks", (p, b) =>
        {
            var r = RoomOf(w, S(b, "roomId"));
            var note = (S(b, "note") ?? "").Trim();
            var m = p.Marks.FirstOrDefault(x => x.RoomId == r.Id);
            if (note.Length > w.Rules.NoteMax) throw new Refuse(400, $"A note holds at most {w.Rules.NoteMax} characters");
            if (m == null && p.Marks.Count >= w.Rules.MarksMax) throw new Refuse(409, "Bookmarks are full");
            if (m == null) p.Marks.Add(m = new Mark { RoomId = r.Id });
            m.Note = note;
            return Marks(w, p);
        });
        Auth(app, w, "POST", "/api/bookmarks/remove", (p, b) =>
        {
            p.Marks.RemoveAll(x => x.RoomId == S(b, "roomId"));
            return Marks(w, p);
        });
    }

    static Player Create(World w, JsonObject b)
    {
        var name = Regex.Replace((S(b, "name") ?? "").Trim(), @"\s+", " ");
        if (name.Length < 3 || name.Length > w.Rules.NickMax) throw new Refuse(400, $"The nick needs 3 to {w.Rules.NickMax} characters");
        if (!Regex.IsMatch(name, @"^[\p{L}\p{N} ._-]+$")) throw new Refuse(400, "The nick may hold letters, digits, space, dot, _ and -");
        if (!w.Seed.Factions.ContainsKey(S(b, "faction") ?? "")) throw new Refuse(400, "Unknown faction");
        return w.NewPlayer(name, S(b, "faction"));
    }

    static string Redeem(World w, JsonObject b) =>
        w.Credentials.Remove(S(b, "appleToken") ?? S(b, "telegramToken") ?? "", out var identity) ? identity : throw new Refuse(401, "Sign-in expired; try again");

    static object SessionCard(Player p, string token) => new { token, playerId = p.Id, galaxyRoomId = p.Base.RoomId, name = p.Name };

    public static string FlyerGate(World w, Player p) => w.Lv(p, "rafineria") < 1 ? "Build a refinery first" : null;

    public static object FlyerCard(World w, Player p)
    {
        var fl = p.Flyer;
        var power = w.FlyerPower(p);
        var a = fl.Attack;
        return new
        {
            unlocked = fl.Unlocked, shards = fl.Shards, fragments = fl.Fragments, shardsNeed = w.Seed.Flyer.ShardsNeed,
            partsReady = fl.Shards >= w.Seed.Flyer.ShardsNeed, buildFinishAt = p.Base.Yard.FirstOrDefault(j => j.Id == World.FlyerId)?.FinishAt ?? 0,
            power, tier = fl.Tier, maxTier = w.Seed.Flyer.MaxTier, modulesPerTier = w.Seed.Flyer.ModulesPerTier, modules = fl.Modules,
            stats = new { wins = fl.Wins, losses = fl.Losses }, gate = Check(FlyerGate(w, p)),
            attack = a == null ? null : new { bossId = a.BossId, roomId = a.RoomId, startsAt = a.StartsAt, slot = a.Slot },
            location = fl.Location, dock = fl.Dock, docked = fl.Unlocked && fl.Location == null,
            rooms = w.Rooms.Values.Where(r => r.Zone > 0).OrderBy(r => r.Zone).Select(r => new
            {
                id = r.Id, name = r.Name, index = r.Zone, reachable = fl.Unlocked && r.Zone <= fl.Tier,
                bosses = r.Bosses.Where(x => x.Flyer).Select(x => new
                {
                    id = x.Id, name = x.Name, slot = x.Slot, power = x.Power, chance = Math.Round(power / (power + x.Power), 3),
                    attackBy = w.Players.Values.Where(q => q.Flyer.Attack?.BossId == x.Id).Select(q => new { name = q.Name, startsAt = q.Flyer.Attack.StartsAt }).FirstOrDefault()
                })
            }),
            tickets = new
            {
                have = fl.Tickets, holdMax = 10, freeMax = 3, nextFreeInMs = fl.NextTicketAt > 0 ? fl.NextTicketAt - w.Now : 0, freeEveryMs = 86_400_000,
                hostileToday = fl.HostileDay == w.Today ? fl.HostileToday : 0, hostilePerDay = w.Rules.HostilePerDay
            },
            refinery = new
            {
                level = w.Lv(p, "rafineria"), lootMs = w.LootMs(p), queue = fl.Loot.Skip(fl.LootAt > 0 ? 1 : 0).Select(x => new { room = x.Room, slot = x.Slot }),
                lootJob = fl.LootAt > 0 ? new { finishAt = fl.LootAt, room = fl.Loot[0].Room, slot = fl.Loot[0].Slot } : null
            },
            loot = new { shardsBase = w.Seed.Flyer.LootShards, resourcePerRoom = w.Seed.Flyer.LootMetal },
            research = new { power = Math.Round(w.TechMul(p, "flyer") - 1, 3), lootRefine = Math.Round(1 / w.TechMul(p, "flyer"), 3), lines = ApiBase.Bonuses(w, p, "flyer") },
            crew = ApiWindows.FlyerCrew(w, p)
        };
    }

    static object Marks(World w, Player p) => new
    {
        bookmarks = p.Marks.Select(m => w.Rooms[m.RoomId]).Select(r => new
        {
            roomId = r.Id, name = r.Name, note = p.Marks.First(m => m.RoomId == r.Id).Note ?? "", x = r.X, y = r.Y,
            region = w.Seed.Regions.GetValueOrDefault(r.Region ?? "")?.Name
        }),
        max = w.Rules.MarksMax, noteMax = w.Rules.NoteMax
    };
}
