/*
 * Builds and animates the lights, bars and moving model parts around one structure, chosen by a
 * kind string ("base", "node" or "boss"). Attach adds the component and runs Build, which makes
 * the parts that need no model data. Mount must come after it, because it reads kind, places
 * anchors from JSON and loads models asynchronously. Update then pulses, turns and billboards
 * everything each frame toward MapCamera.Facing. SetBars, BattleStart and BattleProgress share the
 * hp and shield fields that ShowBars blends. Dying freezes the instance, and the quad, dome and
 * materials are static and shared by every instance.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// Swiat wokol budowli/RAID-bossa: tarcza, latarnia, lampy, snop reflektora,
    /// pyl, radar, pompy i turbiny, blask zloza, pochodnie, para i dym, paski
    /// zycia i tarczy oraz luna nad bossem. Kazde swiatlo jest wlasnym
    /// quadem-poswiata, nie meshem modelu.
    /// </summary>
    public class SiteVisuals : MonoBehaviour
    {
        /// <summary>
        /// Paint raises alpha to this power, so 0.55 becomes about 0.41 and faint glows fade faster
        /// than linearly.
        /// </summary>
        const float AlphaGamma = 1.5f;
        const float BarWidth = 3.4f;
        const float BarHeight = 0.22f;
        /// <summary>
        /// Flash measures this against Time.time, while the other animations run on Gfx.Time.
        /// </summary>
        const float FlashSeconds = 1.6f;

        /// <summary>
        /// Property IDs are looked up once and reused by Paint for every property block.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");

        // kolor + rozmiar poswiaty per rodzaj zloza
        static readonly Dictionary<string, (Color color, float size)> NodeGlow = new Dictionary<string, (Color, float)>
        {
            { "oil", (new Color32(180, 107, 255, 255), 0.9f) },
            { "gas", (new Color32(95, 224, 239, 255), 0.7f) },
            { "metal", (new Color32(255, 154, 60, 255), 0.55f) },
            { "uranium", (new Color32(123, 255, 107, 255), 1.1f) },
            { "energy", (new Color32(244, 197, 66, 255), 0.7f) },
        };

        /// <summary>
        /// Count is how many quads share one anchor, and their life offsets are i/count, so steam's
        /// four puffs start at 0, 0.25, 0.5 and 0.75 of a cycle.
        /// </summary>
        static readonly (string key, Color color, int count, float size, float grow, float rise, float alpha, float speed)[] Puffs =
        {
            ("steam", new Color32(212, 243, 247, 255), 4, 0.45f, 1.3f, 1.6f, 0.34f, 0.22f),
            ("smoke", new Color32(154, 160, 168, 255), 3, 0.22f, 0.8f, 1.0f, 0.30f, 0.30f),
        };

        /// <summary>
        /// RedAura serves the ground boss's aura and the losing flash, and SkyAura and RaidAura
        /// serve only bosses built with inSky.
        /// </summary>
        static readonly Color RedAura = new Color32(255, 90, 74, 255);
        static readonly Color SkyAura = new Color32(127, 220, 255, 255);
        static readonly Color RaidAura = new Color32(255, 160, 64, 255);
        static readonly Color WinFlash = new Color32(93, 214, 138, 255);

        // mesh i materialy wspolne dla wszystkich instancji
        static Mesh quad;
        /// <summary>
        /// Built or loaded once by the first Build, then reused by all instances.
        /// </summary>
        static Mesh dome;
        static Material glowMat;
        static Material flatMat;

        string kind;
        string nodeKind;
        bool sky;
        bool raid;
        /// <summary>
        /// Zero means no flash is running, and any other value is the Time.time at which Update
        /// restores the normal aura.
        /// </summary>
        float flashUntil;
        /// <summary>
        /// One block per instance, cleared and refilled by each Paint call.
        /// </summary>
        MaterialPropertyBlock block;

        /// <summary>
        /// Each part stays null when its kind or mount data doesn't create it, and Update checks
        /// each one before use.
        /// </summary>
        Transform shield, warm, beacon, aura, bars, hpFill, shieldFill, shieldBack;
        Transform pump, dust, glow, flare, radar, lamp, beam;
        /// <summary>
        /// Base size from NodeGlow, around which Update pulses the node glow.
        /// </summary>
        float glowSize;
        /// <summary>
        /// Degrees, the negated fourth entry of the lamp anchor, around which the lamp pans.
        /// </summary>
        float lampRest;
        /// <summary>
        /// Height from the model info in world-scaled units; the bars sit at top + 1.
        /// </summary>
        float top;
        /// <summary>
        /// Rest position of the dust quad, kept so the bob in Update stays centred.
        /// </summary>
        Vector3 dustAt;
        bool dying, hasShield;
        /// <summary>
        /// Only 'y' and 'z' are handled specially by Axis, and anything else rocks around x.
        /// </summary>
        char pumpAxis = 'x';
        /// <summary>
        /// Per-puff rest point and timing, so Update can rebuild each puff's position, size and
        /// alpha from time alone.
        /// </summary>
        readonly List<(Transform t, Vector3 at, Color color, float size, float grow, float rise, float alpha, float speed, float offset)> puffs = new List<(Transform, Vector3, Color, float, float, float, float, float, float)>();
        readonly List<(Transform t, float phase)> rotors = new List<(Transform, float)>();
        readonly List<(Transform t, float phase)> lamps = new List<(Transform, float)>();

        float shownHp = 1f, shownSh = 1f;   // wypelnienie pokazywane teraz na slupkach HP i tarczy
        float lastHp = 1f, lastSh = 1f;     // ostatni odczyt serwera, do ktorego slupki doprowadzaja
        /// <summary>
        /// Only preHp is tested as the "no battle" flag, and preSh just follows it.
        /// </summary>
        float preHp = -1f, preSh = -1f;     // stan sprzed starcia, -1 = bez animacji
        float progress = 1f;                // postep animowanej utraty/odbudowy (0..1)

        /// <summary>
        /// Build runs at once, so kind is set before the caller goes on to Mount or the bar
        /// methods.
        /// </summary>
        public static SiteVisuals Attach(Transform holder, string kind, string nodeKind, bool own, bool inSky = false)
        {
            var v = holder.gameObject.AddComponent<SiteVisuals>();
            v.Build(kind, nodeKind, own, inSky);
            return v;
        }

        // wspolne zasoby ladowane leniwie, potem czesci zalezne od rodzaju
        // (baza: tarcza i poswiata, boss: luna i slupki)
        void Build(string what, string resource, bool own, bool inSky)
        {
            kind = what;
            nodeKind = resource;
            sky = inSky;
            // Static resources load only when still missing, so only the first instance pays for
            // them.
            if (quad == null) quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            if (dome == null) dome = Dome();
            if (glowMat == null) glowMat = Resources.Load<Material>("Materials/Ogien");
            if (flatMat == null) flatMat = Resources.Load<Material>("Materials/Dym");
            block = new MaterialPropertyBlock();

            if (kind == "base")
            {
                // Unit hemisphere scaled to 5.2, kept hidden until SetShield(true).
                shield = Part("Tarcza", transform, Vector3.zero, Vector3.one * 5.2f, dome, flatMat, null, new Color32(77, 227, 255, 255), 0.14f);
                shield.gameObject.SetActive(false);
                // The warm glow appears only on the player's own base.
                if (own)
                    warm = Glow("Poświata", transform, new Vector3(0, 0.5f, 0), 11f, new Color32(255, 176, 112, 255), 0.55f);
            }
            else if (kind == "boss")
            {
                // Height, colour and alpha match what PaintAura later restores for sky and ground
                // bosses.
                aura = Glow("Łuna", transform, new Vector3(0, sky ? 1.2f : 0.35f, 0), 5.4f, sky ? SkyAura : RedAura, sky ? 0.55f : 0.7f);
                // slupki tarczy i HP bez numerow — wartosc mowi ile wypelnienia zostalo
                bars = new GameObject("Paski").transform;
                bars.SetParent(transform, false);
                // The shield row sits above the HP row at zero, and the fills sit at z -0.01 so
                // they draw in front of their dark backgrounds.
                shieldBack = Part("Tło tarczy", bars, new Vector3(0, 0.286f, 0), new Vector3(BarWidth, BarHeight, 1), quad, flatMat, null, new Color32(20, 28, 38, 255), 0.85f);
                shieldFill = Part("Tarcza", bars, new Vector3(0, 0.286f, -0.01f), new Vector3(BarWidth, BarHeight, 1), quad, flatMat, null, new Color32(77, 227, 255, 255), 1f);
                Part("Tło HP", bars, Vector3.zero, new Vector3(BarWidth, BarHeight, 1), quad, flatMat, null, new Color32(20, 28, 38, 255), 0.85f);
                hpFill = Part("HP", bars, new Vector3(0, 0, -0.01f), new Vector3(BarWidth, BarHeight, 1), quad, flatMat, null, new Color32(255, 90, 74, 255), 1f);
                // Stays hidden until ShowBars finds a fill below full.
                bars.gameObject.SetActive(false);  // widoczne dopiero gdy cos ubyje
            }
        }

        // kotwice z meta modelu (mounts) — pozycje w dziesiatych czesciach, osie Y/Z zamienione
        public void Mount(Transform body, JObject info, float scale, string model)
        {
            // Without a mounts object, or after Dying, nothing is added.
            var mounts = info?["mounts"] as JObject;
            if (mounts == null || dying) return;
            // A missing "top" yields 0 through the nullable cast; with top 25 and scale 2 it gives
            // 5, so the bars float at 6.
            top = ((float?)info["top"] / 10f * scale).GetValueOrDefault();

            // Glows hang on this transform, so anchors are turned by the body's rotation and
            // scaled. Models hang on the body and take raw At positions, because their local space
            // is the body's.
            Vector3 P(JToken p) => body.localRotation * At(p) * scale;

            if (kind == "base" && mounts["beacon"] is JArray bpos)
                beacon = Glow("Latarnia", transform, P(bpos), 1f, new Color32(255, 90, 74, 255), 0.7f);

            if (kind == "node")
            {
                if (mounts["pump"] is JArray pp)
                {
                    // Only the first character of pump_axis is used, with "x" when the key is
                    // absent.
                    pumpAxis = ((string)mounts["pump_axis"] ?? "x")[0];
                    // Part is not awaited, so pump stays null, and unanimated, until the model
                    // finishes loading.
                    Part(body, "zloza/oil_pump", At(pp), t => pump = t);
                }
                // turbiny: jedna lub kilka, kazda z wlasna faza
                if (mounts["rotors"] is JArray rotorPos)
                {
                    // The named static rotor mesh is hidden so the loaded, spinning rotors replace
                    // it.
                    if ((string)mounts["rotors_static_node"] is string staticNode)
                    {
                        var statics = Find(body, staticNode);
                        if (statics != null) statics.gameObject.SetActive(false);
                    }
                    for (var i = 0; i < rotorPos.Count; i++)
                    {
                        // Phase is in radians, so the second rotor runs 1.7 rad ahead of the first
                        // and rotors don't turn in step.
                        var phase = i * 1.7f;
                        Part(body, "zloza/energy_rotor", At(rotorPos[i]), t => rotors.Add((t, phase)));
                    }
                }
                // Each present puff key gets count quads at one anchor, created with alpha 0 so
                // nothing shows until Update paints them.
                foreach (var (key, color, count, size, grow, rise, alpha, speed) in Puffs)
                    if (mounts[key] is JArray ppos)
                        for (var i = 0; i < count; i++)
                            puffs.Add((Glow(key == "steam" ? "Para" : "Dym", transform, P(ppos), size, color, 0f), P(ppos), color, size, grow, rise, alpha, speed, i / (float)count));
                // The assignment stores dustAt as it places the quad.
                if (mounts["dust"] is JArray dpos)
                    dust = Glow("Pył", transform, dustAt = P(dpos), 1.5f, new Color32(159, 176, 194, 255), 0.16f);
                // A null or unknown nodeKind finds no table entry, so no glow is made.
                if (mounts["glow"] is JArray gpos && NodeGlow.TryGetValue(nodeKind ?? "", out var g))
                {
                    glowSize = g.size;
                    glow = Glow("Poświata", transform, P(gpos) + Vector3.up * 0.05f, g.size, g.color, 0.4f);
                }
                if (mounts["flare"] is JArray fpos)
                    flare = Glow("Pochodnia", transform, P(fpos) + Vector3.up * 0.03f, 0.35f, new Color32(255, 160, 64, 255), 0.9f);
            }

            if (kind == "boss")
            {
                if (mounts["radar"] is JArray rpos)
                    Part(body, $"{model}_radar", At(rpos), t => radar = t);
                if (mounts["lamp"] is JArray lpos)
                {
                    // The optional fourth anchor value is negated and later used as degrees in
                    // Update, with 0 when the anchor has only three values.
                    lampRest = -(lpos.Count > 3 ? (float)lpos[3] : 0f);
                    Part(body, $"{model}_lamp", At(lpos), t =>
                    {
                        lamp = t;
                        // snop przed soczewka lampy
                        var bounds = LocalBounds(t);
                        // Dividing by scale keeps the beam's offset and size constant as the body
                        // scales; at scale 2 the quad is 0.45 local. Max guards against zero.
                        var unit = 1f / Mathf.Max(0.001f, scale);
                        beam = Glow("Snop", t, new Vector3(0, bounds.center.y, bounds.max.z + 0.3f * unit), 0.9f * unit, new Color32(255, 240, 192, 255), 0.85f);
                    });
                }
                if (mounts["lamps"] is JArray ipos)
                    foreach (var q in ipos)
                        lamps.Add((Glow("Lampa", transform, P(q), 0.55f, new Color32(255, 59, 42, 255), 0.9f), Random.value * 6.28f));
            }
        }

        // tarcza wlaczana/wylaczana z zewnatrz, po smierci juz nie
        public void SetShield(bool on)
        {
            // After Dying the shield keeps whatever state it had.
            if (shield != null && !dying) shield.gameObject.SetActive(on);
        }

        // aktualny stan jako ulamki (0..1); bez starcia slupki pokazuja go od razu
        public void SetBars(float hp, float maxHp, float sh, float maxSh)
        {
            if (bars == null || dying) return;
            // A zero or negative max counts as full; hp 30 of 120 gives 0.25.
            lastHp = maxHp > 0 ? Mathf.Clamp01(hp / maxHp) : 1f;
            lastSh = maxSh > 0 ? Mathf.Clamp01(sh / maxSh) : 1f;
            // Without a shield max, ShowBars hides the shield row.
            hasShield = maxSh > 0;
            ShowBars();
        }

        // poczatek starcia: slupki ruszaja od tego, co pokazuja teraz
        public void BattleStart()
        {
            // Taken from what is on screen, so a battle that starts mid-animation continues from
            // there without a jump.
            preHp = shownHp;
            preSh = shownSh;
            progress = 0f;
            ShowBars();
        }

        public void BattleProgress(float f)
        {
            progress = Mathf.Clamp01(f);
            ShowBars();
            // Once progress reaches 1 the battle ends, so later SetBars calls show readings at
            // once.
            if (progress >= 1f) preHp = -1f;
        }

        // od stanu sprzed starcia o progress (0..1) w strone ostatniego odczytu
        // z serwera; bez starcia od razu ostatni odczyt. Ukryte, gdy wszystko pelne.
        void ShowBars()
        {
            if (bars == null || dying) return;
            // Linear blend: pre 0.8, last 0.4 and progress 0.5 show 0.6.
            var hp = preHp >= 0 ? preHp + (lastHp - preHp) * progress : lastHp;
            var sh = preHp >= 0 ? preSh + (lastSh - preSh) * progress : lastSh;
            shownHp = hp;
            shownSh = sh;
            Fill(hpFill, hp);
            Fill(shieldFill, sh);
            shieldBack.gameObject.SetActive(hasShield);
            shieldFill.gameObject.SetActive(hasShield);
            // The 0.999 threshold hides the bars when everything is full, and a full HP bar with
            // no shield stays hidden.
            bars.gameObject.SetActive(hp < 0.999f || (hasShield && sh < 0.999f));
        }

        // tryb rajdu bossa na niebie: pomaranczowa luna, poza nim blekitna;
        // trwajacy blysk nie jest przerywany
        public void SetRaid(bool on)
        {
            // Ground bosses ignore raid mode, and repeating the current state does nothing.
            if (!sky || raid == on) return;
            raid = on;
            // During a flash the colour change waits for Update, which calls PaintAura when the
            // flash ends.
            if (flashUntil <= 0) PaintAura();
        }

        // krotki blysk: zielony przy wygranej, czerwony przy przegranej; potem wraca zwykla luna
        public void Flash(bool win)
        {
            if (aura == null || dying) return;
            // A new flash restarts the timer and overrides any flash in progress.
            flashUntil = Time.time + FlashSeconds;
            Paint(aura, win ? WinFlash : RedAura, 1f);
        }

        /// <summary>
        /// Chooses colour and alpha from sky and raid, matching the values Build first used.
        /// </summary>
        void PaintAura()
        {
            if (aura == null) return;
            if (!sky) Paint(aura, RedAura, 0.7f);
            else if (raid) Paint(aura, RaidAura, 0.85f);
            else Paint(aura, SkyAura, 0.55f);
        }

        // struktura ginie: wszystkie swiatla i slupki gasna na miejscu,
        // dalsze zmiany sa ignorowane
        public void Dying()
        {
            // Set first, so pending model loads in Part and later setter calls are dropped.
            dying = true;
            // Loaded models such as the pump, rotors, radar and lamp with its beam are not hidden;
            // they just stop moving once Update returns early.
            foreach (var t in new[] { shield, warm, beacon, aura, bars, dust, glow, flare })
                if (t != null) t.gameObject.SetActive(false);
            foreach (var (t, _) in lamps) t.gameObject.SetActive(false);
            foreach (var (t, _, _, _, _, _, _, _, _) in puffs) t.gameObject.SetActive(false);
        }

        void Update()
        {
            if (dying) return;
            // Animation time and the camera-facing rotation are read once and shared by every part
            // this frame.
            var time = Gfx.Time;
            var cam = MapCamera.Facing;
            // Negative sine halves are clipped, so the beacon rests at size 1 for half of each
            // cycle and peaks at 1.8.
            if (beacon != null) Size(beacon, 1f + Mathf.Max(0, Mathf.Sin(time * 3.5f)) * 0.8f, cam);
            if (warm != null) warm.rotation = cam;
            if (aura != null)
                Size(aura, raid ? 6.4f + Mathf.Sin(time * 6f) * 1.2f : 5.4f + Mathf.Sin(time * 2.2f) * 0.8f, cam);
            // Ends the flash and restores the aura colour for the current mode.
            if (flashUntil > 0 && Time.time >= flashUntil)
            {
                flashUntil = 0;
                PaintAura();
            }
            if (bars != null && bars.gameObject.activeSelf)
            {
                // Repositioned only while visible, following top each frame.
                bars.localPosition = Vector3.up * (top + 1f);
                bars.rotation = cam;
            }
            // model nie niesie animacji: ruch robi kod — oscylacja tloka wokol
            // osi podanej w meta modelu
            if (pump != null) pump.localRotation = Axis(pumpAxis, Mathf.Sin(time * 1.6f) * 0.22f * Mathf.Rad2Deg);
            // turbiny: powolny obrot wokol osi wirnika, kazda z wlasna faza
            foreach (var (t, phase) in rotors)
                t.localRotation = Quaternion.Euler(0f, 0f, -(time * 1.3f + phase) * Mathf.Rad2Deg);
            // Spins the radar about local Y at 1.2 rad per second.
            if (radar != null) radar.localRotation = Quaternion.Euler(0, -time * 1.2f * Mathf.Rad2Deg, 0);
            // lampa: powoli panoramuje wokol pozycji spoczynkowej
            if (lamp != null) lamp.localRotation = Quaternion.Euler(0, lampRest - Mathf.Sin(time * 0.5f) * 0.7f * Mathf.Rad2Deg, 0);
            if (beam != null) beam.rotation = cam;
            foreach (var (t, phase) in lamps)
            {
                // Lamp size ranges from 0.55 × 0.75 ≈ 0.41 up to 0.55 × 1.2 = 0.66, and stays at
                // the low end while the sine is negative.
                var tw = 0.55f * (0.75f + 0.45f * Mathf.Max(0, Mathf.Sin(time * 2.6f + phase)));
                Size(t, tw, cam);
            }
            if (dust != null)
            {
                Size(dust, 1.5f + Mathf.Sin(time * 0.8f) * 0.25f, cam);   // powolne powiekszanie/zmniejszanie
                dust.localPosition = dustAt + Vector3.up * (Mathf.Sin(time * 0.6f) * 0.12f);   // lekkie unoszenie
            }
            // The node glow breathes ±17% around its table size.
            if (glow != null) Size(glow, glowSize * (1f + Mathf.Sin(time * 1.4f) * 0.17f), cam);
            if (flare != null)
            {
                // goraca, trzepoczaca sie poswiata
                var f = 0.35f * (0.85f + 0.12f * Mathf.Sin(time * 9.1f) + 0.1f * Mathf.Sin(time * 13.7f + 1.3f));
                Size(flare, f, cam);
            }
            // obloki: wychodza ze swojego miejsca, rosna i gasna — rise to
            // wznoszenie, z lekkim przesunieciem na bok i do tylu
            foreach (var p in puffs)
            {
                // A sawtooth from 0 to 1, shifted per puff by its offset.
                var life = (time * p.speed + p.offset) % 1f;
                p.t.localPosition = p.at + new Vector3(life * p.rise * 0.3f, life * p.rise, -life * p.rise * 0.15f);
                Size(p.t, p.size + life * p.grow, cam);
                // Alpha rises over the first fifth of life, then falls linearly to 0; steam at
                // life 0.1 gets 0.34 × 0.5 × 0.9 ≈ 0.15 before the gamma.
                Paint(p.t, p.color, p.alpha * Mathf.Min(1f, life * 5f) * (1f - life));
            }
        }

        /// <summary>
        /// The y and z rotations are negated, but x is not.
        /// </summary>
        static Quaternion Axis(char axis, float degrees)
        {
            return axis switch
            {
                'y' => Quaternion.Euler(0, -degrees, 0),
                'z' => Quaternion.Euler(0, 0, -degrees),
                _ => Quaternion.Euler(degrees, 0, 0),
            };
        }

        /// <summary>
        /// Sets the world rotation, so a billboard faces the camera whatever its parent's
        /// orientation.
        /// </summary>
        static void Size(Transform t, float size, Quaternion billboard)
        {
            t.localScale = Vector3.one * size;
            t.rotation = billboard;       // quad zawsze twarza do kamery
        }

        // bbox meshy modelu w przestrzeni lokalnej korzenia — do umieszczenia
        // snopu przed soczewka
        static Bounds LocalBounds(Transform root)
        {
            // Null until the first corner, so the box starts at real geometry and not at the
            // origin.
            Bounds? bounds = null;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var b = mf.sharedMesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the -1 or +1 sign for x, y and z, covering all
                    // eight corners of the mesh box.
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                    var p = toRoot.MultiplyPoint3x4(corner);
                    if (bounds.HasValue)
                    {
                        var grown = bounds.Value;
                        grown.Encapsulate(p);
                        bounds = grown;
                    }
                    else
                        bounds = new Bounds(p, Vector3.zero);
                }
            }
            // With no meshes the result is an empty box at the origin.
            return bounds ?? new Bounds();
        }

        static Transform Find(Transform root, string name)
        {
            // Searches inactive children too and returns the first name match.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // pozycja kotwicy w dziesiatych czesciach, osie Y/Z zamienione
        internal static Vector3 At(JToken p)
            => new Vector3((float)p[0] / 10f, (float)p[2] / 10f, (float)p[1] / 10f);

        // laduje model do nowego holdera i oddaje go, jesli sie udalo i obiekt wciaz zyje
        async Task Part(Transform body, string model, Vector3 at, System.Action<Transform> ready)
        {
            // The holder exists at once, and ready runs only if Fill reports success, the holder
            // is still alive by Unity's null check, and Dying hasn't happened.
            var holder = new GameObject(model).transform;
            holder.SetParent(body, false);
            holder.localPosition = at;
            if (await Models.Fill(holder, model) && holder != null && !dying)
                ready(holder);
        }

        /// <summary>
        /// A quad with the shared glow material and the ShipVisuals.Glow texture.
        /// </summary>
        Transform Glow(string name, Transform parent, Vector3 at, float size, Color color, float alpha)
            => Part(name, parent, at, Vector3.one * size, quad, glowMat, ShipVisuals.Glow, color, alpha);

        Transform Part(string name, Transform parent, Vector3 at, Vector3 scale, Mesh mesh, Material material, Texture tex, Color color, float alpha)
        {
            var holder = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)).transform;
            holder.SetParent(parent, false);
            holder.localPosition = at;
            holder.localScale = scale;
            // Quads face the camera from their first frame, before Update next turns them.
            if (mesh == quad) holder.rotation = MapCamera.Facing;
            holder.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = holder.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            // Glows, bars and the shield cast and receive no shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            Paint(holder, color, alpha, tex);
            return holder;
        }

        // bez podanej tekstury: material poswiaty dostaje miekka plamke, reszta biala
        void Paint(Transform t, Color color, float alpha, Texture tex = null)
        {
            var r = t.GetComponent<MeshRenderer>();
            block.Clear();
            // An explicit texture wins; otherwise glow-material parts get ShipVisuals.Glow and the
            // rest get plain white.
            block.SetTexture(BaseMap, tex != null ? tex : (r.sharedMaterial == glowMat ? ShipVisuals.Glow : Texture2D.whiteTexture));
            // Alpha is clamped to 0..1, then gamma-shaped by AlphaGamma.
            block.SetColor(BaseColor, new Color(color.r, color.g, color.b, Mathf.Pow(Mathf.Clamp01(alpha), AlphaGamma)));
            r.SetPropertyBlock(block);
        }

        static void Fill(Transform fill, float f)
        {
            // At f 0.5 the width is 1.7 and x is -0.85, so the fill stays anchored at the left
            // edge, -1.7. The 0.001 floor keeps the scale from reaching zero.
            var w = BarWidth * Mathf.Max(0.001f, f);
            fill.localScale = new Vector3(w, BarHeight, 1);
            fill.localPosition = new Vector3(-BarWidth / 2 + w / 2, fill.localPosition.y, fill.localPosition.z);
        }

        // kopula tarczy: polkula generowana w kodzie, bez glb
        static Mesh Dome()
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            // Eleven rings of 25 vertices, where the last longitude repeats the first, give 275
            // vertices and 480 triangles for a unit hemisphere.
            const int rings = 10, segs = 24;
            for (var ri = 0; ri <= rings; ri++)
            {
                var lat = ri / (float)rings * Mathf.PI / 2;
                for (var si = 0; si <= segs; si++)
                {
                    var lon = si / (float)segs * Mathf.PI * 2;
                    v.Add(new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon)));
                    // The top ring and the closing seam column start no quad, since each quad uses
                    // the next ring and the next column.
                    if (ri == rings || si == segs) continue;
                    var a = ri * (segs + 1) + si;
                    tri.AddRange(new[] { a, a + segs + 1, a + 1, a + 1, a + segs + 1, a + segs + 2 });
                }
            }
            var mesh = new Mesh { name = "Kopuła" };
            mesh.SetVertices(v);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
