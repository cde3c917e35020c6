// Stands in for the Unity engine: Resources (files under Resources/ beside the program) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] content;

        internal TextAsset(byte[] content) => this.content = content;

        public byte[] bytes => (byte[])content.Clone();

        // UTF-8 with any byte-order mark dropped, as text assets are read.
        public string text => new UTF8Encoding(false).GetString(content).TrimStart('\uFEFF');
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new();

        /// <summary>
        /// An asset by path under Resources/ without extension, or null when no such file. Loading the
        /// same path twice gives the same object, as long as it was not destroyed.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            lock (loaded)
            {
                if (loaded.TryGetValue((path, typeof(T)), out var had) && had != null) return (T)had;
                var file = Find(path);
                if (file == null) return null;
                var name = Path.GetFileNameWithoutExtension(file);
                Object made;
                if (typeof(T) == typeof(TextAsset)) made = new TextAsset(File.ReadAllBytes(file));
                else if (typeof(T) == typeof(Material)) made = new Material(Shader.Find("Standard"));
                else if (typeof(T) == typeof(Texture2D)) made = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                else made = (Object)Activator.CreateInstance(typeof(T), true);
                made.name = name;
                loaded[(path, typeof(T))] = made;
                return (T)made;
            }
        }

        /// <summary>The engine's built-in meshes: "Cube.fbx", "Sphere.fbx", "Quad.fbx".</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Mesh)) throw new ArgumentException("No built-in " + typeof(T).Name + " " + path);
            lock (loaded)
            {
                // One shared mesh per name, as the engine hands out.
                if (!loaded.TryGetValue((path, null), out var mesh) || mesh == null)
                    loaded[(path, null)] = mesh = Mesh.Primitive(path);
                return (T)mesh;
            }
        }

        static string Find(string path)
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            var want = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            return Directory.EnumerateFiles(dir)
                .Where(f => !f.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), want, StringComparison.OrdinalIgnoreCase));
        }
    }
}
