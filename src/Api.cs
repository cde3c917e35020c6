/*
 * Wraps every call to the game server: Get, Post and Delete all go through Send, which adds the
 * language to both the query and an X-Lang header, attaches the bearer Token when one is set, and
 * always returns a JObject. Server, Lang and Token are shared static state that callers set
 * beforehand. Failures surface as ApiException, with status 0 when the server could not be reached
 * at all.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace KeelToOrbit
{
    public class ApiException : Exception
    {
        public readonly long Status;
        public ApiException(long status, string message) : base(message) => Status = status;
    }

    /// <summary>
    /// Jedna bramka do serwera.
    /// Odpowiedzi nie zaokrąglamy ani nie domyślamy - serwer jest źródłem prawdy.
    /// </summary>
    public static class Api
    {
        public static string Server = "https://play.example";
        public static string Lang = "pl";
        public static string Token;

        /// <summary>Adres zasobu trzymanego na serwerze (ikona, grafika).</summary>
        public static string Asset(string path) => Server + path;

        public static Task<JObject> Get(string path) => Send("GET", path, null);
        /// <summary>
        /// Post with no body still sends an empty JSON object with a JSON Content-Type, while Get
        /// and Delete send no body.
        /// </summary>
        public static Task<JObject> Post(string path, object body = null) => Send("POST", path, body ?? new { });
        public static Task<JObject> Delete(string path) => Send("DELETE", path, null);

        static async Task<JObject> Send(string method, string path, object body)
        {
            // Język leci w adresie i w nagłówku X-Lang.
            var url = Server + path + (path.Contains("?") ? "&" : "?") + "lang=" + Lang;
            var req = new UnityWebRequest(url, method)
            {
                downloadHandler = new DownloadHandlerBuffer()
            };
            try
            {
                if (body != null)
                {
                    req.uploadHandler =
                        new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                req.SetRequestHeader("X-Lang", Lang);
                if (!string.IsNullOrEmpty(Token))
                    req.SetRequestHeader("Authorization", "Bearer " + Token);

                // Only connection errors count as offline here; HTTP error statuses fall through
                // so the server's own error text can be read from the body.
                await Done(req.SendWebRequest());
                if (req.result == UnityWebRequest.Result.ConnectionError)
                    throw new ApiException(0, Tr.T("unity.offline", ("server", Server)));

                JObject json = null;
                try
                {
                    var text = req.downloadHandler.text;
                    // An empty body becomes an empty object, and a top-level array or scalar is
                    // wrapped under "list", so callers always receive a JObject.
                    var parsed = string.IsNullOrEmpty(text) ? new JObject() : JToken.Parse(text);
                    json = parsed as JObject;
                    if (parsed is not JObject) { json = new JObject { ["list"] = parsed }; }
                }
                catch (JsonException) { /* odpowiedź spoza JSON-a - zostaje pusta */ }

                // A body that failed to parse leaves json null, which throws even on status 200;
                // the server's "error" field wins over the generic translated message.
                if (req.responseCode >= 400 || json == null)
                    throw new ApiException(req.responseCode, (string)json?["error"] ?? Tr.T("common.server.unavailable", ("status", req.responseCode)));

                return json;
            }
            finally { req.Dispose(); }
        }

        /// <summary>
        /// Turns Unity's completed callback into an awaitable Task; only completion matters, not
        /// the result.
        /// </summary>
        static Task Done(UnityWebRequestAsyncOperation op)
        {
            var done = new TaskCompletionSource<bool>();
            op.completed += _ => done.TrySetResult(true);
            return done.Task;
        }

        /// <summary>Goły tekst z serwera, np. modele 3D.</summary>
        public static async Task<string> GetText(string path)
        {
            using var req = UnityWebRequest.Get(Asset(path));
            await Done(req.SendWebRequest());
            if (req.result == UnityWebRequest.Result.ConnectionError)
                throw new ApiException(0, Tr.T("unity.offline", ("server", Server)));
            // Unlike Send, any non-success result throws here, and the message comes from the path
            // and Unity's error text rather than the body.
            if (req.result != UnityWebRequest.Result.Success)
                throw new ApiException(req.responseCode, path + ": " + req.error);
            return req.downloadHandler.text;
        }
    }
}
