/*
 * Hands out numbered traces for category-tree loads and writes lines stamped with the load number,
 * elapsed milliseconds and step name. BeginLoad takes a fresh number; BeginStep makes a trace that
 * keeps that number but has its own clock, which StepOk and StepFail report against. A null logger
 * writes nothing, and a null trace falls back to load 0.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Debug trace of one category-tree load: a numbered load, its steps, how long each took, and how it
/// ended. Writes through the caller's logger at debug level (failures at error level).
/// </summary>
public static class CategoryTreeBootstrapLogger
{
    /// <summary>
    /// Shared by all loads and raised atomically, so concurrent loads get distinct numbers,
    /// starting at 1.
    /// </summary>
    private static int _loadCounter;

    /// <summary>One load (or one step of it) being traced.</summary>
    public sealed class Trace
    {
        internal Trace(int loadId, string name) { LoadId = loadId; Name = name; }
        public int LoadId { get; }
        public string Name { get; }
        /// <summary>
        /// Starts when the trace is made, so elapsed times count from BeginLoad or BeginStep.
        /// </summary>
        internal Stopwatch Clock { get; } = Stopwatch.StartNew();
    }

    public static Trace BeginLoad(ILogger logger)
    {
        var trace = new Trace(System.Threading.Interlocked.Increment(ref _loadCounter), "load");
        logger?.LogDebug("[CategoryTree #{Load}] load started", trace.LoadId);
        return trace;
    }

    /// <summary>
    /// The format follows the step name; its placeholders take args, which come after the three
    /// values Prepend puts first.
    /// </summary>
    public static void Step(ILogger logger, Trace trace, string step, string format = null, params object[] args) =>
        logger?.LogDebug("[CategoryTree #{Load} +{Ms}ms] {Step} " + Escape(format), Prepend(trace, step, args));

    public static Trace BeginStep(ILogger logger, Trace trace, string step)
    {
        logger?.LogDebug("[CategoryTree #{Load}] {Step} ...", trace?.LoadId ?? 0, step);
        return new Trace(trace?.LoadId ?? 0, step);
    }

    /// <summary>
    /// The message is joined into the template, so any braces in it act as placeholders.
    /// </summary>
    public static void StepOk(ILogger logger, Trace step, string message, string format = null, params object[] args) =>
        logger?.LogDebug("[CategoryTree #{Load} +{Ms}ms] {Step} ok: " + message + " " + Escape(format), Prepend(step, step?.Name, args));

    /// <summary>
    /// An error logger, when given, is used instead of the debug logger.
    /// </summary>
    public static void StepFail(ILogger logger, Trace step, Exception exception, ILogger errorLogger, string message) =>
        (errorLogger ?? logger)?.LogError(exception, "[CategoryTree #{Load} +{Ms}ms] {Step} failed: " + message,
            step?.LoadId ?? 0, step?.Clock.ElapsedMilliseconds ?? 0, step?.Name);

    public static void Failed(ILogger logger, Trace trace, Exception exception, ILogger errorLogger, string message) =>
        StepFail(logger, trace, exception, errorLogger, message);

    private static string Escape(string format) => format ?? string.Empty;

    private static object[] Prepend(Trace trace, string step, object[] args)
    {
        // Two args give five slots: load number, elapsed ms, step name, then the two args.
        var all = new object[3 + (args?.Length ?? 0)];
        all[0] = trace?.LoadId ?? 0;
        all[1] = trace?.Clock.ElapsedMilliseconds ?? 0;
        all[2] = step;
        args?.CopyTo(all, 3);
        return all;
    }
}
