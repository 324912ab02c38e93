using System.Diagnostics;
using System.Reflection;

namespace QualeNia.Core.Services;

public static class AppLauncher
{
    /// <summary>
    /// Opens the URL with the desktop's default handler.
    /// </summary>
    public static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}

public static class AppVersionProvider
{
    /// <summary>
    /// The informational version without its "+commit" suffix, else the assembly version as x.y.z.
    /// </summary>
    public static string GetAppVersion(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
            return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
