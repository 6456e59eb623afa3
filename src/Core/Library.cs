/*
 * Keeps an observable list of the user's games in step with the server library and with what is
 * installed on this PC, and runs installs one at a time. Refresh pulls the server list, and Detect
 * works out each game's folder, version and state from the settings, the shared uninstall entry
 * and the game's uninstall.dat. Enqueue adds a game to a FIFO queue and starts Work. Work drains
 * the queue with Download, which resumes into a .part file and checks its hash, and then
 * InstallFrom, which unpacks the zip inside the setup program. Active, the queue and the
 * cancelling marker are shared between Cancel and Work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PribeVo.Core
{
    /// <summary>Downloads and installs games one at a time, and runs them
    /// through their own play passes.</summary>
    public static class Library
    {
        /// <summary>
        /// Bound by the UI; entries are matched to server games by Slug, so each slug appears once.
        /// </summary>
        public static readonly ObservableCollection<GameVM> Games = new ObservableCollection<GameVM>();
        /// <summary>
        /// Games waiting to install, in click order; the game being worked on is never in it, it is
        /// held in Active instead.
        /// </summary>
        private static readonly Queue<GameVM> queue = new Queue<GameVM>();
        /// <summary>
        /// Set while a Work loop is draining the queue, so that extra Work calls return at once.
        /// </summary>
        private static bool working;
        /// <summary>
        /// A game that was cancelled while it was Active; Work finishes the cancel once it has
        /// closed the file.
        /// </summary>
        private static GameVM cancelling;
        /// <summary>
        /// Fraction of the progress bar given to the download. InstallFrom maps extraction onto
        /// 0.72 to 1.0, so a download at 50% shows 0.35 and extraction at 50% shows 0.86.
        /// </summary>
        private const double DownloadShare = 0.7;

        /// <summary>
        /// Raised after each Refresh, whether it succeeded or failed.
        /// </summary>
        public static event Action Refreshed;
        /// <summary>
        /// Raised whenever the queue, Active or a progress value changes, so views can redraw.
        /// </summary>
        public static event Action ActivityChanged;

        public static GameVM Active { get; private set; }

        /// <summary>
        /// Message of the last failed install or update, set by Work.
        /// </summary>
        public static string LastError;
        public static string LastRefreshError;

        /// <summary>Reads the library and reconciles it with what is installed.</summary>
        public static async Task<string> Refresh(bool silent = false)
        {
            // Returns null on success, or the server's message on failure.
            var r = await Api.Library();
            Log.Write("library" + (silent ? " (background)" : "") + ": " + (r.Ok ? ((r.Games?.Count ?? 0) + " game(s)") : ("FAILED " + r.Message)));
            // Background refreshes that fail leave the list alone, but only if there is one; on
            // the first load the failure still goes through below.
            if (!r.Ok && silent && Games.Count > 0) return r.Message; // keep the old list on a transient blip
            // Always say why the list is empty, so an error screen greets the user
            // instead of a convincing-looking list of nothing.
            LastRefreshError = r.Ok ? null : "Couldn't load your library: " + r.Message;
            if (!r.Ok) { Refreshed?.Invoke(); return r.Message; }

            // Slugs the server still lists, used below to drop games that are gone.
            var keep = new HashSet<string>();
            foreach (var g in r.Games ?? new List<GameInfo>())
            {
                keep.Add(g.Slug);
                var vm = Games.FirstOrDefault(x => x.Slug == g.Slug);
                if (vm == null)
                {
                    vm = new GameVM { Info = g };
                    Games.Add(vm);
                    LoadImages(vm);
                }
                else
                {
                    // Images are only fetched again when a URL changed, because LoadImages goes to
                    // the network.
                    var imagesChanged = vm.Info.Cover != g.Cover || vm.Info.Hero != g.Hero;
                    vm.Info = g;
                    // Info was swapped in place, so views bound to it are told to read it again.
                    vm.Changed();
                    if (imagesChanged) LoadImages(vm);
                }
                // Busy, paused and running games keep their state, since Detect would overwrite it
                // with what it finds on disk.
                if (!vm.IsBusy && vm.State != GameState.Paused && vm.State != GameState.Running) Detect(vm);
            }
            // Games that are mid-install stay in the list even when the server dropped them, so
            // the worker is not left holding a removed entry.
            foreach (var vm in Games.Where(x => !keep.Contains(x.Slug) && !x.IsBusy).ToList()) Games.Remove(vm);

            // With auto update on, every game that Detect found out of date goes into the queue
            // right away.
            if (Settings.Current.AutoUpdate)
                foreach (var vm in Games.Where(x => x.State == GameState.UpdateAvailable).ToList()) Enqueue(vm);

            Refreshed?.Invoke();
            return null;
        }

        /// <summary>
        /// Started without being awaited; the images arrive whenever the loads finish.
        /// </summary>
        private static async Task LoadImages(GameVM vm)
        {
            vm.CoverImage = await Images.Load(vm.Info.Cover, 640);
            // When there is no hero image, the cover image is used in its place.
            vm.HeroImage = await Images.Load(vm.Info.Hero, 1600) ?? vm.CoverImage;
        }

        // ----- what is on this machine --------------------------------------

        /// <summary>Works out where a game is installed and what is there.</summary>
        public static void Detect(GameVM vm)
        {
            // Stays null when no folder is found, and NotInstalled follows.
            string dir = null;
            string version = null;
            // A folder the user chose, and saved in the settings, counts first, but only if it
            // still exists.
            if (Settings.Current.InstallDirs.TryGetValue(vm.Slug, out var chosen) && Directory.Exists(chosen)) dir = chosen;

            // The shared uninstall list also knows where a game was installed,
            // so folders not recorded in the settings are recognised too.
            var (loc, ver) = AppsEntry.Find(vm.RegKey);
            // Falls back to the shared uninstall entry's location when the settings have no usable
            // folder.
            if (dir == null && loc != null && Directory.Exists(loc)) dir = loc;
            // The entry's version is only trusted when the entry points at the same folder,
            // compared as full paths, ignoring case and a trailing backslash. For example,
            // D:\Games\X\ and d:\games\x match.
            if (dir != null && loc != null &&
                string.Equals(Path.GetFullPath(dir).TrimEnd('\\'), Path.GetFullPath(loc).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                version = ver;

            // The same record names the installed version and the launcher
            // executable, so there is one place to read both from. The shared
            // uninstall entry wins for the version, but the record is the only
            // place that knows the exe when that is not the game's own name.
            var exe = vm.Name + ".exe";
            // uninstall.dat holds key=value lines, as written by InstallFrom.
            if (dir != null)
            {
                try
                {
                    // Read errors are swallowed, so the defaults found so far are kept.
                    var record = Path.Combine(dir, "uninstall.dat");
                    if (File.Exists(record))
                        foreach (var l in File.ReadAllLines(record))
                        {
                            // Because of the version == null test, a version found through the
                            // shared entry is not overwritten by the record.
                            if (l.StartsWith("exe=")) exe = l.Substring(4).Trim();
                            else if (l.StartsWith("version=") && version == null) version = l.Substring(8).Trim();
                        }
                }
                catch { }
            }

            // All three are set even when nothing is found, which clears values left from an
            // earlier detect.
            vm.InstallDir = dir;
            vm.ExeName = exe;
            vm.InstalledVersion = version;

            // A game only counts as installed when its exe is actually in the folder.
            var has = dir != null && File.Exists(Path.Combine(dir, exe));
            Log.Write("detect " + vm.Slug + ": dir=" + (dir ?? "-") + " exe=" + exe + " found=" + has + " installed v=" + (version ?? "-") + " server v=" + vm.Info.Version);
            if (!has) { vm.State = GameState.NotInstalled; return; }
            // A running game is matched by exe name alone, so any process with that name counts.
            if (IsRunning(vm)) { vm.State = GameState.Running; return; }
            // Format.Newer decides whether the server version is ahead of the installed one; when
            // it is, the game shows as UpdateAvailable.
            vm.State = Format.Newer(vm.Info.Version, version) ? GameState.UpdateAvailable : GameState.Installed;
        }

        /// <summary>
        /// Any failure to list processes counts as not running.
        /// </summary>
        private static bool IsRunning(GameVM vm)
        {
            if (vm.ExeName == null) return false;
            try { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(vm.ExeName)).Length > 0; }
            catch { return false; }
        }

        // ----- what the buttons do ------------------------------------------

        public static void PrimaryAction(GameVM vm)
        {
            // The single main button does the action that fits the state: install or update, play,
            // pause, or resume from a pause.
            switch (vm.State)
            {
                case GameState.NotInstalled:
                case GameState.UpdateAvailable:
                    Enqueue(vm);
                    break;
                case GameState.Installed:
                    Play(vm);
                    break;
                case GameState.Downloading:
                    Pause(vm);
                    break;
                case GameState.Paused:
                    Enqueue(vm);
                    break;
            }
        }

        /// <summary>
        /// Games whose Installer is null have nothing to download, so the user gets a message and
        /// nothing is queued.
        /// </summary>
        public static void Enqueue(GameVM vm)
        {
            if (vm.Info.Installer == null) { Msg("The download for " + vm.Name + " isn't uploaded yet. Check back soon!"); return; }
            // A game that is already waiting or already being worked on is ignored, so it never
            // runs twice.
            if (queue.Contains(vm) || vm == Active) return;
            // A paused game keeps its progress, so the bar resumes where it stopped.
            if (vm.State != GameState.Paused) vm.Progress = 0;
            vm.State = GameState.Queued;
            queue.Enqueue(vm);
            ActivityChanged?.Invoke();
            // The worker is started without waiting for it; when one is already running, the
            // working flag makes this call return and the running loop picks up the new game.
            _ = Work();
        }

        /// <summary>
        /// Only cancels the token; Work sees the OperationCanceledException and keeps the .part
        /// file, which makes the game Paused.
        /// </summary>
        public static void Pause(GameVM vm) => vm.Cts?.Cancel();

        public static void Cancel(GameVM vm)
        {
            // Queue has no remove, so it is rebuilt in the same order without this game.
            if (queue.Contains(vm))
            {
                var keep = queue.Where(x => x != vm).ToList();
                queue.Clear();
                foreach (var x in keep) queue.Enqueue(x);
            }
            // While the game is Active the deletes below can fail on the open file, so Work calls
            // Cancel again once Active is null.
            if (vm == Active) cancelling = vm; // the worker still holds the partial file; it cancels again once it lets go
            vm.Cts?.Cancel();
            var file = vm.Info.Installer?.File;
            if (file != null)
                try
                {
                    // Both the partial file and a finished setup file are removed, so the next
                    // install starts from zero.
                    File.Delete(Path.Combine(Paths.Downloads, file + ".part"));
                    File.Delete(Path.Combine(Paths.Downloads, file));
                }
                catch { }
            // The worker still owns an Active game and sets its state when it finishes.
            if (vm != Active) Detect(vm);
            vm.Progress = 0;
            ActivityChanged?.Invoke();
        }

        /// <summary>
        /// Takes games off the queue one by one; an error in one game is shown and logged, and the
        /// next game still runs.
        /// </summary>
        private static async Task Work()
        {
            // Only one loop may drain the queue at a time.
            if (working) return;
            working = true;
            try
            {
                while (queue.Count > 0)
                {
                    var vm = queue.Dequeue();
                    Active = vm;
                    // Each run gets a fresh token, which Pause and Cancel trip.
                    vm.Cts = new CancellationTokenSource();
                    ActivityChanged?.Invoke();
                    var cancelled = false;
                    try
                    {
                        // Files of a running game cannot be replaced, so the install stops at once
                        // with a message for the user.
                        if (IsRunning(vm)) throw new InvalidOperationException("Close " + vm.Name + " first, then try again.");
                        CheckSpace(vm);
                        var setup = await Download(vm, vm.Cts.Token);
                        await InstallFrom(vm, setup);
                    }
                    catch (OperationCanceledException) { cancelled = true; }
                    catch (Exception e)
                    {
                        LastError = e.Message;
                        Log.Write("install/update FAILED " + vm.Slug + ": " + e);
                        Msg(vm.Name + ": " + e.Message);
                    }
                    // Active is cleared first, so that the Cancel call below takes its not-active
                    // path and sets the state.
                    Active = null;
                    // From here there are three outcomes: a cancel that was put off, which now
                    // deletes the files; a pause that left a .part file, which makes the game
                    // Paused; or anything else, which detects again from disk.
                    if (cancelling == vm) { cancelling = null; Cancel(vm); }
                    else if (cancelled && File.Exists(Path.Combine(Paths.Downloads, (vm.Info.Installer?.File ?? "x") + ".part")))
                        vm.State = GameState.Paused;
                    else
                        Detect(vm);
                    ActivityChanged?.Invoke();
                }
            }
            finally
            {
                // Cleared in finally, so a new Enqueue can start a worker even after an unexpected
                // throw.
                working = false;
                Active = null;
                ActivityChanged?.Invoke();
            }
        }

        /// <summary>
        /// Wants twice the installer size plus 200 MB free on the library drive, room for the setup
        /// file and the unpacked game. A 1 GB installer needs about 2.2 GB.
        /// </summary>
        private static void CheckSpace(GameVM vm)
        {
            try
            {
                var need = vm.Info.Installer.Size * 2 + 200 * 1024 * 1024;
                // Checks the drive that holds the library folder, not the one that holds the
                // downloads.
                var root = Path.GetPathRoot(Path.GetFullPath(Settings.Current.LibraryFolder));
                var d = new DriveInfo(root);
                // Only the IOException thrown here escapes; any other failure to read the drive
                // skips the check.
                if (d.AvailableFreeSpace < need)
                    throw new IOException("Not enough disk space on " + root.TrimEnd('\\') + ". " + Format.Size(need) + " needed, " + Format.Size(d.AvailableFreeSpace) + " free.");
            }
            catch (IOException) { throw; }
            catch { }
        }

        // ----- download and verify ------------------------------------------

        private static async Task<string> Download(GameVM vm, CancellationToken ct)
        {
            // Returns the path of the finished, verified setup file.
            var f = vm.Info.Installer;
            Directory.CreateDirectory(Paths.Downloads);
            var dest = Path.Combine(Paths.Downloads, f.File);
            var part = dest + ".part";
            // A setup file of the full expected size is taken as already downloaded, and no hash
            // check is done on it.
            if (File.Exists(dest) && new FileInfo(dest).Length == f.Size) return dest;

            vm.State = GameState.Downloading;
            vm.ProgressText = "Connecting to the server...";
            ActivityChanged?.Invoke();

            var clock = Stopwatch.StartNew();
            var attempt = 0;
            // Each pass resumes from the current length of the .part file.
            while (true)
            {
                var have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A partial file longer than the expected size cannot be right, so the download
                // starts over.
                if (have > f.Size) { File.Delete(part); have = 0; }
                if (have == f.Size) break;

                try
                {
                    var req = Api.Request(HttpMethod.Get, Api.DownloadUrl(vm.Slug, "full"));
                    // Asks the server only for the bytes still missing.
                    if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                    Log.Write("download " + vm.Slug + " from byte " + have + " of " + f.Size);
                    using var res = await Api.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // An error status is not retried; the server's JSON message is shown when it
                    // can be read.
                    if (!res.IsSuccessStatusCode)
                    {
                        var body = await res.Content.ReadAsStringAsync(ct);
                        string why = null;
                        try { why = System.Text.Json.JsonSerializer.Deserialize<ApiResult>(body, Api.Json)?.Message; } catch { }
                        throw new InvalidOperationException(why ?? $"The download failed ({(int)res.StatusCode}).");
                    }
                    // A server that ignores the Range request and sends 200 sends the whole file,
                    // so have drops to 0 and the file is created anew.
                    if (have > 0 && res.StatusCode != HttpStatusCode.PartialContent) have = 0;

                    // The Dispatcher is read here, on the calling context, because the copy loop
                    // below runs on the thread pool.
                    var ui = Application.Current.Dispatcher;
                    var startHave = have;
                    await Task.Run(async () =>
                    {
                        using var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                        using var dst = new FileStream(part, startHave > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                        var buf = new byte[1 << 20];
                        long done = startHave;
                        var t0 = clock.Elapsed.TotalSeconds;
                        double lastUi = 0;

                        int n;
                        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                        {
                            dst.Write(buf, 0, n);
                            done += n;
                            var now = clock.Elapsed.TotalSeconds;
                            // Progress is pushed at most every 0.25 s, except for the final chunk,
                            // so the bar always reaches the end.
                            if (now - lastUi < 0.25 && done < f.Size) continue;
                            lastUi = now;
                            // Speed only counts bytes from this pass, over at least 0.5 s, so the
                            // first chunks do not show a huge rate.
                            var rate = (done - startHave) / Math.Max(0.5, now - t0);
                            var p = (double)done / f.Size;
                            var text = "Downloading " + (int)(p * 100) + "% · " + Format.Size(done) + " of " + Format.Size(f.Size) + " · " + Format.Size((long)rate) + "/s · " + Format.Eta((f.Size - done) / Math.Max(1, rate));
                            await ui.InvokeAsync(() => { vm.Progress = p * DownloadShare; vm.ProgressText = text; ActivityChanged?.Invoke(); }, DispatcherPriority.Background);
                        }
                    }, ct);
                    // A pass that ended without error leaves the loop; the length check after the
                    // loop catches a stream that ended early.
                    break;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) when (e is IOException || e is HttpRequestException)
                {
                    // Dropped connections are retried with delays of 2, 5, 8 and 11 s; a fifth
                    // failure gives up, and the .part file stays so Resume can continue it.
                    if (attempt >= 4) throw new IOException("The download keeps getting interrupted. Check your internet and press Resume.");
                    vm.ProgressText = "Connection dropped, retrying...";
                    await Task.Delay(TimeSpan.FromSeconds(2 + attempt * 3), ct);
                }
                // Only reached after a retried failure, because a successful pass breaks out
                // above.
                attempt++;
            }

            if (new FileInfo(part).Length != f.Size) throw new IOException("The download didn't finish. Press Resume to continue it.");

            vm.ProgressText = "Almost there: checking the download...";
            vm.Progress = DownloadShare;
            ActivityChanged?.Invoke();
            // When the server gives no hash, the file is accepted without a check.
            var h = await Api.FileHash(vm.Slug, "full");
            if (h.Ok && !string.IsNullOrEmpty(h.Sha256))
            {
                var got = await Task.Run(() => { using var s = File.OpenRead(part); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }, ct);
                if (!string.Equals(got, h.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A corrupt file is deleted, so the next try downloads it again from the
                    // start.
                    File.Delete(part);
                    throw new IOException("The download was damaged on the way. Press Install to download it again.");
                }
            }
            // The file only gets its final name after it has been checked, so an existing dest
            // file is one that passed.
            File.Move(part, dest, true);
            return dest;
        }

        // ----- install and update -------------------------------------------

        private static async Task InstallFrom(GameVM vm, string setupExe)
        {
            // Extraction takes the last 28% of the bar, starting at 0.72.
            vm.State = GameState.Installing;
            vm.Progress = 0.72;
            vm.ProgressText = "Setting up the game...";
            ActivityChanged?.Invoke();

            // Progress<T> is created on the calling thread, so its callbacks run back on that
            // context while the extraction runs on the pool.
            IProgress<(double pct, string text)> progress = new Progress<(double pct, string text)>(p =>
            {
                vm.Progress = 0.72 + p.pct * 0.28;
                vm.ProgressText = p.text;
                ActivityChanged?.Invoke();
            });

            // Keeps the folder of an existing install; a new install goes into the library folder
            // under the game's name.
            string dir = vm.InstallDir;
            var serverVersion = vm.Info.Version;
            // Returns the full path of the folder the game was installed into.
            var final = await Task.Run(() =>
            {
                // Payload.Find gives the offset and length of the zip carried in the setup
                // program.
                if (!Payload.Find(setupExe, out var start, out var len))
                    throw new InvalidDataException("That setup file has no game inside it. Ask TELTATRA Games support.");
                var info = Payload.ReadInfo(setupExe, start, len);
                var name = info.TryGetValue("name", out var n) && n.Length > 0 ? n : vm.Name;
                // The version from the server wins over the one in the payload, with "0" as the
                // last fallback.
                var version = !string.IsNullOrWhiteSpace(serverVersion) ? serverVersion : info.TryGetValue("version", out var v) && v.Length > 0 ? v : "0";
                var exe = info.TryGetValue("exe", out var e) && e.Length > 0 ? e : name + ".exe";
                var site = info.TryGetValue("site", out var s) && s.Length > 0 ? s : Api.Base.TrimEnd('/');
                var slug = info.TryGetValue("game", out var sl) && sl.Length > 0 ? sl : vm.Slug;

                // Made absolute so the prefix check below compares full paths.
                if (dir == null) dir = Path.Combine(Settings.Current.LibraryFolder, name);
                dir = Path.GetFullPath(dir);
                Directory.CreateDirectory(dir);

                long total = 0;
                using (var src = File.OpenRead(setupExe))
                using (var arch = new ZipArchive(new SubStream(src, start, len), ZipArchiveMode.Read))
                {
                    // The total is taken first so that progress can be a fraction of all the
                    // bytes.
                    foreach (var en in arch.Entries) total += en.Length;
                    var buf = new byte[1 << 20];
                    long done = 0;
                    var clock = Stopwatch.StartNew();
                    long lastUi = 0;
                    foreach (var en in arch.Entries)
                    {
                        // The payload's own info entry is metadata and is not unpacked.
                        if (Payload.IsInfoEntry(en.FullName)) continue;
                        var target = Path.GetFullPath(Path.Combine(dir, en.FullName.Replace('/', '\\')));
                        // The separator is added so that a sibling folder such as Game2 does not
                        // pass a prefix test meant for Game.
                        if (!target.StartsWith(Path.TrimEndingDirectorySeparator(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // never write outside the game folder
                        // A name ending in a slash is a folder entry and has no data.
                        if (en.FullName.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using var from = en.Open();
                        using var to = File.Create(target);
                        int read;
                        while ((read = from.Read(buf, 0, buf.Length)) > 0)
                        {
                            to.Write(buf, 0, read);
                            done += read;
                            // Reports at most every 150 ms, except at the end.
                            if (clock.ElapsedMilliseconds - lastUi < 150 && done < total) continue;
                            lastUi = clock.ElapsedMilliseconds;
                            progress.Report((total > 0 ? (double)done / total : 1, "Setting up the game · " + Format.Size(done) + " of " + Format.Size(total)));
                        }
                    }
                }

                // Keep the setup program, without the game inside it, as the
                // game's uninstaller.
                using (var fs = File.OpenRead(setupExe))
                using (var d = File.Create(Path.Combine(dir, "Uninstall.exe")))
                    Payload.CopyN(fs, d, start);

                // Detect reads exe= and version= from this file.
                File.WriteAllText(Path.Combine(dir, "uninstall.dat"),
                    "name=" + name + "\ndemo=0\nupdate=0\nversion=" + version + "\nsite=" + site + "\nexe=" + exe + "\ngame=" + slug + "\n");
                // Writes the shared uninstall entry that Detect also reads, with the unpacked
                // size.
                AppsEntry.Write(vm.RegKey, name, version, dir, Path.Combine(dir, exe), site, total);
                return dir;
            });

            // Saved after the install succeeds, so Detect finds the folder first next time.
            Settings.Current.InstallDirs[vm.Slug] = final;
            Settings.Current.Save();
            // The setup file is deleted once it is unpacked; if the delete fails, the file stays.
            try { File.Delete(setupExe); } catch { }
        }

        // ----- playing, uninstalling, the rest ------------------------------

        public static async Task Play(GameVM vm, bool skipUpdate = false)
        {
            // Detects first so that the choices below act on the disk as it is now.
            Detect(vm);
            if (vm.State == GameState.Running) return;
            if (vm.State == GameState.NotInstalled) { Enqueue(vm); return; }
            // With auto update on, an out-of-date game is updated first unless the caller asks to
            // skip it.
            if (vm.State == GameState.UpdateAvailable && Settings.Current.AutoUpdate && !skipUpdate) { Enqueue(vm); return; }

            // The server must grant a pass before each launch; a refusal is shown, and the library
            // is refreshed in case ownership changed.
            var pass = await Api.PlayPass(vm.Slug);
            if (!pass.Ok || string.IsNullOrEmpty(pass.Pass))
            {
                Log.Write("play pass refused for " + vm.Slug + ": " + pass.Message);
                Msg(pass.Message);
                _ = Refresh();
                return;
            }
            try
            {
                Log.Write("play " + vm.ExePath);
                // The pass goes to the game on its command line.
                var p = Process.Start(new ProcessStartInfo(vm.ExePath)
                {
                    WorkingDirectory = vm.InstallDir,
                    // The working directory above keeps the game's relative
                    // paths inside its own folder.
                    UseShellExecute = false,
                    Arguments = "-rckplay " + pass.Pass,
                });
                vm.State = GameState.Running;
                if (p != null)
                {
                    p.EnableRaisingEvents = true;
                    // Exited is raised off the UI thread, so the follow-up detect and refresh are
                    // sent to the Dispatcher.
                    p.Exited += (s, e) => Application.Current?.Dispatcher.InvokeAsync(() => { Detect(vm); _ = Refresh(); });
                }
            }
            catch (Exception e)
            {
                Msg("Couldn't start " + vm.Name + ": " + e.Message);
                Detect(vm);
            }
        }

        /// <summary>
        /// Removes the folder, the shared uninstall entry, the shortcuts and the saved folder; the
        /// game stays in the list.
        /// </summary>
        public static async Task Uninstall(GameVM vm)
        {
            Detect(vm);
            if (vm.State == GameState.Running) { Msg("Close " + vm.Name + " first."); return; }
            if (vm.InstallDir == null) return;
            if (MessageBox.Show(
                "Uninstall " + vm.Name + "?\n\nYour saves stay on this PC, and the game stays in your library to install again any time.",
                "TELTATRA Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var dir = vm.InstallDir;
            // Delete errors are swallowed here; the existence check below tells the user about any
            // files that were left.
            await Task.Run(() => { try { Directory.Delete(dir, true); } catch { } });
            AppsEntry.Remove(vm.RegKey);
            // Start menu and desktop shortcuts are looked for under the game's name.
            foreach (var lnk in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), vm.Name + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), vm.Name + ".lnk") })
                try { File.Delete(lnk); } catch { }
            Settings.Current.InstallDirs.Remove(vm.Slug);
            Settings.Current.Save();
            if (Directory.Exists(dir)) Msg("Some files in " + dir + " were in use and are still there. You can delete that folder yourself.");
            // Without a folder the game becomes NotInstalled.
            Detect(vm);
        }

        /// <summary>
        /// Does nothing when the game has no folder on disk.
        /// </summary>
        public static void OpenFolder(GameVM vm)
        {
            if (vm.InstallDir != null && Directory.Exists(vm.InstallDir))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + vm.InstallDir + "\""));
        }

        public static void OpenUrl(string url)
        {
            // Shell execute hands the URL to whatever the system has registered for it; any
            // failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Logs the text and shows it as a toast; it can be called from pool threads because the
        /// toast goes through the Dispatcher.
        /// </summary>
        private static void Msg(string text)
        {
            Log.Write("message: " + text);
            Application.Current?.Dispatcher.InvokeAsync(() => MainWindow.Instance?.Toast(text, true));
        }
    }
}
