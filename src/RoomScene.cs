using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using KeelToOrbit.Schema;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    /// <summary>
    /// Scena 3D pokoju galaktyki: okręty, bazy, bossy, wrogowie, złoża i latające statki ze
    /// stanu serwera, na morzu w granicy pokoju. Kliknięcie wybiera obiekt albo punkt na morzu.
    /// </summary>
    public class RoomScene : MonoBehaviour
    {
        /// <summary>Era forced over the room's own (0: none); BaseScene reads it too.</summary>
        public static int EraOverride;

        public static string ShipModel(string defId) => "okrety/" + (string.IsNullOrEmpty(defId) ? "drednot" : defId);
        public static string FlyerModel(int tier) => $"latajacy/t{Mathf.Max(1, tier)}";

        public readonly Dictionary<string, Entity> Entities = new Dictionary<string, Entity>();
        /// <summary>Entities taken off the board for their death animation; RoomFx drops them when done.</summary>
        public readonly Dictionary<string, Entity> Dying = new Dictionary<string, Entity>();
        public MapState State { get; private set; }
        public MapCamera Map { get; private set; }
        public RoomFx Fx => fx != null ? fx : fx = GetComponent<RoomFx>();
        public string MyPlayerId { get; set; }
        public Func<string, bool> IsAlly { get; set; }
        public event Action<Entity> EntityClicked;
        public event Action<Entity> EntityRightClicked;
        public event Action<Vector2> SeaClicked;

        const float K = 0.1f;            // jednostki świata na jednostkę pokoju: 2400 × 1600 daje 240 × 160
        const float FlyerHeight = 3f;
        static readonly Color32 OwnColor = new Color32(0xFF, 0xC2, 0x7A, 0xFF);
        static readonly Color32 AllyColor = new Color32(0x5D, 0xD6, 0x8A, 0xFF);
        static readonly Color32 EnemyColor = new Color32(0xFF, 0x5A, 0x4A, 0xFF);
        static readonly Color32 HostileColor = new Color32(0x9A, 0x2A, 0x22, 0xFF);
        static readonly Color32 SelectColor = new Color32(0x4D, 0xA3, 0xFF, 0xFF);

        Camera cam;
        Light sun;
        RoomFx fx;
        Transform root;
        Vector2 size;
        int era = 1;
        EraLook look;
        Mesh ringMesh;
        Material ringMat;
        string selected;
        readonly List<Entity> taken = new List<Entity>();
        readonly HashSet<string> seen = new HashSet<string>();

        public class Entity
        {
            public string Id, Kind;          // kind: fleet, base, boss, hostile, node, flyer
            public Transform T, Ring;
            public Vector3 Goal;
            public float Radius;
            public ShipVisuals Ship;
            public SiteVisuals Site;
            // RoomTags: level number in a hexagon (base) or a diamond (boss, hostile), and the
            // resource icon over a node; heights are above T.
            public int Badge;
            public float BadgeY, BadgeSize, Top;
            public bool Hex;
            public string Resource;
            internal Vector3 Heading;
            internal float Yaw;
        }

        void Awake()
        {
            cam = new GameObject("Kamera pokoju").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.tag = "MainCamera";
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(0x28, 0x49, 0x5C, 0xFF);
            cam.fieldOfView = 45;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = 3000;
            Map = cam.gameObject.AddComponent<MapCamera>();
            Map.MinDistance = 6; Map.MinPitch = 25; Map.MaxPitch = 80;
            Map.Clicked += OnClick;
            // A right-click only counts on an entity; the sea takes no quick order.
            Map.RightClicked += screen => { var e = Held ? null : Pick(screen); if (e != null) EntityRightClicked?.Invoke(e); };

            sun = new GameObject("Słońce").AddComponent<Light>();
            sun.transform.SetParent(transform, false);
            sun.type = LightType.Directional;
            sun.shadows = Gfx.SunShadows;
            sun.transform.rotation = Quaternion.LookRotation(-new Vector3(0.55f, 0.2f, 0.8f).normalized);

            ringMesh = GalaxyScene.RingMesh(1f, 1.12f, 48);
            ringMat = new Material(Resources.Load<Material>("Materials/Gwiazda"));
            ringMat.SetColor("_BaseColor", SelectColor);
        }

        void OnEnable()
        {
            // Another scene may have changed the shader globals and ambient while this one slept.
            if (look == null) return;
            look.Apply(false);
            look.Light(sun);
        }

        /// <summary>
        /// Room y grows the opposite way to world z; the room's centre sits at the origin.
        /// </summary>
        public Vector3 World(float x, float y) => new Vector3((x - size.x / 2) * K, 0, -(y - size.y / 2) * K);

        public void Sync(MapState state)
        {
            State = state;
            if (state == null) return;
            if (root == null) Build(state);
            seen.Clear();
            long now = Ui.Now;

            state.fleets.ForEach((id, f) =>
            {
                var e = Keep(id, "fleet", World(f.x, f.y), 1.8f);
                if (e == null) return;
                bool own = f.ownerId == MyPlayerId;
                if (e.Ship == null) e.Ship = ShipVisuals.Attach(e.T, own);
                var units = new List<(string defId, float hp, float hpMax, float sh, float shMax)>();
                f.units.ForEach((_, u) => units.Add((u.defId, u.hp, u.maxHp, u.shield, u.maxShield)));
                e.Ship.Set(units, Owner(f.ownerId), own, Steer(e, f.x, f.y, f.tx, f.ty));
            });
            state.hostiles.ForEach((id, h) =>
            {
                var e = Keep(id, "hostile", World(h.x, h.y), 1.6f);
                if (e == null) return;
                if (e.Ship == null) e.Ship = ShipVisuals.Attach(e.T, false);
                e.Ship.Set(new List<(string, float, float, float, float)> { (h.defId, h.hp, h.maxHp, h.shield, h.maxShield) },
                    HostileColor, false, Steer(e, h.x, h.y, h.tx, h.ty));
                Badge(e, h.level, false, 0.65f, 3f);
            });
            state.flyers.ForEach((id, f) =>
            {
                var e = Keep(id, "flyer", World(f.x, f.y) + Vector3.up * FlyerHeight, 1.8f);
                if (e == null || e.Ship != null) return;
                bool own = f.ownerId == MyPlayerId;
                e.Ship = ShipVisuals.Attach(e.T, own);
                // No units: the visuals keep only the glow and bob, the hull comes from the flyer's own model.
                e.Ship.Set(new List<(string, float, float, float, float)>(), Owner(f.ownerId), own, false);
                _ = LoadFlyer(e.Ship.Model, FlyerModel((int)f.tier));
            });
            state.bases.ForEach((id, b) =>
            {
                var e = Keep(id, "base", World(b.x, b.y), 5f);
                if (e == null) return;
                if (e.Site == null)
                {
                    e.Site = SiteVisuals.Attach(e.T, "base", null, b.ownerId == MyPlayerId);
                    _ = LoadSite(e, $"baza/twierdza_e{Mathf.Clamp(era, 1, 2)}", 8f, 1.3f);
                }
                e.Site.SetShield(b.shieldUntil > now);
                Badge(e, b.level, true, 1.1f, e.Top + 1.3f);
            });
            state.bosses.ForEach((id, b) =>
            {
                var e = Keep(id, "boss", World(b.x, b.y), 3.5f);
                if (e == null) return;
                if (e.Site == null)
                {
                    e.Site = SiteVisuals.Attach(e.T, "boss", null, false, b.flyer);
                    _ = LoadSite(e, b.flyer ? "bossy/niebo" : $"bossy/era{era}", 6.5f, 2.4f);
                }
                e.Site.SetBars(b.hp, b.maxHp, b.shield, b.maxShield);
                // The sky boss glows orange while a raid group or a flyer attack is on it.
                bool raid = b.raidAt > 0;
                state.flyers.ForEach((_, f) => raid |= f.attackBossId == id);
                e.Site.SetRaid(raid);
                Badge(e, b.level, false, 1f, e.Top + 2.4f);
            });
            state.nodes.ForEach((id, n) =>
            {
                var e = Keep(id, "node", World(n.x, n.y), 2f);
                if (e == null || e.Site != null) return;
                e.Site = SiteVisuals.Attach(e.T, "node", n.kind, false);
                e.Resource = n.kind;
                e.Top = 1.5f;
                _ = LoadSite(e, "zloza/" + n.kind, 3.2f, 0);
            });

            // Whatever left the state goes; dying entities are no longer in Entities at all.
            var gone = new List<string>();
            foreach (var id in Entities.Keys) if (!seen.Contains(id)) gone.Add(id);
            foreach (var id in gone) Drop(Entities[id]);
            // Corpses Dying has let go of leave the scene, in case their animation did not.
            taken.RemoveAll(e =>
            {
                if (Dying.ContainsKey(e.Id)) return false;
                if (e.T != null) Destroy(e.T.gameObject);
                return true;
            });
        }

        // Granica, wygląd ery, morze i zasięg kamery: raz, przy pierwszym stanie pokoju.
        void Build(MapState state)
        {
            root = new GameObject("Pokój").transform;
            root.SetParent(transform, false);
            size = new Vector2(state.worldW > 0 ? state.worldW : 2400, state.worldH > 0 ? state.worldH : 1600);
            RoomBounds.Build(root, size.x * K, size.y * K);
            era = Mathf.Clamp(EraOverride > 0 ? EraOverride : Mathf.RoundToInt(state.era), 1, 6);
            look = EraLook.Of(era);
            look.Apply(false);
            look.Light(sun);
            cam.backgroundColor = look.Horizon;

            var sea = new GameObject("Morze", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            sea.SetParent(root, false);
            sea.localRotation = Quaternion.Euler(90, 0, 0);
            // The sea runs well past the border so the horizon never shows its edge.
            sea.localScale = new Vector3(size.x * K * 4, size.y * K * 4, 1);
            sea.GetComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            var mr = sea.GetComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Resources.Load<Material>("Materials/Woda"));
            mr.shadowCastingMode = ShadowCastingMode.Off;
            look.Water(mr.sharedMaterial);

            Map.MaxDistance = Mathf.Max(size.x, size.y) * K * 1.2f;
        }

        /// <summary>
        /// The entity of this id and kind, created on first sight; null while it is dying.
        /// </summary>
        Entity Keep(string id, string kind, Vector3 at, float radius)
        {
            if (id == null) return null;
            seen.Add(id);
            if (Dying.ContainsKey(id)) return null;
            if (Entities.TryGetValue(id, out var e))
            {
                if (e.Kind == kind) { e.Goal = at; return e; }
                Drop(e);
            }
            var t = new GameObject(kind + " " + id).transform;
            t.SetParent(root, false);
            t.position = at;
            var ring = new GameObject("Pierścień", typeof(MeshFilter), typeof(MeshRenderer)).transform;
            ring.SetParent(t, false);
            ring.localPosition = Vector3.up * 0.08f;
            ring.localScale = Vector3.one * (radius * 1.15f);
            ring.GetComponent<MeshFilter>().sharedMesh = ringMesh;
            var r = ring.GetComponent<MeshRenderer>();
            r.sharedMaterial = ringMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            ring.gameObject.SetActive(id == selected);
            return Entities[id] = new Entity { Id = id, Kind = kind, T = t, Ring = ring, Goal = at, Radius = radius, Top = radius };
        }

        void Drop(Entity e)
        {
            Entities.Remove(e.Id);
            if (e.T != null) Destroy(e.T.gameObject);
        }

        static void Badge(Entity e, float level, bool hex, float size, float y)
        {
            e.Badge = Mathf.RoundToInt(level);
            e.Hex = hex;
            e.BadgeSize = size;
            e.BadgeY = y;
        }

        Color32 Owner(string ownerId) =>
            ownerId == MyPlayerId ? OwnColor : IsAlly != null && IsAlly(ownerId) ? AllyColor : EnemyColor;

        /// <summary>
        /// Whether the ship is under way, and its heading if so. A target of (0, 0) means none.
        /// </summary>
        bool Steer(Entity e, float x, float y, float tx, float ty)
        {
            bool moving = (tx != 0 || ty != 0) && Mathf.Abs(tx - x) + Mathf.Abs(ty - y) > 2f;
            if (moving) e.Heading = World(tx, ty) - World(x, y);
            return moving;
        }

        // model budowli: skalowany do podanej szerokości, potem kotwice z meta modelu
        async Task LoadSite(Entity e, string stem, float width, float badgeAbove)
        {
            var body = new GameObject("Model").transform;
            body.SetParent(e.T, false);
            if (!await Models.Fill(body, stem) || body == null) return;
            var b = Models.LocalBoundsOf(body);
            float span = Mathf.Max(b.size.x, b.size.z);
            float scale = span > 0.001f ? width / span : 1f;
            body.localScale = Vector3.one * scale;
            e.Top = Mathf.Max(0.5f, b.max.y * scale);
            if (e.Badge > 0) e.BadgeY = e.Top + badgeAbove;
            var info = (await Models.Load(stem))?.Info;
            if (body != null && e.Site != null) e.Site.Mount(body, info, scale, stem);
        }

        static async Task LoadFlyer(Transform model, string stem)
        {
            var hull = new GameObject("Statek").transform;
            hull.SetParent(model, false);
            if (!await Models.Fill(hull, stem) || hull == null) return;
            var b = Models.LocalBoundsOf(hull);
            hull.localScale = Vector3.one * (3.2f / Mathf.Max(0.001f, Mathf.Max(b.size.x, b.size.z)));
        }

        void Update()
        {
            // Smoothing that does not depend on frame rate; a jump of over 40 units (a ship entering) is not slid.
            float k = 1f - Mathf.Exp(-Time.deltaTime * 5f);
            foreach (var e in Entities.Values)
            {
                if (e.T == null) continue;
                var step = e.Goal - e.T.position;
                e.T.position = step.magnitude > 40f ? e.Goal : e.T.position + step * k;
                if (e.Heading.sqrMagnitude < 0.01f) continue;
                // Ships turn toward their heading by the shorter way round.
                e.Yaw += Mathf.DeltaAngle(e.Yaw, Mathf.Atan2(e.Heading.x, e.Heading.z) * Mathf.Rad2Deg) * k;
                e.T.rotation = Quaternion.Euler(0, e.Yaw, 0);
            }
        }

        public void MarkSelected(string id)
        {
            selected = id;
            foreach (var e in Entities.Values)
                if (e.Ring != null) e.Ring.gameObject.SetActive(e.Id == id);
        }

        public void FlashBoss(string id, bool won)
        {
            if (id != null && Entities.TryGetValue(id, out var e) && e.Site != null) e.Site.Flash(won);
        }

        /// <summary>
        /// Moves the entity from Entities into Dying, so Sync neither redraws nor removes it.
        /// </summary>
        public Entity TakeForDeath(string id)
        {
            if (id == null || !Entities.Remove(id, out var e)) return null;
            Dying[id] = e;
            taken.Add(e);
            return e;
        }

        /// <summary>Everything off the scene, for the next room.</summary>
        public void Clear()
        {
            if (root != null) Destroy(root.gameObject);
            root = null;
            look = null;
            State = null;
            selected = null;
            Entities.Clear();
            Dying.Clear();
            taken.Clear();
            if (Fx != null) Fx.Clear();
        }

        // Clicks wait while a battle or a death under the player's own ship plays.
        bool Held => Fx != null && Fx.HoldLeft > 0;

        void OnClick(Vector2 screen)
        {
            if (Held) return;
            var e = Pick(screen);
            if (e != null) { EntityClicked?.Invoke(e); return; }
            var ray = cam.ScreenPointToRay(screen);
            // A ray that never comes down to the sea picks nothing.
            if (ray.direction.y > -0.0001f) return;
            var p = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            SeaClicked?.Invoke(new Vector2(p.x / K + size.x / 2, -p.z / K + size.y / 2));
        }

        Entity Pick(Vector2 screen)
        {
            Entity best = null;
            float bestScore = 1f;
            // At least 14 pixels at 160 dpi, so small ships far away can still be hit.
            float slop = 14 * Mathf.Max(1, Screen.dpi / 160);
            foreach (var e in Entities.Values)
            {
                if (e.T == null) continue;
                var c = cam.WorldToScreenPoint(e.T.position);
                if (c.z <= 0) continue;
                var edge = cam.WorldToScreenPoint(e.T.position + cam.transform.right * e.Radius);
                float r = Mathf.Max(slop, Vector2.Distance(c, edge));
                // Distance in radii: the entity the pointer sits deepest inside wins.
                float score = Vector2.Distance(screen, c) / r;
                if (score <= bestScore) { bestScore = score; best = e; }
            }
            return best;
        }
    }
}
