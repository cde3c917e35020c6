// Stands in for the Unity engine's UnityEngine.Networking (UnityWebRequest) over one shared HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        Action<AsyncOperation> handlers;

        public bool isDone { get; private set; }

        /// <summary>Raised on the main thread; a handler added after completion runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else handlers += value; }
            remove => handlers -= value;
        }

        internal void Complete()
        {
            isDone = true;
            var h = handlers;
            handlers = null;
            h?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient http = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30),
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        volatile bool aborted;
        long received, expected = -1;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => operation?.isDone ?? false;

        public float downloadProgress =>
            isDone ? 1f : expected > 0 ? Math.Min(1f, (float)Interlocked.Read(ref received) / expected) : 0f;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string url) => new(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Starts the request; its completed event fires on the main thread (FrameLoop).</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            operation = new UnityWebRequestAsyncOperation(this);
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task.Run(Run);
            return operation;
        }

        async Task Run()
        {
            Result r;
            long code = 0;
            string err = null;
            bool writing = false;
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var (name, value) in headers)
                {
                    if (!msg.Headers.TryAddWithoutValidation(name, value) && msg.Content != null)
                    {
                        msg.Content.Headers.Remove(name);
                        msg.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                }
                using var res = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                code = (long)res.StatusCode;
                expected = res.Content.Headers.ContentLength ?? -1;
                using var body = await res.Content.ReadAsStreamAsync(cancel.Token);
                var buffer = new byte[81920];
                writing = true;
                downloadHandler?.Begin();
                writing = false;
                int n;
                while ((n = await body.ReadAsync(buffer, cancel.Token)) > 0)
                {
                    writing = true;
                    downloadHandler?.Write(buffer, n);
                    writing = false;
                    Interlocked.Add(ref received, n);
                }
                r = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) err = $"HTTP/1.1 {code} {res.ReasonPhrase}";
            }
            catch (Exception e) when (writing)
            {
                r = Result.DataProcessingError;
                err = e.Message;
            }
            catch (Exception e)
            {
                r = Result.ConnectionError;
                err = aborted ? "Request aborted" : cancel.IsCancellationRequested ? "Request timeout"
                    : (e.InnerException ?? e).Message;
            }
            try { downloadHandler?.End(r is Result.Success or Result.ProtocolError); }
            catch (Exception e) when (r is Result.Success or Result.ProtocolError)
            {
                r = Result.DataProcessingError;
                err = e.Message;
            }
            catch (Exception) { }
            // Results appear on the main thread, together with isDone, as the engine reports them.
            FrameLoop.Post(() =>
            {
                result = r;
                responseCode = r == Result.ConnectionError ? 0 : code;
                error = err;
                operation.Complete();
            });
        }

        public void Abort()
        {
            aborted = true;
            cancel?.Cancel();
        }

        /// <summary>
        /// Only aborts a request that is still running and leaves the handlers as they are, unlike
        /// Unity, whose Dispose by default also disposes the attached download and upload handlers.
        /// </summary>
        public void Dispose()
        {
            if (operation != null && !operation.isDone) Abort();
        }
    }

    public abstract class DownloadHandler
    {
        public virtual string text => null;

        // Called from the request's worker: before the body, for each chunk, and after (ok = a body arrived).
        internal virtual void Begin() { }
        internal abstract void Write(byte[] buffer, int count);
        internal virtual void End(bool ok) { }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream body = new();

        public byte[] data { get { lock (body) return body.ToArray(); } }
        public override string text => new UTF8Encoding(false).GetString(data).TrimStart('\uFEFF');

        internal override void Write(byte[] buffer, int count)
        {
            lock (body) body.Write(buffer, 0, count);
        }
    }

    /// <summary>Streams the body straight into a file.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;

        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path) => this.path = path;

        internal override void Begin()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        internal override void Write(byte[] buffer, int count) => file.Write(buffer, 0, count);

        internal override void End(bool ok)
        {
            file?.Dispose();
            file = null;
            if (!ok && removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }
    }

    public abstract class UploadHandler
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }
}
