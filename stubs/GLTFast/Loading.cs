// Replaces glTFast's loading layer (GLTFast.Loading): download provider interfaces and the default HTTP provider.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GLTFast.Loading
{
    /// <summary>Fetches the files a glTF refers to.</summary>
    public interface IDownloadProvider
    {
        Task<IDownload> Request(Uri url);
        Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable);
    }

    /// <summary>The outcome of one fetch.</summary>
    public interface IDownload : IDisposable
    {
        bool Success { get; }
        string Error { get; }
        byte[] Data { get; }
        string Text { get; }
        bool? IsBinary { get; }
    }

    /// <summary>The outcome of a texture fetch.</summary>
    public interface ITextureDownload : IDownload
    {
    }

    /// <summary>Fetches over HTTP(S).</summary>
    public class DefaultDownloadProvider : IDownloadProvider
    {
        static readonly HttpClient http = new HttpClient();

        public async Task<IDownload> Request(Uri url) => await Fetch(url);

        /// <summary>
        /// The nonReadable argument is ignored and the result holds only bytes, unlike glTFast,
        /// whose texture download also gives a decoded Texture2D.
        /// </summary>
        public async Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable) => await Fetch(url);

        static async Task<Download> Fetch(Uri url)
        {
            try
            {
                using var response = await http.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return new Download(null, $"HTTP {(int)response.StatusCode} {url}");
                return new Download(await response.Content.ReadAsByteArrayAsync(), null);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                return new Download(null, e.Message + " " + url);
            }
        }

        sealed class Download : ITextureDownload
        {
            public Download(byte[] data, string error)
            {
                Data = data;
                Error = error;
            }

            public bool Success => Error == null;
            public string Error { get; }
            public byte[] Data { get; }
            public string Text => Data == null ? null : System.Text.Encoding.UTF8.GetString(Data);
            // A binary glTF (GLB) starts with the magic "glTF".
            public bool? IsBinary => Data == null ? null : Data.Length >= 4 && BitConverter.ToUInt32(Data, 0) == 0x46546C67;
            /// <summary>
            /// Nothing is released here, unlike glTFast, whose download disposes its
            /// UnityWebRequest.
            /// </summary>
            public void Dispose() { }
        }
    }
}
