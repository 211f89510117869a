using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

/// <summary>The small rules the jobs rest on.</summary>
public class CoreRulesTests
{
    [Fact]
    public void FmtBytes_ShowsWholeUnitsUnderAGigabyte_AndOneDecimalFromThere()
    {
        Assert.Equal("0 MB", Fmt.Bytes(0));
        Assert.Equal("500 KB", Fmt.Bytes(500 * 1024));
        Assert.Equal("768 MB", Fmt.Bytes(768L * 1024 * 1024));
        Assert.Equal("1.5 GB", Fmt.Bytes(1536L * 1024 * 1024));
        Assert.Equal("2.0 TB", Fmt.Bytes(2L * 1024 * 1024 * 1024 * 1024));
    }

    [Fact]
    public void DeviceProfilesFind_FallsBackToPixel8() =>
        Assert.Equal(("pixel_9", "pixel_8"), (DeviceProfiles.Find("pixel_9").Id, DeviceProfiles.Find("gone_phone").Id));

    [Theory]
    [InlineData("Pixel 8 Pro", "Pixel_8_Pro")]
    [InlineData("  --My  phone!!  ", "My_phone")]
    [InlineData("✨", "Phone")]
    [InlineData("9 Lives", "P_9_Lives")]
    [InlineData("A very long phone name that goes on and on", "A_very_long_phone_name_that_goes_on_and_")]
    public void MakeId_GivesTheEmulatorASafeAvdName(string name, string id) => Assert.Equal(id, AvdManager.MakeId(name));

    [Fact]
    public void RunningPhone_KeepsTheLast300Lines_AndSkipsBlankOnes()
    {
        var rp = new RunningPhone();
        for (int i = 1; i <= 310; i++) rp.AddLine("line " + i);
        rp.AddLine("   ");

        Assert.Equal(300, rp.Output.Count);
        Assert.Equal("line 11", rp.Output.Peek());
        Assert.Equal("line 309\nline 310", rp.Tail(2));
    }

    [Fact]
    public async Task ProcessRunner_KeepsStdoutApartFromAll_AndKillsACommandPastItsTimeout()
    {
        var r = await ProcessRunner.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"");
        Assert.Equal((3, "out"), (r.ExitCode, r.StdOut.Trim()));
        Assert.Contains("err", r.All);
        Assert.Contains("out", r.All);

        var watch = System.Diagnostics.Stopwatch.StartNew();
        var slow = await ProcessRunner.RunAsync("sleep", "30", timeoutMs: 300);
        Assert.Equal(-1, slow.ExitCode);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }
}
