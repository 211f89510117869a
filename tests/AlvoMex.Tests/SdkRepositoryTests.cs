using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

public class SdkRepositoryTests
{
    static string Archive(string url, string os = null, string arch = null, long size = 100, string sha = "ABCDEF") =>
        $"<archive><complete><size>{size}</size><checksum type=\"sha1\">{sha}</checksum><url>{url}</url></complete>" +
        (os != null ? $"<host-os>{os}</host-os>" : "") + (arch != null ? $"<host-arch>{arch}</host-arch>" : "") + "</archive>";

    static string Package(string path, string rev, string channel, string license, params string[] archives)
    {
        var v = rev.Split('.');
        return $"<remotePackage path=\"{path}\"><revision><major>{v[0]}</major><minor>{v[1]}</minor><micro>{v[2]}</micro></revision>" +
               $"<display-name>{path}</display-name><uses-license ref=\"{license}\"/><channelRef ref=\"{channel}\"/>" +
               $"<archives>{string.Concat(archives)}</archives></remotePackage>";
    }

    static string Doc(string root, string body) =>
        $"<?xml version=\"1.0\"?><sdk:{root} xmlns:sdk=\"http://schemas.android.com/sdk/android/repo/{root}2/03\">{body}</sdk:{root}>";

    static string Img(string api, string rev, string channel = "channel-0", string abi = "x86_64", string license = "android-sdk-license") =>
        Package($"system-images;android-{api};google_apis_playstore;{abi}", rev, channel, license, Archive($"x86_64-{api}_r{rev}.zip", "windows"));

    [Fact]
    public void Parse_TakesStableWindowsArchives_NewestRevisions_Api28Up_AndLicencesById()
    {
        string repo = Doc("sdk-repository",
            "<license id=\"android-sdk-license\" type=\"text\">  Terms of the SDK  </license>" +
            Package("emulator", "34.2.16", "channel-0", "android-sdk-license", Archive("emulator-windows_x64-1.zip", "windows", "x64")) +
            Package("emulator", "35.1.20", "channel-0", "android-sdk-license",
                Archive("emulator-linux_x64-2.zip", "linux", "x64"), Archive("emulator-windows_aarch64-2.zip", "windows", "aarch64"),
                Archive("emulator-windows_x64-2.zip", "windows", "x64", 4096, "0A1B2C")) +
            Package("emulator", "36.0.0", "channel-3", "android-sdk-license", Archive("emulator-windows_x64-3.zip", "windows", "x64")) +
            Package("platform-tools", "35.0.2", "channel-0", "android-sdk-license", Archive("https://mirror.example/platform-tools.zip")));
        string play = Doc("sdk-sys-img",
            "<license id=\"android-sdk-arm-dbt-license\">Arm terms</license>" +
            Img("27", "1.0.0") + Img("28", "2.0.0") + Img("34", "12.0.0") + Img("34", "14.0.0") + Img("34.1", "1.0.0") +
            Img("35", "9.0.0", channel: "channel-2") + Img("35", "3.0.0", abi: "arm64-v8a") + Img("36", "2.0.0", license: "android-sdk-arm-dbt-license"));

        var cat = SdkRepository.Parse(repo, play);

        Assert.Equal("35.1.20", cat.Emulator.Revision);
        Assert.Equal(SdkRepository.RepoBase + "emulator-windows_x64-2.zip", cat.Emulator.Archive.Url);
        Assert.Equal((4096L, "0a1b2c", "emulator-windows_x64-2.zip"), (cat.Emulator.Archive.Size, cat.Emulator.Archive.Sha1, cat.Emulator.Archive.FileName));
        Assert.Equal("https://mirror.example/platform-tools.zip", cat.PlatformTools.Archive.Url);   // no host-os: any OS

        Assert.Equal(new[] { "36", "34.1", "34", "28" }, cat.Images.Select(i => i.Api));
        var i34 = cat.Images.Single(i => i.Api == "34");
        Assert.Equal(("14.0.0", true, SdkRepository.PlayBase + "x86_64-34_r14.0.0.zip"), (i34.Revision, i34.Recommended, i34.Archive.Url));
        Assert.Equal("android-sdk-arm-dbt-license", cat.Images[0].LicenseId);
        Assert.Equal("Terms of the SDK", cat.Licenses["android-sdk-license"]);
        Assert.Equal("Arm terms", cat.Licenses[cat.Images[0].LicenseId]);
    }

    [Theory]
    [InlineData("28", "Android 9 Pie")]
    [InlineData("34.1", "Android 14 QPR1")]
    [InlineData("35.0", "Android 15")]
    [InlineData("40", "Android 20")]
    [InlineData("27", "Android (API 27)")]
    public void AndroidName_NamesReleasesAndQuarterlyUpdates(string api, string name) =>
        Assert.Equal(name, SdkRepository.AndroidName(api));
}
