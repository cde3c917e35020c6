/*
 * Boots the game client and switches between its screens. Awake creates four hidden 3D scene
 * objects and copies command-line options into static fields of the views; Start then runs Boot,
 * which picks a language, loads translations and config, runs the updater, and resumes the session
 * or shows login. Each Show call clears the UI root, leaves only the requested scene active,
 * builds the screen's view and reattaches the updater and chat. An ApiException while loading
 * translations or config shows an offline card whose retry button runs Boot again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Start gry: serwer, język, konfiguracja, aktualizacja, sesja; potem ekrany
    /// i ich sceny 3D (aktywna tylko scena bieżącego ekranu).
    /// </summary>
    public class App : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys under which the chosen server and language are saved between runs.
        /// </summary>
        const string KeyServer = "kto.server", KeyLang = "kto.lang";

        /// <summary>
        /// Set in Awake; null before then.
        /// </summary>
        public static App I { get; private set; }
        /// <summary>Powrót gry na pierwszy plan.</summary>
        public static event Action Resumed;

        public VisualElement Root { get; private set; }
        public BaseScene Scene3D { get; private set; }
        public GalaxyScene Galaxy3D { get; private set; }
        public RoomScene Room3D { get; private set; }
        RefitScene refit;
        /// <summary>
        /// The action that redraws the last base, galaxy or room screen; login and refit pass no
        /// action, so they leave it unchanged.
        /// </summary>
        Action shown;
        /// <summary>
        /// Report number taken from -report, used once by the first Boot that reaches the base.
        /// </summary>
        static int reportAtStart;

        void Awake()
        {
            I = this;
            Root = GetComponent<UIDocument>().rootVisualElement;
            // Empty space lets the pointer through to the camera controls.
            Root.pickingMode = PickingMode.Ignore;
            Scene3D = Scene<BaseScene>("Baza");
            Galaxy3D = Scene<GalaxyScene>("Galaktyka");
            Room3D = Scene<RoomScene>("Pokój");
            // RoomFx sits on the room scene's own object, where RoomScene.Fx finds it with
            // GetComponent.
            Room3D.gameObject.AddComponent<RoomFx>();
            refit = Scene<RefitScene>("Przebudowa");
            Gfx.ApplyShadows();
            // Runs in Awake, before Start calls Boot, so the server and start options are set
            // before the first request.
            ReadArgs();
        }

        static T Scene<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            // The object is still active here, so Unity runs the component's Awake at once, before
            // the object is hidden below.
            var scene = go.AddComponent<T>();
            go.SetActive(false);
            return scene;
        }

        void Start() => _ = Boot();

        void Update() => Gfx.Tick();

        void OnApplicationFocus(bool focus)
        {
            if (focus) Resumed?.Invoke();
        }

        async Task Boot()
        {
            Root.Clear();
            Api.Lang = PlayerPrefs.GetString(KeyLang, "");
            // The saved language wins; an empty or unsupported value falls back to the system
            // language.
            if (!Tr.Langs.Contains(Api.Lang)) Api.Lang = Tr.SystemLang();
            try
            {
                await Tr.Load(Api.Lang);
                // If either step throws ApiException, boot stops on the offline card.
                await Session.LoadConfig();
            }
            catch (ApiException)
            {
                Offline();
                return;
            }
            Updater.Start(Root);
            // When AtLaunch returns true, boot ends here, before the session is resumed.
            if (await Updater.AtLaunch(Root)) return;
            Updater.Attach(Root);
            // No resumable session means the login screen, and the base is not built.
            if (!await Session.Resume()) { ShowLogin(); return; }
            ShowBase();
            // A report notification opens that report over the base.
            if (reportAtStart > 0) ReportsWindow.OpenNth(reportAtStart);
            // Cleared so a later Boot from Restart or retry does not open the same report again.
            reportAtStart = 0;
        }

        void Offline()
        {
            Root.Clear();
            var screen = new VisualElement();
            screen.AddToClassList("kto-center");
            var card = new VisualElement();
            card.AddToClassList("kto-card");
            card.Add(new Label(Tr.T("unity.offline", ("server", Api.Server))));
            // Retry reruns the whole boot, including language and config loading.
            card.Add(new Button(() => _ = Boot()) { text = Tr.T("unity.retry") });
            screen.Add(card);
            Root.Add(screen);
        }

        /// <summary>
        /// No again action and no scene: every 3D scene goes inactive and shown still points at the
        /// earlier screen.
        /// </summary>
        public void ShowLogin() => Show(null, null, () => new LoginView().Build());
        public void ShowBase() => Show(ShowBase, Scene3D, () => new BaseView().Build());
        public void ShowGalaxy() => Show(ShowGalaxy, Galaxy3D, () => new GalaxyView().Build());
        /// <summary>
        /// The closure captures the room id, so reshowing returns to the same room.
        /// </summary>
        public void ShowRoom(string galaxyRoomId) =>
            Show(() => ShowRoom(galaxyRoomId), Room3D, () => new RoomView(galaxyRoomId).Build());

        public void ShowRefit(string fleetId)
        {
            // Taken before Show, so refit can go back to the screen it was opened from; with
            // nothing shown yet it goes back to the base.
            var back = shown ?? ShowBase;
            Show(null, refit, () => new RefitView(fleetId, back).Build(refit));
        }

        void Show(Action again, Component scene, Func<VisualElement> build)
        {
            Root.Clear();
            // Every scene except the requested one is deactivated; a null scene, as for login,
            // deactivates them all.
            foreach (var s in new Component[] { Scene3D, Galaxy3D, Room3D, refit })
                if (s != scene) s.gameObject.SetActive(false);
            scene?.gameObject.SetActive(true);
            if (again != null) shown = again;
            Root.Add(build());
            // Root.Clear above removed everything under the root, so the updater and chat are
            // attached again after the new view.
            Updater.Attach(Root);
            ChatWindow.Reattach(Root);
        }

        public async Task SetLang(string lang, Action then)
        {
            Api.Lang = lang;
            await Tr.Load(lang);
            // The language is saved only after Tr.Load completes, so a failed load leaves the
            // stored preference unchanged.
            PlayerPrefs.SetString(KeyLang, lang);
            PlayerPrefs.Save();
            then?.Invoke();
        }

        public void SetServer(string url)
        {
            // Surrounding spaces and trailing slashes are removed, so request paths such as
            // /api/base can be appended directly.
            Api.Server = url.Trim().TrimEnd('/');
            PlayerPrefs.SetString(KeyServer, Api.Server);
            PlayerPrefs.Save();
        }

        public void Restart() => _ = Boot();

        /// <summary>Pole tekstowe ma fokus.</summary>
        public bool Typing() => Root?.panel?.focusController?.focusedElement is TextField;

        /// <summary>Klawisz wciśnięty w tej klatce, gdy nikt nie pisze.</summary>
        public static bool ShortcutDown(char key) =>
            Enum.TryParse<Key>(key.ToString(), true, out var k) && Keyboard.current != null
            && Keyboard.current[k].wasPressedThisFrame && !(I != null && I.Typing());

        /// <summary>Opcje startu z wiersza poleceń: -nazwa wartość albo sama -nazwa.</summary>
        static void ReadArgs()
        {
            var a = Environment.GetCommandLineArgs();
            // The value is the argument after the option, or null when the option is absent or is
            // the last argument.
            string Arg(string n) { int i = Array.IndexOf(a, n); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
            bool Flag(string n) => a.Contains(n);
            // A comma-separated list read with the invariant culture, so "-camera 1,2.5,3" gives
            // 1, 2.5 and 3 whatever the system locale.
            float[] Nums(string n) => Arg(n)?.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

            // A server on the command line overrides the saved one; when both are empty,
            // Api.Server keeps its current value.
            var server = Arg("-server") ?? PlayerPrefs.GetString(KeyServer, "");
            if (server != "") Api.Server = server.Trim().TrimEnd('/');
            LoginView.Auto = Arg("-login");
            BaseView.ExteriorAtStart = Flag("-exterior");
            RoomView.FxTest = Flag("-fxtest");
            RoomView.FxBoss = Flag("-fxboss");
            RoomView.CloseUp = Flag("-closeup");
            RoomView.Overview = Flag("-overview");
            // Used only when exactly three numbers are given.
            if (Nums("-camera") is { Length: 3 } c) RoomView.CameraAt = new Vector3(c[0], c[1], c[2]);
            // The value is part of the same argument; Substring(7) drops the seven-character
            // "-quick:" prefix.
            RoomView.QuickAtStart = a.FirstOrDefault(x => x.StartsWith("-quick:"))?.Substring(7);
            RoomView.SelectAtStart = Arg("-select");
            GalaxyView.SelectAtStart = Arg("-galaxySelect");
            GalaxyView.FindAtStart = Arg("-find");
            GalaxyView.PickAtStart = Flag("-pick");
            if (Nums("-relocate") is { Length: 2 } r) GalaxyView.RelocateAtStart = new Vector2(r[0], r[1]);
            ShopWindow.Auto = Arg("-buy");
            // A missing or non-numeric value gives 0, which opens no report.
            reportAtStart = int.TryParse(Arg("-report"), out var n) ? n : 0;
            // Five numbers: the first two and the next two form two vectors, and the fifth is
            // passed on as a single value.
            if (Nums("-keynav") is { Length: 5 } k) KeyNav.Fake(new Vector2(k[0], k[1]), new Vector2(k[2], k[3]), k[4]);
        }
    }
}
