/*
 * On each load the material page disables its enclosing scroll viewer's vertical bar, so the page
 * is measured against the viewport height instead of scrolling as a whole.
 */
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Views.Pages;
using System.Windows;
using System.Windows.Controls;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class MaterialPage : System.Windows.Controls.Page
{

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.SetAncestorScrollViewerVerticalScrollBarVisibility(ScrollBarVisibility.Disabled);
    }
}
