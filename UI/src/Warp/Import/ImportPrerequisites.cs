using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;

using System.Collections.Generic;

namespace Warp.Import;

/// <summary>
/// Authoring prerequisites that a plugin import needs in the active Revit project:
/// resolving the Generic Model and Lighting Fixture family templates and requiring a
/// writable shared parameter file.
/// </summary>
public static class ImportPrerequisites
{
    // Candidate filenames in the host's installed-template location (FamilyTemplatePath),
    // tried in order; the metric names are a fallback for installations that ship them.
    private static readonly string[] GenericModelTemplateNames =
        { "Generic Model.rft", "Metric Generic Model.rft" };

    private static readonly string[] LightingFixtureTemplateNames =
        { "Lighting Fixture.rft", "Metric Lighting Fixture.rft" };

    /// <summary>
    /// Resolves template and shared-parameter prerequisites immediately before an import
    /// writes geometry or shared parameter data.
    /// </summary>
    public static void Require(ILogger? logger = null)
    {
        // Both templates are resolved before the shared parameter file is checked, so a missing
        // template is met first. The resolved paths are not kept here.
        ResolveGenericModelTemplate(logger);
        ResolveLightingFixtureTemplate(logger);
        VisualLightingSharedParameter.RequireWritableSharedParameterFile(logger);
    }

    /// <summary>See <see cref="Require"/>. Resolves the Generic Model template.</summary>
    internal static string? ResolveGenericModelTemplate(ILogger? logger = null) =>
        ResolveTemplate(GenericModelTemplateNames, logger);

    /// <summary>See <see cref="Require"/>. Resolves the Lighting Fixture template.</summary>
    internal static string? ResolveLightingFixtureTemplate(ILogger? logger = null) =>
        ResolveTemplate(LightingFixtureTemplateNames, logger);

    private static string? ResolveTemplate(IReadOnlyList<string> candidateFileNames, ILogger? logger)
    {
        // Read at call time, so the template folder and version number describe the running host.
        var application = RevitApiContext.Application;
        return FamilyTemplateLocator.ResolveRequired(
            application.FamilyTemplatePath, application.VersionNumber, candidateFileNames, logger);
    }
}
