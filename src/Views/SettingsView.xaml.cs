/*
 * Settings page that shows the shared Settings.Current values, saves each change to them, and
 * reports how much disk the download and cache folders use. Fill reloads every shown value from
 * Settings.Current, and each handler that changes a setting saves it and then calls Fill so the
 * page matches what was stored. While Fill runs, the loading flag is raised so that setting the
 * checkbox is not written back as a user change. Clearing refuses while Library.Active is set,
 * deletes both folders, then re-detects paused games.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PribeVo.Core;

namespace PribeVo.Views;

public partial class SettingsView : UserControl
{
    bool loading;

    public SettingsView()
    {
        InitializeComponent();
        // Fill runs on every Loaded, so returning to the page shows current values and a fresh
        // size.
        Loaded += (_, _) => Fill();
    }

    void Fill()
    {
        loading = true;
        FolderText.Text = Settings.Current.LibraryFolder;
        AutoUpdate.IsChecked = Settings.Current.AutoUpdate;
        CacheText.Text = "Using " + Format.Size(FolderSize(Paths.Downloads) + FolderSize(Paths.Cache))
            + " for unfinished downloads and store images.";

        AboutText.Text = "TELTATRA Launcher v" + App.VersionText
            + (MainWindow.Me != null ? "  ·  signed in as " + MainWindow.Me.Username : "");
        loading = false;
    }

    /// <summary>
    /// Sums the lengths of all files under dir, recursively. A missing folder or any error while
    /// walking it counts as 0 rather than breaking the page.
    /// </summary>
    static long FolderSize(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return 0;
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch { return 0; }
    }

    void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Where should TELTATRA games install?",
            InitialDirectory = Settings.Current.LibraryFolder,
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
        // setting untouched.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        Settings.Current.LibraryFolder = dlg.FolderName;
        Settings.Current.Save();
        Fill();
    }

    void FolderDefault_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.LibraryFolder = Paths.DefaultLibrary;
        Settings.Current.Save();
        Fill();
    }

    void Auto_Changed(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        Settings.Current.AutoUpdate = AutoUpdate.IsChecked == true;
        Settings.Current.Save();
    }

    void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (Library.Active != null)
        {
            MessageBox.Show(Window.GetWindow(this), "Wait for the current download to finish first.", "TELTATRA Launcher");
            return;
        }
        // Errors are swallowed per folder, so a failure deleting one still lets the other be
        // tried.
        foreach (var dir in new[] { Paths.Downloads, Paths.Cache })
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        // A download that is no longer Active goes back to what is really on disk.
        foreach (var g in Library.Games.Where(x => x.State == GameState.Paused).ToList())
            Library.Detect(g);
        Fill();
    }

    void Site_Click(object sender, RoutedEventArgs e) => Library.OpenUrl("https://publisher.example/");
    void Support_Click(object sender, RoutedEventArgs e) => Library.OpenUrl("https://publisher.example/support.php");

    void Logs_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first lets Explorer open it even before anything was written there.
        Directory.CreateDirectory(Paths.Data);
        // The path is quoted so that spaces in it do not split the argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Paths.Data + "\""));
    }
}
