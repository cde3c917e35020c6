using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    // The galaxy's political regions as painted overlays, derived from the
    // room stream: a faction tints its own sectors, enclaves alternate two
    // hues across the chart, and contested, start and neutral systems stay
    // untinted. Each fill is its outline's convex hull padded outward and
    // feathered to nothing at the rim.
    /// <summary>The galaxy's political regions as painted overlays.</summary>
    public static class GalaxyRegions
    {
        public class Region
        {
            public string Key;
            public string Name;
            public Color32 Rgb;
            public float Fill;
            public float Edge;
            public List<int> Rooms;
            public List<Vector2> Hull;
            public Vector2 Centre;
            public bool Label;
            public Vector3 LabelAt;
        }

        public static readonly Dictionary<string, Color32> Rgb = new Dictionary<string, Color32>
        {
            {"gornik", new Color32(217, 164, 65, 255)},
            {"odkrywca", new Color32(63, 184, 201, 255)},
            {"dowodca", new Color32(208, 80, 74, 255)},
            {"territorial", new Color32(150, 190, 230, 255)},
            {"enclave_purple", new Color32(164, 104, 255, 255)},
            {"enclave_yellow", new Color32(244, 197, 66, 255)},
            {"neutral", new Color32(190, 190, 190, 255)},
            {"przestworza", new Color32(110, 240, 170, 255)},
        };
        public static readonly Color32 Plain = new Color32(216, 221, 230, 255);
        private static readonly string[] EnclaveKeys =
            {"enclave_purple", "enclave_yellow"};

        /// The colour key for every room, once.
        public static string[] ColorKeys(IList<JObject> rooms)
        {
            var enclaves = new Dictionary<string, string>();
            // Colours depend on room order, because the enclave map lives only for this call.
            return rooms.Select(room =>
            {
                // Contested, start and neutral systems get no colour key.
                var region = room["region"] as JObject;
                var kind = (string) region?["kind"];
                if (region == null || kind == "contested" || kind == "start" || kind == "neutral") return null;
                if (kind == "faction" || kind == "rubiez")
                    return Rgb.ContainsKey((string) region["faction"] ?? "") ? (string) region["faction"] : null;
                if (kind == "enclave")
                {
                    var name = (string) region["name"] ?? "";
                    // Alternate deterministic purple/yellow by first sight.
                    if (!enclaves.TryGetValue(name, out var code))
                        enclaves[name] = code = EnclaveKeys[enclaves.Count % EnclaveKeys.Length];
                    return code;
                }
                // Any other kind is tinted only if it is itself a key of Rgb, such as territorial
                // or przestworza.
                return kind != null && Rgb.ContainsKey(kind) ? kind : null;
            }).ToArray();
        }

        /// One region per RegionKey over the rooms that have a colour key, in first-seen order.
        public static IEnumerable<Region> Build(List<JObject> rooms, string[] colorKeys)
        {
            var groups = Enumerable.Range(0, rooms.Count).Where(i => colorKeys[i] != null)
                .GroupBy(i => RegionKey(rooms[i]));
            foreach (var g in groups)
            {
                var idx = g.ToList();
                var pts = idx.Select(i => Pos(rooms[i])).ToList();
                yield return new Region
                {
                    Key = g.Key,
                    Name = (string) rooms[idx[0]]["region"]?["name"],
                    Rgb = Rgb[colorKeys[idx[0]]],
                    Fill = 0.16f,
                    Edge = 0.32f,
                    Rooms = idx,
                    Hull = PaddedHull(pts, 1500f),
                    Centre = pts.Aggregate(Vector2.zero, (a, p) => a + p) / pts.Count,
                    Label = true,
                };
            }
        }

        private static string RegionKey(JObject room)
        {
            // The stable identity: one enclave repeated is ONE region.
            var region = room["region"] as JObject;
            // Rooms with no region and unknown kinds share the single key "none".
            if (region == null) return "none";
            switch ((string) region["kind"])
            {
                case "faction":
                    return $"faction:{region["faction"]}";
                case "rubiez":
                    return $"rubiez:{region["faction"]}";
                case "enclave":
                    return $"enclave:{region["name"]}";
                case "contested":
                case "start":
                case "neutral":
                case "territorial":
                case "przestworza":
                    return (string) region["kind"];
                default:
                    return "none";
            }
        }

        private static Vector2 Pos(JObject room) =>
            new Vector2((float) room["x"], (float) room["y"]);

        // Andrew's monotone chain, counter-clockwise.
        private static float Cross(Vector2 o, Vector2 a, Vector2 b) =>
            (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        private static List<Vector2> ConvexHull(IEnumerable<Vector2> points)
        {
            var pts = points.OrderBy(p => p.x).ThenBy(p => p.y).ToList();
            // With fewer than three points there is no polygon, so the sorted input comes back as
            // it is, duplicates included.
            if (pts.Count < 3) return pts;
            var lower = new List<Vector2>();
            var upper = new List<Vector2>();
            foreach (var p in pts)
            {
                // Using <= 0 pops collinear and repeated points as well as right turns, so the
                // hull keeps only true corners and runs counter-clockwise.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], pts[i]) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(pts[i]);
            }
            // Each chain ends on the point where the other chain starts, so dropping one from each
            // avoids listing both end corners twice.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            return lower.Concat(upper).ToList();
        }

        // Each hull corner is padded by a ring of points; the outer hull of
        // all rings is the padded region.
        private static List<Vector2> PaddedHull(List<Vector2> points, float pad, int steps = 12)
        {
            var ring = new List<Vector2>();
            // Only hull corners get rings, because interior points can never reach the padded
            // outline.
            foreach (var p in ConvexHull(points)) // unique corners first
                for (int i = 0; i < steps; i++)
                {
                    // With 12 steps the ring points are 30° apart. Between them the outline sits a
                    // little inside pad, at pad × cos 15° ≈ 0.97 × pad.
                    float a = i * Mathf.PI * 2 / steps;
                    ring.Add(p + pad * new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
                }
            return ConvexHull(ring);
        }

        // The nebula surface: a dense grid over the padded hull, transparent
        // per vertex past the rim (UV.x = normalized transverse distance).
        public static Mesh NebulaMesh(List<Vector2> pts, float feather, float y)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            float signed = 0; // polygon rim normals, in a winding-independent way
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                minX = Mathf.Min(minX, a.x); maxX = Mathf.Max(maxX, a.x);
                minY = Mathf.Min(minY, a.y); maxY = Mathf.Max(maxY, a.y);
                signed += a.x * b.y - b.x * a.y;
            }
            // The sign of the shoelace sum gives the winding. Flipping by it makes (-dy, dx) point
            // inward for either winding.
            float sign = signed >= 0 ? 1 : -1;
            var edges = pts.Select((a, i) =>
            {
                var b = pts[(i + 1) % pts.Count];
                // A zero-length edge, from a repeated point, would divide by zero. Setting the
                // length to 1 avoids that.
                float len = Vector2.Distance(a, b); if (len <= 0) len = 1;
                return (a, n: new Vector2(-(b.y - a.y) / len, (b.x - a.x) / len) * sign);
            }).ToList();
            // A 56 × 56 grid has 57 × 57 = 3249 vertices, which keeps the mesh within 16-bit
            // indices.
            int n = 56;
            var verts = new List<Vector3>((n + 1) * (n + 1));
            var uvs = new List<Vector2>((n + 1) * (n + 1));
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                {
                    // The grid spans the whole bounding box. Corners outside the hull get negative
                    // UV.x, which is what fades them out.
                    var p = new Vector2(minX + (maxX - minX) * i / n, minY + (maxY - minY) * j / n);
                    verts.Add(new Vector3(p.x, y, p.y));
                    // Distance measured INWARD from the rim edge the vertex
                    // is nearest to.
                    float d = edges.Min(e => Vector2.Dot(p - e.a, e.n));
                    // With feather 2, a vertex 1 unit inside gets UV.x 0.5, and one 1 unit outside
                    // gets -0.5. Feather must not be zero.
                    uvs.Add(new Vector2(d / feather, 0f));
                }
            var tris = new List<int>((n * n) * 6);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // Rows hold n + 1 vertices, so c and d are the vertices directly above a and
                    // b.
                    int a = j * (n + 1) + i, b = a + 1, c = a + n + 1, d = c + 1;
                    tris.AddRange(new[] {a, c, b, b, c, d});
                }
            var mesh = new Mesh { name = "Mgławica" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            return mesh;
        }

        // The faint-line layer: the region OUTLINE (closed loop).
        public static Mesh OutlineMesh(List<Vector2> pts, float y)
        {
            var mesh = new Mesh { name = "Obrys regionu" };
            mesh.SetVertices(pts.Select(p => new Vector3(p.x, y, p.y)).ToList());
            // Repeating index 0 closes the line strip back to the first corner.
            mesh.SetIndices(Enumerable.Range(0, pts.Count).Append(0).ToArray(), MeshTopology.LineStrip, 0);
            return mesh;
        }
    }
}
