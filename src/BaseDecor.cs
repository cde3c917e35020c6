/*
 * Builds and animates extra decoration for a base model from its JSON info: smoke puffs, waving
 * flags, camera-facing lamps and blinkers, and swaying turrets. Attach loads the info and records
 * child objects tagged with a level. It then calls Mount for the base "mounts" and for each
 * numbered "mounts_lvl" patch under its own node, adds turrets, and applies SetTier. Mount creates
 * the parts and stores them in per-kind lists, which Update walks every frame to move, scale and
 * recolour them. Static materials, the quad mesh and the flag texture are created lazily and
 * shared by every instance, so SetCountry changes all flags at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// Dekoracje bazy z danych modelu (mounts): to, czego modele w glTF nie niosą. Dym, flagi, lampy, migacze
    /// i wieżyczki, animowane co klatkę.
    /// </summary>
    public class BaseDecor : MonoBehaviour
    {
        /// <summary>
        /// Divisor from model units to local units, used by L, the flag holder scale, puff size and
        /// blinker size.
        /// </summary>
        private const float ModelScale = 25f / 3.75f;
        private const float FlagW = 1.6f, FlagH = 1.2f;
        /// <summary>
        /// The sheet has 16 × 6 cells, giving 17 × 7 = 119 vertices and 16 × 6 × 2 = 192 triangles.
        /// </summary>
        private const int FlagCols = 16, FlagRows = 6;

        /// <summary>
        /// Shared by every BaseDecor. flagMat is a new Material copied from the loaded asset, so
        /// setting its texture leaves the asset itself unchanged.
        /// </summary>
        private static Material glowMat, smokeMat, flagMat;
        private static Mesh quad;
        /// <summary>
        /// Updated before the resource is loaded, so a later call with the same code returns at
        /// once.
        /// </summary>
        private static string flagCode;
        private static Texture2D flagTex;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly Color SmokeColor = new Color32(0x8E, 0x91, 0x96, 0xFF);
        private static readonly Color LampColor = new Color32(0xFF, 0xD7, 0x9A, 0xFF);
        private static readonly Color BlinkColor = new Color32(0xFF, 0x3B, 0x2A, 0xFF);

        /// <summary>
        /// At is the puff's start position. Only the fractional part of Phase matters, because
        /// Update adds it to time and takes the result mod 1.
        /// </summary>
        private sealed class Puff { public Transform T; public MeshRenderer R; public Vector3 At; public float Radius, Phase; }

        /// <summary>
        /// Rest is the flat grid and is never changed. Moved is a buffer rewritten every frame.
        /// Pole is the sheet transform that Update yaws.
        /// </summary>
        private sealed class Flag { public Transform Pole; public Mesh Mesh; public Vector3[] Rest, Moved; public float Phase; }

        /// <summary>Przekształć i przywieś dekoracje bazy <paramref name="model"/> pod węzłem <paramref name="holder"/>.</summary>
        public static async Task Attach(Transform holder, string model, int era, int tier)
        {
            // The holder may be destroyed while the load is awaited. Unity's null comparison on
            // the next line catches that.
            var loaded = await Models.Load(model);
            var info = loaded?.Info;
            if (holder == null || info == null) return;

            // The block must exist before Mount runs, because Mount calls Paint.
            var deco = holder.gameObject.AddComponent<BaseDecor>();
            deco.block = new MaterialPropertyBlock();

            // Warianty bazy rozdzielone poziomem ("__lvlN") przywiesza się i gasi wraz z etapem budowy.
            foreach (var child in holder.GetComponentsInChildren<Transform>(true))
            {
                var at = child.name.IndexOf("__lvl", StringComparison.Ordinal);
                // Only a '2' or '3' right after "__lvl" is recorded; "Tower__lvl3" gives level 3.
                // Other names are never in tiered, so SetTier never hides them.
                if (at >= 0 && at + 5 < child.name.Length && (child.name[at + 5] == '2' || child.name[at + 5] == '3'))
                    deco.tiered.Add((child.gameObject, child.name[at + 5] - '0'));
            }
            // Base mounts hang directly on the holder and are never switched by tier.
            deco.Mount(holder, info["mounts"] as JObject);
            // If "mounts_lvl" is missing or is not an object, the loop runs over an empty
            // sequence.
            foreach (var (name, patch) in (info["mounts_lvl"] as JObject)?.Properties().Select(p => (p.Name, Json: p.Value as JObject))
                                          ?? Enumerable.Empty<(string, JObject)>())
            {
                // Keys must parse as integers, such as "2". Entries whose value is not an object
                // are skipped.
                if (!int.TryParse(name, out var level) || patch == null) continue;
                // Each level gets one node, so SetTier toggles all of that level's parts together.
                var node = new GameObject($"Poziom {level}").transform;
                node.SetParent(holder, false);
                deco.tiered.Add((node.gameObject, level));
                deco.Mount(node, patch);
            }

            // Turrets are read only from the base mounts, never from level patches.
            var turrets = (info["mounts"] as JObject)?["turrets"] as JArray;
            if (turrets != null && turrets.Count > 0)
                await deco.Turrets(holder, turrets, model + "_turret");

            // Applied after every level node exists, so each node starts in the right active
            // state.
            deco.SetTier(tier);
        }

        /// <summary>Pokazuje części o poziomie nie wyższym niż <paramref name="tier"/>, resztę gasi.</summary>
        public void SetTier(int tier)
        {
            // With tier 2, level-2 nodes show and level-3 nodes hide. Destroyed objects are
            // skipped.
            foreach (var (obj, level) in tiered)
                if (obj != null)
                    obj.SetActive(level <= tier);
        }

        /// <summary>Nakłada flagę kraju (dwuliterowy kod) na wspólny materiał wszystkich flag.</summary>
        public static void SetCountry(string code)
        {
            // Null becomes empty and fails the length check. Lowercasing makes "PL" and "pl" the
            // same key.
            code = (code ?? "").ToLowerInvariant();
            if (code.Length != 2 || code == flagCode) return;
            flagCode = code;

            var png = Resources.Load<TextAsset>("Flagi/" + code);
            if (png == null) return;

            // The 2×2 size is replaced by LoadImage. Mipmaps are enabled, and Clamp stops the
            // edges from wrapping.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Flaga " + code, wrapMode = TextureWrapMode.Clamp, anisoLevel = 4 };
            // If decoding fails, the new texture is destroyed and the previous flag stays on the
            // material.
            if (!ImageConversion.LoadImage(tex, png.bytes, true)) { Destroy(tex); return; }

            var material = FlagMaterial();
            // The last country's texture is freed once the new one replaces it.
            if (flagTex != null) Destroy(flagTex);
            flagTex = tex;
            // A white base colour lets the texture show without tint.
            material.SetTexture(BaseMap, tex);
            material.SetColor(BaseColor, Color.white);
        }

        private static Material FlagMaterial()
        {
            // Created lazily, so SetCountry can set a texture even before any flag exists.
            if (flagMat != null) return flagMat;
            flagMat = new Material(Resources.Load<Material>("Materials/Flaga"));
            return flagMat;
        }

        /// <summary>Przesunięcie w jednostkach modelu, z lustrem osi X.</summary>
        private static Vector3 L(float x, float y, float z) => new Vector3(-x, y, z) / ModelScale;

        /// <summary>Punkt z planu [x, z, y] w dziesiątkach jednostek.</summary>
        private static Vector3 Point(JToken p) => new Vector3((float)p[0] / 10f, (float)p[2] / 10f, (float)p[1] / 10f);

        private readonly List<Puff> puffs = new List<Puff>();
        private readonly List<Flag> flags = new List<Flag>();
        private readonly List<Transform> glows = new List<Transform>();
        private readonly List<Transform> blinks = new List<Transform>();
        private readonly List<Transform> turrets = new List<Transform>();
        /// <summary>
        /// Each object is paired with its level. Only SetTier reads this list.
        /// </summary>
        private readonly List<(GameObject obj, int level)> tiered = new List<(GameObject, int)>();
        private MaterialPropertyBlock block;

        private void Mount(Transform parent, JObject mounts)
        {
            // A missing or non-object mounts block adds nothing.
            if (mounts == null) return;
            if (glowMat == null) glowMat = Resources.Load<Material>("Materials/Ogien");
            if (smokeMat == null) smokeMat = Resources.Load<Material>("Materials/Dym");
            if (quad == null) quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");

            // Each mount is an array read by Point. Entries that are not arrays are dropped by
            // OfType. Every mount gets four stacked puffs.
            foreach (var mount in (mounts["smoke"] as JArray)?.OfType<JArray>() ?? Enumerable.Empty<JArray>())
                for (var i = 0; i < 4; i++)
                {
                    // Radii are 0.7, 1.05, 1.4 and 1.75. For i = 3 the offset is L(2.7, 4.5, 0),
                    // so later puffs sit higher and further along the mirrored x axis.
                    var r = 0.7f + i * 0.35f;
                    var t = Part("Dym", parent, Shapes.Sphere, smokeMat);
                    puffs.Add(new Puff { T = t, R = t.GetComponent<MeshRenderer>(),
                                         At = Point(mount) + L(i * 0.9f, 0.6f + i * 1.3f, 0f), Radius = r,
                                         Phase = UnityEngine.Random.value * 6.28f });
                }

            foreach (var mount in (mounts["flags"] as JArray)?.OfType<JArray>() ?? Enumerable.Empty<JArray>())
                flags.Add(MakeFlag(parent, Point(mount) + L(0.07f, -FlagH / 2, 0f)));

            foreach (var mount in (mounts["lights"] as JArray)?.OfType<JArray>() ?? Enumerable.Empty<JArray>())
            {
                var t = Part("Lampa", parent, quad, glowMat);
                t.localPosition = Point(mount);
                t.localScale = Vector3.one * 0.33f;
                // Alpha 0.8 becomes 0.8^1.5 ≈ 0.72 in Paint.
                Paint(t, LampColor, 0.8f);
                glows.Add(t);
            }

            foreach (var mount in (mounts["blink"] as JArray)?.OfType<JArray>() ?? Enumerable.Empty<JArray>())
            {
                var t = Part("Migacz", parent, quad, glowMat);
                t.localPosition = Point(mount);
                // This scale is overwritten every frame by the pulse in Update.
                t.localScale = Vector3.one * 0.24f;
                Paint(t, BlinkColor, 1f);
                blinks.Add(t);
            }
        }

        /// <summary>Przywiesza wieżyczki z modelu <paramref name="model"/> w punktach <paramref name="spots"/>.</summary>
        private async Task Turrets(Transform holder, JArray spots, string model)
        {
            // Spots with fewer than three values are skipped. An optional fourth value is a yaw in
            // degrees, which is negated.
            foreach (var spot in spots.OfType<JArray>().Where(s => s.Count >= 3))
            {
                var pod = new GameObject("Wieżyczka").transform;
                pod.SetParent(holder, false);
                pod.localPosition = Point(spot);
                pod.localRotation = Quaternion.Euler(0f, -(spot.Count > 3 ? (float)spot[3] : 0f), 0f);

                var turret = new GameObject("Model").transform;
                turret.SetParent(pod, false);

                // gdy wczytanie zawiedzie albo węzeł zniknął, kończymy po cichu
                if (!await Models.Fill(turret, model) || turret == null) return;
                turrets.Add(turret);
            }
        }

        private Flag MakeFlag(Transform parent, Vector3 at)
        {
            var holder = new GameObject("Flaga").transform;
            holder.SetParent(parent, false);
            holder.localPosition = at;
            // The negative x scale mirrors the sheet the same way L mirrors offsets.
            holder.localScale = new Vector3(-1f, 1f, 1f) / ModelScale;    // jednostki modelu, z lustrem osi X

            var sheet = new GameObject("Płat", typeof(MeshFilter), typeof(MeshRenderer));
            sheet.transform.SetParent(holder, false);

            var rest = new Vector3[(FlagCols + 1) * (FlagRows + 1)];
            var uv = new Vector2[rest.Length];
            for (var row = 0; row <= FlagRows; row++)
                for (var col = 0; col <= FlagCols; col++)
                {
                    var vertex = row * (FlagCols + 1) + col;
                    // x runs from 0 at the pole to FlagW at the free end, and y is centred on the
                    // holder. Vertex index is row * 17 + col.
                    rest[vertex] = new Vector3(FlagW * col / FlagCols, FlagH * (row / (float)FlagRows - 0.5f), 0f);
                    uv[vertex] = new Vector2(col / (float)FlagCols, row / (float)FlagRows);
                }
            var triangles = new List<int>();
            for (var row = 0; row < FlagRows; row++)
                for (var col = 0; col < FlagCols; col++)
                {
                    var at0 = row * (FlagCols + 1) + col;
                    // Each cell gets two triangles. For row 0, col 0 they are (0, 17, 1) and (1,
                    // 17, 18).
                    triangles.AddRange(new[] { at0, at0 + FlagCols + 1, at0 + 1, at0 + 1, at0 + FlagCols + 1, at0 + FlagCols + 2 });
                }

            var mesh = new Mesh { name = "Flaga", vertices = rest, uv = uv, triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            // Marked dynamic because Update rewrites the vertices every frame.
            mesh.MarkDynamic();
            sheet.GetComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = sheet.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = FlagMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var p = holder.position;
            // The phase comes from the world position after parenting, so neighbouring flags wave
            // out of step. Rest is cloned so the flat grid stays intact.
            return new Flag { Pole = sheet.transform, Mesh = mesh, Rest = rest, Moved = (Vector3[])rest.Clone(),
                              Phase = -p.x * 0.37f + p.z * 0.61f };
        }

        private Transform Part(string name, Transform parent, Mesh mesh, Material material)
        {
            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(parent, false);
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return part.transform;
        }

        /// <summary>Wykładnik krzywej alfy.</summary>
        private const float AlphaGamma = 1.5f;

        private void Paint(Transform t, Color color, float alpha, MeshRenderer renderer = null)
        {
            // Puffs pass their cached renderer to avoid a GetComponent call every frame.
            renderer ??= t.GetComponent<MeshRenderer>();
            // The block is shared by all renderers. Clearing it stops the glow texture from one
            // call leaking into a smoke puff.
            block.Clear();
            if (renderer.sharedMaterial == glowMat) block.SetTexture(BaseMap, ShipVisuals.Glow);
            // Alpha is clamped, then raised to 1.5. Puff alpha 0.5 becomes about 0.35.
            block.SetColor(BaseColor, new Color(color.r, color.g, color.b, Mathf.Pow(Mathf.Clamp01(alpha), AlphaGamma)));
            renderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            var time = Gfx.Time;
            // Without a main camera, lamps face the identity rotation.
            var face = Camera.main ? Camera.main.transform.rotation : Quaternion.identity;

            foreach (var puff in puffs)
            {
                // life rises from 0 to 1 and wraps, with a period of 1/0.22 ≈ 4.5 time units. At
                // life 0.5 the offset is L(1.2, 2.5, 0.4) and the painted alpha is 0.25^1.5 =
                // 0.125.
                var life = (time * 0.22f + puff.Phase) % 1f;    // cykl życia kłębu
                puff.T.localPosition = puff.At + L(life * 2.4f, life * 5f, life * 0.8f);   // unosi się i zwiewa w bok
                // AlphaGamma is reused here as a growth rate, so the radius reaches 2.5 times its
                // size at life 1.
                puff.T.localScale = Vector3.one * Shapes.SphereScale(puff.Radius * (1f + life * AlphaGamma) / ModelScale);
                Paint(puff.T, SmokeColor, 0.5f * (1f - life), puff.R);
            }

            foreach (var flag in flags)
            {
                // stopa przy maszcie, ruch rośnie ku wolnemu końcowi
                for (var i = 0; i < flag.Rest.Length; i++)
                {
                    var v = flag.Rest[i];
                    // reach is 0 at the pole and 1 at the free end. Pole vertices therefore get no
                    // ripple or sag.
                    var reach = Mathf.Clamp01(v.x / FlagW);
                    var passing = reach * 6.5f - time * 5f + flag.Phase;
                    var chop = reach * 11f - time * 7.7f + v.y * 2f + flag.Phase * 1.7f;
                    var ripple = Mathf.Sin(passing) * 0.16f + Mathf.Sin(chop) * 0.05f;
                    // At reach 1 the free end is pulled back by 0.06 and down by 0.08, making the
                    // sheet sag.
                    flag.Moved[i] = new Vector3(v.x - reach * reach * 0.06f, v.y - reach * reach * 0.08f, v.z + ripple * reach);
                }
                flag.Mesh.vertices = flag.Moved;
                // Normals are recomputed so lighting follows the moved surface.
                flag.Mesh.RecalculateNormals();
                // The whole sheet swings ±0.14 rad, about ±8°, around its pole.
                flag.Pole.localRotation = Quaternion.Euler(0f, Mathf.Sin(time * 0.6f + flag.Phase) * 0.14f * Mathf.Rad2Deg, 0f);
            }

            // lampy i migacze celują do widza
            foreach (var light in glows) light.rotation = face;

            // pulse ranges from 0.6 to 1.0. The negative half of the sine is clamped, so the
            // blinker rests at 0.6 for half of each cycle.
            var pulse = 0.6f + 0.4f * Mathf.Max(0f, Mathf.Sin(time * 3.5f));    // pulsowanie migacza
            foreach (var light in blinks) { light.rotation = face; light.localScale = Vector3.one * (1.6f * pulse / ModelScale); }

            // The i * 1.9 term staggers turrets. Each sweeps ±0.35 rad, about ±20°, and destroyed
            // turrets are skipped.
            for (var i = 0; i < turrets.Count; i++)
                if (turrets[i] != null)
                    turrets[i].localRotation = Quaternion.Euler(0f, -Mathf.Sin(time * 0.35f + i * 1.9f) * 0.35f * Mathf.Rad2Deg, 0f);
        }
    }
}
