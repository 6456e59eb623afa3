using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace PribeVo.Core;

/// <summary>
/// Per-game view model for data binding: it wraps a GameInfo and tracks install, progress and
/// runtime state, and every display string is derived from State, Progress and Info.
/// </summary>
public class GameVM : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises nothing when the value is unchanged by object.Equals. Otherwise it notifies the named
    /// property and then a null name, which makes bindings re-read every property, including
    /// derived ones like ActionText, StatusText and ListSuffix.
    /// </summary>
    void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        PropertyChanged?.Invoke(this, new(null));
    }

    /// <summary>
    /// Info must be assigned before Slug, Name, RegKey, StatusText or PlayTimeText is read, since
    /// they dereference it.
    /// </summary>
    GameInfo info = null!;
    public GameInfo Info { get => info; set => Set(ref info, value); }
    public string Slug => Info.Slug;
    public string Name => Info.Name;

    BitmapImage? cover;
    public BitmapImage? CoverImage { get => cover; set => Set(ref cover, value); }
    BitmapImage? hero;
    public BitmapImage? HeroImage { get => hero; set => Set(ref hero, value); }

    GameState state = GameState.NotInstalled;
    public GameState State { get => state; set => Set(ref state, value); }

    double progress;
    public double Progress { get => progress; set => Set(ref progress, value); }
    string progressText = "";
    public string ProgressText { get => progressText; set => Set(ref progressText, value); }

    // Runtime state
    public string? InstallDir { get; set; }
    /// <summary>
    /// InstallDir and ExeName are plain auto-properties that raise no change event; Changed() is
    /// the way to refresh bindings after setting them.
    /// </summary>
    public string? ExeName { get; set; }
    string? installedVersion;
    public string? InstalledVersion { get => installedVersion; set => Set(ref installedVersion, value); }

    /// <summary>
    /// Null unless both parts are set.
    /// </summary>
    public string? ExePath => InstallDir != null && ExeName != null ? Path.Combine(InstallDir, ExeName) : null;

    /// Registry key name the setup registers under: the installer file name
    /// up to "_Setup" or "_Update".
    public string RegKey
    {
        get
        {
            var file = Info.Installer?.File ?? "";
            var i = file.IndexOf("_Setup", StringComparison.OrdinalIgnoreCase);
            // An index of 0 is treated as not found, because it would give an empty key. For
            // example, "Foo_Setup.exe" gives "Foo".
            if (i <= 0) i = file.IndexOf("_Update", StringComparison.OrdinalIgnoreCase);
            // Fallback: the game name with everything that isn't alphanumeric stripped.
            return i > 0 ? file[..i]
                : new string(Name.Where(char.IsLetterOrDigit).ToArray());
        }
    }

    /// <summary>
    /// True for UpdateAvailable, Installed and Running; Queued, Downloading, Paused and
    /// Installing count as not installed.
    /// </summary>
    public bool IsInstalled => State is GameState.UpdateAvailable or GameState.Installed or GameState.Running;

    /// <summary>
    /// Progress is a fraction from 0 to 1, and the percentage is truncated, so 0.429 shows "42%".
    /// "Updating" is chosen when a version is already installed.
    /// </summary>
    public string ListSuffix => State switch
    {
        GameState.UpdateAvailable => "  -  Update available",
        GameState.Queued => "  -  Queued",
        GameState.Downloading => "  -  " + (InstalledVersion != null ? "Updating " : "Installing ") + (int)(Progress * 100) + "%",
        GameState.Paused => "  -  Paused",
        GameState.Installing => "  -  Installing " + (int)(Progress * 100) + "%",
        GameState.Running => "  -  Running",
        _ => "",
    };

    /// <summary>
    /// Paused is not busy but still shows progress, so a paused download keeps its bar while other
    /// actions stay available.
    /// </summary>
    public bool IsBusy => State is GameState.Downloading or GameState.Queued or GameState.Installing;
    public bool ShowProgress => State is GameState.Downloading or GameState.Paused or GameState.Queued or GameState.Installing;

    public string ActionText => State switch
    {
        GameState.NotInstalled => "INSTALL",
        GameState.UpdateAvailable => "UPDATE",
        GameState.Installed => "PLAY",
        GameState.Running => "RUNNING",
        GameState.Queued => "QUEUED",
        GameState.Downloading => "PAUSE",
        GameState.Paused => "RESUME",
        GameState.Installing => "INSTALLING",
        _ => "PLAY",
    };

    /// <summary>
    /// Installed shows the local version; UpdateAvailable shows the server's Info.Version.
    /// </summary>
    public string StatusText => State switch
    {
        GameState.NotInstalled => Info.Installer != null ? "Not installed · " + Format.Size(Info.Installer.Size) : "Download coming soon",
        GameState.Installed => "Installed · v" + InstalledVersion,
        GameState.UpdateAvailable => "Update to v" + Info.Version + " available",
        GameState.Running => "Playing now",
        GameState.Queued => "Waiting to download",
        GameState.Downloading => ProgressText,
        GameState.Paused => "Paused · " + (int)(Progress * 100) + "%",
        GameState.Installing => ProgressText,
        _ => "",
    };

    public string PlayTimeText => Format.PlayTime(Info.PlaySeconds);

    internal CancellationTokenSource? Cts;

    internal void Changed() => PropertyChanged?.Invoke(this, new(null));
}

public static class Format
{
    /// <summary>
    /// Uses binary thresholds: 5242880 gives "5 MB" and 1610612736 gives "1.5 GB".
    /// </summary>
    public static string Size(long b) => b < 1073741824L ? b < 1048576L ? (b / 1024.0).ToString("0") + " KB" : (b / 1048576.0).ToString("0") + " MB" : (b / 1073741824.0).ToString("0.0") + " GB";
    /// <summary>
    /// Whole minutes only. 3900 s gives "1h 05m played", and anything under 60 s gives "Not played
    /// yet".
    /// </summary>
    public static string PlayTime(long s) => s / 60 is var m && m >= 1 ? m >= 60 ? m / 60 + "h " + (m % 60).ToString("00") + "m played" : m + " min played" : "Not played yet";
    /// <summary>
    /// For example, 1999 gives "$19.99".
    /// </summary>
    public static string Price(int cents) => "$" + (cents / 100.0).ToString("0.00");
    /// <summary>
    /// Rounds up so the estimate never reads zero: 59.2 s gives "60 s left" and 125 s gives "3 min
    /// left".
    /// </summary>
    public static string Eta(double seconds) => seconds < 1 ? "almost done" : seconds < 60 ? ((int)seconds + 1) + " s left"
        : seconds < 3600 ? ((int)(seconds / 60) + 1) + " min left" : (seconds / 3600).ToString("0.0") + " h left";
    /// True if `server` is strictly newer than `installed`. Falls back to treating any
    /// difference as newer if either string isn't a dotted number.
    public static bool Newer(string server, string? installed)
    {
        // A missing installed version always counts as older, so the server version wins.
        if (string.IsNullOrEmpty(installed)) return true;
        // Version.TryParse needs at least major.minor, so "2" falls back to this case-insensitive
        // inequality test. Here "Beta" versus "beta" is not newer.
        if (!Version.TryParse(server, out var a) || !Version.TryParse(installed, out var b))
            return !string.Equals(server, installed, StringComparison.OrdinalIgnoreCase);
        // Compares numerically, so "1.2.10" is newer than "1.2.9".
        return a > b;
    }
}
