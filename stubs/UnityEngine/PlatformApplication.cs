// Stands in for the Unity engine: Application, Screen, SystemInfo and Debug on a plain .NET console host.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        WebGLPlayer = 17,
    }

    public enum SystemLanguage
    {
        Chinese = 6, Czech = 7, Dutch = 9, English = 10, French = 14, German = 15, Italian = 21,
        Japanese = 22, Korean = 23, Polish = 27, Portuguese = 28, Russian = 30, Spanish = 34,
        Ukrainian = 38, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42,
    }

    public static class Application
    {
        /// <summary>The platform the game believes it runs on; tests set a phone platform here.</summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => platform is RuntimePlatform.Android or RuntimePlatform.IPhonePlayer;
        /// <summary>Set by Quit(); the host program reads it to end its loop.</summary>
        public static bool quitRequested;
        public static event Action quitting;
        public static event Action<string> deepLinkActivated;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");

        public static SystemLanguage systemLanguage
        {
            get
            {
                var c = CultureInfo.CurrentUICulture;
                switch (c.TwoLetterISOLanguageName)
                {
                    case "pl": return SystemLanguage.Polish;
                    case "en": case "iv": return SystemLanguage.English;
                    case "es": return SystemLanguage.Spanish;
                    case "de": return SystemLanguage.German;
                    case "fr": return SystemLanguage.French;
                    case "it": return SystemLanguage.Italian;
                    case "pt": return SystemLanguage.Portuguese;
                    case "uk": return SystemLanguage.Ukrainian;
                    case "cs": return SystemLanguage.Czech;
                    case "ru": return SystemLanguage.Russian;
                    case "ja": return SystemLanguage.Japanese;
                    case "ko": return SystemLanguage.Korean;
                    case "nl": return SystemLanguage.Dutch;
                    case "zh":
                        var n = c.Name;
                        return n.Contains("Hant") || n.EndsWith("TW") || n.EndsWith("HK") || n.EndsWith("MO")
                            ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                    default: return SystemLanguage.Unknown;
                }
            }
        }

        /// <summary>Raises deepLinkActivated as the OS would when the app's scheme is opened.</summary>
        public static void ActivateDeepLink(string url) => deepLinkActivated?.Invoke(url);

        public static void Quit()
        {
            quitRequested = true;
            quitting?.Invoke();
        }

        // A browser of our own: keeps cookies, follows redirects only while they stay on this machine.
        static readonly HttpClient browser = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer(), UseProxy = false,
        }) { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Prints the address; an http address on this machine is also visited in the background,
        /// following redirects as a browser does (the sign-in flow ends on a loopback listener).
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
            if (!Local(url, out var uri)) return;
            Task.Run(async () =>
            {
                try
                {
                    for (int hop = 0; hop < 20; hop++)
                    {
                        using var res = await browser.GetAsync(uri);
                        await res.Content.ReadAsByteArrayAsync();
                        var code = (int)res.StatusCode;
                        if (code < 300 || code >= 400 || res.Headers.Location == null) return;
                        var next = new Uri(uri, res.Headers.Location);
                        if (!Local(next.AbsoluteUri, out uri)) return;
                    }
                }
                catch (Exception) { /* a browser shows an error page; nobody here is looking */ }
            });
        }

        static bool Local(string url, out Uri uri) =>
            Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == "http" && uri.IsLoopback;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static float dpi { get; set; } = 96f;

        /// <summary>Changes the window size the game sees (Screen.width/height, camera aspect, panels).</summary>
        public static void SetResolution(int width, int height, bool fullscreen = false)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
