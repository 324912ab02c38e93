using QualeNia.Core.Services;

namespace QualeNia.Core.ViewModels;

/// <summary>
/// Appends time-stamped lines to one log file a day under the data folder.
/// </summary>
public static class ViewModelLog
{
    private static readonly object WriteLock = new();

    public static string LatestLogFilePath => Path.Combine(
        CoreStorageService.AppDataDirectory, "logs", $"qualenia-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex}");

    /// <summary>
    /// The last 200 lines of today's log, or empty when there is none yet.
    /// </summary>
    public static string ReadLatestLogFile()
    {
        var path = LatestLogFilePath;
        lock (WriteLock)
        {
            return File.Exists(path)
                ? string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(200))
                : string.Empty;
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            var path = LatestLogFilePath;
            lock (WriteLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // A log that cannot be written never stops the caller.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
