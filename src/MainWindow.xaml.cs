/*
 * Runs the main launcher window: it signs the user in from a saved session or shows the login
 * view, and once signed in it loads the library, starts a ten-minute library refresh and a
 * fifteen-second website sync, and handles queued play links. Pages are built on first visit and
 * cached by name until a sign-in or sign-out clears them. Closing or minimising hides the window
 * to a notification-area icon, and only Quit or a launcher update sets the flag that lets the
 * window really close. Api and Library events are marshalled onto the dispatcher before they touch
 * the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using PribeVo.Core;
using PribeVo.Views;
using Forms = System.Windows.Forms;

namespace PribeVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor so other code can reach the window without a reference.
        /// </summary>
        public static MainWindow Instance;
        /// <summary>
        /// Null while signed out; many handlers check it so they ignore input before sign-in.
        /// </summary>
        public static User Me;

        /// <summary>
        /// Name last passed to Navigate; Nav_Checked compares against it to skip redundant
        /// navigation.
        /// </summary>
        string current;
        Forms.NotifyIcon tray;
        /// <summary>
        /// Last non-minimised state, so ShowFromTray can undo a minimise to normal or maximised as
        /// before.
        /// </summary>
        WindowState restoreState;
        /// <summary>
        /// Last change stamp returned by Api.Sync; null means the next stamp is only recorded, not
        /// acted on.
        /// </summary>
        string lastStamp;
        /// <summary>
        /// Keeps overlapping timer ticks and window activations from running two syncs at once.
        /// </summary>
        bool syncing;
        bool launcherChecked;
        /// <summary>
        /// While false, the Closing handler cancels the close and hides to the tray instead.
        /// </summary>
        bool quitting;

        /// <summary>
        /// Views cached by page name so switching pages keeps their state.
        /// </summary>
        readonly Dictionary<string, UserControl> pages = new();
        readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMinutes(10) };
        readonly DispatcherTimer sync = new() { Interval = TimeSpan.FromSeconds(15) };
        readonly DispatcherTimer toastTimer = new();

        /// <summary>
        /// Attribute ids passed to DwmSetWindowAttribute in RoundCorners.
        /// </summary>
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWA_BORDER_COLOR = 34;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();

            // Queued onto the UI thread; the Me check skips a second sign-out when already signed
            // out.
            Api.SessionExpired += () => Dispatcher.InvokeAsync(() =>
            {
                if (Me != null) SignOut(false, "Your session ended. Please sign in again.");
            });
            Library.ActivityChanged += () => Dispatcher.InvokeAsync(UpdateBar);

            StateChanged += (s, e) =>
            {
                // A borderless window spills past the screen edge when maximised.
                Root.Margin = new Thickness(WindowState == WindowState.Maximized ? 7 : 0);
                // Minimising hides the window entirely, and restoreState is left unchanged so a
                // later restore returns to the previous size.
                if (WindowState == WindowState.Minimized) { Hide(); return; }
                restoreState = WindowState;
            };

            SetupTray();

            NavLibrary.Click += (s, e) => { if (Page.Content is LibraryView library) library.ShowAll(); };
            SourceInitialized += (s, e) => RoundCorners();
            // Cancelling here turns the title-bar close and Alt+F4 into hide-to-tray unless Quit
            // set quitting.
            Closing += (s, e) =>
            {
                if (!quitting) { e.Cancel = true; HideToTray(); }
            };
            // Removes the icon from the notification area so it doesn't linger after exit.
            Closed += (s, e) =>
            {
                if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
            };

            refresh.Tick += async (s, e) => { if (Me != null) await Library.Refresh(true); };
            sync.Tick += (s, e) => SyncNow();
            // Syncing on activation picks up website changes as soon as the user returns, without
            // waiting for the timer.
            Activated += (s, e) => SyncNow();
        }

        /// <summary>
        /// Reports progress through status; with no saved token it goes straight to login,
        /// otherwise it validates the token with Api.Me and either loads the account or shows login
        /// with the server's message.
        /// </summary>
        public async Task Boot(Action<string> status)
        {
            launcherChecked = true;
            string token = Session.Load();
            if (string.IsNullOrEmpty(token)) { ShowLogin(null); return; }

            Api.Token = token;
            status("Signing in...");
            var me = await Api.Me();
            if (me.Ok && me.User != null)
            {
                status("Loading your library...");
                await SignedInAsync(me.User);
            }
            else
            {
                if (!(me.Message ?? "").StartsWith("Your session")) Api.Token = token;
                ShowLogin(me.Message);
            }
        }

        public void ShowLogin(string message, bool busy = false)
        {
            // Reuses an existing login view rather than replacing it.
            var login = LoginHost.Content as LoginView ?? new LoginView();
            login.SetMessage(message);
            login.SetBusy(busy);
            LoginHost.Content = login;
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await.
        /// </summary>
        public void SignedIn(User u) => _ = SignedInAsync(u);

        public async Task SignedInAsync(User u)
        {
            Log.Write("signed in as " + u.Username + " (#" + u.Id + ")");
            Me = u;
            AvatarBtn.Tag = string.IsNullOrEmpty(u.Initials) ? "?" : u.Initials;
            AccountName.Text = u.Name;
            AccountEmail.Text = u.Email;
            LoginHost.Content = null;
            // Dropping cached views makes every page rebuild for the new account.
            pages.Clear();

            string error = await Library.Refresh(false);
            if (error != null) Toast("Couldn't load your library: " + error, true);
            // A library with games, or a failed load, lands on the library; an empty library that
            // loaded fine lands on the store.
            Navigate(Library.Games.Count > 0 || error != null ? "library" : "store");

            refresh.Start();
            // Clearing the stamp makes the first sync after sign-in only record the current stamp.
            lastStamp = null;
            SyncNow();
            sync.Start();
            CheckLauncherUpdate();

            // The pending link is handled after Library.Refresh, so Library.Games is filled when
            // HandlePlay looks up the slug; it is cleared first so it runs once.
            if (App.PendingPlay != null)
            {
                string slug = App.PendingPlay;
                App.PendingPlay = null;
                HandlePlay(slug);
            }
        }

        // A play link that arrives before sign-in is kept and handled once signed in.
        public void PlayRequest(string slug)
        {
            if (Me == null) { App.PendingPlay = slug; return; }
            HandlePlay(slug);
        }

        /// <summary>
        /// Checks in order: not owned sends the user to the store, not installed or busy only
        /// selects the game with a toast, and only otherwise does it launch.
        /// </summary>
        void HandlePlay(string slug)
        {
            Log.Write("play request: " + slug);
            var game = Library.Games.FirstOrDefault(g => g.Slug == slug);
            if (game == null)
            {
                Navigate("store");
                Toast("That game isn't on this account. Buy it in the Store to play it.", true);
                return;
            }
            Navigate("library", slug);
            if (game.State == GameState.NotInstalled)
            {
                Toast(game.Name + " isn't installed on this PC yet. Press INSTALL.");
                return;
            }
            if (game.IsBusy)
            {
                Toast(game.Name + " is updating. It'll be ready to play in a moment.");
                return;
            }
            Library.Play(game, false);
        }

        /// <summary>
        /// Runs from SourceInitialized because the window handle exists by then; any failure is
        /// swallowed and the window keeps default corners.
        /// </summary>
        void RoundCorners()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int round = 2;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
                int border = 0x2B2523;   // COLORREF, 0x00BBGGRR
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref border, sizeof(int));
            }
            catch { }
        }

        void SetupTray()
        {
            tray = new Forms.NotifyIcon { Text = "TELTATRA Launcher" };
            try
            {
                // If the embedded icon can't be loaded, the fallback below supplies the generic
                // application icon.
                var icon = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/teltatra.ico"));
                if (icon != null) tray.Icon = new System.Drawing.Icon(icon.Stream, 32, 32);
            }
            catch { }
            tray.Icon ??= System.Drawing.SystemIcons.Application;

            tray.MouseClick += (s, e) =>
            {
                // NotifyIcon events run on the Windows Forms side, so each action is invoked on
                // the window's dispatcher.
                if (e.Button == Forms.MouseButtons.Left) Dispatcher.Invoke(ShowFromTray);
            };

            var menu = new Forms.ContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add("Open TELTATRA Launcher", null, (s, e) => Dispatcher.Invoke(ShowFromTray));
            menu.Items.Add("Library", null, (s, e) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                if (Me != null) Navigate("library");
            }));
            menu.Items.Add("Store", null, (s, e) => Dispatcher.Invoke(() =>
            {
                ShowFromTray();
                if (Me != null) Navigate("store");
            }));
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("Quit", null, (s, e) => Dispatcher.Invoke(Quit));

            tray.ContextMenuStrip = menu;
            tray.Visible = true;
        }

        public void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = restoreState;
            Activate();
            Topmost = true;    // bring it above whatever is in front
            Topmost = false;
            Focus();
        }

        // Asks the website whether anything changed; the first stamp is only remembered.
        async void SyncNow()
        {
            // Skips when signed out or when a sync is already running; the finally block always
            // clears the flag, even on exceptions.
            if (Me == null || syncing) return;
            syncing = true;
            try
            {
                var result = await Api.Sync();
                // A failed call or empty stamp is ignored and the next tick tries again.
                if (!result.Ok || string.IsNullOrEmpty(result.Stamp)) return;
                // A signed-out answer refreshes the library instead of comparing stamps.
                if (!result.SignedIn) { await Library.Refresh(true); return; }
                if (result.Stamp == lastStamp) return;

                // Example: with lastStamp null a stamp of A is only stored; a later A returns
                // early, and a later B reloads the library and open pages.
                bool first = lastStamp == null;
                lastStamp = result.Stamp;
                if (first) return;

                Log.Write("website changed: reloading");
                await Library.Refresh(true);
                // Only views already created need refreshing; others load fresh when first
                // visited.
                foreach (var view in pages.Values)
                {
                    if (view is StoreView store) store.Refresh(true);
                    else if (view is NewsView news) news.Refresh(true);
                }
            }
            catch (Exception ex) { Log.Write("sync: " + ex.Message); }
            finally { syncing = false; }
        }

        async void CheckLauncherUpdate()
        {
            // The flag is set before any await, so the update check runs at most once per process.
            if (launcherChecked) return;
            launcherChecked = true;
            if (!await SelfInstall.CheckForUpdate(null)) return;

            // Never restart under a running download or game.
            if (Library.Active != null || Library.Games.Any(g => g.State == GameState.Running))
            {
                Toast("A new TELTATRA Launcher is ready. It will be used the next time you open the launcher.");
                return;
            }
            Toast("Updating TELTATRA Launcher…");
            // Gives the user time to read the toast before the launcher restarts.
            await Task.Delay(1500);
            if (Library.Active != null || Library.Games.Any(g => g.State == GameState.Running)) return;

            App.ReleaseSingle();
            if (SelfInstall.ApplyUpdateAndRestart())
            {
                // Set before Shutdown so the Closing handler lets the window close.
                quitting = true;
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// callServer is false for an expired session, since the server already ended it.
        /// </summary>
        void SignOut(bool callServer, string message = null)
        {
            if (callServer) Api.Logout();
            // Pauses busy games before the list is cleared, iterating a copy so the loop holds up
            // if Pause changes the collection.
            foreach (var g in Library.Games.ToList())
                if (g.IsBusy) Library.Pause(g);

            Session.Clear();
            Api.Token = null;
            Me = null;
            refresh.Stop();
            sync.Stop();
            lastStamp = null;
            Library.Games.Clear();
            pages.Clear();
            Page.Content = null;
            ShowLogin(message);
        }

        /// <summary>
        /// Any unknown page name falls to the store button, view and title, though the view is
        /// cached under the given name.
        /// </summary>
        public void Navigate(string page, string slug = null)
        {
            Log.Write("page: " + page + (slug != null ? " (" + slug + ")" : ""));
            current = page;

            var nav = page switch
            {
                "library" => NavLibrary,
                "downloads" => NavDownloads,
                "news" => NavNews,
                "settings" => NavSettings,
                _ => NavStore
            };
            // Checking the button raises Nav_Checked; since current already equals page, that
            // handler navigates again only while Page.Content is still null, and the inner call
            // finds the button already checked so it stops there.
            if (nav.IsChecked != true) nav.IsChecked = true;

            if (!pages.TryGetValue(page, out var view))
            {
                view = page switch
                {
                    "library" => new LibraryView(),
                    "downloads" => new DownloadsView(),
                    "news" => new NewsView(),
                    "settings" => new SettingsView(),
                    _ => new StoreView()
                };
                pages[page] = view;
            }

            if (view is LibraryView library && slug != null) library.Select(slug);
            // The store reapplies the search text each time it is shown, so the filter persists
            // across page switches.
            if (view is StoreView store) { store.Refresh(false); store.Filter(Search.Text); }
            if (view is NewsView news) news.Refresh(false);

            Page.Content = view;
            PageTitle.Text = page switch
            {
                "library" => "LIBRARY",
                "downloads" => "DOWNLOADS",
                "news" => "NEWS",
                "settings" => "SETTINGS",
                _ => "STORE"
            };
            // Search applies only to the store page.
            SearchBox.Visibility = page == "store" ? Visibility.Visible : Visibility.Collapsed;
        }

        void Nav_Checked(object sender, RoutedEventArgs e)
        {
            if (Me == null) return;
            // Each nav button's Tag holds the page name Navigate expects.
            string page = (string)((FrameworkElement)sender).Tag;
            // Also navigates when nothing is shown, as after sign-out cleared Page.Content.
            if (page != current || Page.Content == null) Navigate(page);
        }

        void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchHint.Visibility = string.IsNullOrEmpty(Search.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (Page.Content is StoreView store) store.Filter(Search.Text);
        }

        void UpdateBar()
        {
            // Shows the active download, or else the first paused or queued game; the dot appears
            // only for an active download.
            var game = Library.Active ?? Library.Games.FirstOrDefault(x => x.State == GameState.Paused || x.State == GameState.Queued);
            DownloadDot.Visibility = Library.Active != null ? Visibility.Visible : Visibility.Collapsed;
            if (game == null) { DownloadBar.Visibility = Visibility.Collapsed; return; }

            DownloadBar.Visibility = Visibility.Visible;
            // Progress is a fraction cast down to a whole percent, so 0.999 shows 99%.
            BarName.Text = (game.IsInstalled || game.InstalledVersion != null ? "Updating " : "Installing ") + game.Name + "  ·  " + (int)(game.Progress * 100) + "%";
            BarProgress.Value = game.Progress;
            BarText.Text = game.State == GameState.Paused ? "Paused" : game.ProgressText;
            BarButton.Content = game.State == GameState.Paused ? "Resume" : "Pause";
            // The button stays disabled during the install step, where pausing isn't offered.
            BarButton.IsEnabled = game.State != GameState.Installing;
            BarButton.Tag = game;
        }

        void BarButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the game UpdateBar last displayed, so the button acts on that game.
            if (BarButton.Tag is not GameVM game) return;
            if (game.State == GameState.Paused) { Library.Enqueue(game); return; }
            Library.Pause(game);
        }

        /// <summary>
        /// Each toast replaces the previous one and restarts the timer; errors stay 12 seconds,
        /// others 6.
        /// </summary>
        public void Toast(string text, bool error = false)
        {
            // Hidden in the tray: say it with a balloon as well.
            if (!IsVisible && tray != null)
            {
                try { tray.ShowBalloonTip(6000, "TELTATRA Launcher", text, error ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info); }
                catch { }
            }
            ToastText.Text = text;
            ToastBox.BorderBrush = (Brush)FindResource(error ? "Red" : "Yellow");
            ToastBox.Visibility = Visibility.Visible;

            toastTimer.Stop();
            toastTimer.Interval = TimeSpan.FromSeconds(error ? 12 : 6);
            // Removing before adding keeps exactly one Tick handler however many toasts are shown.
            toastTimer.Tick -= ToastTick;
            toastTimer.Tick += ToastTick;
            toastTimer.Start();
        }

        void ToastTick(object s, EventArgs e)
        {
            toastTimer.Stop();
            ToastBox.Visibility = Visibility.Collapsed;
        }

        void ToastClose_Click(object sender, RoutedEventArgs e) => ToastBox.Visibility = Visibility.Collapsed;

        void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void Max_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        void Close_Click(object sender, RoutedEventArgs e) => HideToTray();

        /// <summary>
        /// The explanatory balloon appears only the first time, recorded in saved settings.
        /// </summary>
        public void HideToTray()
        {
            Hide();
            if (Settings.Current.TrayHintShown) return;
            Settings.Current.TrayHintShown = true;
            Settings.Current.Save();
            try
            {
                tray?.ShowBalloonTip(6000, "TELTATRA Launcher is still running",
                    "It's down here by the clock. Downloads and updates keep going. Right-click the icon to quit.",
                    Forms.ToolTipIcon.Info);
            }
            catch { }
        }

        /// <summary>
        /// Asks for confirmation only when a download is active, and pauses it before closing so it
        /// can resume later.
        /// </summary>
        public void Quit()
        {
            if (Library.Active != null)
            {
                ShowFromTray();
                if (MessageBox.Show(this,
                        "A download is still running. Quit TELTATRA Launcher anyway? It will pick up where it left off next time.",
                        "TELTATRA Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                Library.Pause(Library.Active);
            }
            quitting = true;
            Close();
        }

        void Avatar_Click(object sender, RoutedEventArgs e)
        {
            // The account menu opens only when signed in.
            if (Me != null) AccountMenu.IsOpen = true;
        }

        void Account_Click(object sender, RoutedEventArgs e)
        {
            AccountMenu.IsOpen = false;
            // Account and support pages open through Library.OpenUrl after closing the menu.
            Library.OpenUrl("https://games-store.example/account.php");
        }

        void Support_Click(object sender, RoutedEventArgs e)
        {
            AccountMenu.IsOpen = false;
            Library.OpenUrl("https://games-store.example/support.php");
        }

        void SignOut_Click(object sender, RoutedEventArgs e)
        {
            AccountMenu.IsOpen = false;
            // A user-requested sign-out also logs out on the server.
            SignOut(true);
        }
    }
}
