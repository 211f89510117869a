using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AlvoMex.Core;

namespace AlvoMex.UI;

/// <summary>Compact control strip that floats below ONE emulator window (beside it if the bottom is near
/// the screen edge). ALL the emulator's simple functions live here: Full Screen
/// (on this display or any other monitor, exactly across it), Resizable Window + Small/Medium/Large preset sizes
/// + Center, Always-on-top — a small menu button, no MDI submenus.</summary>
public class EmulatorDock : Window
{
    private static readonly Brush PanelBg  = PhoneVM.Freeze(new SolidColorBrush(Color.FromRgb(35, 39, 48)));
    private static readonly Brush HoverBg  = PhoneVM.Freeze(new SolidColorBrush(Color.FromRgb(52, 59, 72)));
    private static readonly Brush IconFg   = PhoneVM.Freeze(new SolidColorBrush(Color.FromRgb(228, 232, 240)));
    private static readonly Brush Cyan     = PhoneVM.Freeze(new SolidColorBrush(Color.FromRgb(0, 229, 255)));

    readonly PhoneVM _vm;
    readonly EmulatorService _emu;
    readonly Func<PhoneVM, Task> _toggleFullScreen;
    readonly Action<PhoneVM, EmulatorService.MirrorMode, Native.RECT> _startMirror;
    readonly Action _showApp;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(110) };
    nint _hwnd, _owner;
    bool _topmost, _visibleState;
    Button? _fsBtn, _pinBtn;
    Button? _pressed;

    public EmulatorDock(PhoneVM vm, EmulatorService emu, Func<PhoneVM, Task> toggleFullScreen,
        Action<PhoneVM, EmulatorService.MirrorMode, Native.RECT> startMirror, Action showApp)
    {
        _vm = vm; _emu = emu; _toggleFullScreen = toggleFullScreen; _startMirror = startMirror; _showApp = showApp;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        // Not activating on show keeps keyboard focus in the emulator while the strip follows it
        // around.
        ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize; Topmost = false;
        Width = 48; Height = 150; Left = -32000; Top = -32000;  // hidden until aligned (avoids flashing onto the primary display)
        FontFamily = new FontFamily("Segoe UI");
        Title = "DroidForge controls";

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "CALLAREL", FontWeight = FontWeights.Black, FontSize = 9,
            Foreground = Cyan, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 2), ToolTip = "CALLAREL DroidForge controls" });
        _fsBtn = MakeButton("\uE740", "Full screen on this display  (Alt+F4 to exit)", async (_, _) => await _toggleFullScreen(_vm));
        panel.Children.Add(_fsBtn);
        // Screen options menu: full screen (this display or any monitor across), resizable window, and the
        // fixed-size presets (Small 45% / Medium 65% / Large 100% + center) folded in so the strip stays ONE
        // compact button per function.
        panel.Children.Add(MakeButton("\uE713", "Screen options: full screen, resizable window, sizes…", (s, _) => ShowMenu((Button)s)));
        _pinBtn = MakeButton("\uE718", "Keep this phone on top of other windows", (_, _) => TogglePin());
        panel.Children.Add(_pinBtn);

        Content = new Border { Background = PanelBg, CornerRadius = new CornerRadius(0, 0, 4, 4), Padding = new Thickness(0, 0, 0, 4), Child = panel };
        SourceInitialized += (_, _) => { _hwnd = new WindowInteropHelper(this).Handle;
            long ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE).ToInt64();
            // A tool window stays out of Alt+Tab, matching ShowInTaskbar = false.
            Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new nint(ex | Native.WS_EX_TOOLWINDOW)); };
        _timer.Tick += (_, _) => Track();
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }
    public string PhoneId => _vm.Info.Id;

    /// <summary>Icon button: hover highlight, click area = the VISIBLE highlighted rect (not the whole
    /// window), real Button semantics (like every other in-app control).</summary>
    private Button MakeButton(string glyph, string tip, RoutedEventHandler click)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = (FontFamily)Application.Current.FindResource("Icons"), FontSize = 16,
            Foreground = IconFg, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var bd = new Border { Background = Brushes.Transparent, Height = 38, CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 1, 4, 1), Child = icon };
        var btn = new Button { Content = bd, ToolTip = tip, Cursor = System.Windows.Input.Cursors.Hand, FocusVisualStyle = null,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) } };
        btn.MouseEnter += (_, _) => bd.Background = HoverBg;
        btn.MouseLeave += (_, _) => bd.Background = Brushes.Transparent;
        // Marking the press handled keeps it from the emulator beneath. The remembered button lets
        // the release check that press and release hit the same button.
        btn.PreviewMouseLeftButtonDown += (s, e) => { e.Handled = true; _pressed = btn; };
        btn.PreviewMouseLeftButtonUp += (s, e) => { e.Handled = true;  // never let it reach the emulator window behind
            if (!ReferenceEquals(_pressed, btn)) return;  // press began elsewhere (e.g. window still activating) → no click
            _pressed = null;
            // Defer until the dispatcher is idle so the window activation triggered by the press can settle
            // before the action runs.
            Dispatcher.BeginInvoke(new Action(() => click(btn, new RoutedEventArgs())), DispatcherPriority.ApplicationIdle);
        };
        return btn;
    }
    void Track()
    {
        // Ownership chain can change between ticks (full-screen overlay / resizable window)
        var (topWin, phoneWin) = _emu.GetWindows(_vm.Info.Id);
        // The strip shows only while both windows exist, the top window isn't minimized, the phone
        // window is visible and the instance isn't full screen.
        bool owner = topWin != nint.Zero && phoneWin != nint.Zero && !Native.IsIconic(topWin) && Native.IsWindowVisible(phoneWin) && !_emu.IsFullScreen(_vm.Info.Id);
        // The strip is hidden only on the change from visible to hidden, so the 110 ms poll
        // doesn't call ShowWindow on every tick.
        if (!owner) { if (_visibleState) { Native.ShowWindow(_hwnd, Native.SW_HIDE); _visibleState = false; } return; }
        // Owning the strip by the emulator's top-level window makes it follow that window's
        // minimize state and z-order. The owner is reset only when the handle differs, because the
        // chain can change between ticks.
        if (_owner != topWin) { Native.SetWindowLongPtr(_hwnd, Native.GWLP_HWNDPARENT, topWin); _owner = topWin; }
        Native.GetWindowRect(phoneWin, out var r);
        int w = r.Right - r.Left;
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Window rects are in device pixels while Width is in DIPs, so a 540 px wide phone at
        // scale 1.5 gives 360. The 0.5 tolerance avoids a relayout on every tick.
        double dipW = w / scale;
        if (Math.Abs(Width - dipW) > 0.5) Width = dipW;
        ((FrameworkElement)Content).Measure(new Size(dipW, double.PositiveInfinity));
        // The measured height is in DIPs, but SetWindowPos takes device pixels. At scale 1.5, 100
        // DIPs become 150 px, rounded up so the last row isn't clipped.
        int h = (int)Math.Ceiling(((FrameworkElement)Content).DesiredSize.Height * scale);
        var screen = Native.WorkAreaOf(phoneWin);  // the instance's monitor
        // below the emulator; if that runs off the work area, beside it (right, else left)
        int left = r.Left, top = r.Bottom + 4;
        // When placed beside the phone, the strip's bottom lines up with the phone's bottom, or
        // with the work area's bottom if that is higher. It never goes above the work area's top.
        // The strip keeps the phone's width, so the right side needs w free pixels; otherwise it
        // goes to the left.
        if (top + h > screen.Bottom) { top = Math.Max(screen.Top, Math.Min(r.Bottom, screen.Bottom) - h); left = r.Right + 3; if (left + w > screen.Right) left = r.Left - w - 3; }
        // This is the window directly above the phone window in z-order, so inserting the strip
        // after it puts the strip just above the phone. If the strip already is that window,
        // SWP_NOZORDER keeps its place instead of inserting it after itself.
        nint above = Native.GetWindow(phoneWin, Native.GW_HWNDPREV);
        if (above == _hwnd) Native.SetWindowPos(_hwnd, nint.Zero, left, top, w, h, Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE | Native.SWP_NOZORDER);
        else Native.SetWindowPos(_hwnd, above, left, top, w, h, Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE);
        _visibleState = true;
        ((TextBlock)((Border)_fsBtn!.Content).Child).Text = _vm.IsFullScreen ? "\uE73F" : "\uE740";  // shrink icon while on
    }
    void TogglePin()
    {
        // The pinned state lives only in this flag. The menu label reads it, so it must flip on
        // every toggle.
        _topmost = !_topmost; _emu.SetTopmost(_vm.Info.Id, _topmost);
        ((TextBlock)((Border)_pinBtn!.Content).Child).Foreground = _topmost ? Cyan : IconFg;
        _pinBtn!.ToolTip = _topmost ? "On top of other windows — click to release" : "Keep this phone on top of other windows";
    }
    /// <summary>Screen options menu — sections + rows instead of native submenus: full screen here,
    /// across any monitor, resizable, small/medium/large+center, always on top.</summary>
    void ShowMenu(Button anchor)
    {
        Activate();
        Native.SetForegroundWindow(_hwnd);  // the strip is shown without activation — take activation so the menu built below gets focus
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Right };
        var (main, _) = _emu.GetWindows(_vm.Info.Id);
        void Item(string glyph, string text, Action act, bool enabled = true)
        {
            var mi = new MenuItem { Header = text, Tag = glyph, IsEnabled = enabled };
            mi.Click += (_, _) => act();
            menu.Items.Add(mi);
        }
        void Section(string text)
        {
            var mi = new MenuItem { Header = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = PhoneVM.Freeze(new SolidColorBrush(Color.FromRgb(111, 127, 166))) },
                IsEnabled = false, Tag = "" };
            menu.Items.Add(mi);
        }

        // ── FULL SCREEN (rich-row menu, no submenu popup): centered on any display
        Section("FULL SCREEN");
        Item("\uE740", "Full screen on this display", async () => await _toggleFullScreen(_vm));
        var monitors = Native.Monitors();
        if (monitors.Count > 1)  // one entry per display when there are several
            for (int i = 0; i < monitors.Count; i++) { var m = monitors[i];
                // Sizes come from the monitor bounds in pixels, for example 1920×1080.
                Item("\uE7F4", $"Full screen on display {i + 1}  ({m.Bounds.Right - m.Bounds.Left}×{m.Bounds.Bottom - m.Bounds.Top}{(m.Primary ? ", main" : "")})",
                     () => _startMirror(_vm, EmulatorService.MirrorMode.FullScreen, m.Bounds)); }

        Item("\uE7C4", "Resizable window (drag to any size, or maximize)", () => _startMirror(_vm, EmulatorService.MirrorMode.Window, Native.MonitorOf(main)), true);

        // ── WINDOW SIZE PRESETS — real window resize
        Section("WINDOW SIZE");
        Item("\uE73F", "Small",   () => _emu.ResizeWindow(_vm.Info.Id, 0.45));
        Item("\uE73F", "Medium",  () => _emu.ResizeWindow(_vm.Info.Id, 0.65));
        Item("\uE740", "Large (biggest the emulator allows)", () => _emu.ResizeWindow(_vm.Info.Id, 1.0));
        Item("\uE8A3", "Center on this display", () => _emu.CenterWindow(_vm.Info.Id));

        Item("\uE718", _topmost ? "Stop keeping on top" : "Always on top", TogglePin);

        // ── DroidForge
        Section("DROIDFORGE");
        Item("\uE8EA", "Open CALLAREL DroidForge", _showApp);
        // The menu closes on any click outside it.
        menu.StaysOpen = false;
        menu.IsOpen = true;
        menu.Focus();  // without it the overlay has no keyboard focus → Escape/keyboard can't drive the menu
    }
}
