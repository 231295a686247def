/*
 * Drives the right-hand properties panel by turning each selection event into property groups,
 * using the sub-entity handler when sub-entities are selected and the entity handler otherwise,
 * then pushing the result into the bound lists and visibility flags. When a selection holds
 * several entity types, the handler can offer a type chooser. The chosen type key survives a
 * repeat of the same IDs and is cleared when the IDs change. Edits raised by property groups are
 * written to their containers and committed as one change. Command ids from groups and the align
 * buttons are published as drawing commands. Each rebuild subscribes to the new groups before
 * unsubscribing from the previous ones.
 */
using DomainData;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Threading;
using UICore;
using UICore.Events;
using UIToolbars.PropertyPanels.Controllers;
using UIToolbars.PropertyPanels.EntityWrappers;
using UIToolbars.PropertyPanels.Handlers;
using UIToolbars.PropertyPanels.PropertyViews;
using UITheme;
using DomainData.Entity.Products;
using DomainLogic;

namespace UIToolbars.PropertyPanels;
using ProductSchedule = DomainLogic.Services.ProductSchedule;

public class PropertiesModel : BindableNaviableBase
{
    #region Private Fields
    private readonly IRegion region;
    private readonly IProjectData projectData;
    private readonly IEventAggregator eventAggregator;

    private const string viewName = "Properties";

    private List<PropertyGroup> propertyGroups;
    private List<PropertyInfo> actionProperties;
    private Visibility emptyStateVisibility;
    /// <summary>
    /// Type key of the mixed selection currently drilled into; null while the chooser is shown or
    /// after a reset, and it enables the apply-selection filter.
    /// </summary>
    private string activeMixedEntityTypeKey;
    private SubEntitySelection lastSubEntitySelection;
    /// <summary>
    /// Remembered so chooser commands, filtering and rebuilds can re-run against the same IDs; it
    /// starts empty, so the comparison in OnSelectionChanged never meets null.
    /// </summary>
    private Guid[] lastSelection;
    #endregion

    // ==========================================
    // Align
    //==========================================
    public DelegateCommand AlignHorizontal { get; private set; }
    public DelegateCommand AlignVertical { get; private set; }
    public DelegateCommand DistributeHorizontal { get; private set; }
    public DelegateCommand DistributeHorizontalUserSpacing { get; private set; }
    public DelegateCommand<MixedEntityTypeOption> SelectMixedEntityTypeCommand { get; private set; }
    public DelegateCommand BackToMixedSelectionCommand { get; private set; }
    public DelegateCommand ApplySelectionCommand { get; private set; }
    public DelegateCommand DistributeVertical { get; private set; }

    public Visibility AlignPanel
    {
        get
        {
            return alignPanel;
        }
        set
        {
            SetProperty(ref alignPanel, value);
        }
    }
    Visibility alignPanel = Visibility.Collapsed;
    private List<PropertyGroup> actionPropertyGroups = new();
    private List<MixedEntityTypeOption> mixedEntityTypes = new();

    #region Constructor and Initial Setup
    public PropertiesModel(IEventAggregator eventAggregator, IRegionManager regionManager, IProjectData data)
       : base(regionManager)
    {
        eventAggregator.GetEvent<SelectionEvent>()
            .Subscribe(OnSelectionChanged);
        eventAggregator.GetEvent<DrawingCommandEvent>().Subscribe(OnCommandStarted);

        // The region is assigned before the first UpdatePanel because AutoNavigate uses it; this
        // first update must not reach ResetMixedEntityNavigation, since ApplySelectionCommand is
        // only created further down.
        region = regionManager.Regions["Right"];
        this.eventAggregator = eventAggregator;
        this.projectData = data;
        lastSelection = [];
        UpdatePanel(lastSelection);
        // Set up the navigation region for this view
        NavigationRegion = "Right";
        NavigationDefault = viewName;

        // Initialize command properties
        AlignHorizontal = new (() => CommandFactory("alignhorizontal"));
        AlignVertical = new(() => CommandFactory("alignvertical"));
        DistributeHorizontal = new(() => CommandFactory("distributehorizontal"));
        DistributeVertical = new(() => CommandFactory("distributevertical"));
        DistributeHorizontalUserSpacing = new(() => CommandFactory("distributehorizontaluserspacing"));
        SelectMixedEntityTypeCommand = new(SelectMixedEntityType);
        BackToMixedSelectionCommand = new(ReturnToMixedSelection);
        ApplySelectionCommand = new(FilterSelection);
    }
    /// <summary>
    /// This handler also receives the commands this model publishes itself. Only these two ids
    /// clear the panel and the remembered selection, so the next selection event counts as new and
    /// resets mixed-type navigation.
    /// </summary>
    private void OnCommandStarted(DrawingCommand command)
    {
        if (command.Id == "editarrangement" || command.Id == "liveorient")
        {
            lastSelection = [];
            lastSubEntitySelection = null;
            ResetMixedEntityNavigation();
            UpdatePanel([]);
        }
    }
    /// <summary>
    /// Create a command activity and pass it on through the event aggregator.
    /// </summary>
    /// <param name="id"></param>
    private void CommandFactory(string id)
    {
        EventHelper.CommandFactory(eventAggregator, id);
    }

