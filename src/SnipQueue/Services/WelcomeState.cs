/*
 * Decides once per launch whether to show onboarding by comparing the running version with a
 * marker file holding the last version claimed. Without an explicit directory it looks up the
 * package identity. When packaged, the version and state folder come from the package; otherwise
 * they come from the assembly's informational version and a per-user folder. The marker is
 * rewritten before returning, so a second call for the same version yields None. Any failure is
 * traced and also yields None.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SnipQueue.Services;
/// <summary>Versions the first-run orientation across packaged and unpackaged execution modes.</summary>
internal sealed class WelcomeState(string? directory = null, string? version = null)
{
    private readonly string? directory = directory;
    internal string CurrentVersion { get; private set; } = "";

    internal Onboarding ClaimLaunch()
    {
        try
        {
            var package = directory is null ? PackageName() : null;
            // The version comes from the constructor argument, else the package's version field,
            // else the informational version with its '+' metadata cut off, so 1.4.0+abc123
            // becomes 1.4.0.
            CurrentVersion = version ?? (package is null
                ? typeof(WelcomeState).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!
                                      .InformationalVersion.Split('+')[0]
                : package.Split('_')[1]);
            var stateDirectory = directory ?? StateDirectory(package);
            var marker = Path.Combine(stateDirectory, "onboarding-version");
            string? previous;
            // A missing file or folder means first run; other read errors fall through to the
            // outer catch.
            try { previous = File.ReadAllText(marker); }
            catch (FileNotFoundException) { previous = null; }
            catch (DirectoryNotFoundException) { previous = null; }
            if (previous == CurrentVersion) return Onboarding.None;
            Directory.CreateDirectory(stateDirectory);
            var replacement = marker + ".tmp";
            try
            {
                // The version is written and flushed to disk in a temporary file, then moved over
                // the marker, so the marker is replaced in one move rather than written in place.
                using (var stream = new FileStream(replacement, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = Encoding.UTF8.GetBytes(CurrentVersion);
                    stream.Write(bytes);
                    stream.Flush(true);
                }
                File.Move(replacement, marker, true);
            }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
            return previous is null ? Onboarding.First : Onboarding.Updated;
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine("Onboarding state skipped: " + exception.Message);
            return Onboarding.None;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder? name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, nint token, out nint path);

    private static string? PackageName()
    {
        // The first call passes a null buffer to learn the needed length. One result code means
        // the process has no package and returns null; any result other than the expected one
        // throws. The second call must return zero.
        uint length = 0;
        var result = GetCurrentPackageFullName(ref length, null);
        if (result == 15700) return null;
        if (result != 122) throw new IOException("Cannot identify application package.");
        var value = new StringBuilder((int)length);
        if (GetCurrentPackageFullName(ref length, value) != 0) throw new IOException("Cannot read package identity.");
        return value.ToString();
    }

    private static string StateDirectory(string? package)
    {
        var folder = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        // Resolves a known folder by its identifier; the returned string is freed in finally even
        // if converting it throws.
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(ref folder, 0x10000, 0, out var path));
        string local;
        try { local = Marshal.PtrToStringUni(path)!; }
        finally { Marshal.FreeCoTaskMem(path); }
        if (package is null) return Path.Combine(local, "SnipQueue.Onboarding");
        var parts = package.Split('_');
        var family = parts[0] + "_" + parts[4];
        return Path.Combine(local, "Packages", family, "LocalState", "Onboarding");
    }
}
