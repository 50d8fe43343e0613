/*
 * Provides helpers shared by the tests: a logger that records messages, a loopback HTTP server
 * that sends every request to one delegate, and uniquely named temporary folders. It also has a
 * base class that disposes the web applications a test built. Together they let tests use real
 * HTTP and file I/O without outside services.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Hosting;
using TELTATRO.Common.Logging;

namespace TELTATRO.ServiceInfrastructure.Tests;

/// <summary>
/// Keeps every entry so a test can read what was logged.
/// </summary>
internal sealed class RecordingErrorLogger : IErrorLogger
{
    /// <summary>
    /// A concurrent queue, because background pollers and subscribers may log from other threads
    /// while a test reads the entries.
    /// </summary>
    public ConcurrentQueue<string> Entries { get; } = new();

    public bool Contains(string text) => Entries.Any(e => e.Contains(text));

    public void AddToSystemLog(string message) => Entries.Enqueue(message);
    public void AddToSystemLog(string message, LogMetaData metaData) => Entries.Enqueue(message);
    /// <summary>
    /// A null message is stored as an empty string, so Contains never meets a null entry.
    /// </summary>
    public void AddToSystemLog(LogEntryTypes.TraceEventLog entry) => Entries.Enqueue(entry.Message ?? string.Empty);
    public void AddWarningToErrorLog(string message) => Entries.Enqueue(message);
    public void AddWarningToErrorLog(string message, LogMetaData metaData) => Entries.Enqueue(message);
    public void AddToErrorLog(Exception exception) => Entries.Enqueue(exception.Message);
    /// <summary>
    /// The message and the exception text are joined, so a test can match either part.
    /// </summary>
    public void AddToErrorLog(Exception exception, string message) => Entries.Enqueue(message + ": " + exception.Message);
    public void AddToErrorLog(Exception exception, LogMetaData metaData) => Entries.Enqueue(exception.Message);
    public void AddToErrorLog(Exception exception, string message, LogMetaData metaData) => Entries.Enqueue(message + ": " + exception.Message);
}

/// <summary>
/// A web server on a free loopback port that answers every request with the given delegate.
/// </summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private LoopbackServer(WebApplication app) => _app = app;

    /// <summary>
    /// Urls holds the bound address once the app has started. The trailing slash is normalized so
    /// callers can append a path directly.
    /// </summary>
    public string Url => _app.Urls.First().TrimEnd('/') + "/";

    public static async Task<LoopbackServer> Start(RequestDelegate handler)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 makes the operating system pick a free port, so several servers can run at the
        // same time.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // Run installs a terminal delegate, so every path and method reaches the handler.
        app.Run(handler);
        await app.StartAsync();
        return new LoopbackServer(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

internal static class TempFolder
{
    public static string Create()
    {
        // The GUID makes each folder name unique. The folders are not deleted afterwards.
        string path = Path.Combine(Path.GetTempPath(), "tsi-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

/// <summary>
/// Disposes the web applications a test started.
/// </summary>
public abstract class WebApplicationTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit calls DisposeAsync after each test, which disposes the tracked apps in the order they
    /// were added.
    /// </summary>
    private readonly List<WebApplication> _apps = [];

    protected WebApplication Track(WebApplication app)
    {
        _apps.Add(app);
        return app;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var app in _apps)
        {
            await app.DisposeAsync();
        }
    }
}
