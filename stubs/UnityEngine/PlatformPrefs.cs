// Stands in for the Unity engine: PlayerPrefs, kept in a JSON file (prefs.json in $UNITY_PREFS_DIR).
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new();
        static JObject values;
        static string loadedFrom;

        // The folder is read on each access, so a test that points UNITY_PREFS_DIR elsewhere gets a fresh store.
        static string FilePath
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("UNITY_PREFS_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    dir = Path.Combine(string.IsNullOrEmpty(local) ? Path.GetTempPath() : local, "UnityPlayerPrefs");
                }
                return Path.Combine(dir, "prefs.json");
            }
        }

        static JObject Values
        {
            get
            {
                var path = FilePath;
                if (values != null && path == loadedFrom) return values;
                loadedFrom = path;
                try { values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject(); }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { values = new JObject(); }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate) return Values[key] is JValue { Type: JTokenType.String } v ? (string)v : defaultValue;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (gate) return Values[key] is JValue { Type: JTokenType.Integer } v ? (int)v : defaultValue;
        }

        public static void SetString(string key, string value) => Put(key, new JValue(value ?? ""));
        public static void SetInt(string key, int value) => Put(key, new JValue(value));

        public static void DeleteKey(string key)
        {
            lock (gate) { Values.Remove(key); Write(); }
        }

        public static void Save()
        {
            lock (gate) Write();
        }

        /// <summary>
        /// Every set and every delete rewrites prefs.json at once, through a temporary file moved
        /// over it; Unity instead keeps changes in memory until Save is called or the application
        /// quits.
        /// </summary>
        static void Put(string key, JToken value)
        {
            lock (gate) { Values[key] = value; Write(); }
        }

        static void Write()
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, Values.ToString(Formatting.Indented));
            File.Move(tmp, path, true);
        }
    }
}
