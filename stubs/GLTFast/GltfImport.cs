// Replaces glTFast's importer (GltfImportBase, GLTFast.Newtonsoft.GltfImport): SharpGLTF.Core reads the document and
// its accessors; this builds meshes, materials and the main scene's node tree on the engine stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Addons;
using GLTFast.Loading;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using UnityEngine;
using G = SharpGLTF.Schema2;

namespace GLTFast
{
    /// <summary>One glTF import: load once, instantiate the main scene any number of times.</summary>
    public abstract class GltfImportBase
    {
        // Required extensions handled without an add-on (SharpGLTF reads them; the rest is cosmetic here).
        static readonly string[] builtIn = { "KHR_mesh_quantization", "KHR_materials_unlit", "KHR_texture_transform" };

        readonly IDownloadProvider provider;
        readonly Dictionary<Type, ImportAddonInstance> addons = new Dictionary<Type, ImportAddonInstance>();
        G.ModelRoot root;
        Texture2D[] textures;
        UnityEngine.Material[] materials;
        UnityEngine.Material defaultMaterial;
        (UnityEngine.Mesh mesh, UnityEngine.Material[] materials)[] meshes;

        protected GltfImportBase(IDownloadProvider downloadProvider)
        {
            provider = downloadProvider ?? new DefaultDownloadProvider();
        }

        public void AddImportAddonInstance<T>(T importInstance) where T : ImportAddonInstance
            => addons[typeof(T)] = importInstance;

        /// <summary>Reads a glTF JSON; relative buffer and image URIs resolve against uri. False on failure.</summary>
        public async Task<bool> LoadGltfJson(string json, Uri uri = null)
        {
            try
            {
                var doc = JObject.Parse(json);
                foreach (var ext in doc["extensionsRequired"] as JArray ?? new JArray())
                {
                    var name = (string)ext;
                    if (!builtIn.Contains(name) && !addons.Values.Any(a => a.SupportsGltfExtension(name)))
                        return Fail("Unsupported required glTF extension " + name);
                }

                // Fetch every external buffer and image first; SharpGLTF then reads them from memory.
                var files = new Dictionary<string, ArraySegment<byte>>();
                foreach (var kind in new[] { "buffers", "images" })
                {
                    foreach (var item in doc[kind] as JArray ?? new JArray())
                    {
                        var u = (item["uri"] as JValue)?.Value as string;
                        if (u == null || u.StartsWith("data:", StringComparison.Ordinal) || files.ContainsKey(u))
                            continue;
                        using var download = await provider.Request(uri == null ? new Uri(u) : new Uri(uri, u));
                        if (!download.Success)
                        {
                            if (kind == "buffers")
                                return Fail("Buffer download failed: " + download.Error);
                            Debug.LogWarning("glTF image download failed: " + download.Error);
                        }
                        files[u] = download.Success ? download.Data : Array.Empty<byte>();
                    }
                }

                var context = G.ReadContext.Create(name => files.TryGetValue(name, out var b) ? b : throw new FileNotFoundException(name));
                context.Validation = SharpGLTF.Validation.ValidationMode.Skip;
                root = context.ReadTextSchema2(new MemoryStream(Encoding.UTF8.GetBytes(json)));

                await LoadTextures(doc["textures"] as JArray);
                materials = root.LogicalMaterials.Select(MakeMaterial).ToArray();
                meshes = root.LogicalMeshes.Select(MakeMesh).ToArray();
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Fail("glTF load failed: " + e.Message);
            }
        }

        /// <summary>Frees the meshes and materials this import built.</summary>
        public void Dispose()
        {
            // The textures made by LoadTextures are not destroyed here, whereas glTFast's Dispose
            // also frees the textures the import created.
            foreach (var m in meshes ?? Array.Empty<(UnityEngine.Mesh, UnityEngine.Material[])>()) UnityEngine.Object.Destroy(m.Item1);
            foreach (var m in (materials ?? Array.Empty<UnityEngine.Material>()).Append(defaultMaterial)) if (m != null) UnityEngine.Object.Destroy(m);
            (root, meshes, materials, defaultMaterial) = (null, null, null, null);
        }

        static bool Fail(string message)
        {
            Debug.LogError(message);
            return false;
        }

        async Task LoadTextures(JArray json)
        {
            textures = new Texture2D[root.LogicalTextures.Count];
            for (var i = 0; i < textures.Length; i++)
            {
                var texture = new Newtonsoft.Schema.Texture
                {
                    extensions = json?[i]?["extensions"] is JObject e ? new Newtonsoft.Schema.TextureExtensions(e) : null
                };
                foreach (var loader in addons.Values.OfType<ITextureImageLoader>())
                {
                    if (!loader.IsAbleToLoad(texture, out var image) || image < 0 || image >= root.LogicalImages.Count)
                        continue;
                    using var data = new NativeArray<byte>(root.LogicalImages[image].Content.Content.ToArray(), Allocator.Persistent);
                    textures[i] = (await loader.LoadImage(data.AsReadOnly(), false, false, true, CancellationToken.None)).Texture;
                    break;
                }
                // Textures no add-on takes get their plain image decoded by the engine (PNG only here).
                var plain = root.LogicalTextures[i].FallbackImage ?? root.LogicalTextures[i].PrimaryImage;
                if (textures[i] != null || plain == null)
                    continue;
                var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (ImageConversion.LoadImage(decoded, plain.Content.Content.ToArray()))
                    textures[i] = decoded;
            }
        }

