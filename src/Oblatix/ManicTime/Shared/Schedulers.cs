/*
 * One place that names the Rx task-pool scheduler for background work.
 */
using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared;

public static class Schedulers
{
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}
