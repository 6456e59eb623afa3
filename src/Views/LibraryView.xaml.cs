/*
 * Shows the game library either as a tile grid of every game or as a detail pane for one selected
 * game, with a name-sorted, searchable side list kept in step with the selection. Show is the one
 * place the selected game changes: it moves the PropertyChanged subscription, then ApplyMode
 * decides which panels are visible and Paint fills the detail controls from the game's state.
 * Catalog changes and refreshes arrive through Library events and are queued on the dispatcher
 * before Sync runs, which drops a selection whose game has left the catalog. The menu button
 * builds a fresh context menu on every click, enabling entries by install and busy state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using PribeVo.Core;

namespace PribeVo.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// The game open in the detail pane; null means the grid of all games is showing.
    /// </summary>
    GameVM? sel;
    /// <summary>
    /// Side-list view over the same collection as the tiles, sorted by name and filtered by the
    /// search box; it is assigned in the constructor before any handler reads it.
    /// </summary>
    ListCollectionView list = null!;
    /// <summary>
    /// Raised while ApplyMode pushes sel into the list, so the SelectionChanged this causes is
    /// ignored instead of calling Show again.
    /// </summary>
    bool syncingList = false;

    public LibraryView()
    {
        InitializeComponent();
        // The tiles bind to the raw collection, so the search filter narrows only the side list.
        Tiles.ItemsSource = Library.Games;
        list = new ListCollectionView(Library.Games);
        list.SortDescriptions.Add(new SortDescription(nameof(GameVM.Name), ListSortDirection.Ascending));
        // A blank search passes every game; otherwise the trimmed text must appear in the name,
        // ignoring case, so "  ra " matches a name containing "Ra".
        list.Filter = o =>
        {
            if (string.IsNullOrWhiteSpace(ListSearch.Text)) return true;
            return ((GameVM)o).Name.IndexOf(ListSearch.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        };
        GameList.ItemsSource = list;
        // Collection changes may be raised off the UI thread, so Sync is queued on the dispatcher
        // rather than run in place.
        Library.Games.CollectionChanged += (_, _) => Dispatcher.InvokeAsync(Sync);
        // The clip is 2 units smaller than the pane with 15-unit corner radii; Math.Max keeps a
        // collapsed pane from giving a negative size.
        Detail.SizeChanged += (_, e) =>           // corners aren't clipped by default
            DetailInner.Clip = new RectangleGeometry(
                new Rect(0, 0, Math.Max(0, e.NewSize.Width - 2), Math.Max(0, e.NewSize.Height - 2)), 15, 15);
        Loaded += (_, _) => Sync();
        Library.Refreshed += () => Dispatcher.InvokeAsync(Sync);
    }

    void Sync()
    {
        ErrorText.Text = Library.LastRefreshError ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(Library.LastRefreshError) ? Visibility.Collapsed : Visibility.Visible;
        // Show(null) already runs ApplyMode, and Paint does nothing without a selection, so
        // returning here skips no work.
        if (sel != null && !Library.Games.Contains(sel)) { Show(null); return; }   // the game that was open was removed
        ApplyMode();    // everything that depends on sel + whether the catalog has games
        Paint();
    }

    void ApplyMode()
    {
        // Counts only the games that pass the search filter.
        int shown = list?.Count ?? 0;
        // With 12 games and a search matching 3 the header reads "ALL (3/12)"; with an empty
        // search it reads "ALL (12)".
        ListHeader.Text = "—  ALL (" + (!string.IsNullOrWhiteSpace(ListSearch.Text) ? shown + "/" + Library.Games.Count : Library.Games.Count.ToString()) + ")";
        syncingList = true; GameList.SelectedItem = sel; syncingList = false;
        // The detail pane needs both a non-empty catalog and a selection; otherwise the grid or
        // the empty message shows.
        bool any = Library.Games.Count > 0, detail = any && sel != null;
        Empty.Visibility   = any ? Visibility.Collapsed : Visibility.Visible;
        Detail.Visibility  = InfoRow.Visibility = BackBtn.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
        GridTitle.Visibility = Tiles.Visibility = any && !detail ? Visibility.Visible : Visibility.Collapsed;
    }

    // "back to all games"
    void Back_Click(object sender, RoutedEventArgs e) => Show(null);

    void GameList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (syncingList) return;
        if (GameList.SelectedItem is GameVM g && g != sel) Show(g);
    }

    void ListSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ListSearchHint.Visibility = string.IsNullOrEmpty(ListSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        list?.Refresh();
        ApplyMode();                                                // "ALL (n/total)" + the selection
    }

    public void ShowAll() => Show(null);

    public void Select(string slug)
    {
        var g = Library.Games.FirstOrDefault(x => x.Slug == slug);
        if (g != null) Show(g);
    }

    void Show(GameVM? g)
    {
        // Unsubscribes from the previous game first so its later changes no longer repaint a pane
        // showing another game.
        if (sel != null) sel.PropertyChanged -= Sel_Changed;
        sel = g;
        ApplyMode();
        Scroll.ScrollToTop();
        if (g == null) return;
        g.PropertyChanged += Sel_Changed;
        Paint();
    }

    /// <summary>
    /// PropertyChanged may fire from a background thread, so the repaint is queued on the
    /// dispatcher.
    /// </summary>
    void Sel_Changed(object? sender, PropertyChangedEventArgs e) => Dispatcher.InvokeAsync(Paint);

    void Paint()
    {
        var g = sel; if (g == null) return;
        DHero.Source = g.HeroImage ?? g.CoverImage;
        DGenre.Text = ((g.Info.Genre ?? "GAME") + " · v" + g.Info.Version).ToUpperInvariant();
        DName.Text = g.Name.ToUpperInvariant();

        // the action button: PLAY in green, INSTALL in yellow, UPDATE in ghost, grayed while busy
        DActionText.Text = g.ActionText;
        DStatus.Text = g.StatusText;
        // The line under the button depends on state; states not listed leave it blank.
        DSub.Text = g.State switch
        {
            GameState.NotInstalled     => "Installs to " + Settings.Current.LibraryFolder,
            GameState.UpdateAvailable  => "You have v" + g.InstalledVersion,
            GameState.Installed        => g.PlayTimeText,
            GameState.Running          => "Have fun!",
            _ => "",
        };
        DProgress.Visibility = g.ShowProgress ? Visibility.Visible : Visibility.Collapsed;
        DProgress.Value = g.Progress;
        bool ready = g.State is GameState.Installed or GameState.Running;
        bool upd   = g.State is GameState.UpdateAvailable or GameState.Failed;
        // Installed or Running gives the green style, UpdateAvailable or Failed the ghost style,
        // and any other state, such as NotInstalled or Queued, the yellow one.
        DAction.Style = (Style)FindResource(ready ? "BtnGreen" : upd ? "BtnGhost" : "BtnYellow");
        DPlayIcon.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        // The button stays disabled while the game is queued, downloading or installing.
        DAction.IsEnabled = g.State is not (GameState.Queued or GameState.Downloading or GameState.Installing);

        // latest update note, or the catalog version and its notes
        var u = g.Info.Updates?.FirstOrDefault();
        // The first update entry is treated as the latest; an entry with no title falls back to
        // its version.
        NewsTitle.Text = u != null ? (string.IsNullOrEmpty(u.Title) ? "Version " + u.Version : u.Title) : "Version " + g.Info.Version;
        // Line breaks are turned into dot separators so the note body reads as one line.
        NewsBody.Text  = u != null ? (u.Body ?? "").Replace("\r", "").Replace("\n", "  ·  ") : (g.Info.UpdateNotes ?? "");

        // key dot + "owned"/"not owned", green vs red
        bool owned = g.Info.Owned;
        KeyText.Text = owned ? "Owned" : "Not on this account";
        KeyDot.Fill  = (Brush)FindResource(owned ? "Green" : "Red");
        PcsText.Text = owned ? "Tied to your TELTATRA Games account" : "";
        PlayText.Text = g.PlayTimeText;
        FolderText.Text = g.InstallDir ?? "Not installed on this PC";
    }

    void DAction_Click(object sender, RoutedEventArgs e) { if (sel != null) Library.PrimaryAction(sel); }

    void DMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sel == null) return;
        var g = sel;
        var m = new ContextMenu { PlacementTarget = DMenuBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Uninstall and repair both require an installed game that is not running.
        bool canUninstall = g.IsInstalled && g.State != GameState.Running;
        // Local helper that adds a menu item whose click runs the given action.
        void Add(string t, Action a, bool enabled = true)
        {
            var it = new MenuItem { Header = t, IsEnabled = enabled };
            it.Click += (_, _) => a();
            m.Items.Add(it);
        }
        if (g.State == GameState.UpdateAvailable) Add("Play without updating", () => Library.Play(g, true));
        // After the awaited refresh the view repaints whatever is selected by then, which may no
        // longer be g.
        Add("Check for updates", async () =>
        {
            MainWindow.Instance?.Toast("Checking for updates...");
            var err = await Library.Refresh();
            Paint();
            // did the check find anything? It refreshes the catalog, so it still has to be
            // looked up afterwards (it may have been added)
            var now = Library.Games.FirstOrDefault(x => x.Slug == g.Slug) ?? g;
            // The second argument marks this toast as an error.
            if (err != null) MainWindow.Instance?.Toast("Couldn't check for updates: " + err, true);
            else MainWindow.Instance?.Toast(now.State switch
            {
                GameState.Queued or GameState.Downloading or GameState.Paused => "Update to v" + now.Info.Version + " found. Downloading it now.",
                GameState.UpdateAvailable                                      => "Update to v" + now.Info.Version + " is ready. Press UPDATE to get it.",
                GameState.Installing                                           => "Installing v" + now.Info.Version + "...",
                GameState.NotInstalled                                         => "The newest version is v" + now.Info.Version + ". Press INSTALL to get it.",
                _ => now.Name + " is up to date (v" + (now.InstalledVersion ?? now.Info.Version) + ").",
            });
        });
        Add("Repair / reinstall files", () => Library.Enqueue(g), canUninstall && !g.IsBusy);
        Add("Open install folder", () => Library.OpenFolder(g), g.InstallDir != null);
        Add("Store page", () => Library.OpenUrl(g.Info.StoreUrl));
        // Cancel appears only while progress is shown and is disabled once installing has begun.
        if (g.ShowProgress) Add("Cancel download", () => Library.Cancel(g), g.State != GameState.Installing);
        m.Items.Add(new Separator());
        Add("Uninstall", async () => await Library.Uninstall(g), canUninstall);
        m.IsOpen = true;
    }

    /// <summary>
    /// Each tile carries its game in Tag; a tile without one is ignored.
    /// </summary>
    void Tile_Click(object sender, RoutedEventArgs e) { if (((Button)sender).Tag is GameVM g) Show(g); }
    void Store_Click(object sender, RoutedEventArgs e) => MainWindow.Instance.Navigate("store");
    void Notes_Click(object sender, RoutedEventArgs e) { if (sel != null) Library.OpenUrl("https://games.example/updates.php?g=" + sel.Slug); }
    void Folder_Click(object sender, RoutedEventArgs e) { if (sel != null) Library.OpenFolder(sel); }
}
