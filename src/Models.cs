/*
 * Loads glTF models from the server once per name and shares the import: Load caches the Task from
 * LoadNow, so concurrent and later callers await the same import. LoadNow fetches the text, reads
 * two JSON strings from the first scene's extras, keeps an untouched copy, and then lets
 * ModelTextures adjust the JSON before glTFast parses it. Fill places the main scene under a
 * transform, and the bounds helpers measure it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Newtonsoft;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// Wspólny loader obiektów trójwymiarowych. Odczyt robi glTFast; kilka scen
    /// korzysta z jednego importu, żeby nie powtarzać pliku .gltf.
    /// </summary>
    public static class Models
    {
        /// <summary>
        /// Keyed by model name; a failed load caches its null result, so later requests for that
        /// name get null without fetching again.
        /// </summary>
        static readonly Dictionary<string, Task<Model>> cache = new();

        public class Model
        {
            public GltfImportBase Gltf;
            public JObject Info;
            public JObject Ship;
            public JObject Json;
        }

        public static Task<Model> Load(string path)
        {
            if (cache.TryGetValue(path, out var task))
                return task;

            // The task is stored before it completes, so a second call made during loading reuses
            // it.
            return cache[path] = LoadNow(path);
        }

        static async Task<Model> LoadNow(string model)
        {
            var path = "/models/" + model + ".gltf";
            try
            {
                var json = JObject.Parse(await Api.GetText(path));
                var scene = json["scenes"]?[0]?["extras"];

                // Each extras entry is used only when it is a JSON string, which is then parsed as
                // its own object; any other type leaves Info or Ship null.
                var infoText = (scene?["kto_model"] as JValue)?.Type == JTokenType.String
                    ? (string)scene["kto_model"] : null;
                var info = infoText == null ? null : JObject.Parse(infoText);
                var shipText = (scene?["kto_ship"] as JValue)?.Type == JTokenType.String
                    ? (string)scene["kto_ship"] : null;
                var ship = shipText == null ? null : JObject.Parse(shipText);

                // The copy is taken before PrepareJson changes json, so Model.Json keeps the file
                // as the server sent it.
                var original = (JObject)json.DeepClone();
                ModelTextures.PrepareJson(json);
                var gltf = new GLTFast.Newtonsoft.GltfImport(new ModelTextures.Provider());
                gltf.AddImportAddonInstance(new ModelTextures.Addon());
                if (await gltf.LoadGltfJson(json.ToString(Newtonsoft.Json.Formatting.None), new System.Uri(Api.Asset(path))))
                {
                    return new Model
                    {
                        Gltf = gltf,
                        Info = info,
                        Ship = ship,
                        Json = original
                    };
                }
                // Only a failed parse reaches here; the import is disposed and the code falls
                // through to the warning and null.
                gltf.Dispose();
            }
            catch (ApiException e)
            {
                Debug.LogWarning(e.Message);
            }

            Debug.LogWarning("Nie wczytano modelu " + model);
            return null;
        }

        /// <summary>Wstawia główną scenę modelu pod podany transform.</summary>
        public static async Task<bool> Fill(Transform holder, string path)
        {
            var model = await Load(path);
            if (model?.Gltf == null || holder == null)
                return false;

            return await model.Gltf.InstantiateMainSceneAsync(holder);
        }

        public static Bounds BoundsOf(Transform t)
        {
            var renderers = t.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return new Bounds(t.position, Vector3.zero);

            // Starting from the first renderer's bounds rather than an empty one keeps the world
            // origin out of the result.
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            return bounds;
        }

        /// <summary>Granice modelu w lokalnym układzie transformu.</summary>
        public static Bounds LocalBoundsOf(Transform t)
        {
            var found = false;
            Bounds bounds = default;
            foreach (var filter in t.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;

                var local = mesh.bounds;
                // The bits of i choose the sign on each axis, so i = 5 gives center + (ex, -ey,
                // ez); all eight corners go through world space into t's space, which keeps
                // rotated child meshes correct.
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var point = t.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!found)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else bounds.Encapsulate(point);
                }
            }
            // When no mesh is found, the default Bounds, zero-sized at the local origin, is
            // returned.
            return bounds;
        }
    }
}
