namespace PribeVo.Core;

public static class Paths
{
    /// <summary>%LOCALAPPDATA%\TELTATRA Launcher — launcher data (settings, downloads).</summary>
    public static string Data => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELTATRA Launcher");

    public static string Cache => Path.Combine(Data, "cache");
    public static string Downloads => Path.Combine(Data, "downloads");

    /// <summary>Default location games install under (visible in Documents, not AppData).</summary>
    public static string DefaultLibrary => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "TELTATRA Games");

    /// <summary>
    /// Where the library folder used to default. Lingering settings that
    /// still point here move to <see cref="DefaultLibrary"/> on load.
    /// </summary>
    public static string OldDefaultLibrary => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
}
