/*
 * Shows the luminaire and calculation-area rows of a scene and writes user edits back to that
 * scene through a SceneController built over the same project data. SetupTable rebuilds the Lums
 * and Grids collections, detaching the old row handlers and attaching new ones so each row is
 * subscribed once. The isUpdatingTable flag silences those handlers during rebuilds and batch
 * edits. Row edits call UpdateScene, which sends a full snapshot of included luminaires and active
 * grids. Project entity changes trigger either a full rebuild or a calc-mode refresh on the UI
 * thread.
 */
using UIToolbars.Scenes;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using UICore;
using UICore.Events;
using Microsoft.Xaml.Behaviors;
using System;

namespace UIToolbars.Scenes;
using ProductSchedule = DomainLogic.Services.ProductSchedule;
internal class SceneViewModel : BindableNaviableBase
{
    private readonly IProjectData data;
    private readonly SceneController controller;
    private readonly IEventAggregator eventAggregator;
    private readonly List<HotKey> hotKeys;
    /// <summary>
    /// True while rows are rebuilt or batch-edited. The row handlers return early while it is set,
    /// so a single UpdateScene is sent afterwards instead of one per row change.
    /// </summary>
    private bool isUpdatingTable = false;
    private bool directOnly;
    private Visibility showTable;
    private Visibility showError;
    public ObservableCollection<SceneInfo> Scenes { get; set; }
    public ObservableCollection<LumInfo> Lums { get; set; }
    public ObservableCollection<GridInfo> Grids { get; set; }
    public List<LumInfo> SelectedLums { get; set; }
    public List<GridInfo> SelectedGrids { get; set; }
    public Visibility ShowTable
    {
        get => showTable;
        set => SetProperty(ref showTable, value);
    }
    public Visibility ShowError
    {
        get => showError;
        set => SetProperty(ref showError, value);
    }
    public DelegateCommand<string> BatchSetLumIncludedCommand { get; private set; }
    public DelegateCommand<string> BatchSetGridActiveCommand { get; private set; }
    public DelegateCommand CloseCommand { get; private set; }

    public Visibility ShowCalcModes { get; set; }

    /// <summary>
    /// Enables the batch command only when at least one luminaire row is selected.
    /// </summary>
    private bool CanExecuteBatchSetLumIncluded(string parameter)
    {
        return SelectedLums != null && SelectedLums.Any();
    }
    /// <summary>
    /// The parameter is expected to be "true" or "false". Any text that bool.TryParse rejects does
    /// nothing. With three rows selected, the loop makes three IsIncluded changes that the flag
    /// silences, and then one UpdateScene is sent.
    /// </summary>
    private void ExecuteBatchSetLumIncluded(string parameter)
    {
        if(bool.TryParse(parameter, out var isIncluded) && SelectedLums != null)
        {
            isUpdatingTable = true;
            foreach(var lum in SelectedLums)
            {
                lum.IsIncluded = isIncluded;
            }

            isUpdatingTable = false;
            UpdateScene();
        }
    }
    private bool CanExecuteBatchSetGridActive(string parameter)
    {
        return SelectedGrids != null && SelectedGrids.Any();
    }
    /// <summary>
    /// Works like the luminaire batch command, setting IsActive on the selected grid rows and then
    /// sending one UpdateScene.
    /// </summary>
    private void ExecuteBatchSetGridActive(string parameter)
    {
        if(bool.TryParse(parameter, out var isActive) && SelectedGrids != null)
        {
            isUpdatingTable = true;
            foreach(var grid in SelectedGrids)
            {
                grid.IsActive = isActive;
            }

            isUpdatingTable = false;
            UpdateScene();
        }
    }

