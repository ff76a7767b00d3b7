using ReactiveUI.Primitives.Signals;

namespace ServiceLib.Events;

/// <summary>
/// A named stream of app events: publishers push values, views and services subscribe.
/// </summary>
public class EventChannel<T>
{
    private readonly Signal<T> _signal = new();

    public void Publish(T value) => _signal.OnNext(value);

    public IObservable<T> AsObservable() => _signal;
}

public static class EventChannelExtensions
{
    public static void Publish(this EventChannel<RxVoid> channel) => channel.Publish(RxVoid.Default);
}
