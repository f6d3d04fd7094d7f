using System.Text;
using System.Windows.Threading;

namespace welvatia.Utils;

/// <summary>
/// Buffers streamed text from any thread and writes it on the UI thread in batches, one batch per
/// interval, so a fast stream does not lay the editor out once per chunk. A tick is skipped while
/// the defer check says so (a minimised window); <see cref="Flush"/> and <see cref="Dispose"/>
/// write whatever is left regardless.
/// </summary>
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
                if (_shouldDefer?.Invoke() != true)
                {
                    WritePending();
                }
            },
            dispatcher);
    }

    /// <summary>
    /// Thread-safe; the text is written on a later tick.
    /// </summary>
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

    /// <summary>
    /// Writes the buffered text now, on the UI thread.
    /// </summary>
    public void Flush() => OnUiThread(WritePending);

    /// <summary>
    /// Stops the timer and writes what is left, so a cancelled or failed stream keeps its text.
    /// </summary>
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
            _dispatcher.Invoke(action);
        }
    }
}
