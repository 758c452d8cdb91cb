using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using SimpleStart.Services;
using SimpleStart.Snap;
using SimpleStart.ViewModels;
using SimpleStart.Widgets;

namespace SimpleStart;

public partial class App : Application
{
    public static WidgetManager Widgets { get; } = new();

    StartOverlayManager? _overlays;
    StartPanel? _panel;
    System.Windows.Forms.NotifyIcon? _tray;
    SettingsWindow? _settingsWindow;
    WinKeyHook? _winKey;
    SnapEngine? _snap;
    System.Threading.Mutex? _instanceMutex;
    int _shellRetries;
    bool _exiting;
    bool _openPanelAfterUpdate;
    DispatcherTimer? _idleTrim;
    bool _idleTrimDeep;
    DispatcherTimer? _displayDebounce;
    bool? _autoStartApplied;
    DispatcherTimer? _rebuildDebounce;
    WidgetCatalogWindow? _catalogWindow;
    RegionEditorWindow? _snapEditor;
    static System.Windows.Forms.NotifyIcon? _sharedTray;
    static Action? _balloonClick;
    bool _trayChecking, _trayUpdating;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Update-run mode: Arg(n) reads the n-th argument after "--update-run" and is null past
        // the end. Arg(1) goes to the splash; Arg(2..5) are version, URL, hash and size. This mode
        // returns before the single-instance mutex and before any tray, hooks or overlays exist.
        int runIdx = Array.IndexOf(e.Args, "--update-run");
        if (runIdx >= 0)
        {
            string? Arg(int i) => runIdx + i < e.Args.Length ? e.Args[runIdx + i] : null;

            var s0 = SettingsService.Instance.Current;
            Loc.Instance.SetLanguage(s0.Language);
            ThemeService.Initialize(s0.Theme, s0.AccentColor, s0.PanelTint);
            Updater.UpdateInfo? info = null;
            string? ver = Arg(2), url = Arg(3), sha = Arg(4);
            // UpdateInfo is built only when both version and URL are non-empty; otherwise the
            // splash gets null. A missing hash becomes "", and a missing or unparsable size leaves
            // size at 0.
            if (ver is { Length: > 0 } && url is { Length: > 0 })
            {
                long.TryParse(Arg(5), out long size);
                info = new Updater.UpdateInfo(ver, url, sha ?? "", size);
            }
            new UpdateSplashWindow(Arg(1), info).Show();
            return;
        }

