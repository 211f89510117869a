using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

public class SystemCheckTests
{
    [Fact]
    public async Task TheCheck_RunsTheEmulatorsAccelerationTest_OnceTheEngineIsThere()
    {
        using var fresh = new TempData();
        using var t = new TempData(withSdk: true);

        var before = await SystemCheck.RunAsync(fresh.S, new EmulatorService(fresh.S));
        var after = await SystemCheck.RunAsync(t.S, new EmulatorService(t.S));

        Assert.Equal(CheckLevel.Info, before.Single(c => c.Title == "Emulator engine").Level);
        var accel = after.Single(c => c.Title == "Emulator acceleration test");
        Assert.Equal(CheckLevel.Ok, accel.Level);
        Assert.Contains("WHPX(10.0.26100) is installed and usable.", accel.Detail);
    }
}
