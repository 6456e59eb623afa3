using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PribeVo.Core;

namespace PribeVo;

public partial class App : Application
{
    static Mutex single;
    const string ShowSignalName = @"PribeVo.ShowWindow";
    static EventWaitHandle showSignal;
    public static string PendingPlay;
    public static string VersionText => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    static string PlayRequestFile => Path.Combine(Paths.Data, "play.request");

    /// <summary>LaunchMe can hand a game to us via file even while we're starting up (the URL beats us here).</summary>
    public static string TakePlayRequest()
    {
        try
        {
            if (File.Exists(PlayRequestFile))
            {
                string slug = File.ReadAllText(PlayRequestFile).Trim();
                // Deleting after reading makes each request be taken once. An empty or
                // whitespace-only file still gets deleted and yields null.
                File.Delete(PlayRequestFile);
                return slug.Length > 0 ? slug : null;
            }
        } catch { }
        return null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        string[] args = e.Args ?? Array.Empty<string>();

        int playAt = Array.FindIndex(args, a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
        // "--play" with no value after it is ignored. The slug is trimmed and lower-cased before
        // any handover or use.
        if (playAt >= 0 && playAt + 1 < args.Length) PendingPlay = args[playAt + 1].Trim().ToLowerInvariant();

        if (Array.Exists(args, a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            var confirm = MessageBox.Show("Remove TELTATRA Launcher from this PC?\n\nYour installed games and saves stay where they are.",
                                        "TELTATRA Launcher", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                SelfInstall.Uninstall();
                MessageBox.Show("TELTATRA Launcher has been removed.", "TELTATRA Launcher", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        /* Double-clicking TELTATRA Launcher (from anywhere) installs a proper copy and
          relaunches from there, so the app works without the shared folder attached. */
        if (!Array.Exists(args, a => a.Equals("--portable", StringComparison.OrdinalIgnoreCase))
            && SelfInstall.InstallIfNeeded())
        {
            Shutdown();
            return;
        }

        /* Second instance: the first raises its window instead — otherwise the
          game could talk to the wrong launcher and the user sees two copies. */
        bool newlyCreated;
        single = new Mutex(true, "PribeVo.SingleInstance", out newlyCreated);
        if (!newlyCreated)
        {
            /* If an update is about to close the running launcher, wait for it — a
              quick click on the new icon then still gets you the new window. */
            bool free = false;
            // Waits up to 6 seconds for the holder to release, so an instance that is closing for
            // an update hands the slot over. An abandoned mutex is still acquired by this thread,
            // so it counts as free.
            try { free = single.WaitOne(TimeSpan.FromSeconds(6)); }
            catch (AbandonedMutexException) { free = true; }

            if (!free)
            {
                if (PendingPlay != null)
                {
                    /* Hand the game over, then let the running copy claim it when
                      its window comes forward. */
                    try
                    {
                        Directory.CreateDirectory(Paths.Data);
                        File.WriteAllText(PlayRequestFile, PendingPlay);
                    } catch { }
                }
                // Wakes the running copy's show-signal thread. If no copy has created the event
                // yet, OpenExisting throws and the user gets a message instead.
                try { EventWaitHandle.OpenExisting(ShowSignalName).Set(); }
                catch { MessageBox.Show("TELTATRA Launcher is already open.", "TELTATRA Launcher", MessageBoxButton.OK, MessageBoxImage.Information); }
                Shutdown();
                return;
            }
        }
        // AutoReset lets each Set release exactly one wait. Several signals that arrive before the
        // wait resumes collapse into one show.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        new Thread(() =>
        {
            while (true)
            {
                // If waiting throws, the loop ends and the window can no longer be raised from
                // outside. Breaking avoids spinning on a failed handle.
                try { showSignal.WaitOne(); } catch { break; }
                // The wait runs on a background thread, so window work is marshalled to the UI
                // dispatcher.
                Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    PribeVo.MainWindow.Instance?.ShowFromTray();
                    // The file is read on each show, so a request written by a second copy is
                    // taken here.
                    string slug = TakePlayRequest();
                    if (slug != null) PribeVo.MainWindow.Instance?.PlayRequest(slug);
                }));
            }
        }) { IsBackground = true, Name = "show-signal" }.Start();

        Log.Write("---- TELTATRA Launcher " + VersionText + " starting on " + Environment.OSVersion);
        DispatcherUnhandledException += OnCrash;
        // Logged only. The process may still end after this handler returns.
        AppDomain.CurrentDomain.UnhandledException += (s, ev) => Crash("background", ev.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (s, ev) =>
        {
            Log.Write("task error (ignored): " + ev.Exception);
            // SetObserved stops the runtime escalating a faulted, unawaited task.
            ev.SetObserved();
        };

        /* A downloaded update is already us, waiting to go: switch to it during
          the splash instead of after a second full check. */
        if (SelfInstall.UpdateReady)
        {
            // The mutex is released before restarting so the new version can claim the
            // single-instance slot.
            ReleaseSingle();
            if (SelfInstall.ApplyUpdateAndRestart()) { Shutdown(); return; }
            // The update could not be applied, so the slot is taken again and this version carries
            // on.
            single = new Mutex(true, "PribeVo.SingleInstance", out newlyCreated);
        }

        base.OnStartup(e);

        /* The splash and the boot work start together on the dispatcher: it
          paints first (the downloads yield to it), and nothing of the boot —
          including the silent update check — waits on the window's own load
          event, which used to push the check seconds later. */
        var splash = new SplashWindow();
        splash.Show();
        var main = new MainWindow();
        MainWindow = main;
        Boot(splash, main);
    }

    async void Boot(SplashWindow splash, MainWindow main)
    {
        // Started before the update check, so the splash stays at least 1.8 seconds in total, not
        // 1.8 seconds after the check.
        var atLeast = Task.Delay(1800);
        try
        {
            bool updated = await SelfInstall.CheckForUpdate(splash.Report);
            await Task.Delay(700);
            /* One version per visit: applying an update is one restart by itself —
              the catalog and everything else wait for the new version instead of
              being fetched twice. */
            if (updated)
            {
                splash.Report("Restarting on the new version...", 1);
                await Task.Delay(500);
                ReleaseSingle();
                if (SelfInstall.ApplyUpdateAndRestart()) { Shutdown(); return; }
                /* Download gone or unreadable (stale path after a copy): the
                  check thought it wasn't how this copy starts, and the mutex
                  was given up as this launcher was becoming the new version.
                  Carry on as this version — the next launch picks the update
                  up normally — instead of booting with no mutex held. */
                single = new Mutex(true, "PribeVo.SingleInstance", out _);
            }

            // -1 is passed to the splash once the update step is done and boot work begins.
            splash.SetProgress(-1);
            await main.Boot(splash.SetStatus);
        }
        catch (Exception ex) { Log.Write("boot: " + ex); }
        splash.SetStatus("Ready");
        await atLeast;
        main.Show();
        main.Activate();
        await splash.FadeOut();
    }

    /// <summary>Give the single-instance slot back before handing control to a new version of ourselves.</summary>
    public static void ReleaseSingle()
    {
        // ReleaseMutex throws if this thread doesn't own the mutex. The empty catch keeps shutdown
        // going, and Dispose still runs.
        try { single?.ReleaseMutex(); } catch { }
        try { single?.Dispose(); } catch { }
        single = null;
    }

    void OnCrash(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Crash("ui", e.Exception);
        // Marking the exception handled keeps the app running after a UI exception. The user gets
        // a toast instead.
        e.Handled = true;
        PribeVo.MainWindow.Instance?.Toast("Something went wrong: " + e.Exception.Message + " (details in launcher.log)", true);
    }

    static void Crash(string where, Exception ex)
    {
        Log.Write("CRASH (" + where + "): " + ex);
        try
        {
            // Appended with a timestamp and origin. A failed write is ignored so that crash
            // logging never throws.
            File.AppendAllText(Path.Combine(Paths.Data, "crash.log"),
                DateTime.Now + " (" + where + ")\n" + ex + "\n\n");
        }
        catch { }
    }
}
