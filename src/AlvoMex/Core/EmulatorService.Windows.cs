using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace AlvoMex.Core;

/// <summary>
/// The phones' emulator windows: finding them, raising, pinning and sizing them, and the full-screen and
/// resizable views, which re-parent the emulator's window into a WPF window so the phone stays usable in
/// it. Everything here runs on the UI thread.
/// </summary>
public partial class EmulatorService
{
    public enum MirrorMode { FullScreen, Window }

    /// <summary>A phone's view closed: id, and why when it wasn't asked for (null when it was).</summary>
    public event Action<string, string?>? FullScreenChanged;

    private sealed class Mirror
    {
        public MirrorMode Mode;
        public Window Win;
        public nint Hwnd, Screen, OldOwner;
        public long OldStyle;
        public Native.RECT OldRect;
        public double Aspect;
        public DispatcherTimer Watch;
        public string? Error;
    }

    private readonly Dictionary<string, nint> _screens = new();   // the emulator's main window per phone
    private readonly Dictionary<string, Mirror> _mirrors = new();

    /// <summary>The top-level window holding the phone (its own, or the view it is in) and the emulator
    /// window showing its display; (0, 0) when it has none.</summary>
    public (nint Top, nint Screen) GetWindows(string id)
    {
        nint screen = ScreenOf(id);
        if (screen == 0) return (0, 0);
        return (_mirrors.TryGetValue(id, out var m) ? m.Hwnd : screen, screen);
    }

    public bool IsFullScreen(string id) => _mirrors.TryGetValue(id, out var m) && m.Mode == MirrorMode.FullScreen;

    public bool BringToFront(string id)
    {
        var (top, _) = GetWindows(id);
        if (top == 0) return false;
        Native.BringToFront(top);
        return true;
    }

