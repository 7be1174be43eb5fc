/*
 * Each Task call starts a stopwatch, and disposing it adds one run and the elapsed time to a
 * process-wide total for that name. ProfilerController.Stop writes all the totals, sorted by name,
 * as one log line.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Counts the runs and the time of named tasks; ProfilerController writes the totals to the log.
/// </summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Totals = new();

    /// <summary>
    /// The name defaults to the calling member.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string name = "", string? details = null)
    {
        return new ProfilerTask(name);
    }

    public static IDisposable NewTask(string name, string? details)
    {
        return Task(name, details);
    }

    private sealed class ProfilerTask(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose()
        {
            // The first disposal for a name stores (1, elapsed), and later ones add to both parts;
            // runs of 5 ms and 7 ms give (2, 12 ms).
            Totals.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
        }
    }
}

public static class ProfilerController
{
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        // An entry reads like "Load 2x 12 ms", with the milliseconds rounded to a whole number.
        ApplicationLog.WriteInfo("Profile after " + getAppTime() + ": " + string.Join(", ",
            Profiler.Totals.OrderBy(a => a.Key).Select(a => $"{a.Key} {a.Value.Count}x {a.Value.Total.TotalMilliseconds:0} ms")));
    }
}
