/*
 * Hosts the log view: XAML binds to the page itself, so the shared ObservableLogger is reached
 * through ViewModel, and the page joins the theme watcher once its XAML is loaded.
 */
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using VisualRevitAddin.Core.Logging;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Log.Views.Pages
{
    /// <summary>
    /// Interaction logic for LogPage.xaml
    /// </summary>
    public sealed partial class LogPage : Page
    {
        public ObservableLogger ViewModel { get; }

        public LogPage(ObservableLogger logger, IThemeWatcherService themeWatcherService)
        {
            ViewModel = logger;
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);
        }
    }
}
