using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlvoMex.Core
{
    public class AppSettings
    {
        // Where everything lives. Defaults to <system drive>\AlvoMex; it can point at another writable disk.
        public string DataRoot { get; set; }

        [JsonIgnore] public string SdkRoot => Path.Combine(DataRoot, "sdk");
        [JsonIgnore] public string AvdHome => Path.Combine(DataRoot, "avd");
        [JsonIgnore] public string UserHome => Path.Combine(DataRoot, ".android");
        [JsonIgnore] public string LogsDir => Path.Combine(DataRoot, "logs");
        [JsonIgnore] public string DownloadsDir => Path.Combine(DataRoot, "downloads");

        // Build flags / defaults
        public string DefaultGpu { get; set; } = "auto";
        public List<string> AcceptedLicenses { get; set; } = new();
        public bool ShowPhoneDock { get; set; } = true;

        public static string ConfigDir => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "CALLAREL DroidForge");
        static string SettingsFile => Path.Combine(ConfigDir, "settings.json");

        public static AppSettings Load()
        {
            AppSettings s = null;
            try { if (System.IO.File.Exists(SettingsFile)) s = JsonSerializer.Deserialize<AppSettings>(System.IO.File.ReadAllText(SettingsFile)); } catch { }
            if (s == null) s = new AppSettings();
            if (string.IsNullOrWhiteSpace(s.DataRoot)) s.DataRoot = DefaultDataRoot();
            if (s.AcceptedLicenses == null) s.AcceptedLicenses = new List<string>();
            try { s.EnsureFolders(); }
            catch { // configured path unwritable -> fall back to the main drive
                      s.DataRoot = DefaultDataRoot(); s.EnsureFolders(); }
            s.Save();
            return s;
        }

        public void EnsureFolders()
        {
            foreach (var d in new[] { DataRoot, SdkRoot, AvdHome, UserHome, LogsDir, DownloadsDir })
                Directory.CreateDirectory(d);
        }

        public void Save()
        {
            // A failed save must never crash the app.
            try { Directory.CreateDirectory(ConfigDir); System.IO.File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
            catch { }
        }

        // ---- default data root: prefer the system drive with a AlvoMex folder,
        //      falling back to a per-user folder so nothing breaks if that drive isn't writable.
        public static string DefaultDataRoot()
        {
            try
            {
                string sysRoot = Path.GetPathRoot(System.Environment.SystemDirectory) ?? @"C:\";     // e.g. C:\
                string c = Path.Combine(sysRoot, "AlvoMex"); Directory.CreateDirectory(c);
                string probe = Path.Combine(c, ".write-test"); System.IO.File.WriteAllText(probe, "ok"); File.Delete(probe);
                return c;
            }
            catch
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AlvoMex");
            }
        }
    }
}
