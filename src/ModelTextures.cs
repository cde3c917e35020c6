/*
 * Lets glTF models use EXT_texture_webp textures that ship inside the build and are found by name
 * rather than downloaded. PrepareJson runs on the model JSON before import and rewrites each .webp
 * image uri to the fixed Host with only the texture name in the path. Provider then answers
 * requests to that host with a NameDownload whose bytes are just that name. The Addon claims
 * textures carrying the extension, and its LoadImage turns those bytes back into the name and
 * looks it up through the shared cache in Find. Both Provider and Addon must be attached to the
 * import for this path to work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Addons;
using GLTFast.Loading;
using Unity.Collections;
using UnityEngine;

namespace KeelToOrbit
{
    // Tekstury EXT_texture_webp z modeli glTF brane z zasobów buildu po nazwie pliku zamiast
    // pobierania: obrazy wskazują umowny host, a dostawca zwraca dla niego samą nazwę.
    public static class ModelTextures
    {
        /// <summary>
        /// Static and shared by every import; it also stores null for missing names, so each absent
        /// texture is loaded and warned about only once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        const string Host = "tekstury.kto";

        public class Provider : IDownloadProvider
        {
            readonly DefaultDownloadProvider web = new DefaultDownloadProvider();

            public Task<IDownload> Request(Uri url)
                => url.Host == Host
                    ? Task.FromResult<IDownload>(new NameDownload(Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/'))))
                    : web.Request(url);

            /// <summary>
            /// Texture requests are never intercepted, even for the fixed host.
            /// </summary>
            public Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable) => web.RequestTexture(url, nonReadable);
        }

        // Bajty niosą samą nazwę tekstury.
        class NameDownload : IDownload
        {
            readonly string name;
            public NameDownload(string name) { this.name = name; }
            public bool Success => true;
            public string Error => null;
            /// <summary>
            /// Builds a new UTF-8 array on each read; LoadImage decodes with UTF-8, so the name
            /// comes back unchanged.
            /// </summary>
            public byte[] Data => Encoding.UTF8.GetBytes(name);
            public string Text => name;
            public bool? IsBinary => true;
            public void Dispose() { }
        }

        /// <summary>
        /// Receives the extension object's "source" field when the extension JSON is deserialized
        /// through TryGetValue.
        /// </summary>
        [Serializable] struct WebpSource { public int source; }

        public class Addon : ImportAddonInstance, ITextureImageLoader
        {
            public override bool SupportsGltfExtension(string extensionName) => extensionName == "EXT_texture_webp";

            public override void Inject(GltfImportBase gltfImport) => gltfImport.AddImportAddonInstance<Addon>(this);
            public override void Inject(IInstantiator instantiator) { }

            public override void Dispose() { }

            public bool IsAbleToLoad(GLTFast.Schema.TextureBase texture, out int imageIndex)
            {
                var g = texture as GLTFast.Newtonsoft.Schema.Texture;
                // Only the Newtonsoft schema texture type is checked; any other texture, or one
                // without the extension, reports index -1 and false.
                if (g != null && g.extensions != null && g.extensions.TryGetValue("EXT_texture_webp", out WebpSource w))
                {
                    imageIndex = w.source;
                    return true;
                }
                imageIndex = -1;
                return false;
            }

            /// <summary>
            /// The bytes here are the name written by NameDownload; the linear, readable, mipmap
            /// and cancellation arguments are ignored and the cached texture is returned as it is.
            /// </summary>
            public Task<ImageResult> LoadImage(NativeArray<byte>.ReadOnly data, bool linear, bool readable,
                bool generateMipMaps, CancellationToken cancellationToken)
                => Task.FromResult(new ImageResult(Load(Encoding.UTF8.GetString(data.AsReadOnlySpan())), false));
        }

        // Gdy tekstury brak w buildzie, zostaje biała.
        static Texture2D Load(string name) => Find(name) ?? Texture2D.whiteTexture;

        // Pamięta nawet brak.
        public static Texture2D Find(string name)
        {
            // A cached null also counts as a hit.
            if (cache.TryGetValue(name, out var t)) return t;
            t = Resources.Load<Texture2D>("Tekstury/" + name);
            if (t == null) Debug.LogWarning("Brak tekstury " + name + " w buildzie — wymaga nowej wersji aplikacji.");
            // Stores the result even when it is null, which is what keeps missing names from being
            // looked up again.
            return cache[name] = t;
        }

        // Nazwa z adresu tekstury: ostatni człon ścieżki bez rozszerzenia .webp, kropki zamienione na podkreślenia.
        public static string NameOf(string uri)
        {
            // With no slash, LastIndexOf gives -1 and the whole string is kept. Example:
            // "models/hull.v2.webp" gives "hull.v2.webp", then "hull.v2", then "hull_v2".
            string name = uri.Substring(uri.LastIndexOf('/') + 1);
            // The suffix check ignores case; [..^5] drops the five characters of ".webp".
            if (name.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) name = name[..^5];
            return name.Replace('.', '_');
        }

        // Obrazy wskazane adresem .webp dostają adres umownego hosta z samą nazwą, reszta JSON-a bez zmian.
        public static void PrepareJson(Newtonsoft.Json.Linq.JObject gltf)
        {
            // Without an images array the JSON is left untouched.
            if (!(gltf["images"] is Newtonsoft.Json.Linq.JArray images)) return;
            foreach (var img in images)
            {
                var uri = img["uri"] as Newtonsoft.Json.Linq.JValue;
                // Images without a string uri, such as ones stored in a buffer view, are skipped.
                if (uri?.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
                var u = (string)uri;
                if (!u.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)) continue;
                // Request later unescapes this path back into the same name.
                img["uri"] = "https://" + Host + "/" + NameOf(u);
            }
        }
    }
}
