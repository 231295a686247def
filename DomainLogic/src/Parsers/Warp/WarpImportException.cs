/*
 * Holds the outcome of import steps and the exception raised when an import fails. Results and
 * Result carry either a list of entities or a single entity, with a processed count and warning
 * and error messages. WarpImportException keeps per-key warning and error arrays and stores a
 * short text summary of them in Data under Summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DomainLogic.Parsers.Warp;

internal class Results<T> : IResult where T : class
{
    public int ProcessedCount { get; set; } = 0;
    public required string Name { get; init; }
    internal List<T> Entities { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}
internal class Result<T> : IResult where T : class
{
    internal T? Entity { get; set; }
    public int ProcessedCount { get; set; } = 0;
    public required string Name { get; init; }
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}
public class WarpImportException : Exception
{
    public WarpImportException(
        string message,
        Dictionary<string, string[]> warnings,
        Dictionary<string, string[]> errors)
        : base(message)
    {
        Warnings = warnings;
        Errors = errors;

        Source = "WarpParser";

        // The summary lists errors first, then warnings.
        Data["Summary"] = Summarize(errors, warnings);
    }

    public Dictionary<string, string[]> Warnings { get; set; }
    public Dictionary<string, string[]> Errors { get; set; }

    private static string Summarize(
        Dictionary<string, string[]> errors,
        Dictionary<string, string[]> warnings)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Errors:");
        sb.AppendLine(SummarizeIssues(errors));

        sb.AppendLine("Warnings:");
        sb.AppendLine(SummarizeIssues(warnings, 3));

        return sb.ToString();
    }

    /// <summary>
    /// Caps both the keys and the messages per key: errors show at most five keys with five
    /// messages each, and warnings three and three. A key with eight errors therefore prints its
    /// first five, comma-joined.
    /// </summary>
    private static string SummarizeIssues(
        Dictionary<string, string[]> issues,
        int limit = 5)
    {
        var sb = new StringBuilder();

        foreach (var kv in issues.Take(limit))
        {
            sb.AppendLine($"{kv.Key}: {string.Join(", ", kv.Value.Take(limit))}");
        }

        return sb.ToString();
    }
}
