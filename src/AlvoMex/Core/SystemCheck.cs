/*
 * Collects a list of readiness checks for running the emulator, each with a CheckLevel, and can
 * turn on Windows Hypervisor Platform through DISM. RunAsync adds its items in a fixed order:
 * Windows, processor, memory, CPU virtualization, hypervisor platform, disk space, then the
 * emulator's own acceleration test. Virtualization state comes from a PowerShell CIM query that
 * prints "firmware|hypervisor", which is parsed into nullable booleans where null means unknown.
 * EnableWhpxAsync is separate from the checks and returns DISM's exit code, or -2 when the
 * elevation prompt is declined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace AlvoMex.Core;

/// <summary>
/// Info marks an item that is neither pass nor fail, used here only when the emulator is not yet
/// downloaded.
/// </summary>
public enum CheckLevel { Ok, Warn, Fail, Info }

public static class SystemCheck
{
    /// <summary>Windows Hypervisor Platform is present.</summary>
    public static bool WhpxEnabled =>
        File.Exists(System.IO.Path.Combine(Environment.SystemDirectory, "WinHvPlatform.dll"));

    public static async Task<List<CheckItem>> RunAsync(AppSettings s, EmulatorService emu)
    {
        var list = new List<CheckItem>();

        int build = Environment.OSVersion.Version.Build;
        bool x64 = Environment.Is64BitOperatingSystem;
        // Ok needs both a 64-bit OS and build 17134 or later; failing either gives Fail.
        list.Add(new CheckItem("Windows",
            $"{RuntimeInformation.OSDescription} ({(x64 ? "64-bit" : "32-bit")})",
            x64 && build >= 17134 ? CheckLevel.Ok : CheckLevel.Fail));

        string cpu = "Unknown processor";
        try
        {
            // Any registry error or a missing key (k is null) leaves the default processor name.
            using var k = Microsoft.Win32.Registry
                .LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            cpu = (k?.GetValue("ProcessorNameString") as string)?.Trim() ?? cpu;
        }
        catch { }
        int threads = Environment.ProcessorCount;
        // Counts logical processors; fewer than 4 is only a warning, never a failure.
        list.Add(new CheckItem("Processor",
            $"{cpu} · {threads} threads",
            threads >= 4 ? CheckLevel.Ok : CheckLevel.Warn));

        // Divides by 1024 three times to get GB, so 17179869184 bytes gives 16 (Ok) and 6 GB falls
        // in the Warn band.
        double gb = Native.TotalRamBytes() / 1024d / 1024 / 1024;
        list.Add(new CheckItem("Memory",
            gb >= 8 ? $"{gb:0.#} GB installed — plenty for virtual phones"
            : gb >= 4 ? $"{gb:0.#} GB installed — one phone at a time, keep RAM at 2–3 GB"
            : $"{gb:0.#} GB installed — below the 4 GB minimum",
            gb >= 8 ? CheckLevel.Ok : gb >= 4 ? CheckLevel.Warn : CheckLevel.Fail));

        // A running hypervisor wins first, then firmware true or the processor feature flag; Fail
        // needs firmware explicitly false, and both unknown gives Warn.
        var (fw, hyp) = await QueryVirtualizationAsync();
        if (hyp == true)
            list.Add(new CheckItem("CPU virtualization",
                "Active — a Windows hypervisor is running, so VT-x / AMD-V is on.", CheckLevel.Ok));
        else if (fw == true || Native.IsProcessorFeaturePresent(21u))
            list.Add(new CheckItem("CPU virtualization",
                "Turned on in BIOS/UEFI (Intel VT-x / AMD-V).", CheckLevel.Ok));
        else if (fw == false)
            list.Add(new CheckItem("CPU virtualization",
                "OFF in BIOS/UEFI. Reboot into your BIOS and enable Intel VT-x (Intel Virtualization Technology) or AMD-V / SVM Mode.",
                CheckLevel.Fail));
        else
            list.Add(new CheckItem("CPU virtualization",
                "Couldn't be read. If phones won't start, enable VT-x / AMD-V (SVM) in BIOS.",
                CheckLevel.Warn));

        list.Add(WhpxEnabled
            ? new CheckItem("Windows Hypervisor Platform", "Enabled — the emulator can use hardware acceleration.", CheckLevel.Ok)
            : new CheckItem("Windows Hypervisor Platform", "Not enabled. Click “Enable Hypervisor Platform” above (needs a restart).",
                CheckLevel.Fail));

        try
        {
            // If the data folder has no root or the drive can't be read, the exception is
            // swallowed and no disk item is added.
            var drive = new DriveInfo(Path.GetPathRoot(s.DataRoot)!);
            double freeGb = drive.AvailableFreeSpace / 1024d / 1024 / 1024;
            list.Add(new CheckItem("Free disk space",
                $"{freeGb:0.#} GB free on {drive.Name.TrimEnd('\\')} (data folder: {s.DataRoot}). Each phone needs ~6–15 GB.",
                freeGb >= 20 ? CheckLevel.Ok : freeGb >= 10 ? CheckLevel.Warn : CheckLevel.Fail));
        }
        catch { }

        if (File.Exists(emu.EmulatorExe))
        {
            ProcResult r = await emu.AccelCheckAsync();
            // Drops trimmed lines of one character or less and the lines "accel" and "0", joining
            // the rest with spaces; the level still depends only on the exit code.
            string found = string.Join(" ",
                r.All.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 1 && l != "accel" && l != "0"));
            list.Add(new CheckItem("Emulator acceleration test",
                string.IsNullOrWhiteSpace(found)
                    ? (r.ExitCode == 0 ? "Hardware acceleration is usable." : "Acceleration check failed.")
                    : found,
                r.ExitCode == 0 ? CheckLevel.Ok : CheckLevel.Fail));
        }
        else
        {
            list.Add(new CheckItem("Emulator engine", "Not downloaded yet — it installs automatically when you forge your first phone.",
                CheckLevel.Info));
        }

        return list;
    }

    /// <summary>
    /// Returns (null, null) when anything throws or no output line contains '|'.
    /// </summary>
    private static async Task<(bool? Firmware, bool? Hypervisor)> QueryVirtualizationAsync()
    {
        try
        {
            var script =
                "$p = Get-CimInstance Win32_Processor | Select-Object -First 1; " +
                "$c = Get-CimInstance Win32_ComputerSystem; " +
                "Write-Output \"$($p.VirtualizationFirmwareEnabled)|$($c.HypervisorPresent)\"";
            // -EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting the script's
            // embedded double quotes and dollar signs.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            var r = await ProcessRunner.RunAsync("powershell.exe",
                $"-NoProfile -NonInteractive -EncodedCommand {encoded}", timeoutMs: 20000);
            // Uses the last line with '|', so "True|False" gives (true, false); parts[1] always
            // exists because the line contains '|'.
            var line = r.StdOut.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Contains('|'));
            if (line is null) return (null, null);
            string[] parts = line.Split('|');
            return (ParseBoolOrNull(parts[0]), ParseBoolOrNull(parts[1]));
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Enables Windows' Hypervisor Platform by launching DISM elevated; the user sees and
    /// approves the UAC prompt. Returns DISM's exit code, or -2 if they cancelled.
    /// </summary>
    public static async Task<int> EnableWhpxAsync()
    {
        try
        {
            // Verb "runas" only raises the elevation prompt when UseShellExecute is true;
            // /norestart leaves rebooting to the user.
            var psi = new ProcessStartInfo("dism.exe",
                    "/online /enable-feature /featurename:HypervisorPlatform /all /norestart")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal };
            using var p = Process.Start(psi)!;
            // Waits with no timeout; Win32 errors other than 1223 propagate to the caller.
            await p.WaitForExitAsync();
            Log.Info($"DISM HypervisorPlatform exit code {p.ExitCode}");
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { return -2; } // ERROR_CANCELLED — the user dismissed the UAC prompt
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace; empty or any other text yields null.
    /// </summary>
    internal static bool? ParseBoolOrNull(string v) =>
        bool.TryParse(v, out bool b) ? b : (bool?)null;
}
