using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

public class SdkInstallerTests
{
    /// <summary>Google's repository for one test: serves files on a loopback port, honours "Range: bytes=N-".</summary>
    sealed class Repo : IDisposable
    {
        readonly HttpListener _http = new();
        readonly Dictionary<string, byte[]> _files = new();
        public readonly List<string?> Ranges = new();
        public readonly string Base;

        public Repo()
        {
            int port;
            using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
            Base = $"http://localhost:{port}/";
            _http.Prefixes.Add(Base);
            _http.Start();
            _ = Task.Run(Serve);
        }

        public SdkArchive Add(string name, byte[] bytes, string? sha1 = null)
        {
            _files[name] = bytes;
            return new SdkArchive { Url = Base + name, Size = bytes.Length, Sha1 = sha1 ?? Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant() };
        }

        async Task Serve()
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = await _http.GetContextAsync(); } catch { return; }
                var range = c.Request.Headers["Range"];
                lock (Ranges) Ranges.Add(range);
                var body = _files[c.Request.Url!.AbsolutePath.TrimStart('/')];
                int from = range is { } r && r.StartsWith("bytes=") ? int.Parse(r[6..].TrimEnd('-')) : 0;
                if (from > 0)
                {
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
                }
                c.Response.ContentLength64 = body.Length - from;
                await c.Response.OutputStream.WriteAsync(body.AsMemory(from));
                c.Response.Close();
            }
        }

        public void Dispose() => _http.Close();
    }

    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(z.CreateEntry(name, CompressionLevel.NoCompression).Open())) w.Write(text);
        return ms.ToArray();
    }

    static SdkPackage Pkg(SdkArchive a) => new() { Archive = a };

    [Fact]
    public async Task Installs_Emulator_PlatformTools_AndAnImage_WhereTheAppLooksForThem()
    {
        using var t = new TempData();
        using var repo = new Repo();
        var sdk = new SdkInstaller(t.S, new HttpClient());
        var emu = repo.Add("emulator-windows_x64.zip", Zip(("emulator/emulator.exe", "exe"), ("emulator/source.properties", "Pkg.Revision=35.1.20\n")));
        var pt = repo.Add("platform-tools-windows.zip", Zip(("platform-tools/adb.exe", "adb")));
        var img = new SystemImage { Api = "34", AndroidName = "Android 14",
            Archive = repo.Add("x86_64-34_r14.zip", Zip(("x86_64/system.img", "img"), ("x86_64/source.properties", "Pkg.Revision=14\n"))) };
        var stages = new List<string>();
        var progress = new Collect(stages);

        await sdk.InstallEmulatorAsync(Pkg(emu), progress, default);
        await sdk.InstallPlatformToolsAsync(Pkg(pt), progress, default);
        await sdk.InstallImageAsync(img, progress, default);

        Assert.True(sdk.EmulatorInstalled);
        Assert.Equal("35.1.20", sdk.InstalledEmulatorVersion());
        Assert.True(sdk.PlatformToolsInstalled);
        Assert.True(sdk.ImageInstalled("34"));
        Assert.Equal(new[] { "34" }, sdk.InstalledImageApis());
        Assert.Empty(Directory.GetFiles(t.S.DownloadsDir));                 // the zips are gone once unpacked
        Assert.Empty(Directory.GetDirectories(Path.Combine(t.S.SdkRoot, ".staging")));
        Assert.Contains("Checking the download", stages);
    }

    [Fact]
    public async Task ResumesAPartialDownload_WithARangeRequest()
    {
        using var t = new TempData();
        using var repo = new Repo();
        var bytes = Zip(("platform-tools/adb.exe", new string('a', 50_000)));
        var pt = repo.Add("platform-tools-windows.zip", bytes);
        File.WriteAllBytes(Path.Combine(t.S.DownloadsDir, pt.FileName + ".part"), bytes[..1000]);
        var sdk = new SdkInstaller(t.S, new HttpClient());

        await sdk.InstallPlatformToolsAsync(Pkg(pt), null, default);

        Assert.Equal(new[] { "bytes=1000-" }, repo.Ranges);
        Assert.Equal(new string('a', 50_000), File.ReadAllText(sdk.AdbExe));
    }

    [Fact]
    public async Task RefusesADownloadWhoseSha1IsWrong()
    {
        using var t = new TempData();
        using var repo = new Repo();
        var emu = repo.Add("emulator-windows_x64.zip", Zip(("emulator/emulator.exe", "exe")), sha1: new string('0', 40));
        var sdk = new SdkInstaller(t.S, new HttpClient());

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => sdk.InstallEmulatorAsync(Pkg(emu), null, default));

        Assert.Contains("corrupted", ex.Message);
        Assert.False(sdk.EmulatorInstalled);
        Assert.Empty(Directory.GetFiles(t.S.DownloadsDir));
    }

    sealed class Collect(List<string> stages) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress p) { lock (stages) stages.Add(p.Stage); }
    }
}
