/*
 * Builds the profile window from a JSON profile fetched from the server, then rebuilds it on every
 * change. Open draws the window once with no profile, which gives an offline view with the session
 * name and the options. It then loads the profile and draws it again. Each action either flips a
 * local flag and calls Render, or goes through Post, which calls the API, stores a notice or an
 * error and reloads through Load. Render clears the body and rebuilds it in full. Only profile,
 * error, notice, the two confirmation flags and factionPick carry from one pass to the next, along
 * with the text typed into the nick and delete-confirm fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// The profile window: identity (editable nick with cooldown), statistics, PvP record,
    /// collections, faction, avatar, options, account linking and deletion.
    /// </summary>
    public class AccountWindow
    {
        /// <summary>
        /// Show does not await the profile request, so Open returns while the request is still
        /// running.
        /// </summary>
        public static void Open() => new AccountWindow().Show();

        /// <summary>
        /// The scroll view returned by Window.Open; every Render clears it and fills it again.
        /// </summary>
        private ScrollView body;
        /// <summary>
        /// Both fields are created anew on each Render. Before clearing, Render reads the old
        /// instances so the text the player typed survives the rebuild.
        /// </summary>
        private TextField confirm, nick;
        /// <summary>
        /// Shown at the top of the window; they stay across renders until an action clears or
        /// replaces them.
        /// </summary>
        private string error, notice;
        /// <summary>
        /// asking switches the delete row to a yes/no prompt; askingFaction means the faction
        /// button was pressed once and the next press sends the change.
        /// </summary>
        private bool asking, askingFaction;
        /// <summary>
        /// Index of the chosen faction option, kept across renders and clamped when the dropdown is
        /// rebuilt.
        /// </summary>
        private int factionPick;
        /// <summary>
        /// Null until the first load succeeds; a failed reload leaves the previous profile in
        /// place.
        /// </summary>
        private JObject profile;

        private void Show()
        {
            // Render runs before Load so the window has content while the request is out.
            body = Window.Open("game.profile.title".T());
            Render();
            Load();
        }

        private async Task Load()
        {
            try
            {
                profile = await Api.Get("/api/profile");
                Session.SetProfile(profile);
            }
            catch (ApiException e)
            {
                // ??= keeps an error already set by Post, so a failed action's message is not
                // replaced by a failed reload.
                error ??= e.Message;
            }
            // Runs after both success and failure, so the window always reflects the latest state.
            Render();
        }

        /// <summary>Post, surface the outcome and reload - every profile action shares it.</summary>
        private async Task Post(string path, object payload, Func<JObject, string> ok)
        {
            // Clears both before the call so that a message from an earlier action does not
            // linger.
            error = notice = null;
            try
            {
                // The callback turns the server reply into the success notice; it may also act on
                // the reply first, as the tutorial restart does.
                notice = ok(await Api.Post(path, payload));
            }
            catch (ApiException e)
            {
                error = e.Message;
            }
            // Reloads after failures too, so the window shows the server state. Load's ??= keeps
            // the error set above.
            await Load();
        }

        /// <summary>Attach Google or Apple to the running guest, then reload the profile.</summary>
        private async Task Link(string provider)
        {
            // The browser hint is rendered before sign-in is awaited, since the player may spend a
            // long time in the browser.
            notice = "unity.login.browser".T();
            error = null;
            Render();
            try
            {
                string token = await AppAuth.SignIn(provider);
                await Session.LinkWith(provider, token);
                notice = "unity.link.done".T();
                // Load renders the window itself; the Render after the try block draws it once
                // more.
                await Load();
            }
            catch (ApiException e)
            {
                // Only ApiException is caught here; any other exception from sign-in or linking
                // leaves Link.
                notice = null;
                error = e.Message;
            }
            Render();
        }

        private void Render()
        {
            // The confirm text defaults to an empty string. The nick text stays null, so on the
            // first pass Identity falls back to the profile name.
            var typedConfirm = confirm?.value ?? "";
            var typedNick = nick?.value;
            body.Clear();
            if (notice != null) body.Add(Ui.Text(notice, "notice"));
            if (error != null) body.Add(Ui.Text(error, "error"));
            // Null when there is no profile or it has no account object; the checks below treat
            // that as neither guest nor linked.
            var account = profile?["account"];

            if (profile is not null)
            {
                Identity(typedNick);
                Stats();
                Pvp(profile["pvp"] as JObject);
                Collection(profile["collection"] as JObject);
                Faction();
                Avatars();
            }
            else
            {
                // Offline profile: the player knows who they are, the rest waits.
                body.Add(Ui.Text(Session.Name, "section"));
            }

            // Options: per-device and instant, no server round trip.
            body.Add(Ui.Text("game.profile.options".T(), "section"));
            // Array.IndexOf gives -1 when Api.Lang is not in Tr.Langs, and Math.Max turns that
            // into the first entry. The dropdown index later picks from Tr.Langs, so the two lists
            // are used in step.
            var lang = new DropdownField("common.lang.label".T(), Tr.LangNames.ToList(),
                Math.Max(0, Array.IndexOf(Tr.Langs, Api.Lang)));
            lang.AddToClassList("field");
            // After the language switch, the base view is rebuilt and a new profile window is
            // opened, so every text is translated again.
            lang.RegisterValueChangedCallback(async _ => await App.I.SetLang(
                Tr.Langs[lang.index],
                () => { App.I.ShowBase(); Open(); }));
            body.Add(Ui.Row("progress", lang));
            body.Add(Toggle("common.anim", () => Gfx.Anim, v => Gfx.Anim = v));
            body.Add(Toggle("common.shadows", () => Gfx.Shadows, v => Gfx.Shadows = v));
            body.Add(Ui.Text("unity.gfx.hint".T(), "why"));
            body.Add(Ui.Row("progress",
                Ui.Text("game.profile.tutorial".T(), "why"),
                Ui.Act("game.profile.tutorial.restart".T(), () => Post(
                    "/api/tutorial/restart", new { }, r =>
                    {
                        // The tutorial object from the reply is handed to GuideCard before the
                        // notice text is returned.
                        GuideCard.Restart(r["tutorial"] as JObject);
                        return "game.profile.tutorial.started".T();
                    })),
                Ui.Act("common.nav.rules".T(),
                    () => { Application.OpenURL($"{Api.Server}/rules.html?lang={Api.Lang}"); return Task.CompletedTask; })));
            body.Add(Ui.Act("game.header.logout".T(), async () =>
            {
                // Logout is awaited before the login view replaces this window.
                await Session.Logout();
                App.I.ShowLogin();
            }));
            var utc = Ui.Text(Utc(), "utc");
            // Refreshes the label every 15 seconds. Since the text shows only minutes, the
            // displayed time can lag by up to 15 seconds.
            utc.schedule.Execute(() =>
            {
                utc.text = Utc();
            }).Every(15000);
            body.Add(utc);

            // A guest can link a provider to the running session - the session, character
            // and level all stay. Native providers sign in the system browser instead of a
            // web redirect.
            if ((bool?)account?["guest"] == true && AppAuth.Supported)
            {
                body.Add(Ui.Text("unity.link.title".T(), "section"));
                body.Add(Ui.Text("unity.link.hint".T(), "why"));
                var actions = Ui.Row("progress");
                actions.Add(Ui.Act("unity.link.google".T(), () => Link("google")));
                actions.Add(Ui.Act("unity.link.apple".T(), () => Link("apple")));
                body.Add(actions);
            }
            else if ((bool?)account?["google"] == true || (bool?)account?["apple"] == true)
                body.Add(Ui.Text((bool?)account["apple"] == true ? "unity.link.apple.on".T() : "unity.link.google.on".T(), "sub"));

            body.Add(Ui.Text("game.profile.delete.title".T(), "section"));
            body.Add(Ui.Text("game.profile.delete.hint".T(), "why"));
            confirm = new TextField { maxLength = 32, value = typedConfirm };
            confirm.textEdition.placeholder = "game.profile.delete.placeholder".T();
            confirm.AddToClassList("field");
            // The first press only switches to the yes/no prompt and sends no request; the typed
            // text stays in the field.
            if (!asking)
                body.Add(Ui.Row("form", confirm, Ui.Act("game.profile.delete.button".T(), () =>
                {
                    asking = true;
                    error = null;
                    Render();
                    return Task.CompletedTask;
                }, null, "danger")));
            else
            {
                // In confirmation mode the field stays editable, and Yes sends whatever it holds
                // at that moment.
                body.Add(Ui.Row("form", confirm));
                body.Add(Ui.Row("progress",
                    Ui.Text("game.profile.delete.confirm".T(), "notice"),
                    Ui.Act("common.yes".T(), Delete, null, "danger"),
                    Ui.Act("common.no".T(), () => { asking = false; Render(); return Task.CompletedTask; })));
            }
        }

        /// <summary>Who you are: avatar, the server-normalised name with its cooldown,
        /// allegiance, VIP, alliance and the account's age - one clean block.</summary>
        private void Identity(string typedNick)
        {
            // When no avatar is set, "kapitan" is used for both the icon path and the translation
            // key.
            var avatar = (string)profile["avatar"] ?? "kapitan";
            body.Add(Ui.Row("p-id", Ui.Icon("awatary/" + avatar, 72), Ui.Text(
                $"{(string)profile["name"]} · {("game.profile.avatar." + avatar).T()}", "section")));

            // Milliseconds until the nick may change. A missing availableAt makes the subtraction
            // null, and ?? turns it into 0. A past time gives a negative value that is clamped to
            // 0. For example, availableAt = now + 7,200,000 gives a 7,200,000 ms wait and a
            // disabled field.
            var nickWait = Math.Max(0L, (long?)profile["nick"]?["availableAt"] - Ui.Now ?? 0);
            nick = new TextField("game.profile.nick".T())
            {
                maxLength = (int?)profile["nick"]?["max"] ?? 16,
                value = typedNick ?? (string)profile["name"],
            };
            nick.AddToClassList("field");
            nick.SetEnabled(nickWait <= 0);
            // During the cooldown the action gets an {ok:false} object as well as the field being
            // disabled.
            var save = Ui.Act("game.profile.nick.save".T(),
                () => Post("/api/profile/nick", new { nick = nick.value.Trim() },
                           r => "game.profile.nick.saved".T(("name", (string)r["name"] ?? nick.value.Trim()))),
                nickWait > 0 ? JObject.FromObject(new { ok = false }) : null);
            body.Add(Ui.Row("form", nick, save));
            // Return saves.
            nick.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                // The Button is looked up inside the save element. If it is missing or disabled,
                // as during the cooldown, Enter does nothing.
                if (save.Q<Button>() is not { enabledInHierarchy: true } button) return;
                // Submitting to the button runs the same handler as a press. The using statement
                // returns the pooled event afterwards.
                using var submit = NavigationSubmitEvent.GetPooled();
                submit.target = button;
                button.SendEvent(submit);
            }, TrickleDown.TrickleDown);
            body.Add(Ui.Text("game.profile.nick.hint".T(), "why"));
            // Server rule from days, never a hard-coded week.
            var days = Math.Round(((double?)profile["nick"]?["cooldownMs"] ?? 0) / 8.64e7);
            // During a wait this shows the time left; otherwise it shows the cooldown length in
            // general.
            body.Add(Ui.Text(nickWait > 0
                ? NickWait(nickWait)
                : Tr.Plural(days, "game.profile.nick.cooldown"), "why"));

            var facts = new VisualElement();
            facts.AddToClassList("ship-stats");
            // Prefers the server's factionName and falls back to a translation key built from the
            // faction id.
            facts.Add(Fact("game.profile.faction", (string)profile["factionName"]
                                                   ?? ("game.faction." + (string)profile["faction"] + ".name").T()));
            // A missing level converts to null, and null > 0 is false, so the VIP row is skipped.
            if (profile["vip"] is JObject vip && (int?)vip["level"] > 0)
                facts.Add(Fact("game.profile.vip", "shop.vip.badge".T(("n", Tr.Num((double)vip["level"])))));
            if ((bool?)profile["founder"] == true)
                facts.Add(Fact("game.profile.founder", "⚓ " + "game.founder.title".T()));
            facts.Add(Fact("game.profile.alliance", profile["alliance"] is JObject a
                ? $"[{(string)a["tag"]}] {(string)a["name"]}" : "game.profile.alliance.none".T()));
            // createdAt is in Unix milliseconds and is shown as a local short date in Tr.Culture;
            // a dash is shown when it is absent.
            facts.Add(Fact("game.profile.created",
                (long?)profile["createdAt"] is { } created
                    ? DateTimeOffset.FromUnixTimeMilliseconds(created).ToLocalTime().ToString("d", Tr.Culture)
                    : "—"));
            body.Add(facts);
        }

        /// <summary>Cooldown remainder in the largest clean unit: hours, then days.</summary>
        private static string NickWait(long ms)
        {
            // Rounds up. 5,400,000 ms gives 2 hours, and exactly 24 h still shows as 24 hours. One
            // millisecond more gives 25 hours, which switches to days: ceil(86,400,001 / 8.64e7) =
            // 2 days.
            var hours = Math.Ceiling(ms / 3.6e6);
            return hours <= 24
                ? Tr.Plural(hours, "game.profile.nick.waitHours")
                : Tr.Plural(Math.Ceiling(ms / 8.64e7), "game.profile.nick.waitDays");
        }

        private static VisualElement Fact(string key, string value) =>
            Ui.Row("stat", Ui.Text(key.T(), "k"), Ui.Text(value, "v"));

        /// <summary>The rank among the players and the progress counters.</summary>
        private void Stats()
        {
            // A missing stats object becomes an empty one, so every tile shows its default and
            // base level shows 1.
            var stats = profile["stats"] as JObject ?? new JObject();
            body.Add(Ui.Text("game.profile.stats".T(), "section"));
            // The rank reads "place / players" only when place > 0; a null place fails the
            // comparison and shows a dash.
            var place = (double?)stats["place"];
            body.Add(Tiles(
                ("game.profile.stats.points", Tr.Num((double?)stats["points"] ?? 0)),
                ("game.profile.stats.rank", place > 0 ? Tr.Num(place.Value) + " / " + Tr.Num((double?)stats["players"] ?? 0) : "—"),
                ("game.profile.stats.baseLevel", Tr.Num((double?)stats["baseLevel"] ?? 1)),
                ("game.profile.stats.ships", Tr.Num((double?)stats["ships"] ?? 0)),
                ("game.profile.stats.buildings", Tr.Num((double?)stats["buildingLevels"] ?? 0)),
                ("game.profile.stats.tech", Tr.Num((double?)stats["techLevels"] ?? 0)),
                ("game.profile.stats.modules", Tr.Num((double?)stats["moduleLevels"] ?? 0)),
                ("game.profile.stats.commanders", Tr.Num((double?)stats["commanders"] ?? 0)),
                ("game.profile.stats.visited", Tr.Num((double?)stats["visited"] ?? 0))));
            body.Add(Ui.Text("game.rank.scoring".T(), "why"));
        }

        /// <summary>Your record as a fighter. The raid rows are the loot you made and the
        /// loot your harbour yielded.</summary>
        private void Pvp(JObject pvp)
        {
            // Both PvP ranks use this rule against pvp["players"]. It captures pvp but is only
            // called after the null check below.
            string Place(JToken p) => (double?)p is > 0
                ? Tr.Num((double)p) + " / " + Tr.Num((double?)pvp["players"] ?? 0) : "—";

            if (pvp is null) return;
            body.Add(Ui.Text("game.profile.pvp".T(), "section"));
            body.Add(Tiles(
                ("game.profile.pvp.kills", Tr.Num((double?)pvp["kills"] ?? 0)),
                ("game.profile.pvp.losses", Tr.Num((double?)pvp["losses"] ?? 0)),
                ("game.profile.pvp.kd", Tr.Num((double?)pvp["kd"] ?? 0, 2)),
                ("game.profile.pvp.rank", Place(pvp["place"])),
                ("game.profile.pvp.raids", Tr.Num((double?)pvp["raids"] ?? 0)),
                ("game.profile.pvp.raidsTaken", Tr.Num((double?)pvp["raidsTaken"] ?? 0)),
                ("game.profile.pvp.looted", Tr.Num((double?)pvp["looted"] ?? 0)),
                ("game.profile.pvp.lootRank", Place(pvp["lootPlace"]))));
            body.Add(Ui.Text("game.profile.pvp.hint".T(), "why"));
        }

        /// <summary>The glory cabinet: cosmetics proved by deeds, badges counted by habit.
        /// Every tile says what it takes - a player with nothing yet still has a board to
        /// play for.</summary>
        private void Collection(JObject col)
        {
            if (col is null) return;
            body.Add(Ui.Text("game.profile.collection".T(), "section"));
            var grid = Ui.Row("col-grid");
            // A missing cosmetics array iterates nothing, and the empty grid is still added.
            foreach (var entry in (col["cosmetics"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var owned = (bool?)entry["owned"] == true;
                var got = (long?)entry["at"];
                // The owned date appears only when the entry is owned and has a timestamp. In
                // every other case the tile shows the locked text with the entry's description.
                var when = owned && got.HasValue
                    ? "game.profile.collection.owned".T(("date", DateTimeOffset.FromUnixTimeMilliseconds(got.Value).ToLocalTime().ToString("d", Tr.Culture)))
                    : "game.profile.collection.locked".T(("desc", (string)entry["desc"]));
                grid.Add(CollectionTile((string)entry["id"], (string)entry["name"], when, owned));
            }
            body.Add(grid);
            var badges = (col["badges"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // The badge heading and shelf appear only when at least one badge exists.
            if (badges.Count > 0)
            {
                body.Add(Ui.Text("game.profile.collection.badges".T(), "col-sub"));
                var shelf = Ui.Row("col-grid");
                foreach (var badge in badges)
                    shelf.Add(CollectionTile((string)badge["id"],
                        "game.profile.collection.badgeCount".T(("name", (string)badge["name"]), ("n", Tr.Num((double?)badge["count"] ?? 0))),
                        null, true));
                body.Add(shelf);
            }
            body.Add(Ui.Text("game.profile.collection.note".T(), "why"));
        }

        private static VisualElement CollectionTile(string id, string name, string when, bool owned)
        {
            // The icon comes from the kolekcja folder by id, at 48 px.
            var tile = Ui.Row("col-tile", Ui.Icon("kolekcja/" + id, 48), Ui.Text(name, "col-name"));
            if (when != null) tile.Add(Ui.Text(when, "col-when"));
            if (owned) tile.AddToClassList("owned");
            return tile;
        }

        /// <summary>A row of tiles: value over its label.</summary>
        private static VisualElement Tiles(params (string, string)[] tiles)
        {
            var row = Ui.Row("tiles");
            foreach (var (key, value) in tiles)
                row.Add(Ui.Row("tile", Ui.Text(value, "v"), Ui.Text(key.T(), "k")));
            return row;
        }

        /// <summary>Your faction, re-chosen in game: the offered options, and a change that
        /// asks for confirmation first.</summary>
        private void Faction()
        {
            body.Add(Ui.Text("game.profile.faction".T(), "section"));
            body.Add(Ui.Text((string)profile["factionName"] ?? "", "desc"));
            if (profile["factionDesc"] is JArray { Count: > 0 } lines)
                body.Add(Ui.Text(string.Join(" · ", lines.Select(d => (string)d)), "why"));
            // An option's text is its name, followed by its description lines when there are any.
            string Option(JObject o) => (string)o["name"] + (o["desc"] is JArray d && d.Count > 0
                                               ? " — " + string.Join(" · ", d.Select(l => (string)l)) : "");
            if (profile["factionEra"] is JObject era)
                body.Add(Ui.Text("game.faction.eraScale".T(("era", (string)era["num"]), ("scale", Tr.Num((double?)era["scale"] ?? 1))), "why"));
            // The change block appears only when factionChange is an object with at least one
            // option.
            if (profile["factionChange"] is JObject change &&
                (change["options"] as JArray)?.OfType<JObject>().ToList() is { Count: > 0 } options)
            {
                var available = (bool?)change["ok"] == true;
                var pick = new DropdownField(options.Select(Option).ToList(),
                    Math.Min(factionPick, options.Count - 1));
                pick.AddToClassList("field");
                pick.SetEnabled(available);
                pick.RegisterValueChangedCallback(_ =>
                {
                    factionPick = Math.Max(0, pick.index);
                    // Choosing another entry cancels a pending confirmation and removes its
                    // notice, so the new choice must be confirmed on its own.
                    if (!askingFaction) return;
                    askingFaction = false;
                    notice = null;
                    Render();
                });
                body.Add(Ui.Row("form", pick, Ui.Act("game.faction.change".T(), () =>
                {
                    // Math.Max guards against the index -1 that an empty selection gives.
                    var chosen = options[Math.Max(0, pick.index)];
                    // The first press only asks for confirmation through the notice; the second
                    // press sends the request.
                    if (!askingFaction)
                    {
                        askingFaction = true;
                        notice = "game.faction.confirm".T(("name", (string)chosen["name"]));
                        Render();
                        return Task.CompletedTask;
                    }
                    // The flag is reset before posting, so a failed change asks again next time.
                    askingFaction = false;
                    return Post("/api/faction", new { faction = (string)chosen["id"] },
                                r => "game.profile.faction.changed".T(("name", (string)chosen["name"])));
                }, available ? null : JObject.FromObject(new { ok = false }))));
                // The ?? binds before the ?:, so when unavailable the server's reason is shown, or
                // the general hint when there is none.
                body.Add(Ui.Text(available ? "game.profile.faction.hint".T() : (string)change["reason"]
                                 ?? "game.profile.faction.hint".T(), "why"));
            }
        }

        /// <summary>Paint the helm: one tappable choice per mark; the chosen one glows.</summary>
        private void Avatars()
        {
            // Returns early when the list is missing or empty, so no heading is shown.
            if (profile["avatars"] is not JArray avatars ||
                avatars.Select(a => (string)a).ToList() is not { Count: > 0 } list) return;
            body.Add(Ui.Text("game.profile.avatar".T(), "section"));
            var tabs = Ui.Row("tabs");
            foreach (var id in list)
            {
                // Each button posts its own id straight away, with no confirmation.
                var marks = Ui.WithIcon(new Button(() => Post("/api/profile/avatar", new { avatar = id },
                    _ => "game.profile.avatar.saved".T())) { text = ("game.profile.avatar." + id).T() }, "awatary/" + id);
                marks.AddToClassList("avatar");
                // The current avatar gets the "on" class.
                if (id == (string)profile["avatar"]) marks.AddToClassList("on");
                tabs.Add(marks);
            }
            body.Add(tabs);
            body.Add(Ui.Text("game.profile.avatar.hint".T(), "why"));
        }

        /// <summary>An on/off option row: the button shows the state and flips it.</summary>
        private static VisualElement Toggle(string key, Func<bool> get, Action<bool> set)
        {
            var button = new Button();
            void ShowState()
            {
                // Reads the live value through get, so the label follows whatever set actually
                // stored.
                var on = get();
                button.text = ("game.profile.options." + (on ? "on" : "off")).T();
                button.EnableInClassList("on", on);
            }
            // Flips the value, then redraws the label from the stored state.
            button.clicked += () => { set(!get()); ShowState(); };
            ShowState();
            return Ui.Row("progress", Ui.Text(key.T(), "why"), button);
        }

        private static string Utc()
        {
            var utc = DateTime.UtcNow;
            // Unlisted languages use en-GB. If the device lacks the culture, the invariant culture
            // is used instead.
            var lang = Api.Lang switch { "pl" => "pl-PL", "es" => "es-ES", "zh" => "zh-CN", _ => "en-GB" };
            CultureInfo culture;
            try { culture = new CultureInfo(lang); }
            catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
            // Chinese gets its own month-day pattern; the other languages use day and full month
            // name.
            var date = Api.Lang == "zh"
                ? utc.ToString("M月d日", culture)
                : utc.ToString("d MMMM", culture);
            return "game.profile.utc".T(("date", date), ("time", utc.ToString("HH:mm", culture)));
        }

        private async Task Delete()
        {
            try
            {
                // The typed text is sent as it stands, and the server decides whether it confirms
                // deletion.
                var result = await Api.Post("/api/account/delete", new { confirm = confirm.value });
                // The session is forgotten first. The reply's text then appears on the login view.
                Session.Forget();
                LoginView.Notice = (string)result["text"];
                App.I.ShowLogin();
            }
            catch (ApiException e)
            {
                error = e.Message;
                // Returns the row to the plain delete button, while the error shows at the top.
                asking = false;
                Render();
            }
        }
    }
}
