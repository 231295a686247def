using System.Collections.Generic;
using System.Linq;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>The work-plane grid choices of the zone analysis, one per lamp type.</summary>
public static class GridData
{
    public static IReadOnlyList<string> Choices { get; private set; } = new List<string>();

    public static void Initialize(int lampTypeCount) =>
        Choices = Enumerable.Range(1, System.Math.Max(0, lampTypeCount)).Select(i => "Grid " + i).ToList();
}
