/*
 * Subscribes an action to an observable so that each value runs on the WPF UI thread. The observer
 * posts values from other threads with BeginInvoke and runs them inline on the UI thread or when
 * there is no application dispatcher. It checks a disposed flag both before posting and before
 * delivering, so values queued before disposal are dropped. The returned handle sets that flag and
 * then ends the source subscription. Errors and completion are ignored.
 */
using System.Windows;

namespace ConnectorTester.Extensions;

internal static class ObservableUiExtensions
{
    public static IDisposable SubscribeOnUI<T>(this IObservable<T> source, Action<T> onNext)
    {
        var observer = new UiObserver<T>(onNext);
        return new UiSubscription<T>(observer, source.Subscribe(observer));
    }

    private sealed class UiObserver<T>(Action<T> onNext) : IObserver<T>, IDisposable
    {
        /// <summary>
        /// 0 while live and 1 once disposed; it is read with Volatile and set with Interlocked
        /// because OnNext can run on any thread.
        /// </summary>
        private int _disposed;
        private readonly Action<T> _onNext = onNext;

        public void OnNext(T value)
        {
            if (Volatile.Read(in _disposed) != 0)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Once dispatcher shutdown has begun, values are dropped instead of posted.
                if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
                {
                    _ = dispatcher.BeginInvoke(() => Deliver(value));
                }
            }
            else
            {
                Deliver(value);
            }
        }

        private void Deliver(T value)
        {
            // Checked again here because disposal can happen between posting a value and the
            // dispatcher running it.
            if (Volatile.Read(in _disposed) == 0)
            {
                _onNext(value);
            }
        }

        public void Dispose() => Interlocked.Exchange(ref _disposed, 1);

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }

    private sealed class UiSubscription<T>(UiObserver<T> observer, IDisposable subscription)
        : IDisposable
    {
        public void Dispose()
        {
            // The observer is silenced first, so values that arrive while the source unsubscribes
            // are discarded.
            observer.Dispose();
            subscription.Dispose();
        }
    }
}
