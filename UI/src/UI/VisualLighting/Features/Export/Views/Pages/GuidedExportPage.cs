using System.Windows.Controls;

namespace UI.VisualLighting.Features.Export.Views.Pages;

/// <summary>
/// The guided export's host page: the guided steps (and the project pages they reuse) are shown in its frame, so a
/// page finds out it is hosted in the guided flow by looking for this page among its ancestors.
/// </summary>
public class GuidedExportPage : Page
{
    public GuidedExportPage()
    {
        Content = StepFrame;
    }

    /// <summary>The frame the guided steps are navigated in.</summary>
    public Frame StepFrame { get; } = new() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden };
}
