/*
 * Builds a catalog of Windows x64 downloads from two Android SDK repository manifests. FetchAsync
 * downloads both XML documents concurrently and hands them to Parse. Parse collects licence texts,
 * picks the highest stable revision of the emulator and platform tools, and keeps one entry per
 * Google Play x86_64 system image from API 28 upward. The private helpers match elements by local
 * name, filter to the stable channel, read revisions and choose an archive, and AndroidName turns
 * an API string into a display label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlvoMex.Core
{
    /// <summary>One downloadable archive from the Android SDK repository: its URL, size and SHA-1.</summary>
    public class SdkArchive
    {
        public string Url { get; set; }
        public long Size { get; set; }
        public string Sha1 { get; set; }
        /// <summary>
        /// Takes everything after the last slash; if the URL has no slash, LastIndexOf returns -1
        /// and the whole string is used.
        /// </summary>
        public string FileName => Url[(Url.LastIndexOf('/') + 1)..];
    }

    /// <summary>A non-image package — the emulator, or the platform tools.</summary>
    public class SdkPackage
    {
        public string Path { get; set; }
        public string DisplayName { get; set; }
        public string Revision { get; set; }
        public Version RevisionVersion { get; set; }
        public string LicenseId { get; set; }
        public SdkArchive Archive { get; set; }
    }

    /// <summary>A downloadable Android version with the Google Play Store preinstalled.</summary>
    public class SystemImage : SdkPackage
    {
        public string Api { get; set; }       // "35"
        /// <summary>
        /// Numeric form of Api, used for ordering, so "34.1" sorts above "34" and below "35".
        /// </summary>
        public double ApiSort { get; set; }
        public string AndroidName { get; set; }
        /// <summary>
        /// Set only for the image whose API string is exactly "34", so "34.1" is not recommended.
        /// </summary>
        public bool Recommended { get; set; }
    }

    public class SdkCatalog
    {
        public SdkPackage Emulator { get; set; }
        public SdkPackage PlatformTools { get; set; }
        public List<SystemImage> Images { get; set; } = new();
        public Dictionary<string, string> Licenses { get; set; } = new();   // licence id → terms text
    }

    public static class SdkRepository
    {
        public const string RepoBase = "https://dl.google.com/android/repository/";
        public const string PlayBase = "https://dl.google.com/android/repository/sys-img/google_apis_playstore/";
        public const string RepoXml = RepoBase + "repository2-3.xml";
        public const string PlayXml = PlayBase + "sys-img2-3.xml";

        public static async Task<SdkCatalog> FetchAsync(HttpClient http, CancellationToken ct)
        {
            // Both requests start before either is awaited, so they run in parallel; if either
            // fails or is cancelled, WhenAll rethrows and no catalog is built.
            var repoTask = http.GetStringAsync(RepoXml, ct);
            var playTask = http.GetStringAsync(PlayXml, ct);
            await Task.WhenAll(repoTask, playTask);
            return Parse(repoTask.Result, playTask.Result);
        }

        public static SdkCatalog Parse(string repoXml, string playXml)
        {
            var cat = new SdkCatalog();
            var repo = XDocument.Parse(repoXml);
            var play = XDocument.Parse(playXml);

            // Licence terms are defined once at the root and referenced by id.
            foreach (var doc in new[] { repo, play })
                foreach (var e in doc.Root.Elements().Where(e => e.Name.LocalName == "license"))
                {
                    string id = (string)e.Attribute("id");
                    // The first text for an id wins, so a licence repeated in the image manifest
                    // does not overwrite the one from the main repository.
                    if (id != null && !cat.Licenses.ContainsKey(id)) cat.Licenses[id] = e.Value.Trim();
                }

            cat.Emulator = BestStable(repo, "emulator", RepoBase);
            cat.PlatformTools = BestStable(repo, "platform-tools", RepoBase);

            var imagesByPath = new Dictionary<string, SystemImage>();
            foreach (var rp in Packages(play))
            {
                string path = (string)rp.Attribute("path") ?? "";
                var m = ImagePath.Match(path);
                // Skips anything that is not a Google Play x86_64 image, or that is on a
                // non-stable channel.
                if (!m.Success || !IsStable(rp)) continue;
                var arch = PickArchive(rp, PlayBase);
                if (arch == null) continue;
                string api = m.Groups[1].Value;
                double sort = double.Parse(api, CultureInfo.InvariantCulture);
                // Images below API 28 are dropped: android-27 parses to 27 and is skipped, while
                // 28 and its decimal variants pass.
                if (sort < 28) continue;
                var rev = ReadRevision(rp);
                var img = new SystemImage
                {
                    Path = path,
                    Api = api,
                    ApiSort = sort,
                    DisplayName = Child(rp, "display-name")?.Value ?? "Google Play Intel x86_64 Atom System Image",
                    Revision = rev.ToString(),
                    RevisionVersion = rev,
                    LicenseId = (string)Child(rp, "uses-license")?.Attribute("ref") ?? "android-sdk-license",
                    Archive = arch,
                    AndroidName = AndroidName(api),
                    Recommended = api == "34",
                };
                // Replaces an earlier entry for the same path only when this revision is strictly
                // higher, e.g. 3.0.0 replaces 2.1.0, while an equal revision keeps the first one
                // seen.
                if (!imagesByPath.TryGetValue(path, out var existing) || existing.RevisionVersion < rev)
                    imagesByPath[path] = img;    // a newer revision of the same image
            }
            cat.Images = imagesByPath.Values.OrderByDescending(i => i.ApiSort).ToList();
            return cat;
        }

        public static string AndroidName(string api)
        {
            // Only the whole-number part selects the base name, so "35.1" is looked up as 35;
            // double.Parse throws if api is not a number.
            int major = (int)Math.Floor(double.Parse(api, CultureInfo.InvariantCulture));
            // Unlisted APIs above 37 take the Android number as API minus 20, e.g. 38 gives
            // Android 18; anything below 28 shows the raw API instead.
            var name = major switch
            {
                28 => "Android 9 Pie",
                29 => "Android 10",
                30 => "Android 11",
                31 => "Android 12",
                32 => "Android 12L",
                33 => "Android 13",
                34 => "Android 14",
                35 => "Android 15",
                36 => "Android 16",
                37 => "Android 17",
                _ => major > 37 ? "Android " + (major - 20) : "Android (API " + api + ")",
            };
            // A ".0" suffix adds nothing, so "35.0" stays Android 15.
            if (api.Contains('.') && !api.EndsWith(".0"))
                name += " QPR" + api[(api.IndexOf('.') + 1)..];   // 34.1 = 14 QPR1, 34.2 = 14 QPR2, 35.1 QPR1, 36.3 QPR3…
            return name;
        }

        /// <summary>
        /// Captures the API level, with at most one decimal part, from paths such as
        /// system-images;android-34.1;google_apis_playstore;x86_64; other tags or architectures
        /// don't match.
        /// </summary>
        private static readonly Regex ImagePath = new(
            @"^system-images;android-(\d+(?:\.\d+)?);google_apis_playstore;x86_64$",
            RegexOptions.Compiled);

        // =================================================================
        //  XML navigation — the repository uses local element names only
        // =================================================================
        private static IEnumerable<XElement> Packages(XDocument d) =>
            d.Root.Elements().Where(e => e.Name.LocalName == "remotePackage");

        private static XElement Child(XElement e, string name) =>
            e.Elements().FirstOrDefault(c => c.Name.LocalName == name);

        private static bool IsStable(XElement rp)
        {
            string channel = (string)Child(rp, "channelRef")?.Attribute("ref");
            // A package with no channel reference counts as stable, as does one on channel-0; any
            // other channel is excluded.
            return channel == null || channel == "channel-0";
        }

        private static Version ReadRevision(XElement rp)
        {
            var rev = Child(rp, "revision");
            // Missing or non-numeric parts read as 0, so a revision that gives only major 35
            // becomes 35.0.0.
            int Get(string n) => int.TryParse(Child(rev, n)?.Value, out int v) ? v : 0;
            return rev == null ? new Version(0, 0) : new Version(Get("major"), Get("minor"), Get("micro"));
        }

        /// <summary>The archive whose host-os is windows and host-arch is 64-bit (or unspecified).</summary>
        private static SdkArchive PickArchive(XElement rp, string baseUrl)
        {
            var archives = Child(rp, "archives");
            if (archives == null) return null;
            foreach (var ra in archives.Elements().Where(e => e.Name.LocalName == "archive"))
            {
                string os = Child(ra, "host-os")?.Value;
                string arch = Child(ra, "host-arch")?.Value;
                // A missing host-os or host-arch means the archive is accepted for any host.
                if (os != null && os != "windows") continue;
                if (arch != null && arch != "x64" && arch != "x86_64") continue;
                var complete = Child(ra, "complete");
                string url = Child(complete, "url")?.Value;
                if (string.IsNullOrEmpty(url)) continue;
                // Relative URLs are joined to the given base, e.g. "emulator.zip" under RepoBase;
                // a missing size becomes 0, and the checksum is trimmed and lowercased.
                return new SdkArchive
                {
                    Url = url.StartsWith("http") ? url : baseUrl + url,
                    Size = long.TryParse(Child(complete, "size")?.Value, out long s) ? s : 0,
                    Sha1 = Child(complete, "checksum")?.Value?.Trim().ToLowerInvariant(),
                };
            }
            return null;
        }

        private static SdkPackage BestStable(XDocument d, string path, string baseUrl)
        {
            SdkPackage best = null;
            // Considers only exact path matches on the stable channel, and only from the main
            // repository manifest.
            foreach (var rp in Packages(d).Where(p => (string)p.Attribute("path") == path && IsStable(p)))
            {
                var arch = PickArchive(rp, baseUrl);
                if (arch == null) continue;
                var rev = ReadRevision(rp);
                // Keeps the first package seen at the highest revision; the result stays null when
                // no stable package has a usable Windows archive.
                if (best == null || best.RevisionVersion < rev)
                    best = new SdkPackage
                    {
                        Path = path,
                        DisplayName = Child(rp, "display-name")?.Value ?? path,
                        Revision = rev.ToString(),
                        RevisionVersion = rev,
                        LicenseId = (string)Child(rp, "uses-license")?.Attribute("ref") ?? "android-sdk-license",
                        Archive = arch,
                    };
            }
            return best;
        }
    }
}