    #endregion

    /// <summary>
    /// Shows or hides the alignment properties panel in response to updated selection details.
    /// </summary>
    /// <param name="selectedIds">An array containing the identifiers of the selected entities. Used to determine whether the alignment panel should be visible based on the selection count and drawing entity type.</param>
    void ShowAlignPanel(Guid[] selectedIds)
    {
        // Visible only for three or more IDs when the first is a ProductInsert and everything
        // GetDrawingEntities returns for its drawing is a ProductInsert. For example, two inserts
        // stay collapsed, three inserts show the panel, and three items with one non-insert stay
        // collapsed.
        if (selectedIds.Length > 2)
        {
            if (projectData.GetEntity(selectedIds[0]) is ProductInsert pi)
            {
                if (projectData.GetDrawingEntities(pi.DrawingId, selectedIds)
                    .All(x => x is ProductInsert))
                {
                    AlignPanel = Visibility.Visible;
                    return;
                }
            }
        }
        AlignPanel = Visibility.Collapsed;
    }

    #region Selection and Navigation
    internal void OnSelectionChanged(Selection selected)
    {
        ThreadHelper.InvokeIfNecessary(() =>
        {
            // The comparison ignores order: [A,B] followed by [B,A] counts as the same and keeps
            // the drilled-in type key, while [A,B] followed by [A] resets it. The length check is
            // a quick exit before the set comparison.
            var sameSelection = selected.Ids.Length == lastSelection.Length &&
                selected.Ids.ToHashSet().SetEquals(lastSelection);
            // The key is read before lastSelection and the reset below overwrite the state it
            // depends on.
            var selectedTypeKey = sameSelection ? activeMixedEntityTypeKey : null;

            lastSelection = selected.Ids;
            lastSubEntitySelection = selected.SubEntitySelection;
            if (!sameSelection)
            {
                ResetMixedEntityNavigation();
            }
            UpdatePanelInternal(selected.Ids, selected.SubEntitySelection, selectedTypeKey);
            // Runs after the panel rebuild and uses only the raw IDs, not the sub-entity
            // selection.
            ShowAlignPanel(selected.Ids);
        });
    }

    public string Status
    {
        get
        {
            return status;
        }
        set
        {
            SetProperty(ref status, value);
        }
    }

    private void UpdatePanel(Guid[] selectedIds, SubEntitySelection subEnts = null)
    {
        UpdatePanelInternal(selectedIds, subEnts, null);
    }

    /// <summary>
    /// The old groups are captured first because ApplyPropertyHandlerResult replaces both group
    /// fields. Their handlers are removed only after the new groups have been wired.
    /// </summary>
    private void UpdatePanelInternal(Guid[] selectedIds, SubEntitySelection subEnts, string selectedTypeKey)
    {
        // Capture current property groups before updating (for proper event handler cleanup)
        var currentPropertyGroups = CaptureCurrentPropertyGroups();
             
        // Handle sub-entity properties or regular entity properties
        if (subEnts != null && subEnts.SubEntities.Count > 0)
        {
            HandleSubEntitySelection(subEnts, selectedTypeKey);
        }
        else
        {
            HandleRegularEntitySelection(selectedIds, selectedTypeKey);
        }

        // Clean up event handlers from the old property groups
        CleanupPropertyGroupEventHandlers(currentPropertyGroups);
    }

