using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using PribeVo.Core;
using PribeVo.Views;
using Xunit;

namespace PribeVo.Tests;

static class TestHome
{
    /// <summary>Paths.Data and the library folder follow these, so nothing lands in the user's real folders.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "teltatra-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
    }

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "teltatra-tests-" + Environment.ProcessId, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A setup file as the website ships it: a setup program with the game's zip appended.</summary>
    public static byte[] SetupFile(byte[] program, Dictionary<string, string> files)
    {
        var zip = new MemoryStream();
        using (var arch = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
            {
                using var w = new StreamWriter(arch.CreateEntry(name).Open());
                w.Write(text);
            }
        return program.Concat(zip.ToArray()).ToArray();
    }
}

public class FormatTests
{
    [Fact]
    public void Sizes_play_time_and_time_left_read_as_the_tiles_show_them()
    {
        Assert.Equal("512 KB", Format.Size(512 * 1024));
        Assert.Equal("300 MB", Format.Size(300L * 1048576));
        Assert.Equal("1.5 GB", Format.Size(1610612736));
        Assert.Equal("Not played yet", Format.PlayTime(59));
        Assert.Equal("5 min played", Format.PlayTime(300));
        Assert.Equal("1h 02m played", Format.PlayTime(3725));
        Assert.Equal("almost done", Format.Eta(0.5));
        Assert.Equal("60 s left", Format.Eta(59.2));
        Assert.Equal("2 min left", Format.Eta(61));
        Assert.Equal("$19.99", Format.Price(1999));
    }

    [Fact]
    public void Newer_compares_dotted_versions_and_else_any_difference()
    {
        Assert.True(Format.Newer("1.10", "1.9"));
        Assert.False(Format.Newer("1.2", "1.2"));
        Assert.False(Format.Newer("1.1", "1.2"));
        Assert.True(Format.Newer("1.0", null));
        Assert.True(Format.Newer("beta-2", "beta-1"));
        Assert.False(Format.Newer("Beta", "beta"));
    }
}

public class GameVMTests
{
    static GameVM Game(string file = null, string name = "Star-Fall 2") => new()
    {
        Info = new GameInfo { Slug = "starfall2", Name = name, Version = "1.2", Installer = file == null ? null : new FileDto { File = file, Size = 1610612736 } },
    };

    [Fact]
    public void RegKey_is_the_installer_name_before_Setup_or_Update_else_the_letters_of_the_name()
    {
        Assert.Equal("StarFall2", Game("StarFall2_Setup_1.2.exe").RegKey);
        Assert.Equal("Orbit", Game("Orbit_Update.exe").RegKey);
        Assert.Equal("StarFall2", Game().RegKey);
        Assert.Equal("StarFall2", Game("_Setup.exe").RegKey);
    }

    [Fact]
    public void State_texts_follow_the_state()
    {
        var g = Game("StarFall2_Setup.exe");
        Assert.Equal(("INSTALL", "Not installed · 1.5 GB"), (g.ActionText, g.StatusText));
        Assert.Equal("Download coming soon", Game().StatusText);

        g.State = GameState.Paused; g.Progress = 0.437;
        Assert.Equal(("RESUME", "Paused · 43%"), (g.ActionText, g.StatusText));
        Assert.True(g.ShowProgress);
        Assert.False(g.IsInstalled);

        g.State = GameState.Downloading; g.Progress = 0.5; g.InstalledVersion = "1.1";
        Assert.Equal(("PAUSE", "  -  Updating 50%"), (g.ActionText, g.ListSuffix));

        g.State = GameState.UpdateAvailable;
        Assert.Equal(("UPDATE", "Update to v1.2 available"), (g.ActionText, g.StatusText));
        Assert.True(g.IsInstalled);

        g.State = GameState.Installed;
        Assert.Equal(("PLAY", "Installed · v1.1", ""), (g.ActionText, g.StatusText, g.ListSuffix));
    }
}

public class PatchSectionsTests
{
    [Fact]
    public void Patch_lines_group_by_heading_prefix_and_marker_in_a_fixed_order()
    {
        var s = NewsText.PatchSections("Version 1.2\r\n- loose line\n## Fixes:\n- crash on start\nNew: photo mode\n+ \n~ faster loading\n## Modding\n* mod folder\n");
        Assert.Equal(new[] { "New", "Improved", "Bug fixes", "Changes", "Modding" }, s.Select(x => x.Key));
        Assert.Equal(new[] { "photo mode" }, s[0].Value);
        Assert.Equal(new[] { "faster loading" }, s[1].Value);
        Assert.Equal(new[] { "crash on start" }, s[2].Value);
        Assert.Equal(new[] { "loose line" }, s[3].Value);
        Assert.Equal(new[] { "mod folder" }, s[4].Value);
        Assert.Equal(new[] { "Note: not a section" }, NewsText.PatchSections("Note: not a section")[0].Value);
    }
}

