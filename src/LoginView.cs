/*
 * Builds the login screen as a UI Toolkit tree: a nick field with live checks, a faction dropdown
 * with its description, a language switcher and, depending on server config and platform, a guest
 * button and Apple and Google sign-in buttons. The static Auto and Notice are read and then set to
 * null inside Build, so a value set before the screen is built takes effect once. Every login path
 * passes the trimmed nick and the faction id picked by dropdown index to Session, then calls
 * App.I.ShowBase. An ApiException puts a localized message in the shared error label and
 * re-enables the button that was pressed. Link buttons follow, plus a server address field in
 * development builds outside WebGL.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Ekran logowania: nick, frakcja, język, wejście gościa oraz logowanie przez Apple i Google.
    public class LoginView
    {
        /// <summary>
        /// Only parts[1] of a Split on ':' becomes the nick, so "guest:Ala" fills in "Ala", while
        /// "guest:a:b" fills in just "a".
        /// </summary>
        public static string Auto;  // "guest:<nick>" albo "<provider>:<nick>": logowanie zaraz po zbudowaniu widoku
        public static string Notice;  // ogłoszenie pokazywane raz na ekranie logowania

        // Kształt nicku sprawdzany na żywo; pusty napis, gdy nick jest poprawny.
        private static string NickProblem(string raw)
        {
            // Whitespace is trimmed and inner runs collapse to one space before any check, so "
            // Al   a " is judged as "Al a" (length 4); the first failing check wins, in the order
            // empty, shorter than 3, charset.
            string n = Regex.Replace((raw ?? "").Trim(), @"\s+", " ");
            if (n.Length == 0) return Tr.T("game.login.nick.required");
            if (n.Length < 3) return Tr.T("game.login.nick.tooShort", ("min", 3));
            // Only the message comes from this collapsed form; the login calls send
            // nick.value.Trim(), which keeps inner runs of spaces.
            if (!NickChars.IsMatch(n)) return Tr.T("game.login.nick.charset");
            return "";
        }

        /// <summary>
        /// Dropdown index maps into this array, and each entry is both part of the translation keys
        /// and the faction id given to Session, so reordering changes what gets sent.
        /// </summary>
        private static readonly string[] Factions = { "gornik", "odkrywca", "dowodca" };
        private static readonly Regex NickChars = new Regex(@"^[\p{L}\p{N} ._-]+$");

        public VisualElement Build()
        {
            var root = new VisualElement();
            root.AddToClassList("kto-center");
            var card = new VisualElement();
            card.AddToClassList("kto-card");
            root.Add(card);

            card.Add(new Label("Keel to Orbit") { name = "title" });
            if (Notice != null) { card.Add(Text(Notice, "notice")); Notice = null; }
            card.Add(Text(Tr.T("game.login.intro")));
            card.Add(Text(Tr.T("game.login.hint"), "hint"));

            // Max length comes from config "nick.max" and falls back to 16 when config or the key
            // is missing.
            var nick = new TextField
            {
                maxLength = (int?)Session.Config?["nick"]?["max"] ?? 16,
            };
            nick.textEdition.placeholder = Tr.T("game.login.name");
            card.Add(nick);
            // Kształt nicku na żywo, zanim konto w ogóle założymy.
            var nickMsg = Text("", "nick-msg");
            // An empty field clears the message instead of showing "required", so a fresh screen
            // starts without an error.
            nick.RegisterValueChangedCallback(e =>
                nickMsg.text = string.IsNullOrEmpty(e.newValue) ? "" : NickProblem(e.newValue));
            card.Add(nickMsg);

            var descs = new System.Collections.Generic.List<string>();
            foreach (var f in Factions) descs.Add(Tr.T("game.login.faction." + f));
            var faction = new DropdownField(descs, 0);
            var factionDesc = Text("", "hint");
            // Called once right away so the description matches default index 0 before the user
            // changes anything.
            void upDesc() => factionDesc.text = Tr.T("game.faction." + Factions[faction.index] + ".desc");
            faction.RegisterValueChangedCallback(_ => upDesc());
            upDesc();
            card.Add(faction);
            card.Add(factionDesc);

            // Język interfejsu; zmiana przebudowuje ekran logowania.
            var lang = new DropdownField(new System.Collections.Generic.List<string>(Tr.LangNames),
                System.Array.IndexOf(Tr.Langs, Api.Lang));
            // The new language code is looked up by the dropdown index in Tr.Langs, and ShowLogin
            // is handed to SetLang as its callback.
            lang.RegisterValueChangedCallback(async _ => await App.I.SetLang(Tr.Langs[lang.index], App.I.ShowLogin));
            card.Add(lang);

            var error = Text("", "error");

            // Wejście gościa, jeśli serwer na nie pozwala.
            if ((bool?)Session.Config?["allowGuest"] == true)
            {
                // Declared null first so the local function can refer to the button it is wired to
                // before that button exists.
                Button guest = null;
                async System.Threading.Tasks.Task GoGuest()
                {
                    guest.SetEnabled(false); error.text = "";
                    try { await Session.LoginGuest(nick.value.Trim(), Factions[faction.index]); App.I.ShowBase(); }
                    catch (ApiException ex) { error.text = Tr.T("game.login.failed", ("error", ex.Message)); guest.SetEnabled(true); }
                }
                guest = new Button(() => _ = GoGuest()) { text = Tr.T("game.login.guest") };
                guest.AddToClassList("primary");
                card.Add(guest);
                card.Add(Text(Tr.T("game.login.guestHint"), "hint"));
                if (Auto != null && Auto.StartsWith("guest", System.StringComparison.Ordinal))
                {
                    var parts = Auto.Split(':');
                    Auto = null;
                    if (parts.Length > 1) nick.value = parts[1];
                    // The guest login is deferred 300 ms on root's scheduler instead of running
                    // inside Build; Auto is already null, so a rebuild does not repeat it.
                    root.schedule.Execute(() => _ = GoGuest()).StartingIn(300);
                }
            }

            // Logowanie przez Apple i Google, tam gdzie platforma to obsługuje.
            if (AppAuth.Supported)
            {
                Button google = null, apple = null;
                async System.Threading.Tasks.Task Go(string provider, Button b)
                {
                    // The error label also serves as status, showing a browser hint during the
                    // external sign-in until it is replaced by an error or the view switches.
                    b.SetEnabled(false); error.text = Tr.T("unity.login.browser");
                    try
                    {
                        string token = await AppAuth.SignIn(provider);
                        await Session.LoginWith(provider, token, nick.value.Trim(), Factions[faction.index]);
                        App.I.ShowBase();
                    }
                    catch (ApiException ex) { error.text = Tr.T("game.login.failed", ("error", ex.Message)); b.SetEnabled(true); }
                }
                google = new Button(() => _ = Go("google", google)) { text = Tr.T("unity.login.google") };
                apple = new Button(() => _ = Go("apple", apple)) { text = Tr.T("unity.login.apple") };
                card.Add(google);
                card.Add(apple);
                // Any Auto still set here, but a guest one (guests not allowed), is a provider login.
                // Every prefix other than "apple" falls back to Google.
                if (Auto != null && !Auto.StartsWith("guest", System.StringComparison.Ordinal))
                {
                    var parts = Auto.Split(':');
                    Auto = null;
                    if (parts.Length > 1) nick.value = parts[1];
                    // For example, "apple:Ola" signs in with Apple as Ola, while "google:Ola" or
                    // any other prefix goes to Google.
                    root.schedule.Execute(() => _ = Go(parts[0] == "apple" ? "apple" : "google",
                                          parts[0] == "apple" ? apple : google)).StartingIn(300);
                }
            }

            card.Add(error);
            // A missing key gives a null string, and the button is added only for a non-empty
            // value.
            var discordUrl = (string)Session.Config?["discordUrl"];
            if (!string.IsNullOrEmpty(discordUrl))
            {
                var discord = new Button(() => Application.OpenURL(discordUrl)) { text = Tr.T("game.login.discord") };
                discord.AddToClassList("link");
                card.Add(discord);
            }
            // Server and language are read when the button is clicked, so the link follows the
            // current Api.Server and Api.Lang.
            var rules = new Button(() => Application.OpenURL(Api.Server + "/rules.html?lang=" + Api.Lang))
                { text = Tr.T("game.rules.gate") };
            rules.AddToClassList("link");
            card.Add(rules);
            var privacy = new Button(() => Application.OpenURL("https://game.example/privacy/"))
                { text = Tr.T("game.login.privacy") };
            privacy.AddToClassList("link");
            card.Add(privacy);

            // Adres serwera dewelopera, tylko w buildzie z Development Build (Debug.isDebugBuild) i poza WebGL;
            // zmiana przeładowuje grę.
            if (Debug.isDebugBuild && Application.platform != RuntimePlatform.WebGLPlayer)
            {
                var server = new TextField(Tr.T("unity.server")) { value = Api.Server };
                server.RegisterCallback<FocusOutEvent>(_ =>
                {
                    // Surrounding whitespace and trailing slashes are ignored when comparing, so
                    // leaving the field unchanged does not restart the game; SetServer still gets
                    // the raw text.
                    if (server.value.Trim().TrimEnd('/') == Api.Server) return;
                    App.I.SetServer(server.value);
                    App.I.Restart();
                });
                server.AddToClassList("dev");
                card.Add(server);
            }
            return root;
        }

        /// <summary>
        /// Every label gets the "text" class, plus an optional second class.
        /// </summary>
        private static Label Text(string text, string cls = null)
        {
            var l = new Label(text);
            l.AddToClassList("text");
            if (cls != null) l.AddToClassList(cls);
            return l;
        }
    }
}
