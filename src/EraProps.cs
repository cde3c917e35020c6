/*
 * Builds and animates simple background objects for an era: drifting airships for era 1, swaying
 * searchlight beams plus a formation of five planes for era 2, and nothing for any other era.
 * Build creates a child object and stores the axis vector before building any parts, because every
 * position goes through P, which multiplies by that vector. Materials and the cone mesh are static
 * and created lazily, so all instances share them. Each built part is recorded in a list or field,
 * and Update walks these every frame to move or rotate the parts.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    /// <summary>
    /// Rekwizyty tła, czyli to, co nie jest ziemią ani niebem.
    /// Uproszczone bryły bez rzucania cieni:
    ///   Era 1 (Dymoczasy): dwa sterowce z płetwami rufy, dryfujące
    ///                      w poprzek widoku.
    ///   Era 2 (Tlenoświaty): kołyszące się snopy reflektorów
    ///                      i klucz samolotów.
    /// Snop to stożek 10 ścian bez podstawy, z trójkątami w obie
    /// strony, więc widać go z każdej strony.
    /// </summary>
    public class EraProps : MonoBehaviour
    {
        /// <summary>
        /// Each entry holds the airship's transform, its x velocity already multiplied by axes.x,
        /// the unscaled base height, and the z passed to Airship, which Update reuses as the bob
        /// phase.
        /// </summary>
        private readonly List<(Transform t, float speed, float cy, float phase)> airships = new List<(Transform, float, float, float)>();
        private readonly List<(Transform t, float phase)> beams = new List<(Transform, float)>();
        /// <summary>
        /// Multiplied component-wise into every position by P; it stays zero until Build sets it.
        /// </summary>
        private Vector3 axes;
        private Transform flight;

        // Materiały i siatka wspólne dla wszystkich rekwizytów.
        private static Material hull, dark, red, beam;
        private static Mesh cone;

        /// <summary>
        /// axes must be set before Make runs, because with the default zero vector every P call
        /// would return the origin.
        /// </summary>
        public static EraProps Build(Transform parent, int era, Vector3 axes)
        {
            var go = new GameObject("Rekwizyty ery");
            go.transform.SetParent(parent, false);
            var props = go.AddComponent<EraProps>();
            props.axes = axes;
            props.Make(era);

            return props;
        }

        /// <summary>
        /// Component-wise product: for example, axes (1, 1, -1) turns P(-260, 60, -330) into (-260,
        /// 60, 330).
        /// </summary>
        private Vector3 P(float x, float y, float z) =>
            Vector3.Scale(new Vector3(x, y, z), axes);

        private void Make(int era)
        {
            // Only eras 1 and 2 add anything. Other values leave the object empty, so Update has
            // nothing to move.
            switch (era)
            {
                case 1: // Dymoczasy
                    Airship(-260, 60, -330, 1.6f, 4f);
                    Airship(220, 90, -420, 1.1f, -3f);
                    break;
                case 2: // Tlenoświaty
                    Beam(-520, -560, 0);
                    Beam(380, -640, 2f);
                    Beam(-120, -720, 4f);
                    Flight();
                    break;
            }
        }

        private static Material Lit(Color32 color, float metallic, float smoothness)
        {
            // Each call copies the loaded material, so setting its color never touches the shared
            // asset or other props.
            var m = new Material(Resources.Load<Material>("Materials/Poklad"));
            m.SetColor("_BaseColor", color);
            m.SetTexture("_BaseMap", Texture2D.whiteTexture);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Smoothness", smoothness);

            return m;
        }

        private static void Materials()
        {
            // Unity's null check is also true for materials that were destroyed, so those get
            // recreated.
            if (hull == null)
            {
                hull = Lit(new Color32(0xC9, 0xCE, 0xD5, 0xFF), 0.4f, 0.55f);
            }

            if (dark == null)
            {
                dark = Lit(new Color32(0x1B, 0x1F, 0x26, 0xFF), 0.2f, 0.15f);
            }

            if (red == null)
            {
                red = new Material(Resources.Load<Material>("Materials/Gwiazda"));
                red.SetColor("_BaseColor", new Color32(0xFF, 0x5A, 0x4A, 0xFF));
            }

            if (beam == null)
            {
                // The beam alpha is 0.07 raised to the power 1.5, about 0.0185.
                beam = new Material(Resources.Load<Material>("Materials/Ogien"));
                beam.SetTexture("_BaseMap", Texture2D.whiteTexture);
                // Jasny snop o bardzo małej alfie.
                beam.SetColor("_BaseColor", new Color(0.87f, 0.90f, 0.93f, Mathf.Pow(0.07f, 1.5f)));
            }
        }

        private static Transform Part(Transform parent, PrimitiveType type, Material m,
            Vector3 at, Vector3 size)
        {
            var g = GameObject.CreatePrimitive(type);
            // Removes the collider that every primitive is created with; Destroy takes effect at
            // the end of the frame.
            Object.Destroy(g.GetComponent<Collider>());
            // worldPositionStays is false, so at and size are applied as local values relative to
            // the parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            g.transform.localScale = size;

            var r = g.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;

            return g.transform;
        }

        private void Airship(float x, float y, float z, float scale, float speed)
        {
            Materials();

            var s = new GameObject("Sterowiec").transform;
            s.SetParent(transform, false);

            // The hull is a sphere stretched along x, with the gondola cube hanging below it.
            Part(s, PrimitiveType.Sphere, hull, Vector3.zero, new Vector3(15.599999f, 6f, 6f));
            Part(s, PrimitiveType.Cube, dark, new Vector3(0.5f, -6.6f, 0), new Vector3(6f, 1.6f, 2f));

            // Dwie pionowe i dwie poziome (na krzyż) płetwy rufy.
            foreach (var (fy, fz, roll) in new[]
                { (4.2f, 0f, 0f), (-4.2f, 0f, 0f), (0f, 4.2f, 90f), (0f, -4.2f, 90f) })
            {
                // Fins sit at x = -13, behind the hull center. Each fin is a thin plate in the xy
                // plane, and the 90° roll turns the two with a z offset into horizontal plates.
                var fin = Part(s, PrimitiveType.Cube, red, new Vector3(-13, fy, fz), new Vector3(5, 3.4f, 0.3f));
                fin.localRotation = Quaternion.Euler(roll, 0, 0);
            }

            s.localScale = Vector3.one * scale;
            s.localPosition = P(x, y, z);
            // Yaw is 0 when the effective velocity is positive and 180° otherwise, so the tail
            // fins at negative local x trail behind the motion.
            s.localRotation = Quaternion.Euler(0, speed * axes.x > 0 ? 0 : 180f, 0);
            // Velocity is stored already signed by axes.x, so Update needs no further axis
            // handling along x.
            airships.Add((s, speed * axes.x, y, z));
        }

        private void Beam(float x, float z, float phase)
        {
            Materials();

            var pivot = new GameObject("Reflektor").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = P(x, -70, z);

            var c = new GameObject("Snop").transform;
            c.SetParent(pivot, false);
            // The cone spans -310 to 310 in its own space. This offset puts its rim at the pivot
            // and its tip 620 above it, so rotating the pivot swings the beam around its base.
            c.localPosition = Vector3.up * 310f;

            // All beams share one cached mesh.
            c.gameObject.AddComponent<MeshFilter>().sharedMesh = ConeMesh();

            var r = c.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = beam;
            r.shadowCastingMode = ShadowCastingMode.Off;

            beams.Add((pivot, phase));
        }

        private static Mesh ConeMesh()
        {
            if (cone != null)
            {
                return cone;
            }

            var v = new List<Vector3>();
            var t = new List<int>();

            const int N = 10; // 22 wierz. + 20 tr.
            // i runs to N inclusive, giving 11 rim/tip pairs. The last rim repeats the first angle
            // so the seam closes. Vertices alternate rim and tip, so rim i sits at index 2i and
            // its tip at 2i + 1.
            for (var i = 0; i <= N; i++)
            {
                var a = i * Mathf.PI * 2 / N;
                v.Add(new Vector3(Mathf.Cos(a) * 14f, -310f, Mathf.Sin(a) * 14f)); // rąbek r14 h620
                v.Add(new Vector3(0, 310f, 0)); // czubek
            }

            for (var i = 0; i < N; i++)
            {
                var rim = i * 2;
                var tip = i * 2 + 1;
                var nextRim = i * 2 + 2;
                // Each segment adds the same triangle in both windings, so one face is
                // front-facing from either side. For example, i = 0 gives (0, 2, 1) and (0, 1, 2).
                t.AddRange(new[] { rim, nextRim, tip, rim, tip, nextRim });
            }

            cone = new Mesh { name = "Snop reflektora" };
            cone.SetVertices(v);
            cone.SetTriangles(t, 0);
            cone.RecalculateBounds();

            return cone;
        }

        private void Flight()
        {
            Materials();

            flight = new GameObject("Klucz samolotów").transform;
            flight.SetParent(transform, false);

            for (var i = 0; i < 5; i++)
            {
                // Planes sit 26 apart in x, and |i - 2| lowers the outer ones and moves them
                // toward positive z. Heights are 138, 144, 150, 144, 138 and z is -464, -482,
                // -500, -482, -464 before P, so the middle plane is highest and deepest.
                var at = P(-120 + i * 26f, 150f - Mathf.Abs(i - 2) * 6f, -500 + Mathf.Abs(i - 2) * 18f);
                Part(flight, PrimitiveType.Cube, dark, at, new Vector3(6, 0.8f, 1.6f));   // skrzydło
                Part(flight, PrimitiveType.Cube, dark, at, new Vector3(1.6f, 0.4f, 9f));  // kadłub
            }
        }

        private void Update()
        {
            var time = Gfx.Time;
            // When Gfx.Anim is false, dt is zero and the airships stop drifting, but bobbing and
            // beam sway still follow Gfx.Time.
            var dt = Gfx.Anim ? Time.deltaTime : 0f;

            for (var i = 0; i < airships.Count; i++)
            {
                var (t, speed, cy, z) = airships[i];
                var p = t.localPosition;
                p.x += dt * speed;
                // Wraps to the opposite edge: an airship moving at +4 that passes x = 700 restarts
                // at -700.
                if (Mathf.Abs(p.x) > 700f) p.x = -Mathf.Sign(speed) * 700f;
                // Height bobs ±4 around the stored base with a period of 2π / 0.3, about 21 units
                // of Gfx.Time, offset for each airship by its z.
                p.y = cy + Mathf.Sin(time * 0.3f + z) * 4f;
                t.localPosition = p;
            }

            foreach (var (t, phase) in beams)
            {
                // Tilt about x is (0.5 sin - 0.3) radians, ranging from -0.8 to 0.2 (about -46° to
                // 11°) and signed by axes.z. Roll about z swings ±0.6 rad (about ±34°) and is
                // signed by axes.x.
                var x = (Mathf.Sin(time * 0.25f + phase) * 0.5f - 0.3f) * Mathf.Rad2Deg * axes.z;
                var y = Mathf.Cos(time * 0.2f + phase) * 0.6f * Mathf.Rad2Deg * axes.x;
                t.localRotation = Quaternion.Euler(x, 0, y);
            }

            if (flight != null)
            {
                // x sweeps from -700 to 700 at 18 per unit of Gfx.Time, then jumps back, so one
                // pass takes 1400 / 18 ≈ 78 units. Only the parent moves; each plane keeps its own
                // offset.
                flight.localPosition = new Vector3(((time * 18f % 1400f) - 700f) * axes.x, 0, 0);
            }
        }
    }
}