    public void SetTopmost(string id, bool on)
    {
        var (top, _) = GetWindows(id);
        if (top != 0) Native.SetWindowPos(top, on ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    /// <summary>Makes the phone's window that share of its display's work-area height, keeping its shape.</summary>
    public void ResizeWindow(string id, double fraction)
    {
        nint top = Movable(id);
        if (top == 0 || !Native.GetWindowRect(top, out var r) || r.Width <= 0 || r.Height <= 0) return;
        var wa = Native.WorkAreaOf(top);
        double aspect = (double)r.Width / r.Height;
        int h = (int)(wa.Height * fraction), w = (int)(h * aspect);
        if (w > wa.Width) { w = wa.Width; h = (int)(w / aspect); }
        // same top-left unless the new size would run off the work area
        int x = Math.Max(wa.Left, Math.Min(r.Left, wa.Right - w)), y = Math.Max(wa.Top, Math.Min(r.Top, wa.Bottom - h));
        Native.SetWindowPos(top, 0, x, y, w, h, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    public void CenterWindow(string id)
    {
        nint top = Movable(id);
        if (top == 0 || !Native.GetWindowRect(top, out var r)) return;
        var wa = Native.WorkAreaOf(top);
        Native.SetWindowPos(top, 0, wa.Left + (wa.Width - r.Width) / 2, wa.Top + (wa.Height - r.Height) / 2, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>Full screen on the display the phone's window is on, or back out of it.</summary>
    public Task<string?> ToggleFullScreenAsync(string id, string name)
    {
        if (_mirrors.TryGetValue(id, out var m) && m.Mode == MirrorMode.FullScreen)
        {
            m.Win.Close();
            return Task.FromResult<string?>(null);
        }
        var (top, _) = GetWindows(id);
        if (top == 0) return Task.FromResult<string?>(NoWindow(name));
        return StartMirrorAsync(id, name, MirrorMode.FullScreen, Native.MonitorOf(top));
    }

    /// <summary>Shows the phone full screen across monitor (physical pixels) or in a resizable window on
    /// it; null on success, else why not.</summary>
    public Task<string?> StartMirrorAsync(string id, string name, MirrorMode mode, Native.RECT monitor) =>
        Task.FromResult(StartMirror(id, name, mode, monitor));

    /// <summary>Closes every view; the phones go back to their own windows.</summary>
    public void ExitAllFullScreen()
    {
        foreach (var m in _mirrors.Values.ToList()) m.Win.Close();
    }

    // ---------------- helpers ----------------

    private static string NoWindow(string name) => name + " has no window yet — wait until it has started.";

    /// <summary>The emulator's main window, found once and then taken from the cache while it exists.</summary>
    private nint ScreenOf(string id)
    {
        if (_mirrors.TryGetValue(id, out var m)) return Native.IsWindow(m.Screen) ? m.Screen : 0;   // a child of the view now
        if (!Running.TryGetValue(id, out var rp)) { _screens.Remove(id); return 0; }
        if (_screens.TryGetValue(id, out var h) && Native.IsWindow(h)) return h;
        h = FindScreen(rp);
        if (h != 0) _screens[id] = h; else _screens.Remove(id);
        return h;
    }

    /// <summary>The window titled "Android Emulator - ID:PORT" (the port makes it unique; the side toolbar
    /// is an untitled window of its own), else a window of the emulator's process tree titled like one.</summary>
    private static nint FindScreen(RunningPhone rp)
    {
        var wins = Native.TitledWindows();
        string title = $"Android Emulator - {rp.Id}:{rp.Port}";
        foreach (var w in wins)
            if (string.Equals(w.Title, title, StringComparison.OrdinalIgnoreCase)) return w.Hwnd;
        if (rp.Proc == null) return 0;
        var tree = Native.ProcessTree((uint)rp.Proc.Id);
        foreach (var w in wins)
            if (tree.Contains(w.Pid) && w.Title.StartsWith("Android Emulator", StringComparison.OrdinalIgnoreCase)) return w.Hwnd;
        return 0;
    }

    /// <summary>The window to move or size: not while full screen, and a resizable view un-maximised first.</summary>
    private nint Movable(string id)
    {
        if (IsFullScreen(id)) return 0;
        if (_mirrors.TryGetValue(id, out var m)) m.Win.WindowState = WindowState.Normal;
        return GetWindows(id).Top;
    }

    private string? StartMirror(string id, string name, MirrorMode mode, Native.RECT monitor)
    {
        if (_mirrors.TryGetValue(id, out var old)) old.Win.Close();   // puts the phone back before it moves again
        nint screen = ScreenOf(id);
        if (screen == 0) return NoWindow(name);
        if (Native.IsIconic(screen)) Native.ShowWindow(screen, Native.SW_RESTORE);
        if (monitor.Width <= 0 || monitor.Height <= 0) monitor = Native.MonitorOf(screen);
        Native.GetWindowRect(screen, out var r);

        bool fs = mode == MirrorMode.FullScreen;
        var m = new Mirror
        {
            Mode = mode, Screen = screen, OldRect = r,
            Aspect = r.Width > 0 && r.Height > 0 ? (double)r.Width / r.Height : 9 / 19.5,
            OldStyle = Native.GetWindowLongPtr(screen, Native.GWL_STYLE).ToInt64() & 0xFFFFFFFF,
            OldOwner = Native.GetWindowLongPtr(screen, Native.GWLP_HWNDPARENT),
            Win = new Window
            {
                Title = name, Background = Brushes.Black, MinWidth = 200, MinHeight = 200,
                WindowStyle = fs ? WindowStyle.None : WindowStyle.SingleBorderWindow,
                ResizeMode = fs ? ResizeMode.NoResize : ResizeMode.CanResize,
                Topmost = fs,
            },
        };

        // The emulator's window may be of another DPI awareness than ours; Windows only lets a window adopt
        // such a child when it was created under mixed hosting.
        int hosting = Native.SetThreadDpiHostingBehavior(Native.DPI_HOSTING_BEHAVIOR_MIXED);
        try { m.Hwnd = new WindowInteropHelper(m.Win).EnsureHandle(); }
        finally { if (hosting >= 0) Native.SetThreadDpiHostingBehavior(hosting); }
        long own = Native.GetWindowLongPtr(m.Hwnd, Native.GWL_STYLE).ToInt64();
        Native.SetWindowLongPtr(m.Hwnd, Native.GWL_STYLE, new nint(own | Native.WS_CLIPCHILDREN));   // WPF mustn't paint over the phone
        Place(m, monitor);

        // SetParent wants WS_CHILD set before it adopts a top-level window
        long style = (m.OldStyle | Native.WS_CHILD) & ~(Native.WS_POPUP | Native.WS_CAPTION | Native.WS_THICKFRAME);
        Native.SetWindowLongPtr(screen, Native.GWL_STYLE, new nint(style));
        if (Native.SetParent(screen, m.Hwnd) == 0)
        {
            int err = Marshal.GetLastPInvokeError();
            Native.SetWindowLongPtr(screen, Native.GWL_STYLE, new nint(m.OldStyle));
            m.Win.Close();
            Log.Error($"{id}: SetParent into the {mode} view failed with Windows error {err}");
            return $"Windows didn't let {name}'s window move into the view (error {err}).";
        }
        _mirrors[id] = m;
        Fit(m);

        m.Win.SizeChanged += (_, _) => Fit(m);
        m.Win.PreviewKeyDown += (_, e) =>
        {
            // Alt+F: from full screen to the resizable window on the same display
            if (m.Mode != MirrorMode.FullScreen || e.Key != Key.System || e.SystemKey != Key.F || Keyboard.Modifiers != ModifierKeys.Alt) return;
            e.Handled = true;
            m.Win.Dispatcher.InvokeAsync(() =>
            {
                if (StartMirror(id, name, MirrorMode.Window, monitor) is { } why) FullScreenChanged?.Invoke(id, why);
            });
        };
        m.Watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        m.Watch.Tick += (_, _) =>
        {
            if (Native.IsWindow(m.Screen)) return;
            // the emulator closed its window; say so unless the user stopped the phone
            m.Error = Running.TryGetValue(id, out var rp) && rp.StopRequested ? null
                : $"{name}'s window closed, so the {(fs ? "full-screen" : "resizable")} view was closed too.";
            m.Win.Close();
        };
        m.Win.Closing += (_, _) => Release(id, m);   // before the view's window is destroyed, which would take the phone's with it
        m.Watch.Start();
        m.Win.Show();
        m.Win.Activate();
        Log.Info($"{id}: {mode} view at {monitor.Left},{monitor.Top} {monitor.Width}×{monitor.Height}");
        return null;
    }

    /// <summary>Full screen: exactly across the display. Window: 70% of its height with the phone's
    /// shape (frame included), centred.</summary>
    private static void Place(Mirror m, Native.RECT mon)
    {
        int x = mon.Left, y = mon.Top, w = mon.Width, h = mon.Height;
        if (m.Mode == MirrorMode.Window)
        {
            Native.GetWindowRect(m.Hwnd, out var wr);
            Native.GetClientRect(m.Hwnd, out var cr);
            int fw = wr.Width - cr.Width, fh = wr.Height - cr.Height;
            h = (int)(mon.Height * 0.7);
            w = (int)((h - fh) * m.Aspect) + fw;
            if (w > mon.Width * 0.9) { w = (int)(mon.Width * 0.9); h = (int)((w - fw) / m.Aspect) + fh; }
            x = mon.Left + (mon.Width - w) / 2;
            y = mon.Top + (mon.Height - h) / 2;
        }
        Native.SetWindowPos(m.Hwnd, 0, x, y, w, h, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
    }

    /// <summary>The phone as large as fits in the view, centred, keeping the shape it had.</summary>
    private static void Fit(Mirror m)
    {
        if (!Native.IsWindow(m.Screen) || !Native.GetClientRect(m.Hwnd, out var c) || c.Width <= 0 || c.Height <= 0) return;
        int w = c.Width, h = (int)Math.Round(w / m.Aspect);
        if (h > c.Height) { h = c.Height; w = (int)Math.Round(h * m.Aspect); }
        Native.SetWindowPos(m.Screen, 0, (c.Width - w) / 2, (c.Height - h) / 2, w, h,
            Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_FRAMECHANGED);
    }

    /// <summary>The view is closing: the phone goes back to its own top-level window where it was.</summary>
    private void Release(string id, Mirror m)
    {
        m.Watch.Stop();
        if (_mirrors.TryGetValue(id, out var cur) && cur == m) _mirrors.Remove(id);
        bool back = Native.IsWindow(m.Screen);
        if (back)
        {
            Native.SetParent(m.Screen, 0);
            Native.SetWindowLongPtr(m.Screen, Native.GWL_STYLE, new nint(m.OldStyle));
            if (m.OldOwner != 0) Native.SetWindowLongPtr(m.Screen, Native.GWLP_HWNDPARENT, m.OldOwner);
            var r = m.OldRect;
            Native.SetWindowPos(m.Screen, 0, r.Left, r.Top, r.Width, r.Height, Native.SWP_FRAMECHANGED | Native.SWP_SHOWWINDOW);
        }
        // Windows destroys owned windows with their owner: hand ours (the phone's dock) back to the phone
        foreach (Window w in Application.Current.Windows)
        {
            nint h = new WindowInteropHelper(w).Handle;
            if (h != 0 && h != m.Hwnd && Native.GetWindow(h, Native.GW_OWNER) == m.Hwnd)
                Native.SetWindowLongPtr(h, Native.GWLP_HWNDPARENT, back ? m.Screen : 0);
        }
        Log.Info($"{id}: {m.Mode} view closed" + (back ? "" : " (the emulator's window was gone)"));
        FullScreenChanged?.Invoke(id, m.Error);
    }
}
