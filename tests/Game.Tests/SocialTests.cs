using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class SocialTests
    {
        static readonly HttpClient http = new HttpClient();

        /// <summary>A guest at the base, with Social and the chat box as a fresh game has them.</summary>
        static string AtBase()
        {
            var id = Harness.AtBase().Id;
            if (ChatWindow.IsOpen) ChatWindow.Toggle();   // a box left by another test
            Social.ForceReload();
            Social.State = null;
            return id;
        }

        /// <summary>Another player, made and talking through the server's API with his own token.</summary>
        internal static (string id, string name, string token) Other()
        {
            var name = "O" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var res = Call("/api/session", null, new JObject { ["guest"] = true, ["name"] = name, ["faction"] = "gornik" });
            return ((string)res["playerId"], name, (string)res["token"]);
        }

        internal static JObject Call(string path, string token, JObject body)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, Url + path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            if (token != null) req.Headers.Add("Authorization", "Bearer " + token);
            var res = http.Send(req);
            Assert.True(res.IsSuccessStatusCode, path + " answered " + res.StatusCode);
            var text = res.Content.ReadAsStringAsync().Result;
            return text.Length > 0 ? JObject.Parse(text) : new JObject();
        }

        static VisualElement Box() => App.I.Root.Q(className: "kto-chat");
        static Label Line(string text) => All(Box()).OfType<Label>().FirstOrDefault(l => l.text.EndsWith(text));
        static Button Btn(string text, VisualElement under = null) => All(under ?? App.I.Root).OfType<Button>().FirstOrDefault(b => b.text == text);

        static void Press(string text, VisualElement under = null)
        {
            Button b = null;
            Assert.True(Until(() => (b = Btn(text, under)) != null), "no button " + text);
            UiInput.Click(b);
            FrameLoop.Step();
        }

        [Fact]
        public void LineSentFromChatBoxShowsInItsLog()
        {
            AtBase();
            ChatWindow.Open();
            Assert.True(Until(() => Box() != null));
            var field = Box().Q<TextField>(className: "chat-input");
            // A blank line is not sent; the typed line goes with Return.
            UiInput.Type(field, "   ");
            Press(Tr.T("social.chat.send"), Box());
            var text = "hello " + Guid.NewGuid().ToString("N").Substring(0, 6);
            UiInput.Type(field, text + "\n");
            Assert.True(Until(() => Line(text) != null && field.value == ""), "sent line not in the log");
            Assert.Single(Social.Msgs["global"], m => (string)m["text"] == text && (string)m["from"] == Session.PlayerId);
            Assert.DoesNotContain(Social.Msgs["global"], m => ((string)m["text"]).Trim() == "");
        }

        [Fact]
        public void BlockHidesAPlayersLinesUntilUnblock()
        {
            AtBase();
            var (id, name, token) = Other();
            var text = "spam " + Guid.NewGuid().ToString("N").Substring(0, 6);
            Call("/api/social/chat", token, new JObject { ["scope"] = "global", ["text"] = text });
            ChatWindow.Open();
            Assert.True(Until(() => Line(text) != null), "the other player's line is not shown");

            // Click his line, then block and confirm.
            UiInput.Click(Line(text).parent);
            FrameLoop.Step();
            Press(Tr.T("social.msg.block"), Box());
            Press(Tr.T("common.yes"), Box());
            var title = Tr.T("social.blocked.title", ("n", Tr.Num(1)));
            Assert.True(Until(() => Box().Q<Foldout>()?.text == title), "no blocked list");
            Assert.Null(Line(text));
            Assert.Contains(All(Box().Q<Foldout>()).OfType<Label>(), l => l.text == name);

            // The server leaves his lines out of a full reload too.
            Social.ForceReload();
            Await(Social.Poll());
            Assert.DoesNotContain(Social.Msgs["global"], m => (string)m["from"] == id);

            // Unblock from the list brings his lines back.
            UiInput.Click(Box().Q<Foldout>().Q<Label>(className: "unity-foldout__toggle"));
            Press(Tr.T("social.unblock"), Box().Q<Foldout>());
            Assert.True(Until(() => Line(text) != null && Box().Q<Foldout>() == null), "line not back after unblock");
        }

        [Fact]
        public void JoiningFromAllianceWindowOpensTheHeadquarters()
        {
            var me = AtBase();
            // A member already in the first alliance.
            var (_, mate, token) = Other();
            Call("/api/alliances/join", token, new JObject { ["id"] = "a1" });

            // The headquarters plot, selected, offers joining while the player has no alliance.
            SelectHq();
            Press(Tr.T("views3d.base.hq.join"));
            Assert.True(Until(() => Shows("Northern Tide [NTD]")), "no alliance list");
            var row = Find("Northern Tide [NTD]").parent;
            Press(Tr.T("game.alliance.join"), row);
            Assert.True(Until(() => Shows("You joined Northern Tide [NTD].")), "no answer from the server");
            Assert.Contains("alliance", Social.Scopes);
            Assert.True(Social.Msgs.ContainsKey("alliance"));

            // A second join is refused, and the window shows the server's answer.
            Press(Tr.T("game.alliance.join"), Find("Iron Keel [IRK]").parent);
            Assert.True(Until(() => Shows("You are already in an alliance")), "refusal not shown");

            // Selected again after the base's next poll, the plot opens the headquarters instead.
            while (Window.IsOpen) Window.Close();
            SelectHq();
            Press(Tr.T("views3d.base.hq.open"));
            int max;
            GameServer.Alliance a1;   // level and materials are the world's alliance's
            lock (World.Lock) (max, a1) = (World.Seed.Buildings["siedziba"].Max, World.Seed.Alliances[0]);
            var level = Tr.T("views3d.base.hq.levelValue", ("n", Tr.Num(a1.Hq)), ("max", Tr.Num(max)));
            Assert.True(Until(() => Texts(Hq()).Contains(level)), "headquarters shows no level");
            var texts = Texts(Hq());
            Assert.Contains("Northern Tide [NTD]", texts);
            Assert.Contains(Tr.Num(a1.Materials), texts);
            Assert.Contains(mate, texts);
            lock (World.Lock) Assert.Contains(World.Players[me].Name, texts);
        }

        /// <summary>The headquarters window, or null.</summary>
        static VisualElement Hq() =>
            All().FirstOrDefault(e => e.ClassListContains("kto-shade") && e.Q<Label>("title")?.text == Tr.T("game.alliance.hq.title"));

        static System.Collections.Generic.List<string> Texts(VisualElement e) =>
            e == null ? new() : All(e).OfType<Label>().Select(l => l.text).ToList();

        /// <summary>Selects the headquarters plot as a request from elsewhere does: on the base's next poll.</summary>
        static void SelectHq()
        {
            BaseView.SelectAtStart = "siedziba";
            Assert.True(Until(() => BaseView.SelectAtStart == null), "base did not take the selection");
        }
    }
}
