/*
 * Checks the galaxy's client-side functions on hand-built room data: GalaxyFind.Search for name
 * and coordinate queries, and GalaxyRegions for grouping rooms into regions with hulls. Rooms
 * builds GalaxyScene.Room objects with ids r0, r1 and so on, in argument order. Names reduces a
 * search result to the found names in order. Each test then compares ordered name lists together
 * with Total and Nearest.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace KeelToOrbit.Tests
{
    /// <summary>The galaxy's client-side rules: room search and region hulls.</summary>
    public class GalaxyLogicTests
    {
        /// <summary>
        /// Ids follow the argument index, so the first room is r0.
        /// </summary>
        static List<GalaxyScene.Room> Rooms(params (string name, float x, float y)[] rs) =>
            rs.Select((r, i) => new GalaxyScene.Room { Id = "r" + i, Data = new JObject { ["name"] = r.name, ["x"] = r.x, ["y"] = r.y } }).ToList();

        static string[] Names((List<GalaxyScene.Room> Found, int Total, bool Nearest) r) =>
            r.Found.Select(x => (string)x.Data["name"]).ToArray();

        [Fact]
        public void SearchEmptyQueryOrNoRoomsFindsNothing()
        {
            var rooms = Rooms(("Alpha", 0, 0));
            foreach (var q in new[] { "", "   ", null })
                Assert.Equal((0, false), (GalaxyFind.Search(rooms, q).Total, GalaxyFind.Search(rooms, q).Nearest));
            Assert.Empty(GalaxyFind.Search(rooms, "").Found);
            // A coordinate query with no rooms finds nothing rather than failing.
            Assert.Empty(GalaxyFind.Search(new List<GalaxyScene.Room>(), "3 4").Found);
        }

        [Fact]
        public void SearchFoldsAccentsAndLettersBothWays()
        {
            var rooms = Rooms(("Łódź Gate", 0, 0), ("Straße", 0, 0), ("Ærø", 0, 0), ("Éclat", 0, 0));
            // Folding maps Ł to l and drops the accents, so both plain lowercase letters and the
            // uppercase originals match.
            Assert.Equal(new[] { "Łódź Gate" }, Names(GalaxyFind.Search(rooms, "lodz")));
            Assert.Equal(new[] { "Łódź Gate" }, Names(GalaxyFind.Search(rooms, "ŁÓDŹ")));
            // ß matches ss and Æ matches ae, so folding can change a name's length rather than
            // swapping one letter for one.
            Assert.Equal(new[] { "Straße" }, Names(GalaxyFind.Search(rooms, "STRASSE")));
            Assert.Equal(new[] { "Ærø" }, Names(GalaxyFind.Search(rooms, "aero")));
            Assert.Equal(new[] { "Éclat" }, Names(GalaxyFind.Search(rooms, "eclat")));
        }

        [Fact]
        public void SearchOrdersByMatchStartThenLengthThenNumbers()
        {
            var rooms = Rooms(("Port Alpha", 0, 0), ("Alphabetical", 0, 0), ("Alpha 10", 0, 0), ("Alpha 2a", 0, 0), ("Beta", 0, 0));
            var r = GalaxyFind.Search(rooms, "alpha");
            // Names that start with the query come before one where it appears later; among those,
            // shorter names come first and digits compare by value, so "Alpha 2a" precedes "Alpha
            // 10" (same length, 2 < 10) and both precede "Alphabetical".
            Assert.Equal(new[] { "Alpha 2a", "Alpha 10", "Alphabetical", "Port Alpha" }, Names(r));
            // Beta does not contain the query, so Total is 4.
            Assert.Equal((4, false), (r.Total, r.Nearest));
        }

        [Fact]
        public void SearchCutsAtTenButCountsAll()
        {
            var rooms = Rooms(Enumerable.Range(1, 12).Select(i => ("Node " + i, 0f, 0f)).ToArray());
            var r = GalaxyFind.Search(rooms, "node");
            // Found stops at ten while Total counts all twelve; Node 1 leads because digits
            // compare by value.
            Assert.Equal(10, r.Found.Count);
            Assert.Equal(12, r.Total);
            Assert.Equal("Node 1", Names(r)[0]);
        }

        [Fact]
        public void SearchCoordinatesGoToNearestRoom()
        {
            var rooms = Rooms(("Home", 0, 0), ("Near", 3, 4), ("Far", -5000, -3200));
            // A pair with no room at it still finds the nearest room: (1, 1) lies √2 from Home and
            // √13 from Near.
            Assert.Equal(new[] { "Home" }, Names(GalaxyFind.Search(rooms, "1 1")));
            // Comma, colon, semicolon, slash, x in either case and extra spaces all separate a
            // pair, and each sets Nearest.
            foreach (var q in new[] { "3,4", "3:4", "3;4", "3/4", "3x4", "3X4", " 3   4 ", "3 , 4" })
            {
                var r = GalaxyFind.Search(rooms, q);
                Assert.True(r.Nearest, q);
                Assert.Equal((1, "Near"), (r.Total, Names(r).Single()));
            }
            // Negative values parse: (-4000, -3000) lies about 1020 from Far at (-5000, -3200) and
            // 5000 from Home.
            Assert.Equal(new[] { "Far" }, Names(GalaxyFind.Search(rooms, "-4000, -3000")));
        }

        [Fact]
        public void SearchNonPairsFallToNames()
        {
            var rooms = Rooms(("Sector 12", 12, 12), ("Home", 3, 4));
            // "Sector 12" holds one number, not a pair, so it matches by name with Nearest false.
            var r = GalaxyFind.Search(rooms, "Sector 12");
            Assert.Equal((false, "Sector 12"), (r.Nearest, Names(r).Single()));
            // A decimal, three numbers and an eight-digit value are not read as pairs, and as
            // names they match nothing.
            foreach (var q in new[] { "3.5 4", "3 4 5", "12345678 1" })
                Assert.Empty(GalaxyFind.Search(rooms, q).Found);
        }

        /// <summary>
        /// Sys builds the raw room JSON that GalaxyRegions reads; Reg builds its region object,
        /// leaving faction or name null when omitted.
        /// </summary>
        static JObject Sys(float x, float y, JObject region) => new JObject { ["x"] = x, ["y"] = y, ["region"] = region };
        static JObject Reg(string kind, string faction = null, string name = null) =>
            new JObject { ["kind"] = kind, ["faction"] = faction, ["name"] = name };

        [Fact]
        public void RegionsOnePerKeyWithHullAroundItsRooms()
        {
            // Room 4 is neutral and room 7 has no region; neither may form a region, while room 8
            // joins gornik even though it is listed last.
            var rooms = new List<JObject>
            {
                Sys(0, 0, Reg("faction", "gornik", "Gornik")), Sys(10000, 0, Reg("faction", "gornik", "Gornik")),
                Sys(0, 10000, Reg("faction", "gornik", "Gornik")), Sys(50000, 50000, Reg("enclave", name: "Vale")),
                Sys(1, 1, Reg("neutral")), Sys(52000, 50000, Reg("enclave", name: "Vale")),
                Sys(-30000, 0, Reg("enclave", name: "Other")), new JObject { ["x"] = 5, ["y"] = 5 },
                Sys(5000, 3000, Reg("faction", "gornik", "Gornik")),
            };
            var regions = GalaxyRegions.Build(rooms, GalaxyRegions.ColorKeys(rooms)).ToList();
            // One region per key, "faction:" plus the faction or "enclave:" plus the name, in the
            // order each key first appears.
            Assert.Equal(new[] { "faction:gornik", "enclave:Vale", "enclave:Other" }, regions.Select(r => r.Key));
            Assert.Equal(new[] { 0, 1, 2, 8 }, regions[0].Rooms);
            Assert.Equal(new[] { 3, 5 }, regions[1].Rooms);
            Assert.Equal(new[] { 6 }, regions[2].Rooms);
            foreach (var g in regions)
            {
                var h = g.Hull;
                Assert.True(h.Count >= 3, g.Key);
                foreach (var i in g.Rooms)
                {
                    var p = new Vector2((float)rooms[i]["x"], (float)rooms[i]["y"]);
                    // Inside a counter-clockwise hull: left of every edge, by about the padding.
                    float inside = Enumerable.Range(0, h.Count).Min(k =>
                    {
                        var a = h[k]; var e = h[(k + 1) % h.Count] - a;
                        return (e.x * (p.y - a.y) - e.y * (p.x - a.x)) / e.magnitude;
                    });
                    // Every room, even the lone room of Other, must lie more than 1400 units
                    // inside, so the hull is padded around its rooms.
                    Assert.True(inside > 1400, $"{g.Key} room {i}: {inside}");
                }
            }
        }
    }
}
