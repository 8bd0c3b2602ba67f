/*
 * Fans values out to subscribed observers, with a single lock object guarding the observer list.
 * Each call copies the list under the lock and notifies outside it, so an observer may subscribe
 * or unsubscribe from inside its own callback. OnError or OnCompleted ends the subject once: it
 * sets a stopped flag, clears the list and notifies the captured observers. Any later subscriber
 * receives OnCompleted at once.
 */
namespace GarteBex.Immersive.Hub.Diagnostics;

/// <summary>
/// A simple, thread-safe in-memory subject for trace purpose.
/// This is an IObservable{T}, but there is NO support for IObserver{T} adaptation.
/// </summary>
public sealed class SimpleSubject<T> : IObservable<T>
{
    private readonly object _gate = new();
    private readonly List<IObserver<T>> _observers = [];
    /// <summary>
    /// Once this is true it stays true, so only the first of OnError or OnCompleted ever reaches
    /// observers.
    /// </summary>
    private bool _isStopped = false;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        lock (_gate)
        {
            if (_isStopped)
            {
                observer.OnCompleted();
                return EmptyDisposable.Instance;
            }

            _observers.Add(observer);
            // The Unsubscriber shares this list and lock, so disposing it removes the observer
            // under the same guard as Subscribe.
            return new Unsubscriber(_observers, observer, _gate);
        }
    }

    public void OnNext(T value)
    {
        // Take snapshot (avoid locks inside observers)
        IObserver<T>[] snapshot;
        lock (_gate)
        {
            // After a terminal call the list is empty, so OnNext then delivers to no one.
            snapshot = _observers.ToArray();
        }

        foreach (var o in snapshot)
            o.OnNext(value);
    }

    public void OnError(Exception error)
    {
        IObserver<T>[] snapshot;
        lock (_gate)
        {
            if (_isStopped) return;
            _isStopped = true;
            snapshot = _observers.ToArray();
            _observers.Clear();
        }
        foreach (var o in snapshot)
            o.OnError(error);
    }

    public void OnCompleted()
    {
        IObserver<T>[] snapshot;
        lock (_gate)
        {
            if (_isStopped) return;
            _isStopped = true;
            snapshot = _observers.ToArray();
            _observers.Clear();
        }
        foreach (var o in snapshot)
            o.OnCompleted();
    }

    private sealed class Unsubscriber(List<IObserver<T>> list, IObserver<T> observer, object gate)
        : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            lock (gate)
            {
                list.Remove(observer);
            }
            _disposed = true;
        }
    }

    private sealed class EmptyDisposable : IDisposable
    {
        public static readonly IDisposable Instance = new EmptyDisposable();
        public void Dispose() { }
    }
}
