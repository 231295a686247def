/*
 * Appends startup log events to a JSON-lines file named by start time and process id. Write
 * substitutes positional arguments into {Name} placeholders and records each name as a property
 * beside assembly and runtime details. It maps the level to a Serilog level name and serializes
 * one object per line.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using VisualRevitAddin.Core.Visual;

namespace VisualRevitAddin;

internal static class StartupLog
{
    /// <summary>
    /// Only word characters match inside braces, and arguments fill placeholders in order of
    /// appearance, not by name.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);
    private static readonly object WriteLock = new();

    /// <summary>
    /// Evaluated once, so every Write in this process appends to the same file.
    /// </summary>
    internal static string FilePath { get; } = Path.Combine(
        VisualProductPaths.RevitAddinDataDirectory,
        $"log_startup_{DateTime.Now:yyyyMMdd_HHmmss}_{Process.GetCurrentProcess().Id}.json");

    public static void Write(LogLevel level, Exception? exception, string messageTemplate, params object?[] args)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var addinAssembly = typeof(StartupLog).Assembly;
            var properties = new Dictionary<string, object?>
            {
                ["SourceContext"] = "VisualRevitAddin.Application",
                ["AddinVersion"] = addinAssembly.GetName().Version?.ToString(),
                ["AddinLocation"] = addinAssembly.Location,
                ["ClrVersion"] = Environment.Version.ToString(),
            };

            var index = 0;
            // Example: "Loaded {Count} in {Ms}" with args [3] renders "Loaded 3 in (null)" and
            // stores Count="3", Ms=null. A repeated name overwrites the earlier property, and
            // extra args are ignored.
            var message = Placeholder.Replace(messageTemplate, match =>
            {
                var value = index < args.Length ? args[index] : null;
                index++;
                properties[match.Groups[1].Value] = value?.ToString();
                return value?.ToString() ?? "(null)";
            });

            var logEvent = new Dictionary<string, object?>
            {
                ["Timestamp"] = DateTimeOffset.Now.ToString("O"),
                ["Level"] = SerilogLevel(level),
                ["MessageTemplate"] = messageTemplate,
                ["RenderedMessage"] = message,
                ["Properties"] = properties,
            };
            if (exception != null)
                logEvent["Exception"] = DescribeException(exception);

            var json = JsonSerializer.Serialize(logEvent);
            // Serializes appends from concurrent callers so lines do not interleave.
            lock (WriteLock)
                File.AppendAllText(FilePath, json + Environment.NewLine);
        }
        catch (Exception ex)
        {
            // Logging never throws to the caller, and the exception being logged is still written
            // to the trace.
            Trace.WriteLine($"Visual startup logging failed: {ex}\n{exception}");
        }
    }

    /// <summary>
    /// Critical, None and any other value map to "Fatal".
    /// </summary>
    private static string SerilogLevel(LogLevel level) => level switch
    {
        LogLevel.Trace => "Verbose",
        LogLevel.Debug => "Debug",
        LogLevel.Information => "Information",
        LogLevel.Warning => "Warning",
        LogLevel.Error => "Error",
        _ => "Fatal",
    };

    /// <summary>
    /// For a type-load failure, every loader exception is appended, with null entries shown as
    /// "(null)".
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        if (ex is ReflectionTypeLoadException typeLoadEx && typeLoadEx.LoaderExceptions is { Length: > 0 } loaderExceptions)
        {
            var detail = string.Join("\n", loaderExceptions.Select(e => e?.ToString() ?? "(null)"));
            return $"{typeLoadEx}\n\nLoaderExceptions:\n{detail}";
        }

        return ex.ToString();
    }
}
