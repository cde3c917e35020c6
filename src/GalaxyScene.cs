/*
 * Builds a 3D star map from a JSON galaxy description and turns clicks into room events.
 * ShowGalaxy rebuilds the map only when the list of known room ids changes. It first measures the
 * area to set the scale and centre that World uses, then builds rooms, the reserved zone, star and
 * glow meshes, link lines and region nebulae under one root. ShowPlayer replaces a child root of
 * rings, routes and fleet dots on each call, and it does nothing until ShowGalaxy has created the
 * map root. SetLive turns rooms on or off by rewriting per-vertex UV channels of the star and glow
 * meshes, so the meshes are not rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    public class GalaxyScene : MonoBehaviour
    {
        /// <summary>
        /// Cleared and refilled by each full rebuild in ShowGalaxy; picking, marks and fleet paths
        /// all look rooms up here by id.
        /// </summary>
        public readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        public readonly List<GalaxyRegions.Region> Regions = new List<GalaxyRegions.Region>();
        public MapCamera Map { get; private set; }
        public float FitDistance { get; private set; } = 600f;
        /// <summary>
        /// Set by BuildZone to a centre and camera distance that frame the reserved zone; it stays
        /// null if no zone was ever built.
        /// </summary>
        public (Vector3 center, float distance)? Skyreach { get; private set; }
        public int SkyreachRooms { get; private set; } = 18;
        public event Action<Room> RoomClicked;
        public event Action<Room> RoomRightClicked;

        /// <summary>
        /// Target world width for the measured area: Measure sets k = MapSpan / w, so the area's
        /// width always spans 400 units.
        /// </summary>
        const float MapSpan = 400f;
        float k = 1f;
        Camera cam;
        Transform mapRoot, marks, sky, zone;
        float cx, cy;
        /// <summary>
        /// Comma-joined ids of known rooms, in input order, from the last rebuild; the same rooms
        /// in another order still count as a change.
        /// </summary>
        string builtKey;

        static readonly Dictionary<string, float> StarRadius = new Dictionary<string, float> { ["small"] = 0.9f, ["medium"] = 1.3f, ["large"] = 1.8f };
        static readonly Dictionary<string, float> GlowSize = new Dictionary<string, float> { ["small"] = 7f, ["medium"] = 10f, ["large"] = 13f };
        const float FogStar = 0.34f, FogGlow = 0.4f, FogGlowSize = 0.72f;
        Mesh homeRing, selectRing, dot, glowMesh, starMesh;
        Vector3[] glowSizes;     // x = wielkość, y = widoczność, z = faza, per wierzchołek
        Vector2[] starPulse;     // x = widoczność, y = faza, per wierzchołek
        int starVerts;
        /// <summary>
        /// Room ids in build order, so room i owns glow vertices i*4..i*4+3 and star vertices
        /// i*starVerts..(i+1)*starVerts-1.
        /// </summary>
        readonly List<string> glowRooms = new List<string>();
        readonly HashSet<string> live = new HashSet<string>();
        /// <summary>
        /// Listed in order around the quad, which the index pattern 0,1,2 / 0,2,3 in BuildStars
        /// depends on.
        /// </summary>
        static readonly Vector2[] Corners = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
        /// <summary>
        /// Duplicate ids collapse in the set, and an unchanged set returns early so the mesh UVs
        /// are not re-uploaded.
        /// </summary>
        public void SetLive(IEnumerable<string> roomIds)
        {
            var next = new HashSet<string>(roomIds);
            if (next.SetEquals(live)) return;
            live.Clear();
            live.UnionWith(next);
            ApplyLive();
        }
        /// <summary>
        /// A room is lit (1) only when it is live and also known, and unlit (0) otherwise. The
        /// value goes into y of every glow vertex and x of every star vertex the room owns. Before
        /// the meshes exist this returns early, but the live set is kept and BuildStars applies it
        /// later.
        /// </summary>
        void ApplyLive()
        {
            if (glowMesh == null || starMesh == null) return;
            for (int i = 0; i < glowRooms.Count; i++)
            {
                var lit = live.Contains(glowRooms[i]) && Rooms.TryGetValue(glowRooms[i], out var rr) && rr.Known ? 1f : 0f;
                for (int c = 0; c < 4; c++) glowSizes[i * 4 + c].y = lit;
                for (int v = 0; v < starVerts; v++) starPulse[i * starVerts + v].x = lit;
            }
            glowMesh.SetUVs(1, glowSizes);
            starMesh.SetUVs(2, starPulse);
        }
        static readonly Color32 HomeColor = new Color32(0xFF, 0xC9, 0x4D, 0xFF);
        static readonly Color32 SelectColor = new Color32(0x4D, 0xA3, 0xFF, 0xFF);
        static readonly Color32 FleetColor = new Color32(0xFF, 0xC9, 0x4D, 0xFF);
        static readonly Color32 LinkColor = new Color32(0x96, 0xB9, 0xDC, 0xFF);
        /// <summary>
        /// One material per colour, reused across rebuilds; DestroyMeshes and ShowGalaxy never
        /// destroy these.
        /// </summary>
        readonly Dictionary<Color32, Material> flat = new Dictionary<Color32, Material>();
        /// <summary>
        /// Shared by every Line call, which clears it before setting a new colour.
        /// </summary>
        MaterialPropertyBlock block;

        Material lineMat;

        /// <summary>
        /// Creates the map camera at runtime and tags it MainCamera so Camera.main resolves to it.
        /// It also wires the MapCamera clicks to room picking and creates the ring meshes that
        /// every later marker reuses.
        /// </summary>
        void Awake()
        {
            cam = new GameObject("Kamera mapy").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.tag = "MainCamera";
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(0x03, 0x04, 0x08, 0xFF);
            cam.fieldOfView = 45;
            cam.nearClipPlane = 0.5f;
            cam.farClipPlane = 6000;
            Map = cam.gameObject.AddComponent<MapCamera>();
            Map.MinDistance = 10; Map.MinPitch = 25; Map.MaxPitch = 80;
            Map.Clicked += OnClick;
            Map.RightClicked += screen => { var r = PickRoom(screen); if (r != null) RoomRightClicked?.Invoke(r); };

            homeRing = RingMesh(1.0f, 1.2f, 48);
            selectRing = RingMesh(1.0f, 1.12f, 48);
            dot = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
            lineMat = Resources.Load<Material>("Materials/Dym");
            block = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Flat white ambient light, so the lit flat materials keep their set colours at any view
        /// angle.
        /// </summary>
        void OnEnable()
        {
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = Color.white;
        }

        /// <summary>
        /// Maps map coordinates to the XZ plane and flips y into -z. Example: with cx=1000, cy=500
        /// and k=0.5, the point (1200, 300) becomes (100, 0, 100).
        /// </summary>
        public Vector3 World(float x, float y) => new Vector3((x - cx) * k, 0, -(y - cy) * k);

        public void ShowGalaxy(JObject galaxy)
        {
            var rooms = (galaxy["rooms"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // Unknown rooms do not affect the key, so a change that touches only unknown rooms
            // does not trigger a rebuild.
            var key = string.Join(",", rooms.Where(r => (bool?)r["known"] == true).Select(r => (string)r["id"]));
            if (mapRoot != null && key == builtKey) return;
            builtKey = key;
            if (mapRoot != null)
            {
                // The nebula materials go with the map's own meshes; the cached colours stay shared.
                DestroyMeshes(mapRoot);
                foreach (var mr in mapRoot.GetComponentsInChildren<MeshRenderer>()) if (mr.name == "Mgławica") Destroy(mr.sharedMaterial);
                Destroy(mapRoot.gameObject);
            }
            mapRoot = new GameObject("Mapa").transform;
            mapRoot.SetParent(transform, false);
            // An empty room list still leaves an empty map root, so ShowPlayer runs afterwards but
            // finds no rooms to mark.
            Rooms.Clear();
            Regions.Clear();
            if (rooms.Count == 0) return;

            // Must run before any World call below, because it sets k, cx and cy.
            Measure(galaxy, rooms);
            // The sky and the zone are each built only once, on the first rebuild that has rooms;
            // later rebuilds keep them at the first scale.
            if (sky == null)
                sky = GalaxySky.Build(transform, World, k,
                    (float?)galaxy["width"] ?? 48000, (float?)galaxy["height"] ?? 48000);
            foreach (var r in rooms)
            {
                var id = (string)r["id"];
                // An unknown or missing size gives radius 1.
                Rooms[id] = new Room { Id = id, Data = r, Pos = World((float)r["x"], (float)r["y"]),
                    Radius = StarRadius.TryGetValue((string)r["size"] ?? "", out var rad) ? rad : 1f };
            }
            if (zone == null) BuildZone(galaxy, rooms);

            // Indexed in parallel with rooms; a null entry means the room is drawn in the neutral
            // colour.
            var colorKeys = GalaxyRegions.ColorKeys(rooms);
            BuildStars(rooms, colorKeys);
            BuildLinks(rooms);
            BuildRegions(rooms, colorKeys);
        }

        void Measure(JObject galaxy, List<JObject> rooms)
        {
            float minX, minY, w, h;
            // Uses the "occupied" rectangle when its width is positive, with the height defaulting
            // to the width. Otherwise it uses the rooms' bounding box, clamped to at least 1 so
            // that k never divides by zero.
            if (galaxy["occupied"] is JObject o && (float?)o["w"] > 0)
            {
                (minX, minY, w, h) = ((float)o["x"], (float)o["y"], (float)o["w"], (float?)o["h"] ?? (float)o["w"]);
            }
            else
            {
                minX = rooms.Min(r => (float)r["x"]);
                minY = rooms.Min(r => (float)r["y"]);
                w = Mathf.Max(1,rooms.Max(r => (float)r["x"]) - minX);
                h = Mathf.Max(1, rooms.Max(r => (float)r["y"]) - minY);
            }
            // Example: w=2000 gives k=0.2. The height is scaled by the same k, so the map keeps
            // its proportions.
            k = MapSpan / w;
            cx = minX + w / 2; cy = minY + h / 2;
            float hw = w * k / 2, hd = h * k / 2;
            var corners = new[] { new Vector3(-hw, 0, -hd), new Vector3(hw, 0, -hd), new Vector3(hw, 0, hd), new Vector3(-hw, 0, hd) };
            var rot = Quaternion.Euler(MapCamera.Pitch, 0, 0);
            float lo = 10, hi = 5000;
            // Binary search over 10..5000 for the smallest distance at which all four corners lie
            // in front of the camera and inside the central 90% of the viewport. A farther camera
            // fits more, so hi always holds a fitting distance. 26 halvings narrow the range to
            // under 0.0001.
            for (int i = 0; i < 26; i++)
            {
                var mid = (lo + hi) / 2;
                cam.transform.SetPositionAndRotation(rot * new Vector3(0, 0, -mid), rot);
                if (corners.All(c => { var v = cam.WorldToViewportPoint(c); return v.z > 0 && Mathf.Abs(v.x * 2 - 1) <= 0.9f && Mathf.Abs(v.y * 2 - 1) <= 0.9f; }))
                    hi = mid;
                else lo = mid;
            }
            FitDistance = hi;
            // Lets the user zoom out to 2.6 times the fit distance.
            Map.MaxDistance = hi * 2.6f;
        }

        void BuildZone(JObject galaxy, List<JObject> rooms)
        {
            // Only the first entry of "reserved" is used; without one, neither the zone nor
            // Skyreach is set.
            var z = (galaxy["reserved"] as JArray)?.FirstOrDefault() as JObject;
            if (z == null) return;
            var id = (string)z["id"];
            var members = rooms.Where(room => (string)(room["zone"] as JObject)?["id"] == id).ToList();
            var pts = members.Select(room => Rooms[(string)room["id"]].Pos).ToList();
            var x = (float)z["x"]; var y = (float)z["y"];
            var w = (float)z["w"]; var h = (float)z["h"];
            var gateway = Rooms.TryGetValue((string)z["gatewayRoomId"] ?? "", out var g) ? (Vector3?)g.Pos : null;
            // The room whose zone index is 1 is passed as the inner room; it may be absent.
            var inside = members.FirstOrDefault(room => (int?)(room["zone"] as JObject)?["index"] == 1);
            var inRoom = inside != null ? (Vector3?)Rooms[(string)inside["id"]].Pos : null;
            zone = GalaxyZone.Build(transform, World(x, y), World(x + w, y + h), pts, gateway, inRoom);
            SkyreachRooms = (int?)z["rooms"] ?? 18;
            // Falls back to the rectangle corners so that Min and Max below never run on an empty
            // list.
            if (pts.Count == 0) pts = new List<Vector3> { World(x, y), World(x + w, y + h) };
            var center = new Vector3((pts.Min(p => p.x) + pts.Max(p => p.x)) / 2, 0,
                (pts.Min(p => p.z) + pts.Max(p => p.z)) / 2);
            Skyreach = (center, GalaxyZone.Fit(cam, center, pts, w * k));
        }

        /// <summary>
        /// Builds two meshes. The star mesh has one copy of the built-in sphere per room, scaled to
        /// the room radius. The glow mesh has four vertices per room, all at the room centre, with
        /// corner offsets in UV0 that the shader expands.
        /// </summary>
        void BuildStars(List<JObject> rooms, string[] colorKeys)
        {
            var sphere = Resources.GetBuiltinResource<Mesh>("Sphere.fbx");
            var srcV = sphere.vertices; var srcT = sphere.triangles;
            int n = rooms.Count;
            var sv = new List<Vector3>(n * srcV.Length); var sn = new List<Vector3>(n * srcV.Length);
            var sc = new List<Color>(n * srcV.Length);
            var gUv = new List<Vector3>(n * srcV.Length);
            var gUv2 = new List<Vector4>(n * srcV.Length);  // xyz = kolor poświaty, w = promień gwiazdy względem poświaty
            var tri = new List<int>(n * srcT.Length);
            // poświaty: czworokąt skierowany do kamery w shaderze
            var gv = new Vector3[n * 4]; var gc = new Color[n * 4];
            var gUv3 = new Vector2[n * 4];  // narożnik czworokąta (-1..1)
            var gN = new Vector3[n * 4];    // x = wielkość poświaty, y = widoczność, z = faza
            // Filled at index sv.Count before each vertex is added, so each entry lines up with
            // its star vertex.
            var starPulse = new Vector2[n * srcV.Length];
            var tris = new int[n * 6];

            for (int gi = 0; gi < n; gi++)
            {
                var r = rooms[gi];
                var g = Rooms[(string)r["id"]];
                bool dark = !g.Known;   // gwiazdy nieodkryte jako ciemne
                bool neutral = colorKeys[gi] == null;
                var col = ((Color)(neutral ? GalaxyRegions.Plain : GalaxyRegions.Rgb[colorKeys[gi]])).linear;
                var colMul = col * (neutral ? 0.55f : 1f) * (dark ? FogGlow : 1f);
                // Example: a known, non-neutral, notable "large" room gets 13*1.45=18.85. An
                // undiscovered, neutral "medium" room gets 10*0.85*0.72=6.12.
                float glowSize = (GlowSize.TryGetValue((string)r["size"] ?? "", out var gs) ? gs : 9f) * ((bool?)r["notable"] == true ? 1.45f : 1f) * (neutral ? 0.85f : 1f) * (dark ? FogGlowSize : 1f);
                // w holds 4.83*radius/glowSize; for the large room above that is 4.83*1.8/18.85,
                // about 0.461.
                Vector4 lp = new Vector4(colMul.r, colMul.g, colMul.b, 4.83f * g.Radius / glowSize);
                // The phase comes from the room's position only, so it is the same on every
                // rebuild and differs between neighbouring stars.
                float phase = g.Pos.x * 0.9f + g.Pos.z * 0.7f;

                int baseIx = sv.Count;
                foreach (var sp in srcV)
                {
                    // Normalising sets the sphere's radius to exactly g.Radius, whatever the size
                    // of the built-in mesh.
                    var normal = sp.normalized;
                    starPulse[sv.Count] = new Vector2(0, phase);
                    sv.Add(g.Pos + normal * g.Radius);
                    sn.Add(normal);
                    sc.Add(col * (dark ? FogStar : 1f));
                    // Offsetting UV0 by position gives each star different texture coordinates.
                    gUv.Add(normal + g.Pos * 0.37f);
                    gUv2.Add(lp);
                }
                foreach (var t in srcT) tri.Add(baseIx + t);

                for (int c = 0; c < 4; c++)
                {
                    gv[gi * 4 + c] = g.Pos; gc[gi * 4 + c] = colMul;
                    gUv3[gi * 4 + c] = Corners[c];
                    // Visibility (y) starts at 0 here and is set by ApplyLive once the arrays are
                    // stored.
                    gN[gi * 4 + c] = new Vector3(glowSize, 0, phase);
                }
                var quad = new[] { 0, 1, 2, 0, 2, 3 };
                for (int t = 0; t < 6; t++) tris[gi * 6 + t] = gi * 4 + quad[t];
            }

            // 32-bit indices, because one sphere per room soon exceeds the 65535 vertices that
            // 16-bit indices can address.
            var starMesh = new Mesh { name = "Gwiazdy", indexFormat = IndexFormat.UInt32 };
            starMesh.SetVertices(sv); starMesh.SetNormals(sn); starMesh.SetColors(sc);
            starMesh.SetUVs(0, gUv); starMesh.SetUVs(1, gUv2);
            starMesh.SetTriangles(tri, 0);
            Add("Gwiazdy", starMesh, Resources.Load<Material>("Materials/GalaktykaGwiazda"));

            var glowMesh = new Mesh { name = "Poświaty", indexFormat = IndexFormat.UInt32 };
            glowMesh.SetVertices(gv); glowMesh.SetColors(gc);
            glowMesh.SetUVs(0, gUv3);
            this.glowMesh = glowMesh; glowSizes = gN; this.starMesh = starMesh; this.starPulse = starPulse; this.starVerts = srcV.Length;
            glowRooms.Clear(); glowRooms.AddRange(rooms.Select(r => (string)r["id"]));
            // Must come after the fields above are assigned, since ApplyLive writes through them
            // to UV1 of the glow mesh and UV2 of the star mesh.
            ApplyLive();
            glowMesh.SetTriangles(tris, 0, false);
            // Every glow vertex sits at a star centre and the shader pushes the quads outward, so
            // bounds computed from the vertices would be too small; a huge fixed box keeps the
            // glows from being culled.
            glowMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000);
            Add("Poświaty", glowMesh, Resources.Load<Material>("Materials/GalaktykaPoswiata"));
        }

        void BuildLinks(List<JObject> rooms)
        {
            var verts = new List<Vector3>();
            foreach (var r in rooms)
            {
                var a = (string)r["id"];
                foreach (var lt in r["links"] as JArray ?? new JArray())
                {
                    var b = (string)lt;
                    // The ordinal check adds each link only from the room with the smaller id, so
                    // a pair listed by both rooms is drawn once. Links to ids missing from Rooms
                    // are skipped.
                    if (b == null || string.CompareOrdinal(a, b) >= 0 || !Rooms.TryGetValue(b, out var ob)) continue;
                    // Lowered slightly so the lines sit under the stars.
                    verts.Add(Rooms[a].Pos + Vector3.down * 0.2f);
                    verts.Add(ob.Pos + Vector3.down * 0.2f);
                }
            }
            var line = new Mesh { name = "Połączenia", indexFormat = IndexFormat.UInt32 };
            line.SetVertices(verts);
            line.SetIndices(Enumerable.Range(0, verts.Count).ToArray(), MeshTopology.Lines, 0);
            Line("Połączenia", line, LinkColor, 0.32f, mapRoot);
        }

        /// <summary>
        /// Every region is added to Regions with a label position. Regions keyed "przestworza" get
        /// no nebula or outline. Each nebula gets its own material copy, which ShowGalaxy destroys
        /// on the next rebuild; the first has seed (0.37, 0.61), the second (0.74, 1.22).
        /// </summary>
        void BuildRegions(List<JObject> rooms, string[] colorKeys)
        {
            Texture2D noise = Resources.Load<Texture2D>("Galaktyka/mgla");
            Material nebula = Resources.Load<Material>("Materials/GalaktykaMglawica");
            int neb = 0;
            foreach (var region in GalaxyRegions.Build(rooms, colorKeys))
            {
                region.LabelAt = World(region.Centre.x, region.Centre.y) + Vector3.up * 0.4f;
                Regions.Add(region);
                if (region.Key == "przestworza") continue;
                var hull = region.Hull.Select(p => World(p.x, p.y)).Select(p => new Vector2(p.x, p.z)).ToList();
                neb++;
                var mat = new Material(nebula);
                if (noise != null) mat.SetTexture("_Noise", noise);
                mat.SetVector("_Color", ((Color)region.Rgb).linear);
                mat.SetFloat("_Alpha", region.Fill * 1.25f);
                mat.SetVector("_Seed", new Vector4(neb * 0.37f, neb * 0.61f, 0, 0));
                Add("Mgławica", GalaxyRegions.NebulaMesh(hull, 9f, -0.9f), mat);
                Line("Obrys regionu", GalaxyRegions.OutlineMesh(hull, -0.85f), region.Rgb, region.Edge, mapRoot);
            }
        }

        /// <summary>Destroys the meshes made for objects under root (stars, links, nebulae, routes); the
        /// rings and the fleet dot stay shared.</summary>
        void DestroyMeshes(Transform root)
        {
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
                if (mf.sharedMesh != homeRing && mf.sharedMesh != selectRing && mf.sharedMesh != dot) Destroy(mf.sharedMesh);
        }

        /// <summary>
        /// Parents to mapRoot unless another parent is given; shadows are off for every map object.
        /// </summary>
        Transform Add(string name, Mesh mesh, Material material, Transform parent = null)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent != null ? parent : mapRoot, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        void Line(string name, Mesh mesh, Color32 color, float alpha, Transform parent)
        {
            var t = Add(name, mesh, lineMat, parent);
            var col = (Color)color;
            // Alpha is raised to the power 2.2: 0.32 becomes about 0.082 and 0.55 about 0.268.
            col.a = Mathf.Pow(alpha, 2.2f);
            block.Clear();
            block.SetColor("_BaseColor", col);
            // The colour goes on a property block, so all lines share lineMat without creating a
            // material copy each.
            t.GetComponent<MeshRenderer>().SetPropertyBlock(block);
        }

        Material Flat(Color32 color)
        {
            if (flat.TryGetValue(color, out var m)) return m;
            m = new Material(Resources.Load<Material>("Materials/Gwiazda"));
            m.SetColor("_BaseColor", color);
            return flat[color] = m;
        }

        /// <summary>
        /// Replaces the whole marker root on each call: home ring, selection ring, and a route and
        /// dot for each travelling fleet. A null baseCard just leaves the rings and fleets out.
        /// </summary>
        public void ShowPlayer(JObject baseCard, string selectedId)
        {
            if (marks != null)
            {
                DestroyMeshes(marks);
                Destroy(marks.gameObject);
            }
            if (mapRoot == null) return;
            marks = new GameObject("Znaczniki").transform;
            marks.SetParent(mapRoot, false);
            if (Rooms.TryGetValue((string)baseCard?["homeRoomId"] ?? "", out var home)) Mark(homeRing, home, 2.9f, HomeColor);
            if (selectedId != null && Rooms.TryGetValue(selectedId, out var sel)) Mark(selectRing, sel, 2.3f, SelectColor);

            // Unix milliseconds, compared directly with the fleets' departAt and arriveAt.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var f in baseCard?["fleets"] as JArray ?? new JArray())
            {
                if ((string)f["state"] != "travelling") continue;
                var path = Path(f);
                // Needs at least two known rooms in the path to draw a route.
                if (path == null || path.Count <= 1) continue;
                var line = new Mesh { name = "Trasa" };
                line.SetVertices(path.Select(p => p + Vector3.up * 0.3f).ToList());
                line.SetIndices(Enumerable.Range(0, path.Count).ToArray(), MeshTopology.LineStrip, 0);
                Line("Trasa", line, FleetColor, 0.55f, marks);
                if (FleetPos(f, now) is Vector3 pos)
                {
                    var dotT = Add("Flota", dot, Flat(FleetColor), marks);
                    dotT.localPosition = pos + Vector3.up * 0.6f;
                    // Scales the shared sphere so the dot's radius is 0.7, whatever the mesh's own
                    // size.
                    dotT.localScale = Vector3.one * (0.7f / dot.bounds.extents.x);
                }
            }
        }

        List<Vector3> Path(JToken fleet)
        {
            // Ids that are null or not in Rooms are dropped, so the route joins only the remaining
            // rooms. It returns null when there is no travelPath array.
            if (!(fleet["travelPath"] is JArray p)) return null;
            return p.Select(t => (string)t).Where(id => id != null && Rooms.ContainsKey(id))
                .Select(id => Rooms[id].Pos).ToList();
        }

        public Vector3? FleetPos(JToken fleet, long now)
        {
            var path = Path(fleet);
            long d = (long?)fleet["departAt"] ?? 0, arr = (long?)fleet["arriveAt"] ?? 0;
            // Interpolates only while the fleet is still in flight; after arrival, or without a
            // usable path, it falls back to the "location" room, or null.
            if (path != null && path.Count > 1 && arr > now && arr > d)
            {
                // Progress is spread by distance, not by hop. Example: segments of 10 and 30,
                // depart 0, arrive 100 and now 50 give 0.5*40=20. That passes the first segment,
                // so the dot lies 10/30 of the way along the second.
                float f = Mathf.Clamp01((float)(now - d) / (arr - d));
                var segs = path.Zip(path.Skip(1), Vector3.Distance).ToList();
                f *= segs.Sum();
                int i = 0;
                while (i < segs.Count - 1 && f > segs[i]) f -= segs[i++];
                // A zero-length segment puts the dot on its start point.
                return Vector3.Lerp(path[i], path[i + 1], segs[i] > 0 ? Mathf.Clamp01(f / segs[i]) : 0);
            }
            return Rooms.TryGetValue((string)fleet["location"] ?? "", out var room) ? room.Pos : (Vector3?)null;
        }

        void Mark(Mesh mesh, Room room, float mul, Color32 color)
        {
            var t = Add("Pierścień", mesh, Flat(color), marks);
            t.localPosition = room.Pos + Vector3.up * 0.05f;
            t.localScale = Vector3.one * (room.Radius * mul);
        }

        void OnClick(Vector2 screen)
        {
            var r = PickRoom(screen);
            if (r != null) RoomClicked?.Invoke(r);
        }

        /// <summary>
        /// Returns the room whose centre projects closest to the click, within a 26-pixel radius
        /// scaled by dpi/160 but never below 26 (320 dpi gives 52). Rooms behind the camera are
        /// ignored.
        /// </summary>
        Room PickRoom(Vector2 screen)
        {
            Room best = null;
            float bestDist = 26 * Mathf.Max(1, Screen.dpi / 160);
            foreach (var r in Rooms.Values)
            {
                var v = cam.WorldToScreenPoint(r.Pos);
                if (v.z <= 0) continue;
                float d = Vector2.Distance(screen, v);
                if (d < bestDist) { bestDist = d; best = r; }
            }
            return best;
        }

        public class Room
        {
            public string Id;
            public JObject Data;
            public Vector3 Pos;
            public float Radius;
            /// <summary>
            /// Read from the JSON on each access.
            /// </summary>
            public bool Known => (bool?)Data["known"] == true;
        }

        /// <summary>Pierścień w płaszczyźnie XZ.</summary>
        public static Mesh RingMesh(float inner, float outer, int n)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            // Makes n+1 vertex pairs; the last pair repeats the first angle, which closes the
            // seam. Each step adds two triangles, so n=48 gives 98 vertices and 288 indices.
            for (int i = 0; i <= n; i++)
            {
                float a = i * Mathf.PI * 2 / n;
                var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                v.Add(d * inner); v.Add(d * outer);
                if (i == n) break;
                int j = i * 2;
                t.AddRange(new[] { j, j + 1, j + 2, j + 1, j + 3, j + 2 });
            }
            var m = new Mesh { name = "Pierścień" };
            m.SetVertices(v); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }
    }
}
