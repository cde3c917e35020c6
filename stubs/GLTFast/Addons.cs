// Replaces glTFast's add-on hooks: import add-on instances, the instantiator interface and custom texture loaders.
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace GLTFast.Addons
{
    /// <summary>An add-on attached to one import.</summary>
    public abstract class ImportAddonInstance : IDisposable
    {
        /// <summary>True when the add-on handles the named glTF extension.</summary>
        public abstract bool SupportsGltfExtension(string extensionName);

        public abstract void Inject(GltfImportBase gltfImport);

        /// <summary>Called with the instantiator each time a scene is instantiated.</summary>
        public abstract void Inject(IInstantiator instantiator);

        public abstract void Dispose();
    }
}

namespace GLTFast
{
    /// <summary>Builds an imported scene into game objects.</summary>
    public interface IInstantiator
    {
    }

    /// <summary>An add-on that decodes some textures' images itself.</summary>
    public interface ITextureImageLoader
    {
        /// <summary>True when this loader takes the texture; imageIndex names the image to decode.</summary>
        bool IsAbleToLoad(Schema.TextureBase texture, out int imageIndex);

        Task<ImageResult> LoadImage(NativeArray<byte>.ReadOnly data, bool linear, bool readable,
            bool generateMipMaps, CancellationToken cancellationToken);
    }

    /// <summary>A decoded image; owned says whether the import owns (may destroy) the texture.</summary>
    public readonly struct ImageResult
    {
        public readonly Texture2D Texture;
        public readonly bool Owned;

        public ImageResult(Texture2D texture, bool owned)
        {
            Texture = texture;
            Owned = owned;
        }
    }
}
