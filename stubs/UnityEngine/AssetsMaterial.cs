// Stands in for the Unity engine: Shader, Material, MaterialPropertyBlock and the Rendering enums.
using System.Collections.Generic;
using System.Collections.Immutable;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> found = new();
        static readonly Dictionary<int, Vector4> globals = new();

        Shader(string name) { this.name = name; }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        // No shader code exists here: any name gives one shared shader object of that name.
        public static Shader Find(string name)
        {
            lock (found)
            {
                if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader(name);
                return s;
            }
        }

        public static void SetGlobalVector(string name, Vector4 v)
        {
            lock (globals) globals[PropertyToID(name)] = v;
        }
    }

    // Property values by id; kept in an immutable map so member-wise copies never share changes.
    public class MaterialPropertyBlock
    {
        internal ImmutableDictionary<int, object> values = ImmutableDictionary<int, object>.Empty;

        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public void SetColor(int id, Color c) => values = values.SetItem(id, c);
        public void SetTexture(int id, Texture t) => values = values.SetItem(id, t);
        public void Clear() => values = ImmutableDictionary<int, object>.Empty;
    }

    public class Material : Object
    {
        static readonly int MainColor = Shader.PropertyToID("_BaseColor"), MainTex = Shader.PropertyToID("_BaseMap");
        ImmutableDictionary<int, object> props = ImmutableDictionary<int, object>.Empty;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            props = source.props;
            renderQueue = source.renderQueue;
            name = source.name;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = -1;

        // The main colour and texture are the "_BaseColor" and "_BaseMap" properties.
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => Get<Texture>(MainTex); set => SetTexture(MainTex, value); }

        // A property exists once a value was set for it (no shader code declares any here).
        public bool HasProperty(int id) => props.ContainsKey(id);

        T Get<T>(int id) => props.TryGetValue(id, out var v) && v is T t ? t : default;
        void Set(int id, object v) => props = props.SetItem(id, v);

        public void SetColor(string name, Color c) => Set(Shader.PropertyToID(name), c);
        public void SetColor(int id, Color c) => Set(id, c);
        public Color GetColor(string name) => Get<Color>(Shader.PropertyToID(name));
        public Color GetColor(int id) => Get<Color>(id);
        public void SetFloat(string name, float f) => Set(Shader.PropertyToID(name), f);
        public void SetFloat(int id, float f) => Set(id, f);
        public void SetVector(string name, Vector4 v) => Set(Shader.PropertyToID(name), v);
        public void SetVectorArray(string name, Vector4[] a) => Set(Shader.PropertyToID(name), a.Clone());
        public void SetTexture(string name, Texture t) => Set(Shader.PropertyToID(name), t);
        public void SetTexture(int id, Texture t) => Set(id, t);
        // Tiling is kept as the "<name>_ST" vector: scale in xy, offset in zw.
        public void SetTextureScale(string name, Vector2 s)
        {
            int id = Shader.PropertyToID(name + "_ST");
            var st = props.ContainsKey(id) ? Get<Vector4>(id) : new Vector4(1f, 1f, 0f, 0f);
            Set(id, new Vector4(s.x, s.y, st.z, st.w));
        }

        // No shader passes exist here.
        public int FindPass(string pass) => -1;
    }
}
