// Stands in for the Unity engine: renderers, mesh filter, collider, lights, camera and the scene's ambient settings.
using System;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>
    /// Only a marker with no shape, trigger flag, bounds or physics; in Unity, Collider is the base
    /// of the shaped colliders and carries those members.
    /// </summary>
    public class Collider : Component { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool[] own = new bool[0];   // slots already copied for this renderer

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        internal MaterialPropertyBlock block;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])value.Clone(); own = new bool[mats.Length]; }
        }

        // Reading material(s) gives per-renderer copies, made on first read, as the engine does.
        public Material material
        {
            get => materials.FirstOrDefault();
            set { sharedMaterial = value; own[0] = true; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    if (!own[i] && mats[i] != null)
                    {
                        mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" };
                        own[i] = true;
                    }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; Array.Fill(own, true); }
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;

        // World-space box around the mesh: the mesh bounds' corners through localToWorld.
        public Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var w = transform.localToWorldMatrix;
                Vector3 c = m.bounds.center, e = m.bounds.extents, lo = default, hi = default;
                for (int i = 0; i < 8; i++)
                {
                    var p = w.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    lo = i == 0 ? p : new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z));
                    hi = i == 0 ? p : new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        internal override void Cloned()
        {
            mats = (Material[])mats.Clone();
            own = (bool[])own.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
    }

    /// <summary>A camera with real projection maths; it draws nothing.</summary>
    public class Camera : Behaviour
    {
        float? aspectSet;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        /// <summary>The normalized part of the screen (or target texture) this camera draws to.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        int TargetW => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetH => targetTexture != null ? targetTexture.height : Screen.height;
        public int pixelWidth => (int)(TargetW * rect.width + 0.5f);
        public int pixelHeight => (int)(TargetH * rect.height + 0.5f);
        public float aspect { get => aspectSet ?? pixelWidth / (float)Mathf.Max(1, pixelHeight); set => aspectSet = value; }

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main => GameObject.All.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        /// <summary>
        /// Renders nothing and leaves targetTexture untouched, whereas Unity draws the camera's
        /// view at once.
        /// </summary>
        public void Render() { }

        // Half extents of the view at distance 1 (perspective) or absolute (orthographic).
        Vector2 Half => orthographic
            ? new Vector2(orthographicSize * aspect, orthographicSize)
            : new Vector2(Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * aspect, Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f));

        /// <summary>x, y in 0..1 across the view, z = depth along the view direction in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var t = transform;
            var l = Transform.Inv(t.rotation) * (p - t.position);
            var h = Half;
            float d = orthographic ? 1f : l.z;
            return new Vector3(l.x / (d * h.x) * 0.5f + 0.5f, l.y / (d * h.y) * 0.5f + 0.5f, l.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(rect.x * TargetW + v.x * pixelWidth, rect.y * TargetH + v.y * pixelHeight, v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var h = Half;
            float d = orthographic ? 1f : v.z;
            var l = new Vector3((v.x * 2f - 1f) * h.x * d, (v.y * 2f - 1f) * h.y * d, v.z);
            return transform.position + transform.rotation * l;
        }

        public Vector3 ScreenToWorldPoint(Vector3 s) =>
            ViewportToWorldPoint(new Vector3((s.x - rect.x * TargetW) / pixelWidth, (s.y - rect.y * TargetH) / pixelHeight, s.z));

        /// <summary>A ray from the near plane through the screen point.</summary>
        public Ray ScreenPointToRay(Vector3 s)
        {
            var o = ScreenToWorldPoint(new Vector3(s.x, s.y, nearClipPlane));
            var dir = orthographic ? transform.forward : (o - transform.position).normalized;
            return new Ray(o, dir);
        }
    }
}
