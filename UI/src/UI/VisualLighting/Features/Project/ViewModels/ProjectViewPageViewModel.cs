using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The Project page's Views section: the document's 3D views a session may start from, and the footer button that
/// makes a new working 3D view from the active one (activated in the host).
/// </summary>
public sealed class ProjectViewPageViewModel : IProjectViewPageContext
{
    private readonly RevitEventPump _revit;
    private readonly WorkingViewProvisioningService _provisioning;
    private readonly ILogger _logger;

    public ProjectViewPageViewModel(IProjectViewExportContext export, RevitEventPump revit, WorkingViewProvisioningService provisioning, ILogger logger)
    {
        Export = export;
        _revit = revit;
        _provisioning = provisioning;
        _logger = logger;
        CreateViewCommand = new AsyncRelayCommand(CreateViewAsync);
    }

    public IProjectViewExportContext Export { get; }

    public ICommand CreateViewCommand { get; }

    /// <summary>The views the section lists, by name.</summary>
    public ObservableCollection<ViewItem> Views { get; } = new();

    public async Task LoadAsync()
    {
        var views = await _revit.RunAsync(app => app.ActiveUIDocument?.Document is { } doc
            ? ViewItem.BuildSelectableList(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
            : new());
        Views.Clear();
        foreach (var view in views)
            Views.Add(view);
    }

    private async Task CreateViewAsync()
    {
        var activeViewId = await _revit.RunAsync(app => app.ActiveUIDocument?.Document?.ActiveView is View3D view ? view.Id.GetRevitIdValue() : -1L);
        if (activeViewId < 0)
            return;
        await _provisioning.ProvisionAsync(activeViewId, -1, _logger, activateOpenView: true);
        await LoadAsync();
    }
}
