/*
 * Installs process-wide crash handlers at startup and appends a plain-text report for each
 * unhandled exception to a per-user log file. UI-thread exceptions are logged and marked handled
 * so the app keeps running, unless they arrive faster than the burst limit allows, in which case
 * WPF's default handling takes over. Non-UI-thread exceptions are only logged, and unobserved task
 * exceptions are logged and then marked observed. All three handlers share WriteCrashLog, which
 * swallows its own failures.
 */
using welvatia.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace welvatia;

public partial class App : Application
{
    /// <summary>
    /// The folder under local application data is created on each write, so it does not need to
    /// exist beforehand.
    /// </summary>
    internal static readonly string CrashLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "welvatia",
        "logs",
        "welvatia-crash.log");

    private const int DispatcherExceptionBurstLimit = 20;
    private const int DispatcherExceptionBurstWindowSeconds = 30;
    /// <summary>
    /// Sliding window of UTC timestamps for recent UI-thread exceptions, with the oldest at the
    /// front of the queue.
    /// </summary>
    private readonly System.Collections.Generic.Queue<DateTime> _recentDispatcherExceptions = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before any handler is attached, so an exception thrown here is not written to the
        // crash log.
        AppChannelService.Initialize();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        base.OnStartup(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrashLog("UI线程未处理异常", e.Exception);
        var now = DateTime.UtcNow;
        _recentDispatcherExceptions.Enqueue(now);
        // Drops timestamps older than the window. With a limit of 20 and a 30-second window, the
        // 21st exception within 30 seconds leaves Handled false.
        while (_recentDispatcherExceptions.Count > 0 &&
               (now - _recentDispatcherExceptions.Peek()).TotalSeconds > DispatcherExceptionBurstWindowSeconds)
        {
            _recentDispatcherExceptions.Dequeue();
        }
        e.Handled = _recentDispatcherExceptions.Count <= DispatcherExceptionBurstLimit;
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may not be an Exception, so the cast can give null; WriteCrashLog logs
        // that case without a stack.
        WriteCrashLog(e.IsTerminating ? "进程终止异常(非UI线程)" : "AppDomain未处理异常", e.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("未被观察的任务异常", e.Exception);
        e.SetObserved();
    }

    private static void WriteCrashLog(string title, Exception? exception)
    {
        // Any failure here is swallowed, so writing the log can never raise a second exception
        // from inside a crash handler.
        try
        {
            var dir = Path.GetDirectoryName(CrashLogPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.AppendLine("====================");
            sb.AppendLine($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            sb.AppendLine($"版本: {typeof(App).Assembly.GetName().Version}");
            sb.AppendLine($"类型: {title}");
            var ex = exception;
            // Walks at most six levels of the InnerException chain, numbering each level from 0.
            for (var depth = 0; ex is not null && depth < 6; depth++, ex = ex.InnerException)
            {
                sb.AppendLine($"[{depth}] {ex.GetType().FullName}: {ex.Message}");
                sb.AppendLine(ex.StackTrace);
            }
            if (exception is null)
                sb.AppendLine("(非 CLR 异常，无堆栈)");
            sb.AppendLine();
            File.AppendAllText(CrashLogPath, sb.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }
}
