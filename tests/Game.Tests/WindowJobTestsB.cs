using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>The main job of the shop, research, account and events windows against the server stand-in.</summary>
    public class WindowJobTestsB
    {
        /// <summary>A fresh guest on the desktop build, at the base.</summary>
        static GameServer.Player AtBase()
        {
            Store.Name = null;
            return Harness.AtBase();
        }

        static Button ButtonIn(VisualElement scope, string text) =>
            scope == null ? null : All(scope).OfType<Button>().FirstOrDefault(b => b.text == text || b.text.StartsWith(text + " · "));

        /// <summary>The card of the topmost window whose name line reads the given name.</summary>
        static VisualElement Card(string name) =>
            Top() == null ? null : All(Top()).FirstOrDefault(e => e.ClassListContains("card") && e.Children().Any(c => TextOf(c) == name));

        /// <summary>Waits for the button inside the scope, then clicks it.</summary>
        static void Press(System.Func<VisualElement> scope, string text)
        {
            Button b = null;
            Assert.True(Until(() => (b = ButtonIn(scope(), text)) != null && b.enabledInHierarchy), "no button " + text);
            Assert.True(UiInput.Click(b));
            FrameLoop.Step();
        }

        static double Gold(GameServer.Player p) { lock (World.Lock) return p.Gold; }

        [Fact]
        public void ShopBuysItemForGold()
        {
            var p = AtBase();
            ShopWindow.Open();
            Press(Top, Tr.T("shop.group.base"));
            Press(() => Card("Flyer ticket"), Tr.T("shop.buyNext"));
            Assert.True(Until(() => Shows("Bought: Flyer ticket")), "no purchase notice");
            lock (World.Lock) Assert.Equal((450.0, 4), (p.Gold, p.Flyer.Tickets));
            // The reloaded card counts the new ticket and still offers the next one.
            Assert.True(Until(() => ButtonIn(Card("Flyer ticket"), Tr.T("shop.buyNext"))?.enabledInHierarchy == true));
        }

        [Fact]
        public void ShopCheckoutCreditsOnlyOncePaid()
        {
            var p = AtBase();
            ShopWindow.Open();
            Press(Top, Tr.T("shop.group.gold"));
            Press(() => Card("Purse of gold"), Tr.T("shop.buy"));
            // The hosted page is open; checking before the billing side marks it paid changes nothing.
            Press(Top, Tr.T("unity.shop.check"));
            Assert.True(Until(() => Shows("The payment has not arrived")), "no unpaid notice");
            Assert.Equal(500, Gold(p));
            var session = (string)typeof(ShopWindow).GetField("pendingSession", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(GameServer.ApiShop.MarkPaid(World, session));
            Press(Top, Tr.T("unity.shop.check"));
            Assert.True(Until(() => Shows("Purse of gold: +100 gold")), "no credit notice");
            // The check row is gone, so nothing can confirm the same checkout again.
            Assert.True(Until(() => ButtonIn(Top(), Tr.T("unity.shop.check")) == null));
            FrameLoop.RunFor(300);
            Assert.Equal(600, Gold(p));
        }

        [Fact]
        public void ResearchStartsThenFinishesForGold()
        {
            var p = AtBase();
            lock (World.Lock) p.Tech["hulls"] = 2;
            TechWindow.Open();
            Press(() => Card("Hulls"), Tr.T("game.tech.researchTo"));
            Assert.True(Until(() => { lock (World.Lock) return p.Research.FirstOrDefault()?.Id == "hulls"; }), "research not started");
            // 400 s left, more than the 300 s free window, so it needs gold.
            lock (World.Lock) p.Research[0].FinishAt = World.Now + 400_000;
            // The card turns into its running job: a countdown and the speed-up.
            Assert.True(Until(() => Card("Hulls")?.Q<Label>("eta") != null), "no ETA on the card");
            Press(() => Card("Hulls"), Tr.T("views3d.speedup.title"));
            Assert.True(Until(() => Top()?.Q<Label>("title")?.text == Tr.T("views3d.speedup.title")), "no speed-up window");
            Press(Top, Tr.T("views3d.speedup.now"));
            // Done: the level is in, the 5-minute size's gold is paid and the window closes itself.
            Assert.True(Until(() => { lock (World.Lock) return p.Tech["hulls"] == 3 && p.Research.Count == 0; }), "research not finished");
            Assert.Equal(496, Gold(p));
            Assert.True(Until(() => Top()?.Q<Label>("title")?.text == Tr.T("game.tech.title")), "speed-up window still open");
        }

        [Fact]
        public void NickChangesThenWaitsForCooldown()
        {
            var p = AtBase();
            AccountWindow.Open();
            TextField field = null;
            Assert.True(Until(() => (field = All(Top()).OfType<TextField>().FirstOrDefault(f => f.Q<Label>()?.text == Tr.T("game.profile.nick"))) != null), "no nick field");
            Assert.True(Shows(Tr.T("game.profile.nick.cooldown")));
            UiInput.Type(field, new string('\b', field.value.Length) + "Sea Wolf");
            Press(Top, Tr.T("game.profile.nick.save"));
            Assert.True(Until(() => Shows(Tr.T("game.profile.nick.saved"))), "no saved notice");
            lock (World.Lock) Assert.Equal("Sea Wolf", p.Name);
            // Reloaded inside the cooldown: field and save are off and the wait line shows.
            Assert.True(Until(() => Shows(Tr.T("game.profile.nick.wait"))), "no cooldown line");
            field = All(Top()).OfType<TextField>().First(f => f.Q<Label>()?.text == Tr.T("game.profile.nick"));
            Assert.False(field.enabledInHierarchy);
            Assert.False(ButtonIn(Top(), Tr.T("game.profile.nick.save")).enabledInHierarchy);
        }

        [Fact]
        public void EventsMailParcelClaimed()
        {
            var p = AtBase();
            double wood;
            lock (World.Lock) wood = p.Res["wood"];
            EventsWindow.Open();
            Press(() => Top()?.Q(className: "ev-mail"), Tr.T("game.events.claim"));
            Assert.True(Until(() => Shows(Tr.T("game.events.rewardTaken"))), "no reward notice");
            Assert.True(Until(() => Top().Q(className: "ev-mail") == null), "mail still listed");
            lock (World.Lock)
            {
                Assert.True(p.Res["wood"] >= wood + 500);
                Assert.Equal(2, GameServer.ApiWindows.X(World, p).Boosters["upgrade:15"]);
            }
        }
    }
}
