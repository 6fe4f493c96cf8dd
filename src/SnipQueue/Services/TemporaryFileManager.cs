using System.Diagnostics;
using System.IO;

namespace SnipQueue.Services;

/// <summary>Owns the folder that holds the files Paste All puts on the clipboard.</summary>
internal sealed class TemporaryFileManager(string? root = null)
{
    private readonly string root = root ?? Path.Combine(Path.GetTempPath(), "SnipQueue");

    internal string CreateFolder()
    {
        var folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // Younger folders stay: another instance's files may still be on the clipboard.
    internal void CleanStale()
    {
        if (!Directory.Exists(root)) return;
        foreach (var folder in Directory.GetDirectories(root))
        {
            try
            {
                if (Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-1)) Directory.Delete(folder, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Trace.WriteLine("Temporary folder kept: " + ex.Message);
            }
        }
    }
}
