/*
 * Code-behind for a tree-based explorer that passes the selected tree node to the
 * ProjectExplorerModel held in DataContext. Which model property it sets depends on the node's
 * runtime type. Escape in the search box clears the model's search text, and a button inside a
 * tree item also selects that item. Each handler does nothing unless DataContext is a
 * ProjectExplorerModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UIToolbars.ProjectExplorer;

/// <summary>
/// Interaction logic for ProjectExplorer.xaml
/// </summary>
public partial class ProjectExplorer : UserControl {
	public ProjectExplorer() {
		InitializeComponent();
	}

	private void viewsTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
		if (DataContext is not ProjectExplorerModel model)
			return;

		if (e.NewValue is ExplorerInfoGuid explorerInfo)
			model.SelectedItem = explorerInfo.Id;
		else if (e.NewValue is ExplorerInfoBounds bounds) {
			model.SelectedLevel = bounds.LevelId;
			model.SelectedBounds = bounds.Bounds;
		} else if (e.NewValue is ExplorerInfoViews viewsInfo) {
			// The view change is queued at Background priority, so it runs after the dispatcher's
			// higher-priority work, such as input and rendering, instead of inside the
			// selection-change notification.
			Dispatcher.InvokeAsync(() => model.SelectedView = viewsInfo.View,
				System.Windows.Threading.DispatcherPriority.Background);
		} 
	}

	private void SearchBox_KeyDown(object sender, KeyEventArgs e) {
		if(e.Key == Key.Escape) {
			if(DataContext is ProjectExplorerModel model) {
				model.Search = string.Empty;

				// Marking the key handled stops the Escape press from reaching outer controls.
				e.Handled = true;
			}
		}
	}

	private void CalcModeButton_Click(object sender, RoutedEventArgs e) {
		if (sender is DependencyObject button) {
			// Walking up the visual tree selects the TreeViewItem that contains the button, which
			// then raises SelectedItemChanged on the tree.
			var parent = FindAncestor<TreeViewItem>(button);
			if (parent != null)
				parent.IsSelected = true;
		}
	}

	/// <summary>
	/// Returns current itself if it is already a T, or null once the root is passed without a
	/// match.
	/// </summary>
	private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject {
		while (current != null) {
			if (current is T target)
				return target;
			current = VisualTreeHelper.GetParent(current);
		}
		return null;
	}
}
