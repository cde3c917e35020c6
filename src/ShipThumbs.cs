/*
 * Renders a small transparent thumbnail of a ship hull off-screen and caches the pending result
 * per hull id. Get hands back a cached task or starts Render, which builds a temporary root far
 * below the scene and fills a model through Models.Fill. It then aims a camera at the combined
 * triangle-mesh bounds and lights the hull with its own directional lights while scene lights are
 * off and ambient is flat. Lighting, ambient and the temporary render texture are restored in
 * finally blocks, and the whole root is destroyed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    public static class ShipThumbs
    {
        /// <summary>Warstwa renderu poza Default — kamera-miniatura nie widzi nią sceny gry.</summary>
        const int Layer = 31;
        const int Size = 128;
        /// <summary>
        /// Holds the task itself, so callers asking for the same hull during a render share it, and
        /// a task that ended in null stays cached and is not retried.
        /// </summary>
        static readonly Dictionary<string, Task<Texture2D>> cache = new Dictionary<string, Task<Texture2D>>();

        /// <summary>Miniatura kadłuba okrętu — cache per kadłub; null gdy render padł.</summary>
        public static Task<Texture2D> Get(string defId)
        {
            // A null id becomes the empty string because a Dictionary key cannot be null.
            defId ??= "";
            return cache.TryGetValue(defId, out var t) ? t : cache[defId] = Render(defId);
        }

        static async Task<Texture2D> Render(string defId)
        {
            var go = new GameObject("Miniatura okrętu");
            var root = go.transform;
            root.position = new Vector3(0f, -10000f, 0f); // poza kadrem kamer gry
            try
            {
                var model = new GameObject("Model").transform;
                model.SetParent(root, false);
                // The Unity null check also catches a model destroyed while the fill was awaited.
                if (!await Models.Fill(model, RoomScene.ShipModel(defId)) || model == null) return null;
                model.localRotation = Quaternion.Euler(0f, -147.6f, 0f);
                // Layer obejmuje też dzieci modelu.
                foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                // Only meshes whose first submesh is triangles count toward framing; line or point
                // meshes are skipped.
                var renderers = model.GetComponentsInChildren<MeshFilter>()
                    .Where(f => f.sharedMesh != null && f.sharedMesh.GetTopology(0) == MeshTopology.Triangles)
                    .Select(f => f.GetComponent<Renderer>()).Where(r => r != null).ToList();
                if (renderers.Count == 0) return null;
                // Starting from the first renderer's bounds keeps the world origin out of the box.
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                // Promień kuli modelu nie może spaść do zera — od niego zależą płaszczyzny przycięcia kamery.
                const float MinR = 0.001f;
                // R is half the box diagonal, the radius of a sphere around it; a 4×2×1 box gives
                // √21/2 ≈ 2.29.
                float R = Mathf.Max(MinR, bounds.size.magnitude / 2f);
                var camGo = new GameObject("Kamera miniatury");
                var cam = camGo.AddComponent<Camera>();
                cam.transform.SetParent(root, false);
                cam.enabled = false; // Render() ręcznie
                cam.fieldOfView = 35f;
                // Clip planes scale with R: for R = 2.29, near is about 0.023 and far about 45.8,
                // well past the camera distance of about 3.06·R.
                cam.nearClipPlane = R * 0.01f;
                cam.farClipPlane = R * 20f;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.clear;
                // Kamera ukosem z góry, kula modelu wpisana w kadr.
                var dir = new Vector3(-0.55f, 0.42f, 0.72f);
                // R / sin(17.5°) ≈ 3.33·R fits the sphere in the field of view, and the 0.92
                // factor brings the camera to about 3.06·R. This crops the sphere slightly so the
                // hull fills more of the frame. The length of dir is about 1.
                float dist = R / Mathf.Sin(35f * Mathf.Deg2Rad / 2f) * 0.92f;
                cam.transform.position = bounds.center + dir * dist;
                cam.transform.LookAt(bounds.center);
                // Trzy własne światła kierunkowe zamiast świateł sceny i płaski ambient na czas zdjęcia.
                var lights = new List<Light>();
                lights.Add(Directional(root, new Color32(255, 242, 224, 255), 1.6f, new Vector3(-3, 5, 4)));
                lights.Add(Directional(root, new Color32(188, 216, 255, 255), 0.7f, new Vector3(4, 1, 3)));
                lights.Add(Directional(root, new Color32(159, 216, 255, 255), 1.0f, new Vector3(2, 3, -5)));
                // The own lights already exist at this point, so they are filtered out to keep
                // them on during the shot.
                var worldLights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                    .Where(l => l.enabled && !lights.Contains(l)).ToList();
                var ambi = (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.ambientSkyColor,
                    RenderSettings.ambientEquatorColor, RenderSettings.ambientGroundColor);
                // 128×128 with a 24-bit depth buffer and 4× multisampling.
                var rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB, 4);
                var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                try
                {
                    foreach (var l in worldLights) l.enabled = false;
                    RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                    RenderSettings.ambientLight = new Color(0.62f, 0.64f, 0.68f);
                    cam.targetTexture = rt;
                    cam.Render();
                    // ReadPixels copies from the active render texture, so rt is made active and
                    // the previous one is put back.
                    var prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                    tex.Apply();
                    RenderTexture.active = prev;
                    return tex;
                }
                finally
                {
                    // Destroy runs only at the end of the frame, so the own lights are switched
                    // off now to keep them from lighting the game scene until then.
                    foreach (var l in lights) l.enabled = false;
                    foreach (var l in worldLights) l.enabled = true;
                    (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.ambientSkyColor,
                        RenderSettings.ambientEquatorColor, RenderSettings.ambientGroundColor) = ambi;
                    cam.targetTexture = null;
                    RenderTexture.ReleaseTemporary(rt);
                }
            }
            finally { if (root != null) UnityEngine.Object.Destroy(root.gameObject); }
        }

        /// <summary>
        /// Makes a shadowless directional light under root that affects only the thumbnail layer
        /// and shines from the side `from` points to, toward the origin.
        /// </summary>
        static Light Directional(Transform root, Color color, float intensity, Vector3 from)
        {
            var light = new GameObject("Światło miniatury").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << Layer;
            light.transform.rotation = Quaternion.LookRotation(-from.normalized);
            return light;
        }
    }
}
