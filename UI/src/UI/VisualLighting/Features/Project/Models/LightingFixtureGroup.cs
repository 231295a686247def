/*
 * Holds a named list of lighting fixture items for display, marking whether it stands for a Revit
 * group and whether its header and a separator are shown.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed class LightingFixtureGroup : ObservableObject
    {
        public string GroupName { get; set; } = "";
        public bool IsRevitGroup { get; set; }
        public IReadOnlyList<LightingFixtureItem> Items { get; set; } = System.Array.Empty<LightingFixtureItem>();
        public bool ShowSeparator { get; set; }
        public bool ShowHeader { get; set; } = true;
    }
}
