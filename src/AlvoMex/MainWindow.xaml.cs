/*
 * Runs the main WPF window of a desktop app that creates, launches and manages Android emulator
 * phones. The constructor loads settings, builds one shared HttpClient and the three services
 * (SdkInstaller, AvdManager, EmulatorService), then OnLoaded detects running emulators and starts
 * the catalog fetch and system check in the background. The Phones collection is rebuilt from disk
 * by ReloadPhones, and SyncStates sets each card's state from Emu.Running. Creating or launching a
 * phone goes through EnsurePackagesAsync, which downloads any missing engine, tools or system
 * image after a license and disk-space gate. Emulator events are queued onto the UI dispatcher
 * before they touch cards, docks or dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using AlvoMex.Core;
using AlvoMex.UI;

namespace AlvoMex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once in the constructor and kept for the window's life; members such as DataRoot,
    /// DefaultGpu, ShowPhoneDock and AcceptedLicenses are changed in place and written back with
    /// S.Save().
    /// </summary>
    private readonly AppSettings S;
    /// <summary>
    /// One client is shared by the catalog fetch and every installer download. Its timeout is
    /// infinite so large downloads are not cut off; time limits come from cancellation tokens
    /// instead, such as the 40-second source in LoadCatalogCore.
    /// </summary>
    private readonly HttpClient Http;
    /// <summary>
    /// Not readonly because CreateServices builds new instances after the data folder moves, so all
    /// three must point at the current DataRoot.
    /// </summary>
    private SdkInstaller Installer;
    private AvdManager Avds;
    private EmulatorService Emu;

    /// <summary>
    /// Bound to the list controls in the constructor; ReloadPhones clears and refills Phones, so
    /// item objects are not kept across reloads.
    /// </summary>
    private readonly ObservableCollection<PhoneVM> Phones = new();
    private readonly ObservableCollection<VersionVM> Versions = new();
    private readonly ObservableCollection<CheckVM> Checks = new();
    private readonly ObservableCollection<ImageVM> Images = new();

    /// <summary>
    /// Created here and placed into their host panels in the constructor, after InitializeComponent
    /// has made the hosts.
    /// </summary>
    private readonly Phone3DView Hero = new();
    private readonly Phone3DView Preview = new();
    private readonly LogoBackdrop Logo = new();

    /// <summary>
    /// Stays null until a fetch returns a complete catalog; it is never set back to null, so a
    /// later failed reload keeps the last good catalog.
    /// </summary>
    private SdkCatalog? Catalog;
    /// <summary>
    /// Holds the fetch that is running so concurrent callers await the same task instead of
    /// starting a second one.
    /// </summary>
    private Task<SdkCatalog?>? _catalogTask;
    /// <summary>
    /// Replaced for each cancellable busy operation (a package download or an engine update);
    /// BusyCancel_Click cancels whichever source was set last.
    /// </summary>
    private CancellationTokenSource? _busyCts;
    /// <summary>
    /// False while InitializeComponent runs, because XAML defaults raise Checked, TextChanged and
    /// slider events before the fields and services these handlers use are ready; the handlers
    /// return early until the constructor's last line sets it.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Caches a passed acceleration check for the session so each launch does not rerun the
    /// emulator's check; EngineUpdate_Click clears it because a new engine must be checked again.
    /// </summary>
    private bool _accelVerified;
    /// <summary>
    /// Computed once from the host's RAM and processor count; they cap the RAM and CPU sliders and
    /// are passed on as limits to the phone settings dialog.
    /// </summary>
    private readonly int _maxRamMb, _maxCores;
    private const long GB = 1024L * 1024 * 1024;
    /// <summary>
    /// Phone ids that have already had one automatic clean-boot retry; HashSet.Add returns false
    /// the second time, which limits recovery to one attempt per phone per session.
    /// </summary>
    private readonly HashSet<string> _recovered = new();
    /// <summary>
    /// The name the create page last wrote into NameBox by itself, so it can tell an automatic name
    /// (safe to replace) from one the user typed.
    /// </summary>
    private string? _lastAutoName;
    /// <summary>
    /// The profile whose default RAM, CPU and storage were last applied to the sliders; defaults
    /// are applied again only when the selection changes to another profile.
    /// </summary>
    private DeviceProfile? _lastProfile;
    /// <summary>
    /// Re-entrancy guard: UpdateCreateSummaryCore sets slider values and NameBox.Text, and those
    /// raise Perf_Changed and Name_Changed, which would call back into the summary without this
    /// flag.
    /// </summary>
    private bool _inSummary;
    /// <summary>
    /// Only one toast timer is live at a time; Toast stops the old one so an earlier toast's
    /// fade-out cannot hide a newer message.
    /// </summary>
    private DispatcherTimer? _toastTimer;
    /// <summary>
    /// Floating control docks keyed by phone id; UpdateDocks keeps this map matched to which phones
    /// are booted and whether docks are switched on.
    /// </summary>
    private readonly Dictionary<string, EmulatorDock> _docks = new();

    /// <summary>
    /// Setup order matters: settings give the logs folder, logging must start before the first
    /// message, and CreateServices needs both S and Http.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        S = AppSettings.Load();
        Log.Init(S.LogsDir);
        Log.Info("DroidForge " + App.AppVersion + " starting. Data root: " + S.DataRoot);
        // Enables transparent decompression for every format and a 30-second connect limit, so a
        // host that can't be reached fails fast even though the overall timeout is infinite.
        Http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(30) })
        { Timeout = Timeout.InfiniteTimeSpan };
        // Every request carries the app name and version in its User-Agent header.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("CALLAREL-DroidForge/" + App.AppVersion);
        CreateServices();

        // Falls back to 8192 MB when the native call returns zero or less.
        long ram = Native.TotalRamBytes();
        int ramMb = ram > 0 ? (int)(ram / 1024 / 1024) : 8192;
        // Half of RAM, rounded down to a whole GB, clamped to 2–16 GB. For example, 16384 MB of
        // RAM gives 8192; 6000 MB gives 3000, which rounds down to 2048; 65536 MB gives 32768,
        // which is clamped to 16384.
        _maxRamMb = Math.Clamp((ramMb / 2) / 1024 * 1024, 2048, 16384);
        // The CPU slider never offers more than 8 cores, even on larger machines.
        _maxCores = Math.Clamp(Environment.ProcessorCount, 1, 8);

        PhoneList.ItemsSource = Phones;
        VersionList.ItemsSource = Versions;
        CheckList.ItemsSource = Checks;
        ImagesList.ItemsSource = Images;
        // The profile list is built once from the static profile table; ProfileVM wraps each
        // profile and exposes it as P.
        ProfileList.ItemsSource = DeviceProfiles.All.Select(p => new ProfileVM(p)).ToList();
        HeroHost.Children.Add(Hero);
        PreviewHost.Children.Add(Preview);
        LogoHost.Children.Add(Logo);
        // The storage slider range is not set here; UpdateCreateSummaryCore sets it each time from
        // the free space on the data drive.
        RamSlider.Minimum = 2048; RamSlider.Maximum = _maxRamMb;
        CpuSlider.Minimum = 1; CpuSlider.Maximum = _maxCores;

        // Work that needs the visual tree or async calls waits for Loaded rather than running in
        // the constructor.
        Loaded += OnLoaded;
        StateChanged += (_, _) =>
        {
            // maximized windows overhang their monitor work area; this keeps the corners visible
            RootGrid.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            // Swaps the maximize button glyph to match the current window state.
            MaxBtn.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            // Stops the logo backdrop while minimized and restarts it on any other state.
            if (WindowState == WindowState.Minimized) Logo.Stop(); else Logo.Start();
        };
        // Closing is best effort: both steps swallow errors, and the adb shutdown is given at most
        // three seconds so the window never hangs on exit.
        Closing += (_, _) =>
        {
            try { Emu.ExitAllFullScreen(); } catch { }
            // release adb's 5037 TCP port so it can't block the next launch (or an emulator that wants port 5037)
            try { Task.Run(Emu.KillAdbIfIdleAsync).Wait(3000); } catch { }
        };
        // Set last so the event handlers guarded by _ready run only once every field above has its
        // value.
        _ready = true;
    }

    private void CreateServices()
    {
        // Called from the constructor and again after a data move; each call builds services bound
        // to the current settings and HttpClient.
        Installer = new SdkInstaller(S, Http);
        Avds = new AvdManager(S);
        Emu = new EmulatorService(S);
        // Each emulator event is queued with Dispatcher.InvokeAsync because the handlers change
        // bound collections, controls and dialogs, which belong to the UI thread.
        Emu.StateChanged += id => Dispatcher.InvokeAsync(() => OnEmuState(id));
        Emu.Crashed += (id, msg) => Dispatcher.InvokeAsync(() => OnEmuCrash(id, msg));
        Emu.FullScreenChanged += (id, err) => Dispatcher.InvokeAsync(() => OnFullScreenChanged(id, err));
    }

    // ---------------- startup ----------------
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AnimateBackground();
        VersionText.Text = "v" + App.AppVersion;
        AboutTitle.Text = "CALLAREL DroidForge v" + App.AppVersion;
        // The hero phone always uses the first palette, while the create-page preview picks its
        // palette from the phone's id.
        Hero.SetPhone(2.2, "Android", "CALLAREL DroidForge", ScreenArt.Palettes[0].Top, ScreenArt.Palettes[0].Bottom);

        // Selects the pixel_8 profile by default; if no such id exists, FindIndex returns -1,
        // which leaves nothing selected and makes the summary return early.
        ProfileList.SelectedIndex = DeviceProfiles.All.FindIndex(p => p.Id == "pixel_8");
        // Restores the saved GPU mode into both the create-page and settings radio groups; any
        // value other than host or swiftshader_indirect shows as auto.
        switch (S.DefaultGpu)
        {
            case "host": GpuHost.IsChecked = SetGpuHost.IsChecked = true; break;
            case "swiftshader_indirect": GpuSoft.IsChecked = SetGpuSoft.IsChecked = true; break;
            default: GpuAuto.IsChecked = SetGpuAuto.IsChecked = true; break;
        }
        DockToggle.IsChecked = S.ShowPhoneDock;

        // Order matters: cards are loaded from disk first, then emulators already running for
        // those ids are detected, and only then is each card's state set.
        ReloadPhones();
        UpdateEngineStatus();
        RefreshSettings();
        // A failure here is only logged; the phones still show, just all as powered off.
        try { await Emu.DetectRunningAsync(Phones.Select(p => p.Info.Id)); } catch (Exception ex) { Log.Error("Detect running", ex); }
        SyncStates();

        // catalog (Google) and system checks in the background
        LoadCatalogAsync();
        RunChecksAsync();
    }

    private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void AnimateBackground()
    {
        // Drifts one background blob back and forth around its rest position forever; the Y axis
        // uses 1.3 times the X period, so the two axes never line up and the path doesn't visibly
        // repeat (for example 11 s on X and 14.3 s on Y for the first blob).
        static void Drift(TranslateTransform t, double dx, double dy, double secs)
        {
            var ease = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
            t.BeginAnimation(TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(-dx, dx, TimeSpan.FromSeconds(secs))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = ease });
            t.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-dy, dy, TimeSpan.FromSeconds(secs * 1.3))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, EasingFunction = ease });
        }
        Drift(Blob1T, 90, 60, 11);
        Drift(Blob2T, 110, 70, 14);
        // The busy spinner turns once every 1.2 seconds, from the moment the window loads.
        SpinRot.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.2))
        { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    // ---------------- navigation ----------------
    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The nav radio buttons raise Checked during InitializeComponent, before the panels and
        // services exist.
        if (!_ready) return;
        PanelPhones.Visibility = NavPhones.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelCreate.Visibility = NavCreate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelSystem.Visibility = NavSystem.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PanelSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NavCreate.IsChecked == true)
        {
            // Opening the create page starts a catalog fetch if none has succeeded yet;
            // LoadCatalogAsync returns the running task when one is already in flight.
            if (Catalog == null) LoadCatalogAsync();
            UpdateCreateSummary();
        }
        if (NavSettings.IsChecked == true) RefreshSettings();
    }

    private void GoCreate_Click(object s, RoutedEventArgs e) => NavCreate.IsChecked = true;
    private void Refresh_Click(object s, RoutedEventArgs e)
    {
        // The card list refreshes at once from disk, while running-state detection finishes later.
        ReloadPhones();
        // ContinueWith runs on a thread-pool thread, so SyncStates is sent back through the
        // dispatcher; the task is discarded and any detection error goes unobserved.
        _ = Emu.DetectRunningAsync(Phones.Select(p => p.Info.Id)).ContinueWith(_ => Dispatcher.InvokeAsync(SyncStates));
    }

    private void ReloadPhones()
    {
        List<PhoneInfo> list;
        // A failure to list phones shows an empty list rather than stopping the window.
        try { list = Avds.List(); }
        catch (Exception ex) { Log.Error("List phones", ex); list = new List<PhoneInfo>(); }
        // Every card view-model is rebuilt, so per-card flags such as JustLaunched and
        // IsFullScreen start over, and SyncStates restores state from Emu.Running.
        Phones.Clear();
        foreach (var p in list) Phones.Add(new PhoneVM(p));
        SyncStates();
        var empty = Phones.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        PhonesScroll.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The background logo is dimmer when there are no phones.
        LogoHost.Opacity = empty ? 0.22 : 0.6;
    }

    private void SyncStates()
    {
        foreach (var p in Phones)
        {
            // State rules in priority order: a stop request shows Stopping; not booted with no
            // process, or with a process started 8 or more seconds ago, shows Offline; not booted
            // and under 8 seconds shows Starting; otherwise Booted. For example, a process started
            // 5 s ago shows Starting, and the same phone at 10 s without a boot shows Offline.
            if (Emu.Running.TryGetValue(p.Info.Id, out var rp))
                p.State = rp.StopRequested ? PhoneState.Stopping
                        : !rp.Booted && (rp.Proc == null || (DateTime.Now - rp.Started).TotalSeconds >= 8) ? PhoneState.Offline
                        : !rp.Booted ? PhoneState.Starting : PhoneState.Booted;
            else if (p.State != PhoneState.Starting) p.State = PhoneState.Off;
        }
        // Counts every running entry, including any whose id has no card.
        int n = Emu.Running.Count;
        RunningText.Text = n == 0 ? "No phones running" : n == 1 ? "1 phone running" : $"{n} phones running";
        // Docks depend on the states just set, so they are updated after the loop.
        UpdateDocks();
        PhonesSub.Text = Phones.Count == 0 ? "No phones yet — let's build one."
            : $"{Phones.Count} phone{(Phones.Count == 1 ? "" : "s")} · {n} running · drag .apk files onto a running phone to install";
    }

    private void OnEmuState(string id)
    {
        var vm = Phones.FirstOrDefault(p => p.Info.Id == id);
        // The booted flag is taken before SyncStates so a change from not-booted to booted can be
        // detected below.
        bool wasBooted = vm?.IsBooted ?? false;
        // A phone whose entry has left Running is forced to Off here, even one in Starting that
        // SyncStates alone would keep.
        if (vm != null && !Emu.Running.ContainsKey(id)) vm.State = PhoneState.Off;
        SyncStates();
        // JustLaunched is set only by LaunchPhone, so the "ready" toast appears once per launch
        // from this window and not for phones found already running.
        if (vm != null && vm.IsBooted && !wasBooted && vm.JustLaunched)
        {
            vm.JustLaunched = false;
            Toast(vm.Name + " is ready! Use the person button to sign in to Google, then open the Play Store.", "\uE73E", "#22E39A");
        }
    }

    // -------- floating control dock per phone (survives full screen) --------
    private void UpdateDocks()
    {
        foreach (var p in Phones)
        {
            // A dock should exist only while the dock setting is on and that phone is booted; each
            // pass creates missing docks and closes unwanted ones.
            bool want = S.ShowPhoneDock && p.IsBooted;
            bool have = _docks.TryGetValue(p.Info.Id, out var dock);
            if (want && !have)
            {
                try
                {
                    // The dock gets the phone, the emulator service and callbacks for full screen,
                    // mirroring and raising this window, so its buttons work even when the main
                    // window is hidden.
                    dock = new EmulatorDock(p, Emu, ToggleFullScreen, (v, mode, mon) => StartMirror(v, mode, mon), ShowApp);
                    _docks[p.Info.Id] = dock;
                    dock.Show();
                }
                catch (Exception ex) { Log.Error("Dock create", ex); }
            }
            else if (!want && have)
            {
                // The entry is removed before Close so a failing Close cannot leave a stale dock
                // in the map.
                _docks.Remove(p.Info.Id);
                try { dock.Close(); } catch { }
            }
        }
        // Closes docks whose phone no longer has a card, for example after a delete; ToList takes
        // a copy because the loop removes keys from the dictionary it reads.
        foreach (var id in _docks.Keys.Where(k => Phones.All(p => p.Info.Id != k)).ToList())
        {
            try { _docks[id].Close(); } catch { }
            _docks.Remove(id);
        }
    }

    /// <summary>
    /// Failures arrive either as a returned message or as an exception, and both end in the same
    /// error dialog.
    /// </summary>
    private async Task StartMirror(PhoneVM vm, EmulatorService.MirrorMode mode, Native.RECT monitor)
    {
        try
        {
            var err = await Emu.StartMirrorAsync(vm.Info.Id, vm.Name, mode, monitor);
            if (err != null) { Dlg.Show(this, "Couldn't open that view", err, DlgKind.Error); return; }
            // The full-screen flag is read back from the service rather than guessed from the mode
            // that was requested.
            vm.IsFullScreen = Emu.IsFullScreen(vm.Info.Id);
            Toast(mode == EmulatorService.MirrorMode.FullScreen
                ? vm.Name + " is going full screen. Press Alt+F4 to come back."
                : vm.Name + " opened in a resizable window — drag its edges or maximize it. Close it to go back.",
                "\uE740", "#00E5FF");
        }
        catch (Exception ex) { Dlg.Show(this, "Couldn't open that view", ex.Message, DlgKind.Error); }
    }

    /// <summary>
    /// Used by the docks to bring the app back from minimized or from behind other windows.
    /// </summary>
    private void ShowApp()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Always force to the foreground — alt-tab and the taskbar can land behind other apps
        Topmost = true; Topmost = false;
    }

    private void DockToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The setting is saved right away, then docks open or close to match.
        S.ShowPhoneDock = DockToggle.IsChecked == true;
        S.Save();
        UpdateDocks();
    }

    private async void OnEmuCrash(string id, string output)
    {
        var vm = Phones.FirstOrDefault(p => p.Info.Id == id);
        // The crashed phone is marked Off before the recovery decision, so a relaunch starts from
        // a clean state.
        if (vm != null) vm.State = PhoneState.Off;
        SyncStates();

        // First failure: clean the snapshot and auto-retry once with a cold boot (covers a corrupt
        // snapshot and the usual "I'll fix it next time" experience).
        if (vm != null && _recovered.Add(id) && !output.ToLowerInvariant().Contains("not enough space"))
        {
            Log.Info(id + " crashed while starting — auto-recovering with a clean boot");
            Avds.DeleteQuickBoot(vm.Info);
            Toast(vm.Name + " hit a snag starting up — DroidForge is fixing it and doing a clean boot (takes 1–2 minutes).", "\uE90F", "#FFB020");
            await LaunchPhone(vm, cold: true);
            return;
        }
        // Clears leftover locks from the failed run so the user's next launch is not blocked.
        if (vm != null) Avds.ClearLocks(vm.Info);

        // Lines starting with FATAL, ERROR or PANIC are matched if there are any; otherwise the
        // whole output is searched, lowercased.
        var lines = output.Split('\n').Select(l => l.Trim()).ToList();
        var fatal = lines.Where(l => l.StartsWith("FATAL") || l.StartsWith("ERROR") || l.StartsWith("PANIC")).ToList();
        string blob = (fatal.Count > 0 ? string.Join(" ", fatal) : output).ToLowerInvariant();

        string hint;
        // Hints are tried in a fixed order (disk space, acceleration, graphics, locks, memory), so
        // output that mentions both acceleration and the GPU gets the acceleration hint.
        if (blob.Contains("not enough space") || blob.Contains("disk space") || blob.Contains("no space"))
            hint = "Your drive doesn't have room for this phone's storage. Open the phone's ⋯ menu → Phone settings and lower Storage (DroidForge also offers to fix this automatically next launch), free up space, or move the data folder to a bigger drive in Settings.";
        else if (blob.Contains("whpx") || blob.Contains("aehd") || blob.Contains("haxm") || blob.Contains("hardware acceleration") || blob.Contains("accel") || blob.Contains("hypervisor driver"))
            hint = "Hardware acceleration isn't available. Open System Check and click “Enable Hypervisor Platform”, and make sure virtualization (VT-x / AMD-V) is on in your BIOS.";
        else if (blob.Contains("gpu") || blob.Contains("opengl") || blob.Contains("vulkan") || blob.Contains("gles"))
            hint = "This looks like a graphics problem. Open the phone's ⋯ menu → Phone settings and switch Graphics to Software, then launch again.";
        else if (Regex.IsMatch(blob, @"\block") || blob.Contains("already running") || blob.Contains("another emulator"))
            hint = "The phone's files were still locked from a previous run. Launch again — DroidForge cleared the locks.";
        else if (blob.Contains("memory") || Regex.IsMatch(blob, @"\bram\b"))
            hint = "Not enough free memory. Close other programs or lower the phone's RAM in ⋯ → Phone settings.";
        else hint = "Full details are in Settings → Open logs.";

        // the emulator's own explanation lines
        var detail = lines.Where(l => l.Length > 0 && (l.StartsWith("The emulator") || l.StartsWith("FATAL") || l.StartsWith("ERROR")
            || l.StartsWith("PANIC") || l.StartsWith("WARNING") || l.StartsWith("USER_WARNING"))).ToList();
        // Shows the last eight explanation lines; if there are none, shows the whole output when
        // it is 800 characters or fewer, otherwise an ellipsis followed by its last 800
        // characters.
        string shown = detail.Count > 0 ? string.Join("\n", detail.TakeLast(8))
                     : output.Length <= 800 ? output : "…" + output[^800..];
        // An access-violation code replaces only the generic fallback hint; a more specific hint
        // chosen above is kept.
        if (blob.Contains("0xc0000005") && hint.StartsWith("Full details"))
            hint = "The emulator crashed even after a clean boot. Try ⋯ → Phone settings → Graphics: Software, or update the engine in Settings.";
        // Uses the id as the title when the phone has no card.
        Dlg.Show(this, (vm?.Name ?? id) + " stopped while starting", hint + "\n\nWhat the emulator said:\n" + shown, DlgKind.Error, "OK");
    }

    // ---------------- phone cards ----------------
    private PhoneVM? VmFrom(object sender) => (sender as FrameworkElement)?.DataContext as PhoneVM;

    /// <summary>
    /// The same button starts or stops: any state other than Off, including Starting, Offline and
    /// Stopping, is treated as a stop request.
    /// </summary>
    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        if (vm.State != PhoneState.Off)
        {
            vm.State = PhoneState.Stopping;
            // The card shows Stopping while the stop is awaited, and is then set to Off directly
            // instead of waiting for the service's state event.
            await Emu.StopAsync(vm.Info.Id);
            vm.State = PhoneState.Off;
            SyncStates();
            return;
        }
        await LaunchPhone(vm);
    }

    private async Task LaunchPhone(PhoneVM vm, bool cold = false, bool wipe = false)
    {
        // Three gates run in order (packages, acceleration, disk space); each shows its own
        // dialog, so a false result just ends the launch.
        if (!await EnsurePackagesAsync(vm.Info.Api)) return;
        if (!await VerifyAccelerationAsync()) return;
        if (!EnsureDiskForPhone(vm, wipe)) return;

        // A safe-boot preparation that reports work done forces a cold boot, but only when this
        // phone is not already running.
        if (!Emu.Running.ContainsKey(vm.Info.Id) && Avds.PrepareSafeBoot(vm.Info)) cold = true;
        // Starting is set before the await so SyncStates keeps it until the service reports the
        // phone as running.
        vm.State = PhoneState.Starting;
        try
        {
            Avds.Save(vm.Info); // persist any hardware edits made in Phone settings
            // A per-phone GPU choice wins; a phone without one uses the saved default.
            await Emu.LaunchAsync(vm.Info, cold, wipe, vm.Info.Gpu ?? S.DefaultGpu);
            vm.JustLaunched = true;
            Toast(wipe ? "Resetting " + vm.Name + " to factory fresh… first boot takes 1–3 minutes."
                : "Starting " + vm.Name + "… the phone window opens in a moment. First boot can take 1–3 minutes.", "\uE768", "#00E5FF");
        }
        catch (Exception ex)
        {
            vm.State = PhoneState.Off;
            Log.Error("Launch failed", ex);
            Dlg.Show(this, "Couldn't start the phone", ex.Message, DlgKind.Error);
        }
        SyncStates();
    }

    private long FreeBytes()
    {
        // When the drive can't be queried, long.MaxValue is returned, which callers treat as
        // unlimited room.
        try { return new DriveInfo(Path.GetPathRoot(S.DataRoot)!).AvailableFreeSpace; } catch { return long.MaxValue; }
    }

    // Biggest multiple-of-2 GB storage that boots on this drive (leaving ~3 GB + overhead headroom)
    private int MaxStorageThatFits(long extraFree = 0)
    {
        // Unknown free space allows the 128 GB maximum.
        long free = FreeBytes();
        if (free == long.MaxValue) return 128;
        long budget = free + extraFree - 3 * GB;          // what Android can keep
        long sparse = (long)(budget / 1.2);               // sparse files advertise ~1.2× their actual size
        // For example, 20 GB free gives a 17 GB budget, 14.17 GB after the 1.2 factor, and
        // rounding down to an even size gives 14 GB. With under 3 GB free the budget is negative
        // and the result is clamped to 0.
        int maxGb = (int)Math.Floor(sparse / (double)GB / 2) * 2;
        return Math.Clamp(maxGb, 0, 128);
    }

    /// <summary>
    /// The userdata image appears only after a phone has booted at least once, so its absence marks
    /// a phone that has never started.
    /// </summary>
    private bool UserdataExists(PhoneInfo p) =>
        File.Exists(Path.Combine(Avds.AvdDir(p.Id), "userdata-qemu.img"));

    // Auto-launch (also used for crash recovery): if the drive can't hold this phone's storage,
    // offer to shrink it to what actually fits. Returns false if the user cancelled.
    private bool EnsureDiskForPhone(PhoneVM vm, bool wipe)
    {
        // A phone that has already booted, and is not being wiped, already holds its storage file,
        // so there is nothing left to reserve.
        if (!wipe && UserdataExists(vm.Info)) return true;
        long existing = 0;
        try
        {
            var f = new FileInfo(Path.Combine(Avds.AvdDir(vm.Info.Id), "userdata-qemu.img"));
            // When wiping, the old image's size counts as free because that file will be replaced.
            if (f.Exists) existing = f.Length;
        }
        catch { /* ignore */ }
        long available = FreeBytes() + existing;
        // For example, 16 GB of storage needs 16 × 1.2 + 2 = 21.2 GB. With 15 GB available,
        // MaxStorageThatFits gives a 12 GB budget, 10 GB after the 1.2 factor, and so offers 10
        // GB, which needs 14 GB and fits.
        long needed = (long)(vm.Info.StorageGb * 1.2 * GB) + 2 * GB;   // first-boot init needs ~2 GB on top of the sparse allocation
        if (available >= needed) return true;

        int maxGb = MaxStorageThatFits(existing);
        // Below 6 GB no shrink is offered, and the launch stops with only a warning.
        if (maxGb < 6)
        {
            Dlg.Show(this, "Not enough disk space", $"{vm.Name} needs about {Fmt.Bytes(needed)} free to boot the first time, but your drive only has {Fmt.Bytes(available)}. Free up some space, or move the DroidForge data folder to a bigger drive in Settings.", DlgKind.Warning);
            return false;
        }
        var choice = Dlg.Show(this, "Storage is too big for your drive",
            $"{vm.Name} is set to {vm.Info.StorageGb} GB of storage. On first boot the emulator reserves about {Fmt.Bytes(needed)}, but your drive only has {Fmt.Bytes(available)} free.\n\nDroidForge can shrink it to {maxGb} GB, which fits with room to spare. That's still plenty for apps and games.",
            DlgKind.Warning, $"Use {maxGb} GB and Launch", "Cancel");
        // A null choice means the dialog was closed without a button.
        if (choice == null || !choice.StartsWith("Use")) return false;
        // The smaller size is saved to the phone's config and pushed to the card before the launch
        // goes on.
        vm.Info.StorageGb = maxGb;
        Avds.Save(vm.Info);
        vm.Update(vm.Info);
        return true;
    }

    private async Task<bool> VerifyAccelerationAsync()
    {
        // Once a check passes it is not run again until an engine update resets the flag.
        if (_accelVerified) return true;
        var r = await Emu.AccelCheckAsync();
        if (r.ExitCode == 0) { _accelVerified = true; return true; }

        // Keeps the emulator's own lines, trimmed, dropping empty or one-character lines and a
        // bare "accel" line.
        string why = string.Join("\n", r.All.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 1 && l != "accel"));
        var answer = Dlg.Show(this, "Hardware acceleration isn't ready",
            "The Android emulator can't use your CPU's virtualization yet, so phones won't start (or will be extremely slow).\n\n" +
            (string.IsNullOrWhiteSpace(why) ? "" : "Emulator says: " + why + "\n\n") +
            "Fix: turn on the Windows Hypervisor Platform (one click, then restart). If that's already on, enable Intel VT-x / AMD-V (SVM) in your BIOS.",
            DlgKind.Warning, "Enable Hypervisor Platform", "Try Anyway", "Cancel");
        // Enabling the platform needs a restart, so this launch is abandoned either way.
        if (answer == "Enable Hypervisor Platform") { await EnableWhpxFlow(); return false; }
        // "Try Anyway" lets this one launch through without caching the result, so the next launch
        // asks again; Cancel or closing the dialog returns false.
        return answer == "Try Anyway";
    }

    private async void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        await ToggleFullScreen(vm);
    }

    private async Task ToggleFullScreen(PhoneVM vm)
    {
        try
        {
            // Whether the phone is entering full screen is read before toggling, so the toast
            // appears only when going into full screen, not when leaving it.
            bool entering = !Emu.IsFullScreen(vm.Info.Id);
            var err = await Emu.ToggleFullScreenAsync(vm.Info.Id, vm.Name);
            if (err != null) { Dlg.Show(this, "Couldn't go full screen", err, DlgKind.Error); return; }
            // The flag is read back from the service after the toggle rather than inverted by
            // hand.
            vm.IsFullScreen = Emu.IsFullScreen(vm.Info.Id);
            if (entering) Toast(vm.Name + " is going full screen on the display its window was on. Press Alt+F4 to come back (Alt+F switches to a resizable window).", "\uE740", "#00E5FF");
        }
        catch (Exception ex) { Dlg.Show(this, "Couldn't go full screen", ex.Message, DlgKind.Error); }
    }

    private void OnFullScreenChanged(string id, string? err)
    {
        var vm = Phones.FirstOrDefault(p => p.Info.Id == id);
        // Called from the service's event, for example when a full-screen view closes by itself; a
        // non-null message is shown as a warning.
        if (vm != null) vm.IsFullScreen = Emu.IsFullScreen(id);
        if (err != null) Dlg.Show(this, "Full screen closed", err, DlgKind.Warning);
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        try
        {
            // Only opens the add-account screen on the phone; the user finishes signing in there.
            await Emu.OpenAddAccountAsync(vm.Info.Id);
            Toast("Choose “Google” in the phone window and sign in with your account.", "\uE77B", "#00E5FF");
        }
        catch (Exception ex) { Dlg.Show(this, "Couldn't open sign-in", ex.Message, DlgKind.Error); }
    }

    private async void PlayStore_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        try { await Emu.OpenPlayStoreAsync(vm.Info.Id); }
        catch (Exception ex) { Dlg.Show(this, "Couldn't open the Play Store", ex.Message, DlgKind.Error); }
    }

    private async void Apk_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        var dlg = new OpenFileDialog { Filter = "Android apps (*.apk)|*.apk", Multiselect = true, Title = "Choose APK files to install" };
        // Unlike a drag and drop, this path does not check that the phone has booted; install
        // errors come back per file instead.
        if (dlg.ShowDialog(this) == true) await InstallApks(vm, dlg.FileNames);
    }

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; any other dragged data is refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Card_Drop(object sender, DragEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        // The extension match ignores case, so .APK files are accepted too; any other file in the
        // drop is skipped.
        var apks = files.Where(f => f.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (apks.Length == 0) { Toast("Only .apk files can be installed.", "\uE7BA", "#FFB020"); return; }
        // Drops are refused until the phone has fully booted.
        if (!vm.IsBooted) { Toast("Launch " + vm.Name + " and wait for it to finish booting first.", "\uE7BA", "#FFB020"); return; }
        await InstallApks(vm, apks);
    }

    private async Task InstallApks(PhoneVM vm, string[] apks)
    {
        // The overlay has no cancel button here, so the installs run to the end or until an
        // exception.
        ShowBusy("Installing apps", false);
        var failures = new List<string>();
        try
        {
            // APKs install one at a time; an error message for one file is collected and the loop
            // goes on, but an exception stops the remaining files and adds its message.
            for (int i = 0; i < apks.Length; i++)
            {
                // A percent of -1 keeps the progress bar indeterminate, since no install progress
                // is reported.
                UpdateBusy("Installing " + Path.GetFileName(apks[i]), $"App {i + 1} of {apks.Length} → {vm.Name}", -1);
                string? err = await Emu.InstallApkAsync(vm.Info.Id, apks[i]);
                if (err != null) failures.Add(Path.GetFileName(apks[i]) + ": " + err);
            }
        }
        catch (Exception ex) { failures.Add(ex.Message); }
        finally { HideBusy(); }
        if (failures.Count == 0)
            Toast(apks.Length == 1 ? "App installed — find it in the phone's app drawer." : $"{apks.Length} apps installed.", "\uE73E", "#22E39A");
        else Dlg.Show(this, "Some apps didn't install", string.Join("\n\n", failures), DlgKind.Warning);
    }

    private async void Shot_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        try
        {
            string png = await Emu.ScreenshotAsync(vm.Info.Id, vm.Name);
            Toast("Screenshot saved to Pictures\\CALLAREL DroidForge", "\uE722", "#22E39A");
            // Opens Explorer with the saved PNG selected.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + png + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Dlg.Show(this, "Screenshot failed", ex.Message, DlgKind.Error); }
    }

    private void Thumb_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        // A false result with the phone off gets a hint; a false result for a phone in any other
        // state is ignored.
        if (!Emu.BringToFront(vm.Info.Id) && vm.IsOff)
            Toast(vm.Name + " is powered off — click Launch to start it.", "\uE946", "#00E5FF");
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        var vm = VmFrom(sender); if (vm == null) return;
        var btn = (Button)sender;
        var menu = new ContextMenu { PlacementTarget = btn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Builds one menu item with its glyph in Tag and an enabled flag; async lambdas passed as
        // Action run without being awaited, so their errors are handled inside LaunchPhone and
        // ToggleFullScreen.
        MenuItem Item(string glyph, string text, bool enabled, Action act)
        {
            var mi = new MenuItem { Header = text, Tag = glyph, IsEnabled = enabled };
            mi.Click += (_, _) => act();
            menu.Items.Add(mi);
            return mi;
        }
        Item("\uE8A7", "Bring window to front", !vm.IsOff, () => Emu.BringToFront(vm.Info.Id));
        // Full screen is offered only for a booted phone, while settings, cold boot, reset and
        // delete need the phone to be off.
        Item("\uE740", vm.IsFullScreen ? "Exit full screen" : "Full screen", vm.IsBooted, async () => await ToggleFullScreen(vm));
        Item("\uE777", "Cold boot (full restart)", vm.IsOff, async () => await LaunchPhone(vm, cold: true));
        Item("\uE70F", "Phone settings…", vm.IsOff, () => EditPhone(vm));
        Item("\uE8B7", "Open phone folder", true, () => OpenFolder(Avds.AvdDir(vm.Info.Id)));
        Item("\uE895", "Factory reset (wipe data)…", vm.IsOff, async () =>
        {
            // A factory reset is a cold launch with wipe set, which also makes EnsureDiskForPhone
            // check space again.
            if (Dlg.Confirm(this, "Factory reset?", "This erases everything on " + vm.Name + " — apps, accounts, photos and settings — and boots it like new. This can't be undone.", "Reset Phone", DlgKind.Warning))
                await LaunchPhone(vm, cold: true, wipe: true);
        });
        Item("\uE74D", "Delete phone…", vm.IsOff, () => DeletePhone(vm));
        menu.IsOpen = true;
    }

    private void EditPhone(PhoneVM vm)
    {
        // For a phone that has never booted, the storage limit passed is what fits the drive (at
        // least 8 GB); for one that has booted, its current size is passed instead.
        bool fresh = !UserdataExists(vm.Info);
        bool saved = Dlg.EditPhone(this, vm.Info, _maxRamMb, _maxCores,
            fresh ? Math.Max(8, MaxStorageThatFits()) : vm.Info.StorageGb, fresh);
        // Nothing is saved when the dialog is cancelled.
        if (!saved) return;
        try { Avds.Save(vm.Info); vm.Update(vm.Info); Toast("Phone settings saved.", "\uE73E", "#22E39A"); }
        catch (Exception ex) { Dlg.Show(this, "Couldn't save", ex.Message, DlgKind.Error); }
    }

    private void DeletePhone(PhoneVM vm)
    {
        // Only the "Delete Phone" button goes ahead; Cancel or closing the dialog returns.
        if (Dlg.Show(this, "Delete " + vm.Name + "?", "The phone and everything on it (apps, accounts, files) will be permanently removed from this PC. The downloaded Android version stays, so new phones are quick to make.", DlgKind.Error, "Delete Phone", "Cancel") != "Delete Phone") return;
        try
        {
            Avds.Delete(vm.Info);
            // The card list is reloaded from disk so the removed phone's card and dock go away.
            ReloadPhones();
            Toast(vm.Name + " deleted.", "\uE74D", "#FF4D6D");
        }
        catch (Exception ex)
        {
            Dlg.Show(this, "Couldn't delete", ex.Message + "\n\nIf the phone was just running, wait a few seconds and try again.", DlgKind.Error);
        }
    }

    // ---------------- create ----------------
    private Task<SdkCatalog?> LoadCatalogAsync(bool force = false)
    {
        // Without force, a cached catalog is returned at once as a completed task.
        if (!force && Catalog != null) return Task.FromResult<SdkCatalog?>(Catalog);
        // Without force, a fetch in progress is shared; with force, a new fetch always starts and
        // replaces _catalogTask.
        if (!force && _catalogTask is { IsCompleted: false }) return _catalogTask;   // don't let concurrent callers restart it
        return _catalogTask = LoadCatalogCore();
    }

    private async Task<SdkCatalog?> LoadCatalogCore()
    {
        VersionStatus.Text = "Loading from Google…";
        // The status turns amber while loading and red on failure; success clears the text.
        VersionStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#FFB020");
        try
        {
            // The 40-second limit covers the whole catalog fetch, since the shared client has no
            // timeout of its own.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            var cat = await SdkRepository.FetchAsync(Http, cts.Token);
            // A catalog missing images, the emulator or platform tools counts as a failure, so
            // Catalog is never set to a partial list.
            if (cat.Images.Count == 0 || cat.Emulator == null || cat.PlatformTools == null)
                throw new Exception("Google's download list came back incomplete.");
            Catalog = cat;
            // The selected API is remembered so a reload keeps the user's choice.
            var keepApi = (VersionList.SelectedItem as VersionVM)?.Img.Api;
            Versions.Clear();
            foreach (var img in cat.Images) Versions.Add(new VersionVM(img, Installer.ImageInstalled(img.Api)));
            // Picks, in order, the previously chosen API, then any installed image, then the
            // recommended one, then the first in the list.
            var pick = Versions.FirstOrDefault(v => v.Img.Api == keepApi)
                    ?? Versions.FirstOrDefault(v => v.Installed)
                    ?? Versions.FirstOrDefault(v => v.Img.Recommended)
                    ?? Versions.FirstOrDefault();
            VersionList.SelectedItem = pick;
            VersionStatus.Text = "";
            UpdateCreateSummary();
            return cat;
        }
        catch (Exception ex)
        {
            Log.Error("Catalog fetch failed", ex);
            VersionStatus.Text = "Couldn't reach Google — check your internet and click Reload";
            VersionStatus.Foreground = (Brush)new BrushConverter().ConvertFromString("#FF4D6D");
            // After a failure the list is replaced by installed images only when it is empty, so
            // an earlier online list stays usable.
            if (Versions.Count == 0) OfflineVersions();
            return null;
        }
    }

    private void OfflineVersions()
    {
        // still let the user pick anything already on disk
        foreach (var api in Installer.InstalledImageApis())
        {
            // Each installed API gets a stand-alone image entry so it can be picked without a
            // network; marking it installed keeps its size out of the download total.
            var img = new SystemImage { Api = api, AndroidName = SdkRepository.AndroidName(api),
                ApiSort = double.Parse(api, System.Globalization.CultureInfo.InvariantCulture),
                Archive = new SdkArchive { Url = "offline", Size = 0 } };
            Versions.Add(new VersionVM(img, true));
        }
        // Selects the first installed version if there is one.
        if (Versions.Count > 0) VersionList.SelectedIndex = 0;
    }

    /// <summary>
    /// The forced reload runs in the background; its result is shown through VersionStatus and the
    /// list.
    /// </summary>
    private void ReloadVersions_Click(object s, RoutedEventArgs e) => LoadCatalogAsync(force: true);
    private void CreateSel_Changed(object sender, SelectionChangedEventArgs e) { if (_ready) UpdateCreateSummary(); }
    private void Name_Changed(object sender, TextChangedEventArgs e) { if (_ready) UpdateCreateSummary(); }
    /// <summary>
    /// Refreshes the labels and summary as a slider moves, but skips redrawing the preview because
    /// the sliders don't change it.
    /// </summary>
    private void Perf_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        RamValue.Text = (RamSlider.Value / 1024.0).ToString("0") + " GB";
        CpuValue.Text = CpuSlider.Value.ToString("0") + " cores";
        StorageValue.Text = StorageSlider.Value.ToString("0") + " GB";
        UpdateCreateSummary(updatePreview: false);
    }

    private void UpdateCreateSummary(bool updatePreview = true)
    {
        // A call made while a summary update is running is dropped, not queued.
        if (_inSummary) return;
        _inSummary = true;
        try { UpdateCreateSummaryCore(updatePreview); }
        finally { _inSummary = false; }
    }

    private void UpdateCreateSummaryCore(bool updatePreview = true)
    {
        var prof = (ProfileList.SelectedItem as ProfileVM)?.P;
        var ver = VersionList.SelectedItem as VersionVM;
        // Nothing is shown until a profile is selected.
        if (prof == null) return;
        // picking a different phone model sets up that model with its own sensible defaults
        // (otherwise switching from a big tablet to a small phone left a huge screen with tiny text)
        if (_lastProfile != prof)
        {
            // New profile defaults: its RAM within the host cap, 4 cores within the host cap, and
            // 24 GB storage for the Gaming category or 16 GB otherwise, capped to what fits but
            // never below 8. For example, a drive that fits 14 GB gives 14, and one that fits 4
            // still gives 8.
            _lastProfile = prof;
            RamSlider.Value = Math.Min(prof.DefaultRamMb, _maxRamMb);
            CpuSlider.Value = Math.Min(4, _maxCores);
            StorageSlider.Value = Math.Min(prof.Category == "Gaming" ? 24 : 16, Math.Max(8, MaxStorageThatFits()));
        }
        // The automatic name is "Gaming Station" when the profile name starts with Gaming;
        // otherwise it is the name cut at its first '(' and trimmed, so "Foo Phone (Large)"
        // becomes "Foo Phone".
        string auto = prof.Name.Split(' ', '(')[0] == "Gaming" ? "Gaming Station" : prof.Name.Split('(')[0].Trim();
        // The box is overwritten only while it is empty or still holds the last automatic name, so
        // a name the user typed survives a profile change.
        if (string.IsNullOrWhiteSpace(NameBox.Text) || NameBox.Text == _lastAutoName)
        {
            _lastAutoName = auto;
            NameBox.Text = auto;
        }
        int maxFit = MaxStorageThatFits();
        // The slider maximum is what fits on the drive, kept between 8 and 128 GB; lowering it
        // also pulls down a larger slider value, because the slider keeps its value inside its
        // range.
        StorageSlider.Maximum = Math.Max(8, Math.Min(128, maxFit));
        RamValue.Text = (RamSlider.Value / 1024.0).ToString("0") + " GB";
        CpuValue.Text = CpuSlider.Value.ToString("0") + " cores";
        StorageValue.Text = StorageSlider.Value.ToString("0") + " GB  (max " + (int)StorageSlider.Maximum + " on this drive)";

        // The summary shows the automatic name while the box is blank.
        string name = string.IsNullOrWhiteSpace(NameBox.Text) ? auto : NameBox.Text.Trim();
        SummaryTitle.Text = name;
        SummaryText.Text = $"{prof.Name} · {prof.Width}×{prof.Height} @ {prof.Density} dpi\n" +
                           (ver != null ? $"{ver.Title} (API {ver.Img.Api}) with Google Play Store\n" : "Android version: loading…\n") +
                           $"{RamSlider.Value / 1024.0:0} GB RAM · {CpuSlider.Value:0} cores · {StorageSlider.Value:0} GB storage";

        // Adds up the archive sizes of everything this phone would still have to download, listing
        // each part's name for the note.
        long download = 0; var parts = new List<string>();
        if (!Installer.EmulatorInstalled && Catalog?.Emulator != null) { download += Catalog.Emulator.Archive.Size; parts.Add("Android engine"); }
        if (!Installer.PlatformToolsInstalled && Catalog?.PlatformTools != null) { download += Catalog.PlatformTools.Archive.Size; parts.Add("tools"); }
        if (ver != null && !ver.Installed) { download += ver.Img.Archive.Size; parts.Add(ver.Title); }
        DownloadNote.Text = download > 0
            ? $"One-time download: {Fmt.Bytes(download)} ({string.Join(" + ", parts)}). Downloaded versions are reused by every phone you make."
            : ver != null ? "Everything's already downloaded — this phone will be ready in seconds." : "";
        // Creating needs a selected Android version; the profile was already checked above.
        CreateBtn.IsEnabled = ver != null;

        if (updatePreview)
        {
            // The preview palette follows the id made from the name, so the same name always gets
            // the same colors.
            var (top, bottom) = ScreenArt.PaletteFor(AvdManager.MakeId(name));
            Preview.SetPhone(prof.Aspect, ver?.Title ?? "Android", prof.Name, top, bottom);
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var prof = (ProfileList.SelectedItem as ProfileVM)?.P;
        var ver = VersionList.SelectedItem as VersionVM;
        if (prof == null) { Toast("Pick a phone model first.", "\uE7BA", "#FFB020"); return; }
        if (ver == null) { Toast("Pick an Android version first.", "\uE7BA", "#FFB020"); return; }
        // A blank name box falls back to the full profile name, not the shortened automatic name.
        string name = string.IsNullOrWhiteSpace(NameBox.Text) ? prof.Name : NameBox.Text.Trim();

        // Packages come first, so a declined license or a failed download stops before any phone
        // files are written.
        if (!await EnsurePackagesAsync(ver.Img.Api)) return;

        // clamp storage to what this drive can actually hold so the phone boots first try
        int maxFit = MaxStorageThatFits();
        // Under 6 GB of fitting storage no phone is created.
        if (maxFit < 6)
        {
            Dlg.Show(this, "Not enough disk space", "Your drive is too full to boot a new phone (needs at least ~10 GB free). Free up space or move the data folder to a bigger drive in Settings.", DlgKind.Warning);
            return;
        }
        // The slider is pulled down to what fits, and that value is what Create receives.
        if (StorageSlider.Value > maxFit) StorageSlider.Value = maxFit;

        PhoneInfo info;
        try
        {
            // The mksdcard path from the installer is passed along so the manager can build the
            // phone's files.
            info = Avds.Create(name, prof, ver.Img.Api, (int)RamSlider.Value, (int)CpuSlider.Value, (int)StorageSlider.Value, SelectedGpu(), Installer.MksdcardExe);
        }
        catch (Exception ex)
        {
            Log.Error("Create phone failed", ex);
            Dlg.Show(this, "Couldn't create the phone", ex.Message, DlgKind.Error);
            return;
        }
        // The installed flags are refreshed because EnsurePackagesAsync may have just downloaded
        // this image.
        foreach (var v in Versions) v.Installed = Installer.ImageInstalled(v.Img.Api);
        // Clearing the box raises Name_Changed, and the summary refills it with the automatic name
        // for the next phone.
        NameBox.Text = "";
        ReloadPhones();
        // Checking this nav button raises Nav_Checked, which switches the visible panel to the
        // phone list.
        NavPhones.IsChecked = true;
        // find the new card
        var vm = Phones.FirstOrDefault(p => p.Info.Id == info.Id);
        Toast(name + " forged! Launching it now…", "\uE945", "#22E39A");
        if (vm != null) await LaunchPhone(vm);
    }

    /// <summary>
    /// Reads the create-page radios: host and swiftshader_indirect map to themselves, and anything
    /// else is auto.
    /// </summary>
    private string SelectedGpu() => GpuHost.IsChecked == true ? "host" : GpuSoft.IsChecked == true ? "swiftshader_indirect" : "auto";

    // Shared by create + launch + crash-recovery: make sure engine, tools and the phone's Android version exist
    private async Task<bool> EnsurePackagesAsync(string api)
    {
        // When the engine, tools and this API's image are all installed, this returns true without
        // touching the network.
        bool needEmu = !Installer.EmulatorInstalled, needPt = !Installer.PlatformToolsInstalled, needImg = !Installer.ImageInstalled(api);
        if (!needEmu && !needPt && !needImg) return true;

        // Uses the cached catalog or awaits a fetch; a null result means the fetch failed.
        var cat = Catalog ?? await LoadCatalogAsync();
        if (cat == null)
        {
            Dlg.Show(this, "Can't reach Google's servers", "DroidForge needs to download Android from Google (dl.google.com), but the connection failed. Check your internet connection, then try again.", DlgKind.Error);
            return false;
        }
        var img = cat.Images.FirstOrDefault(i => i.Api == api);
        // An image that is missing locally and absent from the catalog cannot be downloaded, so
        // the caller stops.
        if (needImg && img == null)
        {
            Dlg.Show(this, "Android version unavailable", "Google no longer offers the API " + api + " Google Play image for download.", DlgKind.Error);
            return false;
        }

        // Jobs run in the order added: engine, platform tools, then the system image; each one
        // carries its size, license id and install call.
        var jobs = new List<(string Title, long Size, string License, Func<IProgress<InstallProgress>, CancellationToken, Task> Run)>();
        if (needEmu) jobs.Add(("Android Emulator engine", cat.Emulator!.Archive.Size, cat.Emulator.LicenseId,
            (p, ct) => Installer.InstallEmulatorAsync(cat.Emulator, p, ct)));
        if (needPt) jobs.Add(("Android platform tools", cat.PlatformTools!.Archive.Size, cat.PlatformTools.LicenseId,
            (p, ct) => Installer.InstallPlatformToolsAsync(cat.PlatformTools, p, ct)));
        if (needImg) jobs.Add((img!.AndroidName + " with Google Play", img.Archive.Size, img.LicenseId,
            (p, ct) => Installer.InstallImageAsync(img, p, ct)));

        // License gate (once per package the user actually downloads)
        var toAccept = jobs.Select(j => j.License).Distinct().Where(l => !S.AcceptedLicenses.Contains(l)).ToList();
        if (toAccept.Count > 0)
        {
            var text = string.Join("\n\n\n", toAccept.Select(id => "=== " + id + " ===\n\n" +
                (cat.Licenses.TryGetValue(id, out var lt) ? lt : "(license text unavailable)")));
            // Declining the combined license text stops everything before any download starts.
            if (!Dlg.License(this, "DroidForge downloads the Android Emulator and Google Play system images directly from Google. Google requires you to accept their license before downloading.", text))
                return false;
            // Accepted ids are saved at once and also written as license files under the SDK root.
            S.AcceptedLicenses.AddRange(toAccept);
            S.Save();
            WriteLicenseFiles(cat, toAccept);
        }

        // Needs twice the total archive size plus 2 GB. For example, a 1.5 GB image alone needs 5
        // GB free; if the drive query fails, the check is skipped.
        long totalNeed = jobs.Sum(j => j.Size) * 2 + 2L * GB;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(S.DataRoot)!);
            if (drive.AvailableFreeSpace < totalNeed &&
                Dlg.Show(this, "Low disk space", $"This download needs about {Fmt.Bytes(totalNeed)} of free space but {drive.Name} only has {Fmt.Bytes(drive.AvailableFreeSpace)}. You can change the data folder to another drive in Settings.", DlgKind.Warning, "Try Anyway", "Cancel") != "Try Anyway")
                return false;
        }
        catch { }

        // A new source is made for each run so a cancel from an earlier run cannot affect this
        // one.
        _busyCts = new CancellationTokenSource();
        ShowBusy("Downloading Android", true);
        try
        {
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                // The loop index is copied because the progress lambda would otherwise capture the
                // shared variable i and could show the wrong step.
                int step = i + 1;
                // The Progress object is created on the UI thread, so its callbacks run back on
                // that thread and can update the overlay.
                var prog = new Progress<InstallProgress>(p => UpdateBusy($"Step {step} of {jobs.Count} · " + p.Stage, p.Detail, p.Percent));
                UpdateBusy($"Step {step} of {jobs.Count} · " + job.Title, Fmt.Bytes(job.Size) + " from Google", -1);
                await job.Run(prog, _busyCts.Token);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancel ends the run with a toast, not an error dialog.
            Toast("Download paused. Start it again any time — it picks up where it left off.", "\uE769", "#FFB020");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Install failed", ex);
            Dlg.Show(this, "Download failed", ex.Message + "\n\nYour progress is saved — try again and it will resume.", DlgKind.Error);
            return false;
        }
        finally
        {
            // Whatever the outcome, the overlay closes and the engine status, settings page,
            // installed flags and download note are refreshed, because a job may have finished
            // before the failure.
            HideBusy();
            UpdateEngineStatus();
            RefreshSettings();
            foreach (var v in Versions) v.Installed = Installer.ImageInstalled(v.Img.Api);
            UpdateCreateSummary(updatePreview: false);
        }
    }

    private void WriteLicenseFiles(SdkCatalog cat, IEnumerable<string> ids)
    {
        // mirror Google's layout: <sdk>/licenses/<id> with a trailing SHA-1 line
        try
        {
            // Writes one file per accepted license id into the licenses folder of the SDK root.
            var dir = Path.Combine(S.SdkRoot, "licenses");
            Directory.CreateDirectory(dir);
            foreach (var id in ids)
            {
                if (!cat.Licenses.TryGetValue(id, out var text)) continue;
                // The file holds a newline and then the lowercase hex SHA-1 of the license text's
                // UTF-8 bytes; an id with no text in the catalog gets no file.
                string hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
                File.WriteAllText(Path.Combine(dir, id), "\n" + hash);
            }
        }
        catch { }
    }

    // ---------------- busy overlay ----------------
    private void ShowBusy(string title, bool cancellable)
    {
        // Each show clears the previous step, detail and percent and starts with an indeterminate
        // bar; the cancel button and its hint appear only for cancellable work.
        BusyTitle.Text = title;
        BusyStep.Text = BusyDetail.Text = BusyPct.Text = "";
        BusyBar.IsIndeterminate = true;
        BusyCancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        BusyHint.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        BusyOverlay.Visibility = Visibility.Visible;
    }
    private void UpdateBusy(string step, string detail, double pct)
    {
        // A null detail is shown as empty text.
        BusyStep.Text = step;
        BusyDetail.Text = detail ?? "";
        // A negative percent means unknown and turns the bar indeterminate; anything else is
        // clamped to 0–100 for the bar, while the label shows the value as given.
        if (pct < 0) { BusyBar.IsIndeterminate = true; BusyPct.Text = ""; }
        else { BusyBar.IsIndeterminate = false; BusyBar.Value = Math.Clamp(pct, 0, 100); BusyPct.Text = pct.ToString("0") + "%"; }
    }
    private void HideBusy() => BusyOverlay.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Cancels whichever busy operation set _busyCts last; with none set, nothing happens.
    /// </summary>
    private void BusyCancel_Click(object s, RoutedEventArgs e) => _busyCts?.Cancel();

    // ---------------- toast ----------------
    private void Toast(string text, string glyph = "\uE946", string color = "#00E5FF")
    {
        ToastText.Text = text;
        ToastIcon.Text = glyph;
        // The border reuses the icon color so both match.
        ToastIcon.Foreground = (Brush)new BrushConverter().ConvertFromString(color);
        ToastBox.BorderBrush = ToastIcon.Foreground;
        // The toast slides down 18 pixels into place over 260 ms while fading in over 220 ms.
        var from = new System.Windows.Media.Animation.DoubleAnimation(-18, 0, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        ToastBox.RenderTransform = new TranslateTransform(0, -18);
        ((TranslateTransform)ToastBox.RenderTransform).BeginAnimation(TranslateTransform.YProperty, from);
        ToastBox.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        _toastTimer?.Stop();
        // Display time grows with text length at 14 characters per second, clamped to 4–9 seconds.
        // For example, 42 characters stay 4 s, 100 characters about 7.1 s, and 200 characters 9 s.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(text.Length / 14.0, 4, 9)) };
        // On tick the timer stops itself and fades the toast out over 400 ms.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer!.Stop();
            ToastBox.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(400)));
        };
        _toastTimer.Start();
    }

    // ---------------- engine / checks ----------------
    private void UpdateEngineStatus()
    {
        var localVer = Installer.InstalledEmulatorVersion();
        // Shows ready only when the engine is installed and its version can be read; otherwise it
        // shows that the engine downloads with the first phone.
        if (Installer.EmulatorInstalled && localVer != null)
        {
            EngineText.Text = "Ready · v" + localVer;
            EngineDot.Fill = (Brush)new BrushConverter().ConvertFromString("#22E39A");
        }
        else
        {
            EngineText.Text = "Downloads with your first phone";
            EngineDot.Fill = (Brush)new BrushConverter().ConvertFromString("#FFB020");
        }
    }

    private async Task RunChecksAsync()
    {
        // The button stays disabled while a check runs, so a second click can't start overlapping
        // checks.
        RunCheckBtn.IsEnabled = false;
        CheckSub.Text = "Checking your PC…";
        try
        {
            var items = await SystemCheck.RunAsync(S, Emu);
            Checks.Clear();
            foreach (var it in items) Checks.Add(new CheckVM(it));
            int fails = items.Count(i => i.Level == CheckLevel.Fail);
            CheckSub.Text = fails == 0 ? "This PC is ready to run virtual phones." : $"{fails} item{(fails == 1 ? "" : "s")} need attention before phones can run at full speed.";
            // The button that enables the hypervisor platform shows only while the check reports
            // it as off.
            EnableWhpxBtn.Visibility = SystemCheck.WhpxEnabled ? Visibility.Collapsed : Visibility.Visible;
            // The warning toast appears only when there are failures and no phones yet.
            if (fails > 0 && Phones.Count == 0) Toast("Heads up: System Check found something to fix before phones can run.", "\uE7BA", "#FFB020");
        }
        catch (Exception ex) { Log.Error("System check", ex); CheckSub.Text = "System check failed: " + ex.Message; }
        finally { RunCheckBtn.IsEnabled = true; }
    }
    /// <summary>
    /// The returned task is discarded; RunChecksAsync handles its own errors.
    /// </summary>
    private void RunCheck_Click(object s, RoutedEventArgs e) => RunChecksAsync();

    private async void EnableWhpx_Click(object s, RoutedEventArgs e) => await EnableWhpxFlow();
    private async Task EnableWhpxFlow()
    {
        ShowBusy("Enabling Windows Hypervisor Platform", false);
        UpdateBusy("Approve the Windows admin prompt to continue", "This turns on the feature the Android emulator uses for hardware acceleration.", -1);
        int code;
        // The busy overlay closes even if enabling throws; such an exception then goes on to the
        // caller.
        try { code = await SystemCheck.EnableWhpxAsync(); }
        finally { HideBusy(); }
        // A code of -2 is treated as the admin prompt being declined, and nothing else happens.
        if (code == -2) { Toast("Admin permission was declined — nothing was changed.", "\uE7BA", "#FFB020"); return; }
        // Codes 0 and 3010 both lead to the restart prompt; any other code shows manual steps
        // together with that code.
        if (code == 0 || code == 3010)
        {
            // "Restart Now" runs shutdown.exe to restart the PC after a five-second delay.
            if (Dlg.Show(this, "Restart required", "Windows Hypervisor Platform is turned on. Restart your PC to finish — then come back and launch your phone.", DlgKind.Success, "Restart Now", "Later") == "Restart Now")
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Restarting to finish enabling Windows Hypervisor Platform for CALLAREL DroidForge\"") { UseShellExecute = true, CreateNoWindow = true });
        }
        else Dlg.Show(this, "Couldn't enable it automatically", $"Windows returned code {code}. You can turn it on manually: Start → type “Turn Windows features on or off” → tick “Windows Hypervisor Platform” → OK → restart.", DlgKind.Warning);
        // The checks run again afterwards so the System Check page shows the new state.
        RunChecksAsync();
    }

    // ---------------- settings ----------------
    private void RefreshSettings()
    {
        // Refreshes the settings page from current state: data folder, free space, engine version
        // and installed images.
        DataFolderBox.Text = S.DataRoot;
        try
        {
            var d = new DriveInfo(Path.GetPathRoot(S.DataRoot)!);
            // Shows free space on the drive that holds the data root, without the trailing
            // backslash.
            DataUsageText.Text = Fmt.Bytes(d.AvailableFreeSpace) + " free on " + d.Name.TrimEnd('\\');
        }
        catch { DataUsageText.Text = ""; }

        var localVer = Installer.InstalledEmulatorVersion();
        // The latest stable version is added only once a catalog has been loaded.
        EngineVersionText.Text = localVer != null
            ? "Installed: v" + localVer + (Catalog?.Emulator != null ? " · Latest stable: v" + Catalog.Emulator.Revision : "")
            : "Not installed yet — downloads automatically with your first phone.";

        Images.Clear();
        foreach (var api in Installer.InstalledImageApis())
        {
            // Lists each installed image with its size on disk and the phones that use that API,
            // so the user can see what is safe to remove.
            var used = Phones.Where(p => p.Info.Api == api).Select(p => p.Name).ToList();
            Images.Add(new ImageVM
            {
                Api = api,
                Title = SdkRepository.AndroidName(api) + " · API " + api + " · Google Play",
                SizeText = Fmt.Bytes(SdkInstaller.DirSize(Installer.ImageDir(api))) + (used.Count > 0 ? " · used by " + string.Join(", ", used) : " · not used by any phone"),
                UsedBy = string.Join(", ", used)
            });
        }
        NoImagesText.Visibility = Images.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetGpu_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The settings radios change the saved default, which is then mirrored into the
        // create-page radios so new phones follow it.
        S.DefaultGpu = SetGpuHost.IsChecked == true ? "host" : SetGpuSoft.IsChecked == true ? "swiftshader_indirect" : "auto";
        S.Save();
        if (S.DefaultGpu == "host") GpuHost.IsChecked = true;
        else if (S.DefaultGpu == "auto") GpuAuto.IsChecked = true;
        else GpuSoft.IsChecked = true;
    }

    private async void EngineUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Always fetches a fresh catalog so the update check uses the latest revision.
        var cat = await LoadCatalogAsync(force: true);
        if (cat == null) { Dlg.Show(this, "Can't check for updates", "Couldn't reach Google's servers.", DlgKind.Error); return; }
        var localVer = Installer.InstalledEmulatorVersion();
        // Up to date only when the local version parses and is at least the catalog's; a version
        // that won't parse is offered the update.
        if (localVer != null && System.Version.TryParse(localVer, out var lv) && lv >= cat.Emulator!.RevisionVersion)
        { Dlg.Show(this, "You're up to date", "The Android Emulator engine is on the latest stable version (v" + localVer + ").", DlgKind.Success); RefreshSettings(); return; }
        // The engine can't be replaced while any phone is running.
        if (!Emu.Running.IsEmpty) { Dlg.Show(this, "Close your phones first", "Stop all running phones before updating the engine.", DlgKind.Warning); return; }
        if (!Dlg.Confirm(this, "Engine update available", $"Update the Android Emulator engine from v{localVer ?? "none"} to v{cat.Emulator!.Revision}? ({Fmt.Bytes(cat.Emulator.Archive.Size)} download)", "Update Now")) return;

        _busyCts = new CancellationTokenSource();
        ShowBusy("Updating the Android engine", true);
        try
        {
            var prog = new Progress<InstallProgress>(p => UpdateBusy(p.Stage, p.Detail, p.Percent));
            await Installer.InstallEmulatorAsync(cat.Emulator, prog, _busyCts.Token);
            // The acceleration check is cleared so the next launch checks again with the new
            // engine.
            _accelVerified = false;
            Toast("Engine updated to v" + cat.Emulator.Revision + ".", "\uE73E", "#22E39A");
        }
        catch (OperationCanceledException) { Toast("Update paused.", "\uE769", "#FFB020"); }
        catch (Exception ex) { Dlg.Show(this, "Update failed", ex.Message, DlgKind.Error); }
        finally { HideBusy(); UpdateEngineStatus(); RefreshSettings(); }
    }

    private void RemoveImage_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the API string of the image to remove.
        if ((sender as FrameworkElement)?.Tag is not string api) return;
        var used = Phones.Where(p => p.Info.Api == api).Select(p => p.Name).ToList();
        // An image in use by any phone can't be removed until those phones are deleted.
        if (used.Count > 0) { Dlg.Show(this, "Still in use", SdkRepository.AndroidName(api) + " is used by: " + string.Join(", ", used) + ". Delete those phones first.", DlgKind.Warning); return; }
        if (!Dlg.Confirm(this, "Remove Android version?", $"Remove {SdkRepository.AndroidName(api)} (API {api}) from this PC? You can download it again any time.", "Remove", DlgKind.Question)) return;
        try
        {
            // Deletes the whole android-<api> folder under system-images, with everything in it.
            Directory.Delete(Path.Combine(S.SdkRoot, "system-images", "android-" + api), true);
            foreach (var v in Versions) v.Installed = Installer.ImageInstalled(v.Img.Api);
            RefreshSettings();
            Toast("Android version removed.", "\uE74D", "#FF4D6D");
        }
        catch (Exception ex) { Dlg.Show(this, "Couldn't remove it", ex.Message, DlgKind.Error); }
    }

    private async void ChangeData_Click(object sender, RoutedEventArgs e)
    {
        // Moving is refused while any phone runs, since its files would be in use.
        if (!Emu.Running.IsEmpty) { Dlg.Show(this, "Close your phones first", "Stop all running phones before moving the data folder.", DlgKind.Warning); return; }
        var dlg = new OpenFolderDialog { Title = "Choose a folder for DroidForge data (engine, Android versions and phones)" };
        if (dlg.ShowDialog(this) != true) return;
        string target = dlg.FolderName;
        // A subfolder named AlvoMex is added unless the chosen folder already ends with that name.
        if (!target.TrimEnd('\\').EndsWith("AlvoMex", StringComparison.OrdinalIgnoreCase))
            target = Path.Combine(target, "AlvoMex");
        // Picking the current data root, compared by full path ignoring case and trailing
        // separators, does nothing.
        if (string.Equals(Path.GetFullPath(target).TrimEnd('\\'), Path.GetFullPath(S.DataRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
        // Any character above code 127 rejects the path, because the dialog text says the emulator
        // can't handle such folder names.
        if (target.Any(c => c > 127))
        { Dlg.Show(this, "Pick a simpler path", "The Android emulator can't handle folder names with special or non-English characters. Please choose a different folder.", DlgKind.Warning); return; }
        if (!Dlg.Confirm(this, "Move DroidForge data?", $"Move everything from\n{S.DataRoot}\nto\n{target}\n\nThis can take a while if you have big phones.", "Move Data")) return;

        string from = S.DataRoot;
        ShowBusy("Moving your data", false);
        try
        {
            // adb is stopped first so the files it holds are not locked during the copy.
            await Emu.KillAdbIfIdleAsync();
            var prog = new Progress<string>(f => UpdateBusy("Copying files…", f, -1));
            // The copy runs on a thread-pool thread; each reported file name is posted back to the
            // overlay through the Progress created here.
            await Task.Run(() => MoveDir(from, target, prog));
            // The settings switch to the new root only after the move succeeds; a failure leaves
            // them pointing at the original folder.
            S.DataRoot = target; S.EnsureFolders(); S.Save();
            Log.Init(S.LogsDir);
            // Services are rebuilt so every later path comes from the new root, then the phones
            // are reloaded and each one is saved again through the new manager.
            CreateServices();
            ReloadPhones();
            foreach (var p in Phones) Avds.Save(p.Info);
            Toast("Data moved.", "\uE73E", "#22E39A");
        }
        catch (Exception ex)
        {
            Log.Error("Move data", ex);
            Dlg.Show(this, "Move failed", ex.Message + "\n\nYour data is still in the original folder.", DlgKind.Error);
        }
        finally { HideBusy(); RefreshSettings(); UpdateEngineStatus(); }
    }

    private static void MoveDir(string from, string to, IProgress<string> prog)
    {
        // The target is created first so the checks below can enumerate it.
        Directory.CreateDirectory(to);
        // same drive + nothing in target → cheap rename
        if (string.Equals(Path.GetPathRoot(from), Path.GetPathRoot(to), StringComparison.OrdinalIgnoreCase)
            && !Directory.EnumerateFileSystemEntries(to).Any())
        { Directory.Delete(to); Directory.Move(from, to); return; }

        // Otherwise the folder tree is rebuilt under the target and every file is copied with
        // overwrite, each path found by replacing the source prefix with the target.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Only the file name is reported, for the overlay's detail line.
            prog.Report(Path.GetFileName(file));
            File.Copy(file, file.Replace(from, to), true);
        }
        // every file is in the new folder now; a locked leftover in the old one mustn't undo the move
        try { Directory.Delete(from, true); } catch { }
    }

    private void OpenData_Click(object s, RoutedEventArgs e) => OpenFolder(S.DataRoot);
    private void OpenLogs_Click(object s, RoutedEventArgs e) => OpenFolder(S.LogsDir);
    private void OpenShots_Click(object s, RoutedEventArgs e)
    {
        // Screenshots are kept in a folder under the user's Pictures; it is created if missing so
        // Explorer can open it.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CALLAREL DroidForge");
        Directory.CreateDirectory(dir);
        OpenFolder(dir);
    }
    private void ClearCache_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The size is measured before deleting so the toast can report how much was freed.
            long freed = SdkInstaller.DirSize(S.DownloadsDir);
            // Only files directly in the downloads folder are deleted; its subfolders are left as
            // they are.
            foreach (var f in Directory.GetFiles(S.DownloadsDir)) File.Delete(f);
            var staging = Path.Combine(S.SdkRoot, ".staging");
            // The staging folder under the SDK root is removed entirely when it exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Toast("Cleared " + Fmt.Bytes(freed) + " of leftover downloads.", "\uE73E", "#22E39A");
            RefreshSettings();
        }
        catch (Exception ex) { Dlg.Show(this, "Couldn't clear the cache", ex.Message, DlgKind.Error); }
    }

    private static void OpenFolder(string path)
    {
        // Creates the folder before opening it so Explorer has something to show; any failure is
        // ignored.
        try { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); }
        catch { }
    }
}