    private void HandleSubEntitySelection(SubEntitySelection subEnts, string selectedTypeKey)
    {
        // A new handler is built on every update, so no handler state carries over between
        // selections.
        var handler = new SubEntityPropertyHandler(projectData);
        var result = handler.HandleSubEntityProperties(subEnts, selectedTypeKey);
        ApplyPropertyHandlerResult(result);
    }

    private void HandleRegularEntitySelection(Guid[] selectedIds, string selectedTypeKey)
    {
        var handler = new EntityPropertyHandler(projectData);
        var result = handler.HandleEntityProperties(selectedIds, selectedTypeKey);
        ApplyPropertyHandlerResult(result);
    }

    /// <summary>
    /// Action groups are the distinct non-null parents of the action properties. Every such parent
    /// must be a PropertyGroup, because Cast throws otherwise.
    /// </summary>
    private void ApplyPropertyHandlerResult(PropertyHandlerResult result)
    {
        Selected = result.DisplayText;
        MixedEntityTypes = result.MixedEntityTypes;
        activeMixedEntityTypeKey = result.ActiveMixedEntityTypeKey;
        var children = result.ActionProperties
            .Select(p => p.Parent)
            .Distinct()
            .Where(g => g != null);
        actionPropertyGroups = children.Cast<PropertyGroup>().Distinct().ToList();

        // Handlers are attached before the lists are published to the view. Action groups only get
        // CommandStarted, not PropertyChanged.
        RegisterPropertyGroupEventHandlers(result.PropertyGroups);
        RegisterActionGroupEventHandlers(actionPropertyGroups);

        SelectionCount = result.SelectionCount;
        ActionProperties = result.ActionProperties;
        PropertyGroups = result.PropertyGroups;
        MixedEntityChooserVisibility = result.ShowMixedEntityChooser ? Visibility.Visible : Visibility.Collapsed;
        // The back button shows only when the view is drilled into one type, meaning the chooser
        // is hidden and a type key is active.
        BackToMixedSelectionVisibility =
            !result.ShowMixedEntityChooser && !string.IsNullOrEmpty(result.ActiveMixedEntityTypeKey)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Recomputed here because the PropertyGroups setter ran while the chooser visibility still
        // held its previous value.
        UpdateContentVisibility();
        AutoNavigate(result.HasSelection);
    }

    /// <summary>
    /// With a selection it navigates to the properties view. Without one, it navigates back only if
    /// the first active view's type name is "Properties", so other views open in the region are
    /// left alone.
    /// </summary>
    private void AutoNavigate(bool hasSelection)
    {
        // then auto navigate based on finds or not
        if (hasSelection)
        {
            region.RequestNavigate(viewName);
        }
        // if we are not navigating to the properties view and its active, then navigate back
        else if (region.ActiveViews?.FirstOrDefault()?.GetType().Name == viewName) NavigateBack();
    }

    /// <summary>
    /// Returns null when there is nothing to unhook, and cleanup then returns early. propertyGroups
    /// is null until the first update assigns it.
    /// </summary>
    private PropertyGroup[] CaptureCurrentPropertyGroups()
    {
        var allGroups = new List<PropertyGroup>();
        if (propertyGroups != null) allGroups.AddRange(propertyGroups);
        allGroups.AddRange(actionPropertyGroups);
        return allGroups.Count > 0 ? allGroups.ToArray() : null;
    }

    private void RegisterPropertyGroupEventHandlers(List<PropertyGroup> groups)
    {
        foreach (var group in groups)
        {
            group.PropertyChanged += EntityPropertyChanged;
            group.CommandStarted += Group_CommandStarted;
        }
    }

    private void CleanupPropertyGroupEventHandlers(PropertyGroup[] groups)
    {
        if (groups == null) return;
        foreach (var group in groups)
        {
            group.PropertyChanged -= EntityPropertyChanged;
            group.CommandStarted -= Group_CommandStarted;
        }
    }

    private void RegisterActionGroupEventHandlers(List<PropertyGroup> groups)
    {
        foreach (var group in groups)
        {
            group.CommandStarted += Group_CommandStarted;
        }
    }
    /// <summary>
    /// Empty ids are ignored; any other id is re-published as a DrawingCommand, which
    /// OnCommandStarted also receives.
    /// </summary>
    private void Group_CommandStarted(object sender, string e)
    {
        if(String.IsNullOrEmpty(e)) return;
        eventAggregator.GetEvent<DrawingCommandEvent>()
            .Publish(new DrawingCommand() { Id = e });
    }

