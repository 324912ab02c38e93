using QualeNia.Core.ViewModels;

namespace QualeNia.Cli;

/// <summary>
/// The console the front end draws on. Every line goes out under one lock, so output from
/// background work never interleaves with the screen.
/// </summary>
public static class Terminal
{
    public static readonly object Lock = new();

    public static void Print(string text)
    {
        lock (Lock)
            Console.WriteLine(text);
    }

    /// <summary>
    /// Prints the question, then reads the next stdin line; null at the end of input.
    /// </summary>
    public static string? Ask(string question)
    {
        Print(question);
        return Console.ReadLine();
    }
}

/// <summary>
/// The console has no UI thread; a posted action runs at once, under the console's lock.
/// </summary>
public sealed class ConsoleDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        lock (Terminal.Lock)
            action();
    }
}

/// <summary>
/// Ticks on the thread pool every period, the first tick one period after Start.
/// </summary>
public sealed class ThreadingPeriodicTimer(TimeSpan period, Action tick) : IPeriodicTimer
{
    private readonly Timer _timer = new(_ => tick(), null, Timeout.Infinite, Timeout.Infinite);

    public void Start() => _timer.Change(period, period);

    public void Dispose() => _timer.Dispose();
}
