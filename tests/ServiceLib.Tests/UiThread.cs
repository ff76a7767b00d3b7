using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;

namespace ServiceLib.Tests;

internal static class UiThread
{
    /// <summary>
    /// The view models post their screen updates to RxSchedulers.MainThreadScheduler, which in the
    /// app is the window's dispatcher: one thread that runs the posts in the order made. Without a
    /// window it falls back to the task pool, which runs them in any order (an "off" posted after an
    /// "on" can land first). The tests get a main thread that keeps the app's order.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
        => RxSchedulers.MainThreadScheduler = new TaskPoolSequencer(new TaskFactory(new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler));
}