    /// <summary>
    /// Rebuilds from the remembered IDs only, with no sub-entity selection and no type key, so the
    /// regular-entity path is taken.
    /// </summary>
    private void OnUndoChanged(UndoState obj)
    {
        ThreadHelper.InvokeIfNecessary(() =>
        {
            UpdatePanel(lastSelection);
        });
    }
    /// <summary>
    /// Only infos flagged as changed are applied. Every container receives the current value, and
    /// the object SetValue returns is tracked in one change labelled "Property Edit".
    /// </summary>
    private void EntityPropertyChanged(object sender, PropertyInfo e)
    {
        if (!e.Changed) return;

        var change = new EntityChange
        {
            Label = "Property Edit"
        };

        foreach (var container in e.GetPropertyContainers())
        {
            // A null current value skips that container. The change is still committed even if
            // nothing was tracked.
            if (e.GetCurrentValue() is not { } newValue)
                continue;
            var originalValue = container.SetValue(newValue);
            // For a Product edit on a Revit placeholder, the definition id is read after SetValue
            // has run. The insert is marked as a placeholder when that definition has no
            // VisualLuminaire property; for example, a definition without it gives
            // IsRevitPlaceholder = true.
            if(e.Name == "Product")
            {
                if(originalValue is RevitPlaceholderWrapper rpw)
                {
                    if (projectData.GetEntity<BaseProductDefinition>(rpw.ProductDefinitionId) is { } pd && rpw.GetEntity(projectData) is ProductInsert pi)
                    {
                        pi.IsRevitPlaceholder = !pd.HasProperty<VisualLuminaire>();
                    }
                }

            }
            if (originalValue is IEntity entity)
            {
                change.TrackChanged(entity);
            }
            else if (originalValue is IEntityWrap wrapper)
            {
                change.TrackChanged(wrapper.GetEntity(projectData));
            }
        }

        // Commits the single change and broadcasts the value CommitChange returns.
        var revit = projectData.CommitChange(change);
        eventAggregator.GetEvent<EntityChangedEvent>().Publish(revit);
    }
    #endregion
    public int SelectionCount { get; private set; }

    public List<MixedEntityTypeOption> MixedEntityTypes
    {
        get { return mixedEntityTypes; }
        private set { SetProperty(ref mixedEntityTypes, value); }
    }

    public Visibility MixedEntityChooserVisibility
    {
        get { return mixedEntityChooserVisibility; }
        private set { SetProperty(ref mixedEntityChooserVisibility, value); }
    }

    public Visibility PropertyContentVisibility
    {
        get { return propertyContentVisibility; }
        private set { SetProperty(ref propertyContentVisibility, value); }
    }

    public Visibility EmptyStateVisibility
    {
        get { return emptyStateVisibility; }
        private set { SetProperty(ref emptyStateVisibility, value); }
    }
    public Visibility BackToMixedSelectionVisibility
    {
        get { return backToMixedSelectionVisibility; }
        private set { SetProperty(ref backToMixedSelectionVisibility, value); }
    }

    /// <summary>
    /// Keeps the remembered selection and re-runs the handlers with the chosen type key, without
    /// resetting navigation.
    /// </summary>
    private void SelectMixedEntityType(MixedEntityTypeOption option)
    {
        if (option == null) return;

        UpdatePanelInternal(lastSelection, lastSubEntitySelection, option.TypeKey);
    }

    /// <summary>
    /// Does nothing unless more than one type is listed, then re-runs with no type key, as for a
    /// fresh mixed selection.
    /// </summary>
    private void ReturnToMixedSelection()
    {
        if (MixedEntityTypes.Count <= 1) return;

        UpdatePanelInternal(lastSelection, lastSubEntitySelection, null);
    }

    /// <summary>
    /// True only while a type key is active.
    /// </summary>
    private bool CanFilterSelection()
    {
        return !string.IsNullOrEmpty(activeMixedEntityTypeKey);
    }

