/*
 * Installs Android SDK packages by downloading their zip archives, verifying them and moving the
 * unpacked contents into place under the configured SDK root. Each public install method passes an
 * archive, a target folder, a label and a root-finding function to InstallAsync. InstallAsync runs
 * DownloadAsync, which resumes a partial ".part" file, retries, and checks size and SHA-1. It then
 * unpacks into a random staging folder, finds the package root there and moves it over the target.
 * Progress goes out as InstallProgress reports at each stage, and the cancellation token is
 * checked throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoMex.Core
{
    /// <summary>What an install is doing now: Percent is -1 while it can't be measured; Eta in seconds, -1 when unknown.</summary>
    public record InstallProgress(string Stage, string Detail, double Percent, double Speed = 0, double Eta = -1);

    /// <summary>Installs SDK packages from the archives published in the Android SDK repository.
    /// Downloads with resume and an ETA, checks the SHA-1 the repository publishes,
    /// and unpacks — no external sdkmanager or curl needed.</summary>
    public class SdkInstaller
    {
        /// <summary>
        /// Supplies SdkRoot, which every path below is built from, and DownloadsDir, where archives
        /// and partial downloads are kept.
        /// </summary>
        private readonly AppSettings S;
        private readonly HttpClient Http;

        public SdkInstaller(AppSettings s, HttpClient http) { S = s; Http = http; }

        /// <summary>
        /// These paths are recomputed from S.SdkRoot on each access, so they follow any change to
        /// that setting.
        /// </summary>
        public string EmulatorDir => Path.Combine(S.SdkRoot, "emulator");
        public string EmulatorExe => Path.Combine(EmulatorDir, "emulator.exe");
        public string MksdcardExe => Path.Combine(EmulatorDir, "mksdcard.exe");
        public string PlatformToolsDir => Path.Combine(S.SdkRoot, "platform-tools");
        public string AdbExe => Path.Combine(PlatformToolsDir, "adb.exe");

        public bool EmulatorInstalled => File.Exists(EmulatorExe);
        public bool PlatformToolsInstalled => File.Exists(AdbExe);

        /// <summary>
        /// Only the Google Play x86_64 variant is addressed, so an image counts as installed only
        /// if it sits in exactly this folder.
        /// </summary>
        public string ImageDir(string api) =>
            Path.Combine(S.SdkRoot, "system-images", "android-" + api, "google_apis_playstore", "x86_64");

        public bool ImageInstalled(string api)
        {
            string d = ImageDir(api);
            // Either marker file is enough, which matches the two files FindImageRoot accepts when
            // locating an unpacked image.
            return File.Exists(Path.Combine(d, "source.properties")) || File.Exists(Path.Combine(d, "system.img"));
        }

        public List<string> InstalledImageApis()
        {
            string root = Path.Combine(S.SdkRoot, "system-images");
            if (!Directory.Exists(root)) return new();
            // A folder "android-34" yields "34". The list is sorted numerically, newest first, and
            // an API string that won't parse as a number sorts as 0, at the end.
            return Directory.GetDirectories(root, "android-*")
                .Select(d => Path.GetFileName(d)["android-".Length..])
                .Where(ImageInstalled)
                .OrderByDescending(a => double.TryParse(a, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0)
                .ToList();
        }

        public string InstalledEmulatorVersion()
        {
            return ReadRevision(Path.Combine(EmulatorDir, "source.properties"));
        }

        private static string ReadRevision(string propsFile)
        {
            try
            {
                if (!File.Exists(propsFile)) return null;
                foreach (var line in File.ReadAllLines(propsFile))
                    if (line.StartsWith("Pkg.Revision", StringComparison.OrdinalIgnoreCase))
                        return line.Split('=', 2)[1].Trim();
            }
            catch { }
            return null;
        }

        public static long DirSize(string dir)
        {
            try
            {
                // Any error, including a folder that doesn't exist, yields 0 rather than an
                // exception.
                var di = new DirectoryInfo(dir);
                return di.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { return 0; }
        }

        // =====================================================================
        //  Installs (download → verify → unpack)
        // =====================================================================

        public Task InstallEmulatorAsync(SdkPackage pkg, IProgress<InstallProgress> p, CancellationToken ct) =>
            InstallAsync(pkg.Archive, EmulatorDir, "Android Emulator engine",
                staging => FindChild(staging, "emulator", "emulator.exe"), p, ct);

        /// <summary>
        /// The platform-tools and emulator installers share one path and differ only in target
        /// folder, label and which marker file identifies the unpacked root.
        /// </summary>
        public Task InstallPlatformToolsAsync(SdkPackage pkg, IProgress<InstallProgress> p, CancellationToken ct) =>
            InstallAsync(pkg.Archive, PlatformToolsDir, "Android platform tools (adb)",
                staging => FindChild(staging, "platform-tools", "adb.exe"), p, ct);

        public Task InstallImageAsync(SystemImage img, IProgress<InstallProgress> p, CancellationToken ct) =>
            InstallAsync(img.Archive, ImageDir(img.Api), img.AndroidName + " with Google Play",
                FindImageRoot, p, ct);

        /// <summary>
        /// Lookups run from most to least specific, and the first hit wins. If the marker appears
        /// nowhere in the archive, the install stops before the existing folder is touched.
        /// </summary>
        private static string FindChild(string staging, string folder, string marker)
        {
            // Expected layout is staging/<folder>/*; tolerate it landing at the archive root instead.
            string inner = Path.Combine(staging, folder);
            if (File.Exists(Path.Combine(inner, marker))) return inner;
            if (File.Exists(Path.Combine(staging, marker))) return staging;
            string found = Directory.EnumerateFiles(staging, marker, SearchOption.AllDirectories).FirstOrDefault();
            if (found == null) throw new InvalidDataException("The downloaded package didn't contain " + marker + ".");
            return Path.GetDirectoryName(found);
        }

        private static string FindImageRoot(string staging)
        {
            // An image is found by its source.properties anywhere in the tree, falling back to
            // system.img. The root is whichever folder holds the first match.
            string f = Directory.EnumerateFiles(staging, "source.properties", SearchOption.AllDirectories).FirstOrDefault()
                    ?? Directory.EnumerateFiles(staging, "system.img", SearchOption.AllDirectories).FirstOrDefault();
            if (f == null) throw new InvalidDataException("The downloaded system image looks incomplete.");
            return Path.GetDirectoryName(f);
        }

        private async Task InstallAsync(SdkArchive a, string finalDir, string label,
                                        Func<string, string> locateRoot, IProgress<InstallProgress> p, CancellationToken ct)
        {
            string zip = await DownloadAsync(a, label, p, ct);
            // Staging sits under SdkRoot, so it is on the same volume as finalDir, which
            // Directory.Move needs. The eight-character random suffix keeps concurrent installs
            // apart.
            string staging = Path.Combine(S.SdkRoot, ".staging", Guid.NewGuid().ToString("N")[..8]);
            try
            {
                Directory.CreateDirectory(staging);
                await Task.Run(() => Extract(zip, staging, label, p, ct), ct);
                p?.Report(new InstallProgress("Installing " + label, "Finishing up…", -1));
                // The root is located before the old install is deleted, so a malformed archive
                // leaves the current package in place.
                string root = locateRoot(staging);
                await Task.Run(() =>
                {
                    // Directory.Move fails if the target exists, so any previous version is
                    // removed first. Its parent is then created for first-time installs.
                    if (Directory.Exists(finalDir)) Directory.Delete(finalDir, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(finalDir));
                    Directory.Move(root, finalDir);
                }, ct);
                // The archive is deleted only after a successful move. After a failure it stays in
                // DownloadsDir, where DownloadAsync can reuse it next time if its SHA-1 still
                // matches.
                try { File.Delete(zip); } catch { }
                Log.Info("Installed " + label + " -> " + finalDir);
            }
            finally
            {
                // This runs on success, failure and cancellation alike, clearing whatever the move
                // left behind or the whole partial extraction.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            }
        }

        // =====================================================================
        //  Download with resume + smoothed speed/ETA + SHA-1
        // =====================================================================

        private async Task<string> DownloadAsync(SdkArchive a, string label, IProgress<InstallProgress> p, CancellationToken ct)
        {
            string dir = S.DownloadsDir;
            Directory.CreateDirectory(dir);
            string final = Path.Combine(dir, a.FileName);
            // A cached archive is reused only when a SHA-1 is published to check it against and
            // its length matches exactly. Otherwise it falls through to a fresh download.
            if (a.Sha1 != null && File.Exists(final) && new FileInfo(final).Length == a.Size)
            {
                p?.Report(new InstallProgress("Downloading " + label, "Already downloaded — verifying…", -1));
                string cached = await Task.Run(() => Sha1Of(final, ct), ct);
                if (string.Equals(cached, a.Sha1, StringComparison.OrdinalIgnoreCase)) return final;
                File.Delete(final);   // corrupt / stale — fetch it again
            }
            string part = final + ".part";
            // A leftover .part file from an earlier run becomes the resume offset for the first
            // request.
            long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
            Exception last = null;
            // There are at most four attempts. Before attempts 2, 3 and 4 the code waits 3000,
            // 4500 and 6000 ms.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (attempt > 1)
                    {
                        await Task.Delay(1500 * attempt, ct);
                        p?.Report(new InstallProgress("Reconnecting…", "Continuing where it left off", -1));
                    }
                    using var req = new HttpRequestMessage(HttpMethod.Get, a.Url);
                    if (existing > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // Without a 206 reply the body is the whole file. The part file is discarded,
                    // and because existing is now 0, the stream below opens with Create instead of
                    // Append.
                    if (existing > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    { existing = 0; try { File.Delete(part); } catch { } }     // server ignored the Range: start over
                    resp.EnsureSuccessStatusCode();
                    // Content-Length covers only the remaining bytes on a resumed request, so the
                    // offset is added back. For example, 40 MB remaining after 60 MB already held
                    // gives a total of 100 MB. With no header, the published size is used.
                    long total = resp.Content.Headers.ContentLength is long cl ? cl + existing : a.Size;
                    using var input = await resp.Content.ReadAsStreamAsync(ct);
                    using var output = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
                    var buf = new byte[1 << 16];
                    long done = existing;
                    long tickDone = done;
                    var sw = Stopwatch.StartNew();
                    long tick = 0;
                    double speed = 0, eta = -1;
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        int n = await input.ReadAsync(buf, ct);
                        if (n == 0) break;
                        await output.WriteAsync(buf.AsMemory(0, n), ct);
                        done += n;
                        // Reports are made about every 500 ms. Speed is an exponential average:
                        // with 4 MB/s so far and 8 MB/s in this window, it becomes 4×0.75 + 8×0.25
                        // = 5 MB/s. With 100 MB left, that gives an ETA of 20 s.
                        if (sw.ElapsedMilliseconds - tick >= 500)
                        {
                            double sec = Math.Max(0.001, (sw.ElapsedMilliseconds - tick) / 1000.0);
                            double inst = (done - tickDone) / sec / 1048576.0;      // MB/s
                            speed = speed == 0 ? inst : speed * .75 + inst * .25;   // smoothed
                            double remainMb = (total - done) / 1048576.0;
                            // Below 0.05 MB/s the ETA is reported as unknown, since the estimate
                            // would be huge and unstable.
                            eta = speed > 0.05 ? remainMb / speed : -1;
                            tick = sw.ElapsedMilliseconds;
                            tickDone = done;
                            p?.Report(new InstallProgress(
                                "Downloading " + label,
                                $"{Fmt.Bytes(done)} of {Fmt.Bytes(total)}  ·  {speed:0.0} MB/s  {Eta(eta)}",
                                total > 0 ? done * 100.0 / total : -1, speed, eta));
                        }
                    }
                    // The part file is closed here so that its length can be read and it can be
                    // hashed and moved below.
                    output.Dispose();
                    // A short stream is treated as a dropped connection. Because this is an
                    // IOException, the catch below records the new offset and the loop resumes
                    // from it.
                    if (done < total && total > 0)
                    { existing = new FileInfo(part).Length; throw new IOException("The connection dropped part-way through."); }
                    // InvalidDataException does not derive from IOException, so these size and
                    // hash failures escape the retry loop and end the install after the part file
                    // is deleted.
                    if (a.Size > 0 && new FileInfo(part).Length != a.Size)
                    { try { File.Delete(part); } catch { } existing = 0; throw new InvalidDataException("The download was incomplete."); }
                    p?.Report(new InstallProgress("Checking the download", "Making sure nothing is corrupt…", -1));
                    string sha = await Task.Run(() => Sha1Of(part, ct), ct);
                    if (a.Sha1 != null && !string.Equals(sha, a.Sha1, StringComparison.OrdinalIgnoreCase))
                    { try { File.Delete(part); } catch { } existing = 0; throw new InvalidDataException("The download was corrupted."); }
                    // Any stale final file is removed first, because File.Move without overwrite
                    // fails if the destination exists.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(part, final);
                    return final;
                }
                catch (HttpRequestException ex) { last = ex; existing = File.Exists(part) ? new FileInfo(part).Length : 0; }
                catch (IOException ex) { last = ex; existing = File.Exists(part) ? new FileInfo(part).Length : 0; }
            }
            // This is reached only after all four attempts fail. The last underlying error is kept
            // as the inner exception.
            throw new IOException("Downloading " + label + " failed. Check your connection and try again.", last);
        }

        private static string Eta(double sec)
        {
            // -1 and infinity produce no ETA text. Otherwise 3725 s reads "1h 2m left" and 90 s
            // reads "1m 30s left".
            if (double.IsInfinity(sec) || sec < 0) return "";
            var t = TimeSpan.FromSeconds(sec);
            if (t.TotalHours >= 1) return $"·  {(int)t.TotalHours}h {t.Minutes}m left";
            if (t.TotalMinutes >= 1) return $"·  {t.Minutes}m {t.Seconds}s left";
            return $"·  {t.Seconds}s left";
        }
        // =====================================================================
        //  SHA-1 and unpacking
        // =====================================================================
        private static string Sha1Of(string file, CancellationToken ct)
        {
            using var sha = SHA1.Create();
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            var buf = new byte[1 << 20];
            int n;
            // The file is hashed in 1 MiB blocks, with cancellation checked between blocks, so
            // large images can be abandoned mid-hash.
            while ((n = fs.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); sha.TransformBlock(buf, 0, n, null, 0); }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Lower-case hex is returned, and the callers compare case-insensitively anyway.
            return Convert.ToHexString(sha.Hash).ToLowerInvariant();
        }

        private static void Extract(string zip, string dest, string label, IProgress<InstallProgress> p, CancellationToken ct)
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(zip);
            // Progress is measured in uncompressed bytes. The floor of 1 avoids dividing by zero
            // for an archive whose entries are all empty.
            long total = Math.Max(1, archive.Entries.Sum(e => e.Length));
            long done = 0;
            // The trailing separator stops a sibling such as "staging2" from passing the prefix
            // check against "staging".
            string basePath = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var sw = Stopwatch.StartNew();
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                string outPath = Path.GetFullPath(Path.Combine(dest, entry.FullName));
                // Entries that resolve outside dest, for example through "../" segments, are
                // skipped silently rather than failing the install.
                if (!outPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue;   // zip-slip guard
                // Directory entries end in a slash or have an empty Name. They are only created,
                // which also keeps empty folders from the archive.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\') || string.IsNullOrEmpty(entry.Name))
                { Directory.CreateDirectory(outPath); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                // Existing files are overwritten, so a repeated entry name in the archive keeps
                // the last copy.
                entry.ExtractToFile(outPath, true);
                done += entry.Length;
                // Reports are throttled to one every 250 ms, and the stopwatch is restarted each
                // time.
                if (sw.ElapsedMilliseconds > 250)
                {
                    sw.Restart();
                    p?.Report(new InstallProgress("Unpacking " + label, entry.Name, done * 100.0 / total));
                }
            }
        }
    }
}
