using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoMex.Core;

/// <summary>
/// The engine between the UI and Google's tools: starts the Android Emulator for a phone on a free
/// console port, watches it boot through adb, stops it, reports a start that died, finds phones that
/// are already running, and runs the adb actions of the phone cards. No WPF here; the window
/// members live in EmulatorService.Windows.cs.
/// </summary>
public partial class EmulatorService
{
    private const int BootPollMs = 1000;
    private const int StopWaitMs = 20000;

    private readonly AppSettings S;
    public EmulatorService(AppSettings s) => S = s;

    public string EmulatorExe => Path.Combine(S.SdkRoot, "emulator", "emulator.exe");
    public string AdbExe => Path.Combine(S.SdkRoot, "platform-tools", "adb.exe");

    /// <summary>Phones whose emulator is up, by phone id.</summary>
    public readonly ConcurrentDictionary<string, RunningPhone> Running = new();

    /// <summary>A phone started, booted, is stopping or stopped. Raised from any thread.</summary>
    public event Action<string>? StateChanged;
    /// <summary>A phone's emulator ended before it booted without being asked to: id, the emulator's output.</summary>
    public event Action<string, string>? Crashed;

    public Task<ProcResult> AccelCheckAsync() => ProcessRunner.RunAsync(EmulatorExe, "-accel-check", 60000);

