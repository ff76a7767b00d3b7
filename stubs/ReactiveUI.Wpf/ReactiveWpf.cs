// Stand-in for ReactiveUI's WPF layer (not served by the registry): ReactiveUserControl<T> with a
// ViewModel dependency property, WhenActivated driven by Loaded/Unloaded, and the set-up that puts
// ReactiveUI's main-thread scheduler on the WPF dispatcher.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ReactiveUI.Binding;
using ReactiveUI.Primitives.Concurrency;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI;

/// <summary>A UserControl that is a ReactiveUI view of TViewModel; DataContext follows ViewModel.</summary>
public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : class
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
        typeof(TViewModel), typeof(ReactiveUserControl<TViewModel>),
        new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).DataContext = e.NewValue));

    public TViewModel? ViewModel
    {
        get => (TViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (TViewModel?)value;
    }
}

/// <summary>Activation of WPF elements: true on Loaded, false on Unloaded.</summary>
public sealed class WpfActivationForViewFetcher : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

    public IObservable<bool> GetActivationForView(IActivatableView view)
        => view is FrameworkElement fe ? new LoadedObservable(fe) : throw new ArgumentException("Not a WPF element", nameof(view));

    private sealed class LoadedObservable(FrameworkElement element) : IObservable<bool>
    {
        public IDisposable Subscribe(IObserver<bool> observer)
        {
            RoutedEventHandler loaded = (_, _) => observer.OnNext(true);
            RoutedEventHandler unloaded = (_, _) => observer.OnNext(false);
            element.Loaded += loaded;
            element.Unloaded += unloaded;
            if (element.IsLoaded)
            {
                observer.OnNext(true);
            }
            return new Detach(() =>
            {
                element.Loaded -= loaded;
                element.Unloaded -= unloaded;
            });
        }
    }

    private sealed class Detach(Action action) : IDisposable
    {
        private Action? _action = action;

        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }
}

public static class WpfReactiveSetup
{
    /// <summary>
    /// Called once on the UI thread at start: schedules ReactiveUI's main-thread work on the WPF
    /// dispatcher and registers the Loaded/Unloaded activation for views.
    /// </summary>
    public static void Initialize()
    {
        RxSchedulers.MainThreadScheduler = new SynchronizationContextSequencer(SynchronizationContext.Current!);
        Splat.AppLocator.CurrentMutable.RegisterConstant<IActivationForViewFetcher>(new WpfActivationForViewFetcher());
    }
}
