using System;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The scheduling report of the project: its owner supplies the function that builds the report
/// text; <see cref="Query"/> runs it.
/// </summary>
public interface ISchedulingReport
{
    /// <summary>Builds the report text; null until the owner sets it.</summary>
    Func<string>? QueryAction { get; set; }

    /// <summary>The report built by <see cref="QueryAction"/>, empty when none is set.</summary>
    string Query();
}
