using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DomainData.Entity.Products;
using Prism.Mvvm;

namespace UIDrawing.SymbolDesigner.Tree;

/// <summary>What the tree asks the designer to select: a node (null clears) and whether its descendants come too.</summary>
public sealed class SymbolTreeSelectionRequest
{
    public SymbolTreeSelectionRequest(SymbolTreeNodeViewModel? node, SymbolTreeSelectionMode mode)
    {
        Node = node;
        Mode = mode;
    }

    public SymbolTreeNodeViewModel? Node { get; }
    public SymbolTreeSelectionMode Mode { get; }
}

/// <summary>
/// The symbol designer's product tree: the product at the root, its properties nested by
/// <see cref="BaseProductProperties.ParentPropertyId"/>. The symbol designer builds it and listens
/// for selection and sub-product delete requests; the tree panel shows it.
/// </summary>
public class SymbolTreeViewModel : BindableBase
{
    private SymbolTreeNodeViewModel? selectedNode;

    /// <summary>The tree of the open symbol designer, which the tree panel shows.</summary>
    public static SymbolTreeViewModel? Active { get; set; }

    public ObservableCollection<SymbolTreeNodeViewModel> Roots { get; } = new();

    public SymbolTreeNodeViewModel? SelectedNode
    {
        get => selectedNode;
        private set => SetProperty(ref selectedNode, value);
    }

    /// <summary>Raised after <see cref="Build"/> replaced the nodes.</summary>
    public event EventHandler? Rebuilt;

    public event EventHandler<SymbolTreeSelectionRequest>? SelectionChanged;

    public event EventHandler<SymbolTreeNodeViewModel>? DeleteSubProductOnlyRequested;

    /// <summary>
    /// Rebuilds the tree for a product. Properties whose id is in <paramref name="hiddenPropertyIds"/>
    /// are left out with everything beneath them; a property whose parent is missing hangs off the
    /// product node. The previously selected property stays selected when it is still there.
    /// </summary>
    public void Build(BaseProductDefinition? product, HashSet<Guid>? hiddenPropertyIds = null)
    {
        var keepId = SelectedNode?.BackingProperty?.Id;
        Roots.Clear();
        SelectedNode = null;
        if (product != null)
        {
            var root = new SymbolTreeNodeViewModel(product.Label, SymbolTreeNodeViewModel.IconKeyFor(null!), null!);
            var visible = product.Properties.Where(p => hiddenPropertyIds == null || !hiddenPropertyIds.Contains(p.Id)).ToList();
            var ids = visible.Select(p => p.Id).ToHashSet();
            var byParent = visible.ToLookup(p => p.ParentPropertyId is Guid parent && ids.Contains(parent) ? parent : (Guid?)null);

            void AddChildren(SymbolTreeNodeViewModel node, Guid? parentId)
            {
                foreach (var property in byParent[parentId])
                {
                    var child = new SymbolTreeNodeViewModel(
                        string.IsNullOrEmpty(property.Name) ? property.Kind : property.Name,
                        SymbolTreeNodeViewModel.IconKeyFor(property), property);
                    node.Children.Add(child);
                    AddChildren(child, property.Id);
                }
            }

            AddChildren(root, null);
            Roots.Add(root);
            if (keepId is Guid id && Find(id) is { } kept)
            {
                kept.IsSelected = true;
                SelectedNode = kept;
            }
        }
        Rebuilt?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Selects a node and asks the designer to select it (with its descendants, or alone).</summary>
    public void SetSelection(SymbolTreeNodeViewModel? node, SymbolTreeSelectionMode mode)
    {
        foreach (var n in All()) n.IsSelected = ReferenceEquals(n, node);
        SelectedNode = node;
        SelectionChanged?.Invoke(this, new SymbolTreeSelectionRequest(node, mode));
    }

    public void ClearSelection()
    {
        foreach (var n in All()) n.IsSelected = false;
        SelectedNode = null;
    }

    public void RequestDeleteSubProductOnly(SymbolTreeNodeViewModel node) =>
        DeleteSubProductOnlyRequested?.Invoke(this, node);

    /// <summary>Ids of the properties beneath a node, depth first.</summary>
    public static Guid[] GetDescendantIds(SymbolTreeNodeViewModel node) =>
        node.Children.SelectMany(c => Enumerable.Repeat(c, 1).Concat(Descendants(c)))
            .Where(c => c.BackingProperty != null).Select(c => c.BackingProperty.Id).ToArray();

    private static IEnumerable<SymbolTreeNodeViewModel> Descendants(SymbolTreeNodeViewModel node) =>
        node.Children.SelectMany(c => Enumerable.Repeat(c, 1).Concat(Descendants(c)));

    private IEnumerable<SymbolTreeNodeViewModel> All() => Roots.SelectMany(r => Enumerable.Repeat(r, 1).Concat(Descendants(r)));

    private SymbolTreeNodeViewModel? Find(Guid id) => All().FirstOrDefault(n => n.BackingProperty?.Id == id);
}
