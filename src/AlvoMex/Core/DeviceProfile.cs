using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlvoMex.Core;

/// <summary>
/// Defines an Android device profile with hardware specifications (resolution, density, RAM, etc.).
/// HwDeviceName is the hardware ID written to the AVD config; when it is null the profile Id is used.
/// </summary>
public record DeviceProfile(string Id, string Name, string Maker, string Category, int Width, int Height, int Density, double Inches, int DefaultRamMb, string HwDeviceName)
{
    /// <summary>True if width &gt; height (landscape orientation).</summary>
    public bool Landscape => Width > Height;
    /// <summary>Aspect ratio (height / width), e.g. 2.17 for a tall phone.</summary>
    public double Aspect => (double)Height / Width;
    /// <summary>Display specification string e.g. '6.8" · 1080×2400 · 420 dpi'.</summary>
    public string Spec => $"{Inches:0.#}\" · {Width}×{Height} · {Density} dpi";
}

/// <summary>
/// Catalog of built-in device profiles. Used to populate AVD configs and the UI device picker.
/// </summary>
public static class DeviceProfiles
{
    /// <summary>
    /// All built-in device profiles.
    /// </summary>
    public static readonly List<DeviceProfile> All = new()
    {
        new("pixel_9_pro_xl", "Pixel 9 Pro XL", "Google", "Phone", 1344, 2992, 480, 6.8, 4096, "pixel_9_pro_xl"),
        new("pixel_9", "Pixel 9", "Google", "Phone", 1080, 2424, 420, 6.3, 4096, "pixel_9"),
        new("pixel_8_pro", "Pixel 8 Pro", "Google", "Phone", 1344, 2992, 480, 6.7, 4096, "pixel_8_pro"),
        new("pixel_8", "Pixel 8", "Google", "Phone", 1080, 2400, 420, 6.2, 4096, "pixel_8"),
        new("pixel_7a", "Pixel 7a", "Google", "Phone", 1080, 2400, 420, 6.1, 3072, "pixel_7a"),
        new("galaxy_s_class", "Galaxy S-class (6.2\" flagship)", "Samsung-style", "Phone", 1080, 2340, 420, 6.2, 4096, null),
        new("galaxy_a14_class", "Galaxy A14 5G-class (6.6\")", "Samsung-style", "Phone", 1080, 2408, 400, 6.6, 3072, null),
        new("compact_phone", "Compact Phone (budget 6.5\")", "Generic", "Phone", 720, 1600, 320, 6.5, 2048, null),
        new("gaming_1600", "Gaming Station 1600×900", "CALLAREL", "Gaming", 1600, 900, 240, 10.0, 6144, null),
        new("gaming_1080", "Gaming Station HD 1920×1080", "CALLAREL", "Gaming", 1920, 1080, 280, 10.0, 6144, null),
        new("pixel_tablet", "Pixel Tablet", "Google", "Tablet", 2560, 1600, 320, 10.95, 4096, "pixel_tablet"),
        new("tablet_10", "10\" Android Tablet", "Generic", "Tablet", 1920, 1200, 240, 10.1, 4096, null),
    };

    /// <summary>
    /// Look up a device profile by ID. Returns the Pixel 8 profile (All[3]) if not found.
    /// </summary>
    public static DeviceProfile Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[3];
}

/// <summary>
/// A phone the user made. AvdManager stores it as callarel-phone.json in the phone's AVD folder.
/// </summary>
public class PhoneInfo
{
    public string Id { get; set; }            // AVD name (see AvdManager.MakeId)
    public string DisplayName { get; set; }
    public string ProfileId { get; set; }
    public string Api { get; set; }           // "35", "34.1"
    public int RamMb { get; set; }
    public int Cores { get; set; }
    public int StorageGb { get; set; }
    public string Gpu { get; set; }           // auto / host / swiftshader_indirect
    public DateTime Created { get; set; }

    [JsonIgnore] public DeviceProfile Profile => DeviceProfiles.Find(ProfileId);
}

/// <summary>
/// Represents a phone that is currently running (emulator process).
/// Tracks the process, port, boot status, and keeps recent emulator log lines.
/// </summary>
public class RunningPhone
{
    public string Id;                         // AVD ID
    public int Port;                          // Emulator console port (5554, 5556, 5558, ...)
    public Process Proc;                      // The emulator process
    public volatile bool Booted;             // set once the phone has finished booting
    public volatile bool StopRequested;      // user pressed Stop
    public string LogPath;                    // Emulator log file path
    public DateTime Started = DateTime.Now;   // When the phone was launched
    
    /// <summary>The ADB serial for this phone (e.g. 'emulator-5554').</summary>
    public string Serial => "emulator-" + Port;
    
    /// <summary>Bounded ring buffer of recent diagnostic lines (300 max).</summary>
    public readonly Queue<string> Output = new();

    /// <summary>
    /// Read the emulator log file from the beginning and append every line to the output buffer.
    /// The file is opened with shared access so it can be read while the emulator writes to it.
    /// </summary>
    public void LoadLogTail()
    {
        try
        {
            if (LogPath == null || !File.Exists(LogPath)) return;
            using var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            var all = sr.ReadToEnd().Split('\n');
            foreach (var raw in all) AddLine(raw.TrimEnd('\r'));
        }
        catch { }
    }

    /// <summary>
    /// Append a line to the output ring buffer, maintaining max 300 entries.
    /// Skips empty lines. Thread-safe via lock on Output queue.
    /// </summary>
    public void AddLine(string l)
    {
        if (string.IsNullOrWhiteSpace(l)) return;
        lock (Output) { Output.Enqueue(l); while (Output.Count > 300) Output.Dequeue(); }
    }
    
    /// <summary>Get the last n lines joined with newlines (for UI display).</summary>
    public string Tail(int n = 25) { lock (Output) return string.Join("\n", Output.Skip(Math.Max(0, Output.Count - n))); }
}
