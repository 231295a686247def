/*
 * Code-behind for the symbol tree. It keeps one subscription to the current SymbolTreeViewModel's
 * Rebuilt event and turns tree interactions into calls on that model. HookViewModel moves the
 * subscription whenever the DataContext changes or the view loads, and unloading removes it. Each
 * rebuild or load posts a refresh of the tree's items at background priority. Choosing a node in
 * the tree selects it with its descendants. The node context menu, shown only where sub-product
 * actions are allowed, can select the node alone or ask the model to delete just that sub-product.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UIDrawing.SymbolDesigner.Tree;

public partial class SymbolTreeView : UserControl
{
    /// <summary>
    /// Remembers which model holds the handler, so it can be removed from that same instance later.
    /// </summary>
    private SymbolTreeViewModel? _subscribedVm;

    public SymbolTreeView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        HookViewModel(DataContext as SymbolTreeViewModel);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookViewModel(DataContext as SymbolTreeViewModel);
        // Refresh on every activation so the tree shows the current nodes
        // even if the Rebuilt event fired while the view was not loaded.
        RefreshTree();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Dropping the handler on unload stops the model's event from holding this view or
        // refreshing a tree that is not shown.
        HookViewModel(null);
    }

    private void HookViewModel(SymbolTreeViewModel? vm)
    {
        // Loaded often passes the instance already hooked by DataContextChanged; returning here
        // keeps the handler from being added twice.
        if (ReferenceEquals(_subscribedVm, vm))
            return;

        if (_subscribedVm != null)
            _subscribedVm.Rebuilt -= OnTreeRebuilt;

        _subscribedVm = vm;

        if (_subscribedVm != null)
            _subscribedVm.Rebuilt += OnTreeRebuilt;
    }

    private void OnTreeRebuilt(object? sender, EventArgs e)
    {
        RefreshTree();
    }

    private void RefreshTree()
    {
        // Post after Rebuilt so any pending virtualization/container work
        // settles before we ask the view layer to fully recreate items.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Skips the refresh while no items source is bound.
            if (Tree.ItemsSource != null)
                Tree.Items.Refresh();
        }));
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is not SymbolTreeViewModel vm)
            return;

        // Whole-node click on the tree selects the node together with its descendants.
        if (e.NewValue is SymbolTreeNodeViewModel node)
        {
            vm.SetSelection(node, SymbolTreeSelectionMode.IncludeDescendants);
        }
    }

    private void Node_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement element &&
            element.DataContext is SymbolTreeNodeViewModel node &&
            node.CanUseSubProductActions)
        {
            return;
        }

        // Marking the event handled suppresses the menu for nodes without sub-product actions and
        // for any element not bound to a node.
        e.Handled = true;
    }

    private void SelectSubProductOnly_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SymbolTreeViewModel vm)
            return;

        if (sender is not FrameworkElement element || element.DataContext is not SymbolTreeNodeViewModel node)
            return;

        vm.SetSelection(node, SymbolTreeSelectionMode.NodeOnly);
        // Handled stops the click from routing further once the node-only selection is made.
        e.Handled = true;
    }

    private void DeleteSubProductOnly_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SymbolTreeViewModel vm)
            return;

        if (sender is not FrameworkElement element || element.DataContext is not SymbolTreeNodeViewModel node)
            return;

        vm.RequestDeleteSubProductOnly(node);
        // The deletion itself is left to the view model; the view only passes the clicked node.
        e.Handled = true;
    }
}
