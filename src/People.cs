/*
 * Populates building plots with small walking figures, animates them, and reports who was clicked
 * or greeted. Build creates the component and lays out a walkway graph: a ring of nodes around
 * each plot, plus bridge links between hex-neighbouring plots. SetLevels must follow it, since it
 * spawns or removes figures per plot from a player card. Update then moves each figure node to
 * node through walk, idle, work and greet states. Positions are kept with X mirrored, so every
 * conversion to local or world space negates X.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json.Linq;

namespace KeelToOrbit
{
    /// Mieszkańcy: figurki chodzące po bryłach, z kartą gracza i otwartymi budowami.
    public class People : MonoBehaviour
    {
        /// <summary>
        /// Street-level ground height, used outside the terrace and when no admiralicja plot
        /// exists.
        /// </summary>
        private const float T = 1.2f;
        /// <summary>
        /// Terrace height inside TerraceR of the admiralicja centre; GroundY ramps down to T over
        /// the next 1.4 units.
        /// </summary>
        private const float TerraceY = 2.1f;
        private const float TerraceR = 16.8f;

        private readonly List<Plot> plots = new List<Plot>();
        /// <summary>
        /// Walkway nodes for all plots in one list; Plot.Ring and the Adj/Bridge lists hold indices
        /// into it.
        /// </summary>
        private readonly List<Node> nodes = new List<Node>();
        private readonly List<Person> persons = new List<Person>();

        private static readonly string[] Names =
        {
            "James", "Arthur", "Walter", "Henry", "Albert", "Frank", "Helen", "Mary",
            "Sophia", "Jane", "Edward", "Charles", "Anna", "Stephen", "Wallace", "Harriet",
            "Oscar", "Lydia", "Roland", "Winifred"
        };

        // strój roboczy (overall) i kolor twarzy
        private class Look { public uint[] Coat; public uint Legs, Hat;
            /// <summary>
            /// Coat holds one or more coat colours; each figure picks one at random in Body.
            /// </summary>
            public Look(uint legs, uint hat, params uint[] coat) { Legs = legs; Hat = hat; Coat = coat; } }
        private static readonly uint[] Skin = { 0xF1C9A5, 0xE6B48A, 0xC68E63, 0x9C6A45 };

        /// Epoka I — stroje według budynku.
        private static readonly Dictionary<string, Look> Era1 = new Dictionary<string, Look>
        {
            ["admiralicja"] = new Look(0x141C2C, 0x10161F, 0x1C2A4A, 0x22335A),
            ["stocznia"] = new Look(0x2E2A28, 0x3A2F28, 0x5A4636, 0x6B4F3A, 0x4A4A52),
            ["dok"] = new Look(0x1C2A4A, 0x1C2A4A, 0xE8E2D2, 0xDAD4C4),
            ["magazyn"] = new Look(0x3A3028, 0x5A4A34, 0x6B5A3E, 0x7A6A4A),
            ["laboratorium"] = new Look(0x3A3A40, 0x2A2A30, 0xD8D4C8, 0xC8C4B8),
            ["kamieniolom"] = new Look(0x4A4038, 0x6A5A4A, 0x7A6A5A, 0x8A7A66),
            ["tartak"] = new Look(0x3A3028, 0x2A2420, 0x8A3A2A, 0x2F5A3A, 0x9A5A2A),
            ["akademia"] = new Look(0x141C2C, 0xE8E2D2, 0x1C2A4A, 0x2A3A5E),
            ["obrona"] = new Look(0x232C20, 0x2F3B2A, 0x2F3B2A, 0x3A4A34),
            ["park"] = new Look(0x3A3A40, 0xD8C8A8, 0x7A3A5A, 0x3A5A7A, 0xB08A4A, 0x5A6A3A),
            ["elektrownia"] = new Look(0x2A2A2A, 0x2A2A2A, 0x3A3A3A, 0x4A4040),
            ["rafineria"] = new Look(0x2A2620, 0x3A3228, 0x4A4A3A, 0x5A4A3A, 0x3A4048)
        };
        /// <summary>
        /// Used for kinds that have no entry in the era tables.
        /// </summary>
        private static readonly Look DefaultLook = new Look(0x2A2A34, 0x3A3A48, 0x5A5A6A);

        /// Epoka II — stroje według budynku.
        private static readonly Dictionary<string, Look> Era2 = new Dictionary<string, Look>
        {
            ["admiralicja"] = new Look(0x161C2A, 0xECE9E0, 0x1B2438, 0x24304A, 0x8F8062),
            ["stocznia"] = new Look(0x2A3446, 0xA8332C, 0x3D5270, 0x56603E, 0x5A4C3E),
            ["dok"] = new Look(0x2D3D5A, 0xF0EFE8, 0x6E8FB2, 0x6B7078, 0x6E8FB2),
            ["magazyn"] = new Look(0x4A4636, 0x5A5A40, 0x8A7A58, 0x6B6A4A),
            ["laboratorium"] = new Look(0x3A3A44, 0x2A2A30, 0xE6E4DC, 0xD8D6CC),
            ["kamieniolom"] = new Look(0x3A3A3A, 0xA8ADB2, 0x6A5A48, 0x5A5E62),
            ["tartak"] = new Look(0x2D3D5A, 0x3A3028, 0x8A2A22, 0x3A4A2A, 0x7A4A2A),
            ["akademia"] = new Look(0x141C2C, 0xF0EFE8, 0x1C2A4A, 0x22305A),
            ["obrona"] = new Look(0x3D4222, 0x4B5320, 0x4F5530, 0x5A5A3A),
            ["park"] = new Look(0x2A2A30, 0x3A3530, 0x7A2A3A, 0x2F4A6A, 0x8A7A5A, 0x4A5A3A),
            ["elektrownia"] = new Look(0x2A2E34, 0x2A2A2A, 0x3A4A5A, 0x4A4A44),
            ["rafineria"] = new Look(0x2A2E34, 0xC9A13A, 0x5E6A3E, 0x3D5270)
        };
        /// <summary>
        /// Kinds with their own role and line keys; any other kind, such as siedziba, uses the
        /// default keys.
        /// </summary>
        private static readonly HashSet<string> Trades = new HashSet<string>(Era1.Keys);
        /// <summary>
        /// Kinds whose crew size comes from the card level; other kinds use SceneryCount, or 2 if
        /// absent.
        /// </summary>
        private static readonly HashSet<string> LevelIds = new HashSet<string>
        {
            "admiralicja", "stocznia", "tartak", "kamieniolom", "magazyn",
            "laboratorium", "akademia", "rafineria", "siedziba"
        };
        private static readonly Dictionary<string, int> SceneryCount = new Dictionary<string, int>
        {
            ["obrona"] = 2, ["park"] = 4, ["elektrownia"] = 2, ["dok"] = 3
        };

        /// <summary>
        /// Plot currently under construction, or null; set only through SetConstruction.
        /// </summary>
        private Plot constructionPlot;
        /// <summary>
        /// Centre of the terrace in GroundY; if several plots are admiralicja, the last one in the
        /// input wins.
        /// </summary>
        private Plot adm;
        private int era;

        // Bryły powtarzalne ludzi — jedna siatka każda, wspólna cieniówka; kolor na obiekt.
        private Mesh cube, sphere, cap;

        /// <summary>
        /// Figure whose speech bubble is shown, and the seconds left before it hides.
        /// </summary>
        private Person bubblePerson;
        private float bubbleLeft;

        /// <summary>
        /// Q and R are hex grid coordinates used to find neighbours; X, Z and Radius place the
        /// walkway; Ring holds 12 node indices.
        /// </summary>
        private class Plot
        {
            public string Kind;
            public int Q, R;
            public float X, Z, Radius;
            public int[] Ring;
            public readonly List<Person> Crew = new List<Person>();
        }
        /// <summary>
        /// Adj always holds the two ring neighbours; Bridge holds nodes on neighbouring plots.
        /// </summary>
        private class Node
        {
            public float X, Z;
            public readonly List<int> Adj = new List<int>();
            public readonly List<int> Bridge = new List<int>();
        }
        /// <summary>
        /// From and To are node indices of the current leg. Yaw is in radians. Timer counts down
        /// non-walk states. Look is the idle turn rate.
        /// </summary>
        private class Person
        {
            public Plot Plot;
            public string Name;
            public string Role;
            public string[] Lines;
            public int From, To;
            public float X, Z, Y, Yaw, Speed, Phase, Timer, Look, Bob;
            public string State;
            public Transform Body, LegL, LegR, ArmL, ArmR, Head;
        }

        /// <summary>
        /// Graph runs before the component is returned, so plots exist before any SetLevels call.
        /// </summary>
        public static People Build(Transform parent, IEnumerable<(string kind, int q, int r, float x, float z, float radius)> linked, int era)
        {
            var go = new GameObject("Mieszkańcy");
            go.transform.SetParent(parent, false);
            var p = go.AddComponent<People>();
            p.era = era;
            p.Graph(linked);
            return p;
        }

        /// Chodnik to dwanaście węzłów okręgu; plac przyległy łączy go mostem.
        private void Graph(IEnumerable<(string kind, int q, int r, float x, float z, float radius)> linked)
        {
            foreach (var l in linked)
            {
                var p = new Plot { Kind = l.kind, Q = l.q, R = l.r, X = l.x, Z = l.z, Radius = l.radius, Ring = new int[12] };
                // rw is the distance of odd nodes, the side midpoints of a hexagon; rp = rw/0.866
                // puts even nodes on its corners. Example: radius 10 gives rw = 8.66 - 1.4 = 7.26
                // and rp ≈ 8.38.
                float rw = l.kind == "admiralicja" ? l.radius * 0.72f : l.radius * 0.866f - 1.4f;
                float rp = rw / 0.866f;
                for (int k = 0; k < 12; k++)
                {
                    float a = k * Mathf.PI / 6f, rr = k % 2 == 1 ? rw : rp;
                    p.Ring[k] = nodes.Count;
                    nodes.Add(new Node { X = l.x + Mathf.Cos(a) * rr, Z = l.z + Mathf.Sin(a) * rr });
                }
                // Linking k to k+1 (wrapping 11 to 0) gives every node exactly two Adj entries,
                // which Spawn's Random.Range(0, 2) relies on.
                for (int k = 0; k < 12; k++)
                {
                    int a = p.Ring[k], b = p.Ring[(k + 1) % 12];
                    nodes[a].Adj.Add(b); nodes[b].Adj.Add(a);
                }
                plots.Add(p);
                if (l.kind == "admiralicja") adm = p;
            }
            var nb = new[] { (1, 0), (1, -1), (0, -1), (-1, 0), (-1, 1), (0, 1) };  // kierunek Q,R → sąsiad
            for (int i = 0; i < plots.Count; i++) for (int j = i + 1; j < plots.Count; j++)
            {
                var p = plots[i]; var q = plots[j];
                // Only plots whose coordinate difference is one of the six neighbour offsets get a
                // bridge.
                if (!nb.Contains((q.Q - p.Q, q.R - p.R))) continue;
                // Rounds the direction from p to q to the nearest 30° node slot and wraps it into
                // 0..11. The bridge then ends at the opposite slot k+6 on q; for q straight along
                // +X, k = 0 links to q.Ring[6].
                int k = ((Mathf.RoundToInt(Mathf.Atan2(q.Z - p.Z, q.X - p.X) / (Mathf.PI / 6)) % 12) + 12) % 12;
                int a = p.Ring[k], b = q.Ring[(k + 6) % 12];
                nodes[a].Bridge.Add(b); nodes[b].Bridge.Add(a);
            }
        }

        /// <summary>
        /// Uniform random element; throws on an empty list.
        /// </summary>
        private static T Pick<T>(IReadOnlyList<T> list) { return list[Random.Range(0, list.Count)]; }

        /// Stopień tarasu pod punktem — dom stoi wyżej, ulica niżej.
        private float GroundY(float x, float z)
        {
            if (adm == null) return T;
            float d = Mathf.Sqrt((x - adm.X) * (x - adm.X) + (z - adm.Z) * (z - adm.Z));
            // Example: at distance 17.5, t = 0.7/1.4 = 0.5, giving Y = 2.1 - 0.9 × 0.5 = 1.65.
            float t = Mathf.Clamp01((d - TerraceR) / 1.4f);
            return TerraceY - (TerraceY - T) * t;
        }

        /// Liczba mieszkańców budynku: raz na dwa levele przybywa jeden
        private const int Max = 64;
        private const float Scale = 0.55f;
        public void SetLevels(JObject card)
        {
            foreach (var plot in plots)
            {
                // Missing building or level counts as level 1.
                int n = LevelIds.Contains(plot.Kind)
                    ? (int?)card["buildings"]?[plot.Kind]?["level"] ?? 1
                    : SceneryCount.TryGetValue(plot.Kind, out var s) ? s : 2;
                // Level n maps to min(6, 1 + ceil(n/2)): level 1 gives 2, level 4 gives 3, level
                // 10 is capped at 6, and level 0 gives 0. The global Max cap can leave plots later
                // in the list short. Removal takes the newest crew member first, so repeated calls
                // converge on the target.
                int target = LevelIds.Contains(plot.Kind)
                    ? (n < 1 ? 0 : Mathf.Min(6, 1 + Mathf.CeilToInt(n / 2f))) : n;
                while (plot.Crew.Count < target && persons.Count < Max) Spawn(plot);
                while (plot.Crew.Count > target) Despawn(plot.Crew[plot.Crew.Count - 1]);
            }
        }

        private void Spawn(Plot plot)
        {
            string trade = Trades.Contains(plot.Kind) ? plot.Kind : "default";
            // Era 2 falls back to the era 1 look, then to DefaultLook, when the kind is missing.
            var look = era >= 2 && Era2.TryGetValue(plot.Kind, out var l2) ? l2
                : Era1.TryGetValue(plot.Kind, out var l1) ? l1 : DefaultLook;
            // Starts on a random ring node, heading to one of its two ring neighbours, at a speed
            // of 1.5–2.4 units per second.
            int start = Pick(plot.Ring);
            var p = new Person
            {
                Plot = plot, Name = Pick(Names),
                Role = "views3d.people.role." + trade,
                Lines = Enumerable.Range(1, trade == "default" ? 2 : 3).Select(i => "views3d.people.line." + trade + "." + i).ToArray(),
                From = start, To = nodes[start].Adj[Random.Range(0, 2)],
                X = nodes[start].X, Z = nodes[start].Z,
                Y = GroundY(nodes[start].X, nodes[start].Z),
                Speed = 1.5f + Random.value * 0.9f, Phase = Random.value * 6.28f, State = "walk"
            };
            // Builds and poses the figure's transforms; Update and Pose dereference them, so this
            // must happen before the person can be animated.
            Body(p, look);
            persons.Add(p); plot.Crew.Add(p);
            // Budowa trwa — nowy mieszkaniec od razu bierze się do pracy.
            if (plot == constructionPlot) { p.State = "work"; p.Timer = 3 + Random.value * 4; }
        }

        private void Despawn(Person p)
        {
            // Destroying the root Body also removes all its joints and meshes.
            persons.Remove(p); p.Plot.Crew.Remove(p);
            if (bubblePerson == p) HideBubble();
            Destroy(p.Body.gameObject);
        }

        /// Budynek w budowie: załoga wraca z dróg, depcze po placu.
        public void SetConstruction(string kind)
        {
            // An unknown kind behaves like null and clears construction.
            var plot = kind == null ? null : plots.FirstOrDefault(p => p.Kind == kind);
            // Repeating the same plot is a no-op, so current work timers are not reset.
            if (plot == constructionPlot) return;
            constructionPlot = plot;
            if (plot != null)
            {
                // Greeting figures finish their greeting first. When switching to another plot,
                // the old plot's workers keep working until their timers run out.
                foreach (var p in plot.Crew) if (p.State != "greet") { p.State = "work"; p.Timer = 3 + Random.value * 4; }
            }
            else foreach (var p in persons) if (p.State == "work") p.State = "walk";
        }

        /// Następny węzeł: czasem most do sąsiada, zwykle dalej po chodniku, bez zawracania.
        private int NextNode(Person p)
        {
            var n = nodes[p.To];
            // fwd excludes the node just left, so ring walkers keep going one way round. After a
            // bridge crossing, From is not in the new node's Adj, so both directions are open.
            var fwd = n.Adj.Where(k => k != p.From).ToList();
            // When a bridge exists, there is a 35% chance of crossing to a neighbouring plot.
            if (n.Bridge.Count > 0 && Random.value < 0.35f) return Pick(n.Bridge);
            return fwd.Count > 0 ? Pick(fwd) : p.From;
        }

        private void Greet(Person p, bool withBubble)
        {
            // The bubble lasts 3.6 s in Bubble, slightly longer than the 3.4 s greeting.
            p.State = "greet"; p.Timer = withBubble ? 3.4f : 2.2f;
            if (!withBubble) return;
            string key = constructionPlot != null && p.Plot == constructionPlot
                ? "views3d.people.build." + Random.Range(1, 5)
                : Random.value < 0.3f ? "views3d.people.hello." + Random.Range(1, 5)
                : Pick(p.Lines);
            BubbleTitle = p.Name + " · " + Tr.T(p.Role);
            BubbleText = Tr.T(key);
            bubblePerson = p; bubbleLeft = 3.6f;
        }
        private void HideBubble() { bubblePerson = null; BubbleTitle = BubbleText = null; }
        public string BubbleTitle { get; private set; }
        public string BubbleText { get; private set; }

        /// Załoga budynku macha na powitanie.
        public void Wave(string kind)
        {
            var plot = plots.FirstOrDefault(p => p.Kind == kind);
            // Waves without a bubble and skips anyone already greeting, so their timers are not
            // restarted.
            if (plot != null) foreach (var p in plot.Crew) if (p.State != "greet") Greet(p, false);
        }

        /// Klik w ludzika — obłoczek w świecie nad nim.
        public bool Pick(Camera cam, Vector2 screen)
        {
            // The closest figure to the click wins, provided the click falls inside its pick
            // radius.
            Person hit = null; float best = float.MaxValue;
            foreach (var p in persons)
            {
                // 0.66 above the feet is about torso height once the 0.55 body scale is applied.
                var world = transform.TransformPoint(new Vector3(-p.X, p.Y + 0.66f, p.Z));
                var s = cam.WorldToScreenPoint(world);
                // Points behind the camera project with z <= 0 and are skipped.
                if (s.z <= 0) continue;
                // The pick radius is the on-screen length of one world unit at the figure's depth,
                // so distant figures are harder to hit.
                float r = Vector2.Distance(s, cam.WorldToScreenPoint(world + cam.transform.right));
                float d = Vector2.Distance(screen, s);
                if (d < r && d < best) { hit = p; best = d; }
            }
            if (hit == null) return false;
            Greet(hit, true);
            return true;
        }

        /// Mieszkaniec budynku najbliższy podanemu punktowi (względem świata); bez załogi — ktokolwiek.
        private Person Nearest(string kind, Vector3 near)
        {
            // Positions store X negated, so the squared distance uses x.X + local.x. The result is
            // null only when there are no persons at all.
            var local = transform.InverseTransformPoint(near);
            var list = persons.Where(x => x.Plot.Kind == kind).ToList();
            var pool = list.Count > 0 ? list : persons;
            return pool.OrderBy(x => (x.X + local.x) * (x.X + local.x) + (x.Z - local.z) * (x.Z - local.z)).FirstOrDefault();
        }

        /// Najbliższy kamerze mieszkaniec budynku wita gościa; zwraca jego pozycję w świecie.
        public Vector3? GreetNearest(string kind, Vector3 camera)
        {
            var p = Nearest(kind, camera);
            if (p == null) return null;
            Greet(p, true);
            return transform.TransformPoint(new Vector3(-p.X, p.Y, p.Z));
        }

        public string Summary()
        {
            // Example output: "stocznia 3 (walk 2, work 1)"; plots without crew are left out.
            return string.Join("; ", plots.Where(p => p.Crew.Count > 0).Select(p =>
                p.Kind + " " + p.Crew.Count + " (" + string.Join(", ", p.Crew.GroupBy(x => x.State).Select(g => g.Key + " " + g.Count())) + ")"));
        }

        public bool Bubble(out Vector3 world, out float alpha)
        {
            world = default;
            if (bubblePerson == null) { alpha = 0; return false; }
            // 1.51 above the feet places the bubble just over the hat.
            world = transform.TransformPoint(new Vector3(-bubblePerson.X, bubblePerson.Y + 0.3f + 1.21f, bubblePerson.Z));
            // Fades over the last 0.5 s: with 0.25 s left, alpha is 0.5.
            alpha = Mathf.Clamp01(bubbleLeft / 0.5f);
            return true;
        }

        private void Update()
        {
            // The bubble countdown runs before the animation check, so bubbles still expire when
            // the method returns early.
            if (bubblePerson != null && (bubbleLeft -= Time.deltaTime) <= 0) HideBubble();
            if (!Gfx.Anim) return;
            // Capping dt at 0.1 s limits how far a figure moves or turns after a long frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float t = Gfx.Time;
            var cam = Camera.main;
            // The camera in local space lets greeters turn to face it; without a main camera they
            // face the local origin.
            Vector3 camL = cam != null ? transform.InverseTransformPoint(cam.transform.position) : Vector3.zero;

            for (int i = 0; i < persons.Count; i++)
            {
                var p = persons[i];
                bool building = constructionPlot != null && p.Plot == constructionPlot;
                float legA = 0, armA = 0, armX = 0, armZ = 0, wantYaw = p.Yaw, bob = 0;

                if (p.State == "walk")
                {
                    var nxt = nodes[p.To];
                    float dx = nxt.X - p.X, dz = nxt.Z - p.Z, d = Mathf.Sqrt(dx * dx + dz * dz);
                    float step = p.Speed * dt;
                    // Arriving snaps exactly onto the node; the next node is chosen while From is
                    // still the node left behind, which NextNode relies on to avoid turning back.
                    if (d <= step) { p.X = nxt.X; p.Z = nxt.Z; var next = NextNode(p); p.From = p.To; p.To = next;
                        // On arrival, a figure stops with a 60% chance on the construction plot
                        // (work for 3–7 s) or 22% elsewhere (idle for 1.2–3.7 s, turning at up to
                        // ±0.8 rad/s).
                        if (Random.value < (building ? 0.6f : 0.22f)) { p.State = building ? "work" : "idle"; p.Timer = building ? 3 + Random.value * 4 : 1.2f + Random.value * 2.5f; p.Look = (Random.value - 0.5f) * 1.6f; }
                    }
                    else { p.X += dx / d * step; p.Z += dz / d * step; wantYaw = Mathf.Atan2(dx, dz); }
                    // Phase advances only while walking, and drives the leg and arm swing in Pose.
                    p.Phase += dt * p.Speed * 4.4f;
                    legA = 0.55f; armA = 0.42f; bob = Mathf.Abs(Mathf.Sin(p.Phase)) * 0.05f;
                }
                else
                {
                    p.Timer -= dt;
                    // -camL.x matches the mirrored X. The raised arm wiggles around 2.5 rad, and
                    // work uses the index i to offset each figure's hammering.
                    if (p.State == "greet") { wantYaw = Mathf.Atan2(-camL.x - p.X, camL.z - p.Z); armX = 2.5f + Mathf.Sin(t * 11) * 0.3f; }
                    else if (p.State == "work") { armX = -1.1f + Mathf.Sin(t * 8 + i) * 0.8f; armZ = 0.2f; bob = Mathf.Max(0, Mathf.Sin(t * 8 + i)) * 0.03f; }
                    else wantYaw = p.Yaw + p.Look * dt;
                    // To is still the node the walker was heading for when it stopped.
                    if (p.Timer <= 0) p.State = "walk";
                }

                // skręt zawsze najkrótszą drogą (bez przeskoku 350°)
                float da = wantYaw - p.Yaw; da = Mathf.Atan2(Mathf.Sin(da), Mathf.Cos(da));
                // Eases toward wantYaw; clamping the factor at 1 prevents overshoot on slow
                // frames.
                p.Yaw += da * Mathf.Min(1, dt * 8);
                // Height is recomputed every frame, so figures follow the terrace ramp while
                // walking.
                p.Y = GroundY(p.X, p.Z);
                p.Bob = bob;
                Pose(p, legA, armA, armX, armZ);
            }
        }

        /// Obrót przegubu: rx wokół osi X, rz wokół osi Z (odwrócony).
        private static Quaternion Rot(float rx, float rz) { return Quaternion.Euler(rx * Mathf.Rad2Deg, 0, -rz * Mathf.Rad2Deg); }

        private static void Pose(Person p, float legAmp, float armAmp, float armX, float armZ)
        {
            // X and yaw are both negated so the mirrored positions and headings stay consistent.
            p.Body.SetLocalPositionAndRotation(new Vector3(-p.X, p.Y + p.Bob, p.Z),
                Quaternion.Euler(0, -p.Yaw * Mathf.Rad2Deg, 0));
            float s = Mathf.Sin(p.Phase);
            // Legs swing in opposite phase; with legAmp 0 when stopped, they hang straight.
            p.LegL.localRotation = Rot(s * legAmp, 0);
            p.LegR.localRotation = Rot(-s * legAmp, 0);
            p.ArmL.localRotation = Rot(-s * armAmp, -0.08f);
            // The right arm swings while walking; in other states it holds the greet or work pose
            // from Update.
            p.ArmR.localRotation = p.State == "walk" ? Rot(s * armAmp, 0.08f) : Rot(armX, armZ);
            p.Head.localRotation = Rot(p.State == "greet" ? -0.15f : 0, 0);
        }

        // ─── człowieczek: tors i głowa jako bryły, ręce i nogi jako zgięte segmenty ───

        private void Body(Person p, Look look)
        {
            // Built-in meshes are shared and never destroyed here; the cap mesh is built once per
            // component and freed in OnDestroy.
            if (cube == null) cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            if (sphere == null) sphere = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
            if (cap == null) cap = Frustum(0.24f, 0.33f, 0.20f, 12);
            uint coat = Pick(look.Coat);
            p.Body = new GameObject(p.Name).transform;
            p.Body.SetParent(transform, false);
            // The figure is about 2.16 units tall before scaling, so about 1.19 in the parent.
            p.Body.localScale = Vector3.one * Scale;
            // Pivots sit at the hips (0.8) and shoulders (1.48), and each block hangs half its
            // length below its pivot, so rotations swing limbs from the joint.
            p.LegL = Joint(p.Body, new Vector3(0.13f, 0.8f, 0), cube, new Vector3(0, -0.4f, 0), new Vector3(0.22f, 0.8f, 0.24f), look.Legs);
            p.LegR = Joint(p.Body, new Vector3(-0.13f, 0.8f, 0), cube, new Vector3(0, -0.4f, 0), new Vector3(0.22f, 0.8f, 0.24f), look.Legs);
            p.ArmL = Joint(p.Body, new Vector3(0.36f, 1.48f, 0), cube, new Vector3(0, -0.35f, 0), new Vector3(0.16f, 0.7f, 0.16f), coat);
            p.ArmR = Joint(p.Body, new Vector3(-0.36f, 1.48f, 0), cube, new Vector3(0, -0.35f, 0), new Vector3(0.16f, 0.7f, 0.16f), coat);
            // The torso spans 0.8 to 1.52, meeting the tops of the legs.
            Joint(p.Body, new Vector3(0, 1.16f, 0), cube, Vector3.zero, new Vector3(0.56f, 0.72f, 0.34f), coat, 0.1f);  // tułów
            // The head is centred at 1.8 with radius 0.26, so its top at 2.06 is where the cap
            // sits.
            p.Head = Joint(p.Body, new Vector3(0, 1.8f, 0), sphere, Vector3.zero, Vector3.one * 0.52f, Pick(Skin), 0.3f);
            Joint(p.Body, new Vector3(0, 2.06f, 0), cap, Vector3.zero, new Vector3(0.66f, 0.2f, 0.66f), look.Hat, 0.1f);
            // Places the figure before its first Update; the figure would otherwise sit at the
            // parent origin.
            Pose(p, 0, 0, 0, 0);
        }

        /// <summary>
        /// Returns the pivot, not the mesh object, so callers rotate about the point at.
        /// </summary>
        private Transform Joint(Transform body, Vector3 at, Mesh mesh, Vector3 offset, Vector3 size, uint color, float smoothness = 0.1f)
        {
            var j = new GameObject("Staw").transform;
            j.SetParent(body, false);
            j.localPosition = at;
            var go = new GameObject("Bryła");
            go.transform.SetParent(j, false);
            go.transform.localPosition = offset;
            var mb = mesh.bounds.size;
            // Dividing by the mesh bounds gives the exact requested size: the built-in cube has
            // unit bounds, and the cap's bounds are 0.66 × 0.2 × 0.66, so both end up scaled by
            // size alone or 1.
            go.transform.localScale = new Vector3(size.x / Mathf.Max(mb.x, 1e-4f), size.y / Mathf.Max(mb.y, 1e-4f), size.z / Mathf.Max(mb.z, 1e-4f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat(color, smoothness);
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = false;
            return j;
        }

        /// <summary>
        /// Materials are shared by every figure with the same colour and smoothness, and destroyed
        /// in OnDestroy.
        /// </summary>
        private readonly Dictionary<(uint, float), Material> mats = new Dictionary<(uint, float), Material>();
        private Material Mat(uint hex, float smoothness)
        {
            if (mats.TryGetValue((hex, smoothness), out var m)) return m;
            m = new Material(Resources.Load<Material>("Materials/Poklad"));
            // The hex value is 0xRRGGBB: >>16 gives red, and the byte cast keeps the low 8 bits of
            // >>8 for green and of hex for blue.
            m.SetColor("_BaseColor", new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, 255));
            // A white base map and no normal map leave a flat colour.
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetTexture("_BumpMap", null);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Smoothness", smoothness);
            return mats[(hex, smoothness)] = m;
        }
        private void OnDestroy()
        {
            foreach (var m in mats.Values) Destroy(m);
            if (cap != null) Destroy(cap);
        }

        /// Ścięty stożek z zamkniętym wierzchem — czapka.
        private static Mesh Frustum(float top, float bottom, float height, int n)
        {
            // Point k of n around a circle of radius r; k = n wraps back to k = 0.
            Vector3 Rim(float r, float y, int k) { return new Vector3(Mathf.Cos(k * Mathf.PI * 2f / n) * r, y, Mathf.Sin(k * Mathf.PI * 2f / n) * r); }
            var v = new List<Vector3>(); var t = new List<int>();
            float h = height / 2f;
            // Each side gets its own four vertices, so RecalculateNormals gives every side a flat
            // normal.
            for (int k = 0; k < n; k++)
            {
                int b = v.Count;
                v.AddRange(new[] { Rim(bottom, -h, k), Rim(bottom, -h, k + 1), Rim(top, h, k), Rim(top, h, k + 1) });
                t.AddRange(new[] { b + 2, b + 3, b + 1, b + 2, b + 1, b });
            }
            int apex = v.Count; v.Add(new Vector3(0, h, 0));          // środek wierzchu
            // n + 1 rim points let the last fan triangle use apex + 1 + n without wrapping. The
            // bottom stays open. For n = 12: 62 vertices and 36 triangles.
            for (int k = 0; k <= n; k++) v.Add(Rim(top, h, k));
            for (int k = 0; k < n; k++) t.AddRange(new[] { apex, apex + 2 + k, apex + 1 + k });
            var mesh = new Mesh { name = "Czapka" };
            mesh.SetVertices(v); mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
