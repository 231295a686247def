/*
 * Maps project sections to the page types that show them and back, so navigation can pick a page
 * for a section and find the section of a shown page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Views.Pages;

internal static class ProjectSectionPages
{
    private static readonly IReadOnlyDictionary<ProjectSection, Type> PageTypesBySection =
        new Dictionary<ProjectSection, Type>
        {
            [ProjectSection.LevelsRooms] = typeof(LevelsAndRoomsPage),
            [ProjectSection.CalculationResults] = typeof(AnalysisResultsPage),
            [ProjectSection.LuminaireSchedule] = typeof(LightingFixturesPage),
            [ProjectSection.Materials] = typeof(MaterialPage),
            [ProjectSection.Visibility] = typeof(VisibilityPage),
            [ProjectSection.FloorPlans] = typeof(FloorPlansPage)
        };

    /// <summary>
    /// Built from the table above, so each page type must appear only once; a repeated type would
    /// make ToDictionary throw on first use.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, ProjectSection> SectionsByPageType =
        PageTypesBySection.ToDictionary(pair => pair.Value, pair => pair.Key);

    public static Type PageTypeFor(ProjectSection section)
    {
        // Sections without a page give null instead of throwing.
        return PageTypesBySection.TryGetValue(section, out Type pageType)
            ? pageType
            : null;
    }

    public static ProjectSection? SectionFor(Type pageType)
    {
        return pageType is not null && SectionsByPageType.TryGetValue(pageType, out ProjectSection section)
            ? section
            : null;
    }

    public static ProjectSection? SectionFor(object page)
    {
        // Matching uses the exact runtime type, so a null page or a subclass of a listed page
        // gives null.
        return SectionFor(page?.GetType());
    }
}
