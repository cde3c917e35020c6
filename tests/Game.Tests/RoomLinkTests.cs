using System.Collections.Generic;
using System.Linq;
using Colyseus.Schema;
using KeelToOrbit.Schema;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>The live room (RoomLink over the room client) against the server stand-in's map_room.</summary>
    public class RoomLinkTests
    {
        /// <summary>A guest logged in through the App and settled on its base; gives the player id.</summary>
        static string OnBase()
        {
            var id = AtBase().Id;
            Assert.NotNull(Api.Token);
            return id;
        }

        /// <summary>
        /// Gathers a MapSchema's keys through its ForEach callback, so the room's node count can be
        /// compared with the server's list.
        /// </summary>
        static List<string> Keys<T>(MapSchema<T> m)
        {
            var keys = new List<string>();
            m.ForEach((k, _) => keys.Add(k));
            return keys;
        }

        [Fact]
        public void JoinFillsStateOrderMovesFleetLeaveIsNoDrop()
        {
            var me = OnBase();
            string fleetId, home = Session.RoomId;
            int nodes;
            lock (World.Lock)
            {
                fleetId = World.Players[me].Fleets[0].Id;
                nodes = World.Rooms[home].Nodes.Count;
            }
            // The handlers are attached before Join, so a Changed raised by the first state is
            // still counted.
            var link = new RoomLink();
            MapState seen = null;
            var changes = 0;
            var drops = new List<int>();
            link.Changed += s => { seen = s; changes++; };
            link.Left += drops.Add;
            Await(link.Join(home));
            Assert.False(link.Spectator);
            Assert.True(Until(() => changes > 0), "Changed not raised");
            // The handler receives the room's own state object, so later reads of seen follow live
            // updates.
            Assert.Same(link.Room.State, seen);
            Assert.Equal(home, seen.galaxyRoomId);
            Assert.True(seen.players.TryGetValue(me, out var p) && p.connected, "own player missing or offline");
            Assert.True(seen.fleets.TryGetValue(fleetId, out var f), "own fleet missing");
            Assert.Equal(me, f.ownerId);
            Assert.Equal(nodes, Keys(seen.nodes).Count);
            Assert.True(nodes > 0);

            // The order: the next states carry the target, then the fleet sails toward it.
            float x0 = f.x, y0 = f.y;
            // Aims 300 units right unless that reaches worldW, then 300 left; for example, x0 =
            // 2200 with worldW 2400 gives 2500, which is too far, so tx = 1900.
            float tx = x0 + (x0 + 300 < seen.worldW ? 300 : -300);
            link.Order("move", fleetId, new { x = tx, y = y0 });
            Assert.True(Until(() => seen.fleets.TryGetValue(fleetId, out var g) && g.tx == tx && g.ty == y0), "target not in state");
            // Motion of more than 20 units counts as sailing, and it is checked after the target
            // has appeared in the state.
            Assert.True(Until(() => seen.fleets.TryGetValue(fleetId, out var g) && System.Math.Abs(g.x - x0) > 20), "fleet did not move");
            seen.fleets.TryGetValue(fleetId, out f);
            // The fleet must now be closer to tx than it was at the start.
            Assert.True(System.Math.Abs(tx - f.x) < System.Math.Abs(tx - x0), "moved away from the target");
            Assert.Equal("moving", f.state);

            // Leaving: the link is marked Leaving first, no drop code reaches Left, orders go nowhere.
            var leave = link.Leave();
            Assert.True(link.Leaving);
            Await(leave);
            Assert.Null(link.Room);
            FrameLoop.RunFor(300);
            // A close code of 1000 is a normal close, and any other code reaching Left would count
            // as a drop.
            Assert.DoesNotContain(drops, c => c != 1000);
            // This order is sent with Room null, and the server afterwards counts no client in the
            // room.
            link.Order("move", fleetId, new { x = x0, y = y0 });
            lock (World.Lock) Assert.Empty(World.Clients.Where(kv => kv.Key == home && kv.Value > 0));
        }

        [Fact]
        public void JoinWithoutTokenComesBackAsSpectator()
        {
            var me = OnBase();
            string fleetId, home = Session.RoomId;
            lock (World.Lock) fleetId = World.Players[me].Fleets[0].Id;
            // Without a token, the join comes back as a spectator.
            Api.Token = null;
            var link = new RoomLink();
            var notices = new List<JToken>();
            link.Message += (type, m) => { if (type == "notice") notices.Add(m); };
            Await(link.Join(home));
            Assert.True(link.Spectator);
            Assert.True(Until(() => link.Room.State.fleets.TryGetValue(fleetId, out _)), "spectator sees no state");

            // A spectator's order is refused with a notice and changes nothing.
            link.Order("move", fleetId, new { x = 10, y = 10 });
            Assert.True(Until(() => notices.Count > 0), "no notice for a spectator's order");
            link.Room.State.fleets.TryGetValue(fleetId, out var f);
            // The refused order never set the target to 10.
            Assert.NotEqual(10f, f.tx);
            Await(link.Leave());
        }

        [Fact]
        public void RoomScreenListsOwnShipAndBuildsEntities()
        {
            var me = OnBase();
            string fleetId, home = Session.RoomId;
            lock (World.Lock) fleetId = World.Players[me].Fleets[0].Id;
            // ShowRoom joins the room itself, with no RoomLink made by the test.
            App.I.ShowRoom(home);
            Assert.True(Until(() => App.I.Root.Q(fleetId) != null), "own ship not listed");
            Assert.True(App.I.Room3D.gameObject.activeSelf);
            Assert.False(App.I.Scene3D.gameObject.activeSelf);
            var ents = App.I.Room3D.Entities;
            Assert.True(Until(() => ents.ContainsKey(fleetId)), "own ship not on the scene");
            Assert.Equal("fleet", ents[fleetId].Kind);
            Assert.Contains(ents.Values, e => e.Kind == "node");
            lock (World.Lock) Assert.True(World.Clients.GetValueOrDefault(home) > 0, "room not live on the server");
            Assert.False(Shows("views3d.room.joinFailed"));
            Assert.False(Shows("views3d.room.order.spectator"));
            // The top bar's base button leaves the room.
            Click("common.nav.base");
            // The client count falls to zero once the link has left.
            Assert.True(Until(() => { lock (World.Lock) return World.Clients.GetValueOrDefault(home) == 0; }), "room still joined");
        }
    }
}