public class PayloadTests
{
    [Fact]
    public void The_game_inside_a_setup_file_is_found_read_and_split_from_the_setup_program()
    {
        var program = Encoding.ASCII.GetBytes("MZ placeholder setup program");
        var setup = Path.Combine(TestHome.NewDir(), "Orbit_Setup.exe");
        File.WriteAllBytes(setup, TestHome.SetupFile(program, new()
        {
            ["setup.info"] = "name=Orbit\nversion=2.0\nexe=Orbit.exe\ngame=orbit\n",
            ["Orbit.exe"] = "game",
            ["data/level1.dat"] = "level one",
        }));

        Assert.True(Payload.Find(setup, out var start, out var len));
        Assert.Equal(program.Length, start);
        Assert.Equal(new FileInfo(setup).Length - program.Length, len);

        var info = Payload.ReadInfo(setup, start, len);
        Assert.Equal(("Orbit", "2.0", "Orbit.exe", "orbit"), (info["name"], info["version"], info["exe"], info["game"]));

        using (var fs = File.OpenRead(setup))
        using (var arch = new ZipArchive(new SubStream(fs, start, len), ZipArchiveMode.Read))
        {
            Assert.Equal(new[] { "Orbit.exe", "data/level1.dat" }, arch.Entries.Select(e => e.FullName).Where(n => !Payload.IsInfoEntry(n)));
            using var r = new StreamReader(arch.GetEntry("data/level1.dat")!.Open());
            Assert.Equal("level one", r.ReadToEnd());
        }

        using (var fs = File.OpenRead(setup))
        {
            var uninstaller = new MemoryStream();
            Payload.CopyN(fs, uninstaller, start);
            Assert.Equal(program, uninstaller.ToArray());
        }
    }

    [Fact]
    public void A_file_with_no_archive_has_no_game()
    {
        var plain = Path.Combine(TestHome.NewDir(), "plain.exe");
        File.WriteAllBytes(plain, Encoding.ASCII.GetBytes("MZ just a program, nothing appended"));
        Assert.False(Payload.Find(plain, out _, out _));
    }

    [Fact]
    public void SubStream_reads_and_seeks_inside_its_window_only()
    {
        var s = new SubStream(new MemoryStream(Encoding.ASCII.GetBytes("..window..")), 2, 6);
        var buf = new byte[10];
        Assert.Equal(6, s.Read(buf, 0, 10));
        Assert.Equal("window", Encoding.ASCII.GetString(buf, 0, 6));
        Assert.Equal(0, s.Read(buf, 0, 10));
        s.Seek(-3, SeekOrigin.End);
        Assert.Equal(3, s.Read(buf, 0, 10));
        Assert.Equal("dow", Encoding.ASCII.GetString(buf, 0, 3));
        Assert.False(s.CanWrite);
    }
}

public class DetectTests
{
    [Fact]
    public void An_install_folder_reads_as_installed_update_available_or_not_installed()
    {
        string dir = TestHome.NewDir();
        File.WriteAllText(Path.Combine(dir, "uninstall.dat"), "name=Orbit\nversion=1.0\nexe=OrbitGame.exe\ngame=orbit\n");
        File.WriteAllText(Path.Combine(dir, "OrbitGame.exe"), "game");
        Settings.Current.InstallDirs["orbit"] = dir;
        var vm = new GameVM { Info = new GameInfo { Slug = "orbit", Name = "Orbit", Version = "1.0" } };

        Library.Detect(vm);
        Assert.Equal((GameState.Installed, "1.0", Path.Combine(dir, "OrbitGame.exe")), (vm.State, vm.InstalledVersion, vm.ExePath));

        vm.Info.Version = "1.1";
        Library.Detect(vm);
        Assert.Equal(GameState.UpdateAvailable, vm.State);

        File.Delete(Path.Combine(dir, "OrbitGame.exe"));
        Library.Detect(vm);
        Assert.Equal(GameState.NotInstalled, vm.State);

        Settings.Current.InstallDirs.Remove("orbit");
        Library.Detect(vm);
        Assert.Null(vm.InstallDir);
    }
}
