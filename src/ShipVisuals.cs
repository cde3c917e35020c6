/*
 * Builds and animates the map look of a group of up to three ships on one holder object. Attach
 * adds the component and calls Build once. Build creates the model root, wake, smoke puffs, an
 * optional own-ship glow and the HP and shield bars. Set then receives the current unit list and
 * rebuilds the ship models only when their count, wreck state or first three identifiers change;
 * each model loads asynchronously and is scaled and tinted when it arrives. BattleStart and
 * BattleProgress blend the bars from pre-battle to current values, Update bobs the model and
 * animates wake and smoke each frame, and Dying freezes everything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    /// Wygląd okrętu na mapie: model 3D plus dym, kilwater, paski HP/tarczy i poświata
    /// własnego okrętu jako płaskie quady zwrócone w kamerę.
    /// Gdy HP wszystkich okrętów spadnie do zera, model staje się wrakiem: ciemny,
    /// przechylony i zanurzony.
    public class ShipVisuals : MonoBehaviour
    {
        /// <summary>
        /// Target length for the longest horizontal span of a ship of relative length 1, and the
        /// spacing unit for formation offsets.
        /// </summary>
        private const float ShipLength = 2.6f;
        private const float BarWidth = 2.4f;
        private const float BarHeight = 0.22f;
        private const float BarY = 1.9f;
        /// <summary>
        /// Roll in degrees around the model's z axis that Update applies while the group is a
        /// wreck.
        /// </summary>
        internal const float WreckList = 12.605072f;
        /// <summary>
        /// Added to the bobbing height of a wreck so it rides lower in the water.
        /// </summary>
        private const float WreckSink = -0.26f;
        /// <summary>
        /// Exponent applied to every sprite and texture alpha; for example 0.35 becomes about
        /// 0.207, so faint values fade faster.
        /// </summary>
        private const float AlphaGamma = 1.5f;
        /// <summary>
        /// Offsets indexed by ship count minus one, as x and z multiples of ShipLength; with three
        /// ships the second slot lands at (-1.612, 0, -1.3).
        /// </summary>
        private static readonly Vector2[][] Formation = {
            new[] { new Vector2(0f, 0f) },
            new[] { new Vector2(-0.55f, 0f), new Vector2(0.55f, 0f) },
            new[] { new Vector2(0f, 0.35f), new Vector2(-0.62f, -0.5f), new Vector2(0.62f, -0.5f) },
        };
        /// <summary>
        /// Length of each ship type relative to ShipLength; unlisted or null identifiers fall back
        /// to 0.8 in Load.
        /// </summary>
        private static readonly Dictionary<string, float> DockLengths = new Dictionary<string, float> {
            { "drednot", 1.0f }, { "krazownik", 0.87f }, { "torpedowiec", 0.68f },
            { "wydobywczy", 0.68f }, { "pancernik", 1.06f }, { "lotniskowiec", 1.06f },
            { "okret_podwodny", 0.50f }, { "frachtowiec", 0.80f },
        };
        /// <summary>
        /// Property IDs cached once; Load tries baseColorFactor first and falls back to _BaseColor.
        /// </summary>
        private static readonly int BaseColorFactor = Shader.PropertyToID("baseColorFactor");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int Roughness = Shader.PropertyToID("roughnessFactor");
        private static readonly Color SmokeColor = new Color32(215, 222, 230, 255);
        private static readonly Color WreckSmoke = new Color32(42, 47, 54, 255);
        /// <summary>
        /// Shared by every instance and created lazily; Build fills any that are still null.
        /// </summary>
        private static Texture2D glowTex;
        private static Mesh quad;
        private static Material glowMat;
        private static Material flatMat;
        /// <summary>
        /// Creates the glow texture on first access if no Build has done it yet.
        /// </summary>
        public static Texture2D Glow => glowTex ?? (glowTex = GlowTexture());
        public Transform Model { get; private set; }
        private Transform wake, warm, bars, hpFill, shieldFill, shieldBack;
        /// <summary>
        /// Three smoke sprites with per-puff base size, height, depth and random phase, set in
        /// Build and read each frame by Update.
        /// </summary>
        private readonly Transform[] puffs = new Transform[3];
        private readonly float[] puffSize = new float[3], puffY = new float[3],
            puffZ = new float[3], puffPhase = new float[3];
        /// <summary>
        /// One block reused for every sprite; each use clears it first so values from the previous
        /// sprite do not carry over.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Count, wreck flag and first three identifiers the models were last built from; Set
        /// rebuilds only when this differs.
        /// </summary>
        private string key;
        private bool wreck, moving, dying;
        private float phase;
        /// <summary>
        /// Fractions last drawn; BattleStart takes them as the start of the next animation.
        /// </summary>
        private float shownHp = 1f, shownSh = 1f;
        private float lastHp = 1f, lastSh = 1f;
        /// <summary>
        /// A negative preHp means no battle animation is running, so the bars show lastHp and
        /// lastSh directly.
        /// </summary>
        private float preHp = -1f, preSh = -1f;
        private float progress = 1f;
        private bool hasShield;

        /// <summary>
        /// Every child object exists before the component is returned, so Set can be called at
        /// once.
        /// </summary>
        public static ShipVisuals Attach(Transform holder, bool own)
        {
            var visuals = holder.gameObject.AddComponent<ShipVisuals>();
            visuals.Build(own);
            return visuals;
        }

        /// <summary>
        /// Must run before Set, ShowBars, Dying or Update touch the sprites; it leaves bars, wake
        /// and smoke hidden until Set decides what to show.
        /// </summary>
        private void Build(bool own)
        {
            if (glowTex == null) glowTex = GlowTexture();
            if (quad == null) quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            if (glowMat == null) glowMat = Resources.Load<Material>("Materials/Ogien");
            if (flatMat == null) flatMat = Resources.Load<Material>("Materials/Dym");
            block = new MaterialPropertyBlock();
            // Random offset into the bob, wake and smoke waves so neighbouring ships do not move
            // in step.
            phase = UnityEngine.Random.value * 6f;
            Model = new GameObject("Model").transform;
            Model.SetParent(transform, false);
            // kilwater: blada smuga tuż za rufą, leżąca płasko na wodzie.
            wake = Sprite("Kilwater", Model, new Vector3(0f, 0.06f, -1.9f), new Vector3(1.6f, 3.4f, 1f),
                glowMat, glowTex, new Color(1f, 1f, 1f, 0.35f));
            wake.localRotation = Quaternion.Euler(90f, 0f, 0f);  // pion -> płasko na wodzie
            // Each later puff is larger, higher and further aft: puff 2 starts at size 1.26,
            // height 2.05 and depth -0.9.
            for (var i = 0; i < 3; i++)
            {
                puffSize[i] = 0.7f + i * 0.28f;
                puffY[i] = 1.15f + i * 0.45f;
                puffZ[i] = -0.3f - i * 0.3f;
                puffPhase[i] = UnityEngine.Random.value * 6.28f;
                puffs[i] = Sprite("Dym", Model, new Vector3(0f, puffY[i], puffZ[i]), Vector3.one * puffSize[i],
                    glowMat, glowTex, SmokeColor);
            }
            if (own)
            {
                // Parented to the holder, not Model, so this glow does not bob or list with the
                // model.
                warm = Sprite("Poświata", transform, new Vector3(0f, 0.05f, 0f), Vector3.one * 7f,
                    glowMat, glowTex, new Color32(255, 176, 112, 140));
                warm.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            bars = new GameObject("Paski").transform;
            bars.SetParent(transform, false);
            bars.localPosition = Vector3.up * BarY;
            // The shield bar sits 1.3 bar heights above the HP bar; the fills use z -0.01 to sit
            // in front of their backgrounds.
            shieldBack = Sprite("Tło tarczy", bars, new Vector3(0f, BarHeight * 1.3f, 0f),
                new Vector3(BarWidth, BarHeight, 1f), flatMat, null, new Color32(20, 28, 38, 217));
            shieldFill = Sprite("Tarcza", bars, new Vector3(0f, BarHeight * 1.3f, -0.01f),
                new Vector3(BarWidth, BarHeight, 1f), flatMat, null, new Color32(77, 227, 255, 255));
            Sprite("Tło HP", bars, Vector3.zero,
                new Vector3(BarWidth, BarHeight, 1f), flatMat, null, new Color32(20, 28, 38, 217));
            hpFill = Sprite("HP", bars, new Vector3(0f, 0f, -0.01f),
                new Vector3(BarWidth, BarHeight, 1f), flatMat, null, new Color32(255, 90, 74, 255));
            bars.gameObject.SetActive(false);
            wake.gameObject.SetActive(false);
            foreach (var puff in puffs) puff.gameObject.SetActive(false);
        }

        /// okręty: hp, hpMax, tarcza, tarczaMax; color = kolor właściciela.
        public void Set(List<(string defId, float hp, float hpMax, float sh, float shMax)> units,
                        Color32 color, bool own, bool isMoving)
        {
            if (dying) return;
            var n = units.Count;
            // The n > 0 test keeps an empty list from counting as a wreck, since TrueForAll on an
            // empty list is true.
            var allSunk = n > 0 && units.TrueForAll(u => u.hp <= 0f);
            // For example two sunk ships of types drednot and krazownik give
            // "2w,drednot,krazownik".
            var modelKey = $"{n}{(allSunk ? "w" : "")}";
            for (var i = 0; i < Mathf.Min(3, n); i++) modelKey += "," + units[i].defId;
            if (modelKey != key)  // zmiana składu zdarza się rzadko: przebuduj modele
            {
                key = modelKey;
                // Own ships ignore the owner colour and get a fixed warm tint.
                Rebuild(units, own ? new Color32(255, 194, 122, 255) : color, own ? 0.18f : 0.35f, allSunk);
            }
            wreck = allSunk;
            if (warm != null) warm.gameObject.SetActive(!wreck);
            float hp = 0, hpMax = 0, sh = 0, shMax = 0;
            foreach (var u in units) { hp += u.hp; hpMax += u.hpMax; sh += u.sh; shMax += u.shMax; }
            // Summed over all units, not averaged per ship: 150 of 200 total HP gives 0.75; with
            // no maximum the bar counts as full and stays hidden.
            lastHp = hpMax > 0 ? Mathf.Clamp01(hp / hpMax) : 1f;
            lastSh = shMax > 0 ? Mathf.Clamp01(sh / shMax) : 1f;
            hasShield = shMax > 0;
            ShowBars();
            // Wrecks never show a wake; their puffs stay on as darker, denser smoke, while a live
            // ship smokes only when moving.
            moving = !wreck && isMoving;
            wake.gameObject.SetActive(moving);
            foreach (var puff in puffs)
            {
                puff.gameObject.SetActive(wreck || moving);
                // Sets the smoke colour at once; Update repaints active puffs every frame with a
                // fading alpha.
                Paint(puff, wreck ? WreckSmoke : SmokeColor, 0.26f);
            }
        }

        /// Początek animacji walki: paski przechodzą od poprzedniego stanu
        /// do aktualnego w miarę postępu.
        public void BattleStart() { preHp = shownHp; preSh = shownSh; progress = 0f; ShowBars(); }
        public void BattleProgress(float f)
        {
            progress = Mathf.Clamp01(f);
            ShowBars();
            // Clearing the sentinel ends interpolation, so later Set calls show new values at once
            // instead of blending from the old start.
            if (progress >= 1f) preHp = -1f; // koniec animacji: od teraz aktualne wartości
        }

        private void ShowBars()
        {
            if (bars == null || dying) return; // po Dying paski zostają ukryte
            // Linear blend: preHp 0.8, lastHp 0.5 and progress 0.5 give 0.65. The shield line
            // tests preHp too, because BattleStart sets both start values together.
            var hp = preHp >= 0 ? preHp + (lastHp - preHp) * progress : lastHp;
            var sh = preHp >= 0 ? preSh + (lastSh - preSh) * progress : lastSh;
            shownHp = hp; shownSh = sh;
            Fill(hpFill, hp);
            Fill(shieldFill, sh);
            shieldBack.gameObject.SetActive(hasShield);
            shieldFill.gameObject.SetActive(hasShield);
            // Bars appear only when something is damaged; 0.999 absorbs rounding in the summed
            // ratios.
            bars.gameObject.SetActive(hp < 0.999f || (hasShield && sh < 0.999f));
        }

        public void Dying()
        {
            // Set, ShowBars and Update check this flag and return early, so the hidden parts stay
            // hidden from now on.
            dying = true;
            bars.gameObject.SetActive(false);
            wake.gameObject.SetActive(false);
            foreach (var puff in puffs) puff.gameObject.SetActive(false);
            if (warm != null) warm.gameObject.SetActive(false);
        }

        /// Przebudowuje modele: do trzech okrętów w szyku, zabarwionych kolorem
        /// właściciela albo jako wraki.
        private void Rebuild(List<(string defId, float hp, float hpMax, float sh, float shMax)> units,
                             Color32 tint, float tintStrength, bool isWreck)
        {
            // Only slots named "Okręt" are removed, because the wake and smoke puffs also live
            // under Model and must survive.
            for (var i = Model.childCount - 1; i >= 0; i--)
            {
                var child = Model.GetChild(i);
                if (child.name == "Okręt") UnityEngine.Object.Destroy(child.gameObject);
            }
            // Only the first three units of this snapshot get a model; an empty list leaves Model
            // with no ships.
            var ordered = units.ToArray();
            var n = Mathf.Min(3, ordered.Length);
            if (n == 0) return;
            for (var i = 0; i < n; i++)
            {
                var slot = new GameObject("Okręt").transform;
                slot.SetParent(Model, false);
                slot.localPosition = new Vector3(Formation[n - 1][i].x, 0f, Formation[n - 1][i].y) * ShipLength;
                // Loads run unawaited and may finish in any order, even after a later Rebuild.
                _ = Load(slot, ordered[i].defId, tint, tintStrength, isWreck);
            }
        }

        private static async Task Load(Transform ship, string defId, Color tint, float tintStrength, bool isWreck)
        {
            // Leaves the slot unscaled and untinted when the model could not be filled.
            if (!await Models.Fill(ship, RoomScene.ShipModel(defId))) return;
            // Unity's overloaded equality reports a destroyed Transform as null, as happens when
            // Rebuild removed this slot during the load.
            if (ship == null) return; // rebuild w trakcie pobierania
            var bounds = Models.BoundsOf(ship);
            var span = Mathf.Max(bounds.size.x, bounds.size.z);
            // For krazownik 2.6 × 0.87 gives 2.262; with a span of 4 the uniform scale is 0.5655.
            // Spans under 0.001 are left unscaled.
            var scale = ShipLength * (DockLengths.TryGetValue(defId ?? "", out var rel) ? rel : 0.8f);
            if (span > 0.001f) ship.localScale = Vector3.one * (scale / span);
            foreach (var kid in ship.GetComponentsInChildren<Renderer>())
            {
                // Reading materials yields per-renderer copies, so shared assets stay untouched;
                // assigning the array back applies the changes.
                var mats = kid.materials;
                foreach (var m in mats)
                {
                    var colorProp = m.HasProperty(BaseColorFactor) ? BaseColorFactor
                        : m.HasProperty(BaseColor) ? BaseColor : -1;
                    if (colorProp < 0) continue;
                    // tylko korpus/nadbudowa barwione
                    var hull = m.name.StartsWith("hull") || m.name.StartsWith("upper");
                    if (isWreck)
                    {
                        // wrak: ciemny i matowy, bez koloru właściciela
                        var c = m.GetColor(colorProp);
                        // A hull channel of 0.8 becomes 0.096, other parts 0.04; alpha is kept.
                        var dim = hull ? 0.12f : 0.05f;
                        m.SetColor(colorProp, new Color(c.r * dim, c.g * dim, c.b * dim, c.a));
                        if (m.HasProperty(Roughness)) m.SetFloat(Roughness, 1f);
                    }
                    else if (hull)
                    {
                        // The player's own fleet uses a fixed warm colour at a tint strength of
                        // 0.18, others their owner's colour at 0.35.
                        m.SetColor(colorProp, Color.Lerp(m.GetColor(colorProp), tint, tintStrength));
                    }
                }
                kid.materials = mats;
            }
        }

        private void Update()
        {
            if (dying || Model == null) return;
            var t = Gfx.Time;
            // Bobs 0.04 up and down around zero, or around WreckSink for a wreck.
            Model.localPosition = Vector3.up * (Mathf.Sin(t * 1.3f + phase) * 0.04f + (wreck ? WreckSink : 0f));
            // Set every frame, so the roll disappears as soon as the group stops being a wreck.
            Model.localRotation = Quaternion.Euler(0f, 0f, wreck ? WreckList : 0f);
            var facing = MapCamera.Facing; // każdy sprite zawsze w kamerę
            if (wake.gameObject.activeSelf)
                wake.localScale = new Vector3(1.6f, 3.2f + Mathf.Sin(t * 5f + phase) * 0.5f, 1f);
            for (var i = 0; i < 3; i++)
            {
                var p = puffs[i];
                if (!p.gameObject.activeSelf) continue;
                var density = wreck ? 1.6f : 1f; // wrak dymi mocniej
                // life loops from 0 to 1; a live puff at life 0.45 has risen 0.855, drifted back
                // 0.675 and grown by a factor of 1.405.
                var life = (t * (wreck ? 0.3f : 0.45f) + puffPhase[i]) % 1f;
                p.localPosition = new Vector3(0f, puffY[i] + life * 1.9f, puffZ[i] - life * (wreck ? 0.5f : 1.5f));
                p.localScale = Vector3.one * (puffSize[i] * (1f + life * 0.9f));
                p.rotation = facing;
                // Alpha fades with life: a live puff at life 0.5 gets 0.13, about 0.047 after
                // AlphaGamma; a wreck's density 1.6 makes its smoke thicker.
                Paint(p, wreck ? WreckSmoke : SmokeColor, 0.26f * density * (1f - life));
            }
            if (bars.gameObject.activeSelf) bars.rotation = facing;
        }

        private static void Fill(Transform fill, float f)
        {
            // f 0 still gives width 0.0024, so the scale never collapses; the centre moves so the
            // left edge stays at -1.2, e.g. f 0.5 gives width 1.2 centred at -0.6.
            var w = BarWidth * Mathf.Max(0.001f, f);
            fill.localScale = new Vector3(w, BarHeight, 1f);
            fill.localPosition = new Vector3(-BarWidth / 2 + w / 2, fill.localPosition.y, fill.localPosition.z);
        }

        private Transform Sprite(string name, Transform parent, Vector3 at, Vector3 scale,
                                 Material material, Texture tex, Color color)
        {
            // The quad starts facing the camera; callers that need it flat rotate it afterwards.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = scale;
            go.transform.rotation = MapCamera.Facing; // od razu zwrócony w kamerę
            go.GetComponent<MeshFilter>().sharedMesh = quad;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            block.Clear();
            // Bars pass no texture and get only a colour.
            if (tex != null) block.SetTexture(BaseMap, tex);
            // The colour alpha goes through AlphaGamma here as well as in the texture.
            block.SetColor(BaseColor, new Color(color.r, color.g, color.b, Mathf.Pow(color.a, AlphaGamma)));
            renderer.SetPropertyBlock(block);
            return go.transform;
        }

        /// Kolor i przezroczystość sprite'a przez wspólny MaterialPropertyBlock (bez alokacji co klatkę).
        private void Paint(Transform sprite, Color color, float alpha)
        {
            var r = sprite.GetComponent<MeshRenderer>();
            block.Clear();
            // Paint is used only on the puffs, which are built with the glow texture.
            block.SetTexture(BaseMap, glowTex);
            block.SetColor(BaseColor,
                new Color(color.r, color.g, color.b, Mathf.Pow(Mathf.Clamp01(alpha), AlphaGamma)));
            r.SetPropertyBlock(block);
        }

        private static Texture2D GlowTexture()
        {
            // Radial stops as (fraction of radius, colour).
            var stops = new[] {
                (0f, new Color(1f, 1f, 1f, 1f)),
                (0.22f, new Color(170f / 255f, 240f / 255f, 1.00f, 0.6f)),
                (1f, new Color(120f / 255f, 220f / 255f, 1.00f, 0f)),
            };
            var texSize = 128;
            var pixels = new Color[texSize * texSize];
            for (var i = 0; i < pixels.Length; i++)
            {
                // Distance of the pixel centre from the texture centre, as a fraction of the
                // radius, clamped to 1 so corners take the last stop.
                var d = Mathf.Min(1f, Vector2.Distance(new Vector2(i % texSize + 0.5f, i / texSize + 0.5f),
                    new Vector2(texSize / 2f, texSize / 2f)) / (texSize / 2f));
                // Finds the first stop at or beyond d; since d ≤ 1 and the last stop is 1 the
                // search never runs past the array. d 0.11 lies halfway between the first two
                // stops, alpha 0.8, about 0.716 after the gamma.
                var si = 1;
                while (stops[si].Item1 < d) si++;
                var c = Color.Lerp(stops[si - 1].Item2, stops[si].Item2, (d - stops[si - 1].Item1) / (stops[si].Item1 - stops[si - 1].Item1));
                c.a = Mathf.Pow(c.a, AlphaGamma);
                pixels[i] = c;
            }
            // Clamp wrapping keeps the transparent rim from bleeding in from the opposite edge.
            var tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, true); // mipy: daleko w deep zoomie miękko
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(pixels);
            // Generates the mip levels and then drops the CPU copy, so the pixels cannot be read
            // or changed afterwards.
            tex.Apply(true, true);
            return tex;
        }
    }
}
