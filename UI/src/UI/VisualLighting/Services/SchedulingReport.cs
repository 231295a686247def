/*
 * Query runs the assigned QueryAction and gives its text, or empty when unset or null.
 */
using System;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>The scheduling report (see <see cref="ISchedulingReport"/>).</summary>
public sealed class SchedulingReport : ISchedulingReport
{
    public Func<string>? QueryAction { get; set; }

    public string Query() => QueryAction?.Invoke() ?? string.Empty;
}
