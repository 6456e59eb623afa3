using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace PribeVo.Core;

/// <summary>
/// Keeps the launcher installed on this PC: first (non-update) run copies it to
/// %LOCALAPPDATA%\Programs\TELTATRA Launcher, adds a Start-menu shortcut (plus a
/// desktop one on install), and registers an Apps & Features entry. Later
/// in-place updates apply there.
/// </summary>
public static class SelfInstall
{
    public const string RegKey = "PribeVo";

    public static string Dir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TELTATRA Launcher");
    public static string Exe => Path.Combine(Dir, "TELTATRA Launcher.exe");
    public static string Current => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;

    static string StartMenuLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TELTATRA Launcher.lnk");
    static string DesktopLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TELTATRA Launcher.lnk");

    public static bool IsInstalledCopy
        => string.Equals(Path.GetFullPath(Current), Path.GetFullPath(Exe), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If this isn't the installed copy, copies it into place, sets up shortcuts and
    /// the Apps &amp; Features entry, relaunches from there, and returns true (caller exits).
    /// </summary>
    public static bool InstallIfNeeded()
    {
        // Drops the exe kept back by the last update swap; it could not be deleted while it was
        // the running process, so it goes on the next start.
        try { File.Delete(Exe + ".old"); } catch { }

        if (IsInstalledCopy)
        {
            // Only the Start-menu shortcut is restored on later runs, so a desktop shortcut the
            // user deleted stays gone.
            EnsureShortcuts(desktop: false);
            try { WriteAppsEntry(); } catch { }
            return false;
        }

        try
        {
            Directory.CreateDirectory(Dir);
            // Overwrites any earlier installed copy, so running a newer download from elsewhere
            // replaces it.
            File.Copy(Current, Exe, overwrite: true);
            EnsureShortcuts(desktop: true);
            WriteAppsEntry();
            Log.Write($"installed launcher to {Exe}");

            // The caller exits once this returns true, and the copy started here becomes the
            // running launcher from the install folder.
            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true, WorkingDirectory = Dir });
            return true;
        }
        catch (Exception ex)
        {
            // A failed install leaves this copy running where it is, as a portable copy.
            Log.Write($"self-install skipped: {ex.Message}");
            return false;
        }
    }

    /// <summary>Missing shortcuts are re-made on the next run — deleting one can't strand the launcher.</summary>
    static void EnsureShortcuts(bool desktop)
    {
        try { if (!File.Exists(StartMenuLnk)) Shortcut(StartMenuLnk); } catch { }
        try { if (desktop && !File.Exists(DesktopLnk)) Shortcut(DesktopLnk); } catch { }
    }

    static void Shortcut(string lnk)
    {
        // The shortcut is made through the WScript.Shell COM object; where it isn't registered, no
        // shortcut is made and nothing is thrown.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = Exe;
        sc.WorkingDirectory = Dir;
        sc.IconLocation = $"{Exe},0";
        sc.Description = "TELTATRA Launcher: your TELTATRA Games library";
        sc.Save();
    }

    static void WriteAppsEntry()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(
            $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{RegKey}")!;
        key.SetValue("DisplayName", "TELTATRA Launcher");
        // Rewritten on every start of the installed copy so Apps & Features shows the running
        // version after an update swap.
        key.SetValue("DisplayVersion", App.VersionText);
        key.SetValue("Publisher", "TELTATRA Games");
        key.SetValue("DisplayIcon", $"{Exe},0");
        key.SetValue("InstallLocation", Dir);
        // The quoted path survives the space in the folder name; --uninstall is the argument the
        // uninstall entry passes back to the launcher.
        key.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
        key.SetValue("URLInfoAbout", "https://downloads.example/");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("EstimatedSize", 70000, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Everything the launcher put on this PC: its own data (cached info and artwork,
    /// settings, window state, the saved login), shortcuts, the Apps &amp; Features entry,
    /// and the installed copy itself. On-disk game copies were chosen by the user, so
    /// they stay.
    /// </summary>
    public static void Uninstall()
    {
        try { File.Delete(StartMenuLnk); } catch { }
        try { File.Delete(DesktopLnk); } catch { }
        // Passing false means a missing key is not an error.
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{RegKey}", false); } catch { }
        // Clear the saved login before the folder goes.
        Session.Clear();

        // Removing the folder this process runs from needs a little time after exit.
        try
        {
            // ping -n 4 waits about three seconds so this process can exit and release the exe
            // before rd removes the install folder and then the data folder.
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c ping -n 4 127.0.0.1 >nul & rd /s /q \"{Dir}\" & rd /s /q \"{Paths.Data}\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }

    // ── Updating the launcher ─────────────────────────────────────────────────
    // The server publishes the newest launcher at a small endpoint; when it's
    // newer than this build, the launcher downloads it beside itself and swaps
    // it in on restart. Only the installed copy updates itself — a portable copy
    // left behind in Downloads won't self-update.

    /// <summary>
    /// Checks for a launcher update, downloads it if there is one, and reports
    /// progress on the splash. Returns true only when a new launcher is staged and
    /// the restart into it is about to happen, so the caller quits first.
    /// </summary>
    public static async Task<bool> CheckForUpdate(Action<string, double>? report = null)
    {
        report ??= (_, _) => { };
        report("Checking for updates...", -1);
        LauncherInfo? info;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var res = await Api.Http.GetAsync(Api.Base + "launcher.php", cts.Token);
            string body = await res.Content.ReadAsStringAsync(cts.Token);
            info = JsonSerializer.Deserialize<LauncherInfo>(body, Api.Json);
        }
        catch (Exception ex)
        {
            Log.Write($"launcher update check failed: {ex.Message}");
            report("Couldn't reach the update server. Starting anyway...", -1);
            return false;
        }

        // Anything short of a valid, newer version with a download URL counts as up to date,
        // including an unparseable reply.
        if (info is null || !info.Ok || string.IsNullOrEmpty(info.Url) || !Format.Newer(info.Version, App.VersionText))
        {
            Log.Write($"launcher is up to date (v{App.VersionText}, server {info?.Version ?? "none"})");
            report($"TELTATRA Launcher is up to date · v{App.VersionText}", -1);
            return false;
        }

        if (!IsInstalledCopy)
        {
            // Portable copies don't update themselves; say where to get the new one
            // so the old file doesn't live on as a stale twin.
            Log.Write($"launcher update v{info.Version} available, but this copy isn't the installed one");
            report($"Version {info.Version} is out. Install TELTATRA Launcher to get updates.", -1);
            return false;
        }

        Log.Write($"launcher update {App.VersionText} -> {info.Version}");
        // The download goes to .new.part and is only renamed to .new after the size and hash
        // match, so UpdateReady never sees a partial file.
        string next = Exe + ".new";
        string part = next + ".part";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(20));
            using var res = await Api.Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            res.EnsureSuccessStatusCode();
            // Falls back to the server-reported size when no Content-Length is sent; with neither,
            // no progress is reported while downloading.
            long total = res.Content.Headers.ContentLength ?? info.Size;
            await using (var src = await res.Content.ReadAsStreamAsync(cts.Token))
            await using (var dst = File.Create(part))
            {
                var buf = new byte[64 * 1024];
                long got = 0;
                DateTime last = DateTime.MinValue;
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, cts.Token).ConfigureAwait(false);
                    got += n;
                    // Progress is reported at most about every 100 ms; for example, 30 MB of 60 MB
                    // reads as 50% (30 of 60 MB).
                    if (total > 0 && (DateTime.Now - last).TotalMilliseconds > 100)
                    {
                        last = DateTime.Now;
                        double f = (double)got / total;
                        report($"Downloading update v{info.Version}...  {(int)(f * 100)}%  ({got / 1048576} of {total / 1048576} MB)", f);
                    }
                }
            }

            report("Checking the download...", 1.0);
            if (info.Size > 0 && new FileInfo(part).Length != info.Size)
            {
                File.Delete(part);
                report("The update download was incomplete. Starting anyway...", -1);
                return false;
            }
            string hash = "";
            if (!string.IsNullOrEmpty(info.Sha256))
            {
                await using (var fs = File.OpenRead(part))
                    hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
            }
            // A missing hash rejects the download too, so an update is only staged with a matching
            // SHA-256.
            if (string.IsNullOrEmpty(info.Sha256) || !string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                report("The update download was damaged. Starting anyway...", -1);
                return false;
            }
            File.Move(part, next, overwrite: true);
            report($"Installing update v{info.Version}...", 1.0);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"launcher update download failed: {ex.Message}");
            try { File.Delete(part); } catch { }
            report("Couldn't download the update. Starting anyway...", -1);
            return false;
        }
    }

    /// <summary>True when this installed copy has a staged launcher update waiting.</summary>
    public static bool UpdateReady => IsInstalledCopy && File.Exists(Exe + ".new");

    /// <summary>
    /// Swaps the staged update in and relaunches; the caller must exit.
    /// A failed swap moves the previous exe back.
    /// </summary>
    public static bool ApplyUpdateAndRestart()
    {
        string staged = Exe + ".new";
        // UpdateReady also requires the installed copy, so a portable copy never swaps files in
        // the install folder.
        if (!UpdateReady) return false;
        const string previous = ".old";
        try
        {
            // Overwrite both regardless of leftovers.
            File.Move(Exe, Exe + previous, overwrite: true);
            File.Move(staged, Exe, overwrite: true);
            try { WriteAppsEntry(); } catch { }

            Process.Start(new ProcessStartInfo(Exe) { UseShellExecute = true, WorkingDirectory = Dir });
            return true;
        }
        catch (Exception ex)
        {
            Log.Write($"launcher update apply failed: {ex.Message}");
            try
            {
                // Restore the previous exe if the swap got applied half-way.
                if (!File.Exists(Exe) && File.Exists(Exe + previous))
                    File.Move(Exe + previous, Exe);
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Shape of the server's reply; missing fields keep their defaults: Ok false, empty strings,
    /// size 0.
    /// </summary>
    private sealed class LauncherInfo
    {
        public bool Ok { get; set; }
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
