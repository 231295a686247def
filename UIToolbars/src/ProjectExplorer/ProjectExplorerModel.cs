using System;
using System.Collections.ObjectModel;
using System.Linq;
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using UICore;
using UICore.Events;

namespace UIToolbars.ProjectExplorer;

/// <summary>
/// View model of the project explorer (left panel): a tree of the project's saved views, its
/// levels (a level isolates that floor), its categories (display and calculation setting) and its
/// materials. The search box filters the tree by name; picking a node selects its entity, opens
/// the view or clips to the level.
/// </summary>
public class ProjectExplorerModel : BindableNaviableBase
{
    private readonly IProjectData data;
    private readonly IEventAggregator eventAggregator;
    private string search = string.Empty;
    private Guid? selectedItem;
    private View? selectedView;

    public ProjectExplorerModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator)
        : base(regionManager)
    {
        this.data = data;
        this.eventAggregator = eventAggregator;
        ExtentsCommand = new DelegateCommand(() =>
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState { CameraAction = CameraAction.ZoomAll }));
        eventAggregator.GetEvent<ProjectExplorerClearSelectionEvent>().Subscribe(() =>
        {
            selectedItem = null;
            foreach (var root in Items) root.Select(null);
        });
    }

    public ObservableCollection<ExplorerInfo> Items { get; } = new();

    /// <summary>Zooms the drawing to everything in it.</summary>
    public DelegateCommand ExtentsCommand { get; }

    public override void OnNavigatedTo(NavigationContext navigationContext) => BuildTree();

    /// <summary>Filters the tree: matching nodes and the path down to them stay visible.</summary>
    public string Search
    {
        get => search;
        set
        {
            if (!SetProperty(ref search, value ?? string.Empty)) return;
            foreach (var root in Items) root.Search(search);
        }
    }

    /// <summary>The entity picked in the tree, selected in the drawing too.</summary>
    public Guid? SelectedItem
    {
        get => selectedItem;
        set
        {
            if (!SetProperty(ref selectedItem, value) || value is null) return;
            eventAggregator.GetEvent<SelectionEvent>().Publish(new Selection(new[] { value.Value }, true));
        }
    }

    /// <summary>The level whose bounds <see cref="SelectedBounds"/> isolates.</summary>
    public Guid SelectedLevel { get; set; }

    /// <summary>Clips the drawing to the picked level's bounds.</summary>
    public BoundingBox? SelectedBounds
    {
        set
        {
            eventAggregator.GetEvent<ViewChangedEvent>().Publish(new DisplayState
            {
                CameraAction = CameraAction.OpenView,
                SelectedLevel = data.GetEntity<Level>(SelectedLevel),
                ClippingBounds = value,
            });
        }
    }

    /// <summary>Opens a saved view: its display state is applied to the drawing.</summary>
    public View? SelectedView
    {
        get => selectedView;
        set
        {
            selectedView = value;
            if (value?.ViewDisplayState is { } state)
            {
                state.CameraAction = CameraAction.OpenView;
                eventAggregator.GetEvent<ViewChangedEvent>().Publish(state);
            }
        }
    }

    /// <summary>Stores a category's display and calculation setting as one tracked change.</summary>
    internal void CategoryChanged(Guid id, bool displayed, Category.CalculationSetting setting)
    {
        var category = data.GetEntity<Category>(id);
        if (category == null) return;
        if (category.IsDisplayed == displayed && category.CalcSetting == setting) return;
        category.IsDisplayed = displayed;
        category.CalcSetting = setting;
        var change = new EntityChange { Label = "Category Changed" };
        change.TrackChanged(new[] { category });
        data.CommitChange(change);
        eventAggregator.GetEvent<CategoryVisibilityEvent>().Publish(new[]
        {
            new CategoryVisiblityChanged { CategoryId = id, Name = category.Label, IsVisible = displayed }
        });
    }

    /// <summary>Rebuilds the tree, keeping which nodes were expanded.</summary>
    internal void BuildTree()
    {
        var expanded = Items.SelectMany(i => i.GetExpanded()).ToList();
        Items.Clear();

        var views = Node("Views");
        foreach (var view in data.GetEntityType<View>().OrderBy(v => v.Label))
            views.Children.Add(new ExplorerInfoViews { Name = view.Label, View = view, Parent = views, ViewModel = this });

        var levels = Node("Levels");
        foreach (var level in data.GetEntityType<Level>().OrderBy(l => l.Elevation))
            levels.Children.Add(new ExplorerInfoBounds { Name = level.Name, LevelId = level.Id, Parent = levels, ViewModel = this });

        var categories = Node("Categories");
        foreach (var category in data.GetEntityType<Category>().OrderBy(c => c.Label))
        {
            var node = new ExplorerInfoCategory(ExplorerInfoCategory.GetCombined(category.CalcSetting, category.IsDisplayed))
            {
                Id = category.Id, Name = category.Label, Parent = categories, ViewModel = this,
            };
            node.Displayed = category.IsDisplayed;
            categories.Children.Add(node);
        }

        var materials = Node("Materials");
        foreach (var material in data.GetEntityType<Material>().OrderBy(m => m.Name))
            materials.Children.Add(new ExplorerInfoMaterial { Id = material.Id, Name = material.Name, Color = material.Color, Parent = materials, ViewModel = this });

        foreach (var root in new[] { views, levels, categories, materials })
        {
            root.Expand(expanded);
            if (!string.IsNullOrEmpty(search)) root.Search(search);
            Items.Add(root);
        }
        if (selectedItem is Guid id)
            foreach (var root in Items) root.Select(id);
    }

    private ExplorerInfo Node(string name) => new() { Name = name, ViewModel = this };
}
