using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Chat in one small box. Not a modal - it stays open while you fly around.
    public class ChatWindow
    {
        ScrollView body;
        ScrollView emojiBox;
        VisualElement tabs;
        VisualElement blockedBox;
        VisualElement list;
        Button emojiButton;
        TextField input;
        Label error;
        string shown;
        bool sending;
        bool blockedOpen;
        string asking;
        long actsFor = -1;
        static string scope = "global";
        static ChatWindow current;
        const string PosKey = "kto.chat.pos";
        VisualElement frame;
        VisualElement head;
        Vector2? dragFrom;

        const int ChatMax = 200;

        // Recently used emoji, shown above the palette.
        const string RecentKey = "kto_chat_emoji";
        const int RecentMax = 8;

        static readonly (string Cat, string[] Emoji)[] Palette =
        {
            ("reactions",new[] {"😄","😂","😉","😎","🙂","😅","🤔","😮","😢","😭","😔","😨","😱","😬","😠","😡"}),
            ("gestures", new[] {"👍","👎","👏","🙏","🤝","💪","🤩","❤️","🤗","🤷","🤦","🙋","👋","🎉","😴","👀"}),
            ("orders",   new[] {"📢","🚨","⚠️","🆘","🔔","🛑","✅","❌","📍","🗺️","➡️","⏰","⏳","🎯","🏆","👑"}),
            ("fleet",    new[] {"🚀","🛸","🛰️","⚓","🚢","✈️","🚁","🌌"}),
            ("combat",   new[] {"⚔️","🛡️","💥","💣","🔥","💀","🏴","🏳️"}),
            ("base",     new[] {"🏗️","🏭","🏛️","🗼","📦","🔬","🎓","🔒"}),
            ("resources",new[] {"🌲","⛰️","⚫","🛢️","💨","🔩","☢️","⚡"}),
            ("workshop", new[] {"⚙️","🔧","🛠️","⛏️","👷","🔋","🔭","📡"}),
            ("world",    new[] {"🌍","🌕","☄️","💰","💎","📈","📉","🎖️"}),
        };

        public static bool IsOpen => current != null;

        public static void Open()
        {
            // Open again focuses what is there. Stacking a second copy looked broken.
            if (current != null) { current.frame.BringToFront(); return; }
            new ChatWindow().Show();
        }

        public static void Toggle()
        {
            if (current != null) current.Close();
            else Open();
        }

        // Opens on the Alliance tab.
        public static void OpenAlliance()
        {
            scope = "alliance";
            if (current == null) { Open(); return; }
            // Switching to the alliance tab closes any action row left open on another channel.
            current.actsFor = -1;
            current.Render();
            current.frame.BringToFront();
        }

        // Re-adds the box to a rebuilt screen, so it survives a panel switch.
        public static void Reattach(VisualElement root)
        {
            if (current != null) root.Add(current.frame);
        }

        void Show()
        {
            current = this;

            frame = new VisualElement();
            frame.AddToClassList("kto-chat");

            head = new VisualElement();
            head.AddToClassList("chat-head");
            head.Add(Ui.Text(Tr.T("social.tab.chat"), "title"));
            var x = new Button(Close) { text = "×" };
            x.AddToClassList("chat-x");
            head.Add(x);
            frame.Add(head);
            Draggable();

            tabs = new VisualElement();
            frame.Add(tabs);

            blockedBox = new VisualElement();
            frame.Add(blockedBox);

            body = new ScrollView(ScrollViewMode.Vertical);
            body.AddToClassList("chat-body");
            frame.Add(body);

            list = new VisualElement();
            list.AddToClassList("chat");
            body.Add(list);

            input = new TextField();
            input.AddToClassList("chat-input");
            input.textEdition.placeholder = Tr.T("social.chat.placeholder");
            input.RegisterCallback<KeyDownEvent>(e => {
                var k = e.keyCode;
                if (k == KeyCode.Return || k == KeyCode.KeypadEnter) Send();
            }, TrickleDown.TrickleDown);

            // Cut the line while the player types, not after. He must see his own limit.
            input.RegisterValueChangedCallback(e => {
                if (Chars(e.newValue) > ChatMax) input.SetValueWithoutNotify(Clip(e.newValue));
            });

            // Long lines wrap. Only a long unbroken run should scroll side to side.
            body.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

            // The emoji panel sits ABOVE the input.
            emojiBox = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            emojiBox.AddToClassList("chat-emoji");
            emojiBox.style.display = DisplayStyle.None;
            frame.Add(emojiBox);

            emojiButton = new Button(ToggleEmoji) { text = "😄", tooltip = Tr.T("social.emoji.title") };
            emojiButton.AddToClassList("emoji-btn");

            var send = new Button(() => Send()) { text = Tr.T("social.chat.send") };
            frame.Add(Ui.Row("chat-form", input, emojiButton, send));

            error = Ui.Text("", "error");
            frame.Add(error);

            // ChatOpen follows panel attachment, so a box removed by a screen rebuild counts as
            // closed until Reattach adds it again.
            frame.RegisterCallback<AttachToPanelEvent>(_ => { Social.ChatOpen = true; Social.MarkRead(); });
            frame.RegisterCallback<DetachFromPanelEvent>(_ => Social.ChatOpen = false);

            // A move must survive geometry changes. The first ones can arrive before the box
            // is laid out, which would zero the size and clamp to 0,0 again.
            frame.RegisterCallback<GeometryChangedEvent>(Restore);

            // Polls every 3 seconds only while the log is on a panel. Render runs only when Poll
            // reports a change.
            body.schedule.Execute(async () => { if (body.panel != null && await Social.Poll()) Render(); }).Every(3000);

            App.I.Root.Add(frame);
            Render();
            Refresh();
        }

        void Close()
        {
            frame.RemoveFromHierarchy();
            // Only clears current if it is still this box, so a late Close from an old copy does
            // not drop a newer one.
            if (current == this) current = null;
        }

        // The header is the grip. Dragging the box itself would fight the input and the log.
        void Draggable()
        {
            head.RegisterCallback<PointerDownEvent>(e => {
                // Presses on the close button fall through, so the header can still be clicked
                // shut.
                if (e.target is Button) return;
                // Offset from the box corner to the pointer, so the box keeps its place under the
                // finger instead of jumping its corner to it.
                dragFrom = (Vector2)e.position - new Vector2(frame.layout.x, frame.layout.y);
                head.CapturePointer(e.pointerId);
                e.StopPropagation();
            });

            head.RegisterCallback<PointerMoveEvent>(e => {
                if (dragFrom is Vector2 at && head.HasPointerCapture(e.pointerId))
                    Place((Vector2)e.position - at);
            });

            head.RegisterCallback<PointerUpEvent>(e => {
                if (dragFrom == null) return;
                dragFrom = null;
                head.ReleasePointer(e.pointerId);
                // Invariant culture, to match the invariant parse in Restore.
                PlayerPrefs.SetString(PosKey, FormattableString.Invariant($"{frame.layout.x},{frame.layout.y}"));
                PlayerPrefs.Save();
            });
        }

        void Place(Vector2 at)
        {
            var p = frame.parent;
            if (p == null) return;
            // Keeps a 6px margin on every side. Max guards a parent smaller than the box plus
            // margins: the upper bound would fall under 6, and the box then sticks at 6.
            float x = Mathf.Clamp(at.x, 6f, Mathf.Max(6f, p.layout.width - frame.layout.width - 6f));
            float y = Mathf.Clamp(at.y, 6f, Mathf.Max(6f, p.layout.height - frame.layout.height - 6f));
            frame.style.left = x;
            frame.style.top = y;
            // Left and top decide the place from now on; a right or bottom from the stylesheet
            // would pull against them.
            frame.style.right = StyleKeyword.Auto;
            frame.style.bottom = StyleKeyword.Auto;
        }

        // Runs once, the first time the box gets a size. Reads what Draggable saved.
        void Restore(GeometryChangedEvent _)
        {
            // Unregistered first so later layout passes do not snap the box back to the saved spot
            // after a drag.
            frame.UnregisterCallback<GeometryChangedEvent>(Restore);
            var raw = PlayerPrefs.GetString(PosKey, "").Split(',');

            // Invariant and checked. A culture with "," as a decimal made a coordinate of
            // "231,69" parse as 23169, and the box was placed off every panel, forever.
            var invariant = CultureInfo.InvariantCulture;
            // Anything but exactly two parsable numbers leaves the stylesheet place, including an
            // empty or missing key.
            if (raw.Length == 2
                && float.TryParse(raw[0], NumberStyles.Float, invariant, out var x)
                && float.TryParse(raw[1], NumberStyles.Float, invariant, out var y))
                Place(new Vector2(x, y));
        }

        async Task Refresh()
        {
            await Social.Poll();
            Render();
        }

        void Render()
        {
            // The indexer assumes every scope that can be set has a log in Social.Msgs; an unknown
            // scope throws here.
            var log = Social.Msgs[scope];
            var blocked = Social.State?["blocked"] as JArray ?? new JArray();

            // Polling comes back with the same log most of the time. Rebuilding then would
            // reset the scroll and destroy a press in progress.
            var key = $"{scope}|{log.Count}|{(log.Count > 0 ? (long?)log[log.Count - 1]["seq"] : 0)}|{Api.Lang}|{actsFor}|{asking}|{blocked.ToString(Formatting.None)}";
            if (key == shown) return;
            shown = key;

            tabs.Clear();
            // On a phone the tab row is wider than the box. The Discord link lives in the
            // scrolling tab row, with the channels.
            var t = Ui.Tabs(Social.Scopes.Select(s => (s, Tr.T("social.chan." + s))), scope, s => { scope = s; actsFor = -1; Render(); });
            var link = (string)Session.Config?["discordUrl"];
            if (!string.IsNullOrEmpty(link))
            {
                var discord = new Button(() => Application.OpenURL(link)) { text = "Discord", tooltip = Tr.T("social.discord.title") };
                discord.AddToClassList("link");
                t.Add(discord);
            }
            tabs.Add(t);

            Blocked(blocked);

            list.Clear();
            if (log.Count == 0)
                list.Add(Ui.Text(Tr.T("social.chat.empty"), "why"));

            var me = Session.PlayerId;
            foreach (var m in log)
            {
                var from = (string)m["from"];
                var seq = (long?)m["seq"] ?? 0;
                var when = DateTimeOffset.FromUnixTimeMilliseconds((long?)m["at"] ?? 0).LocalDateTime.ToString("HH:mm");
                var tag = (string)m["tag"];

                var who = string.IsNullOrEmpty(from)
                    ? "" : (string.IsNullOrEmpty(tag) ? "" : $"[{tag}] ") + (string)m["name"] + ": ";
                var line = Ui.Row("msg", Ui.Text(when, "when"), Ui.Text(who + (string)m["text"], "text"));

                if (string.IsNullOrEmpty(from))
                {
                    line.AddToClassList("sys");
                }
                else if (from != me)
                {
                    line.AddToClassList("act");
                    // A second click on the same line closes its row. Any click clears the pending
                    // question so it never carries over to another line.
                    line.RegisterCallback<ClickEvent>(_ => { actsFor = actsFor == seq ? -1 : seq; asking = null; Render(); });
                }
                list.Add(line);
                if (seq == actsFor) list.Add(Acts(m));
            }

            // Scroll to the newest line only while no action row is open.
            if (actsFor < 0)
                body.schedule.Execute(() => body.scrollOffset = new Vector2(0, body.contentContainer.layout.height)).StartingIn(30);
        }

        VisualElement Acts(JObject m)
        {
            var box = Ui.Row("acts");

            if (asking == null)
            {
                box.Add(Ui.Act(Tr.T("social.msg.report"), () => Ask("report")));
                box.Add(Ui.Act(Tr.T("social.msg.block"), () => Ask("block")));
                return box;
            }

            var report = asking == "report";
            box.Add(Ui.Text(Tr.T(report ? "social.report.confirm" : "social.block.confirm", ("name", (string)m["name"])), "notice"));
            box.Add(Ui.Act(Tr.T("common.yes"), () => report ? Report(m) : Block(m)));
            box.Add(Ui.Act(Tr.T("common.no"), () => Ask(null)));
            return box;
        }

        Task Ask(string what)
        {
            asking = what;
            Render();
            return Task.CompletedTask;
        }

        void Say(string text, bool ok)
        {
            error.text = text ?? "";
            error.EnableInClassList("notice", ok);
        }

        async Task Report(JObject m)
        {
            var (ok, fail) = await Ui.Call(() => Api.Post("/api/social/report", new { scope, seq = (long?)m["seq"] ?? 0 }));
            Say(ok ?? fail, fail == null);
            actsFor = -1; asking = null;
            Render();
        }

        async Task Block(JObject m)
        {
            var from = (string)m["from"];
            try
            {
                var res = await Api.Post("/api/social/block", new { id = from });
                if (Social.State != null) Social.State["blocked"] = res["blocked"];
                // Drops the blocked player's lines from every channel at once, not just the shown
                // one.
                foreach (var list in Social.Msgs.Values) list.RemoveAll(x => (string)x["from"] == from);
                Say("", true);
            }
            catch (ApiException e) { Say(e.Message, false); }
            actsFor = -1; asking = null;
            Render();
        }

        void Blocked(JArray blocked)
        {
            blockedBox.Clear();
            if (blocked.Count == 0) return;

            var f = new Foldout { text = Tr.T("social.blocked.title", ("n", Tr.Num(blocked.Count))), value = blockedOpen };
            f.RegisterValueChangedCallback(e => blockedOpen = e.newValue);
            foreach (var r in blocked.OfType<JObject>())
            {
                var id = (string)r["id"];
                f.Add(Ui.Row("stat", Ui.Text((string)r["name"], "k"), Ui.Act(Tr.T("social.unblock"), () => Unblock(id))));
            }
            blockedBox.Add(f);
        }

        async Task Unblock(string id)
        {
            try
            {
                var res = await Api.Post("/api/social/unblock", new { id });
                if (Social.State != null) Social.State["blocked"] = res["blocked"];
                // Lines from an unblocked player were removed locally, so the logs are reloaded to
                // bring them back.
                Social.ForceReload();
                await Refresh();
            }
            catch (ApiException e) { Say(e.Message, false); }
        }

        // The server counts what the player sees, not what he typed. A bare surrogate is
        // half an emoji, so it is not a character. Zero-width marks still are, which the
        // server decides - the same rule, so what the box shows is what can be sent.
        static int Chars(string s)
        {
            if (s == null) return 0;
            int n = 0;
            foreach (var c in s)
                if (!char.IsLowSurrogate(c)) n++;
            return n;
        }

        // First UTF-16 index that is not part of the first `chars` characters. A surrogate
        // pair has to stay whole, or the cut keeps a character the total no longer holds.
        static int Utf16Index(string s, int chars)
        {
            int i = 0;
            // Advances one character per step: a high surrogate with a partner after it takes two
            // units, anything else one. Stops at the end of the string, so a count past the length
            // returns s.Length. Example: "a😄b" with chars 2 gives index 3.
            for (int n = 0; n < chars && i < s.Length; n++)
                i += char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 2 : 1;
            return i;
        }

        static string Clip(string s)
        {
            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsLowSurrogate(s[i])) continue;
                // Cuts before the first unit that would be character ChatMax+1. Low surrogates are
                // skipped, so the cut always falls before a high surrogate or a plain char and
                // never splits a pair.
                if (++n > ChatMax) return s.Substring(0, i);
            }
            return s;
        }

        static string[] Recent()
        {
            try { return JsonConvert.DeserializeObject<string[]>(PlayerPrefs.GetString(RecentKey, "[]")) ?? Array.Empty<string>(); }
            catch (Exception) { return Array.Empty<string>(); }
        }

        void ToggleEmoji()
        {
            bool open = emojiBox.style.display == DisplayStyle.Flex;
            emojiBox.style.display = open ? DisplayStyle.None : DisplayStyle.Flex;
            emojiButton.EnableInClassList("on", !open);

            if (open) return;

            emojiBox.Clear();

            // Recently used is shown once, above the categories.
            var recent = Recent();
            if (recent.Length > 0) Section(Tr.T("social.emoji.recent"), recent);
            foreach (var (cat, emoji) in Palette) Section(Tr.T("social.emoji.cat." + cat), emoji);

            // The panel opens above the input. It is taller than the log space left, so the
            // end of the log would slide out of sight. Pin to the end, like a new line does.
            body.schedule.Execute(() => body.scrollOffset = new Vector2(0, body.contentContainer.layout.height)).StartingIn(30);
        }

        void Section(string title, string[] emoji)
        {
            emojiBox.Add(Ui.Text(title.ToUpperInvariant(), "emoji-head"));

            var grid = new VisualElement();
            grid.AddToClassList("emoji-grid");
            foreach (var e in emoji)
            {
                var b = new Button(() => Insert(e)) { text = e, tooltip = e };
                b.AddToClassList("emoji-pick");
                grid.Add(b);
            }
            emojiBox.Add(grid);
        }

        void Insert(string emoji)
        {
            string cur = input.value ?? "";

            // Cursor and selection are code points. The box and Chars work in UTF-16 units,
            // so without this the caret and the cut jump whole emoji around.
            int a = Math.Min(input.cursorIndex, input.selectIndex);
            // a and the max are code-point positions; both are turned into UTF-16 offsets on the
            // current text before cutting, so a selection over an emoji removes both halves.
            int b = Utf16Index(cur, a);
            int e = Utf16Index(cur, Math.Max(input.cursorIndex, input.selectIndex));
            string next = cur.Substring(0, b) + emoji + cur.Substring(e);

            // An emoji that would push the line past ChatMax is refused whole, with a message,
            // rather than clipped into half a pick.
            if (Chars(next) > ChatMax)
            {
                Say(Tr.T("social.chat.too_long", ("n", Tr.Num(ChatMax))), false);
                return;
            }

            Say("", false);
            input.value = next;

            // Behind the new value or the caret jumps back to the end on the next keystroke.
            int caret = a + Chars(emoji);
            input.Focus();
            // Deferred so the range is set after the value change has been applied; set at once,
            // the new value would move it again.
            input.schedule.Execute(() => input.SelectRange(caret, caret));

            // Puts this pick first, drops its older copy, keeps at most RecentMax. A recent list
            // that fails to parse is read as empty, so a bad saved value resets rather than
            // throws.
            var got = new[] { emoji }.Concat(Recent().Where(x => x != emoji)).Take(RecentMax).ToArray();
            PlayerPrefs.SetString(RecentKey, JsonConvert.SerializeObject(got));
        }

        async Task Send()
        {
            var text = input.value?.Trim();
            // Whitespace-only lines are not sent. The sending flag stops a second Enter from
            // posting the same line while the first is in flight.
            if (sending || string.IsNullOrEmpty(text)) return;
            sending = true;
            Say("", false);

            try
            {
                await Api.Post("/api/social/chat", new { scope, text });
                // Cleared only after the post succeeds; on failure the text stays for another try.
                input.value = "";
                await Refresh();
            }
            catch (ApiException e) { Say(e.Message, false); }
            finally { sending = false; }
            input.Focus();
        }
    }
}
