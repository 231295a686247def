using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Services.ViewManagement;

/// <summary>The document's phases as the pages list them.</summary>
public static class PhaseService
{
    /// <summary>The document's phases in their order; empty (logged) when they cannot be read.</summary>
    public static IReadOnlyList<PhaseItem> LoadPhases(Document document, ILogger? logger, string context)
    {
        try
        {
            return document.Phases.Cast<Phase>().Select(p => new PhaseItem(p.Id.Value, p.Name)).ToList();
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "[{Context}] Could not read the document's phases", context);
            return Array.Empty<PhaseItem>();
        }
    }
}
