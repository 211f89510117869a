using AlvoMex.Core;
using Xunit;

namespace AlvoMex.Tests;

public class AvdManagerTests
{
    static Dictionary<string, string> Config(AvdManager avds, PhoneInfo p) =>
        File.ReadAllLines(Path.Combine(avds.AvdDir(p.Id), "config.ini"))
            .Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);

    [Fact]
    public void Create_MakesUniqueIds_ConfigFromTheProfile_AndAnSdCardWhenMksdcardIsThere()
    {
        using var t = new TempData(withSdk: true);
        var avds = new AvdManager(t.S);
        var prof = DeviceProfiles.Find("pixel_9");

        var a = avds.Create("My Phone!", prof, "35", 4096, 4, 16, "host", t.Mksdcard);
        var b = avds.Create("My Phone!", prof, "35", 4096, 4, 16, "host", t.Mksdcard);
        var c = avds.Create("Tablet", DeviceProfiles.Find("tablet_10"), "34", 3072, 2, 8, "auto", Path.Combine(t.S.DataRoot, "no-mksdcard.exe"));

        Assert.Equal(("My_Phone", "My_Phone_2"), (a.Id, b.Id));
        var cfg = Config(avds, a);
        Assert.Equal(("1080", "2424", "420"), (cfg["hw.lcd.width"], cfg["hw.lcd.height"], cfg["hw.lcd.density"]));
        Assert.Equal(("4096", "4", "16G", "host"), (cfg["hw.ramSize"], cfg["hw.cpu.ncore"], cfg["disk.dataPartition.size"], cfg["hw.gpu.mode"]));
        Assert.Equal(("pixel_9", "Google", "My Phone!"), (cfg["hw.device.name"], cfg["hw.device.manufacturer"], cfg["avd.ini.displayname"]));
        Assert.Equal(@"system-images\android-35\google_apis_playstore\x86_64\", cfg["image.sysdir.1"]);
        Assert.Equal("yes", cfg["hw.sdCard"]);
        Assert.Equal(512L * 1024 * 1024, new FileInfo(Path.Combine(avds.AvdDir(a.Id), "sdcard.img")).Length);

        var tab = Config(avds, c);   // no mksdcard: no sd card; a profile without a hardware name uses its id
        Assert.Equal(("no", "tablet_10", "CALLAREL", "landscape"), (tab["hw.sdCard"], tab["hw.device.name"], tab["hw.device.manufacturer"], tab["hw.initialOrientation"]));
    }

    [Fact]
    public void List_ReadsPhonesBack_HealsTheIni_AndSkipsFoldersWithoutGoodMetadata()
    {
        using var t = new TempData();
        var avds = new AvdManager(t.S);
        var made = avds.Create("Pixel 8", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");
        var ini = Path.Combine(t.S.AvdHome, made.Id + ".ini");
        File.Delete(ini);
        Directory.CreateDirectory(Path.Combine(t.S.AvdHome, "Stray.avd"));
        Directory.CreateDirectory(Path.Combine(t.S.AvdHome, "Broken.avd"));
        File.WriteAllText(Path.Combine(t.S.AvdHome, "Broken.avd", "callarel-phone.json"), "{ not json");

        var p = Assert.Single(avds.List());

        Assert.Equal((made.Id, "Pixel 8", "pixel_8", "34", 2048, 2, 8), (p.Id, p.DisplayName, p.ProfileId, p.Api, p.RamMb, p.Cores, p.StorageGb));
        Assert.Equal("Pixel 8", p.Profile.Name);
        var lines = File.ReadAllLines(ini);
        Assert.Contains("path=" + avds.AvdDir(made.Id), lines);
        Assert.Contains("target=android-34", lines);
    }

    [Fact]
    public void Save_UpdatesTheHardware_AndKeepsOtherConfigKeys()
    {
        using var t = new TempData();
        var avds = new AvdManager(t.S);
        var p = avds.Create("Phone", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");
        var cfgPath = Path.Combine(avds.AvdDir(p.Id), "config.ini");
        File.AppendAllText(cfgPath, "hw.custom.key=kept\r\n");

        p.RamMb = 6144; p.Gpu = "swiftshader_indirect";
        avds.Save(p);

        var cfg = Config(avds, p);
        Assert.Equal(("kept", "6144", "swiftshader_indirect"), (cfg["hw.custom.key"], cfg["hw.ramSize"], cfg["hw.gpu.mode"]));
        Assert.Equal(6144, avds.List().Single().RamMb);

        var ini = Path.Combine(t.S.AvdHome, p.Id + ".ini");   // the registration can't be written: Save says so
        File.Delete(ini); Directory.CreateDirectory(ini);
        Assert.Throws<UnauthorizedAccessException>(() => avds.Save(p));
        Assert.Single(avds.List());
    }

    [Fact]
    public void Delete_RemovesTheFolderAndTheRegistration()
    {
        using var t = new TempData();
        var avds = new AvdManager(t.S);
        var p = avds.Create("Phone", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");

        avds.Delete(p);

        Assert.False(Directory.Exists(avds.AvdDir(p.Id)));
        Assert.False(File.Exists(Path.Combine(t.S.AvdHome, p.Id + ".ini")));
        Assert.Empty(avds.List());
    }

    [Fact]
    public void PrepareSafeBoot_DiscardsADamagedSnapshot_KeepsAHealthyOne_AndConsumesTheSessionFlag()
    {
        using var t = new TempData();
        var avds = new AvdManager(t.S);
        string Snapshot(PhoneInfo p, params string[] files)
        {
            var dir = Path.Combine(avds.AvdDir(p.Id), "snapshots", "default_boot");
            Directory.CreateDirectory(dir);
            foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), "x");
            return dir;
        }
        var healthy = avds.Create("Healthy", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");
        var noPb = avds.Create("No Pb", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");
        var dirty = avds.Create("Dirty", DeviceProfiles.Find("pixel_8"), "34", 2048, 2, 8, "auto", "");
        var keep = Snapshot(healthy, "snapshot.pb", "ram.bin");
        var gone1 = Snapshot(noPb, "ram.bin");
        var gone2 = Snapshot(dirty, "snapshot.pb", "ram.img.dirty");
        File.WriteAllText(Path.Combine(avds.AvdDir(noPb.Id), "hardware-qemu.ini.lock"), "");
        var flag = Path.Combine(avds.AvdDir(healthy.Id), "callarel-session.flag");
        File.WriteAllText(flag, "");

        Assert.False(avds.PrepareSafeBoot(healthy));
        Assert.True(avds.PrepareSafeBoot(noPb));
        Assert.True(avds.PrepareSafeBoot(dirty));

        Assert.True(File.Exists(Path.Combine(keep, "snapshot.pb")));
        Assert.False(File.Exists(flag));
        Assert.False(Directory.Exists(gone1));
        Assert.False(Directory.Exists(gone2));
        Assert.False(File.Exists(Path.Combine(avds.AvdDir(noPb.Id), "hardware-qemu.ini.lock")));   // locks go with it
    }
}
