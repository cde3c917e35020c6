using System.Collections.Generic;
using KeelToOrbit.Schema;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class RoomSceneTests
    {
        /// <summary>The App's room scene, woken as the room screen wakes it, for the player "me".</summary>
        static RoomScene Scene()
        {
            Reset();
            Start();
            Assert.True(Until(() => App.I.Root.childCount > 0), "app did not boot");
            App.I.Root.Clear();   // the scene alone: no screen over it to take the pointer
            var s = App.I.Room3D;
            s.gameObject.SetActive(true);
            s.MyPlayerId = "me";
            return s;
        }

        /// <summary>A room with an own fleet, an enemy fleet (unless left out), a wood node and a boss.</summary>
        static MapState Room(bool enemy = true)
        {
            var st = new MapState { worldW = 2400, worldH = 1600, era = 1 };
            st.fleets.Add("own", new Fleet { id = "own", ownerId = "me", x = 1000, y = 800 });
            if (enemy) st.fleets.Add("foe", new Fleet { id = "foe", ownerId = "p2", x = 1400, y = 650 });
            st.nodes.Add("wood1", new ResourceNode { id = "wood1", kind = "wood", x = 800, y = 950, amount = 500 });
            st.bosses.Add("boss1", new Boss { id = "boss1", x = 1250, y = 1000, level = 3, hp = 900, maxHp = 1000 });
            return st;
        }

        [Fact]
        public void RoomStateBecomesEntitiesThatAnswerClicks()
        {
            var s = Scene();
            var st = Room();
            s.Sync(st);
            for (int i = 0; i < 5; i++) FrameLoop.Step();   // the camera settles over the room

            Assert.Equal(4, s.Entities.Count);
            foreach (var (id, kind, x, y) in new[] { ("own", "fleet", 1000f, 800f), ("foe", "fleet", 1400f, 650f),
                ("wood1", "node", 800f, 950f), ("boss1", "boss", 1250f, 1000f) })
            {
                var e = s.Entities[id];
                Assert.Equal(kind, e.Kind);
                Assert.True(Vector3.Distance(s.World(x, y), e.T.position) < 0.01f, id + " stands at " + e.T.position);
            }
            Assert.Equal("wood", s.Entities["wood1"].Resource);
            Assert.Equal(3, s.Entities["boss1"].Badge);

            var hits = new List<RoomScene.Entity>();
            var sea = new List<Vector2>();
            s.EntityClicked += hits.Add;
            s.SeaClicked += sea.Add;
            ClickWorld(s.Map.GetComponent<Camera>(), s.Entities["foe"].T.position);
            Assert.Single(hits);
            Assert.Equal("foe", hits[0].Id);
            Assert.Empty(sea);

            // Open sea, well away from every entity: the map point comes back.
            ClickWorld(s.Map.GetComponent<Camera>(), s.World(600, 1200));
            Assert.Single(hits);
            Assert.Single(sea);
            Assert.InRange(sea[0].x, 598, 602);
            Assert.InRange(sea[0].y, 1198, 1202);
        }

        [Fact]
        public void EntityTakenForDeathOutlivesSyncUntilDyingDropsIt()
        {
            var s = Scene();
            s.Sync(Room());
            FrameLoop.Step();
            var foe = s.TakeForDeath("foe");
            Assert.NotNull(foe);
            Assert.Null(s.TakeForDeath("nobody"));
            Assert.False(s.Entities.ContainsKey("foe"));

            // The server still lists it: not drawn again. Then it leaves the state: not removed.
            s.Sync(Room());
            s.Sync(Room(enemy: false));
            FrameLoop.Step();
            Assert.False(s.Entities.ContainsKey("foe"));
            Assert.True(foe.T != null, "corpse removed while dying");
            Assert.Equal(3, s.Entities.Count);

            // The death animation is over: the next sync clears the corpse.
            s.Dying.Remove("foe");
            s.Sync(Room(enemy: false));
            FrameLoop.Step();
            Assert.True(foe.T == null, "corpse stays after Dying let go");
            Assert.Equal(3, s.Entities.Count);
        }
    }
}
