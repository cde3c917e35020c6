/*
 * Holds the signed-in player's state as statics and keeps the auth token in PlayerPrefs under a
 * key that depends on the server. Login, guest login and Resume all pass through Apply, which sets
 * Api.Token, the ids and name and saves the token; Forget clears them. SetProfile and SetVip raise
 * ProfileChanged only when a value actually changes.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>Bieżąca sesja gracza i konfiguracja serwera (/api/config).</summary>
    public static class Session
    {
        public static JObject Config;
        public static string PlayerId;
        public static string RoomId;
        public static string Name;
        public static string Avatar { get; private set; }
        public static int? VipLevel { get; private set; }

        public static event Action ProfileChanged;

        /// <summary>
        /// The plain key is used while Server keeps its initial value; any other server gets its
        /// own key, so tokens for different servers do not overwrite each other.
        /// </summary>
        static string TokenKey => Api.Server == "https://play.example"
            ? "kto.token" : "kto.token@" + Api.Server;

        // Status VIP może przyjść w trakcie sesji.
        public static void SetVip(int level)
        {
            if (VipLevel == level) return;
            VipLevel = level;
            ProfileChanged?.Invoke();
        }

        // Profil przychodzi z serwera; po zmianie powiadamiamy wszystkich,
        // którzy go pokazują, żeby się odświeżyli.
        public static void SetProfile(JObject profile)
        {
            var name = (string)profile["name"] ?? Name;
            var avatar = (string)profile["avatar"] ?? Avatar;
            // Missing fields fall back to the current values, and VIP ends at 0, so a profile
            // without vip right after login yields level 0 and still counts as a change, because
            // VipLevel was null.
            var vip = (int?)(profile["vip"] as JObject)?["level"] ?? VipLevel ?? 0;
            if (name == Name && avatar == Avatar && vip == VipLevel) return;
            Name = name; Avatar = avatar; VipLevel = vip;
            ProfileChanged?.Invoke();
        }

        public static async Task<JObject> LoadConfig() => Config = await Api.Get("/api/config");

        /// <summary>Spróbuj wrócić do gry tokenem z poprzedniej sesji.</summary>
        public static async Task<bool> Resume()
        {
            // Api.Token is set before the request so that the resume call carries the stored
            // token.
            var token = PlayerPrefs.GetString(TokenKey, "");
            if (string.IsNullOrEmpty(token)) return false;

            Api.Token = token;
            try
            {
                Apply(await Api.Post("/api/session/resume"));
                return true;
            }
            catch (ApiException e) when (e.Status == 401)
            {
                Forget();
                return false;
            }
        }

        /// <summary>Token z logowania przez przeglądarkę.</summary>
        public static void UseToken(string token) => PlayerPrefs.SetString(TokenKey, token);

        /// <summary>Logowanie natywne: serwer sprawdza identyfikator wystawiony przez dostawcę.</summary>
        public static async Task LoginWith(string provider, string credential, string name, string faction)
        {
            var body = provider == "apple"
                ? (object)new { appleToken = credential, name, faction }
                : new { telegramToken = credential, name, faction };
            Apply(await Api.Post("/api/session", body));
        }

        public static Task LinkWith(string provider, string credential)
        {
            var body = provider == "apple"
                ? (object)new { appleToken = credential }
                : new { telegramToken = credential };
            return Api.Post("/api/session/link", body);
        }

        /// <summary>Gość testowy.</summary>
        public static async Task LoginGuest(string name, string faction)
        {
            Apply(await Api.Post("/api/session", new { guest = true, name, faction }));
        }

        public static async Task Logout()
        {
            // An ApiException from logout is swallowed so that Forget still runs when the server
            // refuses or cannot be reached.
            try { await Api.Post("/api/logout"); } catch (ApiException) { }
            Forget();
        }

        static void Apply(JObject s)
        {
            Api.Token = (string)s["token"];
            PlayerId = (string)s["playerId"];
            RoomId = (string)s["galaxyRoomId"];
            Name = (string)s["name"];
            // Resetting these makes the next SetProfile treat them as new and raise
            // ProfileChanged.
            VipLevel = null; Avatar = null;
            PlayerPrefs.SetString(TokenKey, Api.Token);
            PlayerPrefs.Save();
        }

        public static void Forget()
        {
            Api.Token = null;
            VipLevel = null; Avatar = null;
            PlayerPrefs.DeleteKey(TokenKey);
            PlayerPrefs.Save();
        }

        public static int Era = 1;
    }
}
