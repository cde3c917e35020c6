using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GameServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeelToOrbit.Tests
{
    /// <summary>The game as the player runs it: the server stand-in in process, App on the frame loop.</summary>
    public static class Harness
    {
        static WebApplication server;
        public static string Url { get; private set; }
        public static World World { get; private set; }
        static readonly HttpClient http = new HttpClient();

        /// <summary>Starts the server once, cleans the scene and the prefs, installs the loop.</summary>
        public static void Reset()
        {
            if (server == null)
            {
                server = ServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
                Task.Run(() => server.StartAsync()).Wait();
                Url = server.Urls.First();
                World = server.Services.GetRequiredService<World>();
            }
            FrameLoop.Install();
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t != null && t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            // Lets the last test's requests in flight land on the old objects.
            FrameLoop.RunFor(300);
            var prefs = Path.Combine(Path.GetTempPath(), "kto-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(prefs);
            Environment.SetEnvironmentVariable("UNITY_PREFS_DIR", prefs);
            Application.platform = RuntimePlatform.LinuxPlayer;
            Api.Server = Url;
            Api.Token = null;
            Api.Lang = "en";
            Session.PlayerId = null;
            Social.State = null;
            Social.ForceReload();
        }

        /// <summary>A guest made on the server; its token stored as the game keeps it.</summary>
        public static string Guest(string name = null)
        {
            name ??= "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var body = new StringContent(new JObject { ["guest"] = true, ["name"] = name, ["faction"] = "gornik" }.ToString(), Encoding.UTF8, "application/json");
            var res = JObject.Parse(http.PostAsync(Url + "/api/session", body).Result.Content.ReadAsStringAsync().Result);
            PlayerPrefs.SetString("kto.token@" + Url, (string)res["token"]);
            PlayerPrefs.SetString("kto.server", Url);
            return (string)res["playerId"];
        }

        /// <summary>Creates the App object as the player does and runs frames until the screen settles.</summary>
        public static App Start(string server = null)
        {
            PlayerPrefs.SetString("kto.server", server ?? Url);
            var go = new GameObject("App");
            go.AddComponent<UIDocument>();
            go.AddComponent<App>();
            return App.I;
        }

        public static bool Until(Func<bool> done, int ms = 15000) => FrameLoop.RunUntil(done, ms);

        /// <summary>Runs frames until the task ends, then gives its result.</summary>
        public static T Await<T>(Task<T> task)
        {
            Assert.True(Until(() => task.IsCompleted), "task did not finish");
            return task.GetAwaiter().GetResult();
        }

        public static void Await(Task task)
        {
            Assert.True(Until(() => task.IsCompleted), "task did not finish");
            task.GetAwaiter().GetResult();
        }

        /// <summary>Every element under the root, in tree order.</summary>
        public static IEnumerable<VisualElement> All(VisualElement root = null)
        {
            root ??= App.I.Root;
            yield return root;
            foreach (var c in root.Children())
                foreach (var e in All(c)) yield return e;
        }

        public static string TextOf(VisualElement e) => e is TextElement t ? t.text : null;

        /// <summary>The first element whose text holds the given text.</summary>
        public static VisualElement Find(string text) =>
            All().FirstOrDefault(e => TextOf(e) is string t && t.Contains(text));

        public static bool Shows(string text) => Find(text) != null;

        /// <summary>Waits for the text, then clicks it as the engine delivers a click.</summary>
        public static void Click(string text)
        {
            Assert.True(Until(() => Shows(text)), "not on screen: " + text);
            UiInput.Click(Find(text));
            FrameLoop.Step();
        }

        /// <summary>A left click where the camera shows the world point, delivered through the input system.</summary>
        public static void ClickWorld(Camera cam, Vector3 world)
        {
            var p = cam.WorldToScreenPoint(world);
            UnityEngine.InputSystem.Mouse.current.SetPosition(new Vector2(p.x, p.y));
            FrameLoop.Step();
            UnityEngine.InputSystem.Mouse.current.SetButton(0, true);
            FrameLoop.Step();
            UnityEngine.InputSystem.Mouse.current.SetButton(0, false);
            FrameLoop.Step();
        }

        /// <summary>A new guest at the base screen; before changes its server player first.</summary>
        public static GameServer.Player AtBase(Action<GameServer.Player> before = null)
        {
            Reset();
            var id = Guest();
            GameServer.Player p;
            lock (World.Lock) { p = World.Players[id]; before?.Invoke(p); }
            Start();
            Assert.True(Until(() => Session.PlayerId == id && App.I.Scene3D.gameObject.activeSelf
                && App.I.Root.Q(className: "kto-topbar") != null), "no base");
            return p;
        }

        /// <summary>Seats an officer of the player's as captain of each ship, in order, as the crew tab saves it; call under World.Lock.</summary>
        public static void Captains(GameServer.Player p)
        {
            var s = GameServer.ApiWindows.X(World, p);
            foreach (var (f, o) in p.Fleets.Zip(new[] { "hale", "brandt", "quill" }))
            {
                s.Officers[o] = new GameServer.Sheet.Officer { Owned = true, Stars = 1 };
                s.Crews[f.Id] = new[] { new List<string> { o }, new List<string>() };
            }
        }

        /// <summary>The topmost window.</summary>
        public static VisualElement Top() => App.I.Root.Query<VisualElement>(className: "kto-shade").ToList().LastOrDefault();

        /// <summary>A server call with the current token, awaited on the frame loop.</summary>
        public static JObject Get(string path) => Await(Api.Get(path));
        public static JObject Post(string path, object body = null) => Await(Api.Post(path, body));
    }
}