    /// <summary>Starts the emulator and returns at once; StateChanged follows when it has booted.</summary>
    public Task LaunchAsync(PhoneInfo info, bool cold, bool wipe, string gpu)
    {
        if (Running.ContainsKey(info.Id)) throw new InvalidOperationException(info.DisplayName + " is already running.");
        int port = FreePort();
        var rp = new RunningPhone { Id = info.Id, Port = port, LogPath = LogPathOf(info.Id) };
        string args = $"-avd {info.Id} -port {port} -gpu {gpu}" + (cold ? " -no-snapshot-load" : "") + (wipe ? " -wipe-data" : "");
        var psi = new ProcessStartInfo(EmulatorExe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["ANDROID_SDK_ROOT"] = S.SdkRoot;
        psi.Environment["ANDROID_AVD_HOME"] = S.AvdHome;
        psi.Environment["ANDROID_USER_HOME"] = S.UserHome;
        psi.Environment["ANDROID_EMULATOR_HOME"] = S.UserHome;

        // Left behind only if this session doesn't end cleanly; AvdManager.PrepareSafeBoot consumes it.
        string flag = Path.Combine(new AvdManager(S).AvdDir(info.Id), "callarel-session.flag");
        File.WriteAllText(flag, DateTime.Now.ToString("o"));
        Directory.CreateDirectory(S.LogsDir);
        var log = new StreamWriter(new FileStream(rp.LogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        void Line(string? l)
        {
            if (l == null) return;
            rp.AddLine(l);
            lock (log) { try { log.WriteLine(l); } catch { } }   // the log is a copy; the phone runs on without it
        }
        var proc = new Process { StartInfo = psi };
        proc.OutputDataReceived += (_, e) => Line(e.Data);
        proc.ErrorDataReceived += (_, e) => Line(e.Data);

        try { proc.Start(); }
        catch
        {
            log.Dispose(); proc.Dispose();
            try { File.Delete(flag); } catch { }
            throw;
        }
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        rp.Proc = proc;
        Running[info.Id] = rp;
        Log.Info($"Launched {info.Id}: emulator {args}");
        StateChanged?.Invoke(info.Id);
        _ = WatchAsync(rp, log, flag);
        return Task.CompletedTask;
    }

    private async Task WatchAsync(RunningPhone rp, StreamWriter log, string flag)
    {
        var exited = rp.Proc.WaitForExitAsync();
        while (true)
        {
            await Task.WhenAny(exited, Task.Delay(BootPollMs));
            if (exited.IsCompleted || rp.StopRequested) break;
            if (await BootCompletedAsync(rp.Serial))
            {
                rp.Booted = true;
                Log.Info(rp.Id + " booted");
                StateChanged?.Invoke(rp.Id);
                break;
            }
        }
        await exited;

        int code = rp.Proc.ExitCode;
        Running.TryRemove(new KeyValuePair<string, RunningPhone>(rp.Id, rp));
        rp.Proc.Dispose();
        lock (log) log.Dispose();
        if (code == 0) { try { File.Delete(flag); } catch { } }
        Log.Info($"{rp.Id}: emulator exited with code {code}");
        if (!rp.Booted && !rp.StopRequested) Crashed?.Invoke(rp.Id, rp.Tail(300));
        else StateChanged?.Invoke(rp.Id);
    }

    /// <summary>Asks the emulator to quit, and kills it if it doesn't in time.</summary>
    public async Task StopAsync(string id)
    {
        if (!Running.TryGetValue(id, out var rp)) return;
        rp.StopRequested = true;
        StateChanged?.Invoke(id);
        var r = await Adb($"-s {rp.Serial} emu kill", 15000);
        if (r.ExitCode != 0) Log.Info($"{id}: emu kill said {r.All.Trim()}");
        if (rp.Proc != null)
        {
            using var cts = new CancellationTokenSource(StopWaitMs);
            try { await rp.Proc.WaitForExitAsync(cts.Token); }
            catch (InvalidOperationException) { }   // it exited already and WatchAsync released it
            catch (OperationCanceledException)
            {
                Log.Info(id + " didn't quit in time — killing the emulator");
                try { rp.Proc.Kill(entireProcessTree: true); } catch { }
                try { await rp.Proc.WaitForExitAsync(); } catch (InvalidOperationException) { }
            }
        }
        Running.TryRemove(new KeyValuePair<string, RunningPhone>(id, rp));
    }

    /// <summary>Registers the emulators adb lists whose AVD is one of ids (started before this app was),
    /// and drops such entries once adb no longer lists them.</summary>
    public async Task DetectRunningAsync(IEnumerable<string> ids)
    {
        if (!File.Exists(AdbExe)) return;
        var want = new HashSet<string>(ids);
        var r = await Adb("devices", 15000);
        var listed = new HashSet<int>();
        foreach (Match m in Regex.Matches(r.StdOut, @"^emulator-(\d+)\s+\w+", RegexOptions.Multiline))
        {
            int port = int.Parse(m.Groups[1].Value);
            listed.Add(port);
            var known = Running.Values.FirstOrDefault(x => x.Port == port);
            if (known != null)
            {
                if (known.Proc == null && !known.Booted) known.Booted = await BootCompletedAsync(known.Serial);
                continue;
            }
            var name = await Adb($"-s emulator-{port} emu avd name", 10000);
            string id = name.StdOut.Split('\n')[0].Trim();
            if (name.ExitCode != 0 || !want.Contains(id)) continue;
            var rp = new RunningPhone { Id = id, Port = port, LogPath = LogPathOf(id) };
            rp.Booted = await BootCompletedAsync(rp.Serial);
            rp.LoadLogTail();
            if (Running.TryAdd(id, rp)) Log.Info($"Found {id} already running on {rp.Serial}");
        }
        foreach (var gone in Running.Values.Where(x => x.Proc == null && !listed.Contains(x.Port)).ToList())
            Running.TryRemove(new KeyValuePair<string, RunningPhone>(gone.Id, gone));
    }

    /// <summary>Frees adb's port 5037 when no phone needs the adb server.</summary>
    public async Task KillAdbIfIdleAsync()
    {
        if (Running.IsEmpty && File.Exists(AdbExe)) await Adb("kill-server", 5000);
    }

    public Task OpenAddAccountAsync(string id) =>
        StartActivityAsync(id, "-a android.settings.ADD_ACCOUNT_SETTINGS");

    public Task OpenPlayStoreAsync(string id) =>
        StartActivityAsync(id, "-n com.android.vending/com.google.android.finsky.activities.MainActivity");

    private async Task StartActivityAsync(string id, string intent)
    {
        var r = await Adb($"-s {SerialOf(id)} shell am start {intent}", 20000);
        // am reports an intent it can't start on its output and still exits 0
        if (r.ExitCode != 0 || r.All.Contains("Error")) throw new InvalidOperationException(Reason(r));
    }

    /// <summary>Null when the app installed, else the reason adb gave.</summary>
    public async Task<string?> InstallApkAsync(string id, string apkPath)
    {
        var r = await Adb($"-s {SerialOf(id)} install -r \"{apkPath}\"", 10 * 60000);
        if (r.ExitCode == 0 && r.All.Contains("Success")) return null;
        var m = Regex.Match(r.All, @"Failure \[([^\]]+)\]");
        return m.Success ? m.Groups[1].Value : Reason(r);
    }

    /// <summary>Saves the phone's screen as a PNG in Pictures\CALLAREL DroidForge and returns its path.</summary>
    public async Task<string> ScreenshotAsync(string id, string name)
    {
        string serial = SerialOf(id);
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "CALLAREL DroidForge");
        Directory.CreateDirectory(dir);
        var bad = Path.GetInvalidFileNameChars();
        string file = Path.Combine(dir, $"{new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray())} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");

        var psi = new ProcessStartInfo(AdbExe, $"-s {serial} exec-out screencap -p")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(60000);
        try
        {
            using (var fs = File.Create(file)) await p.StandardOutput.BaseStream.CopyToAsync(fs, cts.Token);
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException) { try { p.Kill(entireProcessTree: true); } catch { } }

        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        var head = new byte[png.Length];
        using (var fs = File.OpenRead(file)) fs.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        if (head.SequenceEqual(png)) return file;
        File.Delete(file);
        string why = (await err).Trim();
        throw new InvalidOperationException("The phone didn't send a screenshot." + (why.Length > 0 ? " " + why : ""));
    }

    // ---------------- helpers ----------------

    private Task<ProcResult> Adb(string args, int timeoutMs) => ProcessRunner.RunAsync(AdbExe, args, timeoutMs);

    private async Task<bool> BootCompletedAsync(string serial)
    {
        try { return (await Adb($"-s {serial} shell getprop sys.boot_completed", 10000)).StdOut.Trim() == "1"; }
        catch (Exception ex) { Log.Error("Boot check " + serial, ex); return false; }   // asked again next poll
    }

    private string SerialOf(string id) =>
        Running.TryGetValue(id, out var rp) ? rp.Serial : throw new InvalidOperationException("The phone isn't running.");

    private string LogPathOf(string id) => Path.Combine(S.LogsDir, "emulator-" + id + ".log");

    private static string Reason(ProcResult r) =>
        r.All.Trim() is { Length: > 0 } s ? s : "adb exited with code " + r.ExitCode;

    /// <summary>The first console port (5554, 5556, …) that neither a phone of ours nor anything else holds.</summary>
    private int FreePort()
    {
        for (int port = 5554; port <= 5682; port += 2)
            if (Running.Values.All(r => r.Port != port) && PortFree(port) && PortFree(port + 1)) return port;
        throw new InvalidOperationException("All emulator ports are taken — stop a phone and try again.");
    }

    private static bool PortFree(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }
}
