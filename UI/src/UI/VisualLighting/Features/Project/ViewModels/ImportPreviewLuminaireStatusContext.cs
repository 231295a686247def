using System;
using System.Collections.Generic;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// What the import preview needs to tell each luminaire's status: the Revit luminaires the designer document
    /// replaced, the per-type and per-definition section-box counts, and the native alias group roots.
    /// </summary>
    public sealed record ImportPreviewLuminaireStatusContext(
        LightingFixtureFilter.ReplacedRevitLuminaireIdentity Replacements,
        Dictionary<long, LightingFixtureViewBoundsCount> TypeResults,
        Dictionary<Guid, LightingFixtureViewBoundsCount> DefinitionResults,
        Dictionary<Guid, Guid> IdentityMappings);
}
