using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// The section names the page's section picker offers (BuildLevelFilterOptions). Its generated copy
    /// stood in ProjectViewModel.4.3, which is left out of the build; this is its source.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _levelFilterOptions = new List<string>();
}
