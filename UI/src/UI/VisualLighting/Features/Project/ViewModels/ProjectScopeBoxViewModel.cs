/*
 * Lists the active document's scope boxes for a drop-down and, when one is picked, sets it as the
 * volume-of-interest crop of the active 3D view. LoadScopeBoxOptionsAsync queries the host through
 * the RevitEventPump and refills ScopeBoxOptions, with IsScopeBoxLoading raised around the refill
 * so the combo is disabled meanwhile. Setting SelectedScopeBox starts a host transaction without
 * awaiting it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Services;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The scope-box drop-down of the Project page and the guided section-box step ("Apply an existing Scope Box"):
/// the document's scope boxes, read on the Revit thread; choosing one assigns it to the active 3D view.
/// </summary>
public sealed partial class ProjectScopeBoxViewModel : ObservableObject, IProjectScopeBoxContext
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;

    public ProjectScopeBoxViewModel(RevitEventPump revit, ILogger? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    public ObservableCollection<ScopeBoxOption> ScopeBoxOptions { get; } = new();

    /// <summary>The list only changes while this is true, so its end tells the list's readers.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScopeBoxComboEnabled), nameof(IsScopeBoxComboVisible))]
    private bool _isScopeBoxLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowScopeBoxInfoBar))]
    private string _scopeBoxStatusMessage = string.Empty;

    private ScopeBoxOption _selectedScopeBox;

    public ScopeBoxOption SelectedScopeBox
    {
        get => _selectedScopeBox;
        set
        {
            // SetProperty returns false when the same option is picked again, so re-picking does
            // not reapply it; a null value is stored but applies nothing.
            if (!SetProperty(ref _selectedScopeBox, value) || value is null)
                return;
            _revit.RunAsync(app =>
            {
                // With no open document, or an active view that is not 3D, the pick is dropped
                // without any message.
                if (app.ActiveUIDocument?.Document is not { } doc || doc.ActiveView is not View3D view)
                    return;
                using var transaction = new Transaction(doc, "Apply Scope Box");
                transaction.Start();
                // If the view lacks this parameter, nothing is set but the empty transaction still
                // commits.
                view.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.Set(RevitIdHelper.FromLong(value.ElementId));
                transaction.Commit();
            }).FireAndForget(_logger, "Apply scope box");
        }
    }

    public bool IsScopeBoxComboVisible => ScopeBoxOptions.Count > 0;

    public bool IsScopeBoxComboEnabled => !IsScopeBoxLoading && ScopeBoxOptions.Count > 0;

    public bool ShowScopeBoxInfoBar => !string.IsNullOrEmpty(ScopeBoxStatusMessage);

    public InfoBarSeverity ScopeBoxInfoBarSeverity => InfoBarSeverity.Informational;

    public async Task LoadScopeBoxOptionsAsync()
    {
        IsScopeBoxLoading = true;
        try
        {
            // Runs on the host thread; without a document the result is an empty list, which then
            // shows the "no Scope Box" message. Boxes are sorted by element name.
            var options = await _revit.RunAsync(app => app.ActiveUIDocument?.Document is { } doc
                ? new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType()
                    .OrderBy(e => e.Name).Select(e => new ScopeBoxOption(e.Name, e.Id.GetRevitIdValue())).ToList()
                : new());
            // The old options are cleared only after the query returns, so a query that throws
            // leaves the previous list in place.
            ScopeBoxOptions.Clear();
            foreach (var option in options)
                ScopeBoxOptions.Add(option);
            ScopeBoxStatusMessage = options.Count == 0 ? "This project has no Scope Box." : string.Empty;
        }
        finally
        {
            // Reset in finally, so the combo is enabled again even when the query throws; the
            // exception still reaches the caller.
            IsScopeBoxLoading = false;
        }
    }
}
