using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeVo.Core;

public class Settings
{
    public string LibraryFolder { get; set; } = Paths.DefaultLibrary;
    public bool AutoUpdate { get; set; } = true;
    // "Remember me" (and who it was last for) so reopening doesn't show the login.
    public bool RememberMe { get; set; } = true;
    public string LastLogin { get; set; } = "";
    /// <summary>Close to the tray instead of exiting.</summary>
    public bool CloseToTray { get; set; }
    /// <summary>True once the close/tray coachmark has been dismissed (button or the ×), so it never shows again.</summary>
    public bool TrayHintShown { get; set; }
    /// <summary>Chosen installation folder per game slug. Empty = create a game folder in the library folder.</summary>
    public Dictionary<string, string> InstallDirs { get; set; } = new();

    /// <summary>
    /// Loaded once, when the type is first used; edits persist only after Save.
    /// </summary>
    public static Settings Current = Load();

    static string FilePath => Path.Combine(Paths.Data, "settings.json");

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
                if (s is not null)
                {
                    // JSON with "InstallDirs": null would otherwise leave the dictionary null.
                    s.InstallDirs ??= new();
                    // A blank library folder, or the old default under Programs (trailing
                    // backslashes and case ignored), is moved to the current default.
                    if (string.IsNullOrWhiteSpace(s.LibraryFolder)
                        || string.Equals(Path.GetFullPath(s.LibraryFolder).TrimEnd('\\'),
                            Path.GetFullPath(Paths.OldDefaultLibrary).TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase))
                        s.LibraryFolder = Paths.DefaultLibrary;
                    return s;
                }
            }
        }
        catch { }
        // A missing, unreadable or malformed file falls back to defaults without an error.
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.Data);
            // The file is overwritten as a whole; a failed write is ignored and the earlier file
            // stays.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
