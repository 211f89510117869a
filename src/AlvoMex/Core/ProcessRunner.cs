using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoMex.Core;

/// <summary>Exit code and output of a finished command; All is stdout and stderr together, as they came.</summary>
public record ProcResult(int ExitCode, string StdOut, string All);

public static class ProcessRunner
{
    /// <summary>Runs a command without a window and reads both streams. Past the timeout the whole
    /// process tree is killed and the exit code is -1.</summary>
    public static async Task<ProcResult> RunAsync(string exe, string args, int timeoutMs = 60000)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var stdout = new StringBuilder();
        var all = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (e.Data == null) return; lock (all) { stdout.AppendLine(e.Data); all.AppendLine(e.Data); } };
        p.ErrorDataReceived += (_, e) => { if (e.Data == null) return; lock (all) all.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        using var cts = new CancellationTokenSource(timeoutMs);
        int code;
        try
        {
            await p.WaitForExitAsync(cts.Token);
            code = p.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // it may have ended with a child still holding its output open: keep its own exit code then
            bool exited = p.HasExited;
            if (!exited)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                Log.Error($"{System.IO.Path.GetFileName(exe)} {args}: no answer after {timeoutMs} ms, killed");
            }
            code = exited ? p.ExitCode : -1;
        }
        lock (all) return new ProcResult(code, stdout.ToString(), all.ToString());
    }
}
