/*
 * Appends timestamped, level-tagged lines to one log file in the directory given to Init. Until
 * Init sets FilePath, every Info and Error call is silently dropped, and write failures are
 * swallowed.
 */
using System;
using System.IO;

namespace AlvoMex.Core
{
    public static class Log
    {
        public static string FilePath { get; private set; }
        static readonly object Gate = new object();

        public static void Init(string dir)
        {
            try { Directory.CreateDirectory(dir); FilePath = Path.Combine(dir, "droidforge.log");
                  // simple size cap: start fresh past ~5 MB
                  if (System.IO.File.Exists(FilePath) && new FileInfo(FilePath).Length > 5_000_000) System.IO.File.Delete(FilePath);
            } catch { }
        }

        public static void Info(string m)  => Write("INFO", m);
        public static void Error(string m, Exception ex = null) => Write("ERROR", m + (ex != null ? " :: " + ex : ""));

        static void Write(string lvl, string m)
        {
            if (FilePath == null) return;
            // The lock serialises appends from concurrent callers, so their lines don't
            // interleave.
            lock (Gate) { try { System.IO.File.AppendAllText(FilePath, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} [{lvl}] {m}{System.Environment.NewLine}"); } catch { } }
        }
    }
}
