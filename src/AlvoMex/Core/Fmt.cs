// Small display/value helpers reused across the app.
namespace AlvoMex.Core
{
    public static class Fmt
    {
        /// <summary>1536 MB -> "1.5 GB"; under 1 GB shows whole numbers.</summary>
        public static string Bytes(long b)
        {
            // Zero and negative sizes both show as "0 MB", not "0 B".
            if (b <= 0) return "0 MB";
            double v = b; string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0; while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            // GB and TB keep one decimal; smaller units round to whole numbers.
            return i >= 3 ? $"{v:0.0} {u[i]}" : $"{v:0} {u[i]}";
        }
    }
}
