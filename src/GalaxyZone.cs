/*
 * Builds a procedural backdrop under a rectangular zone and drives the orbiting map camera that
 * looks at it. Build creates a root object with three children: a large mist plane, a seeded cloud
 * of dust quads, and, when both points are given, a dashed line from the gate to the first room.
 * The mist plane gets a copied material, which receives a generated tiling noise texture,
 * per-layer parameter arrays and up to 24 room positions. Fit binary-searches the camera distance
 * at MapCamera.Pitch so that the padded room bounds fit the viewport, then restores the camera.
 * MapCamera reads touch, mouse and keys each LateUpdate, moves its goal target and distance, eases
 * the view toward them, and publishes the resulting rotation in Facing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace KeelToOrbit {

public static class GalaxyZone {

    static readonly Color32 MistColor = new Color32(70, 240, 160, 255); // #46F0A0

    /// <summary>
    /// Each row fills one slot of the four shader parameter arrays and the three colour arrays. On
    /// mobile only the first three rows are read. The last three integers are packed RGB values
    /// that Linear unpacks.
    /// </summary>
    static readonly
    (float, float, float, float, float, float, Vector2, float cloth, float orbit, float size, bool rare, int deep, int mid, int bright)[]
        Layers = {
      (-16f, 1.30f, 0.20f, 0.12f, 0.35f, 0.50f, new Vector2(0.006f, 0.003f), 0.006f, 0.00f, 1.15f, true,  140826,  749125, 5231514),
      ( -8f, 0.95f, 0.22f, 0.25f, 0.50f, 0.70f, new Vector2(-0.008f, 0.005f), -0.009f, 0.30f, 1.08f, false, 273948, 1348698, 8384701),
      (  0.5f, 0.70f, 0.19f, 0.35f, 0.60f, 0.60f, new Vector2(0.010f, -0.006f), 0.012f, 0.50f, 1.00f, false, 341028, 2078074, 10483670),
      (  7f, 0.50f, 0.12f, 0.48f, 0.50f, 0.40f, new Vector2(-0.012f, -0.008f), -0.015f, 0.90f, 0.90f, false, 408626, 2934688, 11860968),
    };

    public static Transform Build(Transform parent, Vector3 cornerA, Vector3 cornerB,
                                  List<Vector3> rooms, Vector3? gate, Vector3? first) {
        // On mobile the noise texture is halved, the fourth layer is dropped and the dust count is
        // halved.
        bool phone = Application.isMobilePlatform;
        var root = new GameObject("Przestworza").transform;
        root.SetParent(parent, false);

        // Centre, half extents, and the larger full side of the zone. For corners (0,0,0) and
        // (100,0,60): centre (50,30), hx 50, hz 30, span 100.
        float lcx = (cornerA.x + cornerB.x) / 2f, lcz = (cornerA.z + cornerB.z) / 2f;
        float hx = Mathf.Abs(cornerB.x - cornerA.x) / 2f, hz = Mathf.Abs(cornerB.z - cornerA.z) / 2f;
        float span = Mathf.Max(hx, hz) * 2f;
        var noise = NoiseTexture(phone ? 128 : 256);

        // Dziury: do 24.
        var holes = new Vector4[24];
        // Only the first 24 rooms become holes. The remaining slots stay zero, and _HoleN carries
        // how many slots are filled.
        for (int i = 0; i < Mathf.Min(rooms.Count, holes.Length); i++)
            holes[i] = new Vector4(rooms[i].x, rooms[i].z, 0f, 0f);

        // With span 100, holeR is about 14.3. The material receives 0.42 of it, and rare layers
        // store half of it in p2.w.
        float holeR = span / 7f;
        int layers = phone ? 3 : Layers.Length;
        // The arrays are always sized 4, so on mobile the unused fourth slot is passed as zeros.
        var p0 = new Vector4[4]; var p1 = new Vector4[4]; var p2 = new Vector4[4]; var p3 = new Vector4[4];
        var deep = new Vector4[4]; var mid = new Vector4[4]; var bright = new Vector4[4];
        for (int i = 0; i < layers; i++) {
            var l = Layers[i];
            // The second value is multiplied by span, so it grows with the zone size, unlike the
            // other three.
            p0[i] = new Vector4(l.Item1, span * l.Item2, l.Item3, l.Item4);
            p1[i] = new Vector4(l.Item5, l.Item6, l.cloth, l.orbit);
            p2[i] = new Vector4(l.Item7.x, l.Item7.y, l.size, l.rare ? holeR / 2f : 0f);
            // Gives each layer a distinct offset: 0.173, 0.484, 0.795 and 1.106 for slots 0 to 3.
            p3[i] = new Vector4(0.173f + i * 0.311f, 0f, 0f, 0f);
            deep[i] = Linear(l.deep); mid[i] = Linear(l.mid); bright[i] = Linear(l.bright);
        }

        // The loaded material is copied, so these per-zone settings stay off the shared asset.
        var mat = new Material(Resources.Load<Material>("Materials/GalaktykaMgla"));
        mat.SetTexture("_Noise", noise);
        mat.SetVector("_Center", new Vector4(lcx, lcz, 0f, 0f));
        mat.SetVector("_Half", new Vector4(hx, hz, 0f, 0f));
        mat.SetFloat("_HoleR", holeR * 0.42f);
        mat.SetVectorArray("_Holes", holes);
        mat.SetFloat("_HoleN", Mathf.Min(rooms.Count, holes.Length));
        mat.SetFloat("_Layers", layers);
        mat.SetVectorArray("_P0", p0); mat.SetVectorArray("_P1", p1); mat.SetVectorArray("_P2", p2); mat.SetVectorArray("_P3", p3);
        mat.SetVectorArray("_Deep", deep); mat.SetVectorArray("_Mid", mid); mat.SetVectorArray("_Bright", bright);

        const float ext = 1.6f; // poza stół, ku horyzontowi
        // The plane is 1.6 times the zone in each axis and centred on it at y = 0, so a 100-wide
        // zone gets a 160-wide plane.
        Add(root, "Mgła", Plane(hx * 2 * ext, hz * 2 * ext), mat).position = new Vector3(lcx, 0f, lcz);
        // The dust uses the loaded material directly, without a per-zone copy.
        Add(root, "Gwiazdy w mgle", Dust(lcx, lcz, hx, hz, phone ? 110 : 220),
            Resources.Load<Material>("Materials/GalaktykaPoswiata"));

        // Both ends of the line are lowered by 0.15, and the line is drawn only when both points
        // are present.
        if (gate.HasValue && first.HasValue)
            Dashed(root, gate.Value + Vector3.down * 0.15f, first.Value + Vector3.down * 0.15f);

        return root;
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB integer by shifts and byte truncation. The result is treated as an sRGB
    /// colour with alpha 1 and converted to linear space for the shader.
    /// </summary>
    static Vector4 Linear(int rgb) => ((Color)new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255)).linear;

    /// <summary>
    /// Shadow casting and receiving are both switched off for every object created here. The mesh
    /// and material are assigned as shared, not copied.
    /// </summary>
    static Transform Add(Transform root, string name, Mesh mesh, Material material) {
        var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        go.transform.SetParent(root, false);
        go.GetComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
        return go.transform;
    }

    /// <summary>
    /// Builds a flat quad in the XZ plane centred on the origin. The winding 0,2,1 / 0,3,2 is
    /// clockwise seen from above, so Unity treats the upward side as the front face.
    /// </summary>
    static Mesh Plane(float w, float h) {
        var m = new Mesh { name = "Warstwa mgły" };
        m.SetVertices(new[] {
            new Vector3(-w / 2, 0, -h / 2), new Vector3(w / 2, 0, -h / 2),
            new Vector3(w / 2, 0, h / 2), new Vector3(-w / 2, 0, h / 2) });
        m.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        return m;
    }

    /// <summary>
    /// The fixed seed 618 gives the same star layout on every build. The loop keeps drawing until
    /// it has produced n quads, so rejected samples cost extra random draws but never lower the
    /// count.
    /// </summary>
    static Mesh Dust(float cx, float cz, float hx, float hz, int n) {
        var rnd = GalaxySky.Mulberry32(618);
        var col = new Color[] { new Color32(232, 255, 244, 255), new Color32(159, 245, 207, 255), new Color32(207, 224, 255, 255) };
        var verts = new List<Vector3>(); var cols = new List<Color>(); var uv = new List<Vector2>(); var info = new List<Vector2>();
        var corners = new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
        while (verts.Count < n * 4) {
            float sx = (float)rnd() * 2 - 1, sz = (float)rnd() * 2 - 1;
            // Rejection test: a point in the unit square is kept only if its radius falls below a
            // random threshold between 0.35 and 1.3. Stars therefore thin out toward the edges.
            if (new Vector2(sx, sz).magnitude > 0.35f + (float)rnd() * 0.95f) continue;
            // Stars spread to 1.1 times the half extents and to heights between -18 and 10.
            var o = new Vector3(cx + sx * hx * 1.1f, -18 + (float)rnd() * 28, cz + sz * hz * 1.1f);
            // Picks one of three tints, then scales brightness by a factor from 0.405 to 0.9.
            var c = col[Mathf.FloorToInt((float)rnd() * col.Length)].linear * (((float)rnd() * 0.55f + 0.45f) * 0.9f);
            // All four corners share the star's centre and differ only in UV0 (±1) and a constant
            // UV1. The quad has no area until its material spreads it.
            foreach (var q in corners) { verts.Add(o); cols.Add(c); uv.Add(q); info.Add(new Vector2(2.2f, 0f)); }
        }
        var tris = new List<int>();
        for (int i = 0; i < verts.Count; i += 4) tris.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        var m = new Mesh { name = "Gwiazdy w mgle" };
        m.SetVertices(verts); m.SetColors(cols); m.SetUVs(0, uv); m.SetUVs(1, info); m.SetTriangles(tris, 0, false);
        // The bounds are huge so the collapsed quads are never culled as a zero-size mesh.
        m.bounds = new Bounds(Vector3.zero, Vector3.one * 1e5f);
        return m;
    }

    // Łącznik z bramą: przerywana kreska w kolorze mgły, przyciemniona do 0,6.
    static void Dashed(Transform root, Vector3 a, Vector3 b) {
        // Dashes are 5 units long with a start every 10 units. The last dash is clamped to the
        // end: for a distance of 23 the dashes are 0–5, 10–15 and 20–23.
        float dist = Vector3.Distance(a, b);
        // The Max guard avoids division by zero. At zero distance the loop does not run and the
        // mesh stays empty.
        var dir = (b - a) / Mathf.Max(dist, 0.001f);
        var pts = new List<Vector3>();
        for (float t = 0; t < dist; t += 10f) { pts.Add(a + dir * t); pts.Add(a + dir * Mathf.Min(t + 5f, dist)); }
        var m = new Mesh { name = "Łącznik z bramą" };
        // With line topology, each consecutive pair of indices forms one dash.
        m.SetVertices(pts); m.SetIndices(Enumerable.Range(0, pts.Count).ToArray(), MeshTopology.Lines, 0);
        var go = Add(root, "Łącznik z bramą", m, Resources.Load<Material>("Materials/Dym"));
        // The alpha is 0.6 raised to 2.2, about 0.325. A property block is used so the shared Dym
        // material is left unchanged.
        var c = (Color)MistColor; c.a = Mathf.Pow(0.6f, 2.2f);
        var mpb = new MaterialPropertyBlock(); mpb.SetColor("_BaseColor", c);
        go.GetComponent<MeshRenderer>().SetPropertyBlock(mpb);
    }

    /// <summary>
    /// Produces value noise: random values on a period×period grid, blended with smoothstep
    /// weights. Indices wrap with % period, so the result tiles seamlessly. For size 256 and period
    /// 4, scale is 64; row 96 gives s = 1.5, si = 1 and weight 0.5. Each call consumes period²
    /// random draws.
    /// </summary>
    static float[] TileNoise(int size, int period, Func<float> rnd) {
        var grid = new float[period * period];
        for (int i = 0; i < grid.Length; i++) grid[i] = rnd();
        var v = new float[size * size];
        float scale = (float)size / period;
        for (int i = 0; i < size; i++) {
            float s = i / scale; int si = Mathf.FloorToInt(s); float sr = s - si; float sw = sr * sr * (3 - 2 * sr);
            int s0 = (si % period) * period, s1 = ((si + 1) % period) * period;
            for (int j = 0; j < size; j++) {
                float t = j / scale; int ti = Mathf.FloorToInt(t); float tr = t - ti; float tw = tr * tr * (3 - 2 * tr);
                int t0 = ti % period, t1 = (ti + 1) % period;
                float top = grid[s0 + t0] + (grid[s0 + t1] - grid[s0 + t0]) * tw;
                float bot = grid[s1 + t0] + (grid[s1 + t1] - grid[s1 + t0]) * tw;
                v[i * size + j] = top + (bot - top) * sw;
            }
        }
        return v;
    }

    /// <summary>
    /// Sums octaves whose period doubles and whose amplitude halves, stopping early once the period
    /// exceeds size. The sum is divided by the total amplitude and then min–max stretched to 0..1.
    /// For size 128, basePeriod 4 and 5 octaves, the periods are 4 to 64 and the total is 0.96875.
    /// </summary>
    static float[] Fbm(int size, int basePeriod, int octaves, Func<float> rnd, bool ridge = false) {
        var v = new float[size * size];
        float amp = 0.5f, total = 0f;
        for (int o = 0, period = basePeriod; o < octaves && period <= size; o++, period *= 2) {
            var t = TileNoise(size, period, rnd);
            // The ridge option folds each value with 1 - |2t - 1|, so mid-grey becomes the peak.
            for (int i = 0; i < v.Length; i++) v[i] += amp * (ridge ? 1f - Mathf.Abs(t[i] * 2f - 1f) : t[i]);
            total += amp; amp *= 0.5f;
        }
        float lo = 1f, hi = 0f;
        for (int i = 0; i < v.Length; i++) { v[i] /= total; lo = Mathf.Min(lo, v[i]); hi = Mathf.Max(hi, v[i]); }
        // The floor on the range keeps a flat field from dividing by zero.
        float s = 1f / Mathf.Max(0.001f, hi - lo);
        for (int i = 0; i < v.Length; i++) v[i] = (v[i] - lo) * s;
        return v;
    }

    /// <summary>
    /// All four channels draw from one seeded stream in a fixed order. Changing any one Fbm call
    /// shifts the values of every call after it.
    /// </summary>
    static Texture2D NoiseTexture(int size) {
        var rnd = GalaxySky.Mulberry32(6018);
        var n = new[] { Fbm(size, 4, 5, rnd), Fbm(size, 4, 5, rnd), Fbm(size, 4, 4, rnd, true), Fbm(size, 16, 3, rnd) };
        var px = new Color32[size * size];
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32((byte)Mathf.RoundToInt(n[0][i] * 255), (byte)Mathf.RoundToInt(n[1][i] * 255),
                                (byte)Mathf.RoundToInt(n[2][i] * 255), (byte)Mathf.RoundToInt(n[3][i] * 255));
        // The texture is created linear, so the noise bytes are not gamma-converted. Repeat
        // wrapping matches the tiling noise, and the CPU copy is released after upload.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true, linear: true);
        tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Trilinear;
        tex.SetPixels32(px); tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return tex;
    }

    /// <summary>
    /// Requires at least one room, because Min and Max throw on an empty list. Padding is 7% of
    /// zoneWidth. This method moves the real camera during the search and puts it back before
    /// returning.
    /// </summary>
    public static float Fit(Camera cam, Vector3 centre, List<Vector3> rooms, float zoneWidth) {
        float pad = zoneWidth * 0.07f;
        float gx = rooms.Min(p => p.x) - pad, ex = rooms.Max(p => p.x) + pad;
        float gz = rooms.Min(p => p.z) - pad, ez = rooms.Max(p => p.z) + pad;
        var corners = new[] {
            new Vector3(gx, 0, gz), new Vector3(ex, 0, gz),
            new Vector3(ex, 0, ez), new Vector3(gx, 0, ez) };
        // The search uses MapCamera.Pitch with zero yaw, so the result matches the live view only
        // at those angles.
        var rot = Quaternion.Euler(MapCamera.Pitch, 0, 0);
        var saved = (cam.transform.position, cam.transform.rotation);
        // A distance passes when every padded corner lies in front of the camera and inside the
        // central 86% of the width and 80% of the height.
        float Test(float dist) {
            cam.transform.SetPositionAndRotation(centre + rot * new Vector3(0, 0, -dist), rot);
            return corners.All(c => { var v = cam.WorldToViewportPoint(c);
                                      return v.z > 0 && Mathf.Abs(v.x * 2 - 1) <= 0.86f && Mathf.Abs(v.y * 2 - 1) <= 0.80f; })
                   ? dist : float.PositiveInfinity;
        }
        // lo is kept at a failing distance and hi at a passing one. After 26 halvings the gap is
        // about 7e-5. If even 5000 fails, 5000 is returned.
        float lo = 1f, hi = 5000f;                     // hi – bezpieczny sufit
        for (int i = 0; i < 26; i++) { float mid = (lo + hi) / 2f;
            if (float.IsPositiveInfinity(Test(mid))) lo = mid; else hi = mid; }
        cam.transform.SetPositionAndRotation(saved.position, saved.rotation);
        return hi;
    }
}

/// <summary>
/// An orbit camera around a ground target. Input changes goal values, and LateUpdate eases the view
/// toward them, except for panning, which moves the view directly.
/// </summary>
public class MapCamera : MonoBehaviour {
    public Vector3 Target;
    public const float Pitch = 58f;   // jedno źródło dla tego, co patrzy, i tego, co liczy Fit
    public float Distance = 160f;
    public float MinDistance = 12, MaxDistance = 720f;
    public float MinPitch = 20, MaxPitch = 80f;
    const float ClickSlop = 12f;

    public event Action<Vector2> Clicked, RightClicked;
    /// <summary>
    /// Holds the last rotation written by any MapCamera.
    /// </summary>
    public static Quaternion Facing { get; private set; } = Quaternion.Euler(Pitch, 0, 0);

    Vector3 goalTarget;
    float goalDistance;
    float yaw = 0f, pitch = Pitch;
    bool dragging, rotating;
    Vector2 pressAt, last, rotateAt;          // pozycja przycisku / poprzedni punkt trzymania
    float moved, rotateMoved;                 // największe odejście od naciśnięcia
    Camera cam;

    /// <summary>
    /// The goals start from the inspector values, so the camera does not glide on its first frame.
    /// </summary>
    void Awake() { cam = GetComponent<Camera>(); goalTarget = Target; goalDistance = Distance; }
    /// <summary>
    /// Enhanced touch must be enabled, or activeTouches stays empty.
    /// </summary>
    void OnEnable() => UnityEngine.InputSystem.EnhancedTouch.EnhancedTouchSupport.Enable();
    /// <summary>
    /// Only the goals change here; LateUpdate then eases toward them.
    /// </summary>
    public void FlyTo(Vector3 point, float distance) {
        goalTarget = point; goalDistance = Mathf.Clamp(distance, MinDistance, MaxDistance); }

    void LateUpdate() {
        ReadInput();
        Keys(Time.unscaledDeltaTime);
        // Uses frame-rate independent easing on unscaled time, so it still runs when the game is
        // paused. At 60 fps, k is about 0.095.
        float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
        Target = Vector3.Lerp(Target, goalTarget, k);
        Distance = Mathf.Lerp(Distance, goalDistance, k);
        // Pitch is clamped again each frame, so changed limits take effect.
        pitch = Mathf.Clamp(pitch, MinPitch, MaxPitch);
        var rot = Quaternion.Euler(pitch, yaw, 0);
        transform.SetPositionAndRotation(Target + rot * new Vector3(0, 0, -Distance), rot);
        Facing = rot;
    }

    void Keys(float dt) {
        var (pan, turn) = KeyNav.Read();
        if (pan != Vector2.zero) {                 // jak w myszce: ekran pod palcem zostaje w miejscu
            var s = new Vector2(Screen.width, Screen.height) / 2f;
            // Converts the key pan from screen pixels to ground movement around the screen centre,
            // so the view matches what a drag would do.
            Vector3 drag = Ground(s) - Ground(s - pan * (KeyNav.PanSpeed * dt));
            goalTarget += drag; Target += drag;    // cel i widok razem: bez dolepiania animacji
        }
        if (turn != Vector2.zero) {
            yaw += turn.x * KeyNav.YawSpeed * dt;
            pitch = Mathf.Clamp(pitch + turn.y * KeyNav.PitchSpeed * dt, MinPitch, MaxPitch);
        }
    }

    // Kamera nie widzi UI Toolkit, a przycisk na wierzchu nie dostaje zdarzenia.
    static bool OverUi(Vector2 screenPos) {
        // Panel coordinates run top-down, so the screen y is flipped before picking. Without a
        // panel, nothing counts as UI.
        var panel = App.I?.Root?.panel;
        if (panel == null) return false;
        var p = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(p) != null;
    }

    Vector3 Ground(Vector2 screen) {
        var ray = cam.ScreenPointToRay(screen);
        // Intersects the ray with the y = 0 plane. A parallel ray, or a plane behind the camera,
        // yields the ray origin instead.
        float t = ray.direction.y != 0 ? -ray.origin.y / ray.direction.y : 0f;
        return ray.origin + ray.direction * Mathf.Max(0f, t);
    }

    /// <summary>
    /// A press that starts over UI disables panning for the whole gesture.
    /// </summary>
    void Press(Vector2 at)   { dragging = !OverUi(at); pressAt = last = at; moved = 0f; }
    void Drag(Vector2 at) {
        if (!dragging) return;
        // moved keeps the largest distance from the press, so once past the slop the gesture
        // remains a drag. Movement made before the slop is dropped, because last keeps updating.
        moved = Mathf.Max(moved, Vector2.Distance(at, pressAt));
        if (moved > ClickSlop) {                 // zgodnie ze stołem: nowe miejsce za palcem
            Vector3 d = Ground(last) - Ground(at);
            goalTarget += d; Target += d;        // od razu widoku: bez dolepiania animacji –
        }                                        // ruch ręki i widok są tym samym
        last = at;
    }
    /// <summary>
    /// A click fires only for a press that did not start over UI and never moved past the slop.
    /// </summary>
    void Release(Vector2 at) { if (dragging && moved <= ClickSlop) Clicked?.Invoke(at); dragging = false; }

    public void Orbit(float dYaw, float dPitch) {
        yaw += dYaw;
        pitch = Mathf.Clamp(pitch + dPitch, MinPitch, MaxPitch);
    }
    /// <summary>
    /// Moving the mouse up lowers the pitch.
    /// </summary>
    void Turn(Vector2 delta, float speed) {
        yaw += delta.x * speed;
        pitch = Mathf.Clamp(pitch - delta.y * speed, MinPitch, MaxPitch);
    }

    // Przybliżenie ma być ku temu, co pokazuje palec: jego punkt nie rusza się na ekranie.
    void Zoom(float factor, Vector2? toward = null) {
        float wasD = goalDistance;
        goalDistance = Mathf.Clamp(goalDistance * factor, MinDistance, MaxDistance);
        if (toward is { } t && wasD > 0f) {
            // The goal slides toward the pointed ground point by the fraction of distance removed.
            // Going from 100 to 87 moves it 13% of the way. At a distance limit the fraction is 0,
            // so the goal stays put.
            Vector3 d = (Ground(t) - goalTarget) * (1f - goalDistance / wasD); d.y = 0;
            goalTarget += d;
        }
    }

    void ReadInput()
    {
        // Dotyk: dwa palce = skala i obrót, jeden = przeciągnięcie.
        var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
        // Spreading the fingers gives a factor below 1, which zooms in. Twisting changes yaw, with
        // DeltaAngle handling the wrap at ±180. Moving the midpoint vertically tilts by 0.15
        // degrees per pixel. The first two-finger frame only records the baseline.
        if (touches.Count >= 2) {
            var a = touches[0]; var b = touches[1];
            float distance = Vector2.Distance(a.screenPosition, b.screenPosition);
            float previous = Vector2.Distance(a.screenPosition - a.delta, b.screenPosition - b.delta);
            // Skips zooming when the fingers were nearly touching, so the ratio cannot blow up.
            if (previous > 1f) Zoom(previous / Mathf.Max(distance, 1f));
            Vector2 mid = (a.screenPosition + b.screenPosition) / 2f;
            float angle  = Mathf.Atan2(b.screenPosition.y - a.screenPosition.y, b.screenPosition.x - a.screenPosition.x) * Mathf.Rad2Deg;
            if (twoActive) {
                yaw   -= Mathf.DeltaAngle(twoAngle, angle);
                pitch  = Mathf.Clamp(pitch - (mid.y - twoMid.y) * 0.15f, MinPitch, MaxPitch);
            }
            (twoMid, twoAngle, twoActive) = (mid, angle, true);
            // Clearing dragging means the finger left behind after a pinch neither pans nor
            // clicks.
            dragging = false;
            return;
        }
        twoActive = false;
        if (touches.Count == 1) {
            var t = touches[0];
            if      (t.phase == UnityEngine.InputSystem.TouchPhase.Began)                       Press(t.screenPosition);
            else if (t.phase == UnityEngine.InputSystem.TouchPhase.Ended ||
                     t.phase == UnityEngine.InputSystem.TouchPhase.Canceled) Release(t.screenPosition);
            else                                                             Drag(t.screenPosition);
            return;
        }

        // Mysz: lewy przycisk = klik i przeciąganie, prawy przycisk = obróć, kółko = zbliż
        var mouse = UnityEngine.InputSystem.Mouse.current;
        if (mouse == null) return;
        Vector2 at = mouse.position.ReadValue();
        if      (mouse.leftButton.wasPressedThisFrame) Press(at);
        else if (mouse.leftButton.isPressed)           Drag(at);
        // Release is checked separately from press, so a press and release in the same frame still
        // produce a click.
        if (mouse.leftButton.wasReleasedThisFrame)     Release(at);

        // Prawy przycisk obraca tylko poza UI.
        if (mouse.rightButton.wasPressedThisFrame) { rotating = !OverUi(at); (rotateAt, rotateMoved) = (at, 0f); }
        else if (mouse.rightButton.isPressed && rotating) {
            rotateMoved = Mathf.Max(rotateMoved, Vector2.Distance(at, rotateAt));
            // Rotation starts only after the slop, and a shorter right press raises RightClicked
            // instead.
            if (rotateMoved > ClickSlop) Turn(mouse.delta.ReadValue(), 0.25f);
        }
        if (mouse.rightButton.wasReleasedThisFrame) {
            if (rotating && rotateMoved <= ClickSlop) RightClicked?.Invoke(at);
            rotating = false;
        }

        float scroll = mouse.scroll.ReadValue().y;
        // Each scroll frame zooms one fixed step, whatever the wheel magnitude: 0.87 in or 1.15
        // out.
        if (scroll != 0 && !OverUi(at)) Zoom(scroll > 0 ? 0.87f : 1.15f, at);
    }
    /// <summary>
    /// These fields hold the baseline for the two-finger gesture between frames.
    /// </summary>
    bool twoActive;
    Vector2 twoMid;
    float twoAngle;
}
}
