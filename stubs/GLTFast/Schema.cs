// Replaces glTFast's schema classes for textures (GLTFast.Schema, GLTFast.Newtonsoft.Schema).
using Newtonsoft.Json.Linq;

namespace GLTFast.Schema
{
    /// <summary>A glTF texture as seen by texture loaders.</summary>
    public abstract class TextureBase
    {
    }
}

namespace GLTFast.Newtonsoft.Schema
{
    /// <summary>A glTF texture read with Newtonsoft.Json.</summary>
    public class Texture : GLTFast.Schema.TextureBase
    {
        public TextureExtensions extensions;
    }

    /// <summary>A texture's "extensions" object; each extension is read on demand into the caller's type.</summary>
    public class TextureExtensions
    {
        readonly JObject json;

        public TextureExtensions(JObject json)
        {
            this.json = json;
        }

        public bool TryGetValue<T>(string name, out T value)
        {
            if (json[name] is JObject ext)
            {
                value = ext.ToObject<T>();
                return true;
            }
            value = default;
            return false;
        }
    }
}