    /// <summary>
    /// A SceneSettings change rebuilds the whole table for the active scene. A SceneDefinition
    /// change only re-syncs DirectOnly. Both run through InvokeIfNecessary because they touch bound
    /// collections and properties.
    /// </summary>
    private void Data_OnEntityChange(object sender, IEntityChange e)
    {
        if (e.ChangeHas<SceneSettings>())
        {
            ThreadHelper.InvokeIfNecessary(() => SetupTable(controller.GetActiveScene()?.Id));
        }
        else if (e.ChangeHas<SceneDefinition>())
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                var scene = controller.GetActiveScene();
                if (scene != null)
                {
                    // Any DisplayedValues other than exactly Direct yields false. The DirectOnly
                    // setter then calls UpdateCalcMode, which commits Dlo|Ifcq if the scene holds
                    // some other combination.
                    DirectOnly = scene.DisplayedValues == DomainData.Calc.Point.CalcValueType.Direct;
                }
            });
        }
    }

    public SceneViewModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator, UserAppSettings settings)
        : base(regionManager)
    {
        this.data = data;
        this.eventAggregator = eventAggregator;
        hotKeys = settings.HotKeys;
        // The controller reads and writes the same IProjectData whose OnEntityChange event is
        // subscribed below.
        controller = new SceneController(data);
        Scenes = new ObservableCollection<SceneInfo>();
        Lums = new ObservableCollection<LumInfo>();
        Grids = new ObservableCollection<GridInfo>();
        SelectedLums = new List<LumInfo>();
        SelectedGrids = new List<GridInfo>();
        BatchSetLumIncludedCommand = new DelegateCommand<string>(ExecuteBatchSetLumIncluded, CanExecuteBatchSetLumIncluded);
        BatchSetGridActiveCommand = new DelegateCommand<string>(ExecuteBatchSetGridActive, CanExecuteBatchSetGridActive);
        CloseCommand = new DelegateCommand(CloseSchedule);
        data.OnEntityChange += Data_OnEntityChange;
    }

    public override void OnNavigatedTo(NavigationContext navigationContext)
    {
        base.OnNavigatedTo(navigationContext);

        // Each navigation to this view rebuilds the table for whichever scene is active at that
        // moment.
        SetupTable(controller.GetActiveScene()?.Id);
    }
    /// <summary>
    /// Handlers are removed before Clear so that discarded SceneInfo objects stop calling back.
    /// Only the row whose Id equals the active scene's Id is marked IsActive.
    /// </summary>
    private void SetupScenes()
    {
        foreach (var scene in Scenes)
        {
            scene.PropertyChanged -= OnSceneInfoPropertyChanged;
        }

        Scenes.Clear();
        var scenes = controller.GetScenes();
        var activeScene = controller.GetActiveScene();

        Scenes.AddRange(scenes.Select(s => new SceneInfo()
        {
            Id = s.Id,
            Name = s.Name,
            IsActive = activeScene != null && s.Id == activeScene.Id,
        }));
        
        foreach (var scene in Scenes)
        {
            scene.PropertyChanged += OnSceneInfoPropertyChanged;
        }
    }

    public bool DirectOnly
    {
        get => directOnly;
        // UpdateCalcMode runs on every set, even when SetProperty sees no change. Its own
        // comparison prevents a redundant commit.
        set { SetProperty(ref directOnly, value); UpdateCalcMode(directOnly); }
    }

    private void UpdateCalcMode(bool isDirect)
    {
        var activeScene = controller.GetActiveScene();
        // Direct stands alone, while the other choice combines the Dlo and Ifcq flags.
        var calcMode = isDirect
            ? DomainData.Calc.Point.CalcValueType.Direct
            : DomainData.Calc.Point.CalcValueType.Dlo |
              DomainData.Calc.Point.CalcValueType.Ifcq;
        // Commits only when there is an active scene and its mode actually differs, so repeated
        // syncs do not create new changes.
        if (activeScene != null && activeScene.DisplayedValues != calcMode)
        {
            activeScene.DisplayedValues = calcMode;
            var change = new EntityChange("Change calc mode");
            change.TrackChanged([activeScene]);
            data.CommitChange(change);
        }
    }

    /// <summary>
    /// With no selectedScene, the active scene is displayed. If an id is given but matches no
    /// scene, displayedScene is null, every row is unchecked and every multiplier is 1.0.
    /// </summary>
    private void SetupTable(Guid? selectedScene)
    {

        try
        {
            ShowTable = Visibility.Visible;
            ShowError = Visibility.Collapsed;
            isUpdatingTable = true;
            var scenes = controller.GetScenes();
            var activeScene = controller.GetActiveScene();
            var displayedScene = activeScene;
            if (selectedScene.HasValue)
            {
                displayedScene = scenes.FirstOrDefault(x => x.Id == selectedScene);
            }

            foreach (var lum in Lums)
            {
                lum.PropertyChanged -= OnLumPropertyChanged;
            }

            foreach (var grid in Grids)
            {
                grid.PropertyChanged -= OnGridPropertyChanged;
            }

            Lums.Clear();
            Grids.Clear();

            var luminaires = new ProductSchedule(data);
            // Each schedule entry pairs a product with a count. A product counted 4 times that is
            // absent from the scene gives Quantity "4", IsIncluded false and Multiplier 1.0.
            var lums = luminaires.GetSchedule()
                .Select(l => new LumInfo()
                {
                    Id = l.Key.Id,
                    Label = l.Key.Label,
                    Catalog = l.Key.Catalog,
                    Quantity = l.Value.ToString(),
                    IsIncluded = displayedScene != null && displayedScene.IncludedLuminaireDefinitionSettings.ContainsKey(l.Key.Id),
                    Multiplier = displayedScene != null && displayedScene.IncludedLuminaireDefinitionSettings.ContainsKey(l.Key.Id)
                        ? displayedScene.IncludedLuminaireDefinitionSettings[l.Key.Id].SceneMultiplier
                        : 1.0f
                })
                .ToList();

            Lums.AddRange(lums);
            foreach (var lum in Lums)
            {
                lum.PropertyChanged += OnLumPropertyChanged;
            }

            var levels = data.GetEntityType<Level>();
            var regions = data.GetEntityType<DomainData.DrawingEntity.Region>();
            var grids = data.GetEntityType<CalcGrid>();
            var pathGrids = data.GetEntityType<CalcPath>();

            // These are left outer joins. Grids and paths are merged as ICalcArea, joined to a
            // region by ParentRegionId, then joined to a level by the region's Level.
            // DefaultIfEmpty keeps calc areas that have no matching region or level, leaving
            // RoomName or FloorName null.
            var gridRows = grids.Cast<ICalcArea>().Concat(pathGrids.Cast<ICalcArea>())
                .GroupJoin(regions,
                    grid => grid.ParentRegionId,
                    room => room.Id,
                    (grid, roomGroup) => new { grid, roomGroup })
                .SelectMany(
                    a => a.roomGroup.DefaultIfEmpty(),
                    (a, room) => new { a, room })
                .GroupJoin(levels,
                    a => a.room?.Level,
                    floor => floor.Id,
                    (a, floorGroup) => new { a, floorGroup })
                .SelectMany(
                    a => a.floorGroup.DefaultIfEmpty(),
                    (a, floor) => new GridInfo()
                    {
                        Id = a.a.a.grid.Id,
                        Name = a.a.a.grid.Label,
                        Detail = a.a.a.grid.Detail,
                        FloorName = floor?.Name,
                        RoomName = a.a.room?.Label,
                        IsActive = displayedScene != null && displayedScene.IncludedCalcAreas.Contains(a.a.a.grid.Id)
                    });

            // The join query is lazy and runs here, so any exception it raises is thrown inside
            // this try block.
            Grids.AddRange(gridRows);

            foreach (var grid in Grids)
            {
                grid.PropertyChanged += OnGridPropertyChanged;
            }

            // The flag does not guard UpdateCalcMode. A null displayedScene gives false and can
            // therefore commit Dlo|Ifcq to the active scene.
            DirectOnly = displayedScene?.DisplayedValues == DomainData.Calc.Point.CalcValueType.Direct;

            isUpdatingTable = false;
        }
        catch (Exception ex)
        {
            // On failure the rows are dropped and unsubscribed so that no partial table remains.
            // The exception is published and the error panel replaces the table.
            isUpdatingTable = false;
            foreach (var lum in Lums)
            {
                lum.PropertyChanged -= OnLumPropertyChanged;
            }

            foreach (var grid in Grids)
            {
                grid.PropertyChanged -= OnGridPropertyChanged;
            }

            Grids.Clear();
            Lums.Clear();

            eventAggregator.GetEvent<HandledExceptionEvent>().Publish(new HandledExceptionData { Exception = ex, Source = "SceneViewModel.SetupTable" });
            ShowTable = Visibility.Collapsed;
            ShowError = Visibility.Visible;
        }
    }

    private void OnLumPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (isUpdatingTable)
        {
            return;
        }

        // Only inclusion and multiplier edits change the scene, and other row properties are
        // ignored.
        if(e.PropertyName == nameof(LumInfo.IsIncluded) || e.PropertyName == nameof(LumInfo.Multiplier))
        {
            UpdateScene();
        }
    }
    private void OnGridPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (isUpdatingTable)
        {
            return;
        }

        // Only IsActive changes the scene's calc areas.
        if(e.PropertyName == nameof(GridInfo.IsActive))
        {
            UpdateScene();
        }
    }
    private void OnSceneInfoPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (isUpdatingTable)
        {
            return;
        }

        if (sender is SceneInfo sceneInfo)
        {
            if(e.PropertyName == nameof(SceneInfo.Name))
            {
                controller.UpdateSceneName(sceneInfo.Id, sceneInfo.Name);
            }

            // This runs for any IsActive change on the row, whether the new value is true or
            // false.
            if (e.PropertyName == nameof(SceneInfo.IsActive))
            {
                controller.SetActiveScene(sceneInfo.Id);
            }

            // Rebuilds every SceneInfo row, including the sender, so the IsActive flags again
            // mirror the controller.
            SetupScenes();
        }
    }

    /// <summary>
    /// With no active scene, nothing is sent and the edits remain only in the rows.
    /// </summary>
    public void UpdateScene()
    {
        var scene = controller.GetActiveScene();
        if (scene == null)
        {
            return;
        }

        // ToDictionary throws if two included rows share an Id.
        var includedLums = Lums.Where(l => l.IsIncluded)
            .ToDictionary(l => l.Id, l => new LuminaireParameters() { SceneMultiplier = l.Multiplier });
        var includedGrids = Grids.Where(g => g.IsActive)
            .Select(g => g.Id).ToList();
        controller.UpdateScene(scene.Id, includedLums, includedGrids);
    }

    private void CloseSchedule()
    {
        // Switches the "Main" region back to the designer view.
        regionManager.RequestNavigate("Main", nameof(Views.DesignerView));
    }

    /// <summary>
    /// Returns true whenever the key maps to EscapeCommand, even if the close command cannot
    /// execute. False lets the key pass on to other handlers.
    /// </summary>
    internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        var commandId = GetCommandIdForHotKey(keyValue, shiftPressed, ctrlPressed, altPressed);
        switch (commandId)
        {
            case "EscapeCommand":
                if (this.CloseCommand.CanExecute())
                {
                    this.CloseCommand.Execute();
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The first hot key whose key and all three modifier states match exactly wins. Ctrl+S does
    /// not match a hot key defined for S with no modifiers. Null falls through to the default case.
    /// </summary>
    private string GetCommandIdForHotKey(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        foreach (var hotKey in hotKeys)
        {
            if (hotKey.Key == keyValue && hotKey.ShiftPressed == shiftPressed && hotKey.CtrlPressed == ctrlPressed && hotKey.AltPressed == altPressed)
            {
                return hotKey.CommandName;
            }
        }
        return null;
    }
}
