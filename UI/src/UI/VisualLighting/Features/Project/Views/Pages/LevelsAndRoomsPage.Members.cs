using System.Windows;
using System.Windows.Threading;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LevelsAndRoomsPage
{
    /// <summary>Registered in the static constructor (LevelsAndRoomsPage.TreeCache).</summary>
    public static readonly DependencyProperty IsTreeCacheExpandedForDragProperty;

    /// <summary>Set by the right-button press on a row; the next context-menu opening reads and clears it.</summary>
    private bool _allowContextMenu;

    /// <summary>The queued shrink of the tree's cache after a scroll drag.</summary>
    private DispatcherOperation _restoreIdleCacheOperation;

    public ProjectViewModel ViewModel { get; }
}
