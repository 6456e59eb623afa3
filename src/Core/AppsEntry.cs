using Microsoft.Win32;

namespace PribeVo.Core;

/// <summary>
/// A game's Apps &amp; Features entry, written as SelfInstall writes the launcher's;
/// the game's uninstaller is Uninstall.exe in its folder.
/// </summary>
public static class AppsEntry
{
    static string KeyPath(string key) => $@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{key}";

    /// <summary>(InstallLocation, DisplayVersion), or (null, null) where there is no entry or no registry.</summary>
    public static (string, string) Find(string key)
    {
        try
        {
            using RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath(key));
            return (k?.GetValue("InstallLocation") as string, k?.GetValue("DisplayVersion") as string);
        }
        catch { return (null, null); }
    }

    public static void Write(string key, string name, string version, string dir, string exe, string site, long bytes)
    {
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath(key))!;
        k.SetValue("DisplayName", name);
        k.SetValue("DisplayVersion", version);
        k.SetValue("Publisher", "TELTATRA Games");
        k.SetValue("DisplayIcon", $"{exe},0");
        k.SetValue("InstallLocation", dir);
        k.SetValue("UninstallString", $"\"{Path.Combine(dir, "Uninstall.exe")}\"");
        k.SetValue("URLInfoAbout", site);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
    }

    public static void Remove(string key)
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(KeyPath(key), false); } catch { }
    }
}
