// Replaces the room client library (Colyseus): join a room over HTTP, then follow it over a JSON WebSocket.
//
// Wire protocol (shared with the server stand-in only):
// 1. Join: POST {http endpoint}/matchmake/joinOrCreate/{roomName}, Content-Type application/json, body = the options
//    object as JSON. The http endpoint is the ws endpoint with ws:// -> http:// (wss:// -> https://).
//    200 answers {"roomId":"…","sessionId":"…"}; a refusal answers 4xx with {"error":"…"} and JoinOrCreate throws
//    HttpRequestException (message = the error, StatusCode = the status).
// 2. Connect: WebSocket to {ws endpoint}/{roomId}?sessionId={sessionId} (both URI-escaped). Text frames, one JSON object
//    each:
//    server -> client  {"state":{…}}                    the whole room state, sent on join and after each change;
//                                                       keys are the [Type] field names of the schema classes, maps
//                                                       are JSON objects keyed by id, arrays are JSON arrays.
//    server -> client  {"type":"notice","message":…}    a room message (message may be any JSON value or absent).
//    client -> server  {"type":"attack","message":{…}}  Room.Send(type, payload).
// 3. Close: a consented Leave closes with 1000 (4000 when not consented); the server answers the close handshake.
//    The server closes with its own code (4000+ for kicks/room disposal); an abrupt drop is reported as 1006.
//    OnLeave gets the code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Colyseus.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Colyseus
{
    public class ColyseusClient
    {
        static readonly HttpClient http = new HttpClient();
        readonly string endpoint;

        public ColyseusClient(string endpoint)
        {
            this.endpoint = endpoint.TrimEnd('/');
        }

        // Asks the server for a seat in the room, then connects to it.
        public async Task<ColyseusRoom<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options) where T : Schema.Schema, new()
        {
            var httpBase = endpoint.StartsWith("wss") ? "https" + endpoint.Substring(3) : "http" + endpoint.Substring(2);
            var body = new StringContent(JsonConvert.SerializeObject(options ?? new Dictionary<string, object>()), Encoding.UTF8, "application/json");
            using var res = await http.PostAsync(httpBase + "/matchmake/joinOrCreate/" + Uri.EscapeDataString(roomName), body).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject answer = null;
            try { answer = Json.Parse(text) as JObject; } catch (JsonException) { }
            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException((string)answer?["error"] ?? $"joinOrCreate {roomName}: {(int)res.StatusCode}", null, res.StatusCode);
            var roomId = (string)answer?["roomId"];
            var sessionId = (string)answer?["sessionId"];
            if (roomId == null || sessionId == null) throw new HttpRequestException($"joinOrCreate {roomName}: bad answer");
            var socket = new ClientWebSocket();
            try
            {
                var url = $"{endpoint}/{Uri.EscapeDataString(roomId)}?sessionId={Uri.EscapeDataString(sessionId)}";
                await socket.ConnectAsync(new Uri(url), CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            return new ColyseusRoom<T>(socket);
        }
    }

    // The room's socket as the game sees it.
    public class ColyseusConnection
    {
        readonly WebSocket socket;

        internal ColyseusConnection(WebSocket socket)
        {
            this.socket = socket;
        }

        public bool IsOpen => socket.State == WebSocketState.Open;
    }

    internal static class Json
    {
        // Parses without turning date-like strings into dates.
        internal static JToken Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }
    }

    // A joined room: its state, its messages and its end. All handlers run on the main thread.
    public class ColyseusRoom<T> where T : Schema.Schema, new()
    {
        readonly ClientWebSocket socket;
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        readonly Dictionary<string, Action<JToken>> handlers = new Dictionary<string, Action<JToken>>();
        readonly TaskCompletionSource gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly Task receiving;
        Action<T, bool> stateChange;
        bool hadState, unseenState, left;
        int leaveCode;

        internal ColyseusRoom(ClientWebSocket socket)
        {
            this.socket = socket;
            Connection = new ColyseusConnection(socket);
            // Frames are read only once the main thread has run this, i.e. after the code awaiting the join has
            // had its turn to add handlers.
            FrameLoop.Post(() => gate.TrySetResult());
            receiving = Task.Run(Receive);
        }

        public T State { get; } = new T();

        public ColyseusConnection Connection { get; }

        // (state, isFirstState). A state that arrived with no listener yet is handed to the first one added.
        public event Action<T, bool> OnStateChange
        {
            add
            {
                stateChange += value;
                if (unseenState)
                {
                    unseenState = false;
                    FrameLoop.Post(() => value(State, true));
                }
            }
            remove => stateChange -= value;
        }

        // Close code.
        public event Action<int> OnLeave;

        // One handler per type; M = object gets the message as a JToken.
        public void OnMessage<M>(string type, Action<M> handler)
        {
            handlers[type] = t =>
            {
                bool none = t == null || t.Type == JTokenType.Null;
                handler(typeof(M) == typeof(object) ? (M)(object)(none ? null : t) : none ? default : t.ToObject<M>());
            };
        }

        // Sends {type, message}; does nothing once the socket is not open (a drop shows as OnLeave).
        public async Task Send(string type, object message)
        {
            if (socket.State != WebSocketState.Open) return;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, message }));
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is InvalidOperationException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                sending.Release();
            }
        }

        // Closes the socket (1000 consented, 4000 not) and waits up to 3 s for the server to answer.
        public async Task Leave(bool consented)
        {
            if (socket.State == WebSocketState.Open)
            {
                leaveCode = consented ? 1000 : 4000;
                await sending.WaitAsync().ConfigureAwait(false);
                try
                {
                    await socket.CloseOutputAsync((WebSocketCloseStatus)leaveCode, null, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is WebSocketException || ex is InvalidOperationException)
                {
                }
                finally
                {
                    sending.Release();
                }
            }
            if (await Task.WhenAny(receiving, Task.Delay(3000)).ConfigureAwait(false) != receiving) socket.Abort();
        }

        async Task Receive()
        {
            await gate.Task.ConfigureAwait(false);
            var buffer = new byte[64 * 1024];
            var data = new MemoryStream();
            int code = 1006;
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        code = (int?)r.CloseStatus ?? 1005;
                        break;
                    }
                    data.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length);
                    data.SetLength(0);
                    JObject frame;
                    try { frame = Json.Parse(text) as JObject; }
                    catch (JsonException ex) { UnityEngine.Debug.LogWarning("room: bad frame: " + ex.Message); continue; }
                    if (frame != null) FrameLoop.Post(() => Dispatch(frame));
                }
                // Answer a close the server started.
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync((WebSocketCloseStatus)(code == 1005 ? 1000 : code), null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is InvalidOperationException || ex is ObjectDisposedException || ex is OperationCanceledException)
            {
            }
            if (leaveCode != 0) code = leaveCode;
            FrameLoop.Post(() =>
            {
                if (left) return;
                left = true;
                OnLeave?.Invoke(code);
            });
        }

        // Main thread: applies a state frame or hands a message to its handler.
        void Dispatch(JObject frame)
        {
            if (frame.TryGetValue("state", out var state))
            {
                ((IWire)State).Apply(state);
                bool first = !hadState;
                hadState = true;
                if (stateChange == null) unseenState |= first;
                else stateChange(State, first);
                return;
            }
            var type = (string)frame["type"];
            if (type != null && handlers.TryGetValue(type, out var handler)) handler(frame["message"]);
        }
    }
}
