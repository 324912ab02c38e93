using System.Diagnostics;
using QualeNia.Core.Services;

namespace QualeNia.Cli;

/// <summary>
/// Linux releases: an installer is a shell script run with /bin/sh; a zip's QualeNia folder
/// replaces the folder this program runs from.
/// </summary>
public sealed class LinuxUpdateService : PlatformUpdateServiceBase
{
    protected override string PlatformId => "linux";

    protected override string InstallerExtension => ".sh";

    protected override string ExtractedBundleName => "QualeNia";

    protected override string InstallTargetPath =>
        InstallTargetResolver.ResolveWindowsInstallPath(AppContext.BaseDirectory);

    protected override void LaunchInstallerCore(string installerPath) =>
        Process.Start("/bin/sh", [installerPath])?.Dispose();

    /// <summary>
    /// A detached shell waits for this process to end, then moves the old folder aside to
    /// "&lt;target&gt;.old" and the bundle into its place.
    /// </summary>
    protected override void LaunchAtomicSwap(string extractedBundlePath, string installTargetPath)
    {
        const string script = """
            while kill -0 "$3" 2>/dev/null; do sleep 1; done
            rm -rf "$2.old" && mv "$2" "$2.old" && mv "$1" "$2"
            """;
        Process.Start("setsid", ["/bin/sh", "-c", script, "sh", extractedBundlePath, installTargetPath, Environment.ProcessId.ToString()])?.Dispose();
    }
}
