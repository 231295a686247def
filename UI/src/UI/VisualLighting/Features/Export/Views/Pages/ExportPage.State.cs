using System.Windows;
using UI.VisualLighting.Features.Export.ViewModels;

namespace UI.VisualLighting.Features.Export.Views.Pages;

/// <summary>The export page's state the code-behind reads and no file declared.</summary>
public sealed partial class ExportPage
{
    /// <summary>How long a section's entrance takes when the workspace preparation ends.</summary>
    private const int PreparationTransitionDurationMs = 300;

    public ExportViewModel ViewModel { get; }

    private bool _isViewModelSubscribed;
    private bool _wasPreparingWorkspace;
    private bool _sectionAnimationUpdateQueued;

    // Drag-scrolling of the guided-export cards.
    private Point _scrollStartPoint;
    private double _scrollStartOffset;
    private bool _isMouseDown;
    private bool _isDragScrolling;
}