    /// <summary>
    /// Groups the drawing entities of the first selected entity's drawing by type. It finds the
    /// group matching the active key and publishes that group's IDs as the new selection. It stops
    /// silently when there is no key, no selection, the first entity is not a drawing entity, or no
    /// group matches.
    /// </summary>
    private void FilterSelection()
    {
        if (string.IsNullOrEmpty(activeMixedEntityTypeKey) || lastSelection.Length == 0) return;

        if (projectData.GetEntity(lastSelection[0]) is not IDrawingEntity sourceEntity) return;

        var groups = MixedEntityTypeHelper.GroupEntities(projectData.GetDrawingEntities(sourceEntity.DrawingId, lastSelection).Cast<object>().ToList());
        var selectedType = groups.FirstOrDefault(x => x.Option.TypeKey == activeMixedEntityTypeKey);
        
        if (selectedType == null) return;

        // Each grouped entity must implement IEntity for the cast.
        var entitiesToSelect = selectedType.Entities.Cast<IEntity>().Select(e => e.Id).ToArray();
        eventAggregator.GetEvent<ToolbarSelectedEntsEvent>()
            .Publish(entitiesToSelect);
    }

    /// <summary>
    /// Clearing the key requires refreshing the apply command's can-execute state.
    /// ApplySelectionCommand must already exist when this runs.
    /// </summary>
    private void ResetMixedEntityNavigation()
    {
        activeMixedEntityTypeKey = null;
        ApplySelectionCommand.RaiseCanExecuteChanged();

        MixedEntityTypes = new List<MixedEntityTypeOption>();
        MixedEntityChooserVisibility = Visibility.Collapsed;
        BackToMixedSelectionVisibility = Visibility.Collapsed;
        UpdateContentVisibility();
    }

    /// <summary>
    /// Content shows when the chooser is hidden and at least one group exists. The empty state
    /// needs the chooser hidden, no active key, no groups and non-empty display text; for example,
    /// one entity with no properties and text "Wall" shows the empty state.
    /// </summary>
    private void UpdateContentVisibility()
    {
        PropertyContentVisibility =
            MixedEntityChooserVisibility != Visibility.Visible && (PropertyGroups?.Count ?? 0) > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        EmptyStateVisibility =
            MixedEntityChooserVisibility != Visibility.Visible && string.IsNullOrEmpty(activeMixedEntityTypeKey) && (PropertyGroups?.Count ?? 0) <= 0 && !string.IsNullOrEmpty(Selected)
                ? Visibility.Visible
                : Visibility.Collapsed;
    }

    /// <summary>
    /// Both visibilities depend on this text, so they are recomputed on every set.
    /// </summary>
    public string Selected
    {
        get { return selected; }
        set
        {
            SetProperty(ref selected, value);
            UpdateContentVisibility();
        }
    }
    string status = "Properties";
    /// <summary>
    /// Starts non-empty, so an update that yields no groups and no chooser can show the empty state
    /// even before any handler text arrives.
    /// </summary>
    string selected = "default";
    Visibility mixedEntityChooserVisibility = Visibility.Collapsed;
    Visibility propertyContentVisibility = Visibility.Collapsed;
    Visibility backToMixedSelectionVisibility = Visibility.Collapsed;

    /// <summary>
    /// Setting the groups recomputes content and empty-state visibility.
    /// </summary>
    public List<PropertyGroup> PropertyGroups
    {
        get
        {
            return propertyGroups;
        }
        set
        {
            SetProperty(ref propertyGroups, value);

            UpdateContentVisibility();
        }
    }
    public List<PropertyInfo> ActionProperties
    {
        get
        {
            return actionProperties;
        }
        set
        {
            SetProperty(ref actionProperties, value);
        }
    }

    //===========================================================================================================
    //Property Group Selection Methods
    //===========================================================================================================

    public List<BaseProductDefinition> GetLuminaires()
    {
        // Copies the active luminaires into a new list.
        return [.. ProductSchedule.GetActiveLuminaires(projectData)];
    }

    public List<Material> GetMaterials()
    {
        return [.. projectData.GetEntityType<Material>()];
    }

    /// <summary>
    /// Override materials come first, then regular materials, each sorted by name on its own. For
    /// example, overrides B and A with materials D and C give A, B, C, D.
    /// </summary>
    public List<IMaterial> GetOverrideMaterials()
    {
        List<IMaterial> materials = new();
        materials.AddRange(projectData.GetEntityType<OverrideMaterial>().OrderBy(x => x.Name).ToList());
        materials.AddRange(projectData.GetEntityType<Material>().OrderBy(x => x.Name).ToList());
        return materials;
    }
    public List<Category> GetCategories()
    {
        return [.. projectData.GetEntityType<Category>()];
    }
    public List<Level> GetLevels()
    {
        return [.. projectData.GetEntityType<Level>()];
    }
}
