using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Page = System.Windows.Controls.Page;
using UI.VisualLighting.Features.Export.Views.Pages;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class LightingFixturesPage : Page
{

}