        /// <summary>
        /// Only the base color factor and its texture are carried over, onto a Standard shader
        /// material. glTFast itself also maps metallic-roughness, normal, occlusion and emission,
        /// using its own shaders.
        /// </summary>
        UnityEngine.Material MakeMaterial(G.Material source)
        {
            var material = NewMaterial(source.Name ?? "Material-" + source.LogicalIndex);
            if (source.FindChannel("BaseColor") is G.MaterialChannel channel)
            {
                var c = channel.Color;
                material.color = new Color(c.X, c.Y, c.Z, c.W);
                if (channel.Texture != null && textures[channel.Texture.LogicalIndex] != null)
                    material.mainTexture = textures[channel.Texture.LogicalIndex];
            }
            return material;
        }

        static UnityEngine.Material NewMaterial(string name) => new UnityEngine.Material(Shader.Find("Standard")) { name = name };

        // One engine mesh per glTF mesh, a sub-mesh per primitive; glTF's right-handed axes become the engine's
        // left-handed ones by negating X, which also needs the triangle winding flipped.
        (UnityEngine.Mesh, UnityEngine.Material[]) MakeMesh(G.Mesh source)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int[]>();
            var used = new List<UnityEngine.Material>();
            var allNormals = true;
            foreach (var p in source.Primitives)
            {
                var pos = p.GetVertexAccessor("POSITION")?.AsVector3Array();
                if (pos == null)
                    continue;
                var nor = p.GetVertexAccessor("NORMAL")?.AsVector3Array();
                var uv = p.GetVertexAccessor("TEXCOORD_0")?.AsVector2Array();
                allNormals &= nor != null;
                var first = positions.Count;
                for (var i = 0; i < pos.Count; i++)
                {
                    positions.Add(new Vector3(-pos[i].X, pos[i].Y, pos[i].Z));
                    normals.Add(nor == null ? Vector3.zero : new Vector3(-nor[i].X, nor[i].Y, nor[i].Z));
                    // glTF's UV origin is the top left corner, the engine's the bottom left.
                    uvs.Add(uv == null ? Vector2.zero : new Vector2(uv[i].X, 1 - uv[i].Y));
                }
                triangles.Add(p.GetTriangleIndices().SelectMany(t => new[] { first + t.A, first + t.C, first + t.B }).ToArray());
                used.Add(p.Material == null ? (defaultMaterial ??= NewMaterial("Default")) : materials[p.Material.LogicalIndex]);
            }

            var mesh = new UnityEngine.Mesh { name = source.Name ?? "Mesh-" + source.LogicalIndex };
            if (positions.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = positions.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.subMeshCount = triangles.Count;
            for (var s = 0; s < triangles.Count; s++)
                mesh.SetTriangles(triangles[s], s);
            if (allNormals)
                mesh.normals = normals.ToArray();
            else
                mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return (mesh, used.ToArray());
        }

        /// <summary>Builds the main scene's nodes as children of parent. False when nothing is loaded.</summary>
        public Task<bool> InstantiateMainSceneAsync(Transform parent)
        {
            var scene = root?.DefaultScene;
            if (scene == null || parent == null)
                return Task.FromResult(false);
            var builder = new Builder(this);
            foreach (var addon in addons.Values)
                addon.Inject(builder);
            foreach (var node in scene.VisualChildren)
                builder.Build(node, parent);
            return Task.FromResult(true);
        }

        sealed class Builder : IInstantiator
        {
            readonly GltfImportBase import;

            public Builder(GltfImportBase import)
            {
                this.import = import;
            }

            public void Build(G.Node node, Transform parent)
            {
                var go = new GameObject(node.Name ?? "Node-" + node.LogicalIndex);
                var t = go.transform;
                t.SetParent(parent, false);
                var local = node.LocalTransform.GetDecomposed();
                t.localPosition = new Vector3(-local.Translation.X, local.Translation.Y, local.Translation.Z);
                t.localRotation = new Quaternion(local.Rotation.X, -local.Rotation.Y, -local.Rotation.Z, local.Rotation.W);
                t.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
                // Only the node's plain mesh is built. Skins, morph targets, cameras and lights on
                // the node are ignored, whereas glTFast creates them.
                if (node.Mesh != null)
                {
                    var (mesh, materials) = import.meshes[node.Mesh.LogicalIndex];
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterials = materials;
                }
                foreach (var child in node.VisualChildren)
                    Build(child, t);
            }
        }
    }
}

namespace GLTFast.Newtonsoft
{
    /// <summary>The importer whose schema is read with Newtonsoft.Json.</summary>
    public class GltfImport : GltfImportBase
    {
        public GltfImport(IDownloadProvider downloadProvider = null) : base(downloadProvider)
        {
        }
    }
}
