using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AlvoMex.Core;

/// <summary>
/// Manages Android Virtual Device (AVD) directories for phone instances.
/// 
/// An AVD consists of two parts:
/// - AvdHome/{id}.avd/ (containing config.ini, snapshots, quick-boot files)
/// - AvdHome/{id}.ini (registration file pointing to the .avd directory)
/// 
/// Each phone has metadata in callarel-phone.json (PhoneInfo serialized), plus config.ini
/// generated from PhoneInfo and merged with any existing values.
/// 
/// AVD name sanitization: every run of non-alphanumeric characters is replaced with an
/// underscore, then leading and trailing underscores are trimmed. If the name is empty,
/// "Phone" is used; if it starts with a digit, "P_" is prepended. IDs are capped at 40 characters.
/// </summary>
public class AvdManager
{
    private readonly AppSettings S;
    public AvdManager(AppSettings s) => S = s;

    /// <summary>
    /// Get the AVD directory path for a phone ID.
    /// </summary>
    public string AvdDir(string id) => Path.Combine(S.AvdHome, id + ".avd");
    
    private string IniPath(string id) => Path.Combine(S.AvdHome, id + ".ini");
    private string MetaPath(string id) => Path.Combine(AvdDir(id), "callarel-phone.json");
    
    /// <summary>
    /// List all existing AVDs (phones) by scanning AvdHome for .avd directories with callarel-phone.json.
    /// Each returned PhoneInfo has been "healed" (WriteIni called) to ensure registration files exist.
    /// </summary>
    public List<PhoneInfo> List()
    {
        var list = new List<PhoneInfo>();
        if (!Directory.Exists(S.AvdHome)) return list;
        
        foreach (var dir in Directory.GetDirectories(S.AvdHome, "*.avd"))
        {
            var id = Path.GetFileNameWithoutExtension(dir);
            var metaPath = Path.Combine(dir, "callarel-phone.json");
            if (!File.Exists(metaPath)) continue;
            try
            {
                var p = JsonSerializer.Deserialize<PhoneInfo>(File.ReadAllText(metaPath));
                if (p == null) continue;
                p.Id = id;
                try { WriteIni(p); } catch { } // heal/create the AVD registration file; WriteIni logs a failure
                list.Add(p);
            }
            catch (Exception ex) { Log.Error($"Bad phone metadata in {dir}", ex); }
        }
        return list.OrderBy(p => p.Created).ToList();
    }

    /// <summary>
    /// Convert a display name into a valid AVD directory name.
    /// </summary>
    public static string MakeId(string name)
    {
        var id = System.Text.RegularExpressions.Regex.Replace(name ?? "", "[^A-Za-z0-9]+", "_").Trim('_');
        if (id.Length == 0) id = "Phone";
        if (char.IsDigit(id[0])) id = "P_" + id;
        return id.Length <= 40 ? id : id[..40];
    }

    /// <summary>
    /// Create a new phone instance:
    /// 1. Generate a unique sanitized AVD ID
    /// 2. Create the .avd directory
    /// 3. Optionally create an SD card image (.img)
    /// 4. Save metadata (callarel-phone.json), registration (.ini), and config (config.ini)
    /// </summary>
    public PhoneInfo Create(string displayName, DeviceProfile prof, string api, int ramMb, int cores, int storageGb, string gpu, string mksdcardExe)
    {
        var baseId = MakeId(displayName);
        var id = baseId;
        int n = 2;
        // Ensure unique ID by appending _2, _3, etc.
        while (Directory.Exists(AvdDir(id)) || File.Exists(IniPath(id))) id = $"{baseId}_{n++}";

        var info = new PhoneInfo
        {
            Id = id, DisplayName = displayName, ProfileId = prof.Id, Api = api, RamMb = ramMb,
            Cores = cores, StorageGb = storageGb, Gpu = gpu, Created = DateTime.Now
        };
        
        Directory.CreateDirectory(AvdDir(id));
        var hasSd = TryCreateSdCard(mksdcardExe, Path.Combine(AvdDir(id), "sdcard.img"));
        
        Save(info, hasSd);
        Log.Info($"Created phone {id} ({prof.Name}, API {api})");
        return info;
    }

