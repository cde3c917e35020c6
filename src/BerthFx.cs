using System.Collections.Generic;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// To, co dzieje się przy stoczni: pasek postępu budowy wokół stępki, ślady wraku na
    /// przechyle, iskry i pływająca platforma przy naprawie. Obiekt ląduje w (0,0,0)
    /// sceny bazy, a tam stoi model statku — więc rozmiary liczone są od jego kadłuba.
    /// </summary>
    public class BerthFx : MonoBehaviour
    {
        // --- tekstury i materiały wspólne dla wszystkich efektów ---
        static Texture2D sparkTex,
                         sootTex;
        static Material sparkMat,
                        arcMat,
                        sootMat,
                        ringMat,
                        trackMat,
                        pontoonMat,
                        barrelMat;

        static void Mats()
        {
            // Shared textures and materials are built once, on the first call from Sparks or
            // Wreck, and then reused by every effect. A null sparkMat means nothing has been built
            // yet.
            if (sparkMat != null) return;
            // The spark texture runs from opaque white in the centre to a fully transparent warm
            // edge. It must exist before Glow runs, because Glow assigns it.
            sparkTex = Radial(64, (0f,  new Color(1f, 1f,      1f,     1f)),
                                  (.25f, new Color(1f, .88235295f, .6666667f, .7f)),
                                  (1f,   new Color(1f, .7058824f,  .3529412f,  0f )));
            sootTex = Radial(64, (0f,  new Color(.14901961f, .16470589f,  .1882353f,  .95f)),
                                 (.45f, new Color(.11764706f, .13333334f, .15686275f, .6f )),
                                 (1f,   new Color(.09411765f, .105882354f, .1254902f, 0f  )));
            sparkMat = Glow(new Color32(255, 179, 92, 255), .95f);
            arcMat   = Glow(new Color32(223, 244, 255, 255), 1f);
            // Each effect gets a copy of the loaded material, so setting its texture and colour
            // never changes the shared asset.
            sootMat  = new Material(Resources.Load<Material>("Materials/Dym"));
            sootMat.SetTexture("_BaseMap", sootTex);
            ringMat   = Flat(new Color(1f,   .69f, .38f, .85f));
            trackMat  = Flat(new Color(1f,   .69f, .38f, .16f));
            pontoonMat = Lit(new Color32(109, 90, 58, 255), .1f, .1f);
            barrelMat  = Lit(new Color32(30, 33, 38, 255), .35f, .45f);
        }

        // Modele sa oswietlone i moga dostac cien (te nasze plaskie plytki stoja
        // pionowo — rzucalby smugi na cale okolo). Iskry, smuga, sadza sa emisyjne i
        // nie chca tracic swiatlem.
        /// <summary>Świecący materiał z teksturą iskry: jaskrawszy w środku.</summary>
        static Material Glow(Color c, float alpha)
        {
            var m = new Material(Resources.Load<Material>("Materials/Ogien"));
            m.SetTexture("_BaseMap", sparkTex);
            // Alpha is raised to the power 1.5 here, as in Radial and Flat. For example, 0.95
            // becomes about 0.93 and 0.5 becomes about 0.35.
            m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, Mathf.Pow(alpha, 1.5f)));
            return m;
        }

        /// <summary>Pełna płytka tego koloru — pasek postępu i jego tor.</summary>
        static Material Flat(Color c)
        {
            var m = new Material(Resources.Load<Material>("Materials/Dym"));
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, Mathf.Pow(c.a, 1.5f)));
            return m;
        }

        /// <summary>Materiał z oświetleniem — tu chodzi o powierzchnię, nie o kolor.</summary>
        static Material Lit(Color c, float metal, float smooth)
        {
            var m = new Material(Resources.Load<Material>("Materials/Poklad"));
            m.SetColor("_BaseColor", c);
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            // The normal map is cleared so the plain white base shows an even surface.
            m.SetTexture("_BumpMap", null);
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Smoothness", smooth);
            return m;
        }

        /// <summary>Kwadratowa tekstura z radialnym gradientem — dla iskry i sadzy.</summary>
        static Texture2D Radial(int n, params (float at, Color c)[] stops)
        {
            var px = new Color[n * n];
            for (var i = 0; i < px.Length; i++)
            {
                // Distance from the pixel centre to the texture centre, in units of the radius. At
                // n = 64 a corner pixel gives about 1.39, which is cut to 1 below.
                var d = Vector2.Distance(new Vector2(i % n + .5f, i / n + .5f), new Vector2(n / 2f, n / 2f))
                        / (n / 2f);
                d = Mathf.Min(1f, d);
                var j = 1;
                while (j < stops.Length - 1 && stops[j].at < d) j++;
                // Mathf.Max keeps the division finite when two stops share the same position.
                var k = Color.Lerp(stops[j - 1].c, stops[j].c,
                    (d - stops[j - 1].at) / Mathf.Max(.0001f, stops[j].at - stops[j - 1].at));
                // alfę krzywimy tak samo jak materiały krzywią swoją — inaczej
                // połówkowa przezroczystość wyszłaby jako ćwierć krycia.
                k.a = Mathf.Pow(k.a, 1.5f);
                px[i] = k;
            }
            // The texture has mipmaps. Apply(true, true) builds them and then makes the texture
            // non-readable, so its pixels cannot be changed later.
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            // Clamp keeps edge pixels from repeating across the quad.
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px);
            t.Apply(true, true);
            return t;
        }

        /// <summary>Płytka z siatką Shapes.Quad; do kamery obraca ją Update.</summary>
        static Transform Quad(Transform parent, Material m, Vector3 at, float size, string name)
        {
            var q = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)).transform;
            q.SetParent(parent, false);
            q.localPosition = at;
            q.localScale = Vector3.one * size;
            q.GetComponent<MeshFilter>().sharedMesh = Shapes.Quad;
            var r = q.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            // Camera-facing quads stand upright, so they neither cast nor receive shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return q;
        }

        /// <summary>Iskry spawania w podanych punktach kadłuba.</summary>
        public static BerthFx Sparks(Transform parent, IEnumerable<Vector3> spots, float size)
        {
            // Materials have to exist before any quad takes sparkMat.
            Mats();
            var go = new GameObject("Iskry spawania");
            go.transform.SetParent(parent, false);
            var fx = go.AddComponent<BerthFx>();
            var i = 0;
            foreach (var p in spots)
            {
                // Each spot gets a phase offset of 1.7 rad times its index, so neighbouring sparks
                // do not flicker together.
                fx.sparks.Add((Quad(go.transform, sparkMat, p, size, "Iskra"), size, i * 1.7f));
                // drugi, mniejszy kwad — jasny rdzeń łuku spawalniczego.
                fx.sparks.Add((Quad(go.transform, arcMat,   p, size * .32f, "Łuk"), size * .32f, i * 1.7f + .4f));
                i++;
            }
            return fx;
        }

        float L;           // długość kadłuba — od niej idzie rozmiar całości
        long finishAt;     // unix ms, kiedy zakończy się naprawa/budowa
        float totalMs;
        Transform ring;    // pasek postępu
        // Siatkę sektora odbudowujemy, gdy postęp zmieni się o co najmniej 0,4%.
        MeshFilter ringMesh;
        float ringIn,
              ringOut;

        /// <summary>Naprawa: iskry po kadłubie i platforma z rurami z boków.
        /// <paramref name="ship"/> to tu sama siatka kadłuba (ładuje się w (0, 0, 0) sceny).</summary>
        public static BerthFx Repair(Transform ship, float length, float height, float beam,
                                     long finishAt, float totalMs)
        {
            // The effect is parented to the ship's parent and then given the ship's pose, so it
            // stays put if the hull is replaced.
            var fx = Sparks(ship.parent, new[]
            {
                new Vector3( length * .30f,  height * .45f, -length * .28f),
                new Vector3(-length * .30f,  height * .35f,  length * .05f),
                new Vector3( length * .28f,  height * .50f,  length * .30f),
                new Vector3( 0,              height * .95f, -length * .10f),
            }, length * .16f);
            fx.name = "Naprawa";
            fx.transform.localPosition = ship.localPosition;
            fx.transform.localRotation = ship.localRotation;
            fx.L = length;
            fx.finishAt = finishAt;
            // At least 1 ms, so the progress calculation in Update never divides by zero.
            fx.totalMs = Mathf.Max(1f, totalMs);

            // platforma z rurami — dwa pontony po bokach, na każdym cztery rury
            foreach (var side in new[] { -1f, 1f })
            {
                var pontoon = new GameObject("Ponton").transform;
                pontoon.SetParent(fx.transform, false);
                // Pontoons sit just outside the hull on both sides: half the beam plus 6% of the
                // length. The same sign puts each one at port or starboard.
                pontoon.localPosition = new Vector3(side * (beam * .5f + length * .06f), .02f, 0);

                var box = Object(pontoon, Shapes.Cube, pontoonMat);
                // The top of the box sits at 0.02·L plus half its 0.012·L height.
                box.localPosition = new Vector3(0, length * .02f + length * .012f * .5f, 0);
                box.localScale = new Vector3(length * .09f, length * .012f, length * .42f);

                var pipe = Shapes.Cylinder(1, 1, 1, 8, true, false, false);
                for (var i = 0; i < 4; i++)
                {
                    var r = Object(pontoon, pipe, barrelMat);
                    // Four pipes at 0.105·L intervals from -0.16·L to +0.155·L, spread along the
                    // pontoon.
                    r.localPosition = new Vector3(0, length * .01f, -length * .16f + i * length * .105f);
                    // walec stoi wzdłuż Y — kładziemy go na bok
                    r.localRotation = Quaternion.Euler(0, 90, 90);
                    r.localScale = new Vector3(length * .016f, length * .08f, length * .016f);
                }
            }

            // The ring band is 0.035·L wide, at 0.6·L from the centre. For L = 100 that gives
            // radii 56.5 to 60.
            fx.ringOut = length * .6f;
            fx.ringIn = fx.ringOut - length * .035f;

            // tor pod paskiem postępu, żeby było widać, ile jeszcze zostało.
            Object(fx.transform, GalaxyScene.RingMesh(fx.ringIn, fx.ringOut, 48), trackMat)
                    .localPosition = new Vector3(0, .05f, 0);

            // The progress mesh starts empty and is built in Update on the first frame, because
            // shownProgress = -1 always triggers a rebuild.
            fx.ring = Object(fx.transform, null, ringMat);
            // Set 0.01 above the track so the two flat meshes do not flicker against each other.
            fx.ring.localPosition = new Vector3(0, .06f, 0);
            fx.ringMesh = fx.ring.GetComponent<MeshFilter>();
            return fx;
        }

        /// <summary>Wrak: kadłub przechyla się i osiada, nad nim unosi się dym.</summary>
        public static BerthFx Wreck(Transform ship, float length, float height)
        {
            Mats();
            // przechył na burtę — widać od razu, że to wrak.
            ship.localRotation *= Quaternion.Euler(0, 0, ShipVisuals.WreckList);
            // kadłub osiada nieco niżej.
            ship.localPosition += Vector3.down * (length * .03f);

            var go = new GameObject("Dym wraku");
            go.transform.SetParent(ship.parent, false);
            // dym stoi tam, gdzie statek, z tym samym obrotem.
            go.transform.localPosition = ship.localPosition;
            go.transform.localRotation = ship.localRotation;
            var fx = go.AddComponent<BerthFx>();
            fx.L = length;

            for (var i = 0; i < 3; i++)
            {
                // każda chmura ma własny materiał, bo jej przezroczystość zmienia się osobno.
                var m = new Material(sootMat);
                // Later clouds are larger, higher and further back. With i = 2, z = -0.16·L.
                var s = length * (.2f + i * .06f);
                var h = height * .7f + i * length * .03f;
                var z = length * (.12f - i * .14f);
                fx.soot.Add((Quad(go.transform, m, new Vector3(0, h, z), s, "Sadza"),
                             m, s, h, z, Random.value * 6.28f));
            }
            return fx;
        }

        /// <summary>Obiekt z podaną siatką i jednym, oświetlonym materiałem — model, nie płaska karta.</summary>
        static Transform Object(Transform parent, Mesh mesh, Material m)
        {
            var go = new GameObject(m.name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // --- iskry i sadza obracają się do kamery; sadza się kłębi sama ---
        readonly List<(Transform t, float size, float seed)> sparks = new();
        readonly List<(Transform t, Material m, float size, float baseY, float baseZ, float phase)> soot = new();
        float shownProgress = -1f;

        void Update()
        {
            var cam = Camera.main;
            var t = Gfx.Time;
            foreach (var (q, size, seed) in sparks)
            {
                // Quads are turned to the camera rotation, not to its position, so all of them lie
                // parallel to the screen.
                if (cam != null) q.rotation = cam.transform.rotation;
                // Migotanie z dwóch sinusoid (wolnej i szybkiej), każda ze swoim przesunięciem fazy —
                // pojedyncza byłaby zbyt regularna.
                var on = !Gfx.Anim
                         || Mathf.Sin(t * 9f + seed) + Mathf.Sin(t * 23f + seed * 2f) > .5f;
                q.gameObject.SetActive(on);
                // rozmiar błysku pulsuje między 0,8 a 1,2 rozmiaru bazowego.
                if (on && Gfx.Anim) q.localScale = Vector3.one * size
                                                  * (.8f + .4f * Mathf.Abs(Mathf.Sin(t * 31f + seed)));
            }

            foreach (var (q, m, size, baseY, baseZ, phase) in soot)
            {
                if (cam != null) q.rotation = cam.transform.rotation;
                // Wznosi się, rozchodzi się wszerz i gaśnie.
                var u = ((t * .22f + phase) % 1f + 1f) % 1f;
                q.localPosition = new Vector3(L * .02f * Mathf.Sin(t * .7f + phase), baseY + u * L * .32f,
                                              baseZ - u * L * .05f);
                q.localScale = Vector3.one * size * (1f + u * 1.1f);
                var c = m.GetColor("_BaseColor");
                // Alpha falls from 0.75 to 0 over the cycle, passed through the same 1.5 power as
                // the other materials.
                m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, Mathf.Pow(.75f * (1f - u * u), 1.5f)));
            }
            if (ringMesh != null)
            {
                // Progress is the fraction of totalMs already elapsed. It never drops below 0.002,
                // so the sector is never empty, and it reaches 1 after finishAt.
                var f = Mathf.Clamp(1f - Mathf.Max(0f, finishAt - Ui.Now) / totalMs, .002f, 1f);
                // The mesh is rebuilt only after a change of at least 0.4%, not every frame, and
                // once more when the sector closes.
                if (Mathf.Abs(f - shownProgress) >= .004f || (f >= 1f && shownProgress < 1f))
                {
                    shownProgress = f;
                    // The old mesh is destroyed before being replaced, otherwise each rebuild
                    // would leave one behind.
                    if (ringMesh.sharedMesh != null) Destroy(ringMesh.sharedMesh);
                    ringMesh.sharedMesh = BaseScene.RingSector(ringIn, ringOut, f);
                }
            }
        }

        void OnDestroy()
        {
            // Only the per-cloud soot materials and the sector mesh belong to this object. Shared
            // materials are not destroyed here.
            foreach (var (_, m, _, _, _, _) in soot) if (m != null) Destroy(m);
            if (ringMesh != null && ringMesh.sharedMesh != null) Destroy(ringMesh.sharedMesh);
        }
    }
}
