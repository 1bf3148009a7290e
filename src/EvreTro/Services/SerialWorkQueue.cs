namespace EvreTro.Services;

/// <summary>Runs queued actions one at a time, in order, off the calling thread.</summary>
public sealed class SerialWorkQueue
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    /// <summary>Completes once everything queued so far has run.</summary>
    public Task Completion
    {
        get { lock (_gate) return _tail; }
    }

    public void Enqueue(Action action)
    {
        lock (_gate)
        {
            _tail = _tail.ContinueWith(_ =>
            {
                try { action(); }
                catch (Exception ex) { StartupLog.Append("work", ex); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
