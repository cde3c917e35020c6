/*
 * Wraps one Colyseus connection to "map_room" for the play screen. It forwards state changes,
 * seven named server message types and the close code to subscribers as events. Join must finish
 * before Order or Send do anything; until Room is set they return silently. Join falls back to
 * spectating when the normal join throws. Leave marks Leaving before closing and clears Room
 * afterwards, so later sends are dropped.
 */
using Colyseus;
using KeelToOrbit.Schema;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace KeelToOrbit
{
    // 플레이 화면의 Colyseus 방 연결.
    public class RoomLink
    {
        // 서버 상태 변화.
        public event Action<MapState> Changed;
        // 서버 메시지 (notice·combat·kill·travel·fleetLost·report·flyerBattle).
        public event Action<string, JToken> Message;
        // 방 연결이 끊겼다 (종료 코드).
        public event Action<int> Left;

        public bool Spectator { get; private set; }
        public bool Leaving { get; private set; }
        public ColyseusRoom<MapState> Room { get; private set; }

        // 서버 주소(http/https)에서 ws/wss 주소를 만든다.
        static string Endpoint => Api.Server.StartsWith("https")
            ? "wss" + Api.Server.Substring(5)
            : "ws" + Api.Server.Substring(4);

        // 참가가 안 되면 관전으로 다시 붙는다.
        public async Task Join(string galaxyRoomId)
        {
            var client = new ColyseusClient(Endpoint);
            var options = new Dictionary<string, object>
            {
                ["galaxyRoomId"] = galaxyRoomId,
                ["token"] = Api.Token,
                ["lang"] = Api.Lang,
            };
            try
            {
                Room = await client.JoinOrCreate<MapState>("map_room", options);
            }
            catch (Exception)
            {
                // If this spectate retry also throws, the exception leaves Join with Room unset
                // and Spectator false.
                options["spectate"] = true;
                Room = await client.JoinOrCreate<MapState>("map_room", options);
                Spectator = true;
            }
            Room.OnStateChange += (state, _) => Changed?.Invoke(state);
            Room.OnLeave += code => Left?.Invoke(code);
            foreach (var type in new[]
                     { "notice", "combat", "kill", "travel", "fleetLost", "report", "flyerBattle" })
            {
                // Each handler captures its own loop variable, so the forwarded name matches the
                // registered type. A null payload reaches listeners as a null token.
                Room.OnMessage<object>(type, m =>
                {
                    Message?.Invoke(type, m == null ? null : JToken.FromObject(m));
                });
            }
            // Pong replies are consumed here and never reach Message.
            Room.OnMessage<object>("pong", _ => { });
        }

        // action 메시지. 끊겼으면 아무 일도 없다.
        public void Order(string type, string fleetId, object payload = null)
        {
            if (Room == null) return;
            var obj = payload == null ? new JObject() : JObject.FromObject(payload);
            // This overwrites any fleetId already in the payload. For example, payload {x:1} with
            // "f1" is sent as {x:1, fleetId:"f1"}.
            obj["fleetId"] = fleetId;
            Room.Send(type, obj.ToObject<Dictionary<string, object>>());
        }

        public void Send(string type, object payload)
        {
            if (Room == null) return;
            // The payload must serialize to a JSON object so it can become a dictionary.
            Room.Send(type, JObject.FromObject(payload)
                .ToObject<Dictionary<string, object>>());
        }

        // 화면을 나갈 때.
        public async Task Leave()
        {
            Leaving = true;
            if (Room == null) return;
            try
            {
                // A failure here is only logged, and Room is still cleared below.
                await Room.Leave(true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.Message);
            }
            Room = null;
        }
    }
}
