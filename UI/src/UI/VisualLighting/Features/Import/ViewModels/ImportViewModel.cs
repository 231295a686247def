using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Import.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services.Interfaces;
using VisualRevitAddin.Core.Warp;

namespace UI.VisualLighting.Features.Import.ViewModels;

/// <summary>
/// The Import page: a preview of the design Visual® Lighting sent back, scene by scene — the luminaires each scene
/// includes and, on the calculation-zones tab, each grid's results in that scene. The design is the export
/// session's (<see cref="IExportSceneDocumentContext.DesignerDocument"/>); the preview is rebuilt whenever the
/// session publishes another one. The Project tab reads the grid summaries through <see cref="IProjectImportContext"/>.
/// </summary>
public sealed partial class ImportViewModel : ObservableObject, IProjectImportContext
{
    private readonly IExportSceneDocumentContext _session;
    private readonly IAppearanceService _appearanceService;

    public ImportViewModel(IExportSceneDocumentContext session, IAppearanceService appearanceService)
    {
        _session = session;
        _appearanceService = appearanceService;
        _session.PropertyChanged += OnSessionPropertyChanged;
        Rebuild();
    }

    public WarpDesignerDocument DesignerDocument => _session.DesignerDocument;

    public bool HasSavedDesignerDocument => _session.HasSavedDesignerDocument;

    /// <summary>Each calculation grid of the design with its results (active scene) and its per-scene results.</summary>
    public IReadOnlyList<CalcGridSummary> CalcGridSummaries { get; private set; } = Array.Empty<CalcGridSummary>();

    /// <summary>Every scene of the design, in the design's order.</summary>
    public ObservableCollection<SceneNode> AvailablePreviewScenes { get; } = new();

    /// <summary>The scenes the page offers: the Revit scene only when the user has it created (settings).</summary>
    public IReadOnlyList<SceneNode> VisiblePreviewScenes { get; private set; } = Array.Empty<SceneNode>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedSceneCalcZones))]
    private SceneNode? _selectedPreviewScene;

    /// <summary>True while the calculation-zones tab shows, false for the luminaires tab.</summary>
    [ObservableProperty]
    private bool _isCalcZonesTabActive;

    /// <summary>
    /// The grids as the selected scene lights them: a grid's result in that scene where the design has one,
    /// else its overall result.
    /// </summary>
    public IReadOnlyList<CalcGridSummary> SelectedSceneCalcZones
    {
        get
        {
            var sceneId = SelectedPreviewScene?.Id;
            return CalcGridSummaries
                .Select(grid => grid.SceneSummaries.FirstOrDefault(scene => scene.SceneId == sceneId) is { } inScene
                    ? new CalcGridSummary(grid.Guid, grid.Name, inScene.Unit, inScene.HasResults, inScene.Avg, inScene.Min, inScene.Max)
                    {
                        Index = grid.Index,
                        SceneSummaries = grid.SceneSummaries
                    }
                    : grid)
                .ToList();
        }
    }

    private void OnSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DesignerDocument))
            Rebuild();
        else if (e.PropertyName == nameof(HasSavedDesignerDocument))
            OnPropertyChanged(nameof(HasSavedDesignerDocument));
    }

    private void Rebuild()
    {
        var document = DesignerDocument;
        CalcGridSummaries = ImportCalculationSummaryProjector.Build(document);

        var definitions = LuminaireDocumentIndex.BuildDefinitionLookup(document?.LuminaireDefinitions);
        AvailablePreviewScenes.Clear();
        foreach (var scene in document?.SceneDefinitions ?? new List<WarpSceneDefinition>())
        {
            var luminaires = (scene.IncludedLuminaireDefinitionSettings?.Keys ?? Enumerable.Empty<Guid>())
                .Where(definitions.ContainsKey)
                .Select(guid => new LuminaireDefNode(definitions[guid]));
            AvailablePreviewScenes.Add(new SceneNode(scene.Id, scene.Name, LuminaireDefinitionRules.IsRevitScene(scene), luminaires));
        }

        var useRevitScene = _appearanceService.Preferences.UseRevitScene;
        VisiblePreviewScenes = AvailablePreviewScenes.Where(scene => !scene.IsRevitScene || useRevitScene).ToList();

        // The scene shown before stays selected when the new design still offers it; else the design's active
        // scene, else the first one offered.
        var keepId = SelectedPreviewScene?.Id ?? document?.ActiveScene;
        SelectedPreviewScene = VisiblePreviewScenes.FirstOrDefault(scene => scene.Id == keepId)
            ?? VisiblePreviewScenes.FirstOrDefault(scene => scene.Id == document?.ActiveScene)
            ?? VisiblePreviewScenes.FirstOrDefault();

        OnPropertyChanged(nameof(DesignerDocument));
        OnPropertyChanged(nameof(CalcGridSummaries));
        OnPropertyChanged(nameof(VisiblePreviewScenes));
        OnPropertyChanged(nameof(SelectedSceneCalcZones));
    }
}
