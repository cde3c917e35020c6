/*
 * Runs a browser sign-in with PKCE: SignIn creates a random verifier, its SHA-256 challenge and a
 * random state, opens the server's start page with a return address, then waits for that address
 * to be called. On Android and iOS the return arrives as a deep link; elsewhere Loopback answers
 * on a loopback port. The returned query is parsed by Query, checked against the state, and its
 * code is exchanged together with the verifier for a credential through Api.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace KeelToOrbit
{
    /// <summary>
    /// Logowanie przez przeglądarkę: /auth startuje i prowadzi przez dostawcę,
    /// po drodze wpisuje w nasz adres powrotu jednorazowy kod. Kod wymieniamy w Api
    /// razem z weryfikatorem PKCE.
    ///
    /// Adres powrotu: schemat aplikacji na Androidzie i iOS, nasłuch na loopbacku
    /// na pozostałych platformach.
    /// </summary>
    public static class AppAuth
    {
        const int TimeoutMs = 300_000;
        const string Scheme = "keeltoorbit://auth";

        static bool Mobile =>
            Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;

        // WebGL zostaje przy przeglądarce i zwykłym /auth ze strony.
        public static bool Supported => Application.platform != RuntimePlatform.WebGLPlayer;

        /// <summary>Prowadzi całe logowanie i zwraca identyfikator do zalogowania.</summary>
        public static async Task<string> SignIn(string provider)
        {
            // 32 random bytes encode to a 43-character verifier; the challenge is the same
            // encoding of the verifier's SHA-256, so the server can later check the verifier it
            // receives against the challenge sent now.
            var verifier = B64(Random(32));
            string challenge;
            using (var sha = SHA256.Create()) challenge = B64(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // State ties the reply to this attempt; a reply with a missing or different state is
            // rejected below.
            var state = B64(Random(16));

            TcpListener listener = null;
            Action<string> onLink = null;
            string returnUrl;
            Task<string> back;

            if (Mobile)
            {
                var link = new TaskCompletionSource<string>();
                onLink = url =>
                {
                    if (url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                        link.TrySetResult(url);
                };
                // The handler is removed in finally, so links from a finished attempt are not
                // delivered to it.
                Application.deepLinkActivated += onLink;
                returnUrl = Scheme;
                back = link.Task;
            }
            else
            {
                // Port 0 lets the OS choose a free port, which is read back to build the return
                // address.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                returnUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/auth";
                back = Loopback(listener);
            }

            try
            {
                Application.OpenURL(Api.Server + "/auth/" + provider +
                    "/start?return=" + Uri.EscapeDataString(returnUrl) +
                    "&state=" + state + "&challenge=" + challenge + "&lang=" + Api.Lang);

                // Whichever task finishes first wins; on timeout, finally still stops the listener
                // or unhooks the link handler.
                if (await Task.WhenAny(back, Task.Delay(TimeoutMs)) != back)
                    throw new ApiException(0, Tr.T("unity.login.timeout"));

                var q = Query(await back);
                if (!q.TryGetValue("state", out var got) || got != state)
                    throw new ApiException(0, Tr.T("unity.login.timeout"));
                // The error is checked only after the state, so a provider error is reported only
                // when it belongs to this attempt; the message is shown in preference to the raw
                // error value.
                if (q.TryGetValue("error", out var error))
                    throw new ApiException(400, q.TryGetValue("message", out var msg) ? msg : error);

                q.TryGetValue("code", out var code);
                var res = await Api.Post("/api/auth/app/token", new { code, verifier });
                return (string)res["credential"];
            }
            finally
            {
                listener?.Stop();
                if (onLink != null) Application.deepLinkActivated -= onLink;
            }
        }

        /// <summary>
        /// Accepts connections until one requests a path under /auth; anything else gets a 404 and
        /// the loop continues. Only the first read of up to 8192 bytes is examined, and the request
        /// target is appended to the loopback host so Query can split it like a mobile link.
        /// </summary>
        static async Task<string> Loopback(TcpListener listener)
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var buffer = new byte[8192];
                var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                // przeglądarka najpierw pyta o ikonę - nie zamykamy przez nią logowania
                var line = Encoding.ASCII.GetString(buffer, 0, read).Split('\n')[0];
                var parts = line.Split(' ');
                if (parts.Length < 2 || !parts[1].StartsWith("/auth"))
                {
                    await Respond(stream, "404 Not Found", "");
                    continue;
                }
                await Respond(stream, "200 OK", Tr.T("unity.login.backToGame"));
                return "http://127.0.0.1" + parts[1];
            }
        }

        static async Task Respond(NetworkStream stream, string status, string text)
        {
            var body = Encoding.UTF8.GetBytes(
                "<!doctype html><html><head><meta charset=\"utf-8\">" +
                "<title>Keel to Orbit</title></head><body style=\"background:#0b0f14;color:#dbe5f0;" +
                "font-family:sans-serif;text-align:center;padding-top:20vh\"><h1>Keel to Orbit</h1>" +
                "<p>" + WebUtility.HtmlEncode(text) + "</p></body></html>");
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            await stream.WriteAsync(body, 0, body.Length);
        }

        /// <summary>
        /// Takes everything after the first ? and splits it on &amp;; pairs without = or with an
        /// empty name are skipped, + becomes a space before unescaping, and a repeated key keeps
        /// its last value. For example ?state=a%2Fb&amp;x gives state = a/b.
        /// </summary>
        static Dictionary<string, string> Query(string url)
        {
            var result = new Dictionary<string, string>();
            var i = url.IndexOf('?');
            if (i < 0) return result;
            foreach (var part in url.Substring(i + 1).Split('&'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0)
                    result[Uri.UnescapeDataString(part.Substring(0, eq))] =
                        Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return result;
        }

        static byte[] Random(int n)
        {
            var bytes = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Switches standard base64 to the URL-safe form: padding is trimmed, + becomes - and /
        /// becomes _.
        /// </summary>
        static string B64(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
