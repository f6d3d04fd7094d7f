/*
 * Collects text from any thread and passes it in batches to the append callback on the
 * dispatcher's thread. Append only adds to a locked buffer. A background-priority timer drains the
 * buffer each interval unless the defer check returns true. Flush and Dispose drain it at once,
 * and Dispose stops the timer first.
 */
using System.Text;
using System.Windows.Threading;

namespace welvatia.Utils;

public sealed class StreamingTextAppender : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<string> _append;
    private readonly Func<bool>? _shouldDefer;
    private readonly DispatcherTimer _timer;
    private readonly StringBuilder _buffer = new();
    private readonly object _bufferLock = new();
    private bool _disposed;

    public StreamingTextAppender(Dispatcher dispatcher, Action<string> append, int flushIntervalMs, Func<bool>? shouldDefer = null)
    {
        _dispatcher = dispatcher;
        _append = append;
        _shouldDefer = shouldDefer;
        // This constructor starts the timer.
        _timer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(Math.Max(1, flushIntervalMs)),
            DispatcherPriority.Background,
            (_, _) =>
            {
                // A null defer check counts as false; when it returns true, the text waits for a
                // later tick.
                if (_shouldDefer?.Invoke() != true)
                {
                    WritePending();
                }
            },
            dispatcher);
    }

    public void Append(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        lock (_bufferLock)
        {
            _buffer.Append(text);
        }
    }

    public void Flush() => OnUiThread(WritePending);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        OnUiThread(() =>
        {
            _timer.Stop();
            WritePending();
        });
    }

    private void WritePending()
    {
        string text;
        lock (_bufferLock)
        {
            if (_buffer.Length == 0)
            {
                return;
            }

            text = _buffer.ToString();
            _buffer.Clear();
        }

        // This runs after the lock is released, so Append on other threads does not wait for the
        // UI update.
        _append(text);
    }

    private void OnUiThread(Action action)
    {
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else if (!_dispatcher.HasShutdownStarted)
        {
            // Invoke waits for the action to finish; once shutdown has begun nothing runs, and
            // buffered text stays unwritten.
            _dispatcher.Invoke(action);
        }
    }
}
