/*
 * Admin window that ties the application host to its tabs for stations, search and export, a daily
 * report, setup and language. The constructor clones the configuration into `edit`, subscribes to
 * the host log and to language changes, fills the combo boxes and starts a two-second status
 * timer. A search builds a PackageQuery from the filter controls and lists the results; selecting
 * a row reloads that package into `selected`, which the play, export and hold handlers then act
 * on. Setup controls change only the cloned `edit` until Save validates it and hands it to the
 * host. Pairing starts in Pair_Click and ends when outside code calls OnPairKey.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PackingEvidence.App.Interop;
using PackingEvidence.App.Services;
using PackingEvidence.App.ViewModels;
using PackingEvidence.Core;
using PackingEvidence.Core.Config;
using PackingEvidence.Core.Evidence;
using PackingEvidence.Core.Index;
using PackingEvidence.Core.Localization;
using PackingEvidence.Core.Maintenance;
using PackingEvidence.Core.Model;
using PackingEvidence.Core.Recording;
using PackingEvidence.Core.Stations;
using PackingEvidence.Core.Updates;
using Microsoft.Win32;

namespace PackingEvidence.App.Views;

/// <summary>Administrative control surface: stations, search/export, maintenance, setup.</summary>
public partial class AdminWindow : Window
{
    private readonly AppHost host;
    /// <summary>
    /// Called again on each refresh, so the cards always reflect the current set of station view
    /// models.
    /// </summary>
    private readonly Func<IReadOnlyList<StationViewModel>> stations;
    private readonly Action showStationScreens;
    private readonly DispatcherTimer statusTimer;
    /// <summary>
    /// Newest line first, holding at most 1000 entries.
    /// </summary>
    private readonly ObservableCollection<string> log = [];
    /// <summary>
    /// Working copy of the configuration that the setup forms bind to. It reaches the host only
    /// through SaveSetup_Click and is replaced by a fresh clone after a save or a discard.
    /// </summary>
    private AppConfig edit;
    /// <summary>
    /// Package shown in the detail pane, re-read from the index by id. It is null when nothing is
    /// selected.
    /// </summary>
    private PackageSession? selected;
    /// <summary>
    /// True while an export runs. Play_Click and RunExport return early while it is set, so only
    /// one export runs at a time.
    /// </summary>
    private bool busy;

    public AdminWindow(AppHost host, Func<IReadOnlyList<StationViewModel>> stations, Action showStationScreens)
    {
        InitializeComponent();
        this.host = host;
        this.stations = stations;
        this.showStationScreens = showStationScreens;
        edit = host.CloneConfig();

        LogList.ItemsSource = log;
        // The host may raise Logged from another thread, so each line is posted to the UI
        // dispatcher before it touches the bound collection. The oldest line is removed at the end
        // of the list once the count passes 1000.
        host.Logged += line => Dispatcher.BeginInvoke(() =>
        {
            log.Insert(0, line);
            if (log.Count > 1000) log.RemoveAt(log.Count - 1);
        });

        EncoderCombo.ItemsSource = new[] { "auto", "h264_qsv", "hevc_qsv", "h264_nvenc", "h264_amf", "libx264" };
        InputCodecCombo.ItemsSource = new[] { "mjpeg", "h264", "" };
        ReportDay.SelectedDate = DateTime.Today;
        LanguageCombo.ItemsSource = L.Available;
        LanguageCombo.SelectedValue = L.Language;
        // Every later language switch re-renders the window's text through OnLanguageChanged.
        L.Changed += OnLanguageChanged;

        RefreshStationCards();
        LoadSetup();

        // Because the timer is bound to this window's dispatcher, RefreshStatus runs on the UI
        // thread. The direct call on the next line fills the status bar at once instead of waiting
        // two seconds for the first tick.
        statusTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => RefreshStatus(), Dispatcher);
        statusTimer.Start();
        RefreshStatus();
    }

    /// <summary>
    /// Supplied by whoever creates the window. While it is null, the update button does nothing.
    /// </summary>
    public Func<Task>? InstallUpdate { get; init; }
    /// <summary>
    /// Set to true by Pair_Click and back to false by OnPairKey. The public getter lets other code
    /// see whether a key press is awaited.
    /// </summary>
    public bool PairingActive { get; private set; }

    public void RefreshStationCards()
    {
        // Cards come from the view models, but the filter list below is built from host.Config,
        // not from unsaved setup edits.
        StationCards.ItemsSource = stations().ToList();
        var before = SearchStation.SelectedIndex;
        SearchStation.ItemsSource = new[] { L.T("search.all") }
            .Concat(host.Config.Stations.Select(s => s.Id)).ToList();
        // Entry 0 is the localized "all" item. The previous index is clamped to the new list: with
        // two stations there are three items, so an old index of 3 becomes 2, and an index of -1
        // becomes 0.
        SearchStation.SelectedIndex = Math.Max(0, Math.Min(before, SearchStation.Items.Count - 1));
    }

    // --- Status bar -------------------------------------------------------

    private void RefreshStatus()
    {
        // When Storage is null, the storage text keeps whatever it showed before.
        if (host.Storage is { } s)
        {
            // Free and total space are shown in decimal GB, so 250,000,000,000 bytes shows as 250.
            // The hours estimate is left out when HoursRemaining is infinite.
            string eta = double.IsInfinity(s.HoursRemaining) ? "" : L.T("status.hours", s.HoursRemaining);
            StorageStatus.Text = L.T("status.drive", s.Drive, s.FreeBytes / 1e9, s.TotalBytes / 1e9) + eta + (s.Low ? L.T("status.lowSpace") : "");
            StorageStatus.Foreground = s.Low ? Brushes.Red : Brushes.Black;
        }
        // Order of precedence: backup disabled, then the last error, then the last success time in
        // local time, then the scheduled time of day.
        BackupStatus.Text = host.Config.Backup.Enabled
            ? (host.Backup.LastError is string e ? L.T("status.backupFailed", L.FromEnglish(e, "backup."))
                : host.Backup.LastSuccessUtc is { } t ? L.T("status.backupLast", t.ToLocalTime()) : L.T("status.backupAt", host.Config.Backup.TimeOfDay))
            : L.T("status.backupOff");

        var updater = host.Updates;
        // The item is visible only while an update is downloading or ready. The text is set in
        // every state but is seen only in those two.
        UpdateItem.Visibility = updater.State is UpdateState.Ready or UpdateState.Downloading ? Visibility.Visible : Visibility.Collapsed;
        UpdateText.Text = updater.State == UpdateState.Ready
            ? L.T("update.ready", updater.NewVersion) : L.T("update.downloading", updater.NewVersion);

        var status = host.License.Status(false);
        LicenseText.Text = status.Short;
        // Red when the license is locked, dark orange when it warns, black otherwise.
        LicenseText.Foreground = status.Locked ? Brushes.Red : status.Warn ? Brushes.DarkOrange : Brushes.Black;

        // Recovery text is written only when at least one count is above zero; otherwise the
        // previous text stays.
        if (host.LastRecovery is { } r && (r.SegmentsRecovered > 0 || r.PackagesInterrupted > 0 || r.SegmentsMissing > 0))
            RecoveryStatus.Text = L.T("status.recovery", r.PackagesInterrupted, r.SegmentsRecovered, r.SegmentsMissing);
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (host.Updates.State != UpdateState.Ready || InstallUpdate is null) return;
        // Any station that is recording counts as busy. This switches the prompt to a warning, and
        // No is the default answer either way.
        bool busyNow = host.Stations.Any(c => c.State != StationState.Stopped);
        if (MessageBox.Show(this, L.T(busyNow ? "update.confirmRecording" : "update.confirm", host.Updates.NewVersion),
                L.T("update.title"), MessageBoxButton.YesNo, busyNow ? MessageBoxImage.Warning : MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes)
            await InstallUpdate();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal, so the status bar refreshes right after it closes instead of on the
        // next tick.
        new LicenseWindow(host.License, false, this).ShowDialog();
        RefreshStatus();
    }

    // --- Stations tab -----------------------------------------------------

    private async void StartAll_Click(object sender, RoutedEventArgs e)
    {
        // Stations start one after another, each awaited before the next begins.
        foreach (var c in host.Stations) await c.StartAsync("admin");
    }

    private async void StopAll_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, L.T("admin.stopAllConfirm"), L.T("admin.stopAll"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // After confirmation, every stop request starts at once and they are awaited together.
        await Task.WhenAll(host.Stations.Select(c => c.RequestStopAsync(true, "admin")));
    }

    private void ShowStations_Click(object sender, RoutedEventArgs e) => showStationScreens();

    private async void StationStart_Click(object sender, RoutedEventArgs e)
    {
        // Each station card's button carries its view model in Tag. A click from any other element
        // is ignored.
        if ((sender as FrameworkElement)?.Tag is StationViewModel vm)
            await vm.Controller.StartAsync("admin");
    }

    private async void StationStop_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not StationViewModel vm) return;
        // Confirmation is asked only while the station has an open package; an idle station stops
        // without a prompt.
        if (vm.Controller.ActivePackage is { } active && MessageBox.Show(this,
                L.T("admin.stopStationConfirm", vm.StationName, active.Code), L.T("admin.stopStation"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await vm.Controller.RequestStopAsync(true, "admin");
    }

    // --- Search and export ------------------------------------------------

    public void FocusSearch(string? code = null)
    {
        Tabs.SelectedItem = SearchTab;
        // A passed code is searched as an exact match. Focus moves to the search box in either
        // case.
        if (code is not null)
        {
            SearchCode.Text = code;
            SearchPartial.IsChecked = false;
            RunSearch();
        }
        SearchCode.Focus();
    }

    private void SearchCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) RunSearch();
    }

    private void Search_Click(object sender, RoutedEventArgs e) => RunSearch();

    private void ScanToSearch_Click(object sender, RoutedEventArgs e)
    {
        ScanToSearchButton.Content = L.T("search.waitingScan");
        // The router calls this for the next scan, possibly off the UI thread, hence BeginInvoke.
        // The callback restores the button label, brings the window forward and runs an exact
        // search for the scanned code.
        host.Router.CaptureNextScan = code => Dispatcher.BeginInvoke(() =>
        {
            ScanToSearchButton.Content = L.T("search.scanToSearch");
            Activate();
            FocusSearch(code);
        });
    }

    private void RunSearch()
    {
        // The To date is inclusive: the query ends at the next local midnight. Each end is
        // converted to UTC using the local offset of its own midnight, so a DST change is handled
        // per day.
        var query = new PackageQuery
        {
            Code = string.IsNullOrWhiteSpace(SearchCode.Text) ? null : SearchCode.Text.Trim(),
            Partial = SearchPartial.IsChecked == true,
            FromUtc = SearchFrom.SelectedDate is { } from
                ? new DateTimeOffset(from.Date, TimeZoneInfo.Local.GetUtcOffset(from.Date)).ToUniversalTime() : null,
            ToUtc = SearchTo.SelectedDate is { } to
                ? new DateTimeOffset(to.Date.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(to.Date.AddDays(1))).ToUniversalTime() : null,
            StationId = SearchStation.SelectedIndex > 0 ? SearchStation.SelectedItem as string : null,
            Mode = SearchMode.SelectedIndex switch { 1 => PackageMode.Pack, 2 => PackageMode.Return, _ => null },
            HeldOnly = SearchHeld.IsChecked == true,
            WarningsOnly = SearchWarnings.IsChecked == true,
        };
        // Each row holds the host, so its Status column is computed when the grid reads it rather
        // than here.
        var rows = host.Index.Search(query).Select(p => new ResultRow(p, host)).ToList();
        Results.ItemsSource = rows;

        // When the row count reaches the query's Limit, the summary adds a note that only the
        // newest results are listed.
        SearchSummary.Text = rows.Count == 0
            ? (query.Code is null ? L.T("search.nothing") : L.T("search.noRecord", query.Code))
            : L.T("search.results", rows.Count) + (rows.Count >= query.Limit ? L.T("search.newest") : "");
        // Selecting row 0 raises SelectionChanged, which fills the detail pane. With no rows the
        // pane is cleared directly.
        if (rows.Count > 0) Results.SelectedIndex = 0;
        else ShowDetail(null);
    }

    private void Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowDetail((Results.SelectedItem as ResultRow)?.Package);

    private void ShowDetail(PackageSession? p)
    {
        // Reloading by id picks up hold or state changes made since the search ran. If the package
        // is no longer found, the pane is cleared.
        selected = p is null ? null : host.Index.GetPackage(p.Id);
        ExportStatus.Text = "";
        ExportProgress.Value = 0;
        if (selected is null) { Detail.Text = ""; return; }
        p = selected;

        // The footage window depends on the package, the configuration and the current time. The
        // timeline then collects that station's segments and gaps within the window.
        var (windowStart, windowEnd) = FootageTimeline.PackageRange(p, host.Config, host.Clock.UtcNow);
        var fp = FootageTimeline.Build(host.Index, p.StationId, windowStart, windowEnd);

        var sb = new StringBuilder();
        sb.AppendLine(L.T("detail.code", p.Code));
        sb.AppendLine(L.T("detail.type", L.T(p.Mode == PackageMode.Return ? "detail.typeReturn" : "detail.typePack"), p.Attempt));
        if (p.Marketplace is not null) sb.AppendLine(L.T("detail.market", p.Marketplace));
        sb.AppendLine(L.T("detail.station", p.StationId));
        sb.AppendLine(L.T("detail.start", Stamp(p.StartUtc)));
        sb.AppendLine(L.T("detail.end", p.EndUtc is { } end ? Stamp(end) : L.T("detail.stillOpen")));
        sb.AppendLine(L.T("detail.status", ResultRow.StatusText(p, fp)));
        sb.AppendLine(L.T("detail.entered", L.Enum(p.Origin)) + (p.Operator is null ? "" : L.T("detail.by", p.Operator)));
        if (p.Warnings is not null) sb.AppendLine(L.T("detail.warnings", L.Warnings(p.Warnings)));
        if (p.Held) sb.AppendLine(L.T("detail.held", p.HoldReason));
        sb.AppendLine();
        sb.AppendLine(fp.HasFootage
            ? L.T("detail.footage", fp.Segments.Count, fp.Covered.TotalSeconds)
            : L.T(fp.IsExpired ? "detail.footageExpired" : "detail.footageNone"));
        foreach (var gap in fp.Gaps)
            sb.AppendLine(L.T("detail.gap", gap.StartUtc.ToLocalTime(), gap.EndUtc.ToLocalTime(), gap.Duration.TotalSeconds));

        // Other sessions that share this code, excluded by id, such as a return of the same parcel
        // or a second attempt.
        var related = host.Index.FindByCode(p.Code).Where(o => o.Id != p.Id).ToList();
        if (related.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(L.T("detail.related"));
            foreach (var o in related)
                sb.AppendLine($"  {L.Enum(o.Mode)} #{o.Attempt} {o.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)} {o.StationId} {L.Enum(o.State)}");
        }

        sb.AppendLine();
        sb.AppendLine(L.T("detail.history"));
        foreach (var a in host.Index.GetAudit(p.Id))
            sb.AppendLine($"  {a.AtUtc.ToLocalTime().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {L.Audit(a.Action)} {a.Details}");
        Detail.Text = sb.ToString();
        // The same button holds or releases, depending on the current hold state.
        HoldButton.Content = L.T(p.Held ? "search.release" : "search.hold");
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing with no selection or while another export runs.
        if (selected is not { } p || busy) return;
        var tmpDir = Path.Combine(host.Config.DataRoot, "tmp", "play");
        // Preview files older than 12 hours are removed whenever a new preview is asked for.
        CleanOldPreviews(tmpDir);
        // A 6-character random hex prefix keeps repeated previews of the same package from
        // overwriting each other.
        var tmp = Path.Combine(tmpDir,
            $"{Guid.NewGuid():N}"[..6] + "-" + host.Export.DefaultFileName(p, ExportPreset.PreviewCopy));
        // A null result means the export failed, with the message already shown, or was refused
        // because another export was running.
        var done = await RunExport(new ExportRequest(p, ExportPreset.PreviewCopy, tmp, false), L.T("search.preparing"));
        if (done is null) return;
        ExportStatus.Text = "";
        // The player is non-modal and owned by this window. It receives the output's start time
        // and the gaps so it can place them on its timeline.
        new PlayerWindow(done.VideoPath, p.Code + " - " + p.StationId, done.OutputStartUtc, done.Timeline.Gaps)
        { Owner = this }.Show();
    }

    private static void CleanOldPreviews(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // Files are judged by creation time, so any file created more than 12 hours ago is
        // deleted.
        foreach (var f in Directory.GetFiles(dir).Where(f => File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddHours(-12)))
        {
            // A file that raises an IOException on delete is left for a later cleanup.
            try { File.Delete(f); } catch (IOException) { }
        }
    }

    private Task ExportTo(ExportPreset preset, bool pack)
    {
        if (selected is not { } p) return Task.CompletedTask;
        // Exports go into a yyyy-MM subfolder of ExportRoot for the current local month.
        var folder = Path.Combine(host.Config.ExportRoot, DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        var request = new ExportRequest(p, preset, Path.Combine(folder, host.Export.DefaultFileName(p, preset)), pack);
        return ExportAndReport(request);
    }

    /// <summary>
    /// The upload export uses the Marketplace preset. Full and pack both use the Full preset, and
    /// pack also sets the pack flag of the request.
    /// </summary>
    private async void ExportUpload_Click(object sender, RoutedEventArgs e) => await ExportTo(ExportPreset.Marketplace, false);
    private async void ExportFull_Click(object sender, RoutedEventArgs e) => await ExportTo(ExportPreset.Full, false);
    private async void ExportPack_Click(object sender, RoutedEventArgs e) => await ExportTo(ExportPreset.Full, true);

    private async Task ExportAndReport(ExportRequest request)
    {
        var result = await RunExport(request, L.T("search.exporting"));
        if (result is null) return;
        // The evidence pack is reported when one was produced; otherwise the video itself. The
        // size is in decimal MB, so 12,500,000 bytes shows as 12.5.
        var file = result.EvidencePackPath ?? result.VideoPath;
        var mb = new FileInfo(file).Length / 1e6;
        ExportStatus.Text = L.T("search.saved", Path.GetFileName(file), mb)
            + (result.Timeline.Gaps.Count > 0 ? L.T("search.savedGaps", result.Timeline.Gaps.Count) : "");
        // Opens Explorer with the written file selected.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true });
    }

    private async Task<ExportResult?> RunExport(ExportRequest request, string status)
    {
        // The flag is set and cleared on the UI thread, so a second click during an export returns
        // null here.
        if (busy) return null;
        busy = true;
        ExportStatus.Text = status;
        ExportProgress.Value = 0;
        try
        {
            // The Progress is created on the UI thread, so its reports are posted back there and
            // can safely set the progress bar.
            var progress = new Progress<double>(v => ExportProgress.Value = v);
            // The export runs on the thread pool, and Task.Run unwraps the returned task. Any
            // exception is shown as status text and the method returns null.
            return await Task.Run(() => host.Export.ExportAsync(request, progress));
        }
        catch (Exception e)
        {
            ExportStatus.Text = e.Message;
            return null;
        }
        finally { busy = false; }
    }

    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        if (selected is not { } p) return;
        if (p.Held)
        {
            // Releasing clears the reason and records a ReleaseHold audit entry attributed to
            // "admin".
            host.Index.SetHold(p.Id, false, null);
            host.Index.AddAudit(host.Clock.UtcNow, "admin", "ReleaseHold", p.StationId, p.Id, null);
        }
        else
        {
            var reason = InputBox.Show(this, L.T("search.holdPrompt"), L.T("search.holdTitle"));
            // A null reply means the prompt was cancelled, and the hold is left unchanged.
            if (reason is null) return;
            host.Index.SetHold(p.Id, true, reason);
            host.Index.AddAudit(host.Clock.UtcNow, "admin", "Hold", p.StationId, p.Id, reason);
        }
        // Reloads from the index so the detail text and the button label show the new hold state.
        ShowDetail(p);
    }

    private void OpenExports_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer always has a folder to open.
        Directory.CreateDirectory(host.Config.ExportRoot);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{host.Config.ExportRoot}\"") { UseShellExecute = true });
    }

    // --- Report -----------------------------------------------------------

    /// <summary>Local midnight to midnight of the chosen day, in UTC.</summary>
    private (DateTimeOffset From, DateTimeOffset To) ReportRange()
    {
        // With no date picked, today is used.
        var day = (ReportDay.SelectedDate ?? DateTime.Today).Date;
        var localStart = new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day));
        // The next midnight takes its own offset, so a day on which the clocks change is 23 or 25 hours.
        var localEnd = new DateTimeOffset(day.AddDays(1), TimeZoneInfo.Local.GetUtcOffset(day.AddDays(1)));
        return (localStart.ToUniversalTime(), localEnd.ToUniversalTime());
    }

    private void ReportDay_Changed(object sender, SelectionChangedEventArgs e)
    {
        var (from, to) = ReportRange();
        // Lists the summary of packages that started within the chosen local day.
        ReportGrid.ItemsSource = ReportService.Summarize(host.Index.GetPackagesStartedBetween(from, to));
    }

    private void ReportCsv_Click(object sender, RoutedEventArgs e)
    {
        var (from, to) = ReportRange();
        var dialog = new SaveFileDialog
        {
            FileName = $"packing-{ReportDay.SelectedDate ?? DateTime.Today:yyyy-MM-dd}.csv",
            Filter = L.T("report.csvFilter") + "|*.csv",
        };
        // Written only when the dialog is confirmed. The range is the same one the grid shows.
        if (dialog.ShowDialog(this) == true)
            ReportService.WriteCsv(dialog.FileName, host.Index.GetPackagesStartedBetween(from, to));
    }

    // --- Setup ------------------------------------------------------------

    private void LoadSetup()
    {
        // A fresh clone drops any unsaved edits, which is how Discard works.
        edit = host.CloneConfig();
        GeneralForm.DataContext = edit;
        BackupForm.DataContext = edit.Backup;
        // The grid edits a copy of the rules list. SaveSetup_Click copies the non-blank rows back
        // into edit.
        RulesGrid.ItemsSource = new ObservableCollection<MarketplaceRule>(edit.MarketplaceRules);
        MonitorCombo.ItemsSource = WindowPlacement.Monitors();

        // Add and Remove update both edit.Stations and this collection, so the list and the
        // configuration stay in step.
        StationList.ItemsSource = new ObservableCollection<StationConfig>(edit.Stations);
        // Selecting index 0 raises SelectionChanged, which binds the station form. With no
        // stations the form is cleared and disabled instead.
        if (edit.Stations.Count > 0) StationList.SelectedIndex = 0;
        else { StationForm.DataContext = null; StationForm.IsEnabled = false; }
        SetupStatus.Text = "";
    }

    private StationConfig? SelectedStation => StationList.SelectedItem as StationConfig;

    private void StationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        StationForm.DataContext = SelectedStation;
        StationForm.IsEnabled = SelectedStation is not null;
        RefreshDeviceList();
    }

    /// <summary>
    /// Built in the same order as InputDevices, so a list index is also an index into that list.
    /// With no station selected, the list is cleared.
    /// </summary>
    private void RefreshDeviceList()
        => DeviceList.ItemsSource = SelectedStation?.InputDevices.Select(DescribeDevice).ToList();

    // The configured value is the setup path; show the readable name first.
    private static string DescribeDevice(string path)
    {
        var parts = path.Split('#');
        // For "a#b#c" this returns "b   (a#b#c)". A path without '#' is returned unchanged.
        return parts.Length > 1 ? parts[1] + "   (" + path + ")" : path;
    }

    private void AddStation_Click(object sender, RoutedEventArgs e)
    {
        // Picks the first free id of the form S&lt;n&gt;, starting at count+1. Station n is placed
        // on monitor n when that many monitors exist, otherwise on the first one, or none.
        var n = edit.Stations.Count + 1;
        while (edit.Stations.Any(s => s.Id == $"S{n}")) n++;
        var monitors = WindowPlacement.Monitors();
        var station = new StationConfig
        {
            Id = $"S{n}",
            Name = L.T("setup.stationName", n),
            MonitorDevice = monitors.Count >= n ? monitors[n - 1].DeviceName : monitors.FirstOrDefault()?.DeviceName,
        };
        // Added to the working configuration and to the bound list. Selecting it then binds the
        // form to the new station.
        edit.Stations.Add(station);
        ((ObservableCollection<StationConfig>)StationList.ItemsSource).Add(station);
        StationList.SelectedItem = station;
    }

    private void RemoveStation_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStation is not { } s) return;
        // Removed from both the working configuration and the list. Nothing is persisted until
        // Save.
        edit.Stations.Remove(s);
        ((ObservableCollection<StationConfig>)StationList.ItemsSource).Remove(s);
    }

    private void PrintCommands_Click(object sender, RoutedEventArgs e)
        => CommandSheet.Print(this);

    private async void FindCameras_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses the unsaved FFmpeg path from the setup form.
            var devices = (await CameraEnumerator.ListAsync(edit.FfmpegPath)).ToList();
            // The demo entry is always appended, so a count of 1 means the enumerator found no
            // cameras.
            devices.Add("test:demo");
            CameraCombo.ItemsSource = devices;
            CameraCombo.IsDropDownOpen = true;
            PairHint.Text = devices.Count == 1 ? L.T("setup.noCameras") : "";
        }
        catch (Exception ex) { PairHint.Text = L.T("setup.cameraListFailed", ex.Message); }
    }

    private void PreviewCamera_Click(object sender, RoutedEventArgs e)
    {
        // The camera is read from the combo's text, so a typed name works as well as a listed one.
        var camera = CameraCombo.Text?.Trim() ?? "";
        if (SelectedStation is not { } station || camera.Length == 0)
        {
            PairHint.Text = L.T("setup.previewNoCamera");
            return;
        }

        // A station that is already recording shows its own running preview
        // rather than a second process opening the same camera.
        var recording = host.Stations.FirstOrDefault(c =>
            c.Recorder.Health != RecorderHealth.Stopped
            && string.Equals(c.Station.CameraName, camera, StringComparison.OrdinalIgnoreCase));
        if (recording is not null && stations().FirstOrDefault(v => v.Controller == recording) is { } vm)
        {
            CameraPreviewWindow.ShowStation(this, camera, vm);
            return;
        }

        // The probe copies only the identity and capture settings of the selected station, with
        // the camera taken from the combo. Previewing therefore never changes the station being
        // edited.
        var probe = new StationConfig
        {
            Id = station.Id,
            Name = station.Name,
            CameraName = camera,
            Width = station.Width,
            Height = station.Height,
            FrameRate = station.FrameRate,
            CameraInputCodec = station.CameraInputCodec,
        };
        CameraPreviewWindow.ShowCamera(this, edit.FfmpegPath, probe);
    }

    private void Pair_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStation is null) return;
        // The next OnPairKey call ends this mode, whichever station is selected by then.
        PairingActive = true;
        PairButton.Content = L.T("setup.pressKey");
        PairHint.Text = L.T("setup.pairHint", SelectedStation.Name);
    }

    public void OnPairKey(string deviceId)
    {
        // Pairing ends even when no station is selected at that moment.
        PairingActive = false;
        PairButton.Content = L.T("setup.pair");
        if (SelectedStation is not { } station) return;
        // The device is taken away from every other station, ignoring case, so Validate's
        // duplicate-device check cannot fail because of pairing. If several stations held it, the
        // hint names only the last one.
        foreach (var other in edit.Stations.Where(o => !ReferenceEquals(o, station)))
            if (other.InputDevices.RemoveAll(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)) > 0)
                PairHint.Text = L.T("setup.movedDevice", other.Name) + " ";
        // Pairing a device the station already has does not add a second copy.
        if (!station.InputDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
            station.InputDevices.Add(deviceId);
        PairHint.Text += L.T("setup.paired", station.Name);
        RefreshDeviceList();
    }

    private void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedStation is { } s && DeviceList.SelectedIndex >= 0)
        {
            // Safe to index this way because DeviceList is built in InputDevices order.
            s.InputDevices.RemoveAt(DeviceList.SelectedIndex);
            RefreshDeviceList();
        }
    }

    private void BrowseRecording_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L.T("setup.recordingFolderDialog") };
        if (dialog.ShowDialog(this) == true)
        {
            edit.RecordingRoot = dialog.FolderName;
            // Resetting DataContext makes every binding on the form read the new folder value
            // again.
            GeneralForm.DataContext = null;
            GeneralForm.DataContext = edit;
        }
    }

    private void BrowseBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L.T("setup.backupFolderDialog") };
        if (dialog.ShowDialog(this) == true)
        {
            edit.Backup.TargetFolder = dialog.FolderName;
            // Same rebinding as for the recording folder, so the backup form shows the chosen
            // target.
            BackupForm.DataContext = null;
            BackupForm.DataContext = edit.Backup;
        }
    }

    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        SetupStatus.Foreground = Brushes.Black;
        SetupStatus.Text = L.T("setup.backingUp");
        // The backup runs on the thread pool. The result shows files copied and size in MB, or the
        // translated error.
        var result = await Task.Run(host.Backup.RunNow);
        SetupStatus.Text = result.Error is null
            ? L.T("setup.backupDone", result.FilesCopied, result.BytesCopied / 1_000_000)
            : L.T("setup.backupFailed", L.FromEnglish(result.Error, "backup."));
    }

    private void DiscardSetup_Click(object sender, RoutedEventArgs e) => LoadSetup();

    private async void SaveSetup_Click(object sender, RoutedEventArgs e)
    {
        // Dark red is set first so validation or apply errors appear in red. Only a successful
        // apply turns the text green.
        SetupStatus.Foreground = Brushes.DarkRed;
        // Rule rows with a blank marketplace or pattern are dropped before validation.
        edit.MarketplaceRules = ((ObservableCollection<MarketplaceRule>)RulesGrid.ItemsSource)
            .Where(r => !string.IsNullOrWhiteSpace(r.Marketplace) && !string.IsNullOrWhiteSpace(r.Pattern)).ToList();
        var problem = Validate(edit);
        if (problem is not null) { SetupStatus.Text = problem; return; }

        try
        {
            // On success the form is reloaded from a fresh clone and the station cards are rebuilt
            // from the new configuration. On an exception, the message is shown and the edits are
            // kept so they can be corrected.
            await host.ApplyConfigAsync(edit);
            SetupStatus.Foreground = Brushes.DarkGreen;
            SetupStatus.Text = L.T("setup.saved");
            LoadSetup();
            RefreshStationCards();
        }
        catch (Exception ex)
        {
            SetupStatus.Text = ex.Message;
        }
    }

    private static string? Validate(AppConfig c)
    {
        // Checks run in order and the first failure is returned; null means valid. Ids S1, S1, S2
        // give 2 distinct out of 3, which fails. The id check is case-sensitive, while the device
        // check below ignores case.
        if (c.Stations.Select(s => s.Id).Distinct().Count() != c.Stations.Count) return L.T("setup.err.duplicateId");
        if (c.RetentionDays < 1) return L.T("setup.err.retention");
        try
        {
            // Constructing each Regex is only a syntax check. An invalid pattern throws
            // ArgumentException, whose message is shown.
            _ = new Regex(c.AcceptCodePattern);
            foreach (var rule in c.MarketplaceRules) _ = new Regex(rule.Pattern);
        }
        catch (ArgumentException ex)
        {
            return L.T("setup.err.pattern", ex.Message);
        }
        if (c.Stations.SelectMany(s => s.InputDevices).GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Any(g => g.Count() > 1))
            return L.T("setup.err.duplicateDevice");
        return null;
    }

    private static string Stamp(DateTimeOffset utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    // --- Language ---------------------------------------------------------

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the chosen language is already active, so a selection that only echoes the
        // current language saves nothing.
        if (LanguageCombo.SelectedValue is not string code || code == L.Language) return;
        L.Language = code;
        // Only the language is saved to host.Config. Other pending setup edits stay unsaved, and
        // edit takes the same code so a later Save does not put back the old language.
        host.Config.Language = code;
        edit.Language = code;
        host.SaveConfig(host.Config);
    }

    private void OnLanguageChanged()
    {
        RefreshStationCards();
        RefreshStatus();
        ShowDetail(selected);
        // Refresh makes the grid read Kind and Status again in the new language.
        if (Results.ItemsSource is not null) Results.Items.Refresh();
        // The report handler does not use its arguments, so it is called with nulls here.
        ReportDay_Changed(null!, null!);
        SetupStatus.Text = "";
        // The scan and pair buttons are reset only when not waiting, so a waiting prompt stays on
        // the button.
        if (host.Router.CaptureNextScan is null) ScanToSearchButton.Content = L.T("search.scanToSearch");
        PairHint.Text = "";
        if (!PairingActive) PairButton.Content = L.T("setup.pair");
    }

    // --- Close ------------------------------------------------------------

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Counts stations in any state other than Stopped.
        var running = host.Stations.Count(s => s.State != StationState.Stopped);
        // Closing is cancelled unless the user confirms while any station is recording.
        if (running > 0 && MessageBox.Show(this, L.T("admin.closeConfirm", running),
                L.T("admin.closeTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            e.Cancel = true;
        // Called whether or not closing was cancelled.
        base.OnClosing(e);
    }

    /// <summary>
    /// One row of the results grid. Every column is computed on read, and Status builds a footage
    /// timeline from the index each time it is read.
    /// </summary>
    public sealed class ResultRow(PackageSession p, AppHost host)
    {
        public PackageSession Package { get; } = p;
        public string Code => Package.Code;
        public string Kind => L.Enum(Package.Mode);
        public int Attempt => Package.Attempt;
        public string Station => Package.StationId;
        public string Start => Package.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// A package under an hour shows m:ss, so 75 s gives 1:15. An hour or more shows h:mm:ss,
        /// so 3725 s gives 1:02:05. A package with no duration shows as open.
        /// </summary>
        public string Length => Package.Duration is { } d
            ? (d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : d.ToString(@"m\:ss", CultureInfo.InvariantCulture)) : L.T("search.open");
        public string Held => Package.Held ? L.T("common.yes") : "";
        public string Status
        {
            get
            {
                var (start, end) = FootageTimeline.PackageRange(Package, host.Config, host.Clock.UtcNow);
                return StatusText(Package, FootageTimeline.Build(host.Index, Package.StationId, start, end));
            }
        }

        public static string StatusText(PackageSession p, FootageTimeline tl)
        {
            // Precedence: undone, expired footage, then no footage, each returned alone. After
            // that the package state is shown, with partial or complete chosen by whether any
            // segment is Missing, followed by the gap count and any warnings.
            if (p.State == PackageState.Undone) return L.T("status.undone");
            if (tl.IsExpired) return L.T("status.expired");
            if (!tl.HasFootage) return L.T("status.noFootage");
            var text = p.State switch
            {
                PackageState.Active => L.T("status.recording"),
                PackageState.Interrupted => L.T("status.interrupted"),
                _ => L.T(tl.Segments.Any(x => x.State == SegmentState.Missing) ? "status.partial" : "status.complete"),
            };
            if (tl.Gaps.Count > 0) text += L.T("status.gaps", tl.Gaps.Count);
            if (p.Warnings is not null) text += " - " + L.Warnings(p.Warnings);
            return text;
        }
    }
}
