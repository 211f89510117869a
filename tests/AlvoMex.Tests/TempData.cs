using AlvoMex.Core;

namespace AlvoMex.Tests;

/// <summary>A throwaway data root for one test; with the SDK stand-ins of stubs/sdk copied in where asked.</summary>
sealed class TempData : IDisposable
{
    public readonly AppSettings S;

    public TempData(bool withSdk = false)
    {
        S = new AppSettings { DataRoot = Directory.CreateTempSubdirectory("alvomex-").FullName };
        S.EnsureFolders();
        if (withSdk) CopyDir(Path.Combine(RepoRoot(), "stubs", "sdk"), S.SdkRoot);
    }

    public string Mksdcard => Path.Combine(S.SdkRoot, "emulator", "mksdcard.exe");

    public string File(string name, byte[] bytes)
    {
        var path = Path.Combine(S.DataRoot, name);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    // a stand-in emulator ends once its SDK folder is gone
    public void Dispose() { try { Directory.Delete(S.DataRoot, true); } catch { } }

    static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent!;
        return d.FullName;
    }

    static void CopyDir(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            System.IO.File.Copy(f, dst);   // keeps the run bit the stand-ins need
        }
    }
}
