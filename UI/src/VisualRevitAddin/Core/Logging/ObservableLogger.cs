using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace VisualRevitAddin.Core.Logging;

/// <summary>
/// A logger whose entries the add-in's log page shows: each entry is kept (up to
/// <see cref="MaxEntries"/>, oldest dropped first) and the text of all of them is a bindable property.
/// Entries are also handed on to the inner logger when one is given. As a logger provider it is the
/// logger of every category, so the add-in's own loggers write here too.
/// </summary>
public sealed partial class ObservableLogger : ObservableObject, ILogger, ILoggerProvider
{
    public const int MaxEntries = 2000;

    private readonly object gate = new();
    private readonly Queue<string> entries = new();
    private readonly ILogger? inner;

    public ObservableLogger() { }

    public ObservableLogger(ILogger? inner) { this.inner = inner; }

    /// <summary>Entries below this level are not kept.</summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    /// <summary>Every kept entry, one a line, oldest first.</summary>
    public string LogEntriesString
    {
        get { lock (gate) return string.Join(Environment.NewLine, entries); }
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner?.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= MinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        inner?.Log(logLevel, eventId, state, exception, formatter);
        if (!IsEnabled(logLevel)) return;
        var line = new StringBuilder()
            .Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(' ')
            .Append(logLevel.ToString().ToUpperInvariant()).Append(' ')
            .Append(formatter(state, exception));
        if (exception is not null) line.Append(" | ").Append(exception.GetType().Name).Append(": ").Append(exception.Message);
        lock (gate)
        {
            entries.Enqueue(line.ToString());
            while (entries.Count > MaxEntries) entries.Dequeue();
        }
        OnPropertyChanged(nameof(LogEntriesString));
    }

    public ILogger CreateLogger(string categoryName) => this;

    void IDisposable.Dispose() { }

    public void Clear()
    {
        lock (gate) entries.Clear();
        OnPropertyChanged(nameof(LogEntriesString));
    }
}
