/*
 * Drives the app's start against the in-process server through the harness: each test calls Reset
 * and Start, then polls the UI with Until until the expected screen appears. The first test starts
 * at an address the test expects no answer from, checks the offline card, then points the app at
 * the harness Url and retries into the login. The second changes the login card's language
 * dropdown and checks that a new card is built. The third sets the auto-login option and waits for
 * the base. Each setting the app keeps is read back from PlayerPrefs.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    /// <summary>App's start: the offline card and its retry, the language switch, the start options.</summary>
    public class StartFlowTests
    {
        /// <summary>
        /// The login card is the parent of the first TextField under the root; it is null while no
        /// text field is shown, which is how these tests tell the login from the offline card.
        /// </summary>
        static VisualElement LoginCard() => App.I.Root.Q<TextField>()?.parent;

        [Fact]
        public void OfflineCardRetriesIntoLogin()
        {
            Reset();
            const string dead = "http://127.0.0.1:9";
            // Start is given the unanswering address, so the expected first screen is the offline
            // card, not the login.
            Start(dead);
            var offline = Tr.T("unity.offline", ("server", dead));
            Assert.True(Until(() => Shows(offline)), "no offline card");
            Assert.NotEqual("unity.offline", offline);   // the built-in text, not the bare key
            Assert.Null(LoginCard());
            Assert.False(App.I.Scene3D.gameObject.activeSelf);

            // The server answers now: the same card's retry reaches the login screen.
            App.I.SetServer(Url + "/ ");
            // SetServer gets the Url with a trailing slash and space; the assert requires
            // Api.Server to hold the bare Url.
            Assert.Equal(Url, Api.Server);
            Click(Tr.T("unity.retry"));
            Assert.True(Until(() => LoginCard() != null), "retry did not reach the login screen");
            Assert.False(Shows(offline));
            // The retried address is expected to be stored under kto.server.
            Assert.Equal(Url, PlayerPrefs.GetString("kto.server"));
        }

        [Fact]
        public void LanguageSwitchRebuildsLoginInThatLanguage()
        {
            Reset();
            Start();
            Assert.True(Until(() => LoginCard() != null), "no login card");
            var before = LoginCard();
            Assert.Equal("en", Api.Lang);
            // Of the card's dropdowns exactly one must list Tr.LangNames; Single throws if none or
            // several do.
            var lang = before.Query<DropdownField>().ToList().Single(d => d.choices.SequenceEqual(Tr.LangNames));
            Assert.Equal("English", lang.value);

            // The index is the position of pl in Tr.Langs, and the value read back must be Polski,
            // so Tr.Langs and Tr.LangNames are expected to share an order.
            lang.index = Array.IndexOf(Tr.Langs, "pl");
            // Rebuilt means a different element; before.panel turning null then shows the old card
            // was detached rather than edited in place.
            Assert.True(Until(() => LoginCard() is VisualElement c && c != before), "login card not rebuilt");
            Assert.Equal("pl", Api.Lang);
            Assert.Null(before.panel);
            var after = LoginCard();
            Assert.Equal("Polski", after.Query<DropdownField>().ToList().Single(d => d.choices.SequenceEqual(Tr.LangNames)).value);
            // Built-in texts of the rebuilt card are the Polish ones.
            var google = Tr.T("unity.login.google");
            // Tr.T follows Api.Lang, so the key is translated again in English to prove the Polish
            // text differs, then the language is set back to pl before the screen is checked.
            Api.Lang = "en";
            Assert.NotEqual(Tr.T("unity.login.google"), google);
            Api.Lang = "pl";
            Assert.True(Shows(google));
            Assert.Equal("pl", PlayerPrefs.GetString("kto.lang"));
        }

        [Fact]
        public void AutoGuestOptionLogsInAndReachesBase()
        {
            Reset();
            Start();
            // Auto is set after Start; the wait below expects the login view to use it and clear
            // it to null.
            LoginView.Auto = "guest:Autopilot";   // as -login guest:Autopilot leaves it
            Assert.True(Until(() => Session.PlayerId != null && App.I.Scene3D.gameObject.activeSelf), "no base after auto login");
            Assert.Null(LoginView.Auto);
            lock (World.Lock) Assert.Equal("Autopilot", World.Players[Session.PlayerId].Name);
        }
    }
}
