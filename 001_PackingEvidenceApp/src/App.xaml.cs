/*
 * Runs the WPF application. At startup it either finishes a pending update install, or enforces a
 * single instance, loads the configuration into an AppHost, checks the licence and installs an
 * already-ready update before anything else starts. After that it starts the host, opens one
 * station window per controller and shows the admin window. Keys from raw input devices go through
 * OnDeviceKey either to admin pairing or to the host router, and a window-wide PreviewKeyDown
 * handler swallows the same keystroke when WPF receives it shortly afterwards. Two dispatcher
 * timers refresh station view models and install ready updates once the stations are idle, and
 * ShutdownAppAsync tears everything down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PackingEvidence.App.Interop;
using PackingEvidence.App.Services;
using PackingEvidence.App.ViewModels;
using PackingEvidence.App.Views;
using PackingEvidence.Core;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Input;
using PackingEvidence.Core.Licensing;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Stations;
using PackingEvidence.Core.Updates;

namespace PackingEvidence.App;

public partial class App : Application
{
    /// <summary>
    /// Created with initial ownership and released at the end of ShutdownAppAsync.
    /// </summary>
    private Mutex? _singleInstance;
    private AppHost? _host;
    private RawInputSink? _rawInput;
    private AdminWindow? _admin;
    private DispatcherTimer? _refresh;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Null while any station is busy; set on the first idle timer tick and used to measure two
    /// idle minutes.
    /// </summary>
    private DateTime? _idleSinceUtc;
    private bool _shuttingDown;

    private readonly List<StationViewModel> _stationVms = new();
    private readonly List<StationWindow> _stationWindows = new();

    /// <summary>
    /// Time and virtual key of the last key from a bound device, which the suppression handler
    /// compares within a 150 ms window.
    /// </summary>
    private DateTime _lastBoundKeyUtc;
    private int _lastBoundVk;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handles "--finish-update <arg> <tries>" before the mutex or config is touched, and exits
        // with the code Finish returns; if tries is not an integer, normal startup continues.
        if (e.Args.Length == 3 && e.Args[0] == "--finish-update" && int.TryParse(e.Args[2], out int finishTries))
        {
            Shutdown(UpdateInstaller.Finish(e.Args[1], finishTries));
            return;
        }

        // Language is set before the check so the "already running" message is localized.
        _singleInstance = new Mutex(true, @"Global\PackingEvidence.SingleInstance", out bool firstInstance);
        L.Language = L.DefaultLanguage();
        if (!firstInstance)
        {
            MessageBox.Show(L.T("app.alreadyRunning"), L.T("app.name"));
            Shutdown();
            return;
        }
        // These handlers only log through _host, so errors raised while _host is null go
        // unrecorded; UI exceptions are marked handled so the app keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            _host?.Log("UI error: " + args.Exception);
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => _host?.Log("Fatal error: " + args.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _host?.Log("Background error: " + args.Exception);
            args.SetObserved();
        };

        try
        {
            // "--config <path>" overrides the default only when it is the first argument and a
            // path follows it.
            string configPath = e.Args.Length > 1 && e.Args[0] == "--config"
                ? e.Args[1]
                : DefaultPaths.ConfigPath;

            _host = new AppHost(configPath);
            L.Language = _host.Config.Language;
            UseBundledFfmpeg(_host.Config);

            // A locked licence disposes the host and exits with code 1 before any window or device
            // is created.
            if (!CheckLicense(_host))
            {
                await _host.DisposeAsync();
                _host = null;
                Shutdown(1);
                return;
            }

            // An update that is already downloaded and ready is installed at launch, after the
            // host is disposed.
            if (_host.Updates is { State: UpdateState.Ready, ReadyFolder: { } readyFolder })
            {
                _host.Log($"Update: installing {_host.Updates.NewVersion} at start");
                await _host.DisposeAsync();
                _host = null;
                UpdateInstaller.Launch(readyFolder);
                Shutdown();
                return;
            }

            // An empty station list gets one default station "S1", which is saved so it persists.
            if (_host.Config.Stations.Count == 0)
            {
                _host.Config.Stations.Add(new StationConfig { Id = "S1", Name = L.T("setup.stationName", 1) });
                _host.SaveConfig(_host.Config);
            }

            WindowPlacement.PreventSleep();

            _rawInput = new RawInputSink();
            _rawInput.KeyDown += OnDeviceKey;

            await _host.StartAsync();

            // Station windows are built after StartAsync because they read _host.Stations.
            RebuildStationWindows();
            // BeginInvoke queues each later rebuild on the UI dispatcher.
            _host.StationsRebuilt += () => Dispatcher.BeginInvoke(RebuildStationWindows);
            RegisterScannerKeySuppression();

            // The lambda returns the field, so the admin window always sees the current view
            // models after rebuilds.
            _admin = new AdminWindow(_host, () => _stationVms, ShowStationWindows)
            {
                InstallUpdate = InstallUpdateAsync
            };
            // Closing the admin window shuts down the whole application.
            _admin.Closed += async (_, _) => await ShutdownAppAsync();

            // The admin window moves to the primary monitor only if no station uses it; for
            // example, with stations on DISPLAY2 and DISPLAY3 and the primary on DISPLAY1, it is
            // placed on DISPLAY1.
            string? primary = WindowPlacement.Monitors().FirstOrDefault(m => m.Primary)?.DeviceName;
            if (_host.Config.Stations.All(s => s.MonitorDevice != primary))
            {
                WindowPlacement.PlaceOnMonitor(_admin, primary);
            }
            _admin.Show();
            // If no station has a camera yet, the admin window opens on the setup tab.
            if (_host.Config.Stations.All(s => s.CameraName is null))
            {
                _admin.Tabs.SelectedItem = _admin.SetupTab;
            }

            _refresh = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal,
                (_, _) => { foreach (StationViewModel vm in _stationVms) vm.Refresh(); }, Dispatcher);
            _refresh.Start();

            _updateTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background,
                async (_, _) => await AutoInstallUpdateAsync(), Dispatcher);
            _updateTimer.Start();
        }
        catch (Exception ex)
        {
            _host?.Log("Startup failed: " + ex);
            MessageBox.Show(L.T("app.startFailed", ex.Message), L.T("app.name"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Logs the licence state; when locked, it shows the licence dialog with a trial offer and
    /// returns true only if the status read afterwards is unlocked.
    /// </summary>
    private static bool CheckLicense(AppHost host)
    {
        LicenseStatus status = host.License.Status();
        host.Log($"Licence: {status.State}, PC ID {status.PcId}" +
            (status.ExpiresAt is { } e ? $", until {e:yyyy-MM-dd HH:mm}Z" : ""));
        if (!status.Locked)
        {
            return true;
        }
        new LicenseWindow(host.License, trialAvailable: true).ShowDialog();
        return !host.License.Status().Locked;
    }

    /// <summary>
    /// Replaces only the plain "ffmpeg" setting, and only when the bundled ffmpeg.exe exists;
    /// ffprobe is taken from the same folder.
    /// </summary>
    private static void UseBundledFfmpeg(AppConfig config)
    {
        string folder = AppContext.BaseDirectory;
        string bundled = Path.Combine(folder, "ffmpeg", "ffmpeg.exe");
        if (config.FfmpegPath == "ffmpeg" && File.Exists(bundled))
        {
            config.FfmpegPath = bundled;
            config.FfprobePath = Path.Combine(folder, "ffmpeg", "ffprobe.exe");
        }
    }

    /// <summary>
    /// While pairing is active, keys go only to the admin window with repeats dropped, and the
    /// router never sees them.
    /// </summary>
    private void OnDeviceKey(DeviceKey key)
    {
        if (_admin is { PairingActive: true })
        {
            if (!key.IsRepeat)
            {
                _admin.OnPairKey(key.DeviceId);
            }
            return;
        }
        if (_host is null)
        {
            return;
        }
        if (_host.Router.IsBound(key.DeviceId))
        {
            _lastBoundKeyUtc = DateTime.UtcNow;
            _lastBoundVk = key.Key;
        }
        _host.Router.Handle(key);
    }

    /// <summary>
    /// Registered for every Window with handledEventsToo true. Text boxes, combo boxes and date
    /// pickers are exempt so typing still works. Otherwise, if a scanner key reached the router at
    /// time t, the same key arriving as keyboard input at t+40 ms is swallowed, while at t+200 ms
    /// it passes.
    /// </summary>
    private void RegisterScannerKeySuppression()
    {
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new System.Windows.Input.KeyEventHandler((_, e) =>
            {
                if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or
                    System.Windows.Controls.ComboBox or System.Windows.Controls.DatePicker)
                {
                    return;
                }
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                int vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(
                    e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key);
                if ((DateTime.UtcNow - _lastBoundKeyUtc).TotalMilliseconds < 150 && vk == _lastBoundVk)
                {
                    e.Handled = true;
                }
            }), true);
    }

    /// <summary>
    /// Closes the old windows with AllowClose set and detaches the old view models, then creates a
    /// view model, sound hooks and a window on the configured monitor for each controller.
    /// </summary>
    private void RebuildStationWindows()
    {
        if (_host is null)
        {
            return;
        }
        foreach (StationWindow window in _stationWindows)
        {
            window.AllowClose = true;
            window.Close();
        }
        foreach (StationViewModel old in _stationVms)
        {
            old.Detach();
        }
        _stationWindows.Clear();
        _stationVms.Clear();

        foreach (StationController controller in _host.Stations)
        {
            var vm = new StationViewModel(_host, controller);

            // Plays the accept sound when a package starts, and the error sound only for
            // Error-level messages.
            void StationSound(PackageSession _) => Services.Sounds.PlayAccept();
            void StationMessage(OperatorMessage m)
            {
                if (m.Level == MessageLevel.Error)
                {
                    Services.Sounds.PlayError();
                }
            }
            controller.PackageStarted += StationSound;
            controller.MessageRaised += StationMessage;

            _stationVms.Add(vm);
            var window = new StationWindow(vm);
            WindowPlacement.PlaceOnMonitor(window, controller.Station.MonitorDevice);
            window.Show();
            _stationWindows.Add(window);
            vm.Refresh();
        }
        _admin?.RefreshStationCards();
    }

    /// <summary>
    /// Called from the admin window to bring every station window back, maximized, on its
    /// configured monitor.
    /// </summary>
    private void ShowStationWindows()
    {
        foreach (StationWindow window in _stationWindows)
        {
            window.WindowState = WindowState.Maximized;
            WindowPlacement.PlaceOnMonitor(window, window.ViewModel.Controller.Station.MonitorDevice);
            window.Show();
        }
    }

    /// <summary>
    /// Runs every 30 s. Any busy station resets the idle clock. For example, if all stations are
    /// idle from 10:00:00, the tick at 10:02:00 installs a ready update, but only when no dialogs
    /// are open besides admin and station windows.
    /// </summary>
    private async Task AutoInstallUpdateAsync()
    {
        if (_host is null || _shuttingDown)
        {
            return;
        }
        bool busy = _host.Stations.Any(c => c.State != StationState.Idle);
        if (busy)
        {
            _idleSinceUtc = null;
            return;
        }
        _idleSinceUtc ??= DateTime.UtcNow;

        if (_host.Updates.State == UpdateState.Ready &&
            DateTime.UtcNow - _idleSinceUtc >= TimeSpan.FromMinutes(2) &&
            Application.Current.Windows.OfType<Window>().All(w => w is AdminWindow or StationWindow))
        {
            await InstallUpdateAsync();
        }
    }

    /// <summary>
    /// Needs the Ready state and a non-null ReadyFolder; the timer is stopped before the installer
    /// is launched and the app shuts down.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (_host?.Updates is not { State: UpdateState.Ready } update || update.ReadyFolder is null
            || _shuttingDown)
        {
            return;
        }
        _host.Log("Update: installing " + _host.Updates.NewVersion);
        _updateTimer?.Stop();
        UpdateInstaller.Launch(update.ReadyFolder);
        await ShutdownAppAsync();
    }

    /// <summary>
    /// The _shuttingDown flag lets only the first call run. Timers stop first, then raw input is
    /// detached, station windows close, the host is disposed and the mutex is released before
    /// Shutdown.
    /// </summary>
    private async Task ShutdownAppAsync()
    {
        if (_shuttingDown)
        {
            return;
        }
        _shuttingDown = true;
        _refresh?.Stop();
        _updateTimer?.Stop();
        if (_rawInput is not null)
        {
            _rawInput.KeyDown -= OnDeviceKey;
            _rawInput.Dispose();
            _rawInput = null;
        }
        foreach (StationWindow window in _stationWindows)
        {
            window.AllowClose = true;
            window.Close();
        }
        if (_host is not null)
        {
            await _host.DisposeAsync();
        }
        _singleInstance?.ReleaseMutex();
        Shutdown();
    }
}
