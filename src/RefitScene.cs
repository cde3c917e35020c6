/*
 * Builds a refit viewing scene with a camera, an orbit controller, three directional lights, an
 * era-dependent backdrop and one ship model scaled to a fixed length. SetShip loads the model and
 * takes hull dimensions from its metadata or mesh bounds. It casts rays against the hull triangles
 * to place one anchor per slot facet, then rescales the hull and moves the anchors into world
 * space. Frame then picks an orbit distance that keeps the ship's bounding box in view from
 * sixteen sampled yaw angles. SetEra and SetShip return early when asked for what is already
 * shown, and Frame does nothing until a ship's bounds exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    public class RefitScene : MonoBehaviour
    {
        /// <summary>
        /// Every hull is scaled so its length L becomes ShipLength units; Fill shrinks the usable
        /// half-view tangent so the framed ship keeps a margin.
        /// </summary>
        const float ShipLength = 24f, Fill = 0.88f;
        Camera cam;
        CameraOrbit orbit;
        Transform backdrop;
        Transform holder;
        /// <summary>
        /// Zero means no era has been set yet, since SetEra clamps to 1..6; OnEnable reapplies a
        /// look only once this is positive.
        /// </summary>
        int shownEra;
        string shownDefId;
        /// <summary>
        /// Stays zero-sized until SetShip finishes; Frame treats a zero size as nothing to frame.
        /// </summary>
        Bounds shipBounds;

        /// <summary>
        /// Top slots are found by a downward ray from above the hull; Board slots by a horizontal
        /// ray toward one side.
        /// </summary>
        static SlotSpec Top(float z) => new SlotSpec(false, z);
        static SlotSpec Board(float z, int board, float y) => new SlotSpec(true, z, board, y);
        /// <summary>
        /// Maps each defId to its facet slots. Z is a fraction of hull length L and Y a fraction of
        /// draft T; a defId missing here uses the "krazownik" entry.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, SlotSpec>> Slots =
            new Dictionary<string, Dictionary<string, SlotSpec>>
        {
            ["drednot"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.25395155f), ["kotly"] = Top(0.014488936f), ["ladownia"] = Top(-0.17386723f),
                ["pancerz"] = Board(0.031612225f, 1, 0.2f), ["oslony"] = Board(-0.11591149f, -1, -0.45f),
            },
            ["krazownik"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.32413793f), ["kotly"] = Top(0.13103448f), ["ladownia"] = Top(-0.31724137f),
                ["pancerz"] = Board(0.027586207f, 1, 0.2f), ["oslony"] = Board(-0.096551724f, -1, -0.45f),
            },
            ["torpedowiec"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.32738096f), ["kotly"] = Top(0.13690476f), ["ladownia"] = Top(-0.34523812f),
                ["pancerz"] = Board(0.035714287f, 1, 0.25f), ["oslony"] = Board(-0.1607143f, -1, -0.4f),
            },
            ["wydobywczy"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(-0.45777777f), ["kotly"] = Top(-0.018888889f), ["ladownia"] = Top(0.28666666f),
                ["pancerz"] = Board(-0.099999994f, 1, 0.2f), ["oslony"] = Board(-0.27222222f, -1, -0.4f),
            },
            ["pancernik"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.28148147f), ["kotly"] = Top(0.03333333f), ["ladownia"] = Top(-0.34814814f),
                ["pancerz"] = Board(0.037037037f, 1, 0.2f), ["oslony"] = Board(-0.08888889f, -1, -0.45f),
            },
            ["lotniskowiec"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.12734082f), ["kotly"] = Top(0.026217228f), ["ladownia"] = Top(-0.29962546f),
                ["pancerz"] = Board(0.018726591f, 1, 0.2f), ["oslony"] = Board(-0.112359546f, -1, -0.45f),
            },
            ["okret_podwodny"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(0.20149255f), ["kotly"] = Top(-0.17910449f), ["ladownia"] = Top(-0.32835823f),
                ["pancerz"] = Board(0.052238807f, 1, 0.2f), ["oslony"] = Board(-0.13432837f, -1, -0.45f),
            },
            ["frachtowiec"] = new Dictionary<string, SlotSpec>
            {
                ["dziala"] = Top(-0.45925924f), ["kotly"] = Top(-0.07777777f), ["ladownia"] = Top(0.22962962f),
                ["pancerz"] = Board(0.1037037f, 1, 0.2f), ["oslony"] = Board(-0.19259259f, -1, -0.4f),
            },
        };

        /// <summary>
        /// Side picks the horizontal ray over the downward one; Board's sign picks the hull side,
        /// and Y is only read for side slots.
        /// </summary>
        readonly struct SlotSpec
        {
            public readonly bool Side;
            public readonly float Z;
            public readonly float Y;
            public readonly int Board;
            public SlotSpec(bool side, float z, int board = 1, float y = 0f) { Side = side; Z = z; Board = board; Y = y; }
        }

        /// <summary>
        /// Facet to anchor point and outward normal, in hull-local units inside ComputeAnchors and
        /// world units once SetShip ends; SetShip clears it first, so it is empty while a load is
        /// awaited.
        /// </summary>
        public readonly Dictionary<string, (Vector3 at, Vector3 outward)> Anchors =
            new Dictionary<string, (Vector3, Vector3)>();

        public bool Spin { get; set; } = true;
        public Camera Cam => cam;

        /// <summary>
        /// The camera is tagged MainCamera so Unity's Camera.main returns it; only the first light
        /// casts shadows.
        /// </summary>
        void Awake()
        {
            cam = new GameObject("Kamera przebudowy").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(0x28, 0x49, 0x5c, 0xff);
            cam.fieldOfView = 38f; cam.nearClipPlane = 0.1f; cam.farClipPlane = 4000f;
            cam.tag = "MainCamera";
            orbit = cam.gameObject.AddComponent<CameraOrbit>();
            Directional("Klucz", new Color32(0xff, 0xf0, 0xdd, 0xff), 1.25f, new Vector3(-60f, 55f, 70f), true);
            Directional("Wypełnienie", new Color32(0x9f, 0xc4, 0xe8, 0xff), 0.5f, new Vector3(70f, 25f, 30f), false);
            Directional("Kontra", new Color32(0xbc, 0xd8, 0xff, 0xff), 0.45f, new Vector3(20f, 30f, -80f), false);
        }

        /// <summary>
        /// from is the direction the light comes from, so the light is aimed along -from; for (-60,
        /// 55, 70) it shines toward (60, -55, -70).
        /// </summary>
        void Directional(string name, Color color, float intensity, Vector3 from, bool shadows)
        {
            var light = new GameObject(name).AddComponent<Light>();
            light.transform.SetParent(transform, false);
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = shadows ? Gfx.SunShadows : LightShadows.None;
            light.transform.rotation = Quaternion.LookRotation(-from.normalized);
        }

        /// <summary>
        /// The ambient colours are scaled in linear space and converted back to gamma, and the
        /// equator colour is the linear midpoint of sky and ground; the era look is reapplied when
        /// re-enabled after an era was set.
        /// </summary>
        void OnEnable()
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            const float boost = 0.7321127f;
            Color sky = new Color32(0x9e, 0xc6, 0xff, 0xff);
            Color ground = new Color32(0x26, 0x30, 0x3d, 0xff);
            RenderSettings.ambientSkyColor = (sky.linear * boost).gamma;
            RenderSettings.ambientEquatorColor = ((Color.Lerp(sky.linear, ground.linear, 0.5f)) * boost).gamma;
            RenderSettings.ambientGroundColor = (ground.linear * boost).gamma;
            if (shownEra > 0) EraLook.Of(shownEra).Apply(true);
        }

        /// <summary>
        /// The orbit spins at 3.15 only while both Spin and Gfx.Anim are true, otherwise at 0.
        /// </summary>
        void Update() { orbit.Spin = Spin && Gfx.Anim ? 3.15f : 0f; }

        /// <summary>
        /// Out-of-range eras are clamped, so 0 becomes 1 and 9 becomes 6; an unchanged era keeps
        /// the existing backdrop, while a new one destroys the old backdrop before building the
        /// next.
        /// </summary>
        public void SetEra(int era)
        {
            era = Mathf.Clamp(era, 1, 6);
            if (era == shownEra) return;
            shownEra = era;
            if (backdrop != null) Destroy(backdrop.gameObject);
            backdrop = new GameObject("Tło ery").transform;
            backdrop.SetParent(transform, false);
            var look = EraLook.Of(era);
            look.Apply(true);
            // The 3000 sky scale stays inside the camera's 4000 far clip plane.
            Add(backdrop, "Niebo", Resources.GetBuiltinResource<Mesh>("Sphere.fbx"), "Niebo").localScale = Vector3.one * 3000f;
            if (look.HasGround)
                Add(backdrop, "Powierzchnia", Station.Disc("Powierzchnia", Vector2.zero, 1450f, 72), "Glebia").localPosition = new Vector3(0f, -70f, 0f);
            EraProps.Build(backdrop, era, new Vector3(-1f, 1f, 1f));
        }

        /// <summary>
        /// Loads the named material from Resources under "Materials/" and turns shadow casting off
        /// for backdrop pieces.
        /// </summary>
        static Transform Add(Transform parent, string name, Mesh mesh, string material)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = Resources.Load<Material>("Materials/" + material);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// The hull reference is captured before any await so later checks can tell whether this
        /// call's holder is still current.
        /// </summary>
        public async Task SetShip(string defId)
        {
            if (defId == shownDefId) return;
            shownDefId = defId;
            if (holder != null) Destroy(holder.gameObject);
            Anchors.Clear();
            holder = new GameObject("Okręt").transform;
            holder.SetParent(transform, false);
            var hull = holder;
            var path = RoomScene.ShipModel(defId);
            // The model loads are awaited, so another SetShip call can replace or destroy the holder
            // meanwhile; if this hull is gone or no longer the current one, the result is dropped.
            if (!await Models.Fill(hull, path)) return;
            // Metadata comes from a second load after Fill succeeds; null raw or a missing Ship
            // leaves every dimension on its fallback.
            var raw = await Models.Load(path);
            if (hull == null || hull != holder) return;
            var meta = raw?.Ship;
            Bounds mb = Models.LocalBoundsOf(hull);
            // Fallbacks: length is the mesh z size (at least 1), beam the x size (at least 0.5),
            // draft 0.6, height the top y (at least 1); lift is max(0.3, 0.16·B), e.g. B=5 gives
            // 0.8 and B=1 gives 0.3.
            float L = (float?)meta?["length"] ?? Mathf.Max(mb.size.z, 1f);
            float B = (float?)meta?["beam"] ?? Mathf.Max(mb.size.x, 0.5f);
            float T = (float?)meta?["draft"] ?? 0.6f;
            float H = (float?)meta?["height"] ?? Mathf.Max(mb.max.y, 1f);
            ComputeAnchors(hull, defId, L, B, T, H, Mathf.Max(0.3f, B * 0.16f));
            // Scaling comes after anchor computation, which works in hull-local coordinates; with
            // L=120 the scale is 0.2, so the hull spans 24 units.
            hull.localScale = Vector3.one * (ShipLength / L);
            // World bounds must be read after scaling, because Frame sizes the camera distance
            // from them.
            shipBounds = WorldMeshBounds(hull);
            // Keys are copied first so the dictionary can be written during the loop; each anchor
            // is converted with the hull's final scale.
            foreach (var key in Anchors.Keys.ToList())
            {
                var (at, n) = Anchors[key];
                Anchors[key] = (hull.TransformPoint(at), hull.TransformDirection(n).normalized);
            }
            Frame(reset: true);
        }

        /// <summary>
        /// reset uses the fixed starting angles, otherwise the orbit's current yaw and pitch are
        /// kept and only the distance is recomputed.
        /// </summary>
        public void Frame(bool reset)
        {
            if (holder == null || shipBounds.size == Vector3.zero) return;
            Vector3 pivot = shipBounds.center;
            float bound = shipBounds.extents.magnitude;
            float yaw = reset ? 142.3f : orbit.Yaw;
            float pitch = reset ? 21.8f : orbit.Pitch;
            float vfov = cam.fieldOfView * Mathf.Deg2Rad;
            // Aspect is floored at 0.2 so a very narrow view still yields a usable horizontal
            // angle.
            float aspect = Mathf.Max(0.2f, cam.aspect);
            float hfov = 2f * Mathf.Atan(Mathf.Tan(vfov / 2f) * aspect);
            float tv = Mathf.Tan(vfov / 2f) * Fill, th = Mathf.Tan(hfov / 2f) * Fill;
            float p = pitch * Mathf.Deg2Rad;
            var corners = new List<Vector3>();
            // The bits of i pick the sign on each axis, giving all eight box corners.
            for (int i = 0; i < 8; i++)
                corners.Add(pivot + Vector3.Scale(shipBounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            // With dir pointing from pivot toward the camera, a corner dist nearer the camera must
            // fit its side offset within the frustum at depth D−dist, so D ≥ dist +
            // offset/tangent; e.g. tan(19°)·0.88 ≈ 0.303, so 3 units of vertical offset at dist 0
            // needs about 9.9.
            float needed = 0f;
            for (int i = 0; i < 16; i++)
            {
                float r = i / 16f * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(p) * Mathf.Cos(r), Mathf.Sin(p), Mathf.Cos(p) * Mathf.Sin(r));
                var right = Vector3.Cross(dir, Vector3.up).normalized;
                var up = Vector3.Cross(right, dir).normalized;
                foreach (var c in corners)
                {
                    var o = c - pivot;
                    float dist = Vector3.Dot(o, dir);
                    needed = Mathf.Max(needed, dist + Mathf.Abs(Vector3.Dot(o, right)) / th, dist + Mathf.Abs(Vector3.Dot(o, up)) / tv);
                }
            }
            // Distance is at least 1; the last two arguments are 0.5 and 6 times the box's
            // half-diagonal.
            orbit.Configure(pivot, yaw, pitch, Mathf.Max(needed, 1f), bound * 0.5f, bound * 6f);
        }

        /// <summary>
        /// Unions renderer world bounds, skipping renderers with no mesh or with no triangle
        /// submesh; with none left it returns zero-sized bounds.
        /// </summary>
        static Bounds WorldMeshBounds(Transform t)
        {
            bool first = true; Bounds b = default;
            foreach (var mr in t.GetComponentsInChildren<MeshRenderer>())
            {
                var mf = mr.GetComponent<MeshFilter>();
                if (mf?.sharedMesh == null || Enumerable.Range(0, mf.sharedMesh.subMeshCount).All(i => mf.sharedMesh.GetTopology(i) != MeshTopology.Triangles)) continue;
                if (first) { b = mr.bounds; first = false; } else b.Encapsulate(mr.bounds);
            }
            return b;
        }

        /// <summary>
        /// Collects hull triangles in model-local space by mapping each vertex child to world to
        /// model; meshes not readable on the CPU are skipped.
        /// </summary>
        void ComputeAnchors(Transform model, string defId, float L, float B, float T, float H, float lift)
        {
            var tris = new List<(Vector3 a, Vector3 b, Vector3 c)>();
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>())
            {
                var m = mf.sharedMesh;
                if (m == null || !m.isReadable) continue;
                var v = m.vertices;
                for (int i = 0; i < v.Length; i++) v[i] = model.InverseTransformPoint(mf.transform.TransformPoint(v[i]));
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    if (m.GetTopology(s) != MeshTopology.Triangles) continue;
                    var tri = m.GetTriangles(s);
                    for (int k = 0; k + 2 < tri.Length; k += 3)
                        tris.Add((v[tri[k]], v[tri[k + 1]], v[tri[k + 2]]));
                }
            }
            // Möller–Trumbore ray–triangle test over every triangle; it accepts either winding and
            // returns the nearest hit beyond 1e-4, or null.
            Vector3? Hit(Vector3 origin, Vector3 dir)
            {
                float best = float.MaxValue;
                foreach (var (ta, tb, tc) in tris)
                {
                    var e1 = tb - ta; var e2 = tc - ta;
                    var pvec = Vector3.Cross(dir, e2);
                    float det = Vector3.Dot(e1, pvec);
                    if (Mathf.Abs(det) < 1e-9f) continue;
                    float inv = 1f / det;
                    var tv = origin - ta;
                    float u = Vector3.Dot(tv, pvec) * inv;
                    if (u < 0f || u > 1f) continue;
                    var qv = Vector3.Cross(tv, e1);
                    float vv = Vector3.Dot(dir, qv) * inv;
                    if (vv < 0f || u + vv > 1f) continue;
                    float d = Vector3.Dot(e2, qv) * inv;
                    if (d > 1e-4f && d < best) best = d;
                }
                return best < float.MaxValue ? origin + dir * best : (Vector3?)null;
            }
            // A null defId is looked up as an empty string and so also falls back.
            var list = Slots.TryGetValue(defId ?? "", out var dict) ? dict : Slots["krazownik"];
            foreach (var (facet, sp) in list)
            {
                // For "dziala" on "krazownik" with L=145, z = 0.32413793·145 ≈ 47.0.
                float z = sp.Z * L;
                Vector3? hit; Vector3 outward;
                if (sp.Side)
                {
                    // Board 1 gives b = -1: the ray starts at x = -4B, travels toward +x and the
                    // outward normal is -x; with Y=0.2 and T=0.6 it runs at y=0.12.
                    int b = -sp.Board;
                    float y = sp.Y * T;
                    outward = new Vector3(b, 0f, 0f);
                    hit = Hit(new Vector3(b * B * 4f, y, z), new Vector3(-b, 0f, 0f));
                    // A side ray below the waterline that misses is retried at y=0.
                    if (hit != null) hit = new Vector3(hit.Value.x, y, hit.Value.z);
                    else if (sp.Y < 0f) hit = Hit(new Vector3(b * B * 4f, 0f, z), new Vector3(-b, 0f, 0f));
                }
                else
                {
                    outward = Vector3.up;
                    // The ray starts H+L above the centerline, so the first surface it meets is
                    // the highest one at that z.
                    hit = Hit(new Vector3(0f, H + L, z), Vector3.down);
                }
                // With no hit the anchor sits at half beam on a side, the -x side for top slots,
                // facing outward.
                if (hit == null)
                {
                    int b = -(sp.Side ? sp.Board : 1);
                    hit = new Vector3(b * B * 0.5f, 0f, z);
                    outward = new Vector3(b, 0f, 0f);
                }
                // Anchors are pushed off the surface by lift along their outward normal.
                Anchors[facet] = (hit.Value + outward * lift, outward);
            }
        }
    }
}
