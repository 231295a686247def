using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Services;
using VelreBex.Revit;
using Wpf.Ui.Controls;
using MediaColor = System.Windows.Media.Color;
using View = Autodesk.Revit.DB.View;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The Project tab's Materials section: the materials of the elements shown in the active view, one row each with
/// its colour, reflectance and transmittance, filtered by the header's search box. The read runs on the Revit
/// thread through the event pump; the list is kept until the view changes or the cache is invalidated.
/// </summary>
public sealed partial class MaterialViewModel : ObservableObject, IProjectMaterialContext, IExportMaterialContext, IFilterViewModel
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;
    private List<MaterialDisplayItem> _allMaterials = new();
    /// <summary>The document (session hash) and view the list was read from; null when nothing valid is cached.</summary>
    private (int Document, long View)? _loadedFor;
    /// <summary>Counts invalidations, so a read that was running when the cache was invalidated is not kept as current.</summary>
    private int _cacheVersion;
    private Task? _loadTask;

    public MaterialViewModel(RevitEventPump revit, ILogger<MaterialViewModel>? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    /// <summary>The rows the page shows (the search applied).</summary>
    public ObservableCollection<MaterialDisplayItem> Materials { get; } = new();

    public bool HasMaterials => Materials.Count > 0;

    /// <summary>True while the host is read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isLoading;

    /// <summary>True while the rows are built from what was read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    private bool _isIndexing;

    public bool IsBusy => IsLoading || IsIndexing;

    [ObservableProperty]
    private string _statusText = string.Empty;

    #region IFilterViewModel

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveFilter))]
    private string _searchText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    public string SearchPlaceholder => "Search material";

    public string FilterLabel => "All Materials";

    public SymbolRegular FilterIconSymbol => SymbolRegular.Layer24;

    public bool HasActiveFilter => !string.IsNullOrWhiteSpace(SearchText);

    public string ResetFilterToolTip => "Clear the material search";

    ICommand IFilterViewModel.ResetFilterCommand => ResetFilterCommand;

    [RelayCommand]
    private void ResetFilter() => SearchText = string.Empty;

    #endregion

    /// <summary>
    /// Lists the materials of the active view. A load already running is joined; a list already read from the
    /// same view is kept unless <see cref="InvalidateCache"/> was called.
    /// </summary>
    public Task LoadFromRevitAsync() => _loadTask is { IsCompleted: false } ? _loadTask : _loadTask = LoadAsync();

    /// <summary>
    /// The export's load of the list: the same read, since the values the designer wrote back onto each material
    /// (its extensible storage) already win over the host's.
    /// </summary>
    public Task LoadFromRevitWithDesignerAsync(WarpDesignerDocument designerDocument) => LoadFromRevitAsync();

    /// <summary>Forgets the list, so the next load reads the host again.</summary>
    public void InvalidateCache()
    {
        _loadedFor = null;
        _cacheVersion++;
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var cachedFor = _loadedFor;
            var version = _cacheVersion;
            var read = await _revit.RunAsync(app => Read(app, cachedFor));
            if (read.Materials is null)
                return;

            IsIndexing = true;
            _allMaterials = read.Materials.Select(ToDisplayItem).ToList();
            _loadedFor = version == _cacheVersion ? read.Key : null;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Could not read the materials of the active view");
            _loadedFor = null;
            _allMaterials = new List<MaterialDisplayItem>();
            ApplyFilter();
            StatusText = "The materials could not be read from Revit.";
        }
        finally
        {
            IsIndexing = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// On the Revit thread: the active view's key and its materials; null materials when the list cached for that
    /// same view still holds.
    /// </summary>
    private static ((int Document, long View)? Key, IReadOnlyList<MaterialSnapshot>? Materials) Read(UIApplication app, (int Document, long View)? cachedFor)
    {
        var view = app?.ActiveUIDocument?.ActiveGraphicalView ?? app?.ActiveUIDocument?.ActiveView;
        if (view?.Document is null)
            return (null, Array.Empty<MaterialSnapshot>());

        var key = (view.Document.GetHashCode(), view.Id.Value);
        return cachedFor == key ? (key, null) : (key, ReadVisibleMaterials(view));
    }

    /// <summary>
    /// The materials (geometry and paint) of the view's visible model elements, each once with the number of
    /// elements using it, sorted by name. Elements hidden in the view and element types are not counted.
    /// </summary>
    internal static IReadOnlyList<MaterialSnapshot> ReadVisibleMaterials(View view)
    {
        var document = view?.Document;
        if (document is null)
            return Array.Empty<MaterialSnapshot>();

        var counts = new Dictionary<long, int>();
        foreach (var element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
        {
            if (element is Material)
                continue;

            var ids = element.GetMaterialIds(false).Concat(element.GetMaterialIds(true))
                .Select(id => id.Value)
                .Distinct();
            foreach (var id in ids)
                counts[id] = counts.TryGetValue(id, out var n) ? n + 1 : 1;
        }

        return counts
            .Select(pair => document.GetElement(new ElementId(pair.Key)) is Material material ? Snapshot(material, pair.Value) : null)
            .Where(snapshot => snapshot is not null)
            .OrderBy(snapshot => snapshot!.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList()!;
    }

    private static MaterialSnapshot Snapshot(Material material, int elementCount)
    {
        // Values Visual® Lighting wrote back onto the material win over what the host shows.
        WarpMaterial? stored = ExtensibleStorage.RetrieveWarpMaterial(material);
        var color = material.Color ?? new Autodesk.Revit.DB.Color(128, 128, 128);
        double reflectance = stored?.Reflectance ?? stored?.CalculatedReflectance ?? WarpUtilities.CalculateReflectanceFromColor(VelreBex.Export.Exporter.ConvertColor(color));
        double transmittance = stored?.Transmittance ?? material.Transparency / 100.0;
        return new MaterialSnapshot(material.Id.Value, material.Name ?? string.Empty, color.Red, color.Green, color.Blue,
            Math.Clamp(reflectance, 0, 1), Math.Clamp(transmittance, 0, 1), stored is not null, elementCount);
    }

    private static MaterialDisplayItem ToDisplayItem(MaterialSnapshot snapshot)
    {
        var brush = new SolidColorBrush(MediaColor.FromRgb(snapshot.Red, snapshot.Green, snapshot.Blue));
        brush.Freeze();
        // The originals are the shown (rounded) values, so a fresh row never reads as modified.
        var reflectance = Math.Round(snapshot.Reflectance, 3);
        var transmittance = Math.Round(snapshot.Transmittance, 3);
        return new MaterialDisplayItem
        {
            MaterialId = snapshot.MaterialId,
            Name = snapshot.Name,
            ElementCount = snapshot.ElementCount,
            OriginalColorBrush = brush,
            OriginalReflectanceValue = reflectance,
            OriginalTransmittanceValue = transmittance,
            ColorBrush = brush,
            HasWarpMaterial = snapshot.HasWarpMaterial,
            Reflectance = reflectance.ToString("0.###", CultureInfo.InvariantCulture),
            Transmittance = transmittance.ToString("0.###", CultureInfo.InvariantCulture),
            TransmittanceValue = transmittance,
        };
    }

    private void ApplyFilter()
    {
        var search = SearchText?.Trim();
        var shown = string.IsNullOrEmpty(search)
            ? _allMaterials
            : _allMaterials.Where(m => m.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase));

        Materials.Clear();
        foreach (var material in shown)
            Materials.Add(material);

        OnPropertyChanged(nameof(HasMaterials));
        StatusText = _allMaterials.Count == 0
            ? "No materials on the visible elements of this view."
            : Materials.Count == 0
                ? "No material matches the search."
                : Materials.Count == 1 ? "1 material" : $"{Materials.Count} materials";
    }
}
