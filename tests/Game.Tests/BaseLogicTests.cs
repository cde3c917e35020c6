/*
 * Drives the base screen and several of its geometry and UI builders under xUnit. The two scene
 * tests start a fresh guest at the base through the shared harness and step the frame loop until
 * the state they check appears. The mesh and action tests call the builders directly, without a
 * scene. Each assertion checks a property that follows from the output itself, such as where
 * triangle centroids fall, whether winding agrees with normals, or which children a disabled
 * action holds.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>The base's rules that had a fault: exterior camera, deck mesh, disabled actions.</summary>
    public class BaseLogicTests
    {
        /// <summary>
        /// Builds on AtBase, which waits for the top bar and an active 3D scene, then also waits
        /// until the 3D scene has a child with the name shown; the base check alone does not look
        /// for it.
        /// </summary>
        static void ToBase()
        {
            AtBase();
            Assert.True(Until(() => App.I.Scene3D.transform.Find("Stacja") != null), "no station");
        }

        [Fact]
        public void ExteriorCameraStartsAtExteriorView()
        {
            ToBase();
            App.I.Scene3D.SetExterior(true);
            // Five frames let the switch to the exterior view take effect before the camera is
            // read.
            for (int i = 0; i < 5; i++) FrameLoop.Step();
            var orbit = App.I.Scene3D.GetComponentInChildren<CameraOrbit>();
            var v = Exterior.View;
            Assert.True(App.I.Scene3D.IsExterior);
            Assert.Equal(v.yaw, orbit.Yaw, 2);
            Assert.Equal(v.pitch, orbit.Pitch, 2);
            Assert.True(Vector3.Distance(orbit.Target, v.target) < 0.01f, orbit.Target.ToString());
            // The target is checked to within 0.01 and both angles to two decimals, so the camera
            // must sit at dist from the target, compared to one decimal place.
            Assert.Equal(v.dist, Vector3.Distance(orbit.transform.position, orbit.Target), 1);
            // Looking at the target from the configured angles.
            Assert.True(Vector3.Dot(orbit.transform.forward, (v.target - orbit.transform.position).normalized) > 0.999f);
        }

        [Fact]
        public void DeckLeavesTheBasinOpenAndStaysOnDeck()
        {
            // With 128 segments the index buffer must hold 128 * 6 = 768 entries, that is 256
            // triangles, two per segment.
            var m = Station.Deck(128);
            var v = m.vertices;
            var t = m.triangles;
            Assert.Equal(128 * 6, t.Length);
            Assert.All(v, p => Assert.True(new Vector2(p.x, p.z).magnitude <= Station.DeckR + 0.01f, p.ToString()));
            for (int i = 0; i < t.Length; i += 3)
            {
                // The average of the three corners; a triangle whose centroid falls inside the
                // basin circle, measured in the x-z plane, would cover the opening.
                var c = (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3;
                Assert.True(Vector2.Distance(new Vector2(c.x, c.z), Station.Basin) > Station.BasinR, $"triangle {i / 3} in basin");
            }
        }

        [Fact]
        public void TorusFacesOutward()
        {
            var m = Shapes.Torus(13.25f, 0.3f, 6, 48, Mathf.PI * 1.15f);
            var (v, n, t) = (m.vertices, m.normals, m.triangles);
            for (int i = 0; i < t.Length; i += 3)
            {
                // The cross product of two edges points along the face normal set by the winding
                // order; a positive dot product with the summed vertex normals means winding and
                // normals agree on the outward side.
                var face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                Assert.True(Vector3.Dot(face, n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0, $"triangle {i / 3} faces inward");
            }
        }

        [Fact]
        public void DisabledActShowsItsReason()
        {
            var off = Ui.Act("Go", () => Task.CompletedTask, new JObject { ["ok"] = false, ["reason"] = "Too poor" });
            // With "ok" false the button is disabled and the reason appears as a label text.
            Assert.False(off.Q<Button>().enabledSelf);
            Assert.Contains(off.Query<Label>().ToList(), l => l.text == "Too poor");
            var on = Ui.Act("Go", () => Task.CompletedTask, new JObject { ["ok"] = true, ["reason"] = "unused" });
            Assert.True(on.Q<Button>().enabledSelf);
            // When the action is allowed the button is its only child, so the reason text
            // ("unused") is never added.
            Assert.Single(on.Children());
        }

        [Fact]
        public void FlyerBuildDisabledWithoutParts()
        {
            ToBase();
            // Shards are set to zero under World.Lock so the change does not race the server's own
            // work; the build button should then be disabled.
            lock (World.Lock) World.Players[Session.PlayerId].Flyer.Shards = 0;
            FlyerWindow.Open();
            Assert.True(Until(() => Shows("game.flyer.build.go")), "no build button");
            var build = (Button)Find("game.flyer.build.go");
            Assert.False(build.enabledSelf);
            // Clicking the disabled button must do nothing: one frame later no shipyard text is on
            // screen.
            UiInput.Click(build);
            FrameLoop.Step();
            Assert.False(Shows("common.nav.shipyard"));
        }
    }
}
