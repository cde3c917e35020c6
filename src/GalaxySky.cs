/*
 * Builds a layered galaxy backdrop of meshes under one new root transform and returns that root.
 * The layers are a seeded field of background stars, seeded camera-facing distant galaxies, a
 * large textured disk quad, a glowing core billboard and an optional star catalog read from a
 * binary resource. Map coordinates pass through the caller's `world` function to get world
 * positions. Every point-like layer stores one world position in all four corners of a quad and
 * carries the corner offsets in UVs, so the shader must expand each quad. Both seeded layers draw
 * from their own Mulberry32 stream, so reordering `rand()` calls moves every object in that layer.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    public static class GalaxySky
    {
        /// <summary>
        /// Map-space rectangles that disk UV1 and UV2 are normalised against; disk points outside a
        /// rectangle get UVs outside 0–1.
        /// </summary>
        static readonly Rect MapRect = Rect.MinMaxRect(-3600f, 26400f, 21900f, 49900f);
        static readonly Rect ZoneRect = Rect.MinMaxRect(35000f, -5000f, 53000f, 13000f);
        /// <summary>
        /// Quad corner order used by every quad; `Quads` builds triangles (0,1,2) and (0,2,3) from
        /// it.
        /// </summary>
        static readonly Vector2[] Corners =
            { new(-1, -1), new(1, -1), new(1, 1), new(-1, 1) };
        /// <summary>
        /// The disk reaches this many multiples of `half` from the map centre in each direction.
        /// </summary>
        const float DiskHalf = 2f;
        const float YDisk = -9f;

        public static Transform Build(Transform parent, Func<float, float, Vector3> world,
            float k, float worldW, float worldH)
        {
            var mobile = Application.isMobilePlatform;
            // Density scale from 160 dpi, clamped: 320 dpi gives 2, while 96 dpi gives 0.6 and
            // becomes 1.
            var dpr = Mathf.Clamp(Screen.dpi / 160f, 1f, 2f);
            var root = new GameObject("Niebo galaktyki").transform;
            root.SetParent(parent, false);
            // A non-positive world size falls back to 24000 per half-axis.
            float semiA = worldW > 0 ? worldW / 2 : 24000f, semiB = worldH > 0 ? worldH / 2 : 24000f;
            float half = Mathf.Max(semiA, semiB);
            var centre = world(semiA, semiB);

            {
                var rand = Mulberry32(4242u);
                int n = mobile ? 3500 : 7000;
                var pos = new Vector3[n]; var col = new Color32[n]; var mag = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float th = rand() * Mathf.PI * 2f;
                    // The square root spreads the points evenly over the area of a 3200-radius
                    // disc instead of bunching them at its centre.
                    float rr = 3200f * Mathf.Sqrt(rand());
                    pos[i] = new Vector3(
                        centre.x * 0.3f + Mathf.Cos(th) * rr,
                        -(600f + rand() * 1800f),
                        centre.z * 0.3f + Mathf.Sin(th) * rr);
                    // `rand()^0.8` pushes u upward, which favours cooler stars; u spans 0.05–0.95,
                    // so temperatures run from about 26,700 K down to about 3,370 K.
                    col[i] = Kelvin(TempOf(Mathf.Pow(rand(), 0.8f) * 0.9f + 0.05f));
                    // The 0.28 power biases magnitudes toward 1; draws above about 0.932 clip to
                    // exactly 1.
                    mag[i] = Mathf.Min(1f, Mathf.Pow(rand(), 0.28f) * 1.02f);
                }
                Add(root, Points("Głębokie pole", pos, col, mag), Stars(dpr * 0.9f, 9000f, 9000f));
            }

            {
                var rand = Mulberry32(777u);
                int n = mobile ? 26 : 48;
                var pos = new Vector3[n * 4]; var uv = new Vector2[n * 4]; var uv1 = new Vector3[n * 4];
                for (int i = 0; i < n; i++)
                {
                    float th = rand() * Mathf.PI * 2f;
                    float rr = 400f + 2600f * Mathf.Sqrt(rand());
                    var c = new Vector3(
                        centre.x * 0.3f + Mathf.Cos(th) * rr,
                        -(900f + rand() * 1500f),
                        centre.z * 0.3f + Mathf.Sin(th) * rr);
                    // Per-galaxy data for the shader: an integer 0–7, a size of 7–33 (the cube
                    // favours small sizes) and an angle in radians.
                    var d = new Vector3(Mathf.Floor(rand() * 8), 7f + 26f * Mathf.Pow(rand(), 3), rand() * Mathf.PI * 2f);
                    for (int j = 0; j < 4; j++)
                    {
                        pos[i * 4 + j] = c; uv[i * 4 + j] = Corners[j]; uv1[i * 4 + j] = d;
                    }
                }
                var mesh = Quads("Odległe galaktyki", pos);
                mesh.SetUVs(0, uv); mesh.SetUVs(1, uv1);
                var mat = Material("GalaktykaOdlegle");
                mat.SetTexture("_MainTex", Resources.Load<Texture2D>("Galaktyka/odlegle"));
                mat.SetFloat("_Px", dpr);
                Add(root, mesh, mat);
            }

            {
                // With worldW = worldH = 48000, semiA = half = 24000, so x0 = -24000 and span =
                // 96000, and the disk covers -24000..72000 on both axes.
                float x0 = semiA - DiskHalf * half, y0 = semiB - DiskHalf * half;
                float span = 2 * DiskHalf * half;
                var map = new[] { new Vector2(x0, y0), new Vector2(x0 + span, y0),
                                  new Vector2(x0 + span, y0 + span), new Vector2(x0, y0 + span) };
                var mesh = new Mesh { name = "Dysk galaktyki" };
                mesh.SetVertices(map.Select(p => world(p.x, p.y) + Vector3.up * YDisk).ToList());
                // UV0 runs 0–1 across the disk itself, while UV1 and UV2 place the same corners in
                // the map and zone rectangles.
                mesh.SetUVs(0, map.Select(p => Place(p, new Rect(x0, y0, span, span))).ToList());
                mesh.SetUVs(1, map.Select(p => Place(p, MapRect)).ToList());
                mesh.SetUVs(2, map.Select(p => Place(p, ZoneRect)).ToList());
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                var mat = Material("GalaktykaDysk");
                var mapTex = Resources.Load<Texture2D>(mobile ? "Galaktyka/mapa_m" : "Galaktyka/mapa");
                var zone = Resources.Load<Texture2D>(mobile ? "Galaktyka/strefa_m" : "Galaktyka/strefa");
                mat.SetTexture("_Disk", Resources.Load<Texture2D>(mobile ? "Galaktyka/dysk_m" : "Galaktyka/dysk"));
                if (mapTex != null) mat.SetTexture("_Map", mapTex);
                if (zone != null) mat.SetTexture("_Zone", zone);
                // These flags let the material tell when the optional map and zone textures did
                // not load.
                mat.SetFloat("_HasMap", mapTex != null ? 1f : 0f);
                mat.SetFloat("_HasZone", zone != null ? 1f : 0f);
                Add(root, mesh, mat);
            }

            var core = Material("Ogien");
            core.SetTexture("_BaseMap", CoreTexture());
            // Linearised alpha: 0.5^2.2 ≈ 0.218.
            core.SetColor("_BaseColor", new Color(1f, 1f, 1f, Mathf.Pow(0.5f, 2.2f)));
            var arc = Add(root, Resources.GetBuiltinResource<Mesh>("Quad.fbx"), core);
            arc.position = centre + Vector3.up * (YDisk + 6f);
            // Starts at `MapCamera.Facing`; the added `FaceCamera` component then takes over the
            // orientation.
            arc.rotation = MapCamera.Facing;
            arc.gameObject.AddComponent<FaceCamera>();
            arc.localScale = Vector3.one * (0.62f * half * k);

            var bytes = Resources.Load<TextAsset>("Galaktyka/gwiazdy")?.bytes;
            if (bytes != null)
            {
                // Each star record is 8 bytes, and a trailing partial record is dropped; mobile
                // stops at 40,000 stars.
                int n = Math.Min(bytes.Length / 8, mobile ? 40000 : int.MaxValue);
                // 64-colour palette: index 0 is 30000 K and index 63 is 3000 K.
                var pal = Enumerable.Range(0, 64).Select(i => Kelvin(TempOf(i / 63f))).ToArray();
                float x0 = semiA - DiskHalf * half, y0 = semiB - DiskHalf * half;
                float span = 2 * DiskHalf * half;
                var pos = new Vector3[n]; var col = new Color32[n]; var mag = new float[n];
                for (int i = 0; i < n; i++)
                {
                    int o = i * 8;
                    // The uint16 coordinates are scaled across the same square the disk covers: 0
                    // maps to x0 and 65535 maps to x0 + span.
                    float fx = x0 + BitConverter.ToUInt16(bytes, o) / 65535f * span;
                    float fy = y0 + BitConverter.ToUInt16(bytes, o + 2) / 65535f * span;
                    // Byte 4 sets the thickness of the vertical band, up to 23.4; odd indices go
                    // above the disk height and even ones below.
                    float band = bytes[o + 4] / 255f * 3.9f * 6f;
                    float y = YDisk + ((i & 1) != 0 ? band : -band);
                    // Stars beyond 0.3·half from the centre are capped at a height of -1.5. For
                    // example, an odd star with band 10 gets y = 1 and is lowered to -1.5.
                    if (new Vector2(fx - semiA, fy - semiB).magnitude / half > 0.3f)
                        y = Mathf.Min(y, -1.5f);
                    var w = world(fx, fy);
                    pos[i] = new Vector3(w.x, y, w.z);
                    col[i] = pal[Mathf.RoundToInt(bytes[o + 5] / 255f * 63f)];
                    mag[i] = bytes[o + 6] / 255f;
                }
                Add(root, Points("Katalog gwiazd", pos, col, mag), Stars(dpr, 140f, 1900f));
            }
            return root;
        }

        /// <summary>
        /// Copies the loaded material, so per-layer `SetFloat` and `SetTexture` calls leave the
        /// shared asset unchanged.
        /// </summary>
        static Material Material(string name) =>
            new(Resources.Load<Material>("Materials/" + name));

        static Material Stars(float px, float near, float far)
        {
            var m = Material("GalaktykaGwiazdyTla");
            m.SetFloat("_Px", px); m.SetFloat("_Near", near); m.SetFloat("_Far", far);
            return m;
        }

        /// <summary>
        /// Puts the mesh and material on a new child object with shadow casting and receiving
        /// turned off.
        /// </summary>
        static Transform Add(Transform root, Mesh mesh, Material material)
        {
            var go = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Groups every four vertices into a quad. 32-bit indices are needed once there are more
        /// than 65,535 vertices, as in a catalog of more than 16,383 stars.
        /// </summary>
        static Mesh Quads(string name, Vector3[] v)
        {
            int n = v.Length / 4;
            var tri = new int[n * 6];
            for (int i = 0; i < n; i++)
            {
                tri[i * 6] = i * 4; tri[i * 6 + 1] = i * 4 + 1; tri[i * 6 + 2] = i * 4 + 2;
                tri[i * 6 + 3] = i * 4; tri[i * 6 + 4] = i * 4 + 2; tri[i * 6 + 5] = i * 4 + 3;
            }
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.vertices = v;
            mesh.SetTriangles(tri, 0, false);
            // Every vertex of a quad sits at one point, so computed bounds would shrink to
            // nothing; a fixed cube of side 1e5 at the origin is used instead.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e5f);
            return mesh;
        }

        static Mesh Points(string name, Vector3[] pos, Color32[] col, float[] mag)
        {
            int n = pos.Length;
            var v = new Vector3[n * 4]; var c = new Color32[n * 4]; var uv = new Vector3[n * 4];
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 4; k++)
                {
                    v[i * 4 + k] = pos[i]; c[i * 4 + k] = col[i];
                    // Corner offset in xy, with the star's magnitude carried in z.
                    uv[i * 4 + k] = new Vector3(Corners[k].x, Corners[k].y, mag[i]);
                }
            var mesh = Quads(name, v);
            mesh.colors32 = c; mesh.SetUVs(0, uv);
            return mesh;
        }

        static Color32 Kelvin(float kelvin)
        {
            // Converts a 0–255 sRGB channel to linear with a gamma of 2.2.
            byte Lin(float v) => (byte)Mathf.RoundToInt(Mathf.Pow(Mathf.Clamp(v, 0f, 255f) / 255f, 2.2f) * 255f);
            // Piecewise curve fit of black-body colour in hundreds of kelvin. At 6600 K, t = 66,
            // so red = 255, green ≈ 99.47·ln 66 − 161.12 ≈ 255.6 (clamped to 255) and blue = 255,
            // giving white.
            float t = kelvin / 100f;
            float red = t <= 66 ? 255f : 329.7f * Mathf.Pow(t - 60f, -0.1332f);
            float green = t <= 66 ? 99.47f * Mathf.Log(t) - 161.12f : 288.12f * Mathf.Pow(t - 60f, -0.0755f);
            float blue = t >= 66 ? 255f : t <= 19 ? 0f : 138.52f * Mathf.Log(t - 10f) - 305.04f;
            return new Color32(Lin(red), Lin(green), Lin(blue), 255);
        }

        /// <summary>
        /// Maps u in 0–1 to a temperature on a log scale: 0 gives 30000 K, 0.5 gives about 9487 K
        /// and 1 gives 3000 K.
        /// </summary>
        static float TempOf(float u) => 30000f * Mathf.Pow(0.1f, u);

        static Texture2D CoreTexture()
        {
            var stops = new[]
            {
                (0f, new Color(1f, 0.9254902f, 0.78431374f, 1f)),
                (0.08f, new Color(1f, 0.8392157f, 0.627451f, 0.55f)),
                (0.30f, new Color(1f, 0.74509805f, 0.50980395f, 0.14f)),
                (1f, new Color(1f, 0.6666667f, 0.43137255f, 0f)),
            };
            var px = new Color[256 * 256];
            for (int i = 0; i < px.Length; i++)
            {
                // Distance from the texture centre as a fraction of the 128-pixel radius, capped
                // at 1.
                float d = Mathf.Min(1f, Vector2.Distance(new Vector2(i % 256 + .5f, i / 256 + .5f), new Vector2(128, 128)) / 128f);
                // The last stop is at 1, so the search always ends by k = 3. For d = 0.19, k = 2,
                // and the blend factor is (0.19 − 0.08) / 0.22 = 0.5, giving an alpha of 0.345
                // before linearising.
                int k = 1; while (stops[k].Item1 < d) k++;
                var c = Color.Lerp(stops[k - 1].Item2, stops[k].Item2, (d - stops[k - 1].Item1) / (stops[k].Item1 - stops[k - 1].Item1));
                c.a = Mathf.Pow(c.a, 2.2f);
                px[i] = c;
            }
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels(px);
            // Rebuilds the mipmaps and makes the texture no longer readable from the CPU.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Each returned function keeps its own state `a` and advances it on every call, so equal
        /// seeds give equal sequences.
        /// </summary>
        public static Func<float> Mulberry32(uint seed)
        {
            uint a = seed;
            return () =>
            {
                unchecked
                {
                    a += 0x6D2B79F5u;
                    uint t = a;
                    t = (t ^ (t >> 15)) * (t | 1u);
                    t ^= t + (t ^ (t >> 7)) * (t | 61u);
                    // The result is clamped below 1 because rounding the double to float could
                    // otherwise produce exactly 1.
                    return Mathf.Min((float)((t ^ (t >> 14)) / 4294967296.0), 0.99999994f);
                }
            };
        }

        /// <summary>
        /// Normalises a point into the rectangle with v flipped: (xMin, yMin) maps to (0, 1). For
        /// MapRect, (-3600, 26400) gives (0, 1).
        /// </summary>
        internal static Vector2 Place(Vector2 p, Rect rect) =>
            new((p.x - rect.xMin) / rect.width, 1f - (p.y - rect.yMin) / rect.height);
    }
}
