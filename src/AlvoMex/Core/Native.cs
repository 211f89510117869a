using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AlvoMex.Core;

/// <summary>
/// The Win32 calls the app needs (64-bit entry points). No WPF here: SystemCheck uses it and is also
/// compiled into the Linux tests, where the memory and processor queries answer 0 / false.
/// </summary>
public static class Native
{
    public const int GWL_STYLE = -16, GWL_EXSTYLE = -20, GWLP_HWNDPARENT = -8;
    public const long WS_CHILD = 0x40000000, WS_POPUP = 0x80000000, WS_CAPTION = 0x00C00000,
        WS_THICKFRAME = 0x00040000, WS_CLIPCHILDREN = 0x02000000, WS_EX_TOOLWINDOW = 0x80;
    public const int SW_HIDE = 0, SW_RESTORE = 9;
    public const uint GW_HWNDPREV = 3, GW_OWNER = 4;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
        SWP_FRAMECHANGED = 0x20, SWP_SHOWWINDOW = 0x40;
    public const nint HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    public const int DPI_HOSTING_BEHAVIOR_MIXED = 1;
    private const uint MONITOR_DEFAULTTONEAREST = 2, MONITORINFOF_PRIMARY = 1, TH32CS_SNAPPROCESS = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    /// <summary>A display: its full bounds and whether it is the main one.</summary>
    public readonly record struct Display(RECT Bounds, bool Primary);

    // ---------------- windows ----------------

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    [DllImport("user32.dll")] public static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern nint GetWindow(nint hWnd, uint uCmd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] public static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>Returns the previous parent, 0 on failure (GetLastPInvokeError says why).</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetParent(nint hWndChild, nint hWndNewParent);

    /// <summary>Restores a minimised window and brings it to the foreground.</summary>
    public static void BringToFront(IntPtr hwnd)
    {
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        SetForegroundWindow(hwnd);
    }

    /// <summary>The visible top-level windows that have a title, with the process that owns each.</summary>
    public static List<(nint Hwnd, uint Pid, string Title)> TitledWindows()
    {
        var list = new List<(nint, uint, string)>();
        EnumWindows((h, _) =>
        {
            int n = IsWindowVisible(h) ? GetWindowTextLength(h) : 0;
            if (n <= 0) return true;
            var buf = new char[n + 1];
            n = GetWindowText(h, buf, buf.Length);
            GetWindowThreadProcessId(h, out uint pid);
            list.Add((h, pid, new string(buf, 0, n)));
            return true;
        }, 0);
        return list;
    }

    /// <summary>Lets windows the calling thread creates next adopt children of another DPI awareness
    /// (Windows 10 1803+). Returns the previous behaviour, -1 where it isn't supported.</summary>
    public static int SetThreadDpiHostingBehavior(int value)
    {
        try { return SetThreadDpiHosting(value); }
        catch (EntryPointNotFoundException) { return -1; }   // older Windows: nothing to allow
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")] private static extern int GetWindowTextLength(nint hWnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hWnd, [Out] char[] text, int maxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll", EntryPoint = "SetThreadDpiHostingBehavior")] private static extern int SetThreadDpiHosting(int value);

    // ---------------- displays ----------------

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public uint cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, nint rect, nint data);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] private static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO info);

    /// <summary>The displays, in the order Windows enumerates them.</summary>
    public static List<Display> Monitors()
    {
        var list = new List<Display>();
        EnumDisplayMonitors(0, 0, (hm, _, _, _) =>
        {
            if (Info(hm) is { cbSize: > 0 } mi) list.Add(new Display(mi.rcMonitor, (mi.dwFlags & MONITORINFOF_PRIMARY) != 0));
            return true;
        }, 0);
        return list;
    }

    /// <summary>The bounds of the display the window is on (or nearest to).</summary>
    public static RECT MonitorOf(nint hwnd) => Info(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST)).rcMonitor;

    /// <summary>The work area (without the taskbar) of the display the window is on.</summary>
    public static RECT WorkAreaOf(nint hwnd) => Info(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST)).rcWork;

    /// <summary>cbSize is 0 when the monitor couldn't be read.</summary>
    private static MONITORINFO Info(nint hMonitor)
    {
        var mi = new MONITORINFO { cbSize = (uint)Marshal.SizeOf<MONITORINFO>() };
        return GetMonitorInfo(hMonitor, ref mi) ? mi : default;
    }

    // ---------------- processes and the machine ----------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    /// <summary>The process and all its descendants (emulator.exe starts qemu-system-*.exe, which owns the window).</summary>
    public static HashSet<uint> ProcessTree(uint root)
    {
        var tree = new HashSet<uint> { root };
        var links = new List<(uint Pid, uint Parent)>();
        nint snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == -1) return tree;
        try
        {
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (bool ok = Process32FirstW(snap, ref e); ok; ok = Process32NextW(snap, ref e))
                links.Add((e.th32ProcessID, e.th32ParentProcessID));
        }
        finally { CloseHandle(snap); }
        for (bool grew = true; grew;)
        {
            grew = false;
            foreach (var (pid, parent) in links)
                if (tree.Contains(parent) && pid != 0 && tree.Add(pid)) grew = true;
        }
        return tree;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
    [DllImport("kernel32.dll", EntryPoint = "IsProcessorFeaturePresent")] private static extern bool ProcessorFeature(uint feature);

    /// <summary>Installed physical memory; 0 when it can't be read.</summary>
    public static long TotalRamBytes()
    {
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref m) ? (long)m.ullTotalPhys : 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return 0; }   // not Windows
    }

    /// <summary>e.g. 21 = PF_VIRT_FIRMWARE_ENABLED; false where it can't be asked.</summary>
    public static bool IsProcessorFeaturePresent(uint feature)
    {
        try { return ProcessorFeature(feature); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }   // not Windows
    }
}