        if (IsElevated())
        {
            // Relaunch de-elevated, once. Explorer’s explorer.exe is not an elevated parent,
            // so the next instance lands back in the normal filtered token. The marker prevents
            // a broken chain (unexpected parentage) from respawning forever.
            string marker = Path.Combine(Path.GetTempPath(), "spartanmenu-deelevate.txt");
            bool fresh = false;
            // The marker counts as fresh only if it was written within the last 15 seconds. A
            // relaunch that comes back elevated inside that window skips the relaunch and runs
            // elevated. Any file error leaves fresh false, so a relaunch is attempted.
            try { fresh = File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromSeconds(15); } catch { }
            if (!fresh)
            {
                try
                {
                    // The marker is written before the relaunch so the next instance sees it as
                    // fresh.
                    File.WriteAllText(marker, "");
                    string? exe = Environment.ProcessPath;
                    if (exe != null)
                        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{exe}\"") { UseShellExecute = true });
                    // Shutdown runs even when ProcessPath is null and nothing was started.
                    Shutdown();
                    return;
                }
                catch { /* Started anyway; running elevated beats no app. */ }
            }
        }

        // Taken after the de-elevation step, so the instance that relaunches itself never holds
        // the mutex. The "Local\" name limits the lock to the current session. The field keeps the
        // mutex alive for the life of the process.
        _instanceMutex = new System.Threading.Mutex(true, @"Local\SimpleStart.SingleInstance", out bool isNew);
        if (!isNew) { Shutdown(); return; }

        _openPanelAfterUpdate = e.Args.Any(a => string.Equals(a, "--updated", StringComparison.OrdinalIgnoreCase));
        if (_openPanelAfterUpdate)
        {
            // Splash cleanup after an update runs on this 20-second timer whether or not the panel
            // opens.
            var fallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            fallback.Tick += (s, _) =>
            {
                ((DispatcherTimer)s!).Stop();
                Updater.CleanupSplash();
            };
            fallback.Start();
        }

        DispatcherUnhandledException += (_, ex) =>
        {
            LogCrash("Dispatcher", ex.Exception);
            // Marking the exception handled keeps the process alive. The cause only goes to the
            // crash log.
            ex.Handled = true; // a render-layer exception must not tear the whole shell down silently
        };
        // An AppDomain-level exception cannot be marked handled. It is only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => LogCrash("AppDomain", ex.ExceptionObject as Exception);

        var settings = SettingsService.Instance.Current;
        Loc.Instance.SetLanguage(settings.Language);
        ThemeService.Initialize(settings.Theme, settings.AccentColor, settings.PanelTint);

        _overlays = new StartOverlayManager();
        _overlays.Clicked += OverlayClicked;
        _overlays.ExitRequested += ExitApp;
        _overlays.NativeStartRequested += OpenNativeStart;
        _overlays.HoverIntent += () => _panel?.Prewarm(definitive: true);
        _overlays.SetEnabled(settings.InterceptStartButton);

        _winKey = new WinKeyHook();
        _winKey.Pressed += () => Dispatcher.BeginInvoke(TogglePanel);
        _winKey.SnipRequested += () => Dispatcher.BeginInvoke(LaunchSnip);
        if (settings.InterceptWindowsKey) _winKey.Install();

        // UI-only work now — no shell work is touched before the app is idle.
        SettingsService.Instance.Changed += OnSettingsChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        Profiles.Changed += OnProfileChanged;
        SetupTray();

        // Autostart sync, the shell probe, snapping and the catalog prime all wait until the
        // dispatcher is idle. Before that, only hooks, overlays and the tray exist.
        Dispatcher.BeginInvoke(() =>
        {
            // Autostart is switched on only the first time. Later launches respect whatever the
            // user chose.
            if (!settings.AutoStartConfigured)
            {
                settings.StartWithWindows = true;
                settings.AutoStartConfigured = true;
                SettingsService.Instance.Save();
            }
            // Records the value just applied so ReconcileSettings calls AutoStart again only when
            // it actually changes.
            _autoStartApplied = settings.StartWithWindows;
            AutoStart.SyncInBackground(settings.StartWithWindows);
            _ = Task.Run(WriteProbe); // the shell probe goes to a file, off the UI thread

            _snap = new SnapEngine();
            _snap.Apply(settings);

            DeferredPanelInit();

            // One late update check once startup has settled.
            var late = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            late.Tick += async (s, _) =>
            {
                ((DispatcherTimer)s!).Stop();
                try
                {
                    var info = await Updater.CheckAsync();
                    if (info != null)
                        Notify(Loc.Instance["Update.Toast.Title"], string.Format(Loc.Instance["Update.Toast.Body"], info.Version),
                            () => Dispatcher.BeginInvoke(() => OpenSettings(aboutPage: true)));
                }
                catch { }
            };
            late.Start();
        }, DispatcherPriority.ApplicationIdle);
    }

    StartPanel EnsurePanel()
    {
        if (_panel == null)
        {
            _panel = new StartPanel();
            Widgets.SetOwner(_panel);
        }
        return _panel;
    }

    /// <summary>
    /// The shell can still be settling right after boot, so priming the app catalog is retried
    /// every second (up to 30 times) until it actually returns entries.
    /// </summary>
    async void DeferredPanelInit()
    {
        bool shellReady = false;
        try { shellReady = await AppCatalog.PrimeAsync() > 0; } catch { }
        if (_exiting) return;

        // 30 retries at one second apart gives up after about 30 seconds. After that the panel is
        // built anyway, possibly with an empty catalog. The counter is never reset, so later calls
        // get no retries.
        if (!shellReady && _shellRetries++ < 30)
        {
            var retry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            retry.Tick += (s, _) => { ((DispatcherTimer)s!).Stop(); DeferredPanelInit(); };
            retry.Start();
            return;
        }

        // The panel may have prewarmed during the wait with an empty catalog — rebuild it once
        // the (async) catalog actually has tiles, and never leave a stale invisible panel behind.
        if (_panel != null && !_panel.CatalogReady && shellReady)
        {
            // A prewarmed panel counts as hidden, so it is dropped without being shown again.
            bool wasVisible = _panel.IsVisible && !_panel.IsPrewarming;
            // AllowClose has to be set before Close. This pattern is repeated everywhere a panel
            // is torn down, which suggests Close is otherwise refused.
            _panel.AllowClose = true;
            _panel.Close();
            _panel = null;
            if (wasVisible) ShowPanel();
        }

        // --updated: show the panel right away instead of a hidden prewarm.
        if (_openPanelAfterUpdate)
        {
            _openPanelAfterUpdate = false;
            ShowPanel();
        }
        else
        {
            EnsurePanel().Prewarm();
        }
        // Widgets initialize after the panel exists, because EnsurePanel set the panel as their
        // owner.
        Widgets.Initialize();
        ScheduleIdleTrim();
    }

    /// <summary>
    /// The panel closes back to a hidden prewarm, so everything the session allocated is garbage
    /// at that point. Collect then — never mid-use. A first light pass runs after the idle delay,
    /// followed later by a deep trim.
    /// </summary>
    public void ScheduleIdleTrim()
    {
        if (_exiting) return;
        if (_idleTrim == null)
        {
            _idleTrim = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
            _idleTrim.Tick += (_, _) => OnIdleTrim();
        }
        // Each call restarts the cycle from the light pass. The deep trim only comes 8.5 minutes
        // after an undisturbed light pass.
        _idleTrimDeep = false;
        _idleTrim.Stop();
        _idleTrim.Interval = IdleGcDelay;
        _idleTrim.Start();
    }

    static readonly TimeSpan IdleGcDelay = TimeSpan.FromSeconds(90);
    static readonly TimeSpan IdleDeepDelay = TimeSpan.FromMinutes(8.5);

    void OnIdleTrim()
    {
        _idleTrim!.Stop();
        if (_exiting) return;
        // The user may have opened a window inside the 90 seconds — defer past whatever they
        // might still be touching.
        if (InteractiveWindowOpen())
        {
            // Reschedules a light pass and drops any pending deep trim.
            _idleTrimDeep = false;
            _idleTrim.Interval = IdleGcDelay;
            _idleTrim.Start();
            return;
        }

        MemoryTrimmer.Trim(_idleTrimDeep);
        // Light pass at 90 s, then deep pass 8.5 minutes later. After the deep pass the timer
        // stays stopped until ScheduleIdleTrim is called again.
        if (!_idleTrimDeep)
        {
            _idleTrimDeep = true;
            _idleTrim.Interval = IdleDeepDelay;
            _idleTrim.Start();
        }
    }

    bool InteractiveWindowOpen() =>
        (_panel is { IsVisible: true } && !_panel.IsPrewarming) ||
        _settingsWindow is { IsVisible: true } ||
        _catalogWindow is { IsVisible: true } ||
        _snapEditor is { IsVisible: true };

    void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // A dock plug/unplug fires a burst of these, so the work settles on a debounce.
        Dispatcher.BeginInvoke(() =>
        {
            if (_displayDebounce == null)
            {
                // A burst of display events shorter than 1.2 s apart restarts the timer each time,
                // so the work runs once, 1.2 s after the last event.
                _displayDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                _displayDebounce.Tick += (_, _) =>
                {
                    // Created once and reused. Its Tick handler keeps using this one instance.
                    _displayDebounce.Stop();
                    _overlays?.Reset();
                    RebuildPanel();              // restored tiles are capped/clamped to the new work area
                    Widgets.ReapplyMonitors();   // saved monitor may be gone
                };
            }
            _displayDebounce.Stop();
            _displayDebounce.Start();
        });
    }

    /// <summary>Burst-coalesced live apply — autosaves fire on every keystroke and slider tick.</summary>
    void OnSettingsChanged() => ReconcileSettings(immediate: false);

    /// <param name="immediate">Rebuild synchronously — a profile switch woke the panel this frame and must not wait out the debounce.</param>
    void ReconcileSettings(bool immediate)
    {
        var s = SettingsService.Instance.Current;
        if (_autoStartApplied != s.StartWithWindows)
        {
            _autoStartApplied = s.StartWithWindows;
            AutoStart.SyncInBackground(s.StartWithWindows);
        }
        _overlays?.SetEnabled(s.InterceptStartButton);
        if (_winKey != null)
        {
            // Install and Uninstall are called on every settings save, so they must tolerate being
            // called repeatedly.
            if (s.InterceptWindowsKey) _winKey.Install();
            else _winKey.Uninstall();
        }
        _snap?.Apply(s);
        // Stopping the debounce first prevents a second rebuild 250 ms later.
        if (immediate) { _rebuildDebounce?.Stop(); RebuildPanel(); }
        else ScheduleRebuild();
    }

    /// <summary>Settings saves burst (every keystroke / slider tick); rebuild the panel ONCE after the burst settles.</summary>
    void ScheduleRebuild()
    {
        // With no panel built yet there is nothing to rebuild. The next EnsurePanel builds one
        // from the current settings.
        if (_panel == null) return;
        if (_rebuildDebounce == null)
        {
            _rebuildDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _rebuildDebounce.Tick += (_, _) => { _rebuildDebounce.Stop(); RebuildPanel(); };
        }
        _rebuildDebounce.Stop();
        _rebuildDebounce.Start();
    }

    /// <summary>A show that outruns its debounce must not serve last-frame panel state.</summary>
    void FlushPendingRebuild()
    {
        var t = _rebuildDebounce;
        // A stopped timer means no rebuild is pending.
        if (t == null || !t.IsEnabled) return;
        t.Stop();
        RebuildPanel();
    }

    void RebuildPanel()
    {
        if (_panel == null || _exiting) return;
        // Only a truly shown panel is reopened. A prewarmed one is rebuilt and prewarmed again
        // when the dispatcher is idle.
        bool wasVisible = _panel.IsVisible && !_panel.IsPrewarming;
        _panel.AllowClose = true;
        _panel.Close(); // detaches tile window events before the instance is dropped
        // A fresh instance picks up the current settings. Widgets must be re-parented onto it.
        _panel = new StartPanel();
        Widgets.SetOwner(_panel);
        if (wasVisible) ShowPanel();
        else Dispatcher.BeginInvoke(() => _panel?.Prewarm(false), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Switch to another profile. An open panel is closed first and reopened with the new
    /// profile once it has hidden.
    /// </summary>
    public void SwitchProfile(string id)
    {
        if (id == Profiles.Current.Id) return;
        // The switch waits for the panel to become hidden. Switching while it is still visible
        // would rebuild it under the user.
        if (_panel is { IsVisible: true } panel && !_panel.IsPrewarming)
        {
            void Go(object? s, DependencyPropertyChangedEventArgs e)
            {
                // IsVisibleChanged also fires on becoming visible. Only the hide counts, and the
                // handler unhooks itself so it runs once.
                if (panel.IsVisible) return;
                panel.IsVisibleChanged -= Go;
                Dispatcher.BeginInvoke(() => DoSwitchProfile(id, reopen: true), DispatcherPriority.Background);
            }
            panel.IsVisibleChanged += Go;
            panel.RequestClose();
            return;
        }
        DoSwitchProfile(id, reopen: false);
    }

    void DoSwitchProfile(string id, bool reopen)
    {
        // Widgets of the old profile are closed before the profile changes. Widgets.Initialize in
        // OnProfileChanged then loads the new ones.
        Widgets.CloseAll();
        Profiles.SetActive(id); // → Changed → OnProfileChanged reloads + live-reconciles
        if (reopen) ShowPanel();
    }

    void OnProfileChanged()
    {
        // Record the theme-relevant values before the reload so only the changed pieces are reapplied.
        var pre = SettingsService.Instance.Current;
        string lang = pre.Language, accent = pre.AccentColor, tint = pre.PanelTint;
        var theme = pre.Theme;

        // Load replaces Current, which is why the old values are copied into locals beforehand.
        SettingsService.Instance.Load();
        var cur = SettingsService.Instance.Current;
        if (!string.Equals(cur.Language, lang, StringComparison.OrdinalIgnoreCase)) Loc.Instance.SetLanguage(cur.Language);
        if (!string.Equals(cur.AccentColor, accent, StringComparison.OrdinalIgnoreCase)) ThemeService.SetAccent(cur.AccentColor);
        if (cur.Theme != theme) ThemeService.SetMode(cur.Theme);
        if (!string.Equals(cur.PanelTint, tint, StringComparison.OrdinalIgnoreCase)) ThemeService.SetTint(cur.PanelTint);
        SnapStore.Instance.Load();

        // Open settings and catalog windows would show the previous profile's data.
        _settingsWindow?.Close();
        _catalogWindow?.Close();
        ReconcileSettings(immediate: true);
        Widgets.Initialize();
    }

    public void OpenSettings(bool aboutPage = false)
    {
        if (_settingsWindow is not { IsLoaded: true })
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        if (aboutPage && _settingsWindow.DataContext is SettingsViewModel vm)
            vm.SelectedCategory = 7; // the About page
        _settingsWindow.Activate();
    }

    /// <summary>The installer must not race a live process holding its own launcher open.</summary>
    public void QuitForUpdate() => ExitApp();

    public void OpenWidgetCatalog()
    {
        if (_catalogWindow is { IsLoaded: true }) { _catalogWindow.Activate(); return; }
        _catalogWindow = new WidgetCatalogWindow();
        _catalogWindow.Closed += (_, _) => _catalogWindow = null;
        _catalogWindow.Show();
        _catalogWindow.Activate();
    }

    public void OpenSnapEditor()
    {
        if (_snapEditor is { IsLoaded: true }) { _snapEditor.Activate(); return; }
        _snapEditor = new RegionEditorWindow();
        _snapEditor.Closed += (_, _) => _snapEditor = null;
        _snapEditor.Show();
        _snapEditor.Activate();
    }

    /// <summary>Tray balloon notification with an optional click action.</summary>
    public static void Notify(string title, string message, Action? onClick = null)
    {
        // Only the most recent balloon's action runs on click. A balloon without an action clears
        // it.
        _balloonClick = onClick; // a new balloon supersedes the old one's action
        // _sharedTray is static so Notify can be called without the App instance. Before SetupTray
        // it is null and nothing is shown.
        try { _sharedTray?.ShowBalloonTip(5000, title, message, System.Windows.Forms.ToolTipIcon.Info); } catch { }
    }

    void SetupTray()
    {
        _tray = new System.Windows.Forms.NotifyIcon { Visible = true, Text = Loc.Instance["App.Title"] };
        _sharedTray = _tray;
        try { _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application; }
        catch { _tray.Icon = System.Drawing.SystemIcons.Application; }

        var menu = new System.Windows.Forms.ContextMenuStrip();

        // "Update now" pinned at the top of the tray menu once a build is pending — a
        // right-click is the fastest route to updating without hunting through settings.
        var miUpdate = new System.Windows.Forms.ToolStripMenuItem { Visible = false };
        var sepUpdate = new System.Windows.Forms.ToolStripSeparator { Visible = false };
        miUpdate.Click += (_, _) => StartAppUpdate();
        menu.Items.Add(miUpdate);
        menu.Items.Add(sepUpdate);
        // UpdateFound can be raised off the UI thread, so the WinForms menu is touched through the
        // dispatcher.
        Updater.UpdateFound += info => Dispatcher.BeginInvoke(() =>
        {
            miUpdate.Text = string.Format(Loc.Instance["Settings.About.UpdateNow"], info.Version);
            miUpdate.Visible = sepUpdate.Visible = true;
        });

        var miOpen = menu.Items.Add(Loc.Instance["Tray.OpenPanel"], null, (_, _) => ShowPanel());
        var miSettings = menu.Items.Add(Loc.Instance["Settings.Title"], null, (_, _) => OpenSettings());
        var miSnap = menu.Items.Add(Loc.Instance["Tray.SnapEditor"], null, (_, _) => OpenSnapEditor());
        var miCheck = menu.Items.Add(Loc.Instance["Settings.About.CheckUpdates"], null, (_, _) => TrayCheckForUpdates());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        var miQuit = menu.Items.Add(Loc.Instance["Tray.Quit"], null, (_, _) => ExitApp());

        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, ev) =>
        {
            if (ev.Button == System.Windows.Forms.MouseButtons.Left) TogglePanel();
        };
        _tray.BalloonTipClicked += (_, _) => _balloonClick?.Invoke();
        Loc.Instance.PropertyChanged += (_, _) =>
        {
            if (_tray is not null) _tray.Text = Loc.Instance["App.Title"];
            miOpen.Text = Loc.Instance["Tray.OpenPanel"];
            miSettings.Text = Loc.Instance["Settings.Title"];
            miSnap.Text = Loc.Instance["Tray.SnapEditor"];
            miCheck.Text = Loc.Instance["Settings.About.CheckUpdates"];
            miQuit.Text = Loc.Instance["Tray.Quit"];
            // The update item is relabelled only while an update is pending, which keeps its
            // version text.
            var p = Updater.Pending;
            if (p != null) miUpdate.Text = string.Format(Loc.Instance["Settings.About.UpdateNow"], p.Version);
        };
    }

    async void TrayCheckForUpdates()
    {
        // Both flags guard against a second check starting while one is running or while an update
        // is installing.
        if (_trayChecking || _trayUpdating) return;
        _trayChecking = true;
        try
        {
            var info = await Updater.CheckAsync();
            if (info is null) Notify(Loc.Instance["App.Title"], Loc.Instance["Settings.About.UpToDate"]);
            else Notify(Loc.Instance["Update.Toast.Title"], string.Format(Loc.Instance["Update.Toast.Body"], info.Version),
                 () => Dispatcher.BeginInvoke(() => OpenSettings(aboutPage: true)));
        }
        catch { Notify(Loc.Instance["App.Title"], Loc.Instance["Settings.About.UpdateFailed"]); }
        finally { _trayChecking = false; }
    }

    public void StartAppUpdate()
    {
        if (_trayUpdating) return;
        var info = Updater.Pending;
        if (info is null) { OpenSettings(aboutPage: true); return; }
        // _trayUpdating is never cleared. Once an update begins, further tray updates and checks
        // are ignored.
        _trayUpdating = true;
        Updater.BeginUpdate(info);
    }

    void TogglePanel()
    {
        // A request to show within 250 ms of the panel hiding is ignored. This covers the click
        // that itself closed the panel (focus loss) and would otherwise reopen it straight away.
        if (_panel is { IsVisible: true } && !_panel.IsPrewarming) _panel.RequestClose();
        else if (_panel != null && Environment.TickCount64 - _panel.LastHiddenTick < 250) { }
        else ShowPanel();
    }

    bool _panelMovePending;

    void OverlayClicked()
    {
        // Clicking Start on a different monitor closes the panel and reopens it there, rather than
        // toggling it off. _panelMovePending stops repeated clicks from stacking handlers.
        if (!_panelMovePending && _panel is { IsVisible: true } && !_panel.IsPrewarming && !_panel.IsOnMonitorUnderCursor)
        {
            _panelMovePending = true;
            StartPanel panel = _panel;
            void Go(object? s, DependencyPropertyChangedEventArgs e)
            {
                if (panel.IsVisible) return;
                panel.IsVisibleChanged -= Go;
                _panelMovePending = false;
                Dispatcher.BeginInvoke(ShowPanel, DispatcherPriority.Background); // the next show follows the cursor
            }
            panel.IsVisibleChanged += Go;
            panel.RequestClose();
            return;
        }
        TogglePanel();
    }

    public void SuspendOverlayTicks(double ms) => _overlays?.SuspendTicks(TimeSpan.FromMilliseconds(ms));

    void ShowPanel()
    {
        // Overlay ticks pause for 500 ms while the panel appears.
        SuspendOverlayTicks(500);
        // Runs before EnsurePanel so a pending settings change produces the panel that gets shown.
        FlushPendingRebuild();
        EnsurePanel().ShowNear();
    }

    /// <summary>
    /// Hand off to the native Windows Start menu, closing the panel first if it is open.
    /// </summary>
    void OpenNativeStart()
    {
        if (_panel is { IsVisible: true } && !_panel.IsPrewarming) _panel.RequestClose();
        // Queued at Background priority so the panel's close request is handled first.
        Dispatcher.BeginInvoke(Native.OpenNativeStartMenu, DispatcherPriority.Background);
    }

    static void LaunchSnip()
    {
        try { Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true }); } catch { }
    }

    void ExitApp()
    {
        // Set first. Pending timers, the catalog retry and the idle trim all check it and stop.
        _exiting = true;
        // Static SystemEvents holds a reference to this handler until it is removed.
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _displayDebounce?.Stop();
        _rebuildDebounce?.Stop();
        _idleTrim?.Stop();
        // Hiding before Dispose takes the icon off the tray right away.
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        _winKey?.Dispose();
        _snap?.Dispose();
        _snap = null;
        _snapEditor?.Close();
        _catalogWindow?.Close();
        _overlays?.Dispose();
        _overlays = null;
        Widgets.CloseAll();
        // Without AllowClose the panel's close would be refused and Shutdown would have to tear it
        // down.
        if (_panel != null) { _panel.AllowClose = true; _panel.Close(); }
        Shutdown();
    }

    static void WriteProbe()
    {
        try
        {
            var l = TaskbarLocator.Get();
            var tbs = TaskbarLocator.EnumerateTaskbars();
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "simplestart_probe.txt"),
                $"Found={l.Found}\nStartButton={l.StartButton}\nTaskbar={l.Taskbar}\nScale={l.Scale}\nTaskbars={tbs.Count}\n");
        }
        catch { }
    }

    /// <summary>Whether the process runs with administrator rights.</summary>
    static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    static void LogCrash(string source, Exception? ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "simplestart_crash.txt"),
                $"=== {source} @ {DateTime.Now:HH:mm:ss} ===\n{ex}\n\n");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The tray is normally already disposed and null after ExitApp. This covers shutdown paths
        // that skip ExitApp.
        _tray?.Dispose();
        base.OnExit(e);
    }
}
