/*
 * Exposes fixture-appearance state to the page. HideDemolished reads and writes through the
 * appearance service. On a real change it raises notifications for its dependent labels and filter
 * flags, then re-filters the fixture list. HasActiveFixtureFilters is a locally cached flag that
 * only this class can set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.Interfaces;
using View   = Autodesk.Revit.DB.View;
using Viewport = Autodesk.Revit.DB.Viewport;
using wf = System.Windows.Forms;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>Whether to hide demolished (or, without phasing, excluded) fixtures.
    /// Delegates to <see cref="ProjectFixtureAppearance"/>.
    /// </summary>
    public bool HideDemolished
    {
        get => _appearanceService.HideDemolished;
        set
        {
            // Setting the current value again returns early, so the appearance service is not
            // re-applied and the fixtures are not re-filtered.
            if (_appearanceService.HideDemolished == value) return;
            _appearanceService.ApplyHideDemolished(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(HideDemolishedLabel));
            OnPropertyChanged(nameof(HideDemolishedDescription));
            OnPropertyChanged(nameof(HasActiveFixtureFilters));
            OnPropertyChanged(nameof(HasActiveFilter));
            // Re-filtering comes after the notifications, so the filter runs with the service
            // already holding the new value.
            FilterLightingFixtures();
        }
    }

    /// <summary>True when any lighting fixture filter (demolished, generic photometry, or fixture search) is active.</summary>
    public bool HasActiveFixtureFilters
    {
        get => _hasActiveFixtureFilters;
        private set
        {
            if (_hasActiveFixtureFilters == value) return;
            _hasActiveFixtureFilters = value;
            OnPropertyChanged();
        }
    }
}
