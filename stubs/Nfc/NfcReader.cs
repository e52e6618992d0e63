// Stands in for the phone's NFC reader (Android's NfcAdapter): whether the phone has one and whether
// it is switched on can be set, and a tag can be held to it. A read waits for the next tag held, up to
// its time limit; as on a phone, a tag held while nothing reads is not read.
namespace NortaVan.Stubs.Nfc;

public sealed class NfcReader
{
    /// <summary>The phone's one reader.</summary>
    public static NfcReader Default { get; } = new();

    private readonly object _lock = new();
    private TaskCompletionSource<string>? _pending;

    public bool IsSupported { get; set; } = true;
    public bool IsEnabled { get; set; } = true;

    /// <summary>How many times the NFC settings screen was asked for.</summary>
    public int SettingsOpened { get; private set; }

    /// <summary>True while a read waits for a tag.</summary>
    public bool IsReading { get { lock (_lock) return _pending is not null; } }

    /// <summary>Holds a tag with this id to the reader; returns whether a read took it.</summary>
    public bool Hold(string tagId)
    {
        TaskCompletionSource<string>? pending;
        lock (_lock) { pending = _pending; _pending = null; }
        return pending?.TrySetResult(tagId) == true;
    }

    /// <summary>Ends the read in progress as if its time limit had passed with no tag.</summary>
    public void Expire()
    {
        TaskCompletionSource<string>? pending;
        lock (_lock) { pending = _pending; _pending = null; }
        pending?.TrySetException(new TimeoutException("No NFC tag was read in time."));
    }

    /// <summary>Waits for a tag and returns its id; TimeoutException after the time limit.</summary>
    public async Task<string> ReadAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!IsSupported) throw new NotSupportedException("This phone has no NFC reader.");
        if (!IsEnabled) throw new InvalidOperationException("NFC is switched off.");

        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            _pending?.TrySetCanceled();
            _pending = tcs;
        }

        using var timer = new CancellationTokenSource(timeout);
        using var _t = timer.Token.Register(() =>
        {
            lock (_lock) if (_pending == tcs) _pending = null;
            tcs.TrySetException(new TimeoutException("No NFC tag was read in time."));
        });
        using var _c = cancellationToken.Register(() =>
        {
            lock (_lock) if (_pending == tcs) _pending = null;
            tcs.TrySetCanceled(cancellationToken);
        });
        return await tcs.Task;
    }

    /// <summary>The NFC settings screen, where the user switches the reader on.</summary>
    public void OpenSettings() => SettingsOpened++;
}
