namespace QualeNia.Core.Services;

/// <summary>
/// The single-owner orchestrator that drains pending async work BEFORE the synchronous
/// installer launch step, then shuts down.
/// </summary>
/// <remarks>
/// All three injection points are the platform contract; the orchestrator is deliberately
/// platform-agnostic so tests can drive it without a UI dispatcher or Process.Start.
/// <c>drainAsync</c> is awaited, bounded by <c>drainTimeout</c>; <c>launch</c> dispatches to the
/// per-platform launcher; <c>shutdown</c> runs in the finally regardless of drain outcome so a
/// drain failure cannot keep the app open.
/// </remarks>
public static class InstallShutdownOrchestrator
{
    /// <summary>
    /// Upper bound on waiting for pending work before the installer starts; the installer is
    /// launched anyway once it elapses.
    /// </summary>
    public static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(5);

    public static Task DrainLaunchShutdownAsync(
        Func<Task> drainAsync,
        Action launch,
        Action shutdown,
        Action<string, Exception?> logError)
        => DrainLaunchShutdownAsync(drainAsync, launch, shutdown, logError, DefaultDrainTimeout);

    public static async Task DrainLaunchShutdownAsync(
        Func<Task> drainAsync,
        Action launch,
        Action shutdown,
        Action<string, Exception?> logError,
        TimeSpan drainTimeout)
    {
        try
        {
            try
            {
                // If drainAsync throws synchronously, the inner catch logs it and the launch still
                // runs.
                var drainTask = drainAsync();
                var winner = await Task.WhenAny(drainTask, Task.Delay(drainTimeout)).ConfigureAwait(false);
                // On timeout the drain task is left running and not awaited, so any later fault from
                // it is never observed here.
                if (winner != drainTask)
                {
                    logError($"Install drain exceeded {drainTimeout.TotalSeconds:0.#}s timeout; launching installer with possibly partial drain.", null);
                }
                else
                {
                    // Awaiting the completed task rethrows its fault into the inner catch, after
                    // which launch runs.
                    await drainTask.ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logError("Install drain threw; launching installer anyway.", ex);
            }
            launch();
        }
        catch (Exception ex)
        {
            logError("Installer launch threw.", ex);
        }
        finally
        {
            // Shutdown runs after success, timeout or any exception, including one thrown by
            // launch itself.
            shutdown();
        }
    }
}
