/*
 * Checks the server config for a newer Windows build, downloads and verifies the zip into a temp
 * work folder, extracts it, and leaves the file swap to a cmd script that runs after the game
 * exits. AtLaunch handles startup and quits as soon as the new build is staged. Check runs on
 * Start's hourly schedule and defers the swap to Application.quitting. All state is static and
 * shared: stage selects the banner text in Show, download and progress feed both progress
 * displays, and applied keeps the script from being launched twice.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Aktualizacja bez klienta launchera: gra sama ściąga paczkę z serwera, a potem podmienia pliki PO swoim
    // zamknięciu: skrypt cmd czeka (tasklist) na PID gry, robocopy i opcjonalnie startuje nową wersję.
    // Nie da się podmienić czegoś, co siedzi otwarte — dlatego to nie w trakcie biegu.
    public static class Updater
    {
        static string version;
        /// <summary>
        /// Loaded once from a text resource and trimmed. A missing resource gives an empty string,
        /// which Newer treats as older than any parseable remote version.
        /// </summary>
        public static string Version => version ?? (version = (Resources.Load<TextAsset>("Wersja")?.text ?? "").Trim());
        /// <summary>
        /// Release builds always update; debug builds only when launched with -updater.
        /// </summary>
        static bool Enabled => !Debug.isDebugBuild || Environment.GetCommandLineArgs().Contains("-updater");
        /// <summary>
        /// Holds the downloaded zips, their .part files, the extracted folders and the swap script;
        /// Cleanup prunes old versions from here.
        /// </summary>
        static string WorkDir => Path.Combine(Path.GetTempPath(), "KeelToOrbit-aktualizacja");
        /// <summary>
        /// The parent of Application.dataPath; the script copies the new files into this folder.
        /// </summary>
        static string InstallDir => Path.GetDirectoryName(Application.dataPath);

        /// <summary>
        /// Downloading and Ready block new checks, Manual means the install folder is not writable,
        /// and Failed follows a download error or a relaunch with -updateFailed.
        /// </summary>
        enum Stage { Idle, Downloading, Ready, Manual, Failed }
        static Stage stage;
        static string target, staged, downloadUrl;
        static float progress;
        /// <summary>
        /// checking stops overlapping Check calls; applied makes Apply spawn the script at most
        /// once per run.
        /// </summary>
        static bool checking, applied;
        static Button banner;
        /// <summary>
        /// The in-flight request, kept so the UI timers can read downloadProgress; it is null
        /// whenever no download is running.
        /// </summary>
        static UnityWebRequest download;

        public static void Start(VisualElement root)
        {
            if (!Enabled) return;
            // The swap script passes -updateFailed when robocopy fails, so the banner shows the
            // failure and AtLaunch does not retry.
            if (Environment.GetCommandLineArgs().Contains("-updateFailed")) stage = Stage.Failed;
            Cleanup();
            // Sprawdzenie w trakcie gry co godzinę.
            root.schedule.Execute(() => { _ = Check(); }).StartingIn(3600000).Every(3600000);
            Show();
        }

        static async Task<JObject> Latest()
        {
            var cfg = await Api.Get("/api/config");
            // Returns null when the config has no downloads array or no entry with id "windows",
            // and callers treat null as no update.
            return (cfg["downloads"] as JArray)?.OfType<JObject>().FirstOrDefault(d => (string)d["id"] == "windows");
        }

        // Sprawdzenie przy starcie. Gdy jest nowsze i da się podmienić na miejscu (przeniesiona skrętka) — ściąga,
        // podmienia i restartuje ZANIM gracz zaloguje się do serwera, żeby pierwszą wersją nie dołączyć do świata.
        // Zwraca true, gdy gra będzie się zamykać (nie startować do logowania).
        public static async Task<bool> AtLaunch(VisualElement root)
        {
            if (!Enabled || stage == Stage.Failed) return false;
            VisualElement screen = null;
            try
            {
                var d = await Latest();
                var remote = (string)d?["version"];
                if (remote == null || !Newer(remote, Version)) return false;
                target = remote;
                // The config gives a server-relative URL.
                downloadUrl = Api.Server + (string)d["url"];
                // When files cannot be replaced in place, the banner offers a manual download
                // instead.
                if (!CanWrite(InstallDir)) { stage = Stage.Manual; Show(); return false; }
                screen = LaunchScreen(root, remote);
                stage = Stage.Downloading;
                progress = 0f;
                // A missing size becomes 0, which turns off the size check in Prepare.
                staged = await Prepare(downloadUrl, (string)d["sha256"], (long?)d["size"] ?? 0, remote);
                stage = Stage.Ready;
                Debug.Log($"Aktualizacja przy starcie: {Version} → {remote}");
                Apply(true);
                Application.Quit();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Aktualizacja przy starcie: " + e.Message);
                // Only a failure during the download marks Failed. A failure while fetching the
                // config leaves the stage unchanged, so a later Check can try again.
                if (stage == Stage.Downloading) stage = Stage.Failed;
                return false;
            }
            finally
            {
                download = null;
                // Runs on every outcome, including the successful return, so the launch screen
                // never stays on top.
                screen?.RemoveFromHierarchy();
                Show();
            }
        }

        static VisualElement LaunchScreen(VisualElement root, string remote)
        {
            var screen = new VisualElement();
            screen.AddToClassList("kto-center");
            var card = new VisualElement();
            card.AddToClassList("kto-card");
            card.Add(new Label(Tr.T("unity.update.title")) { name = "title" });
            var text = new Label();
            text.AddToClassList("text");
            card.Add(text);
            var bar = new VisualElement();
            bar.AddToClassList("update-bar");
            var fill = new VisualElement();
            fill.AddToClassList("fill");
            bar.Add(fill);
            card.Add(bar);
            screen.Add(card);
            root.Add(screen);
            // Polled every 200 ms. While progress is below 1 it shows a percentage, e.g. 0.374
            // rounds to 37. Once Prepare sets progress to 1, it switches to the installing text.
            void Refresh()
            {
                if (download != null) progress = download.downloadProgress;
                text.text = stage == Stage.Downloading && progress < 1f
                    ? Tr.T("unity.update.launch", ("version", remote), ("percent", Tr.Num(Mathf.Round(progress * 100))))
                    : Tr.T("unity.update.installing", ("version", remote));
                fill.style.width = Length.Percent(Mathf.Clamp01(progress) * 100f);
            }
            Refresh();
            screen.schedule.Execute(Refresh).Every(200);
            return screen;
        }

        public static void Attach(VisualElement root)
        {
            // The banner is built once and reused; a later Attach moves it to the new root.
            if (banner == null)
            {
                banner = new Button(Act);
                banner.AddToClassList("kto-update");
                banner.style.display = DisplayStyle.None;
                // The 500 ms timer copies downloadProgress so the banner percentage moves during a
                // background download.
                banner.schedule.Execute(() => { if (stage == Stage.Downloading) { if (download != null) progress = download.downloadProgress; Show(); } }).Every(500);
            }
            root.Add(banner);
            Show();
        }

        // Czy `a` jest nowsze niż `b`. Wersje są porządnym wersjonowaniem (major.minor.patch) i porównywane
        // jako wersje, nie jako łańcuchy: „0.2.11” > „0.2.9”.
        public static bool Newer(string a, string b) => System.Version.TryParse(a, out var va) && (!System.Version.TryParse(b, out var vb) || va > vb);

        public static async Task Check()
        {
            if (!Enabled || checking || applied || stage == Stage.Downloading || stage == Stage.Ready) return;
            checking = true;
            try
            {
                var d = await Latest();
                var remote = (string)d?["version"];
                if (remote == null || !Newer(remote, Version)) return;
                target = remote;
                downloadUrl = Api.Server + (string)d["url"];
                if (!CanWrite(InstallDir)) { stage = Stage.Manual; Show(); return; }
                stage = Stage.Downloading;
                progress = 0f;
                Show();
                staged = await Prepare(downloadUrl, (string)d["sha256"], (long?)d["size"] ?? 0, remote);
                stage = Stage.Ready;
                Debug.Log($"Aktualizacja: wersja {remote} gotowa w {staged}");
                // Removing the handler before adding it keeps ApplyOnQuit registered at most once.
                Application.quitting -= ApplyOnQuit;
                Application.quitting += ApplyOnQuit;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Aktualizacja: " + e.Message);
                if (stage == Stage.Downloading) stage = Stage.Failed;
            }
            finally { checking = false; download = null; Show(); }
        }

        static async Task<string> Prepare(string url, string sha256, long size, string ver)
        {
            Directory.CreateDirectory(WorkDir);
            var zip = Path.Combine(WorkDir, ver + ".zip");
            // A cached zip is reused only if its size matches (or the size is unknown) and its
            // hash matches; otherwise it is downloaded again.
            var have = File.Exists(zip) && (size <= 0 || new FileInfo(zip).Length == size) && await HashOk(zip, sha256);
            if (!have)
            {
                // The download goes to a .part file, so an interrupted transfer never looks like a
                // finished zip.
                var part = zip + ".part";
                using (var req = UnityWebRequest.Get(url))
                {
                    req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                    download = req;
                    var done = new TaskCompletionSource<bool>();
                    // Turns Unity's async operation into an awaitable Task.
                    req.SendWebRequest().completed += _ => done.TrySetResult(true);
                    await done.Task;
                    download = null;
                    progress = 1f;
                    if (req.result != UnityWebRequest.Result.Success) throw new Exception(req.error);
                }
                if (size > 0 && new FileInfo(part).Length != size) throw new Exception("zły rozmiar paczki");
                if (!await HashOk(part, sha256)) throw new Exception("zła suma SHA-256 paczki");
                // The verified file replaces any older zip of the same version only after both
                // checks pass.
                if (File.Exists(zip)) File.Delete(zip);
                File.Move(part, zip);
            }
            var dir = Path.Combine(WorkDir, ver);
            await Task.Run(() =>
            {
                // Extracts into an empty folder, because ExtractToDirectory throws when target
                // files already exist.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                ZipFile.ExtractToDirectory(zip, dir);
            });
            // The zip must contain a top-level "Keel to Orbit" folder with a file named like the
            // running executable; that folder becomes staged.
            var root = Path.Combine(dir, "Keel to Orbit");
            if (!File.Exists(Path.Combine(root, Path.GetFileName(ExePath)))) throw new Exception("w paczce nie ma pliku gry");
            return root;
        }

        /// <summary>
        /// With no hash given, verification passes. Otherwise the digest is hex-encoded, dashes are
        /// stripped and it is compared case-insensitively.
        /// </summary>
        static Task<bool> HashOk(string path, string sha256) => string.IsNullOrEmpty(sha256) ? Task.FromResult(true) : Task.Run(() =>
        {
            using var fs = File.OpenRead(path);
            using var hash = SHA256.Create();
            return string.Equals(BitConverter.ToString(hash.ComputeHash(fs)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase);
        });

        static bool CanWrite(string dir)
        {
            // Probes write access by creating and deleting a uniquely named empty file; any
            // exception counts as not writable.
            try { var t = Path.Combine(dir, $".kto-zapis-{Guid.NewGuid():N}"); File.WriteAllText(t, ""); File.Delete(t); return true; }
            catch (Exception) { return false; }
        }

        static string ExePath
        {
            // Falls back to the default executable name in InstallDir when MainModule is
            // unavailable.
            get { return System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(InstallDir, "Keel to Orbit.exe"); }
        }

        static void Act()
        {
            // Manual and Failed open the package URL, or a page on the server when no URL is known
            // yet (e.g. after a relaunch with -updateFailed). Idle and Downloading do nothing.
            if (stage == Stage.Ready) { Apply(true); Application.Quit(); }
            else if (stage == Stage.Manual || stage == Stage.Failed) Application.OpenURL(downloadUrl ?? (Api.Server + "/o-grze/#pobierz"));
        }

        /// <summary>
        /// On a normal quit the files are swapped without restarting the game.
        /// </summary>
        static void ApplyOnQuit() => Apply(false);

        // Skrypt podmieniający pliki — czeka (tasklist), aż proces gry o podanym PID się zakończy, kopiuje nową
        // wersję robocopy i opcjonalnie uruchamia grę ponownie. Gdy kopiowanie się nie uda — startuje grę z -updateFailed.
        static void Apply(bool restart)
        {
            // applied is set before the attempt, so a failed script launch is not retried.
            if (applied || staged == null) return;
            applied = true;
            try
            {
                var script = Path.Combine(WorkDir, "podmien.cmd");
                // The script takes positional arguments: PID, source, destination, executable,
                // restart flag and server. It polls tasklist about once a second, using ping as a
                // delay, and treats a robocopy exit code of 8 or more as failure.
                File.WriteAllText(script, string.Join("\r\n", new[]
                {
                    "@echo off",
                    "rem Keel to Orbit - podmiana plikow gry po jej zamknieciu (unity/Assets/Scripts/Net/Updater.cs)",
                    "set \"PID=%~1\"", "set \"SRC=%~2\"", "set \"DST=%~3\"", "set \"EXE=%~4\"", "set \"RUN=%~5\"", "set \"SERVER=%~6\"",
                    ":wait", "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)",
                    "robocopy \"%SRC%\" \"%DST%\" /E /R:10 /W:1 /NFL /NDL /NJH /NJS /NP >nul",
                    "if errorlevel 8 goto fail",
                    "if not \"%RUN%\"==\"restart\" exit /b 0",
                    "if \"%SERVER%\"==\"\" (start \"\" \"%EXE%\") else (start \"\" \"%EXE%\" -server \"%SERVER%\")",
                    "exit /b 0", ":fail",
                    "if \"%SERVER%\"==\"\" (start \"\" \"%EXE%\" -updateFailed) else (start \"\" \"%EXE%\" -updateFailed -server \"%SERVER%\")",
                    "exit /b 1", ""
                }));
                // A server is passed to the relaunched game only when it differs from a fixed
                // default address; an empty value relaunches without -server.
                var server = Api.Server == "https://play.example" ? "" : Api.Server;
                // The whole /c command sits in an extra pair of quotes so cmd keeps the quoted
                // paths intact.
                var arg = $"/c \"\"{script}\" {System.Diagnostics.Process.GetCurrentProcess().Id} \"{staged}\" \"{InstallDir}\" \"{ExePath}\" {(restart ? "restart" : "stay")} \"{server}\"\"";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", arg) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = WorkDir });
                Debug.Log($"Aktualizacja: podmiana na {target} po zamknięciu gry{(restart ? " i ponowne uruchomienie" : "")}");
            }
            catch (Exception e) { Debug.LogWarning("Aktualizacja: skrypt podmiany — " + e.Message); }
        }

        static void Cleanup()
        {
            try
            {
                if (!Directory.Exists(WorkDir)) return;
                foreach (var entry in Directory.EnumerateFileSystemEntries(WorkDir))
                {
                    var name = Path.GetFileName(entry);
                    // Strips ".zip" or ".zip.part" to get the version. Running 0.2.9, the entries
                    // "0.2.9.zip" and "0.2.3" are deleted and "0.2.11.zip.part" is kept. Names
                    // that are not versions, such as the script, are never touched.
                    var v = name.EndsWith(".zip") ? name.Substring(0, name.Length - 4) : name.EndsWith(".zip.part") ? name.Substring(0, name.Length - 9) : name;
                    if (System.Version.TryParse(v, out _) && !Newer(v, Version))
                    {
                        if (Directory.Exists(entry)) Directory.Delete(entry, true);
                        else File.Delete(entry);
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("Aktualizacja: sprzątanie — " + e.Message); }
        }

        static void Show()
        {
            if (banner == null) return;
            // Idle hides the banner, "busy" marks a running download and "warn" marks a failure.
            var v = target ?? "";
            banner.text = stage switch
            {
                Stage.Downloading => Tr.T("unity.update.downloading", ("version", v), ("percent", Tr.Num(Mathf.Round(progress * 100)))),
                Stage.Ready => Tr.T("unity.update.ready", ("version", v)),
                Stage.Manual => Tr.T("unity.update.manual", ("version", v)),
                Stage.Failed => Tr.T("unity.update.failed"),
                _ => ""
            };
            banner.EnableInClassList("busy", stage == Stage.Downloading);
            banner.EnableInClassList("warn", stage == Stage.Failed);
            banner.style.display = stage == Stage.Idle ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
