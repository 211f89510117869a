using System.Collections.Concurrent;
using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

/// <summary>The engine against the emulator, adb and mksdcard stand-ins of stubs/sdk.</summary>
public class EmulatorServiceTests
{
    static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done(), "timed out waiting until " + what);
    }

    static PhoneInfo MakePhone(TempData t, string name = "Test Phone") =>
        new AvdManager(t.S).Create(name, DeviceProfiles.Find("pixel_8"), "35", 2048, 2, 8, "auto", t.Mksdcard);

    [Fact]
    public async Task APhone_Launches_Boots_InstallsApks_TakesAScreenshot_OpensPlay_AndStops()
    {
        using var t = new TempData(withSdk: true);
        var phone = MakePhone(t);
        var emu = new EmulatorService(t.S);
        var states = new ConcurrentQueue<string>();
        emu.StateChanged += states.Enqueue;
        string? crash = null;
        emu.Crashed += (_, output) => crash = output;
        var avdDir = new AvdManager(t.S).AvdDir(phone.Id);
        var flag = Path.Combine(avdDir, "callarel-session.flag");

        Assert.Equal(0, (await emu.AccelCheckAsync()).ExitCode);
        await emu.LaunchAsync(phone, cold: false, wipe: false, gpu: "auto");
        Assert.True(emu.Running.TryGetValue(phone.Id, out var rp));
        Assert.True(File.Exists(flag));
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() => emu.OpenPlayStoreAsync(phone.Id));
        Assert.Matches("not found|Can't find service", early.Message);   // adb's own words, not booted yet
        await Until(() => rp.Booted, "booted");
        Assert.Equal(2, states.Count(id => id == phone.Id));             // started, booted
        Assert.Contains("Boot completed", rp.Tail());
        Assert.True(File.Exists(Path.Combine(avdDir, "userdata-qemu.img")));

        Assert.Null(await emu.InstallApkAsync(phone.Id, t.File("app.apk", File.ReadAllBytes(ZipOf("AndroidManifest.xml")))));
        Assert.StartsWith("INSTALL_PARSE_FAILED_NOT_APK", await emu.InstallApkAsync(phone.Id, t.File("notes.apk", "hello"u8.ToArray())));
        var png = await emu.ScreenshotAsync(phone.Id, "Test Phone");
        try { Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]); }
        finally { File.Delete(png); }
        await emu.OpenPlayStoreAsync(phone.Id);
        await emu.OpenAddAccountAsync(phone.Id);

        await emu.StopAsync(phone.Id);
        Assert.False(emu.Running.ContainsKey(phone.Id));
        await Until(() => !File.Exists(flag), "the clean exit removed the session flag");
        Assert.Throws<InvalidOperationException>(() => rp.Proc.Id);    // the exited emulator's process was released
        Assert.Null(crash);
        Assert.Contains("Saving state on exit", File.ReadAllText(rp.LogPath));
        await Assert.ThrowsAsync<InvalidOperationException>(() => emu.OpenPlayStoreAsync(phone.Id));
    }

    [Fact]
    public async Task ALaunchThatDiesBeforeBooting_RaisesCrashedWithThePanicLine_AndLeavesTheSessionFlag()
    {
        using var t = new TempData(withSdk: true);
        var phone = MakePhone(t);
        File.Delete(Path.Combine(t.S.AvdHome, phone.Id + ".ini"));   // the emulator no longer knows the AVD
        var emu = new EmulatorService(t.S);
        var crashed = new TaskCompletionSource<(string Id, string Output)>();
        emu.Crashed += (id, output) => crashed.TrySetResult((id, output));

        await emu.LaunchAsync(phone, cold: true, wipe: false, gpu: "swiftshader_indirect");
        var (id, output) = await crashed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(phone.Id, id);
        Assert.Contains($"PANIC: Unknown AVD name [{phone.Id}]", output);
        Assert.False(emu.Running.ContainsKey(phone.Id));
        var avds = new AvdManager(t.S);
        Assert.True(File.Exists(Path.Combine(avds.AvdDir(phone.Id), "callarel-session.flag")));
        avds.PrepareSafeBoot(phone);
        Assert.False(File.Exists(Path.Combine(avds.AvdDir(phone.Id), "callarel-session.flag")));
    }

    [Fact]
    public async Task AnotherService_DetectsAPhoneAlreadyRunning_AndForgetsItOnceItIsGone()
    {
        using var t = new TempData(withSdk: true);
        var phone = MakePhone(t);
        var first = new EmulatorService(t.S);
        await first.LaunchAsync(phone, cold: false, wipe: false, gpu: "auto");
        var rp = first.Running[phone.Id];
        await Until(() => rp.Booted, "booted");

        var other = new EmulatorService(t.S);
        var second = new EmulatorService(t.S);
        await other.DetectRunningAsync(new[] { "Some_Other_Phone" });
        await second.DetectRunningAsync(new[] { phone.Id, "Some_Other_Phone" });

        Assert.True(other.Running.IsEmpty);
        var found = Assert.Single(second.Running.Values);
        Assert.Equal((phone.Id, rp.Port, true), (found.Id, found.Port, found.Booted));
        Assert.Null(found.Proc);

        await first.StopAsync(phone.Id);
        await second.DetectRunningAsync(new[] { phone.Id });
        Assert.True(second.Running.IsEmpty);
    }

    [Fact]
    public async Task AFactoryResetLaunch_WipesTheDataDisk()
    {
        using var t = new TempData(withSdk: true);
        var phone = MakePhone(t);
        var disk = Path.Combine(new AvdManager(t.S).AvdDir(phone.Id), "userdata-qemu.img");
        File.WriteAllText(disk, "apps and accounts");
        var emu = new EmulatorService(t.S);

        await emu.LaunchAsync(phone, cold: true, wipe: true, gpu: "auto");
        await Until(() => emu.Running[phone.Id].Booted, "booted");

        Assert.Equal(8L * 1024 * 1024 * 1024, new FileInfo(disk).Length);   // made anew at the phone's storage size
        await emu.StopAsync(phone.Id);
    }

    static string ZipOf(string entry)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        using (var z = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create)) z.CreateEntry(entry);
        return path;
    }
}
