using Flashback.Infrastructure;

namespace Flashback.Tests.Infrastructure;

/// <summary>A fresh app-data folder and capture folder for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "flashback-tests", Guid.NewGuid().ToString("N"));
        Paths = new ApplicationPaths(Path.Combine(Root, "AppData"), Path.Combine(Root, "Captures"));
        Directory.CreateDirectory(Paths.DefaultClipDirectory);
    }

    public string Root { get; }

    public ApplicationPaths Paths { get; }

    public string Captures => Paths.DefaultClipDirectory;

    /// <summary>Writes a capture file of the given size under the capture folder.</summary>
    public string WriteCapture(string relativePath, int size, byte fill = 1)
    {
        string path = Path.Combine(Captures, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        return path;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
