/*
 * Builds the top bar of the base, galaxy and room screens and keeps its badges up to date. Build
 * puts together the screen-switch buttons, the given resource bar and extras, a news strip, the
 * window buttons and an FPS meter, then schedules a per-frame FPS tick and a chat poll every three
 * seconds. Handlers for report counts and profile changes are subscribed when the bar is attached
 * to a panel and removed when it is detached, at which point the scheduled work is paused and the
 * meter disposed. The missions button is kept in a static field so MissionNews can flag it from
 * elsewhere.
 */
using System;
using System.Threading.Tasks;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Górny pasek ekranów baza, galaktyka i pokój: przejścia między ekranami, surowce,
    /// przyciski ekranu, pasek wiadomości, licznik klatek i okna, których nic innego nie otwiera.
    /// </summary>
    public static class TopBar
    {
        /// <summary>
        /// Points at the missions button of the most recently built bar; missionNews holds the last
        /// flag so a newly built bar starts with it.
        /// </summary>
        static Button missions;
        static bool missionNews;

        /// <summary>Okrągły przycisk: ikona (klasa icon) i podpis (klasa cl).</summary>
        public static Button Round(string iconPath, string labelKey, Action onClick)
        {
            var button = new Button(onClick);
            button.AddToClassList("round");
            button.Add(Ui.Icon(iconPath, 24f));
            // The label ignores the pointer so clicks on it reach the button.
            var label = new Label(Tr.T(labelKey)) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("cl");
            button.Add(label);
            return button;
        }

        public static VisualElement Build(string page, VisualElement resBar, Action leaving, params VisualElement[] extra)
        {
            var bar = new VisualElement();
            bar.AddToClassList("kto-topbar");

            var screens = Ui.Row("screens",
                Go("base", "hud/baza", "common.nav.base", page, leaving, App.I.ShowBase),
                Go("galaxy", "hud/galaktyka", "common.nav.galaxy", page, leaving, App.I.ShowGalaxy),
                Go("room", "hud/dom", "common.nav.room", page, leaving, () => App.I.ShowRoom(Session.RoomId)));
            bar.Add(screens);
            bar.Add(resBar);
            bar.Add(Ui.Row("extra", extra));
            bar.Add(new News().El);

            var reports = Round("hud/raporty", "common.nav.reports", ReportsWindow.Open);
            var unread = new Label { pickingMode = PickingMode.Ignore };
            unread.AddToClassList("badge");
            reports.Add(unread);
            // The badge shows the count and is hidden at zero; the call with 0 below starts it
            // hidden until ReportsWindow reports.
            Action<int> onUnread = n => { unread.text = n > 0 ? Tr.Num(n) : ""; unread.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None; };
            onUnread(0);

            var chat = Round("hud/czat", "common.nav.chat", ChatWindow.Toggle);
            var profile = new Button(AccountWindow.Open);
            profile.AddToClassList("profile");
            Action drawProfile = () =>
            {
                profile.Clear();
                profile.Add(Ui.Icon("awatary/" + (Session.Avatar ?? "kapitan"), 28f));
                profile.Add(Ui.Text(Session.Name, "name"));
                // A null VipLevel fails the check, so the VIP tag shows only for a level above
                // zero.
                if (Session.VipLevel > 0) profile.Add(Ui.Text("VIP " + Tr.Num(Session.VipLevel.Value), "vip"));
            };
            drawProfile();

            missions = Round("hud/misje", "common.nav.missions", MissionsWindow.Open);
            missions.EnableInClassList("news", missionNews);
            var windows = Ui.Row("windows", missions,
                Round("hud/wydarzenia", "common.nav.events", EventsWindow.Open),
                Round("hud/ranking", "common.nav.ranking", RankingWindow.Open),
                reports,
                Round("hud/sklep", "common.nav.shop", () => ShopWindow.Open()),
                Round("hud/alians", "common.nav.alliance", () =>
                {
                    // Chooses the headquarters when the last social poll returned an alliance
                    // object, otherwise the join list.
                    if (Social.State?["alliance"] is Newtonsoft.Json.Linq.JObject) AllianceWindow.OpenHq();
                    else AllianceWindow.Open();
                }),
                chat, profile);
            bar.Add(windows);
            // Not awaited: the flyer button is inserted at the front of the row whenever the
            // request returns.
            _ = AddFlyer(windows);

            var fps = new FpsMeter();
            bar.Add(fps.El);
            // Every(0) runs the tick on each scheduler update.
            var tick = bar.schedule.Execute(() => fps.Tick(page)).Every(0);
            // With the box closed nothing else asks for new lines, so the bar does, at the chat's pace.
            var news = bar.schedule.Execute(async () =>
            {
                // While the chat is open this poll is skipped; an ApiException is ignored so the
                // schedule keeps running, and the chat button is flagged only while the chat is
                // closed and unread lines exist.
                if (!Social.ChatOpen) try { await Social.Poll(); } catch (ApiException) { }
                chat.EnableInClassList("news", !Social.ChatOpen && Social.Unread);
            }).Every(3000);

            // Subscribing on attach and unsubscribing on detach keeps static events from holding
            // on to a bar that left the screen.
            bar.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                ReportsWindow.UnreadChanged += onUnread;
                Session.ProfileChanged += drawProfile;
            });
            bar.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                ReportsWindow.UnreadChanged -= onUnread;
                Session.ProfileChanged -= drawProfile;
                tick.Pause();
                news.Pause();
                fps.Dispose();
            });
            // Started once so the report badge gets its first count.
            _ = ReportsWindow.Poll();
            return bar;
        }

        /// <summary>Zaznacza przycisk misji, gdy jest nagroda do odebrania.</summary>
        public static void MissionNews(bool claimable)
        {
            missionNews = claimable;
            // Before any bar is built there is no button; the flag is still kept for the first
            // one.
            missions?.EnableInClassList("news", claimable);
        }

        static Button Go(string target, string icon, string key, string page, Action leaving, Action show)
        {
            var button = Round(icon, key, () =>
            {
                // The current screen's leaving action runs before the target screen is shown.
                leaving?.Invoke();
                show();
            });
            // The "on" class marks the button of the screen now shown.
            button.EnableInClassList("on", target == page);
            return button;
        }

        static async Task AddFlyer(VisualElement windows)
        {
            try
            {
                // The button is added only when FlyerWindow.Relevant accepts the response; an API
                // error leaves the row without it.
                if (FlyerWindow.Relevant(await Api.Get("/api/flyer")))
                    windows.Insert(0, Round("hud/statek", "game.flyer.title", FlyerWindow.Open));
            }
            catch (ApiException) { }
        }
    }
}
