/*
 * Builds a procedural exterior view of a space station as a Unity object tree: a sky sphere,
 * lights, a star field, a planet whose surface is baked once on the GPU, a moon, a central dome
 * with a built-up ring, and fourteen slots (six towers and eight docks) placed around it under a
 * mirrored container. Build attaches the component and runs Construct once; Show then reads a JSON
 * account card to switch slot groups, placement markers and level-gated parts on or off. Show also
 * rebuilds docked ships and the flyer, but only when a key string made from the card changes.
 * Update turns glow quads toward the main camera and drives the spins, blinks, turret sweeps and
 * planet rotation. Runtime meshes, materials and textures listed in `owned` are destroyed with the
 * component, while the static Mats set is created once and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// Stacja z zewnątrz: wieże, doki, kopuła z pierścieniem, niebo, planeta i księżyc.
    ///
    /// Geometria idzie partiami: wszystkie bloki pierścienia są w jednej siatce,
    /// okna i detale w drugiej, żeby rysunków było mało.
    /// </summary>
    public class Exterior : MonoBehaviour
    {
        // ---- Widok startowy
        /// <summary>Widok startowy kamery: cel, odchylenie, pochylenie, odległość, pole widzenia i obrót przestrzeni.</summary>
        public static readonly (Vector3 target, float yaw, float pitch, float dist, float fov, float space) View =
            (new Vector3(0, 0, 6), 200.7f, 23.7f, 154, 45, 290);

        /// <summary>Długości zadokowanych jednostek względem pełnego doku (drednot = 1.0).</summary>
        static readonly Dictionary<string, float> DockLengths = new()
        {
            ["drednot"] = 1f, ["krazownik"] = 0.87f, ["torpedowiec"] = 0.68f, ["wydobywczy"] = 0.68f,
            ["pancernik"] = 1.06f, ["lotniskowiec"] = 1.06f, ["okret_podwodny"] = 0.5f, ["frachtowiec"] = 0.8f,
        };

        // ---- Struktura
        sealed class Slot
        {
            /// <summary>
            /// Slot key such as "dok3" or "wieza2"; it keys Anchors and is also the key of the
            /// building entry that Show reads from the card.
            /// </summary>
            public string Id;
            /// <summary>
            /// Compared as a plain string throughout the file; Slots only ever produces these two
            /// values.
            /// </summary>
            public string Kind; // dok | wieza
            /// <summary>
            /// 1-based number within its kind, so "dok" and "wieza" both run 1, 2, …; fleet and
            /// flyer data refer to a dock as N - 1, and the unlock check looks up Kind + (N - 1).
            /// </summary>
            public int N;
            /// <summary>
            /// Angle is in radians around the dome centre, Dist is the radial distance of the slot
            /// centre in space-local units, and R is the platform radius (12.5 for docks, 8 for
            /// towers, where it only sizes the shield ring).
            /// </summary>
            public float Angle, Dist, R;
            /// <summary>Doki zewnętrzne, dalej od pierścienia.</summary>
            public bool Extra;
            /// <summary>
            /// Group holds everything built for the slot and is toggled by building level; Marker
            /// is a separate sibling, so hiding Group does not hide it. Berth and FlyerHolder are
            /// assigned only for docks and stay null on towers.
            /// </summary>
            public Transform Group, Marker, Berth, FlyerHolder;
            /// <summary>
            /// Index 0 is the outline material and index 1 the glow fill instance; Show recolours
            /// both.
            /// </summary>
            public Material[] MarkerMats;
            /// <summary>
            /// Radius reported by PickRadius: 4 for towers, R + 2 (14.5) for docks.
            /// </summary>
            public float PickR;
        }

        /// <summary>
        /// Created by the field initializer, so the list exists before Construct runs; its order
        /// also fixes the order of docks and bays in ShowFleet.
        /// </summary>
        readonly List<Slot> slots = Slots();
        /// <summary>
        /// Objects destroyed in OnDestroy; only what is added here is released by this component,
        /// not the shared Mats.
        /// </summary>
        readonly List<UnityEngine.Object> owned = new();
        /// <summary>
        /// glows are quads turned to the camera rotation every frame; spins are transforms rotated
        /// about their local Z at the stored speed in radians per second.
        /// </summary>
        readonly List<(Transform t, float size)> glows = new(), spins = new();
        /// <summary>
        /// Beacon spheres whose scale is pulsed in Update.
        /// </summary>
        readonly List<Transform> blinks = new();
        /// <summary>
        /// Turret heads that Update sweeps in yaw; each one gets a different phase from its index.
        /// </summary>
        readonly List<Transform> turrets = new();
        /// <summary>
        /// Parts shown only when the admiralty tier computed in Show reaches minTier.
        /// </summary>
        readonly List<(GameObject go, int minTier)> tiered = new();
        /// <summary>
        /// World-space points above each slot, keyed by slot Id and filled in BuildSlot. They are
        /// computed once with space.TransformPoint, so they do not follow later moves of this
        /// object.
        /// </summary>
        public readonly Dictionary<string, Vector3> Anchors = new();
        /// <summary>
        /// space is the X-mirrored container for the station; planet is kept so Update can rotate
        /// it.
        /// </summary>
        Transform space, planet;
        /// <summary>
        /// Kept so the baked planet and atmosphere materials can be owned and destroyed together.
        /// </summary>
        Material planetMat, atmoMat;
        Light sun, core;
        /// <summary>
        /// GPU-baked planet surface; OnDestroy releases it explicitly as well as destroying it.
        /// </summary>
        RenderTexture planetSurf;
        Texture3D noise;
        /// <summary>
        /// Last key applied by ShowFleet and ShowFlyer. Both start null, so the first call never
        /// matches and always builds.
        /// </summary>
        string fleetKey, flyerKey;

        // 12 pozycji na przemian doków i wież + 2 doki zewnętrzne.
        static List<Slot> Slots()
        {
            // Positions around the dome, traced: i = 0 gives dok1 at 52° on Dist 50, i = 1 gives
            // wieza1 at 82° on Dist 19, and so on up to i = 11, wieza6 at 382° (22°).
            var list = new List<Slot>();
            for (int i = 0; i < 12; i++)
            {
                // Integer division pairs each dock with the tower after it: i = 0 and 1 both get n
                // = 1, i = 10 and 11 both get n = 6.
                int n = i / 2 + 1;
                // Thirty-degree steps from 52°, so the twelve positions close the full circle.
                float ang = (52 + i * 30) * Mathf.Deg2Rad;
                // Even indices become docks far out on radius 50; odd indices become towers close
                // in on radius 19, on top of the dome ring.
                list.Add(i % 2 != 0
                    ? new Slot { Id = "wieza" + n, Kind = "wieza", N = n, Angle = ang, Dist = 19, R = 8 }
                    : new Slot { Id = "dok" + n, Kind = "dok", N = n, Angle = ang, Dist = 50, R = 12.5f });
            }
            // Two extra docks, dok7 and dok8, on radius 72 and half a turn apart; dok7 shares the
            // 22° bearing of wieza6 but sits much farther out.
            foreach (var (n, deg) in new[] { (7, 22f), (8, 202f) })
                list.Add(new Slot { Id = "dok" + n, Kind = "dok", N = n, Angle = deg * Mathf.Deg2Rad, Dist = 72, R = 12.5f, Extra = true });
            return list;
        }

        // ------------------------------------------------------------------ budowa

        public static Exterior Build(Transform parent)
        {
            // Root object for the whole exterior; SetParent with false keeps its local transform
            // at identity under the parent.
            var root = new GameObject("Stacja z zewnątrz");
            root.transform.SetParent(parent, false);
            // AddComponent runs the field initializers, so the slot list exists before Construct.
            var ex = root.AddComponent<Exterior>();
            ex.Construct();
            return ex;
        }

        void Construct()
        {
            // Must run before any builder below, because they all read the static materials.
            Mats.Ensure();
            // The look supplies sun colour, intensity and direction for Lights and Background.
            var look = EraLook.Of(6);

            // The built-in sphere has a diameter of 1, so a scale of 3000 gives a sky radius of
            // 1500, outside the star shell at 1350.
            Add(transform, "Niebo", Resources.GetBuiltinResource<Mesh>("Sphere.fbx"), Resources.Load<Material>("Materials/Niebo"), false).localScale = Vector3.one * 3000;
            Lights(look);
            // Samotny statek krąży nad stacją.
            PatrolFlyer.Build(transform, 6, 3.3333333f, 74f, 12f);

            // Przestrzeń stacji: gwiazdy, planeta, kopuła i wszystkie stanowiska.
            space = new GameObject("Osie przeglądarki").transform;
            // Keeps local values, so the container sits at the root's origin.
            space.SetParent(transform, false);
            // Everything built inside `space` is mirrored in X. World-space directions for the sun
            // are therefore built from SunDir with x negated, while object-space ones use it
            // unchanged.
            space.localScale = new Vector3(-1, 1, 1); // odbicie lustrzane osi X
            Background(look);
            Dome();
            // All slots are built before any marker, and markers go directly under `space`, not
            // under the slot group.
            foreach (var t in slots) BuildSlot(t);
            foreach (var t in slots) BuildMarker(t);
        }

        /// <summary>
        /// Adds a directional sun and a cyan point light at the dome core, both under the root
        /// rather than under the mirrored `space`.
        /// </summary>
        void Lights(EraLook look)
        {
            sun = new GameObject("Słońce orbity").AddComponent<Light>();
            sun.transform.SetParent(transform, false);
            sun.type = LightType.Directional;
            sun.color = look.LightSun;
            sun.intensity = look.Sun * EraLook.LightScale;
            sun.shadows = Gfx.SunShadows;
            Vector3 sd = look.SunDir;
            // Negates x to match the mirrored station and looks along the negated vector, so the
            // light shines opposite to SunDir.
            sun.transform.rotation = Quaternion.LookRotation(-new Vector3(-sd.x, sd.y, sd.z));

            core = new GameObject("Rdzeń").AddComponent<Light>();
            core.transform.SetParent(transform, false);
            // Point light placed 9 units up, inside the glass dome (centre at y 6, radius 13).
            core.transform.localPosition = new Vector3(0, 9, 0);
            core.type = LightType.Point;
            core.color = new Color32(0x66, 0xd4, 0xff, 255);
            core.range = 140;
            core.intensity = 371.3615f;
        }

        /// <summary>Nastrój orbity i światło otoczenia z trzech kolorów półkuli.</summary>
        public void ApplyAmbient()
        {
            // Public and separate from Construct: it sets the render-wide ambient light, so it
            // takes effect whether or not this object exists.
            var l = EraLook.Of(6);
            l.Apply(true);
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Colours are scaled in linear space and converted back to gamma, because
            // RenderSettings takes gamma colours.
            RenderSettings.ambientSkyColor = (l.HemiSky.linear * l.Hemi * EraLook.LightScale).gamma;
            // The equator colour is the linear midpoint of the sky and ground colours, with the
            // same scaling.
            RenderSettings.ambientEquatorColor = (Color.Lerp(l.HemiSky.linear, l.HemiGround.linear, 0.5f) * l.Hemi * EraLook.LightScale).gamma;
            RenderSettings.ambientGroundColor = (l.HemiGround.linear * l.Hemi * EraLook.LightScale).gamma;
            // Reapplies the current shadow setting; sun is null if this runs before Construct.
            if (sun != null) sun.shadows = Gfx.SunShadows;
        }

        /// <summary>Gwiazdy, planeta z atmosferą i księżyc.</summary>
        void Background(EraLook look)
        {
            // Fixed seed, so the star field is the same on every build.
            var rnd = new Mulberry(2100);
            var verts = new List<Vector3>(); var cols = new List<Color>(); var uvs = new List<Vector3>();
            // Each star becomes one quad of four vertices and six indices: 10,400 vertices and
            // 15,600 indices in total.
            int stars = 2600;
            for (int i = 0; i < stars; i++)
            {
                // Uniform points on a sphere: z is uniform in [-1, 1], the angle uniform around
                // the circle, and rr = sqrt(1 - z²) scales the ring.
                float z = rnd.Next() * 2 - 1, a = rnd.Next() * Mathf.PI * 2, rr = Mathf.Sqrt(1 - z * z);
                var c = new Vector3(Mathf.Cos(a) * rr, z, Mathf.Sin(a) * rr) * 1350;
                // Size only feeds the blink factor below.
                float size = 0.55f + rnd.Next() * 0.45f;
                float t = rnd.Next();
                // About 20% of stars get the warmer colour with blue 0.75; the rest get the cooler
                // one with red 0.85.
                var col = new Color(t < 0.2f ? 1f : 0.85f, 0.9f, t < 0.2f ? 0.75f : 1f);
                // Smaller stars blink more. Size 0.55 gives ((0.95 - 0.5225) / 0.75)² ≈ 0.325, and
                // size 1.0 gives 0.
                float blink = Mathf.Pow(Mathf.Clamp01((0.95f - 0.95f * size) / 0.75f), 2);
                foreach (var cc in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    // All four corners share the star centre; the ±1 corner offsets and the blink
                    // factor travel in UV0. The quad can therefore get its extent only from the
                    // material's shader.
                    verts.Add(c); cols.Add(col); uvs.Add(new Vector3(cc.x, cc.y, blink));
                }
            }
            // The index buffer uses 32-bit indices.
            var sm = new Mesh { name = "Gwiazdy orbity", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            sm.SetVertices(verts); sm.SetColors(cols); sm.SetUVs(0, uvs);
            var ip = new int[stars * 6];
            for (int i = 0; i < stars; i++)
            { ip[i*6]=i*4; ip[i*6+1]=i*4+1; ip[i*6+2]=i*4+2; ip[i*6+3]=i*4; ip[i*6+4]=i*4+2; ip[i*6+5]=i*4+3; }
            sm.SetIndices(ip, MeshTopology.Triangles, 0);
            // Fixed bounds of 5000 cover the whole 1350-radius shell, so the mesh is not culled on
            // its computed bounds.
            sm.bounds = new Bounds(Vector3.zero, Vector3.one * 5000);
            owned.Add(sm);
            // A copy of the shared material, so the parameters set here stay local; it is owned
            // and destroyed with this object.
            var sky = new Material(Resources.Load<Material>("Materials/GalaktykaGwiazdyTla"));
            sky.SetFloat("_Px", 0.8f); sky.SetFloat("_Near", 1_000_000); sky.SetFloat("_Far", 1_000_000);
            owned.Add(sky);
            Add(space, "Gwiazdy", sm, sky, false);

            // Planeta oświetlona tym samym słońcem co stacja.
            var sunDir = new Vector3(-look.SunDir.x, look.SunDir.y, look.SunDir.z);
            // A 32³ noise volume with a fixed seed is bound to the planet material for the bake
            // pass.
            noise = Noise3D(32, 606);
            planetMat = new Material(Resources.Load<Material>("Materials/Planeta")); planetMat.SetTexture("_Noise", noise);
            // World-space sun direction flipped in x for the mirror; the object-space direction is
            // left unflipped.
            planetMat.SetVector("_SunDirWS", sunDir); planetMat.SetVector("_SunDirOS", look.SunDir);
            // Najpierw powierzchnia jest wypalana na GPU do tekstury; dopiero ona idzie do kuli.
            planetSurf = new RenderTexture(2048, 1024, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            { useMipMap = true, autoGenerateMips = true, wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4, name = "Powierzchnia planety" };
            // The render texture is created before the blit.
            planetSurf.Create();
            // Blit with no source runs only the material's "Bake" pass into planetSurf, once at
            // build time.
            Graphics.Blit(null, planetSurf, planetMat, planetMat.FindPass("Bake"));
            // After baking, the same material samples the baked surface through _Surf.
            planetMat.SetTexture("_Surf", planetSurf);
            planet = Add(space, "Planeta", Shapes.Sphere, planetMat, false);
            planet.localPosition = new Vector3(330, -760, -260);
            // SphereScale turns the radius 520 into the scale for the shared sphere mesh.
            planet.localScale = Vector3.one * Shapes.SphereScale(520);
            atmoMat = new Material(Resources.Load<Material>("Materials/Atmosfera")); atmoMat.SetVector("_SunDirWS", sunDir);
            // Child of the planet at 1.03 of its size, so it follows the planet's slow rotation.
            Add(planet, "Atmosfera", Shapes.Sphere, atmoMat, false).localScale = Vector3.one * 1.03f;
            // Registered for OnDestroy, which destroys these objects and also releases planetSurf.
            owned.AddRange(new UnityEngine.Object[] { planetMat, atmoMat, planetSurf, noise });

            // Księżyc: ciemnoczerwona, lekko świecąca bryła.
            var moon = Add(space, "Księżyc", Shapes.Sphere, Mats.Lit(0x7A2A2A, 0f, 0.9f, 0x3A0D0D), false);
            moon.localPosition = new Vector3(-520, 330, -760); moon.localScale = Vector3.one * Shapes.SphereScale(70);
            owned.Add(moon.GetComponent<MeshRenderer>().sharedMaterial);
        }

        /// <summary>Jednokanałowy szum przestrzenny dla planety.</summary>
        static Texture3D Noise3D(int size, uint seed)
        {
            // Fixed seed, so the noise is the same on every build.
            var rnd = new Mulberry(seed);
            var px = new byte[size * size * size];
            // One byte per voxel, size³ in all (32,768 for size 32), from floor(Next × 256).
            for (int i = 0; i < px.Length; i++) px[i] = (byte)Mathf.FloorToInt(rnd.Next() * 256);
            // Repeat wrap lets the planet shader sample the volume as a tiling field.
            var t = new Texture3D(size, size, size, TextureFormat.R8, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, name = "Szum planety" };
            t.SetPixelData(px, 0);
            // No mipmap update, and the CPU copy is freed by making the texture non-readable.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Kopuła z żebrami, pierścień z zabudową i spód z łącznikiem osi.</summary>
        void Dome()
        {
            // All dome geometry sits under one group at the centre of `space`.
            var dome = Group(space, "Kopuła", 0, 0, 0);
            // Szklana czasza kopuły.
            var glassT = Add(dome, "Szkło", Shapes.Sphere, Mats.Glass, true);
            glassT.localPosition = new Vector3(0, 6, 0);
            // Glass sphere of radius 13 centred 6 units up; the ribs and rings below share that
            // centre.
            glassT.localScale = Vector3.one * Shapes.SphereScale(13);

            // Żebra czaszy z pasami światła.
            for (int k = 0; k < 4; k++)
            {
                // Four rib groups at 45° steps, all centred at the sphere centre (y 6).
                var r = Group(dome, "Żebro", 0, 6, 0); r.localRotation = RotY(k * Mathf.PI / 4);
                // Each rib is a torus arc of 1.15π tilted by -13.5°; the lit band just outside it
                // is a thinner 1.1π arc tilted by -9°.
                Add(r, "Łuk", Shapes.Torus(13.25f, 0.3f, 6, 48, Mathf.PI * 1.15f), Mats.HullLight, true).localRotation = Quaternion.Euler(0, 0, -13.5f);
                var lit = Add(r, "Pas", Shapes.Torus(13.45f, 0.08f, 4, 48, Mathf.PI * 1.1f), Mats.LightDeep, false);
                lit.localRotation = Quaternion.Euler(0, 0, -9);
            }

            // Pierścienie poziome spinające kopułę jak klatkę.
            foreach (var a in new[] { 0.35f, 0.8f, 1.2f })
                TorusRing(dome, 13.3f * Mathf.Cos(a), 0.22f, Mats.HullLight, 6 + 13.3f * Mathf.Sin(a));

            // Szczyt: cokół, maszt i czerwone impulsowe światło ostrzegawcze.
            Cyl(dome, 12.4f, 12.9f, 1.8f, 40, Mats.HullPlain, 0, 8.6f, 0);
            TorusRing(dome, 12.95f, 0.1f, Mats.LightDeep, 9.5f);
            Cyl(dome, 2.4f, 2.8f, 1.2f, 12, Mats.HullPlain, 0, 18.7f, 0);
            Cyl(dome, 0.18f, 0.22f, 6, 6, Mats.HullLight, 0, 19.9f, 0);
            // Beacon sphere at the mast top; Update pulses its scale, and a glow quad sits at the
            // same point.
            var blink = SphereAt(dome, 0.45f, Mats.Red, 0, 26.2f, 0);
            blinks.Add(blink);
            Glow(dome, 4, 0, 26.2f, 0);

            // Pierścień wokół kopuły.
            Add(dome, "Pierścień", Shapes.Annulus(14, 22, 2.6f, 72), Mats.Ring, true).localPosition = new Vector3(0, -1.3f, 0);
            TorusRing(dome, 21.5f, 0.14f, Mats.Light, 1.36f);
            TorusRing(dome, 15.2f, 0.12f, Mats.LightDeep, 1.36f);
            TorusRing(dome, 22.05f, 0.12f, Mats.LightDeep, 0);

            // Zabudowa pierścienia partiami: jedna siatka wszystkich bloków, jedna okien i detali.
            // Bloki omijają wieże.
            var rnd = new Mulberry(2100);
            var blocks = new MeshBatch();
            // Twenty-two blocks evenly spread with up to 0.15 rad of jitter, each on a random
            // radius between 16.4 and 20.4.
            for (int i = 0; i < 22; i++)
            {
                float a = i / 22f * Mathf.PI * 2 + rnd.Next() * 0.15f;
                float r = 16.4f + rnd.Next() * 4;
                // Pushes each block out of a ±0.28 rad zone around every tower. Towers are checked
                // in turn against the already moved angle.
                foreach (var s in slots.Where(s => s.Kind == "wieza"))
                {
                    // Wraps the angle difference into [-π, π] through atan2(sin, cos).
                    float d = Mathf.Atan2(Mathf.Sin(a - s.Angle), Mathf.Cos(a - s.Angle));
                    // Moves the block to the zone edge on its own side. Example: a = 1.5 against
                    // wieza1 at 82° (1.431 rad) gives d ≈ 0.069, so a becomes 1.711. An exact hit
                    // (d = 0) goes to the positive side.
                    if (Mathf.Abs(d) < 0.28f) a = s.Angle + (d == 0 ? 1 : Mathf.Sign(d)) * 0.28f;
                }
                blocks.Add(Shapes.Cube, new Vector3(Mathf.Cos(a) * r, 1.9f, Mathf.Sin(a) * r), RotY(-a), new Vector3(1.6f, 1.2f, 2.4f), Mats.HullLight);
            }
            // All blocks end up in one mesh under "Bloki".
            blocks.Flush(dome, "Bloki", true);

            // Separate seed so windows and details do not depend on how many values the blocks
            // consumed.
            var windowRnd = new Mulberry(4242);
            // Gaps of ±0.1 rad where the six inner dock spokes meet the ring; the extra docks add
            // no gap.
            var dockGaps = new List<(float A, float Hw)>(slots.Where(s => s.Kind == "dok" && !s.Extra).Select(s => (s.Angle, 0.1f))); // szczelina przed łącznikiem doku
            // Wider ±0.3 rad gaps at the towers; the window rows below skip only the dock gaps,
            // while greebles skip both.
            var towerGaps = new List<(float A, float Hw)>(slots.Where(s => s.Kind == "wieza").Select(s => (s.Angle, 0.3f))); // szczelina przed wieżą
            var winBatch = new MeshBatch();
            // Two rows on the 22 outer rim. floor(2π·22 / 1.3) = 106 window positions per row
            // before gaps are removed.
            WindowRow(winBatch, windowRnd, 22, 0.62f, 0.3f, 1.3f, dockGaps);
            WindowRow(winBatch, windowRnd, 22, -0.62f, 0.3f, 1.3f, dockGaps);
            // 200 detail attempts between radius 16.2 and 20.8; attempts that land in a gap are
            // dropped rather than retried.
            Greebles(winBatch, windowRnd, 16.2f, 20.8f, 1.3f, 200, dockGaps.Concat(towerGaps).ToList());
            winBatch.Flush(dome, "Detale pierścienia", true);

            // Porty stacji z zewnątrz.
            foreach (var s in slots.Where(s => s.Kind == "dok" && !s.Extra))
            {
                // Port on the dome ring (radius 19) in the bearing of each inner dock, where its
                // spoke begins.
                float x = Mathf.Cos(s.Angle) * 19, z = Mathf.Sin(s.Angle) * 19;
                Cyl(dome, 1.1f, 1.3f, 2, 10, Mats.HullPlain, x, 1.3f, z);
                Cyl(dome, 0.8f, 0.8f, 0.4f, 10, Mats.Light, x, 3.3f, z, false);
                Glow(dome, 2.6f, x, 3.7f, z);
            }

            // Spód kopuły: podstawa, łącznik osi i świecący wylot.
            Cyl(dome, 15f, 13f, 4, 48, Mats.HullPlain, 0, -5.3f, 0);
            Cyl(dome, 5f, 6f, 6, 24, Mats.Dark, 0, -11.3f, 0);
            Cyl(dome, 3.2f, 3.2f, 0.6f, 24, Mats.Light, 0, -11.9f, 0, false);
            Glow(dome, 10, 0, -12.2f, 0);
            // Four supports at 45°, 135°, 225° and 315°, on radius 11 under the base.
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI / 2 + Mathf.PI / 4;
                Cyl(dome, 1.1f, 1.4f, 2.2f, 10, Mats.HullPlain, Mathf.Cos(a) * 11, -7.5f, Mathf.Sin(a) * 11);
            }
        }

        /// <summary>
        /// True when angle a lies strictly within dev of any listed centre, with the difference
        /// wrapped into [-π, π]; an empty list never matches.
        /// </summary>
        static bool Near(float a, List<(float c, float dev)> avoid) =>
            avoid.Any(w => Mathf.Abs(Mathf.Atan2(Mathf.Sin(a - w.c), Mathf.Cos(a - w.c))) < w.dev);

        static void WindowRow(MeshBatch batch, Mulberry rnd, float radius, float y, float h, float spacing,
            List<(float c, float dev)> avoid)
        {
            // Count from circumference over spacing, so spacing is only approximate; for radius
            // 12.5 and spacing 1.1 this is floor(71.4) = 71.
            int n = Mathf.FloorToInt(Mathf.PI * 2 * radius / spacing);
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2;
                // Skipped positions draw no random value, so changing the gaps shifts the lit/dark
                // pattern of every later window.
                if (Near(a, avoid)) continue;
                // Roughly 72% of windows get the lit material.
                bool lit = rnd.Next() < 0.72f;
                // Each pane sits 0.02 outside the radius and is 0.07 thick, turned so its width
                // runs along the ring.
                batch.Add(Shapes.Cube, new Vector3(Mathf.Cos(a) * (radius + 0.02f), y, Mathf.Sin(a) * (radius + 0.02f)),
                    RotY(-a), new Vector3(0.07f, h, spacing * 0.45f), lit ? Mats.WinLit : Mats.WinDark);
            }
        }

        /// <summary>Skupiska detali na pierścieniu: walce, prostopadłościany i maszty.</summary>
        static void Greebles(MeshBatch batch, Mulberry rnd, float rmin, float rmax, float y, int count, List<(float c, float dev)> avoid, float hmax = 0.45f)
        {
            // Cylinder mesh scaled per instance below.
            var cyl = Shapes.Cylinder(1, 1, 1, 6);
            for (int i = 0; i < count; i++)
            {
                // The angle, radius, kind and material are all drawn before the gap test, so a
                // dropped attempt still uses four values.
                float a = rnd.Next() * Mathf.PI * 2, rad = rmin + rnd.Next() * (rmax - rmin), kind = rnd.Next();
                var mat = Mats.Greeble[Mathf.FloorToInt(rnd.Next() * 3)];
                if (Near(a, avoid)) continue;
                float x = Mathf.Cos(a) * rad, z = Mathf.Sin(a) * rad;
                float h = 0.1f + rnd.Next() * (hmax - 0.1f);
                // Kinds by share: below 0.55 a box, below 0.88 a short cylinder, otherwise a thin
                // mast with a small foot.
                if (kind < 0.55f)
                {
                    // Box footprint of 0.3–1.2 by 0.3–1.0, with height h between 0.1 and hmax; its
                    // base is placed on y.
                    var s = new Vector3(0.3f + rnd.Next() * 0.9f, h, 0.3f + rnd.Next() * 0.7f);
                    batch.Add(Shapes.Cube, new Vector3(x, y + h / 2, z), RotY(-a + rnd.Next() * 0.3f), s, mat);
                }
                else if (kind < 0.88f)
                {
                    float d = 0.12f + rnd.Next() * 0.3f;
                    batch.Add(cyl, new Vector3(x, y + h / 2, z), Quaternion.identity, new Vector3(d, h, d), mat);
                }
                else
                {
                    // Masts are 1.5–4 tall regardless of hmax and always use the third greeble
                    // material, while the foot uses the drawn one.
                    float hh = 1.5f + rnd.Next() * 2.5f;
                    batch.Add(cyl, new Vector3(x, y + hh / 2, z), Quaternion.identity, new Vector3(0.03f, hh, 0.03f), Mats.Greeble[2]);
                    batch.Add(cyl, new Vector3(x, y + 0.1f, z), Quaternion.identity, new Vector3(0.15f, 0.2f, 0.15f), mat);
                }
            }
        }

        /// <summary>Kratownica między a i b o przekroju s: cztery grubsze podłużnice, szczeble co drugi segment
        /// i ukośne stężenia na przemian w każdym segmencie.</summary>
        static void Truss(List<(Vector3, Vector3, float)> output, Vector3 a, Vector3 b, float s, float r = 0.035f)
        {
            // Unit axis of the truss from a to b.
            var w = (b - a).normalized;
            // The side vector is built against world up, or against right when the axis is within
            // about 25° of vertical, so the cross product never collapses.
            var side = Vector3.Cross(w, Mathf.Abs(w.y) < 0.9f ? Vector3.up : Vector3.right).normalized * (s / 2);
            var up = Vector3.Cross(w, side).normalized * (s / 2);
            // Four corners of an s × s square around the axis.
            var c = new[] { side + up, side - up, -side - up, -side + up };
            // Segment count is length / (2.2·s), at least 2. Example: a gantry column of length
            // 9.72 with s = 0.5 gives round(8.83) = 9 segments.
            int segs = Mathf.Max(2, Mathf.RoundToInt(Vector3.Distance(a, b) / (s * 2.2f)));
            // The four longerons run the full length at 1.4 times the strut radius.
            foreach (var k in c) output.Add((a + k, b + k, r * 1.4f));
            // Runs one step past the last segment so the closing ring at b is drawn.
            for (int seg = 0; seg <= segs; seg++)
            {
                var p0 = Vector3.Lerp(a, b, seg / (float)segs);
                var p1 = Vector3.Lerp(a, b, (seg + 1) / (float)segs);
                for (int i = 0; i < 4; i++)
                {
                    var n0 = c[i]; var n1 = c[(i + 1) % 4];
                    // Rings of four edges at even stations and at the end station.
                    if (seg % 2 == 0 || seg == segs) output.Add((p0 + n0, p0 + n1, r));
                    // One diagonal per face and segment, alternating direction by segment parity;
                    // the extra station adds none.
                    if (seg < segs) output.Add(seg % 2 == 1 ? (p0 + n0, p1 + n1, r) : (p0 + n1, p1 + n0, r));
                }
            }
        }

        /// <summary>
        /// Turns each (from, to, radius) segment into one three-sided cylinder in the batch.
        /// </summary>
        static void Struts(MeshBatch batch, List<(Vector3 a, Vector3 b, float rad)> struts, Material m)
        {
            var cyl = Shapes.Cylinder(1, 1, 1, 3, true, false, true);
            foreach (var (a, b, rad) in struts)
            {
                var d = b - a;
                // Placed at the midpoint and turned so the mesh's Y runs along the segment; Y is
                // scaled to the length and X and Z to the radius.
                batch.Add(cyl, (a + b) / 2, Quaternion.FromToRotation(Vector3.up, d.normalized), new Vector3(rad, d.magnitude, rad), m);
            }
        }

        // ------------------------------------------------------------------ klocki

        void BuildSlot(Slot t)
        {
            // Slot centre in the dome plane.
            float x = Mathf.Cos(t.Angle) * t.Dist, z = Mathf.Sin(t.Angle) * t.Dist;
            t.Group = Group(space, t.Id, x, 0, z);
            // Punkt zaczepienia nad stanowiskiem, w przestrzeni świata.
            Anchors[t.Id] = space.TransformPoint(new Vector3(x, t.Kind == "dok" ? 14.5f : 8, z));

            if (t.Kind == "wieza")
            {
                // Towers get a collar and a 0.6-scaled head lowered 0.58 units into it, and their
                // pick radius is fixed at 4.
                var turret = Group(t.Group, "Wieża", 0, 1.3f, 0);
                Cyl(turret, 2.2f, 2.5f, 0.5f, 12, Mats.HullPlain, 0, 0.25f, 0);
                TorusRing(turret, 2.3f, 0.1f, Mats.Light, 0.52f);
                var head = Group(turret, "Głowica", 0, -0.58f, 0); head.localScale = Vector3.one * 0.6f;
                Tower(head, t.R);
                // Turns the turret so its local +Z points outward along the slot bearing.
                turret.localRotation = RotY(-t.Angle + Mathf.PI / 2);
                t.PickR = 4;
                return;
            }

            // The spoke geometry is laid out from the dome centre. Parenting without changing
            // local values, then offsetting by (-x, 0, -z), puts it back where it starts at the
            // ring.
            var spoke = Spoke(t);
            spoke.SetParent(t.Group, false);
            spoke.localPosition = new Vector3(-x, 0, -z);

            var port = Disc(t.Group, t.R, true);
            // Same outward orientation as the turrets, which the dock's gap angles rely on.
            port.localRotation = RotY(-t.Angle + Mathf.PI / 2);
            Dock(port, t);
            t.PickR = t.R + 2;
        }

        /// <summary>Belka łącznika: biegnie od pierścienia do portu.</summary>
        Transform Spoke(Slot s)
        {
            var g = new GameObject("Łącznik").transform;
            g.SetParent(space, false);
            var parts = new MeshBatch();
            // The spoke runs from just inside the ring edge (21.6) to 1.2 inside the platform. For
            // Dist 50 and R 12.5, outer is 38.7, len is 17.1 and mid is 30.15; for the extra docks
            // on 72, len is 39.1.
            float inner = 21.6f; float outer = s.Dist - s.R + 1.2f;
            float len = outer - inner, mid = (inner + outer) / 2;
            // RotY(-Angle) turns local +X onto (cos Angle, 0, sin Angle), the slot's radial
            // direction.
            var yaw = RotY(-s.Angle);

            // Adds a box whose length x runs along the spoke; py is its bottom height and pz its
            // side offset.
            void B(float x, float l, float w, Material m, float px, float py, float pz)
            {
                parts.Add(Shapes.Cube, yaw * new Vector3(px, py + l / 2, pz), yaw, new Vector3(x, l, w), m);
            }

            B(len, 1.6f, 3.2f, Mats.Spoke, mid, -0.8f, 0);
            B(len, 0.5f, 0.5f, Mats.HullLight, mid, 0.8f, 1.75f);
            B(len, 0.5f, 0.5f, Mats.HullLight, mid, 0.8f, -1.75f);
            B(len, 0.12f, 0.28f, Mats.Light, mid, 1.3f, 1.45f);
            B(len, 0.12f, 0.28f, Mats.Light, mid, 1.3f, -1.45f);
            B(len * 0.7f, 0.4f, 1.4f, Mats.Dark, mid, -1.6f, 0);

            // Poprzeczne żebra rozłożone wzdłuż belki i rury po bokach.
            int n = Mathf.Max(2, Mathf.RoundToInt(len / 6));
            for (int i = 0; i < n; i++)
                parts.Add(Shapes.Cube, yaw * new Vector3(inner + (i + 0.5f) * len / n, 0, 0), yaw,
                    new Vector3(0.7f, 2.6f, 4.4f), Mats.HullPlain);
            var cyl = Shapes.Cylinder(1, 1, 1, 6);
            // Four side pipes; the 90° Z turn lays each cylinder's height along the spoke.
            foreach (var (z, y, rad) in new[] { (1.68f, -0.3f, 0.1f), (1.68f, -0.58f, 0.07f), (-1.68f, -0.3f, 0.1f), (-1.68f, -0.58f, 0.07f) })
                parts.Add(cyl, yaw * new Vector3(mid, y, z), yaw * Quaternion.Euler(0, 0, 90), new Vector3(rad, len, rad), Mats.HullLight);

            parts.Flush(g, "Łącznik", true);
            return g;
        }

        /// <summary>Platforma stanowiska: stopniowane płyty kadłuba, pierścienie świetlne i wypustki na brzegu.</summary>
        Transform Disc(Transform parent, float R, bool basin)
        {
            var g = Group(parent, "Platforma", 0, 0, 0);
            // Lower tier from -0.7 to 0.7, second tier from 0.7 to 1.7 at 0.74R; the dock basin
            // sits on top of that.
            CylTiers(g, R, 1.4f, 56, Mats.HullTiers, -0.7f);
            CylTiers(g, R * 0.74f, 1f, 48, Mats.HullTiers, 0.7f);
            // Only platforms without a basin get the two upper tiers.
            if (!basin)
            {
                CylTiers(g, R * 0.52f, 0.9f, 40, Mats.OliveTiers, 1.7f);
                CylTiers(g, R * 0.32f, 0.7f, 32, Mats.HullTiers, 2.6f);
            }
            TorusRing(g, R - 0.45f, 0.13f, Mats.Light, 0.72f);
            TorusRing(g, R * 0.74f - 0.4f, 0.11f, Mats.LightDeep, 1.72f);
            TorusRing(g, R + 0.02f, 0.12f, Mats.LightDeep, 0f);
            TorusRing(g, R * 0.88f, 0.09f, Mats.Groove, 0.71f);
            // Tapered underside of the platform, with the darker stub below it.
            Cyl(g, R * 0.82f, R * 0.7f, 1.6f, 40, Mats.HullPlain, 0, -2.3f, 0);
            Cyl(g, R * 0.3f, R * 0.36f, 2.6f, 16, Mats.Dark, 0, -4.9f, 0);

            // Wypustki na brzegu w jednej siatce.
            var nubs = new MeshBatch();
            // Ten edge blocks at 36° steps, just outside the rim.
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2 + 0.2f;
                nubs.Add(Shapes.Cube, new Vector3(Mathf.Cos(a) * (R + 0.7f), 0.1f, Mathf.Sin(a) * (R + 0.7f)),
                    RotY(-a), new Vector3(1.9f, 0.6f, 0.9f), Mats.HullLight);
            }
            var pin = Shapes.Cylinder(0.16f, 0.2f, 2.6f, 6);
            for (int i = 0; i < 4; i++)
            {
                float a = i / 4f * Mathf.PI * 2 + 0.9f;
                // Pins laid flat by the X quarter turn, then swung to point outward at each angle.
                nubs.Add(pin, new Vector3(Mathf.Cos(a) * (R + 1.4f), 0.2f, Mathf.Sin(a) * (R + 1.4f)), Xyz(Mathf.PI / 2, 0, -a),
                    Vector3.one, Mats.HullPlain);
            }
            for (int i = 0; i < 4; i++)
            {
                float a = i / 4f * Mathf.PI * 2 + 0.2f;
                nubs.Add(Shapes.Sphere, new Vector3(Mathf.Cos(a) * (R + 1.6f), 0.4f, Mathf.Sin(a) * (R + 1.6f)),
                    Quaternion.identity, Vector3.one * Shapes.SphereScale(0.22f), Mats.Red);
            }
            nubs.Flush(g, "Wypustki", true);
            return g;
        }

        void Dock(Transform g, Slot slot)
        {
            // k scales dock parts against a 15-radius reference; for R 12.5, k ≈ 0.833 and the
            // basin radius is 8.75.
            float R = slot.R, k = R / 15f, basin = R * 0.7f;

            // Basen doku z nabrzeżem i świecącym obrzeżem.
            Cyl(g, basin, basin, 0.08f, 48, Mats.DockWater, 0, 1.68f, 0, false);
            // The quay fills the band from 0.7R to 0.74R, meeting the second platform tier.
            Add(g, "Nabrzeże", Shapes.Annulus(basin, R * 0.74f, 0.35f, 48), Mats.HullPlain, true).localPosition = new Vector3(0, 1.7f, 0);
            TorusRing(g, basin + 0.05f, 0.08f, Mats.LightDeep, 2.08f, 48);

            // Pachołki wokół basenu, wszystkie w jednej siatce.
            var posts = new MeshBatch();
            var cyl = Shapes.Cylinder(0.22f, 0.26f, 0.6f, 8);
            for (int i = 0; i < 10; i++)
            {
                float a = i / 10f * Mathf.PI * 2 + 0.3f;
                posts.Add(cyl, new Vector3(Mathf.Cos(a) * (basin + 0.35f), 2.35f, Mathf.Sin(a) * (basin + 0.35f)),
                    Quaternion.identity, Vector3.one, Mats.Dark);
            }

            // Suwnica kratownicowa: cztery słupy, dwie belki podłużne z listwami świetlnymi i dwie poprzeczne.
            float beamLen = 11 * k, cd = 7.6f * k, ct = 5f * k, top = 1.7f + beamLen + 0.275f;
            var pods = new List<(Vector3 a, Vector3 b, float rad)>();
            // Collects truss segments into `pods`, which are turned into struts in one pass below.
            void Seg(Vector3 from, Vector3 to, float size) => Truss(pods, from, to, size, 0.035f);
            foreach (float x in new[] { -cd, cd })
            {
                foreach (float z in new[] { -ct, ct })
                    Seg(new Vector3(x, 1.7f, z), new Vector3(x, top + 0.275f, z), 0.5f);
                // One longitudinal beam on each side, overhanging the columns by 0.3, with a light
                // strip laid on top.
                Seg(new Vector3(x, top, -ct - 0.3f), new Vector3(x, top, ct + 0.3f), 0.55f);
                posts.Add(Shapes.Cube, new Vector3(x, top + 0.275f + 0.125f, 0), Quaternion.identity, new Vector3(0.5f, 0.25f, ct * 2), Mats.Light);
            }
            foreach (float z in new[] { -ct, ct })
                Seg(new Vector3(-cd, top, z), new Vector3(cd, top, z), 0.55f);
            Struts(posts, pods, Mats.HullPlain);
            // Trolley block under the gantry; its bottom is at 1.7 + beamLen - 1, where the
            // 2.4-long cable below ends.
            posts.Add(Shapes.Cube, new Vector3(0, 1.7f + beamLen - 1 + 0.5f, 0), Quaternion.identity, new Vector3(1.4f, 1, 1.4f), Mats.Dark);
            posts.Add(Shapes.Cylinder(0.03f, 0.03f, 2.4f, 4), new Vector3(0, 1.7f + beamLen - 3.4f + 1.2f, 0), Quaternion.identity, Vector3.one, Mats.Dark);

            // Okna i detale platformy, z ziarnem zależnym od numeru doku.
            var rnd = new Mulberry((uint)(4242 + slot.N * 97));
            // The platform is turned so local angle -π/2 faces the dome, where the spoke joins.
            var spokeGap = (A: -Mathf.PI / 2, Hw: 0.2f);                  // szczelina przed łącznikiem
            // Bearing of the crane mast at (11k, -8k) in the platform plane, about -0.63 rad.
            var craneGap = (A: Mathf.Atan2(-8 * k, 11 * k), Hw: 0.25f);   // szczelina pod dźwigiem
            // Windows around the platform rim, 71 positions for R 12.5 before the gap is removed.
            WindowRow(posts, rnd, R, 0.36f, 0.2f, 1.1f, new() { spokeGap });
            Greebles(posts, rnd, R * 0.76f, R * 0.86f, 0.7f, 50, new() { spokeGap, craneGap }, 0.35f);
            posts.Flush(g, "Suwnica i detale", true);

            // Miejsce zadokowanego okrętu.
            slot.Berth = Group(g, "Stanowisko", 0, 1.76f, 0);
            // Osobny kontener na latający statek.
            slot.FlyerHolder = Group(g, "Latający statek", 0, 1.76f, 0);

            // Dźwig przy brzegu, widoczny od poziomu 3: maszt, wysięgnik, lina i hak.
            var hookSegs = new List<(Vector3 a, Vector3 b, float rad)>();
            // Crane mast from the deck, then a horizontal jib at the mast top reaching back toward
            // the gantry.
            Truss(hookSegs, new Vector3(11 * k, 0.7f, -8 * k), new Vector3(11 * k, 0.7f + 9 * k + 0.5f, -8 * k), 0.7f, 0.04f);
            Truss(hookSegs, new Vector3(5.2f * k, 0.95f + 9 * k, -8 * k), new Vector3(11.2f * k, 0.95f + 9 * k, -8 * k), 0.5f, 0.035f);
            var hookMb = new MeshBatch();
            Struts(hookMb, hookSegs, Mats.Gold);
            hookMb.Add(Shapes.Cylinder(0.03f, 0.03f, 3, 4), new Vector3(5.6f * k, 0.7f + 6 * k + 1.5f, -8 * k), Quaternion.identity, Vector3.one, Mats.Dark);
            hookMb.Add(Shapes.Cube, new Vector3(5.6f * k, 0.7f + 5 * k + 0.5f, -8 * k), Quaternion.identity, new Vector3(1.2f, 1, 1.2f), Mats.Dark);
            // Batched into its own group so Show can toggle the whole crane as one tiered object.
            var hookGroup = Group(g, "Dźwig (poz. 3)", 0, 0, 0);
            hookMb.Flush(hookGroup, "Dźwig", true);
            // Shown only from tier 3, which Show gives at admiralty level 7 or above.
            tiered.Add((hookGroup.gameObject, 3));
        }

        /// <summary>
        /// Called on the 0.6-scaled head group, so every size here ends up 0.6 times smaller.
        /// </summary>
        void Tower(Transform g, float R)
        {
            Cyl(g, 2.4f, 2.8f, 3f, 12, Mats.HullPlain, 0, 3.3f, 0);
            TorusRing(g, 2.7f, 0.12f, Mats.Light, 5f);

            var head = Group(g, "Głowica", 0, 6.3f, 0);
            Cyl(head, 2f, 2.2f, 1.6f, 10, Mats.HullLight, 0, 0, 0);
            for (int c = -1; c <= 1; c += 2)
            {
                // Two barrels at x ±0.6, laid along +Z and spanning z 0.2 to 6.2, with a muzzle
                // glow just beyond at 6.4.
                var bar = Add(head, "Lufa", Shapes.Cylinder(0.2f, 0.28f, 6, 8, true, false, false), Mats.HullPlain, true);
                bar.localRotation = Quaternion.Euler(90, 0, 0);
                bar.localPosition = new Vector3(c * 0.6f, 1, 3.2f);
                Glow(head, 1.2f, c * 0.6f, 1, 6.4f);
            }
            Box(head, 1.2f, 0.6f, 1.4f, Mats.Dark, 0, 1.6f, -1.2f);
            // Swept in yaw by Update around its current heading.
            turrets.Add(head);

            Cyl(g, 1.3f, 0.2f, 0.6f, 12, Mats.HullLight, 0, 8.6f, -1.6f).localRotation = Quaternion.Euler(-40.107044f, 0, 0);
            Cyl(g, 0.1f, 0.12f, 2.6f, 5, Mats.HullLight, 0, 8.1f, -1.6f);
            SphereAt(g, 0.28f, Mats.Red, 0, 10.8f, -1.6f);

            // Działko — od poziomu 2, z boku wieży.
            var gun = Group(g, "Działko (poz. 2)", 4.6f, 2.6f, 2.4f);
            Cyl(gun, 1f, 1.2f, 1.5f, 8, Mats.HullPlain, 0, 0, 0);
            Cyl(gun, 0.8f, 0.9f, 0.8f, 8, Mats.HullLight, 0, 1.5f, 0);
            var barrel = Add(gun, "Lufa", Shapes.Cylinder(0.12f, 0.16f, 3.4f, 6, true, false, false), Mats.HullPlain, true);
            barrel.localRotation = Quaternion.Euler(90, 0, 0);
            barrel.localPosition = new Vector3(0, 2, 1.7f);
            // Side gun shown from tier 2, at admiralty level 4 or above.
            tiered.Add((gun.gameObject, 2));

            // Emiter osłon — poziom 3: wirujący pierścień energii wieży.
            var rim = Group(g, "Emiter osłon (poz. 3)", 0, 0, 0);
            // Shield ring of radius 0.55R (4.4 for towers); it spins at 0.6 rad/s and is shown
            // from tier 3.
            var r = TorusRing(rim, R * 0.55f, 0.3f, Mats.LightDeep, 9.2f, 40);
            spins.Add((r, 0.6f));
            Glow(rim, R, 0, 9.2f, 0);
            tiered.Add((rim.gameObject, 3));
        }

        // ------------------------------------------------------------------ oznaczenia, widoczność, fakty

        void BuildMarker(Slot t)
        {
            // Marker size: 2.6 for docks, 1.3 for towers.
            float R = t.Kind == "dok" ? 2.6f : 1.3f;
            float a = Mathf.Cos(t.Angle) * t.Dist, b = Mathf.Sin(t.Angle) * t.Dist;
            // Sits on the slot position but under `space`, so it stays visible while the slot
            // group is hidden.
            var g = Group(space, "Znacznik " + t.Id, a, t.Kind == "wieza" ? 1.35f : 0.3f, b);
            g.localRotation = RotY(-t.Angle + Mathf.PI / 2);

            // New material per marker, so Show can recolour each marker on its own; it is owned
            // and destroyed.
            var line = Mats.Unlit(0x7FE3FF);
            owned.Add(line);
            Add(g, "Krąg", Shapes.Annulus(R * 0.8f, R, 0.2f, 48), line, false);
            Box(g, R * 0.9f, 0.2f, R * 0.22f, line, 0, 0, 0, false);
            Box(g, R * 0.22f, 0.2f, R * 0.9f, line, 0, 0, 0, false);
            // Glow quad added to the billboard list like every other glow.
            var mark = Glow(g, R * 1.8f, 0, 0.4f, 0);

            // Reading .material gives this renderer its own copy of the shared glow material; it
            // is added to `owned` so it is destroyed too.
            var fill = mark.GetComponent<MeshRenderer>().material;
            owned.Add(fill);
            t.Marker = g;
            t.MarkerMats = new[] { line, fill };
            // Hidden until Show decides it should appear.
            g.gameObject.SetActive(false);
        }

        /// <summary>Pokazuje budynki według danych konta: części zależne od poziomu admiralicji, zbudowane
        /// stanowiska, znaczniki wolnych miejsc, floty w dokach i latający statek.</summary>
        public void Show(Newtonsoft.Json.Linq.JObject card)
        {
            // A missing "buildings" object is treated as empty, which makes every level 0.
            var bs = card["buildings"] as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
            // Level of a building id, 0 when the entry or its level is missing.
            int Level(string id) => (int?)bs[id]?["level"] ?? 0;
            // Admiralty level defaults to 1 when missing.
            int adm = (int?)bs["admiralicja"]?["level"] ?? 1;
            // Tier 3 from level 7, tier 2 from level 4, else tier 1. For example, level 5 shows
            // the tower guns but not the cranes or shield rings.
            int tier = adm >= 7 ? 3 : adm >= 4 ? 2 : 1;
            foreach (var (go, minTier) in tiered) go.SetActive(minTier <= tier);

            foreach (var t in slots)
            {
                int lv = Level(t.Id);
                // A slot is built, and its group shown, from level 1.
                t.Group.gameObject.SetActive(lv >= 1);
                // Znacznik tylko wtedy, gdy poprzednie miejsce tego rodzaju jest już zbudowane.
                bool unlocked = t.N == 1 || Level(t.Kind + (t.N - 1)) > 0;
                bool hidden = (bool?)bs[t.Id]?["hidden"] == true;
                // A marker shows only for an unbuilt, unlocked slot that the card does not mark
                // "hidden".
                t.Marker.gameObject.SetActive(lv < 1 && unlocked && !hidden);
                var can = (bool?)bs[t.Id]?["canUpgrade"]?["ok"];
                // Green when canUpgrade.ok is true, red when false, cyan when the value is absent.
                Color col = can == true ? new Color32(0x49, 0xe3, 0x6a, 255) : can == false ? new Color32(0xff, 0x4d, 0x4d, 255) : new Color32(0x7f, 0xe3, 0xff, 255);
                t.MarkerMats[0].SetColor("_BaseColor", col);
                var fill = t.MarkerMats[1].GetColor("_BaseColor");
                // The fill takes the new hue but keeps its own alpha.
                t.MarkerMats[1].SetColor("_BaseColor", new Color(col.r, col.g, col.b, fill.a));
            }

            // Reached on every Show; both calls return early when their key is unchanged.
            ShowFleet(card);
            ShowFlyer(card["flyerDock"] as Newtonsoft.Json.Linq.JObject);
        }

        public bool Visible(string id)
        {
            var t = slots.FirstOrDefault(s => s.Id == id);
            // True when the slot is built or its marker is up; unknown ids give false. activeSelf
            // ignores the parent's state.
            return t != null && (t.Group.gameObject.activeSelf || t.Marker.gameObject.activeSelf);
        }

        /// <summary>
        /// Unknown ids fall back to a radius of 6.
        /// </summary>
        public float PickRadius(string id) => slots.FirstOrDefault(s => s.Id == id)?.PickR ?? 6f;

        // ------------------------------------------------------------------ floty w doku

        /// <summary>Na każdym stanowisku pierwszy okręt floty, która stoi w domu przy tym doku.
        /// Scena jest przebudowywana tylko wtedy, gdy zmienił się skład, stan kadłubów albo remont.</summary>
        void ShowFleet(Newtonsoft.Json.Linq.JObject card)
        {
            // Health of the fleet's first unit as hp / maxHp, clamped to 0–1; a missing hp counts
            // as 0, and maxHp is at least 1.
            static float Health(Newtonsoft.Json.Linq.JObject f) =>
                Mathf.Clamp01(((float?)f["units"][0]["hp"] ?? 0) / Mathf.Max(1, (float?)f["units"][0]["maxHp"] ?? 1));

            // Keeps fleets that are at home and have at least one unit; no "fleets" array gives an
            // empty list.
            var fleets = (card["fleets"] as Newtonsoft.Json.Linq.JArray)
                ?.OfType<Newtonsoft.Json.Linq.JObject>()
                .Where(f => (bool?)f["atHome"] == true && (f["units"] as Newtonsoft.Json.Linq.JArray)?.Count > 0)
                .ToList() ?? new();

            var docks = slots.Where(s => s.Kind == "dok").ToList();
            // One entry per dock, in slot order: the first fleet whose 0-based "dock" equals N -
            // 1, or null.
            var bays = docks.Select(d => fleets.FirstOrDefault(f => (int?)f["dock"] == d.N - 1)).ToList();
            var rep = BaseScene.RepairOf(card);
            // Example key: "drednot:75,-,-,-,-,-,-,-|-". Health is rounded to whole percent, so
            // smaller changes do not rebuild the ships.
            string key = string.Join(",", bays.Select(f => f == null ? "-" : $"{(string)f["units"][0]["defId"]}:{Mathf.RoundToInt(100 * Health(f))}")) + "|" + (rep == null ? "-" : $"{string.Join(",", rep.Value.fleetIds)}:{rep.Value.finishAt}");
            if (key == fleetKey) return;
            fleetKey = key;
            for (int i = 0; i < docks.Count; i++)
            {
                var berth = docks[i].Berth;
                // Every berth is cleared, including those of hidden docks, before the current bays
                // are rebuilt.
                for (int c = berth.childCount - 1; c >= 0; c--) Destroy(berth.GetChild(c).gameObject);
                var f = bays[i];
                if (f == null) continue;

                string id = (string)f["units"][0]["defId"];
                var ship = new GameObject("Okręt").transform;
                ship.SetParent(berth, false);
                // Ship length is 23·(R/15)·factor, so a drednot at R 12.5 is about 19.17 long.
                // Unknown or missing ids use 0.8, about 15.33.
                float len = 23 * (docks[i].R / 15f) * (DockLengths.TryGetValue(id ?? "", out var r) ? r : 0.8f);
                // The repair state is passed only to fleets listed in the current repair; the
                // others get 0 and 1.
                bool rp = rep != null && rep.Value.fleetIds.Contains((string)f["id"]);
                BaseScene.DecorateBerth(ship, id, Health(f), len, rp ? rep.Value.finishAt : 0, rp ? rep.Value.seconds(f) : 1);
            }
        }

        /// <summary>Latający statek w wybranym doku; model zależy od jego poziomu.</summary>
        void ShowFlyer(Newtonsoft.Json.Linq.JObject fd)
        {
            // The flyer is shown only when the card says it is docked; otherwise dock is -1.
            bool show = fd != null && (bool?)fd["docked"] == true;
            int dock = show ? (int?)fd["dock"] ?? -1 : -1;
            // Tier defaults to 1, even when fd is null.
            int tier = (int?)fd?["tier"] ?? 1;
            // The key combines the dock index and the model name, or is empty when nothing is
            // docked, so leaving the dock clears the flyer once.
            string key = dock >= 0 ? $"{dock}:{RoomScene.FlyerModel(tier)}" : "";
            if (key == flyerKey) return;
            flyerKey = key;
            foreach (var t in slots.Where(s => s.Kind == "dok"))
                for (int c = t.FlyerHolder.childCount - 1; c >= 0; c--) Destroy(t.FlyerHolder.GetChild(c).gameObject);
            if (dock < 0) return;
            var slot = slots.FirstOrDefault(s => s.Kind == "dok" && s.N - 1 == dock);
            // A dock index with no matching slot leaves every holder empty.
            if (slot == null) return;
            var ship = new GameObject("Statek").transform;
            ship.SetParent(slot.FlyerHolder, false);
            // The load runs asynchronously without being awaited; the holder has its child at
            // once, and the model, scale and height arrive when loading finishes.
            LoadFlyer(ship, RoomScene.FlyerModel(tier), slot.R / 15f);
        }

        static async Task LoadFlyer(Transform ship, string stem, float k)
        {
            // Stops if loading fails, or if the ship object was destroyed in the meantime (Unity's
            // == reports destroyed objects as null).
            if (!await Models.Fill(ship, stem) || ship == null) return;
            var b = Models.LocalBoundsOf(ship);
            // Fits the wider horizontal extent to 18·k. For k ≈ 0.833 the target is 15, so a model
            // 30 wide gets s = 0.5; the 0.001 floor keeps a flat model from dividing by zero.
            float s = 18f * k / Mathf.Max(0.001f, b.size.x, b.size.z);
            ship.localScale = Vector3.one * s;
            // Środek modelu podniesiony o połowę wysokości ponad 4,5 × skala doku.
            ship.localPosition = new Vector3(0, 4.5f * k + b.size.y * s * 0.5f, 0);
        }

        // ------------------------------------------------------------------ ruch

        void Update()
        {
            // Billboarding runs even when animation is off, so glows always face the view.
            var cam = Camera.main;
            if (cam != null)
                foreach (var (t, _) in glows)
                    if (t.gameObject.activeInHierarchy) t.rotation = cam.transform.rotation;

            // The animations below stop entirely when Gfx.Anim is false.
            if (!Gfx.Anim) return;
            float now = Gfx.Time, dt = Time.deltaTime;
            // Rotates each ring about its own Z, which the 90° X tilt in TorusRing turns to the
            // vertical.
            foreach (var (t, spd) in spins) t.localRotation *= Quaternion.Euler(0, 0, spd * dt * Mathf.Rad2Deg);
            // Pulse factor between 0.6 and 1.0; it holds at 0.6 for the negative half of each ≈1.8
            // s cycle.
            float pulse = 0.6f + 0.4f * Mathf.Max(0, Mathf.Sin(now * 3.5f));
            foreach (var b in blinks) b.localScale = Vector3.one * Shapes.SphereScale(0.45f) * pulse;
            // Sets an absolute yaw of about ±20° (0.35 rad), phase-shifted by index, so turrets do
            // not sweep in step.
            for (int i = 0; i < turrets.Count; i++) turrets[i].localRotation = Quaternion.Euler(0, Mathf.Sin(now * 0.35f + i) * 0.35f * Mathf.Rad2Deg, 0);
            // 0.008 rad/s, about one full turn every 785 s.
            if (planet != null) planet.localRotation *= Quaternion.Euler(0, dt * 0.008f * Mathf.Rad2Deg, 0); // powolny obrót planety
        }

        void OnDestroy()
        {
            // Only objects registered in `owned` are destroyed; shared Mats materials stay.
            foreach (var o in owned) if (o != null) Destroy(o);
            // Release frees the GPU memory right away, while Destroy takes effect later in the
            // frame.
            if (planetSurf != null) planetSurf.Release();
        }

        // ------------------------------------------------------------------ pomoce

        static Quaternion RotY(float rad) => Quaternion.Euler(0, rad * Mathf.Rad2Deg, 0);
        /// <summary>
        /// Product X · Y · Z of single-axis turns from radians, used to lay the edge pins flat and
        /// swing them outward.
        /// </summary>
        static Quaternion Xyz(float x, float y, float z) => Quaternion.Euler(x * Mathf.Rad2Deg, 0, 0) * Quaternion.Euler(0, y * Mathf.Rad2Deg, 0) * Quaternion.Euler(0, 0, z * Mathf.Rad2Deg);

        static Transform Group(Transform parent, string name, float x, float y, float z)
        {
            var t = new GameObject(name).transform;
            // Keeps local values so the given position is local to the parent.
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        static Transform Add(Transform parent, string name, Mesh mesh, Material material, bool shadows)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            // Shared mesh and material are assigned without copying, so every part built with the
            // same material shares it.
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Controls only shadow casting.
            mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        static Transform Cyl(Transform parent, float rTop, float rBot, float h, int seg, Material m, float x, float y, float z, bool shadows = true)
        {
            var t = Add(parent, "Walec", Shapes.Cylinder(rTop, rBot, h, seg), m, shadows);
            // y is the bottom of the cylinder, because the mesh is centred and is lifted by half
            // its height.
            t.localPosition = new Vector3(x, y + h / 2, z);
            return t;
        }

        /// <summary>Stopniowana płyta kadłuba: walec z osobnym materiałem na każdą część siatki.</summary>
        static void CylTiers(Transform parent, float r, float h, int seg, Material[] tiers, float y)
        {
            var go = new GameObject("Stopień", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, y + h / 2, 0);
            // One material per submesh of this cylinder comes from `tiers`; shadow casting keeps
            // the renderer default.
            go.GetComponent<MeshFilter>().sharedMesh = Shapes.Cylinder(r, r, h, seg, false, true, false);
            go.GetComponent<MeshRenderer>().sharedMaterials = tiers;
        }

        static Transform Box(Transform parent, float w, float h, float d, Material m, float x, float y, float z, bool shadows = true)
        {
            var t = Add(parent, "Skrzynia", Shapes.Cube, m, shadows);
            // Like Cyl, y is the bottom of the box.
            t.localPosition = new Vector3(x, y + h / 2, z);
            t.localScale = new Vector3(w, h, d);
            return t;
        }

        /// <summary>Poziomy pierścień-torus na wysokości y.</summary>
        static Transform TorusRing(Transform parent, float r, float tube, Material m, float y, int seg = 0)
        {
            // Thin tubes (under 0.15) get 4 sides, others 6. By default, rings under radius 10 get
            // 32 segments and larger ones 48.
            var t = Add(parent, "Pierścień", Shapes.Torus(r, tube, tube < 0.15f ? 4 : 6, seg > 0 ? seg : (r < 10 ? 32 : 48), Mathf.PI * 2), m, false);
            // Laid flat by a 90° turn about X.
            t.localRotation = Quaternion.Euler(90, 0, 0);
            t.localPosition = new Vector3(0, y, 0);
            return t;
        }

        static Transform SphereAt(Transform parent, float r, Material m, float x, float y, float z)
        {
            var t = Add(parent, "Kula", Shapes.Sphere, m, false);
            t.localPosition = new Vector3(x, y, z);
            t.localScale = Vector3.one * Shapes.SphereScale(r);
            return t;
        }

        Transform Glow(Transform parent, float size, float x, float y, float z)
        {
            var t = Add(parent, "Poświata", Shapes.Quad, Mats.Glow, false);
            t.localPosition = new Vector3(x, y, z);
            t.localScale = Vector3.one * size;
            // Registered so Update turns it toward the camera every frame.
            glows.Add((t, size));
            return t;
        }

        // ------------------------------------------------------------------ materiały

        /// <summary>Deterministyczny generator liczb pseudolosowych (Mulberry32).</summary>
        public sealed class Mulberry
        {
            uint a;
            /// <summary>
            /// The same seed always yields the same sequence, which keeps every layout and texture
            /// in this file repeatable.
            /// </summary>
            public Mulberry(uint seed) { a = seed; }

            public float Next()
            {
                // Advances the state by a fixed step and mixes it; the 32-bit result divided by
                // 2^32 gives the fraction returned.
                unchecked { a += 0x6D2B79F5; uint x = a; x = (x ^ (x >> 15)) * (x | 1); x ^= x + (x ^ (x >> 7)) * (x | 61); return (x ^ (x >> 14)) / 4294967296f; }
            }
        }

        static class Mats
        {
            /// <summary>
            /// Materials shared by every Exterior instance, created once by Ensure.
            /// </summary>
            public static Material Ring, Spoke, HullPlain, HullLight, Dark, Gold, Glass, Light, LightDeep;
            public static Material Red, Groove, WinLit, WinDark, DockWater, Glow;
            public static Material[] HullTiers, OliveTiers, Greeble;

            public static void Ensure()
            {
                // Ring is assigned first, so a second call returns at once.
                if (Ring != null) return;
                // One generator shared by the panel and hex textures in call order; reordering
                // these lines changes every texture after the move.
                var rnd = new Mulberry(2100);
                // Ring, Spoke and the two hull panels pass bump true and get their normal maps;
                // the olive panels do not.
                Ring = Lit(0x9aa0a8, 0.28f, 0.58f, Panel(rnd, "9aa0a8", "4d525a", 0.1f, 0.1f, 8, 0.42f), true);
                Spoke = Lit(0x9aa0a8, 0.28f, 0.58f, Panel(rnd, "8f959d", "474c54", 8, 1, 8, 0.42f), true);
                var hull = Lit(0x9aa0a8, 0.28f, 0.58f, Panel(rnd, "9aa0a8", "4d525a", 5, 5, 8, 0.42f), true);
                var hullT = Lit(0x9aa0a8, 0.28f, 0.58f, Panel(rnd, "9aa0a8", "4d525a", 12, 0.25f, 8, 0.42f), true);
                var olive = Lit(0x9c9a78, 0.28f, 0.58f, Panel(rnd, "9c9a78", "4f4e3c", 4, 4, 8, 0.42f));
                var oliveT = Lit(0x9c9a78, 0.28f, 0.58f, Panel(rnd, "9c9a78", "4f4e3c", 12, 0.25f, 8, 0.42f));
                // The first entry of each tier set uses the stretched 12 × 0.25 tiling; which
                // cylinder face it lands on follows the submesh order of Shapes.Cylinder.
                HullTiers = new[] { hullT, hull, hull };
                OliveTiers = new[] { oliveT, olive, olive };
                HullPlain = Lit(0x646A73, 0.28f, 0.58f);
                HullLight = Lit(0xC9CED5, 0.4f, 0.45f);
                Dark = Lit(0x1B1F26, 0.2f, 0.85f);
                Gold = Lit(0xD08A3C, 0.6f, 0.4f);
                Glass = Lit(0xB4BFCD, 0.25f, 0.55f, (HexTexture(rnd), new Vector2(3, 1.5f), (Texture2D)null), emission: 0x081C38);
                Light = Unlit(0x9FF1FF);
                LightDeep = Unlit(0x35C0EA);
                Red = Unlit(0xFF5A4A);
                Groove = Unlit(0x262B33);
                WinLit = Unlit(0xFFD29A);
                WinDark = Lit(0x0C1118, 0.2f, 0.15f);
                DockWater = Lit(0x1D6A98, 0.15f, 0.22f, 0x07334E);
                Greeble = new[] { Lit(0xC9CED5, 0.35f, 0.55f), Lit(0x646A73, 0.35f, 0.55f), Lit(0x1B1F26, 0.35f, 0.55f) };
                // Copy of the fire material carrying the ship glow texture; its alpha is 0.85^1.5
                // ≈ 0.78.
                Glow = new Material(Resources.Load<Material>("Materials/Ogien"));
                Glow.SetTexture("_BaseMap", ShipVisuals.Glow);
                Glow.SetColor("_BaseColor", new Color(1, 1, 1, Mathf.Pow(0.85f, 1.5f)));
            }

            /// <summary>
            /// Splits a 24-bit colour into bytes; the byte casts keep only the low 8 bits of each
            /// shift.
            /// </summary>
            static Color32 Hex(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

            public static Material Lit(int color, float metal, float rough, (Texture2D tex, Vector2 scale, Texture2D normal)? tex = null, bool bump = false, int emission = -1)
            {
                // A non-negative emission picks the emissive base material; the default -1 means
                // no emission.
                var m = new Material(Resources.Load<Material>(emission >= 0 ? "Materials/Swiecacy" : "Materials/Poklad"));
                m.SetColor("_BaseColor", Hex(color));
                m.SetFloat("_Metallic", metal);
                // Smoothness is stored as 1 - roughness, so roughness 0.58 gives 0.42.
                m.SetFloat("_Smoothness", 1 - rough);
                // With no texture the base map is plain white, so the base colour alone shows.
                m.SetTexture("_BaseMap", tex?.tex != null ? tex.Value.tex : Texture2D.whiteTexture);
                m.SetTextureScale("_BaseMap", tex?.scale ?? Vector2.one);
                // Without bump the normal map is cleared even if the tuple carries one.
                m.SetTexture("_BumpMap", bump ? tex?.normal : null);
                if (emission >= 0) m.SetColor("_EmissionColor", Hex(emission));
                return m;
            }

            /// <summary>
            /// Shortcut for an untextured emissive material.
            /// </summary>
            public static Material Lit(int color, float metal, float rough, int emission) =>
                Lit(color, metal, rough, null, false, emission);

            public static Material Unlit(int color)
            {
                var m = new Material(Resources.Load<Material>("Materials/Gwiazda"));
                m.SetColor("_BaseColor", Hex(color));
                return m;
            }

            /// <summary>Plate panel texture: seams, randomly shaded plates (some two cells wide), small hatches and lights,
            /// rivets along the seams and shallow impact marks. Returns the texture, its tiling and a normal map.</summary>
            static (Texture2D, Vector2, Texture2D) Panel(Mulberry rnd, string baseHex, string seamHex, float rx, float ry, int cells = 8, float spread = 0.42f)
            {
                // 256 texels with 8 cells gives 32-texel plates.
                const int sz = 256;
                int c = sz / cells;
                var pixels = new Color[sz * sz];
                var baseCol = HexColor(baseHex);
                var seam = HexColor(seamHex);

                // Fills a rectangle clamped to the texture; alpha under 1 blends toward the colour
                // instead of overwriting.
                void Rect(float x, float y, float w, float h, Color color, float alpha = 1)
                {
                    int x0 = Mathf.Max(0, Mathf.RoundToInt(x)), y0 = Mathf.Max(0, Mathf.RoundToInt(y));
                    int x1 = Mathf.Min(sz, Mathf.RoundToInt(x + w)), y1 = Mathf.Min(sz, Mathf.RoundToInt(y + h));
                    for (int py = y0; py < y1; py++)
                        for (int px = x0; px < x1; px++)
                            pixels[py * sz + px] = alpha >= 1 ? color : Color.Lerp(pixels[py * sz + px], color, alpha);
                }

                // Scales the base colour by f, rounding each channel to an 8-bit step and clamping
                // to 1.
                Color Shade(float f) => new(
                    Mathf.Clamp01(Mathf.Round(baseCol.r * 255 * f) / 255),
                    Mathf.Clamp01(Mathf.Round(baseCol.g * 255 * f) / 255),
                    Mathf.Clamp01(Mathf.Round(baseCol.b * 255 * f) / 255), 1);

                // The seam colour fills everything first and shows through the 1-texel border left
                // around each plate.
                Rect(0, 0, sz, sz, seam);
                for (int row = 0; row < cells; row++)
                    for (int col = 0; col < cells; col++)
                    {
                        // A two-cell plate spills into the next cell, which then paints its own
                        // plate over part of it.
                        int spanC = rnd.Next() < 0.22f ? 2 : 1; // some plates span two cells
                        // Plate brightness is 1 - 0.667·spread + random·spread; with spread 0.42
                        // that is about 0.72 to 1.14 of the base, clamped.
                        Rect(col * c + 1, row * c + 1, c * spanC - 2, c - 2, Shade(1 - spread * 0.667f + rnd.Next() * spread));
                        // About 14% of cells get a dark hatch, and about 7% a 3 × 3 light.
                        if (rnd.Next() < 0.14f) Rect(col * c + c * 0.25f, row * c + c * 0.42f, c * 0.5f, c * 0.16f, Shade(0.45f));
                        if (rnd.Next() < 0.07f) Rect(col * c + c * 0.45f, row * c + c * 0.45f, 3, 3, HexColor("c6f6ff"));
                    }

                // Rivets along the seams.
                var rivet = new Mulberry((uint)(Convert.ToInt32(baseHex, 16) ^ Mathf.RoundToInt(rx * 131 + ry * 17)));
                for (int row = 0; row < cells; row++)
                    for (int col = 0; col < cells; col++)
                    {
                        // About 30% of cells get an extra seam line across their middle.
                        if (rivet.Next() < 0.3f) Rect(col * c + 1, row * c + c / 2f, c - 2, 1, seam);
                        // Rivet dots every 5 texels, 3 texels in from the top and bottom of each
                        // cell, blended 35% toward black.
                        for (int cx = 3; cx < c - 2; cx += 5)
                        {
                            Rect(col * c + cx, row * c + 3, 1, 1, Color.black, 0.35f);
                            Rect(col * c + cx, row * c + c - 4, 1, 1, Color.black, 0.35f);
                        }
                    }

                // Impact marks: shallow round pits darkening towards the centre.
                for (int i = 0; i < 14; i++)
                {
                    // Fourteen marks with radius 12–52 texels and strength 0.08–0.2.
                    float x = rivet.Next() * sz, y = rivet.Next() * sz, r = 12 + rivet.Next() * 40;
                    float s = 0.08f + rivet.Next() * 0.12f;
                    var dark = new Color(24f / 255, 20f / 255, 16f / 255);
                    for (int py = Mathf.Max(0, (int)(y - r)); py < Mathf.Min(sz, (int)(y + r) + 1); py++)
                        for (int px = Mathf.Max(0, (int)(x - r)); px < Mathf.Min(sz, (int)(x + r) + 1); px++)
                        {
                            float d = Mathf.Sqrt((px + 0.5f - x) * (px + 0.5f - x) + (py + 0.5f - y) * (py + 0.5f - y)) / r;
                            // Darkening falls off linearly from the centre (d = 0) to nothing at
                            // the rim (d = 1); pixels outside the circle are left as they are.
                            if (d < 1) pixels[py * sz + px] = Color.Lerp(pixels[py * sz + px], dark, s * (1 - d));
                        }
                }

                var flipped = new Color[sz * sz];
                // The rows were drawn with y = 0 at the top, while texture row 0 is the bottom, so
                // they are reversed before upload.
                for (int y = 0; y < sz; y++) Array.Copy(pixels, y * sz, flipped, (sz - 1 - y) * sz, sz);
                var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, anisoLevel = 4, name = "Poszycie " + baseHex };
                tex.SetPixels(flipped);
                // Builds mipmaps and keeps the texture readable.
                tex.Apply(true);
                // The normal map is made from the same flipped pixels, so it lines up with the
                // colour texture.
                return (tex, new Vector2(rx, ry), NormalFromHeight(flipped, sz, 2.2f));
            }

            /// <summary>Mapa normalnych z jasności tekstury.</summary>
            static Texture2D NormalFromHeight(Color[] px, int size, float strength)
            {
                // Height is pixel grayscale, with wraparound indexing so the edges of the tiling
                // texture match.
                float H(int x, int y) => px[(((y + size) % size) * size) + ((x + size) % size)].grayscale;
                var n = new Color[size * size];
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Central differences across two texels, scaled by strength.
                        float dx = (H(x + 1, y) - H(x - 1, y)) * strength, dy = (H(x, y + 1) - H(x, y - 1)) * strength;
                        // The normal tilts against the slope; a flat area gives (0, 0, 1).
                        var v = new Vector3(-dx, -dy, 1).normalized;
                        // Packs the -1..1 components into 0..1 colour channels.
                        n[y * size + x] = new Color(v.x * 0.5f + 0.5f, v.y * 0.5f + 0.5f, v.z * 0.5f + 0.5f, 1);
                    }
                // Created as a linear texture so the packed normals are not gamma-converted.
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, true, true) { wrapMode = TextureWrapMode.Repeat, name = "Poszycie — normalne" };
                tex.SetPixels(n);
                // Builds mipmaps and frees the CPU copy.
                tex.Apply(true, true);
                return tex;
            }

            /// <summary>Grid of pointy-top hexagon cells with their own mineral shades.</summary>
            static Texture2D HexTexture(Mulberry rnd)
            {
                // For pointy-top hexagons the width is R·√3, so R = 32/√3 ≈ 18.48 gives cells
                // exactly 32 texels wide.
                float R = 32f / Mathf.Sqrt(3); // circumradius of a cell, in texels
                const float W = 32f; // cell width, in texels
                // Rows are 1.5R ≈ 27.71 apart; ten rows round to a height of 277 texels, and 512
                // holds 16 whole cells.
                float rowH = R * 1.5f;
                int w = 512, h = Mathf.RoundToInt(rowH * 10);
                var tint = new Dictionary<(int, int), Color>(); // (row, col) -> variant
                // Tints also cover row and column -1 and the rows and columns past the edge,
                // because the nearest-centre search below reaches one cell beyond the texture.
                for (int row = -1; row <= 11; row++)
                    for (int col = -1; col <= 17; col++)
                    {
                        var v = rnd.Next();
                        // About 8% bright, 14% mid and 20% grey cells; the remaining 58% keep the
                        // vertical gradient.
                        if (v < 0.08f) tint[(row, col)] = HexColor("63b9ff");
                        else if (v < 0.22f) tint[(row, col)] = HexColor("3b74b0");
                        else if (v < 0.42f) tint[(row, col)] = HexColor("7b8797");
                    }
                var colors = new Color[w * h];
                var topCol = HexColor("4a5c74");
                var bottomCol = HexColor("2b3a52");
                var edgeCol = new Color(0.745f, 0.843f, 0.922f);
                float edge = R * Mathf.Cos(Mathf.Deg2Rad * 30); // distance from a cell centre to its edge
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var c = Color.Lerp(topCol, bottomCol, y / (float)h); // vertical gradient
                        // locate the nearest cell center
                        var best = (row: 0, col: 0, d: float.MaxValue, rel: Vector2.zero);
                        // Only the three nearest rows and three nearest columns are tested, which
                        // is enough to find the closest centre.
                        int rowNear = Mathf.RoundToInt(y / rowH);
                        for (int ry = rowNear - 1; ry <= rowNear + 1; ry++)
                        {
                            // Odd rows shift by half a cell; the double modulo keeps row -1 odd.
                            float off = (((ry % 2) + 2) % 2) == 1 ? W / 2 : 0;
                            int colNear = Mathf.RoundToInt((x - off) / W);
                            for (int rx = colNear - 1; rx <= colNear + 1; rx++)
                            {
                                var rel = new Vector2(x + 0.5f - (rx * W + off), y + 0.5f - ry * rowH);
                                if (rel.sqrMagnitude < best.d) best = (ry, rx, rel.sqrMagnitude, rel);
                            }
                        }
                        if (tint.TryGetValue((best.row, best.col), out var tc)) c = tc;
                        // hex edge
                        var rl = best.rel;
                        // Hexagonal distance: the largest projection of the offset onto the three
                        // edge normals, equal to `edge` on the cell border.
                        float dist = Mathf.Max(Mathf.Abs(rl.x), Mathf.Max(Mathf.Abs(rl.x * 0.5f + rl.y * 0.866f), Mathf.Abs(rl.x * 0.5f - rl.y * 0.866f)));
                        // Texels within 1.25 of the border are blended 75% toward the edge colour.
                        if (Mathf.Abs(edge - dist) < 1.25f) c = Color.Lerp(c, edgeCol, 0.75f);
                        // Written bottom-up, matching Texture2D's row order.
                        colors[((h - 1 - y) * w) + x] = c;
                    }
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "Kopuła" };
                tex.SetPixels(colors);
                tex.Apply(true, true);
                return tex;
            }

            static Color HexColor(string hex)
            {
                // A failed parse leaves the out value at its default, transparent black.
                ColorUtility.TryParseHtmlString("#" + hex, out var c);
                return c;
            }
        }
    }
}
