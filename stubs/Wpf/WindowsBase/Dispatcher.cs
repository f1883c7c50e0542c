// Stand-in of WPF's dispatcher (WPF does not run here): there is no UI thread, so each call runs at
// once on the calling thread and its result or exception is handed back as a finished task.
namespace System.Windows.Threading;

public class DispatcherObject
{
    public Dispatcher Dispatcher { get; } = new();
}

public sealed class Dispatcher
{
    public DispatcherOperation InvokeAsync(Action callback) => InvokeAsync<object?>(() => { callback(); return null; });

    public DispatcherOperation<TResult> InvokeAsync<TResult>(Func<TResult> callback)
    {
        try { return new DispatcherOperation<TResult>(Task.FromResult(callback())); }
        catch (Exception e) { return new DispatcherOperation<TResult>(Task.FromException<TResult>(e)); }
    }
}

public class DispatcherOperation
{
}

public sealed class DispatcherOperation<TResult> : DispatcherOperation
{
    internal DispatcherOperation(Task<TResult> task) => Task = task;

    public Task<TResult> Task { get; }
}
