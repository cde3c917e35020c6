using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// The home base as a walkable constructed island — in two eras. Adjacency
    /// bridges are derived from plot coordinates, so adding a plot connects automatically.
    /// </summary>
    public class BaseScene : MonoBehaviour
    {
        private const float S = 20f, T = 1.2f, PlotR = 14f, ModelScale = 25f / 3.75f;
        private const float DeckRadius = 105f;
        private readonly Dictionary<string, GameObject> buildings = new Dictionary<string, GameObject>();
        private Transform root;
        private int shownEra;
        private Camera cam;
        private CameraOrbit orbit;
        private Light sun, fill;

        /// <summary>Where each building stands on the base island, in local metres.</summary>
        public readonly Dictionary<string, Vector3> Anchors = new Dictionary<string, Vector3>();
        /// <summary>Who is walking and working on the base.</summary>
        public People People { get; private set; }

        /// <summary>
        /// Where base chrome should sit right now: the plots of the base island,
        /// or the whole station seen from outside. One value for both, so the fleet
        /// pill, the pick and the clicks aim at the same place.
        /// </summary>
        public Dictionary<string, Vector3> ActiveAnchors =>
            IsExterior && exterior != null ? exterior.Anchors : Anchors;

        private Exterior exterior;

        /// <summary>Held so the exterior can be dressed the moment it opens.</summary>
        private JObject lastCard;

        /// <summary>The status-tag lift over a plot, down where the whole station is in view.</summary>
        public float TagLift => IsExterior ? 2f : 16f;

        /// <summary>Whether a building's model actually occupies its plot right
        /// now. An empty slot stops being a free draw: it is bare ground with
        /// nothing to ask about.</summary>
        public bool SlotShown(string id) =>
            exterior != null && exterior.Visible(id);

        /// <summary>
        /// Whether the station is seen from outside. The base root is hidden rather
        /// than destroyed, so toggling back is no reload and the People/clicks still
        /// point at their own objects.
        /// </summary>
        public bool IsExterior { get; private set; }

        public void SetExterior(bool on)
        {
            // Returns only when nothing would change: same mode, and for the exterior the station
            // already exists. Turning on with a null exterior falls through so it gets built.
            if (on == IsExterior && (!on || exterior != null)) return;
            IsExterior = on;

            // The exterior is built lazily on first use and then kept, so later toggles only flip
            // it active; it is dressed at once from the last card Show received.
            if (on && exterior == null)
            {
                exterior = Exterior.Build(transform);
                if (lastCard != null) exterior.Show(lastCard);
            }

            exterior?.gameObject.SetActive(on);
            if (root != null) root.gameObject.SetActive(!on);
            // Sun and fill belong to the base island; the exterior supplies its own lighting
            // through ApplyAmbient, so both are switched off while it is in view.
            sun.gameObject.SetActive(!on);
            fill.gameObject.SetActive(!on);

            if (on)
            {
                var v = Exterior.View;
                orbit.Configure(v.target, v.yaw, v.pitch, v.dist, 22f, 420f);
                // From outside there is no room to be "in", so the yaw is free and the
                // pitch wide — down toward the quay or up at the domes.
                orbit.Controls(false, 0, ExteriorPitch.Pitch, ExteriorPitch.Orbit);
                cam.fieldOfView = 40f;
                exterior.ApplyAmbient();
            }
            else
            {
                // Going back inside restores the interior framing and then reapplies the base
                // ambient through OnEnable, since the exterior overwrote RenderSettings.
                InteriorView();
                OnEnable();
            }
        }

        /// <summary>
        /// Interior framing — also the state a session starts in, which is why Show
        /// leaves the mode alone.
        /// </summary>
        private void InteriorView()
        {
            orbit.Configure(new Vector3(0f, 6f, 4f), 173f, 24f, 132f, 22f, 330f);
            orbit.Controls(true, DeckRadius, InteriorPitch.Pitch, InteriorPitch.Orbit);
            cam.fieldOfView = 40f;
        }

        /// <summary>A touch on chrome that is not the pick (the fleet pill): anchor, and
        /// ride along like a click on the building would.</summary>
        public void Focus(string id)
        {
            if (IsExterior)
            {
                // Outside, only a visible slot can be focused; an empty building slot is bare
                // ground and is ignored.
                if (exterior.Anchors.TryGetValue(id, out var o) && exterior.Visible(id)) orbit.FocusOn(o, 48f);
                return;
            }
            // The lift of two metres aims the focus a little above the plot's anchor height.
            if (Anchors.TryGetValue(id, out var a)) orbit.FocusOn(a + Vector3.up * 2f, 58f);
            People?.Wave(id);
        }

        /// <summary>Walks one greeter toward the camera on entry, the way a dock hand
        /// meets a visitor. Left where it finishes — asked once when the scene opens.</summary>
        public void GreetAtStart(string kind)
        {
            var where = People?.GreetNearest(kind, cam.transform.position);
            if (!where.HasValue) return;
            orbit.FocusOn(where.Value + Vector3.up, 24f);
        }

        /// <summary>A click goes to a person first, then to the nearest anchor whose
        /// pick radius on screen holds it.</summary>
        private void OnClick(Vector2 screen)
        {
            // People are picked only inside, and a hit on a person consumes the click before any
            // building is considered.
            if (!IsExterior && People != null && People.Pick(cam, screen)) return;
            string best = null;
            float bestDistance = float.MaxValue;
            foreach (var (id, at) in ActiveAnchors)
            {
                if (IsExterior && !exterior.Visible(id)) continue;
                var centre = cam.WorldToScreenPoint(at);
                // A point behind the camera projects with z <= 0 and would give a mirrored screen
                // position, so it is skipped.
                if (centre.z <= 0f) continue;
                // The pick radius is measured on screen by projecting a point one plot radius to
                // the camera's right, so it shrinks with distance. Among anchors whose radius
                // holds the click, the one whose centre is nearest wins.
                var edge = cam.WorldToScreenPoint(at + cam.transform.right * (IsExterior ? exterior.PickRadius(id) : PlotR));
                float radius = Vector2.Distance(centre, edge);
                float distance = Vector2.Distance(screen, centre);
                if (distance < radius && distance < bestDistance)
                {
                    best = id;
                    bestDistance = distance;
                }
            }
            if (best == null) return;
            Focus(best);
            BuildingClicked?.Invoke(best);
        }

        void Awake()
        {
            // The scene creates its own camera and lights instead of using ones placed in the
            // scene, and tags the camera MainCamera so lookups by tag find it.
            cam = new GameObject("Kamera").AddComponent<Camera>();
            cam.transform.SetParent(transform, false);
            cam.tag = "MainCamera";
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color32(0x28, 0x49, 0x5c, 0xff);
            cam.farClipPlane = 4000;
            orbit = cam.gameObject.AddComponent<CameraOrbit>();
            // The camera starts in the interior framing, which is why Show never sets the mode.
            InteriorView();
            orbit.Clicked += OnClick;

            sun = new GameObject("Słońce").AddComponent<Light>();
            sun.transform.SetParent(transform, false);
            sun.type = LightType.Directional;
            sun.color = new Color32(0xff, 0xd9, 0xa0, 0xff);
            sun.intensity = 1.35f;
            sun.shadows = Gfx.SunShadows;
            sun.transform.rotation = Quaternion.LookRotation(-new Vector3(-0.55f, 0.35f, -0.8f).normalized);

            fill = new GameObject("Doświetlenie").AddComponent<Light>();
            fill.transform.SetParent(transform, false);
            fill.type = LightType.Directional;
            fill.color = new Color32(0xdb, 0xe4, 0xf0, 0xff);
            fill.intensity = 0.35f;
            fill.transform.rotation = Quaternion.LookRotation(-new Vector3(0.9f, 1.6f, -2.2f).normalized);
        }

        void OnEnable()
        {
            if (IsExterior && exterior != null) { exterior.ApplyAmbient(); return; }
            // Era 0 means no base has been shown yet, so the look falls back to era 1.
            EraLook.Of(Mathf.Max(1, shownEra)).Apply(true);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color32(0x9f, 0xb4, 0xcf, 0xff);
            RenderSettings.ambientEquatorColor = new Color32(0xb8, 0xa2, 0x8a, 0xff);
            RenderSettings.ambientGroundColor = new Color32(0x2c, 0x3a, 0x44, 0xff);
        }

        /// <summary>Negated X mirrors the whole scene, so every building is placed
        /// the same way, no per-model fix.</summary>
        private static Vector3 U(float x, float y, float z) { return new Vector3(-x, y, z); }
        /// <summary>
        /// Takes an angle in radians and negates it for Unity's yaw. Together with U's mirrored X,
        /// this keeps headings computed in the unmirrored plane correct.
        /// </summary>
        private static Quaternion Yaw(float radians) { return Quaternion.Euler(0, -radians * Mathf.Rad2Deg, 0); }

        // Everything is derived from plot coordinates — adding a plot here is enough to
        // place it and to bridge it to its neighbours.
        private static readonly (string id, int q, int r)[] Plots =
        {
            ("admiralicja",    0,  0), ("stocznia",    -1,  1), ("dok",        0,  1),
            ("magazyn",        1,  0), ("laboratorium", 1, -1), ("kamieniolom", 0, -1),
            ("tartak",        -1,  0), ("obrona",      -2,  2), ("obrona",     2,  0),
            ("obrona",         0, -2), ("park",         -1,  2), ("park",       1, -2),
            ("park",          -1, -1), ("elektrownia",  2, -1), ("akademia",    1,  1),
            ("siedziba",      -2,  1), ("rafineria",    2, -2),
            ("reserved",       0,  2), ("reserved",    -2,  0),
        };

        private static readonly HashSet<string> Civic = new HashSet<string> { "admiralicja", "akademia", "laboratorium", "magazyn", "siedziba", "park", "dok" };
        private static readonly HashSet<string> Buildable = new HashSet<string> { "rafineria", "siedziba" };

        /// <summary>
        /// Axial hex to plane with flat-top spacing: x = 1.5·S·q, z = √3·S·(r + q/2). For S = 20,
        /// the plot (1, -1) lands at x = 30, z = 34.64·(-0.5) ≈ -17.3.
        /// </summary>
        private static (float x, float z) Hex(int q, int r) => (S * 1.5f * q, S * Mathf.Sqrt(3) * (r + q / 2f));
        /// <summary>
        /// admiralicja stands on the large plot and reserved plots on the free-plot model; every
        /// other kind shares the standard plot.
        /// </summary>
        private static string Plot(string kind, int era) => $"baza/otoczenie/{(kind == "admiralicja" ? "dzialka_duza" : kind == "reserved" ? "dzialka_wolna" : "dzialka")}_e{era}";
        /// <summary>
        /// Civic kinds load from the era's urzedy folder; everything else counts as industry.
        /// </summary>
        private static string Building(string kind, int era) => $"baza/era{era}_{(Civic.Contains(kind) ? "urzedy" : "przemysl")}/{kind}";

        /// <summary>Neighbour offsets on the axial grid.</summary>
        private static readonly (int q, int r)[] Neighbours =
        {
            (1, 0), (1, -1), (0, -1), (-1, 0), (-1, 1), (0, 1),
        };

        /// <summary>Pitch limits of the camera, inside the base and outside the station.</summary>
        private static readonly (float Pitch, float Orbit) InteriorPitch = (21f, 76f);
        private static readonly (float Pitch, float Orbit) ExteriorPitch = (10f, 78f);

        public event System.Action<string> BuildingClicked;

        /// <summary>Dissolves the shown base so the next one draws from its own numbers,
        /// not by diffing against these — and releases the greetings, which belong to
        /// the player they were drawn for.</summary>
        public void Clear()
        {
            // Destroy is deferred to the end of the frame, so root is also nulled now and no later
            // call in this frame builds onto the dying hierarchy.
            if (root != null) Destroy(root.gameObject);
            root = null;
            People = null;
            // Back in the galaxy the driver's next Layout(false) restores its own
            // chrome; the base's plot anchors would still be pointing over it.
            if (IsExterior) SetExterior(false);
            if (exterior != null) Destroy(exterior.gameObject);
            exterior = null;
            lastCard = null;
            buildings.Clear();
            Anchors.Clear();
            // The cached children of root are nulled so the next Show rebuilds them under the new
            // root instead of touching destroyed objects.
            berths = null;
            berthKey = null;
            rig = null;
            crane = null;
            progressRing = null;
            rigPlot = null;
            yardSparks = null;
        }

        /// <summary>
        /// Every enqueued repair of this base as one deck: which units, when they
        /// are due, and how long each one takes. Null when nothing is being mended
        /// any more. The fallback is for older cards, from before per-vessel durations.
        /// </summary>
        internal static (HashSet<string> fleetIds, long finishAt, System.Func<JObject, float> seconds)? RepairOf(JObject card)
        {
            // There is no repair to show while the repair waits for its fleet, or when there is no
            // inProgress object.
            if (card["repair"]?["inProgress"] is not JObject rep
                || (bool?)card["repair"]?["waitingForFleet"] == true) return null;
            var finish = (long?)rep["finishAt"] ?? 0;
            // A deadline already past counts as no repair, even if the card still lists one.
            if (finish <= Ui.Now) return null;
            var ids = new HashSet<string>(
                (rep["fleetIds"] as JArray)?.Select(x => (string)x) ?? Enumerable.Empty<string>());
            // When neither the fleet nor the card gives a duration, the fallback is one second.
            // Each duration is floored at one second, so a fleet reporting 0 s gets 1000 ms and
            // never causes a divide by zero downstream.
            var fallback = (float?)card["repair"]?["seconds"] ?? 1f;
            return (ids, finish,
                f => 1000f * Mathf.Max(1f, (float?)(f["repair"] as JObject)?["seconds"] ?? fallback));
        }

        /// <summary>A fleet's lead unit's health, 0 to 1.</summary>
        internal static float HealthOf(JObject f) =>
            Mathf.Clamp01(((float?)f["units"][0]["hp"] ?? 0f) / Mathf.Max(1f, (float?)f["units"][0]["maxHp"] ?? 1f));

        /// <summary>
        /// One ship at its berth: the hull dimmed as far as its HP says, wreck
        /// effects once it is lost, and repair effects while it is being mended.
        /// </summary>
        internal static async Task DecorateBerth(Transform ship, string defId, float health,
            float length, long repairFinish, float repairTotalMs)
        {
            await LoadBerthShip(ship, defId, health, length);
            // The holder can be destroyed while the model loads, for example when the berths are
            // redressed, and a destroyed Unity object compares equal to null.
            if (ship == null) return;
            var box = Models.LocalBoundsOf(ship);
            // A zero-size box means the model did not fill, so no effects are attached.
            if (box.size == Vector3.zero) return;
            var height = box.max.y * ship.localScale.x;
            // Loss takes precedence over repair. A fully healthy ship gets no repair effects even
            // if it is still listed.
            if (health <= 0f) BerthFx.Wreck(ship, length, height);
            else if (repairFinish > 0 && health < 0.999f)
                BerthFx.Repair(ship, length, height, box.size.x * ship.localScale.x, repairFinish, repairTotalMs);
        }

        // Anchored to the plot's own rim, not to the building model, whose footprint
        // differs between kits.
        private static readonly (float x, float z, float yaw)[] BerthSpots =
        {
            (-5.2f, -0.6f, 0f), (5.2f, -0.6f, 180f), (0f, -0.2f, 0f),
        };

        /// <summary>Shown hull length per design, so a drednot reads at what it is.</summary>
        private static readonly Dictionary<string, float> DockLengths = new Dictionary<string, float>
        {
            ["drednot"] = 1.0f, ["krazownik"] = 0.87f, ["torpedowiec"] = 0.68f, ["wydobywczy"] = 0.68f,
            ["pancernik"] = 1.06f, ["lotniskowiec"] = 1.06f, ["okret_podwodny"] = 0.5f, ["frachtowiec"] = 0.8f,
        };

        private Transform berths;
        private string berthKey;

        private void ShowFleet(JObject card)
        {
            // Only fleets at home shelter in the harbour itself.
            var fleets = (card["fleets"] as JArray)?.OfType<JObject>()
                .Where(f => (bool?)f["atHome"] == true && (f["units"] as JArray)?.Count > 0)
                .OrderBy(f => ((int?)f["dock"] ?? -1) < 0 ? 1 : 0)
                .ThenBy(f => (int?)f["dock"] ?? 0)
                .Take(BerthSpots.Length).ToList() ?? new List<JObject>();

            // Mended ships still berth, with the repair effects on them.
            var repair = RepairOf(card);
            // The redraw key is each lead unit's design and health rounded to a whole percent,
            // plus the repair set and its deadline. Health drifting by less than half a percent
            // does not rebuild the ships.
            var key = string.Join(",", fleets.Select(f => $"{(string)f["units"][0]["defId"]}:{Mathf.RoundToInt(100 * HealthOf(f))}"))
                + "|" + (repair.HasValue
                    ? string.Join(",", repair.Value.fleetIds) + ":" + repair.Value.finishAt
                    : "-");
            if (key == berthKey && berths != null) return;
            berthKey = key;
            if (berths == null)
            {
                berths = new GameObject("Stanowiska doku").transform;
                berths.SetParent(root, false);
                // The harbour water disc is made once per root and kept across redraws.
                var (cx, cz) = Hex(0, 1);   // the dock plot
                var water = AddMesh("Woda przystani", Station.Disc("Woda przystani", Vector2.zero, 9.6f, 48), "Woda", shadows: false);
                water.SetParent(berths, false);
                water.localPosition = U(cx, 1.22f, cz);
                var wr = water.GetComponent<MeshRenderer>();
                // The material is cloned so the era's water settings do not change the shared
                // asset.
                wr.material = new Material(wr.sharedMaterial);
                EraLook.Of(Mathf.Max(1, shownEra)).Water(wr.material);
            }
            // Every ship holder is removed before redrawing; only the harbour water is kept,
            // matched by its name.
            for (int i = berths.childCount - 1; i >= 0; i--)
                if (berths.GetChild(i).name != "Woda przystani") Destroy(berths.GetChild(i).gameObject);

            var (ox, oz) = Hex(0, 1);     // the dock plot
            for (int i = 0; i < fleets.Count; i++)
            {
                var spot = BerthSpots[i];
                var holder = new GameObject("Okręt").transform;
                holder.SetParent(berths, false);
                holder.localPosition = U(ox + spot.x, 1.28f, oz + spot.z);
                holder.localRotation = Quaternion.Euler(0, spot.yaw, 0);
                var model = (string)fleets[i]["units"][0]["defId"];
                bool mending = repair.HasValue && repair.Value.fleetIds.Contains((string)fleets[i]["id"]);
                DecorateBerth(holder, model, HealthOf(fleets[i]),
                    10f * (DockLengths.TryGetValue(model ?? "", out var l) ? l : 0.8f),
                    mending ? repair.Value.finishAt : 0L, mending ? repair.Value.seconds(fleets[i]) : 1f);
            }
        }

        private BerthFx yardSparks;
        private bool yardLoading;

        /// <summary>
        /// Sparks at the yard's mounts while a repair runs. The mounts come out of
        /// the yard's model, loaded when a repair first shows; after that a dress
        /// only switches them on or off.
        /// </summary>
        private async void ShowYardSparks(JObject card)
        {
            bool busy = RepairOf(card).HasValue;
            // Once built, the sparks only follow the repair state; the model is loaded once per
            // root.
            if (yardSparks != null) { yardSparks.gameObject.SetActive(busy); return; }
            // The yardLoading flag stops overlapping loads when several cards arrive during one
            // await.
            if (!busy || yardLoading) return;
            yardLoading = true;
            var atLoad = root;
            var model = await Models.Load(Building("stocznia", shownEra));
            yardLoading = false;
            // The root may have been cleared or replaced during the load; in that case the sparks
            // would be parented to a dead or wrong station.
            if (atLoad != root || root == null) return;
            if (!(model?.Info?["mounts"]?["sparks"] is JArray all)) return;
            var (_, hq, hr) = Plots.First(p => p.id == "stocznia");
            var (sx, sz) = Hex(hq, hr);
            yardSparks = BerthFx.Sparks(root, all.OfType<JArray>().Where(s => s.Count == 3)
                .Select(s => U(sx - (float)s[0] / 10f * ModelScale, T + (float)s[2] / 10f * ModelScale,
                    sz + (float)s[1] / 10f * ModelScale)), 2f);
            // The card that was current when the load finished decides visibility, not the one
            // that started the load.
            yardSparks.gameObject.SetActive(RepairOf(lastCard ?? card).HasValue);
        }

        /// <summary>
        /// Drops a client-built ship on its berth plate and scales the hull to the
        /// length its class stands at, then dims its paint as its health says.
        /// Static and model-shaped so the galaxy's systems view can berth the same
        /// hulls on the same repair plates without a second copy of this.
        /// </summary>
        internal static async Task LoadBerthShip(Transform ship, string defId, float health, float length)
        {
            if (!await Models.Fill(ship, RoomScene.ShipModel(defId))) return;
            // The holder may have been destroyed during the await.
            if (ship == null) return;
            var box = Models.LocalBoundsOf(ship);
            var footprint = Mathf.Max(box.size.x, box.size.z);
            // Uniform scale makes the larger horizontal extent equal the requested length. A
            // footprint of 2 with length 8.7 gives a scale of 4.35.
            if (footprint > 0.001f) ship.localScale = Vector3.one * (length / footprint);
            if (health >= 0.999f) return;
            // Both the glTF and URP colour property names are tried, because materials may carry
            // either one.
            int tint = Shader.PropertyToID("baseColorFactor"), tintU = Shader.PropertyToID("_BaseColor");
            foreach (var r in ship.GetComponentsInChildren<Renderer>())
            {
                // Reading materials returns per-renderer instances, so the tint never changes
                // shared assets. The array must be assigned back for the change to take effect.
                var mats = r.materials;
                foreach (var m in mats)
                {
                    var id = m.HasProperty(tint) ? tint : m.HasProperty(tintU) ? tintU : -1;
                    if (id < 0) continue;
                    // Flat kit paints were chosen to meet another kit's white guns, not
                    // next to black plate — only dockyard-class paint and its top deck
                    // dim under damage, everything else keeps its colours.
                    bool dims = m.name.StartsWith("hull") || m.name.StartsWith("upper");
                    // A lost ship darkens everything: hull paint to 12 %, the rest to 5 %. A
                    // damaged ship dims hull paint linearly from 50 % at 0 HP to 100 % at full HP;
                    // other paint is left unchanged.
                    float k = health <= 0f ? (dims ? 0.12f : 0.05f)
                        : dims ? 0.5f + 0.5f * health : 1f;
                    var c = m.GetColor(id);
                    m.SetColor(id, new Color(c.r * k, c.g * k, c.b * k, c.a));
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// A construction rig that appears on its plot for as long as an upgrade
        /// is being built, with a ring that closes as the build runs.
        /// </summary>
        Transform rig, crane, progressRing;
        string rigPlot;
        long rigFinishAt;
        float rigTotal;

        private void ShowConstruction(JObject card)
        {
            var active = (card["upgrades"] as JArray)?.OfType<JObject>()
                .FirstOrDefault(u => u?["building"] != null);
            // Falls back to the single upgrade a card may carry.
            active ??= card["upgrade"] as JObject;
            var id = (string)active?["building"];
            // For an id with no plot, FirstOrDefault yields a default tuple whose null id hides
            // the rig.
            var (pid, pq, pr) = Plots.FirstOrDefault(p => p.id == id);
            if (id == null || pid == null)
            {
                if (rig != null) rig.gameObject.SetActive(false);
                rigPlot = null;
                return;
            }
            rigFinishAt = (long?)active["finishAt"] ?? 0;
            // The total is taken from the building's nextSeconds, with a default of 60 s and a
            // floor of 1 s, and converted to ms to match finishAt.
            rigTotal = Mathf.Max(1f, (float?)card["buildings"]?[id]?["nextSeconds"] ?? 60f) * 1000f;
            if (rig == null) BuildRig();
            rig.gameObject.SetActive(true);
            if (rigPlot != id)
            {
                rigPlot = id;
                var (cx, cz) = Hex(pq, pr);
                rig.localPosition = U(cx, 0f, cz);
                // The rig is built for a standard plot, so it is scaled by S/PlotR (about 1.43) on
                // the large admiralicja plot.
                rig.localScale = Vector3.one * ((id == "admiralicja" ? S : PlotR) / PlotR);
                // Setting rigShown to -1 forces the next Update to redraw the ring.
                rigShown = -1f;     // rebuild the arc against the new scale
            }
        }

        private void BuildRig()
        {
            void Box(Transform parent, Vector3 at, Vector3 size, Material m)
            {
                var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the rig does not intercept clicks or physics.
                Destroy(o.GetComponent<Collider>());
                o.transform.SetParent(parent, false);
                o.transform.localPosition = at;
                o.transform.localScale = size;
                o.GetComponent<MeshRenderer>().sharedMaterial = m;
            }
            rig = new GameObject("Rusztowanie").transform;
            rig.SetParent(root, false);
            var gold = RigMaterial(new Color32(0xd0, 0x8a, 0x3c, 0xff));
            var steel = RigMaterial(new Color32(0x1b, 0x1f, 0x26, 0xff));
            foreach (var (px, pz) in new[] { (-6f, -6f), (6f, -6f), (6f, 6f), (-6f, 6f) })
            {
                Box(rig, new Vector3(px, 5.7f, pz), new Vector3(0.5f, 9f, 0.5f), gold);
            }
            Box(rig, new Vector3(0, 10.2f, -6), new Vector3(12.5f, 0.4f, 0.4f), gold);
            Box(rig, new Vector3(0, 10.2f, 6), new Vector3(12.5f, 0.4f, 0.4f), gold);
            Box(rig, new Vector3(-6, 10.2f, 0), new Vector3(0.4f, 0.4f, 12.5f), gold);
            Box(rig, new Vector3(6, 10.2f, 0), new Vector3(0.4f, 0.4f, 12.5f), gold);
            crane = new GameObject("Dźwig").transform;
            crane.SetParent(rig, false);
            crane.localPosition = new Vector3(0, 10.6f, 0);
            Box(crane, Vector3.zero, Vector3.one * 0.6f, steel);
            Box(crane, new Vector3(2.5f, 0.3f, 0), new Vector3(9, 0.35f, 0.35f), gold);
            Box(crane, new Vector3(6, -2.0f, 0), new Vector3(0.06f, 4.0f, 0.06f), steel);
            Box(crane, new Vector3(6, -4.6f, 0), new Vector3(1.2f, 1.0f, 1.2f), steel);

            // The ring is two-tone: a faint full track with the progress fill just above it.
            var track = new GameObject("Tor postępu").transform;
            track.SetParent(rig, false);
            track.localPosition = new Vector3(0, 1.3f, 0);
            track.gameObject.AddComponent<MeshFilter>().sharedMesh = GalaxyScene.RingMesh(10.2f, 11.2f, 48);
            var tr = track.gameObject.AddComponent<MeshRenderer>();
            tr.sharedMaterial = RingMaterial(new Color(1f, 0.69f, 0.38f, 0.18f));
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            progressRing = new GameObject("Postęp").transform;
            progressRing.SetParent(rig, false);
            progressRing.localPosition = new Vector3(0, 1.32f, 0);
            progressRing.gameObject.AddComponent<MeshFilter>();
            var rr = progressRing.gameObject.AddComponent<MeshRenderer>();
            rr.sharedMaterial = RingMaterial(new Color(1f, 0.69f, 0.38f, 0.9f));
            rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static Material RigMaterial(Color32 c)
        {
            var m = new Material(Resources.Load<Material>("Materials/Poklad"));
            m.SetColor("_BaseColor", c);
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetFloat("_Metallic", 0.3f);
            m.SetFloat("_Smoothness", 0.4f);
            return m;
        }

        /// <summary><paramref name="fraction"/>: how much of the circle the arc
        /// occupies, counter-clockwise from the top.</summary>
        internal static Mesh RingSector(float inner, float outer, float fraction)
        {
            // The arc uses 48 segments per full circle, with at least 2. A fraction of 0.3 gives
            // 15 segments.
            int n = Mathf.Max(2, Mathf.CeilToInt(48 * fraction));
            var v = new List<Vector3>();
            var tri = new List<int>();
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.PI / 2 - fraction * Mathf.PI * 2 * i / n;   // counter-clockwise
                var d = new Vector3(-Mathf.Cos(a), 0, Mathf.Sin(a));        // (-cos, 0, sin) is the ring's U axis
                v.Add(d * inner);
                v.Add(d * outer);
                if (i == 0) continue;
                int o = (i - 1) * 2;
                // Each quad is emitted in both windings so the flat ring shows from above and
                // below without a two-sided shader.
                tri.AddRange(new[] { o, o + 1, o + 2, o + 1, o + 3, o + 2, o, o + 2, o + 1, o + 1, o + 2, o + 3 });
            }
            var m = new Mesh { name = "Postęp rozbudowy" };
            m.SetVertices(v);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            return m;
        }

        private static Material RingMaterial(Color c)
        {
            var m = new Material(Resources.Load<Material>("Materials/Dym"));
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetColor("_BaseColor", c);
            return m;
        }

        /// <summary>
        /// Turns the crane and closes the ring against the upgrade's real deadline.
        /// The ring is rebuilt only when it has moved by a visible step.
        /// </summary>
        private void Update()
        {
            if (rig == null || !rig.gameObject.activeSelf) return;
            crane.localRotation = Quaternion.Euler(0, Gfx.Time * 0.35f * Mathf.Rad2Deg, 0);
            // The fraction is the elapsed share of the build. It is clamped to at least 0.002 so
            // the ring never becomes an empty mesh.
            float frac = Mathf.Clamp(1 - Mathf.Max(0, rigFinishAt - Ui.Now) / rigTotal, 0.002f, 1f);
            // The ring mesh is rebuilt only after a change of 0.4 % or more, rather than every
            // frame.
            if (Mathf.Abs(frac - rigShown) < 0.004f) return;
            rigShown = frac;
            var sweep = progressRing.GetComponent<MeshFilter>();
            // The previous sector mesh is destroyed before it is replaced, so meshes do not pile
            // up.
            if (sweep.sharedMesh != null) Destroy(sweep.sharedMesh);
            sweep.sharedMesh = RingSector(10.2f, 11.2f, frac);
        }

        private float rigShown = -1;
        // Decor detail tier, taken from the admiralicja's level.
        int detailTier = 1;

        /// <summary>Places the building model on every plot that has none yet, and
        /// dresses the fleet, the construction and the people from the card.</summary>
        public void Show(JObject baseCard)
        {
            // A global era override wins over the card, and the result is clamped to the two eras
            // that have assets.
            var cardEra = RoomScene.EraOverride > 0 ? RoomScene.EraOverride : (int?)baseCard["era"]?["current"] ?? 1;
            var era = Mathf.Clamp(cardEra, 1, 2);
            if (root == null || era != shownEra)
            {
                // A change of era rebuilds the whole station, because every model path carries the
                // era.
                Clear();
                shownEra = era;
                root = new GameObject("Stacja").transform;
                root.SetParent(transform, false);
                BuildStation(era);
            }
            foreach (var (kind, q, r) in Plots)
            {
                if (kind == "reserved") continue;
                int level = (int?)baseCard["buildings"]?[kind]?["level"] ?? 1;
                string key = $"{kind}:{q},{r}";
                // Only buildable kinds can be missing; a level of 0 or below leaves their plot
                // empty.
                if (Buildable.Contains(kind) && level < 1) continue;   // empty plot
                var (x, z) = Hex(q, r);
                // Buildings are keyed by kind and plot, so repeated Shows add only the ones that
                // are new. A building is never removed here until the next Clear.
                if (buildings.ContainsKey(key)) continue;
                buildings[key] = Place(Building(kind, era), U(x, T, z), Quaternion.identity, key);
            }
            int admiraltyLevel = (int?)baseCard["buildings"]?["admiralicja"]?["level"] ?? 1;
            // The admiralicja level picks the decor tier: levels 1–3 give tier 1, 4–6 tier 2, and
            // 7 and above tier 3.
            int tier = admiraltyLevel >= 7 ? 3 : admiraltyLevel >= 4 ? 2 : 1;
            if (tier != detailTier)
            {
                detailTier = tier;
                foreach (var d in root.GetComponentsInChildren<BaseDecor>(true)) d.SetTier(tier);
            }
            BaseDecor.SetCountry((string)baseCard["country"] ?? SystemCountry());
            ShowFleet(baseCard);
            ShowConstruction(baseCard);
            ShowYardSparks(baseCard);
            People?.SetLevels(baseCard);
            People?.SetConstruction(rigPlot);
            // The root can be freshly built during the exterior view; this keeps it hidden then.
            root.gameObject.SetActive(!IsExterior);
            lastCard = baseCard;
            exterior?.Show(baseCard);
        }

        /// <summary>Fills a holder with its model and gives era buildings their decor.</summary>
        private async Task Fill(Transform holder, string model)
        {
            try
            {
                if (!await Models.Fill(holder, model) || holder == null) return;
                // Only era buildings get decor; plots, bridges and lamps do not.
                if (model.StartsWith("baza/era", System.StringComparison.Ordinal))
                    await BaseDecor.Attach(holder, model, shownEra, detailTier);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Lamps on every linked plot, at every other lamp spot its plot
        /// model lists.</summary>
        private async Task Lamps(int era, List<(string kind, int q, int r, float x, float z, float radius)> linked)
        {
            var atLoad = root;
            var tile = await Models.Load(Plot("park", era));
            var dock = await Models.Load(Plot("admiralicja", era));
            // If the station was rebuilt during the loads, these lamps would land on the new root
            // or a destroyed one.
            if (atLoad != root) return;
            foreach (var (kind, q, r, x, z, radius) in linked)
            {
                var spots = (kind == "admiralicja" ? dock : tile)?.Info?["lamp_spots"] as JArray;
                if (spots == null) continue;
                // Only every other listed spot gets a lamp.
                for (int i = 0; i < spots.Count; i += 2)
                {
                    var o = spots[i];
                    // Spot X is negated and the spot's Y becomes the plane's Z, matching the
                    // sparks' mapping. Each lamp faces along the spot's offset from its plot
                    // centre.
                    float ox = -(float)o[0] / 10f * ModelScale, oz = (float)o[1] / 10f * ModelScale;
                    Place($"baza/otoczenie/latarnia_e{era}", U(x + ox, T, z + oz),
                        Yaw(Mathf.Atan2(-oz, ox)));
                }
            }
        }

        /// <summary>
        /// Assigns a sample model's textures to a procedural surface by name, the
        /// normal map to _BumpMap and the colour map to _BaseMap.
        /// </summary>
        /// <param name="also">A second material to receive the same maps.</param>
        private async Task Surface(Transform target, string sample, Material also = null)
        {
            var model = await Models.Load(sample);
            var glb = model?.Json;
            if (glb == null || target == null) return;
            var mat = target.GetComponent<MeshRenderer>().material;
            var images = glb["images"] as JArray ?? new JArray();
            foreach (var img in images)
            {
                var name = ModelTextures.NameOf((string)img["uri"] ?? "");
                var tex = ModelTextures.Find(name);
                if (tex == null) continue;
                // A texture's slot comes from its name prefix: n_ goes to the normal map, t_ to
                // the colour map, and anything else is skipped.
                string slot = name.StartsWith("n_") ? "_BumpMap" : name.StartsWith("t_") ? "_BaseMap" : null;
                if (slot == null) continue;
                mat.SetTexture(slot, tex);
                also?.SetTexture(slot, tex);
            }
        }

        private Transform AddMesh(string name, Mesh mesh, string material, bool shadows = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Resources.Load<Material>("Materials/" + material);
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        private GameObject Place(string model, Vector3 at, Quaternion rotation, string name = null)
        {
            var holder = new GameObject(name ?? model).transform;
            holder.SetParent(root, false);
            holder.SetLocalPositionAndRotation(at, rotation);
            holder.localScale = Vector3.one * ModelScale;
            // The fill is not awaited, so holders appear at once and fill in later; failures are
            // logged inside Fill.
            Fill(holder, model);
            return holder.gameObject;
        }

        /// <summary>Local system culture: the country of the station's flag.</summary>
        private static string SystemCountry()
        {
            try
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture.Name;
                var s = culture.IndexOfAny(new[] { '-', '_' });
                // Takes the two letters after the first separator, so "pl-PL" gives "pl". A
                // neutral culture with no region falls through to the device language.
                if (s > 0 && culture.Length >= s + 3)
                    return culture.Substring(s + 1, 2).ToLowerInvariant();
            }
            catch (System.Exception) { }

            // Without a region in the culture, the language the device itself
            // reports picks the flag where it is tied to one nation.
            return Application.systemLanguage switch
            {
                SystemLanguage.Polish => "pl",
                SystemLanguage.English => "gb",
                SystemLanguage.Spanish => "es",
                SystemLanguage.Chinese or SystemLanguage.ChineseSimplified => "cn",
                SystemLanguage.German => "de",
                SystemLanguage.French => "fr",
                SystemLanguage.Italian => "it",
                SystemLanguage.Portuguese => "pt",
                SystemLanguage.Ukrainian => "ua",
                SystemLanguage.Czech => "cz",
                SystemLanguage.Russian => "ru",
                SystemLanguage.Japanese => "jp",
                SystemLanguage.Korean => "kr",
                SystemLanguage.Dutch => "nl",
                _ => null,
            };
        }

        /// <summary>Folder of the station's surroundings models.</summary>
        const string baza = "baza/otoczenie/";

        private void BuildStation(int era)
        {
            EraLook.Of(era).Apply(true);
            AddMesh("Niebo", Resources.GetBuiltinResource<Mesh>("Sphere.fbx"), "Niebo", shadows: false)
                .localScale = Vector3.one * 3000;
            AddMesh("Morze", Station.Disc("Morze", Vector2.zero, 1450f, 72), "Glebia", shadows: false)
                .localPosition = new Vector3(0, -70f, 0);
            EraProps.Build(root, era, new Vector3(-1, 1, 1));
            PatrolFlyer.Build(root, era);

            var floor = AddMesh("Pokład", Station.Deck(128), "Poklad", shadows: true);
            var wall = AddMesh("Ściana basenu", Station.BasinWall(3.4f, 96), "Poklad", shadows: true);
            var wallMat = new Material(Resources.Load<Material>("Materials/Poklad"));
            // A cull mode of 0 is off, so the basin wall renders from both sides.
            wallMat.SetFloat("_Cull", 0);   // seen from both sides
            wall.GetComponent<MeshRenderer>().sharedMaterial = wallMat;
            var basin = AddMesh("Dno basenu", Station.Disc("Dno", Station.Basin, 61f, 72), "Dno", shadows: true);
            basin.localPosition = new Vector3(0, -3.4f, 0);
            var water = AddMesh("Woda", Station.Disc("Woda", Station.Basin, 62f, 72), "Woda", shadows: false);
            water.localPosition = new Vector3(0, -0.8f, 0);
            var waterRenderer = water.GetComponent<MeshRenderer>();
            waterRenderer.material = new Material(waterRenderer.sharedMaterial);
            EraLook.Of(era).Water(waterRenderer.material);
            Surface(floor, $"{baza}poklad_e{era}", wallMat);
            Surface(basin, $"{baza}dno_e{era}");

            // Forty-eight rim pieces are placed around the centre, 7.5° apart.
            for (int i = 0; i < 48; i++) Place($"{baza}obrzeze_e{era}", U(0, T, 0), Yaw(i * Mathf.PI / 24), null);

            var plotInfo = new List<(string kind, int q, int r, float x, float z, float radius)>();
            int reserved = 0;
            foreach (var (kind, q, r) in Plots)
            {
                var (x, z) = Hex(q, r);
                float radius = kind == "admiralicja" ? S : PlotR;

                Place(Plot(kind, era), U(x, T, z), Quaternion.identity, null);
                plotInfo.Add((kind, q, r, x, z, radius));

                // Anchors for the status tags and the clicks.
                if (System.Array.IndexOf(BaseView.Buildings, kind) >= 0) Anchors[kind] = U(x, 7.2f, z);
                else if (kind == "siedziba") Anchors["siedziba"] = U(x, 7.2f, z);
                else if (kind == "dok") Anchors["dok"] = U(x, 7.2f, z);
                else if (kind == "reserved") Anchors[$"dzialka{++reserved}"] = U(x, 3.2f, z);
            }

            // Reserved plots stay unbridged.
            var linked = plotInfo.FindAll(p => p.kind != "reserved");

            // Straight connectors joined end to end between every adjacent pair —
            // derived from coordinates, so new plots bridge automatically.
            for (int i = 0; i < linked.Count; i++)
                for (int j = i + 1; j < linked.Count; j++)
                {
                    var a = linked[i];
                    var b = linked[j];
                    // Two plots are bridged only when their axial difference is one of the six
                    // neighbour offsets.
                    if (System.Array.IndexOf(Neighbours, (b.q - a.q, b.r - a.r)) < 0) continue;

                    float dx = b.x - a.x, dz = b.z - a.z, d = Mathf.Sqrt(dx * dx + dz * dz);
                    // Each end lands on the plot's own quay (radius * 0.866 inradius).
                    float toA = a.radius * 0.866f - 0.6f, toB = b.radius * 0.866f - 0.6f;
                    float len = d - toA - toB;
                    float mx = a.x + dx / d * (toA + len / 2), mz = a.z + dz / d * (toA + len / 2);
                    // Short gaps take the short kit.
                    Place($"{baza}{(len < 9f ? "most_krotki" : "most")}_e{era}", U(mx, T, mz),
                        Yaw(-Mathf.Atan2(dz, dx)));
                }
            Lamps(era, linked);

            People = People.Build(root, linked, era);
        }
    }
}