    private static bool TryCreateSdCard(string mksdcard, string path)
    {
        try
        {
            if (!File.Exists(mksdcard)) return false;
            using var p = Process.Start(new ProcessStartInfo(mksdcard, $"-l CALLAREL 512M \"{path}\"") { UseShellExecute = false, CreateNoWindow = true })!;
            p.WaitForExit(60000);
            return File.Exists(path);
        }
        catch (Exception ex) { Log.Error("mksdcard failed", ex); return false; }
    }

    /// <summary>
    /// Persist phone metadata and config files:
    /// - callarel-phone.json (our custom metadata)
    /// - {id}.ini (AVD registration file pointing to path and target)
    /// - config.ini (existing values merged with the settings from BuildConfig)
    /// </summary>
    public void Save(PhoneInfo info, bool? sdCard = null)
    {
        Directory.CreateDirectory(AvdDir(info.Id));
        File.WriteAllText(MetaPath(info.Id), JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true }));
        WriteIni(info);
        
        // Write config.ini
        var cfgPath = Path.Combine(AvdDir(info.Id), "config.ini");
        var cfg = ReadIni(cfgPath);
        bool sd = sdCard ?? File.Exists(Path.Combine(AvdDir(info.Id), "sdcard.img"));
        foreach (var kv in BuildConfig(info, sd)) cfg[kv.Key] = kv.Value;
        
        var sb = new StringBuilder();
        foreach (var kv in cfg) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
        File.WriteAllText(cfgPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Write/heal the AVD .ini registration file.
    /// This registers the AVD so the emulator can find it, pointing to the .avd directory
    /// and declaring the target API level.
    /// </summary>
    private void WriteIni(PhoneInfo info)
    {
        try
        {
            var ini = $"avd.ini.encoding=UTF-8\r\npath={AvdDir(info.Id)}\r\n" +
                      $"path.rel=avd\\{info.Id}.avd\r\ntarget=android-{info.Api}\r\n";
            var p = IniPath(info.Id);
            if (!File.Exists(p) || File.ReadAllText(p) != ini) File.WriteAllText(p, ini, new UTF8Encoding(false));
        }
        catch (Exception ex) { Log.Error("Writing AVD ini failed", ex); throw; }
    }

    /// <summary>
    /// Build the complete config.ini dictionary for an AVD.
    /// This defines all hardware properties (resolution, RAM, ABI, Play Store, etc.)
    /// that the emulator reads at boot.
    /// </summary>
    public static Dictionary<string, string> BuildConfig(PhoneInfo info, bool sdCard)
    {
        var p = info.Profile;
        var isGoogle = p.Maker == "Google";
        return new Dictionary<string, string>
        {
            ["AvdId"] = info.Id,
            ["PlayStore.enabled"] = "true",
            ["abi.type"] = "x86_64",
            ["avd.ini.displayname"] = info.DisplayName.Replace('\r',' ').Replace('\n',' '),
            ["avd.ini.encoding"] = "UTF-8",
            ["disk.dataPartition.size"] = $"{info.StorageGb}G",
            ["fastboot.forceColdBoot"] = "no",
            ["fastboot.forceFastBoot"] = "yes",
            ["hw.accelerometer"] = "yes",
            ["hw.arc"] = "false",
            ["hw.audioInput"] = "yes",
            ["hw.battery"] = "yes",
            ["hw.camera.back"] = "virtualscene",
            ["hw.camera.front"] = "emulated",
            ["hw.cpu.arch"] = "x86_64",
            ["hw.cpu.ncore"] = info.Cores.ToString(),
            ["hw.dPad"] = "no",
            ["hw.device.manufacturer"] = isGoogle ? "Google" : "CALLAREL",
            ["hw.device.name"] = p.HwDeviceName ?? p.Id,
            ["hw.gps"] = "yes",
            ["hw.gpu.enabled"] = "yes",
            ["hw.gpu.mode"] = info.Gpu ?? "auto",
            ["hw.initialOrientation"] = p.Landscape ? "landscape" : "portrait",
            ["hw.keyboard"] = "yes",
            ["hw.lcd.density"] = p.Density.ToString(),
            ["hw.lcd.height"] = p.Height.ToString(),
            ["hw.lcd.width"] = p.Width.ToString(),
            ["hw.mainKeys"] = "no",
            ["hw.ramSize"] = info.RamMb.ToString(),
            ["hw.sdCard"] = sdCard ? "yes" : "no",
            ["hw.sensors.orientation"] = "yes",
            ["hw.sensors.proximity"] = "yes",
            ["hw.trackBall"] = "no",
            ["image.sysdir.1"] = $"system-images\\android-{info.Api}\\google_apis_playstore\\x86_64\\",
            ["runtime.network.latency"] = "none",
            ["runtime.network.speed"] = "full",
            ["sdcard.size"] = "512M",
            ["showDeviceFrame"] = "no",
            ["skin.dynamic"] = "yes",
            ["skin.name"] = $"{p.Width}x{p.Height}",
            ["skin.path"] = "_no_skin",
            ["tag.display"] = "Google Play",
            ["tag.displaynames"] = "Google Play",
            ["tag.id"] = "google_apis_playstore",
            ["tag.ids"] = "google_apis_playstore",
            ["vm.heapSize"] = "512",
        };
    }

    private static Dictionary<string, string> ReadIni(string path)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return d;
        foreach (var line in File.ReadAllLines(path))
        {
            int i = line.IndexOf('=');
            if (i > 0) d[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return d;
    }

    /// <summary>
    /// Delete a phone's entire AVD directory and registration file.
    /// </summary>
    public void Delete(PhoneInfo info)
    {
        var dir = AvdDir(info.Id);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        if (File.Exists(IniPath(info.Id))) File.Delete(IniPath(info.Id));
        Log.Info("Deleted phone " + info.Id);
    }

    /// <summary>
    /// Delete just the quick-boot snapshot so the next start is a cold boot.
    /// </summary>
    public void DeleteQuickBoot(PhoneInfo info)
    {
        try
        {
            var dir = Path.Combine(AvdDir(info.Id), "snapshots", "default_boot");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (Exception ex) { Log.Error("Delete quick-boot snapshot", ex); }
        ClearLocks(info);
    }

    /// <summary>
    /// Check the quick-boot snapshot before launching and discard it when it looks damaged:
    /// either a ram.img.dirty marker is present, or the snapshot directory exists without its
    /// snapshot.pb manifest. A leftover callarel-session.flag from the previous session is removed.
    ///
    /// Returns true when the snapshot was discarded (the next start is a cold boot).
    /// </summary>
    public bool PrepareSafeBoot(PhoneInfo info)
    {
        var flag = Path.Combine(AvdDir(info.Id), "callarel-session.flag");
        var bootDir = Path.Combine(AvdDir(info.Id), "snapshots", "default_boot");
        bool flagLeft = File.Exists(flag);
        bool pbMissing = Directory.Exists(bootDir) && !File.Exists(Path.Combine(bootDir, "snapshot.pb"));
        bool dirtyFlag = File.Exists(Path.Combine(bootDir, "ram.img.dirty"));

        // Consuming the flag now means the next start is judged on its own merits.
        try { if (flagLeft) File.Delete(flag); } catch { }

        if (!dirtyFlag && !pbMissing) return false;   // snapshot looks healthy — resume it
        Log.Info(info.Id + ": quick-boot snapshot is damaged — discarding it and cold booting");
        DeleteQuickBoot(info);
        return true;
    }

    /// <summary>
    /// Remove leftover .lock files inside an AVD folder (left by a crashed emulator).
    /// </summary>
    public void ClearLocks(PhoneInfo info)
    {
        try
        {
            foreach (var f in Directory.GetFiles(AvdDir(info.Id), "*.lock", SearchOption.TopDirectoryOnly))
                File.Delete(f);
            foreach (var d in Directory.GetDirectories(AvdDir(info.Id), "*.lock", SearchOption.TopDirectoryOnly))
                Directory.Delete(d, true);
        }
        catch { }
    }
}
