using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using KeelToOrbit.Schema;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>Room screen jobs J38–J51: the App in a live map_room of the server.</summary>
    public class RoomJobTests
    {
        const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static RoomScene Scene => App.I.Room3D;
        static VisualElement Root => App.I.Root;
        const string Recall = "views3d.room.order.recall";
        static VisualElement Card => Root.Q(className: "kto-roomcard");
        static string Title => (Card?.Q("title") as Label)?.text;
        static Button Btn(string text) => Card == null ? null : All(Card).OfType<Button>().FirstOrDefault(b => b.text == text);
        static Fleet Live(string id) => Scene.State != null && Scene.State.fleets.TryGetValue(id, out var f) ? f : null;
        static T Srv<T>(Func<T> read) { lock (World.Lock) return read(); }
        static GameObject Part(RoomScene.Entity e, string name) => e.T.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;
        // The room screen: App.Resumed's one room listener (no other handle is kept).
        static RoomView View() => ((Delegate)typeof(App).GetField("Resumed", Own).GetValue(null))
            ?.GetInvocationList().Select(d => d.Target).OfType<RoomView>().SingleOrDefault();
        static RoomLink Link(RoomView v) => (RoomLink)typeof(RoomView).GetField("link", Own).GetValue(v);

        static long skew;
        static void See(Func<bool> done, string why, int ms = 15000) => Assert.True(Until(done, ms), why);

        static string OnBase()
        {
            var id = AtBase(Captains).Id;   // ships without a captain take no orders
            skew = Srv(() => World.Skew);
            return id;
        }

        static void Enter(string room, string shown)
        {
            App.I.ShowRoom(room);
            See(() => Scene.Entities.ContainsKey(shown), "not shown: " + shown);
        }

        static void Leave(string room)
        {
            Click("common.nav.base");
            See(() => Srv(() => World.Clients.GetValueOrDefault(room)) == 0, "still joined");
        }

        // Leaves if still in; the clock back (other tests compare server and client times).
        static void Out()
        {
            if (Scene.gameObject.activeSelf) UiInput.Click(Find("common.nav.base"));
            FrameLoop.RunFor(300);
            lock (World.Lock) World.Skew = skew;
        }

        // Puts the point in the screen's top band (the only strip the stand-in's plain layout leaves
        // free of panels), then clicks it through the input system (button 1: right).
        static void ClickAt(Vector3 at, int button = 0)
        {
            var (cam, goal) = (Scene.Map.GetComponent<Camera>(), at);
            for (var i = 0; i < 2; i++)
            {
                Scene.Map.FlyTo(goal, 40);
                Until(() => (Scene.Map.Target - goal).magnitude < 0.02f && Mathf.Abs(Scene.Map.Distance - 40) < 0.05f, 5000);
                var ray = cam.ScreenPointToRay(new Vector2(Screen.width / 2f, Screen.height - 10));
                goal += at - (ray.origin + ray.direction * ((at.y - ray.origin.y) / ray.direction.y));
            }
            if (button == 0) { ClickWorld(cam, at); return; }
            var (m, p) = (UnityEngine.InputSystem.Mouse.current, cam.WorldToScreenPoint(at));
            m.SetPosition(new Vector2(p.x, p.y));
            FrameLoop.Step();
            foreach (var down in new[] { true, false }) { m.SetButton(1, down); FrameLoop.Step(); }
        }

        static void Press(string text)
        {
            See(() => Btn(text)?.enabledInHierarchy == true, "no button " + text);
            UiInput.Click(Btn(text));
        }

        /// <summary>J31, J38–J45, J49: marks; list pick, move, mine, quick attack, join, combat, recall.</summary>
        [Fact]
        public void HomeRoomShipsTakeOrdersAndFight()
        {
            var me = OnBase();
            string home = Session.RoomId, a, b, hx = "hx" + me;
            float sx, sy;
            var unread = -1;
            Action<int> onUnread = n => unread = n;
            lock (World.Lock)
            {
                var (p, fa) = (World.Players[me], World.Players[me].Fleets[0]);
                a = fa.Id;
                var fb = new GameServer.Fleet { Id = b = World.NextId("f"), OwnerId = me, Location = home, Dock = 1, X = fa.X, Y = fa.Y - 150 };
                fb.Units.Add(new GameServer.Unit { Uid = World.NextId("u"), DefId = "krazownik" });
                World.Refresh(p, fb);
                p.Fleets.Add(fb);
                Captains(p);
                p.Base.ShieldUntil = World.Now + 600_000;
                var r = World.Rooms[home];
                // Far: the join comes first; tough: it outlasts both.
                r.Hostiles.Add(new GameServer.Hostile { Id = hx, DefId = "torpedowiec", X = fa.X + (fa.X < r.W / 2 ? 1000 : -1000), Y = fa.Y, Hp = 1e5, MaxHp = 1e5 });
                (sx, sy) = ((float)fa.X, (float)fa.Y + 200);
            }
            ReportsWindow.UnreadChanged += onUnread;
            try
            {
                Enter(home, hx);
                // J38: bars, dome, border, badges, node icons.
                Assert.True(Part(Scene.Entities[a], "Paski").activeSelf, "no bars");
                var eb = Scene.Entities["b" + me];
                Assert.True(eb.Hex && eb.Badge == 2 && Part(eb, "Tarcza").activeSelf, "no badge or dome");
                Assert.NotNull(Scene.transform.Find("Pokój/Granica"));
                See(() => Root.Q(className: "room-badge") != null && Root.Q(className: "node-icon") != null, "no tags");

                // J39: the row selects the ship, opens its card; docked: no Return.
                See(() => Root.Q(a) != null, "no row");
                UiInput.Click(Root.Q(a));
                See(() => Title == "Cruiser" && Btn("views3d.room.ship.manage") != null, "no ship card");
                Assert.False(Shows("views3d.room.order.return") || Btn(Recall).enabledSelf);

                // J41: the sea sends it there; undocked, it offers Return and leaves a wake.
                ClickAt(Scene.World(sx, sy));
                See(() => Math.Abs(Live(a).tx - sx) < 3 && Math.Abs(Live(a).ty - sy) < 3, "no move target");
                See(() => Shows("views3d.room.order.return"), "no Return");
                See(() => Part(Scene.Entities[a], "Kilwater").activeSelf, "no wake");

                // J40 + J43: node card, Mine.
                var node = Scene.Entities.Values.First(e => e.Kind == "node");
                ClickAt(node.T.position);
                See(() => Title == "views3d.room.node", "no node card");
                Press("views3d.room.order.mine");
                See(() => Live(a).miningNodeId == node.Id, "not mining");

                // J42: a right-click attacks.
                ClickAt(Scene.Entities[hx].T.position, 1);
                See(() => Live(a).attackHostileId == hx, "no quick attack");

                // J39 + J40 + J45: the other ship; the hostile's card offers to join the fight.
                UiInput.Click(Root.Q(b));
                See(() => Root.Q(b).ClassListContains("selected"), "not selected");
                ClickAt(Scene.Entities[hx].T.position);
                See(() => Title == "views3d.room.hostile" && Shows("views3d.room.hostile.triangle"), "no hostile card");
                Press("views3d.room.order.joinHostile");
                See(() => Live(b).attackHostileId == hx, "did not join");

                // J44 + J49: effects, click hold, summary, report.
                See(() => Scene.Fx.GetComponentsInChildren<MeshRenderer>().Any(r => r.name == "Efekt"), "no effects", 20000);
                Assert.True(Scene.Fx.HoldLeft > 0);
                See(() => unread > 0, "no unread count");
                See(() => Shows("views3d.room.combat."), "no summary");

                // J31: Recall sends a ship away from its dock home, then is off; a voyage's turns back.
                UiInput.Click(Root.Q(a));
                Press(Recall);
                See(() => Live(a).docked && Btn(Recall)?.enabledSelf == false, "not home", 30000);
                Post("/api/fleet/travel", new { fleetId = b, target = "r2" });
                See(() => Root.Q(b)?.Q<Label>("where")?.text.Contains("→ ") == true, "not under way");
                UiInput.Click(Root.Q(b));
                Press(Recall);
                See(() => Srv(() => World.Players[me].Fleets[1].TravelTo) == home, "voyage not aborted");
                Leave(home);
            }
            finally
            {
                ReportsWindow.UnreadChanged -= onUnread;
                lock (World.Lock) World.Rooms[home].Hostiles.RemoveAll(h => h.Id == hx);
                Out();
            }
        }

        /// <summary>J38 + J40 + J46: the boss card opens a raid group (leader, countdown, star); it fights at the end.</summary>
        [Fact]
        public void BossRaidGroupFightsWhenItsCountdownEnds()
        {
            var me = OnBase();
            string a;
            lock (World.Lock) { var f = World.Players[me].Fleets[0]; (a, f.Location, f.Docked, f.State, f.X, f.Y) = (f.Id, "r2", false, "idle", 1500, 700); }
            try
            {
                Enter("r2", "b1");
                var boss = Scene.Entities["b1"];
                Assert.NotNull(Part(boss, "Łuna"));
                ClickAt(boss.T.position);
                See(() => Title == "views3d.room.boss" && Shows("views3d.room.raid.none") && Shows("views3d.room.boss.reward"), "no boss card");
                Press("views3d.room.order.bossRaidOpen");
                See(() => Live(a)?.attackBossId == "b1" && Shows("views3d.room.raid.startsIn"), "no group");
                Assert.InRange((long)All(Card).First(e => e.name == "eta").userData - Ui.Now, 290_000, 300_000);
                Assert.True(Shows("views3d.room.raid.leader") && Btn("views3d.room.order.bossRaidAddShip").enabledSelf);
                UiInput.Click(Btn("☆"));
                See(() => Btn("★") != null, "no star");
                // The clock ends with the ship at the boss: the group fights.
                See(() => Live(a) is { } f && Scene.State.bosses.TryGetValue("b1", out var x)
                    && Vector2.Distance(new(f.x, f.y), new(x.x, x.y)) < 62, "not at the boss");
                lock (World.Lock) World.Skew += 300_000;
                See(() => Shows("views3d.room.combat.") && Shows("views3d.room.raid.none"), "no raid fight", 20000);
                Leave("r2");
            }
            finally { Out(); lock (World.Lock) World.Rooms["r2"].Bosses.ForEach(b => (b.Hp, b.Shield) = (b.MaxHp, b.MaxShield)); }
        }

        /// <summary>J47 + J48: the flyer attacks the sky boss (banner, result); a second attack is cancelled.</summary>
        [Fact]
        public void FlyerAttacksSkyBossThenCancelsASecondAttack()
        {
            var me = OnBase();
            GameServer.Flyer fl;
            lock (World.Lock) { (fl = World.Players[me].Flyer).Unlocked = true; fl.Location = "s1"; World.Players[me].Visited.Add("s1"); }
            try
            {
                Enter("s1", "b3");
                See(() => Scene.Entities.ContainsKey("flyer-" + me), "no own flyer");
                ClickAt(Scene.Entities["b3"].T.position);
                See(() => Title == "Sky Sentinel", "no sky boss card");
                Press("views3d.flyer.attack");
                See(() => Srv(() => fl.Attack?.BossId) == "b3", "attack not taken");
                var bar = Root.Q(className: "kto-flyerbar");
                See(() => bar.style.display == DisplayStyle.Flex && Shows("views3d.flyer.banner"), "no banner");
                lock (World.Lock) World.Skew += 61_000;
                See(() => Shows("views3d.flyer.battle."), "no result");
                Assert.Equal(1, Srv(() => fl.Wins + fl.Losses));
                Press("views3d.flyer.attack");
                See(() => Srv(() => fl.Attack) != null, "no 2nd attack");
                Press("views3d.flyer.cancel");
                See(() => Srv(() => fl.Attack) == null, "not cancelled");
                Assert.Equal(2, Srv(() => fl.Tickets));
                Leave("s1");
            }
            finally { Out(); }
        }

        /// <summary>J51 + J48 + J50: resume reloads, the banner cancels, a dropped link rejoins, a refusal shows.</summary>
        [Fact]
        public void ResumeRefreshesAndADroppedLinkRejoins()
        {
            var me = OnBase();
            string home = Session.RoomId, a;
            GameServer.Player p;
            lock (World.Lock) (p, a) = (World.Players[me], World.Players[me].Fleets[0].Id);
            try
            {
                Enter(home, a);
                See(() => Shows(Srv(() => World.Rooms[home].Name)), "no title");
                FrameLoop.RunFor(1000);
                // An attack set meanwhile shows only if resume reloads the flyer (its timer waits a minute).
                var bar = Root.Q(className: "kto-flyerbar");
                lock (World.Lock) p.Flyer.Attack = new GameServer.FlyerAttack { BossId = "b3", RoomId = "s1", StartsAt = World.Now + 600_000, Slot = 1 };
                FrameLoop.SendFocus(true);
                See(() => bar.style.display == DisplayStyle.Flex, "no reload on resume", 3000);
                UiInput.Click(All(bar).OfType<Button>().First());
                See(() => Srv(() => p.Flyer.Attack) == null && bar.style.display == DisplayStyle.None, "not cancelled");

                // The socket breaks: the note, then a new screen joined again.
                var (view, row) = (View(), Root.Q(a));
                var c = Link(view).Room.Connection;
                ((WebSocket)c.GetType().GetField("socket", Own).GetValue(c)).Abort();
                See(() => Shows(Tr.T("unity.room.reconnecting")), "no note", 3000);
                See(() => Root.Q(a) is { } r && r != row && View() is { } v && v != view
                    && Link(v).Room?.Connection.IsOpen == true && Scene.Entities.ContainsKey(a), "did not rejoin");

                // J50: the server's refusal (a ship under repair) in the ticker.
                lock (World.Lock) p.Base.Repair = new GameServer.Job(a, World.Now + 3_600_000);
                var (x, y) = Srv(() => (p.Fleets[0].X, p.Fleets[0].Y));
                ClickAt(Scene.World((float)x, (float)y + 200));
                See(() => Shows("The ship is under repair"), "no refusal");
                Leave(home);
            }
            finally { lock (World.Lock) (p.Base.Repair, p.Flyer.Attack) = (null, null); Out(); }
        }
    }
}
