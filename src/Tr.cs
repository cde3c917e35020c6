/*
 * Turns keys into display text for the four supported languages and formats numbers to match. Load
 * fetches five catalog groups from the server and swaps them into one shared dictionary. T reads
 * that dictionary first, then the built-in table for Api.Lang, then built-in English, then returns
 * the key itself, and fills {name} placeholders. Plural picks a suffixed key only from what Load
 * brought in, and passes the count through Num. Num, Compact and Culture all follow Api.Lang, so
 * changing it changes both wording and separators at the next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Purchasing;

namespace KeelToOrbit {

// ---------------------------------------------------------------------- localization
// server/public/i18n/*.<lang>.js — the same JSON files web uses (the web app's I18N.js fetches
// exactly these paths). T() falls back to the built-in strings below for the current language,
// then to English, then to the raw key.

public static class Tr {
    /// <summary>
    /// Langs and LangNames are parallel arrays: LangNames[i] is the label shown for Langs[i], so
    /// reordering or adding to one means doing the same to the other.
    /// </summary>
    public static readonly string[] Langs = { "pl", "en", "es", "zh" };
    public static readonly string[] LangNames = { "Polski", "English", "Español", "中文" };
    /// <summary>
    /// Maps the device language onto one of the codes in Langs; all three Chinese variants give
    /// "zh", and any language not listed, including an unknown one, gives "en".
    /// </summary>
    public static string SystemLang() => Application.systemLanguage == SystemLanguage.Polish ? "pl"
        : Application.systemLanguage == SystemLanguage.Spanish ? "es"
        : Application.systemLanguage == SystemLanguage.Chinese
            || Application.systemLanguage == SystemLanguage.ChineseSimplified
            || Application.systemLanguage == SystemLanguage.ChineseTraditional ? "zh" : "en";

    /// <summary>
    /// The catalog from the last successful Load. It is empty until then, and it is the only source
    /// Has and Plural check.
    /// </summary>
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    /// <summary>
    /// Fallback text per language, used by T for any key the loaded catalog lacks, including every
    /// key before the first Load succeeds. Keys here hold {name} placeholders that callers fill
    /// through T's args.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> builtin =
        new Dictionary<string, Dictionary<string, string>> {
            ["pl"] = new Dictionary<string, string> {
                ["unity.offline"] = "Brak połączenia z serwerem gry ({server}). Sprawdź internet i spróbuj ponownie.",
                ["unity.retry"] = "Spróbuj ponownie", ["unity.server"] = "Serwer",
                ["unity.buildings"] = "Budynki", ["unity.level"] = "poz. {n}",
                ["unity.upgrade"] = "Rozbuduj", ["unity.upgrading"] = "Rozbudowa: {time}", ["unity.roomLevel"] = "Poziom",
                ["unity.shop.paying"] = "Dokończ płatność w przeglądarce, potem wróć tutaj i sprawdź płatność.",
                ["unity.shop.check"] = "Sprawdź płatność",
                ["unity.store.noteGoogle"] = "Płatność obsługuje Google Play — cena w Twojej walucie, rachunek wysyła Google.",
                ["unity.store.noteApple"] = "Płatność obsługuje App Store — cena w Twojej walucie, rachunek wysyła Apple.",
                ["unity.store.restore"] = "Przywróć zakupy",
                ["unity.store.restored"] = "Sklep oddał zakupy — te, których konto jeszcze nie miało, są już zaksięgowane.",
                ["unity.store.unavailable"] = "Ten zestaw nie jest jeszcze dostępny w sklepie telefonu.",
                ["unity.store.offline"] = "Sklep telefonu nie odpowiada — sprawdź połączenie i spróbuj ponownie.",
                ["unity.store.cancelled"] = "Zakup anulowany.",
                ["unity.store.failed"] = "Sklep odrzucił zakup ({reason}).",
                ["unity.store.deferred"] = "Zakup czeka na zatwierdzenie (np. rodzica). Zestaw przyjdzie, gdy sklep go zatwierdzi.",
                ["unity.login.google"] = "Zaloguj przez Google", ["unity.login.apple"] = "Zaloguj przez Apple",
                ["unity.login.browser"] = "Dokończ logowanie w przeglądarce…",
                ["unity.login.timeout"] = "Logowanie nie zostało dokończone — spróbuj jeszcze raz.",
                ["unity.login.backToGame"] = "Zalogowano — możesz zamknąć tę kartę i wrócić do gry.",
                ["unity.link.title"] = "Połącz konto",
                ["unity.link.hint"] = "Konto gościa istnieje tylko na tym urządzeniu. Połącz je z Google albo Apple — "
                    + "postęp zostanie, a zalogujesz się nim także na innych urządzeniach.",
                ["unity.link.google"] = "Połącz z Google", ["unity.link.apple"] = "Połącz z Apple",
                ["unity.room.reconnecting"] = "Połączenie z pokojem zerwane — łączę ponownie…",
                ["unity.gfx.hint"] = "Ustawienia wyświetlania pamięta to urządzenie — nie idą za kontem.",
                ["unity.view3d"] = "Widok 3D",
                ["unity.link.done"] = "Konto połączone — możesz się nim logować na innych urządzeniach.",
                ["unity.link.google.on"] = "Konto połączone z Google.", ["unity.link.apple.on"] = "Konto połączone z Apple.",
                ["unity.update.downloading"] = "Pobieram nową wersję gry ({version}) — {percent}%",
                ["unity.update.ready"] = "Nowa wersja gry gotowa — uruchom ponownie",
                ["unity.update.manual"] = "Jest nowa wersja gry ({version}) — pobierz ze strony",
                ["unity.update.failed"] = "Aktualizacja nie udała się — pobierz nową wersję ze strony",
                ["unity.update.title"] = "Aktualizacja gry", ["unity.update.launch"] = "Pobieram nową wersję ({version}) — {percent}%",
                ["unity.update.installing"] = "Instaluję wersję {version} — gra zaraz uruchomi się ponownie…",
            },
            ["en"] = new Dictionary<string, string> {
                ["unity.offline"] = "Cannot reach the game server ({server}). Check your connection and try again.",
                ["unity.retry"] = "Try again", ["unity.server"] = "Server",
                ["unity.buildings"] = "Buildings", ["unity.level"] = "lvl {n}",
                ["unity.upgrade"] = "Upgrade", ["unity.upgrading"] = "Upgrading: {time}", ["unity.roomLevel"] = "Level",
                ["unity.shop.paying"] = "Finish the payment in your browser, then come back here and check it.",
                ["unity.shop.check"] = "Check payment",
                ["unity.store.noteGoogle"] = "Payment is handled by Google Play — the price is in your currency and Google sends the receipt.",
                ["unity.store.noteApple"] = "Payment is handled by the App Store — the price is in your currency and Apple sends the receipt.",
                ["unity.store.restore"] = "Restore purchases",
                ["unity.store.restored"] = "The store returned your purchases — any your account did not have yet are now credited.",
                ["unity.store.unavailable"] = "This pack is not available in the phone store yet.",
                ["unity.store.offline"] = "The phone store is not responding — check your connection and try again.",
                ["unity.store.cancelled"] = "Purchase cancelled.",
                ["unity.store.failed"] = "The store declined the purchase ({reason}).",
                ["unity.store.deferred"] = "The purchase is waiting for approval (e.g. from a parent). The pack arrives once the store approves it.",
                ["unity.login.google"] = "Sign in with Google", ["unity.login.apple"] = "Sign in with Apple",
                ["unity.login.browser"] = "Finish signing in in your browser…",
                ["unity.login.timeout"] = "Sign-in was not completed — try again.",
                ["unity.login.backToGame"] = "Signed in — you can close this tab and return to the game.",
                ["unity.link.title"] = "Link account",
                ["unity.link.hint"] = "A guest account exists only on this device. Link it to Google or Apple — "
                    + "your progress stays, and you can sign in with it on other devices too.",
                ["unity.link.google"] = "Link Google", ["unity.link.apple"] = "Link Apple",
                ["unity.room.reconnecting"] = "Lost the connection to the room — reconnecting…",
                ["unity.gfx.hint"] = "Display settings are remembered by this device — they do not follow the account.",
                ["unity.view3d"] = "3D view",
                ["unity.link.done"] = "Account linked — you can sign in with it on other devices.",
                ["unity.link.google.on"] = "Account linked to Google.", ["unity.link.apple.on"] = "Account linked to Apple.",
                ["unity.update.downloading"] = "Downloading the new version of the game ({version}) — {percent}%",
                ["unity.update.ready"] = "New version of the game ready — restart",
                ["unity.update.manual"] = "A new version of the game is out ({version}) — download it from the website",
                ["unity.update.failed"] = "The update failed — download the new version from the website",
                ["unity.update.title"] = "Updating the game", ["unity.update.launch"] = "Downloading the new version ({version}) — {percent}%",
                ["unity.update.installing"] = "Installing version {version} — the game will restart in a moment…",
            },
            ["es"] = new Dictionary<string, string> {
                ["unity.offline"] = "No hay conexión con el servidor del juego ({server}). Comprueba internet e inténtalo de nuevo.",
                ["unity.retry"] = "Reintentar", ["unity.server"] = "Servidor",
                ["unity.buildings"] = "Edificios", ["unity.level"] = "niv. {n}",
                ["unity.upgrade"] = "Mejorar", ["unity.upgrading"] = "Mejora: {time}", ["unity.roomLevel"] = "Nivel",
                ["unity.shop.paying"] = "Completa el pago en el navegador, luego vuelve aquí y compruébalo.",
                ["unity.shop.check"] = "Comprobar pago",
                ["unity.store.noteGoogle"] = "El pago lo gestiona Google Play: el precio está en tu moneda y Google envía el recibo.",
                ["unity.store.noteApple"] = "El pago lo gestiona el App Store: el precio está en tu moneda y Apple envía el recibo.",
                ["unity.store.restore"] = "Restaurar compras",
                ["unity.store.restored"] = "La tienda devolvió tus compras: las que tu cuenta aún no tenía ya están acreditadas.",
                ["unity.store.unavailable"] = "Este paquete aún no está disponible en la tienda del teléfono.",
                ["unity.store.offline"] = "La tienda del teléfono no responde: comprueba la conexión e inténtalo de nuevo.",
                ["unity.store.cancelled"] = "Compra cancelada.",
                ["unity.store.failed"] = "La tienda rechazó la compra ({reason}).",
                ["unity.store.deferred"] = "La compra está pendiente de aprobación (p. ej., de un padre). El paquete llegará cuando la tienda la apruebe.",
                ["unity.login.google"] = "Iniciar sesión con Google", ["unity.login.apple"] = "Iniciar sesión con Apple",
                ["unity.login.browser"] = "Completa el inicio de sesión en el navegador…",
                ["unity.login.timeout"] = "No se completó el inicio de sesión: inténtalo de nuevo.",
                ["unity.login.backToGame"] = "Sesión iniciada: puedes cerrar esta pestaña y volver al juego.",
                ["unity.link.title"] = "Vincular cuenta",
                ["unity.link.hint"] = "La cuenta de invitado solo existe en este dispositivo. Vincúlala con Google o Apple: "
                    + "tu progreso se conserva y podrás iniciar sesión en otros dispositivos.",
                ["unity.link.google"] = "Vincular con Google", ["unity.link.apple"] = "Vincular con Apple",
                ["unity.room.reconnecting"] = "Se perdió la conexión con la sala — reconectando…",
                ["unity.gfx.hint"] = "Este dispositivo recuerda los ajustes de pantalla; no siguen a la cuenta.",
                ["unity.view3d"] = "Vista 3D",
                ["unity.link.done"] = "Cuenta vinculada: ya puedes iniciar sesión con ella en otros dispositivos.",
                ["unity.link.google.on"] = "Cuenta vinculada a Google.", ["unity.link.apple.on"] = "Cuenta vinculada a Apple.",
                ["unity.update.downloading"] = "Descargando la nueva versión del juego ({version}) — {percent}%",
                ["unity.update.ready"] = "Nueva versión del juego lista — reinicia",
                ["unity.update.manual"] = "Hay una nueva versión del juego ({version}) — descárgala desde la web",
                ["unity.update.failed"] = "La actualización falló — descarga la nueva versión desde la web",
                ["unity.update.title"] = "Actualizando el juego", ["unity.update.launch"] = "Descargando la nueva versión ({version}) — {percent}%",
                ["unity.update.installing"] = "Instalando la versión {version} — el juego se reiniciará enseguida…",
            },
            ["zh"] = new Dictionary<string, string> {
                ["unity.offline"] = "无法连接游戏服务器（{server}）。请检查网络后重试。",
                ["unity.retry"] = "重试", ["unity.server"] = "服务器",
                ["unity.buildings"] = "建筑", ["unity.level"] = "{n} 级",
                ["unity.upgrade"] = "升级", ["unity.upgrading"] = "升级中：{time}", ["unity.roomLevel"] = "等级",
                ["unity.shop.paying"] = "请在浏览器中完成付款，然后回到这里查看付款状态。",
                ["unity.shop.check"] = "查看付款",
                ["unity.store.noteGoogle"] = "由 Google Play 处理付款——价格以你的货币显示，收据由 Google 发送。",
                ["unity.store.noteApple"] = "由 App Store 处理付款——价格以你的货币显示，收据由 Apple 发送。",
                ["unity.store.restore"] = "恢复购买",
                ["unity.store.restored"] = "商店已返回你的购买——账号尚未拥有的部分现已入账。",
                ["unity.store.unavailable"] = "此礼包尚未在手机商店上架。",
                ["unity.store.offline"] = "手机商店没有响应——请检查网络后重试。",
                ["unity.store.cancelled"] = "购买已取消。",
                ["unity.store.failed"] = "商店拒绝了购买（{reason}）。",
                ["unity.store.deferred"] = "购买正在等待批准（例如家长批准）。商店批准后礼包即会到账。",
                ["unity.login.google"] = "使用 Google 登录", ["unity.login.apple"] = "通过 Apple 登录",
                ["unity.login.browser"] = "请在浏览器中完成登录…",
                ["unity.login.timeout"] = "登录未完成——请重试。",
                ["unity.login.backToGame"] = "登录成功——可以关闭此页面并返回游戏。",
                ["unity.link.title"] = "关联账号",
                ["unity.link.hint"] = "访客账号只存在于这台设备上。将其关联到 Google 或 Apple——进度会保留，也可以在其他设备上登录。",
                ["unity.link.google"] = "关联 Google", ["unity.link.apple"] = "关联 Apple",
                ["unity.room.reconnecting"] = "与房间的连接已断开——正在重新连接…",
                ["unity.gfx.hint"] = "显示设置保存在此设备上——不会随账号同步。",
                ["unity.view3d"] = "3D 视图",
                ["unity.link.done"] = "账号已关联——可以在其他设备上用它登录。",
                ["unity.link.google.on"] = "账号已关联 Google。", ["unity.link.apple.on"] = "账号已关联 Apple。",
                ["unity.update.downloading"] = "正在下载游戏新版本（{version}）— {percent}%",
                ["unity.update.ready"] = "游戏新版本已就绪 — 重新启动",
                ["unity.update.manual"] = "游戏有新版本（{version}）— 请从网站下载",
                ["unity.update.failed"] = "更新失败 — 请从网站下载新版本",
                ["unity.update.title"] = "正在更新游戏", ["unity.update.launch"] = "正在下载新版本（{version}）— {percent}%",
                ["unity.update.installing"] = "正在安装 {version} 版本 — 游戏即将重新启动…",
            },
        };

    /// <summary>
    /// Builds into a local dictionary so that a failed fetch or parse in any group throws before
    /// texts is touched, leaving the previous catalog in place.
    /// </summary>
    public static async Task Load(string lang) {
        var loaded = new Dictionary<string, string>();
        // Groups load in this order into one dictionary, so a key present in two groups keeps the
        // later group's value, e.g. social over common.
        foreach (var group in new[] { "common", "game", "views3d", "shop", "social" }) {
            var js = await Api.GetText($"/i18n/{group}.{lang}.js");
            // The file must contain "I18N.register(" followed by an object literal. Without the
            // marker the inner IndexOf returns -1, the outer IndexOf throws
            // ArgumentOutOfRangeException, and Load fails.
            int start = js.IndexOf('{', js.IndexOf("I18N.register(", StringComparison.Ordinal));
            // The object is taken to end at the file's last closing brace, so for
            // I18N.register({"a":"b"}); the slice is {"a":"b"} and the trailing ); is dropped.
            int end = js.LastIndexOf('}');
            // Comments inside the literal are skipped while parsing instead of becoming comment
            // tokens that would have to be filtered out.
            var settings = new JsonLoadSettings { CommentHandling = CommentHandling.Ignore };
            // Only string values are kept: a nested object or a number under a key is dropped
            // whole, so keys must sit flat in the file as "unity.level" does.
            foreach (var p in JObject.Parse(js.Substring(start, end - start + 1), settings).Properties())
                if (p.Value.Type == JTokenType.String) loaded[p.Name] = (string)p.Value;
        }
        // Replaces rather than merges, so keys of a previously loaded language that the new files
        // lack fall back to builtin instead of showing the old language.
        texts.Clear();
        foreach (var kv in loaded) texts[kv.Key] = kv.Value;
    }

    // I18N.t(key, params): {name} placeholders.
    public static string T(this string key, params (string, object)[] args) {
        // Lookup chain, e.g. Api.Lang "es" and a key absent from texts and builtin["es"]:
        // builtin["en"] is tried next, and if that also misses, the key itself is returned. An
        // Api.Lang with no builtin entry skips straight to English.
        if (!texts.TryGetValue(key, out var s) && !(builtin.TryGetValue(Api.Lang, out var b) && b.TryGetValue(key, out s))
            && !builtin["en"].TryGetValue(key, out s)) s = key;
        // Every occurrence of "{n}" is replaced for ("n", 3), giving "3". A null value replaces
        // the placeholder with nothing, and placeholders with no matching arg stay as literal
        // text.
        foreach (var (n, v) in args) s = s.Replace("{" + n + "}", v?.ToString());
        return s;
    }

    // Whether a key exists in the loaded catalog — for keys that may be absent (e.g. a newly added
    // pl/es/zh translation not in this APK build yet), so callers can fall back rather than show raw keys.
    public static bool Has(string key) => texts.ContainsKey(key);

    // I18N.plural(n, key) — pl has one/few/many branches, en/es one/other; resolved by language code
    // (zh takes "other" only).
    public static string Plural(double n, string key, params (string, object)[] args) {
        // Branches are tried in order until a loaded key ends in one of them. Outside Polish, zh
        // and every count but exactly 1 use "other" only, and 1 tries "one" then "other".
        string[] branches;
        if (Api.Lang == "pl") {
            // A fractional count such as 2.5 takes "other", then "many", regardless of its digits.
            bool integer = n % 1 == 0;
            // The cast truncates toward zero and Abs makes negative counts use the same last
            // digits. For example, 22 gives m10 2 and m100 22 (few), 12 gives m100 12 (many), and
            // -1 gives m10 1 (many, since only n == 1 is "one").
            long m10 = Math.Abs((long)n) % 10, m100 = Math.Abs((long)n) % 100;
            // Trace for integers: 1 → one; 3, 23 → few; 0, 5, 11–14, 25 → many. Each list ends in
            // a second branch to try when the first form is absent.
            branches = !integer ? new[] { "other", "many" }
                : n == 1 ? new[] { "one", "other" }
                : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? new[] { "few", "other" }
                : new[] { "many", "other" };
        } else branches = Api.Lang == "zh" || n != 1 ? new[] { "other" } : new[] { "one", "other" };
        // If no suffixed key is loaded, T receives the bare key. Because Has sees only texts, a
        // plural form held only in builtin is never chosen.
        string k = key;
        // The first loaded branch wins. For example, pl with n = 3, "x.few" absent and "x.other"
        // loaded resolves to "x.other".
        foreach (var b in branches) if (Has(key + "." + b)) { k = key + "." + b; break; }
        // The count goes first, ahead of the caller's args. T replaces in order, so a caller's own
        // "n" entry finds every {n} already filled.
        var all = new (string, object)[args.Length + 1];
        // The count is formatted through Num, so 3 becomes "3" and 2.5 becomes "2,5" under pl-PL.
        all[0] = ("n", Num(n));
        args.CopyTo(all, 1);
        return T(k, all);
    }

    /// <summary>
    /// Whole numbers get no decimals and any fraction gets exactly one: 3 → "3", 2.45 → "2.5"
    /// (culture rounding), 2.97 → "3" (whole once rounded), 1234.5 → "1,234.5" in en-US or
    /// "1 234,5" in pl-PL. The "N" format adds group separators.
    /// </summary>
    public static string Num(double n) => Num(n, Math.Round(n, 1, MidpointRounding.AwayFromZero) % 1 == 0 ? 0 : 1); // I18N.num: 1 decimal, no trailing .0
    /// <summary>
    /// "N" with the given decimals rounds to that many places and adds the culture's group
    /// separator, e.g. Num(1234, 0) gives "1,234" in en-US.
    /// </summary>
    public static string Num(double n, int decimals) => n.ToString("N" + decimals, Culture);

    // I18N.compact — short form for the resource badges from a million up.
    public static string Compact(double n) {
        // Rounds to one decimal first and shows the decimal only when one remains, e.g. 3.04 → 3.0
        // → "3" and 2.345678 → 2.3 → "2.3".
        string F(double x) { double c = Math.Round(x, 1); return Num(c, c % 1 == 0 ? 0 : 1); }
        // Floor drops any fraction before the threshold test, so 999,999.7 stays below a million
        // and shows as "999,999".
        double v = Math.Floor(n);
        // Below a million the full grouped number is shown. The short forms start exactly at
        // 1,000,000.
        if (v < 1e6) return Num(v);
        switch (Api.Lang) {
            // Polish switches from millions to billions at 1e9, e.g. 2,345,678 → "2,3 mln" (comma,
            // since Num follows pl-PL).
            case "pl": return v >= 1e9 ? F(v / 1e9) + " mld" : F(v / 1e6) + " mln";
            // Spanish has no billion step here: 3e9 shows as "3.000 M" under es-ES grouping.
            case "es": return F(v / 1e6) + " M";
            // Chinese counts in units of 1e4 below 1e8 and of 1e8 from there up, e.g. 12,345,678 →
            // 1234.5678 → 1234.6 → "1,234.6" plus the unit.
            case "zh": return v >= 1e8 ? F(v / 1e8) + "亿" : F(v / 1e4) + "万";
            // English and any other Api.Lang value use M up to 1e9 and B from there, e.g.
            // 3,000,000 → "3M".
            default: return v >= 1e9 ? F(v / 1e9) + "B" : F(v / 1e6) + "M";
        }
    }

    /// <summary>
    /// Evaluated on every access, so a change to Api.Lang takes effect at once; any code not listed
    /// formats as en-US.
    /// </summary>
    public static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.GetCultureInfo(
        Api.Lang == "pl" ? "pl-PL" : Api.Lang == "es" ? "es-ES" : Api.Lang == "zh" ? "zh-CN" : "en-US");
}
}
