/*
 * Builds a ship that circles above its parent and animates it every frame. Build creates the
 * object and starts the async Load without awaiting it. Load assembles an attitude node holding
 * the hull, spinning parts and glowing spheres from the model's info JSON, then derives the flight
 * circle and sets built. Update does nothing until built is set. After that it moves the object
 * along the circle, faces it along its motion, tilts the attitude node, turns the spinning hubs
 * and billboards and blinks the lights. In the JSON, positions and axes swap y and z.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit
{
    // Statek krążący nad bazą: kadłub, obracające się części i migające światła z opisu modelu;
    // lot po okręgu z przechyłem, pochyleniem i kołysaniem.
    public class PatrolFlyer : MonoBehaviour
    {
        /// <summary>
        /// Scene units are metres divided by MPerUnit; ModelScale is the default model scale, about
        /// 6.67.
        /// </summary>
        const float MPerUnit = 1.5f, ModelScale = 25f / 3.75f;
        /// <summary>
        /// These caps apply in metres before conversion; e.g. a JSON radius of 150 is capped to
        /// 140, which is about 93.3 units.
        /// </summary>
        const float MaxPathM = 140, MaxHeightM = 66;

        /// <summary>
        /// Entries are value tuples, so Update has to write a changed angle back into the list.
        /// </summary>
        readonly List<(Transform mesh, Vector3 axis, float degPerS, float angle)> spins = new List<(Transform, Vector3, float, float)>();
        readonly List<(Transform mesh, float blink, float phase, float flash)> lights = new List<(Transform, float, float, float)>();
        Transform attitude;
        float radius, height, omega, bank, pitch, bob, angle0;
        /// <summary>
        /// Stays false when the hull fails to load, so the flyer never moves.
        /// </summary>
        bool built;

        public static PatrolFlyer Build(Transform parent, int era)
        {
            var go = new GameObject("Statek nad bazą");
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<PatrolFlyer>();
            // Load is not awaited, so the flyer comes back before its model exists.
            f.Load(era);
            return f;
        }

        // Skala modelu oraz opcjonalny promień i wysokość toru podane z zewnątrz.
        public static PatrolFlyer Build(Transform parent, int era, float scale, float? radius, float? height)
        {
            var go = new GameObject("Statek nad bazą");
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<PatrolFlyer>();
            // Set before Load because At, the part scales and the path all read them.
            f.scale = scale; f.pathRadius = radius; f.pathHeight = height;
            f.Load(era);
            return f;
        }

        /// <summary>
        /// A missing or wrong-length array gives up; a zero vector stays zero after normalizing.
        /// </summary>
        static Vector3 Axis(JToken a)
        {
            if (!(a is JArray v) || v.Count != 3) return Vector3.up;
            return new Vector3((float)v[0], (float)v[2], (float)v[1]).normalized;
        }
        float scale = ModelScale;
        float? pathRadius, pathHeight;
        Vector3 At(JToken a)
        {
            // Example: [10, 0, 5] with scale 6.67 becomes (10, 5, 0) / 10 * 6.67, which is about
            // (6.67, 3.33, 0).
            if (!(a is JArray v) || v.Count != 3) return Vector3.zero;
            return new Vector3((float)v[0], (float)v[2], (float)v[1]) / 10f * scale;
        }

        async Task Load(int era)
        {
            var stem = $"lot/era{era}";
            attitude = new GameObject("Położenie").transform;
            attitude.SetParent(transform, false);

            var body = new GameObject("Korpus").transform;
            body.SetParent(attitude, false);
            if (!await Models.Fill(body, stem)) return;
            // Checks whether the Unity object was destroyed during the await.
            if (this == null) return;
            body.localScale = Vector3.one * scale;

            var glow = Resources.Load<Material>("Materials/Ogien");
            var info = (await Models.Load(stem))?.Info ?? new JObject();

            foreach (var s in (info["spin"] as JArray) ?? new JArray())
            {
                var hub = new GameObject("Śmigło").transform;
                hub.SetParent(attitude, false);
                hub.localPosition = At(s["at"]);
                var part = new GameObject("Część").transform;
                part.SetParent(hub, false);
                // A part that fails to load is skipped and its empty hub stays in place; once the
                // component is destroyed, the build stops.
                var loaded = await Models.Fill(part, "lot/" + (string)s["part"]);
                if (this == null) return;
                if (!loaded) continue;
                part.localScale = Vector3.one * scale;
                if (s["mirror"] is JArray m && m.Count == 3)
                    part.localScale = Vector3.Scale(part.localScale, new Vector3((float)m[0], (float)m[2], (float)m[1]));
                // The default 200 rpm gives 1200 degrees per second; dir -1 reverses it, and the
                // start angle is random.
                float rpm = (float?)s["rpm"] ?? 200;
                spins.Add((part, Axis(s["axis"]), rpm / 60f * 360f * ((int?)s["dir"] == -1 ? -1 : 1), UnityEngine.Random.value * 360));
            }

            foreach (var l in (info["lights"] as JArray) ?? new JArray())
            {
                float size = (float?)l["size"] ?? 1.2f;
                // The default size 1.2 becomes 0.12 * 6.67, about 0.8 units.
                var dot = Glow(glow, (string)l["color"] ?? "#ffffff", size / 10f * scale, At(l["at"]), 0.95f);
                // A blink of 0 leaves the light always on.
                lights.Add((dot, (float?)l["blink"] ?? 0, (float?)l["phase"] ?? 0, (float?)l["flash"] ?? 0));
            }
            foreach (var g in (info["glow"] as JArray) ?? new JArray())
                Glow(glow, (string)g["color"] ?? "#9fd8ff", ((float?)g["size"] ?? 1.5f) / 10f * scale, At(g["at"]), 0.7f);

            var flight = info["flight"] as JObject ?? new JObject();
            // Counts as clockwise only when the value is explicitly true.
            bool cw = (bool?)flight["clockwise"] == true;
            // A radius passed to Build skips both the cap and the metre conversion.
            radius = pathRadius ?? Mathf.Min((float?)flight["radius"] ?? 150, MaxPathM) / MPerUnit;
            height = pathHeight ?? Mathf.Min((float?)flight["height"] ?? 60, MaxHeightM) / MPerUnit;
            // Uses the uncapped JSON radius. Speed 20 and radius 150 give about 0.133 rad/s, so
            // one lap takes about 47 s.
            omega = ((float?)flight["speed"] ?? 20) / ((float?)flight["radius"] ?? 150) * (cw ? 1 : -1);
            bank = ((float?)flight["bank"] ?? 0) * (cw ? 1 : -1);
            pitch = (float?)flight["pitch"] ?? 0;
            bob = ((float?)flight["bob"] ?? 0) / MPerUnit;
            angle0 = UnityEngine.Random.value * Mathf.PI * 2;

            // Runs after every part and sphere exists, so all of them lose shadows.
            foreach (var r in GetComponentsInChildren<Renderer>()) r.shadowCastingMode = ShadowCastingMode.Off;
            built = true;
        }

        // Świecąca kula w podanym kolorze, bez cieni.
        Transform Glow(Material template, string hex, float size, Vector3 at, float alpha)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = "Światło";
            go.transform.SetParent(attitude, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * size;
            var r = go.GetComponent<MeshRenderer>();
            var m = new Material(template);
            ColorUtility.TryParseHtmlString(hex, out var c);
            // Alpha is raised to the power 1.5. For example, 0.95 becomes about 0.926
            // and 0.7 about 0.586.
            c.a = Mathf.Pow(alpha, 1.5f);
            m.SetColor("_BaseColor", c);
            m.SetTexture("_BaseMap", ShipVisuals.Glow);
            r.sharedMaterial = m;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        void Update()
        {
            if (!built) return;
            float t = Gfx.Time;

            float a = angle0 + omega * t;
            transform.localPosition = new Vector3(Mathf.Cos(a) * radius,
                height + Mathf.Sin(t * 0.45f) * bob, Mathf.Sin(a) * radius);
            float sgn = Mathf.Sign(omega);
            // The derivative of (cos a, sin a) is (-sin a, cos a); multiplying by the sign of
            // omega makes the ship face the way it moves.
            transform.localRotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(a) * sgn, 0, Mathf.Cos(a) * sgn), Vector3.up);

            // The roll adds a sway of 0.86 degrees that repeats about every 21 s.
            attitude.localRotation = Quaternion.Euler(-pitch, 0, bank + Mathf.Sin(t * 0.3f) * 0.86f);

            for (int i = 0; i < spins.Count; i++)
            {
                var s = spins[i];
                s.angle += s.degPerS * (Gfx.Anim ? Time.deltaTime : 0);   // stoi w trybie statycznym
                // Writes the updated tuple back into the list.
                spins[i] = s;
                // The hub turns rather than the part, so the part's scale and mirroring stay
                // separate from the spin.
                s.mesh.parent.localRotation = Quaternion.AngleAxis(s.angle, s.axis);
            }

            var cam = Camera.main;
            foreach (var l in lights)
            {
                // Turns each light to face the camera.
                if (cam != null) l.mesh.rotation = cam.transform.rotation;
                if (l.blink <= 0) continue;
                // The second modulo keeps the phase in [0, 1) even when it is negative. Example: t
                // = 2.5, blink 2, phase 0.5 gives 1.75, which becomes 0.75.
                float phase = ((t / l.blink + l.phase) % 1 + 1) % 1;
                // The light is lit for flash/blink of each cycle, or half of it when flash is 0;
                // the example phase 0.75 is hidden. With animation off it stays lit.
                l.mesh.gameObject.SetActive(!Gfx.Anim || phase < (l.flash > 0 ? l.flash / l.blink : 0.5f));
            }
        }
    }

}
