// Stands in for the phone's UI thread and its message loop (Android's main Looper): one thread with a
// queue, a SynchronizationContext so page code's awaits resume on it, MAUI's IDispatcher/timers, and
// the animation ticker, all posting to that thread.
using System.Collections.Concurrent;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;

namespace NortaVan.Host;

/// <summary>The single UI thread: runs posted work in order; an exception in one item is printed, not fatal.</summary>
public sealed class UiThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly ConcurrentDictionary<Timer, byte> _timers = new();
    private int _pending;

    /// <summary>Runs on the UI thread whenever the queue has run empty.</summary>
    internal Action? Idle;
    internal Action<Exception> Error = e => Console.Error.WriteLine("ui: unhandled " + e);

    public UiThread()
    {
        Dispatcher = new UiDispatcher(this);
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public IDispatcher Dispatcher { get; }
    public bool IsCurrent => Thread.CurrentThread == _thread;
    /// <summary>True when nothing is queued and nothing is running.</summary>
    public bool IsIdle => Volatile.Read(ref _pending) == 0;

    public void Post(Action action)
    {
        Interlocked.Increment(ref _pending);
        try { _queue.Add(action); }
        catch (InvalidOperationException) { Interlocked.Decrement(ref _pending); } // stopped: dropped
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread after <paramref name="delay"/>.</summary>
    /// <remarks>With <paramref name="coalesce"/>, a tick is skipped while the previous one still waits in the queue.</remarks>
    internal Timer Schedule(TimeSpan delay, TimeSpan period, Action action, bool coalesce = false)
    {
        int queued = 0;
        bool once = period == Timeout.InfiniteTimeSpan;
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            if (once) Cancel(timer!);
            if (coalesce && Interlocked.Exchange(ref queued, 1) == 1) return;
            Post(() =>
            {
                Volatile.Write(ref queued, 0);
                action();
            });
        }, null, Timeout.Infinite, Timeout.Infinite);
        _timers[timer] = 0;
        timer.Change(delay, period);
        return timer;
    }

    internal void Cancel(Timer timer)
    {
        _timers.TryRemove(timer, out _);
        timer.Dispose();
    }

    public T Invoke<T>(Func<T> func)
    {
        if (IsCurrent) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    public Task<T> InvokeAsync<T>(Func<Task<T>> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () =>
        {
            try { tcs.SetResult(await func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { Error(e); }
            if (_queue.Count == 0)
            {
                try { Idle?.Invoke(); }
                catch (Exception e) { Error(e); }
            }
            Interlocked.Decrement(ref _pending);
        }
    }

    public void Dispose()
    {
        foreach (var t in _timers.Keys) Cancel(t);
        _queue.CompleteAdding();
        if (!IsCurrent) _thread.Join(TimeSpan.FromSeconds(5));
    }
}

internal sealed class UiSynchronizationContext(UiThread ui) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => ui.Post(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => ui.Invoke(() => { d(state); return 0; });
    public override SynchronizationContext CreateCopy() => this;
}

internal sealed class UiDispatcher(UiThread ui) : IDispatcher
{
    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        ui.Post(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ui.Schedule(delay, Timeout.InfiniteTimeSpan, action);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(ui);
}

internal sealed class UiDispatcherProvider(UiThread ui) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => ui.IsCurrent ? ui.Dispatcher : null;
}

internal sealed class UiDispatcherTimer(UiThread ui) : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        if (_timer != null) return;
        Timer? timer = null;
        timer = ui.Schedule(Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan, () =>
        {
            if (_timer != timer) return; // stopped meanwhile
            if (!IsRepeating) Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        });
        _timer = timer;
    }

    public void Stop()
    {
        if (_timer is { } t) ui.Cancel(t);
        _timer = null;
    }
}

/// <summary>The animation ticker: ticks about 60 times a second on the UI thread, never piling up.</summary>
internal sealed class UiTicker(UiThread ui) : ITicker
{
    private Timer? _timer;

    public int MaxFps { get; set; } = 60;
    public Action? Fire { get; set; }
    public bool IsRunning => _timer != null;
    public bool SystemEnabled => true;

    public void Start()
    {
        if (_timer != null) return;
        var period = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
        Timer? timer = null;
        timer = ui.Schedule(period, period, () =>
        {
            if (_timer == timer) Fire?.Invoke();
        }, coalesce: true);
        _timer = timer;
    }

    public void Stop()
    {
        if (_timer is { } t) ui.Cancel(t);
        _timer = null;
    }
}
