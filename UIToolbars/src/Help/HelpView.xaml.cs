/*
 * Handles the buttons of a help popup. The tutorial, command reference and plain popup handlers
 * first run the popup's close command. The handlers then publish a tutorial-start event, open one
 * shared command reference window, or pass a link or mail request to the shell. Services are
 * resolved from the Prism container at click time. Errors from launching a browser or mail client
 * are swallowed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using UITheme.Controls;
using UICore.Events;
using System.Windows.Media;
using Turbolift;
using Prism.Events;
using Prism.Ioc;

namespace UIToolbars.Help;
/// <summary>
/// Interaction logic for HelpView.xaml
/// </summary>
public partial class HelpView : UserControl
{
    /// <summary>
    /// Static, so one command reference window is shared by every HelpView instance; null means
    /// none is open.
    /// </summary>
    private static Window? _commandReferenceWindow;

    /// <summary>
    /// Initializes a new instance of the <see cref="HelpView"/> class.
    /// </summary>
    public HelpView()
    {
        InitializeComponent();
    }


    private void btnReplayTutorial_Click(object sender, RoutedEventArgs e)
    {
        // Close the popup
        RoundedPopup.ClosePopupCommand.Execute(null, sender as IInputElement);
        
        // Publish event to start the tutorial
        var eventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
        // The tutorial is started through the event aggregator, and only after the close command
        // has been executed.
        eventAggregator.GetEvent<StartTutorialEvent>().Publish();
    }

    private void btnCommandReference_Click(object sender, RoutedEventArgs e)
    {
        RoundedPopup.ClosePopupCommand.Execute(null, sender as IInputElement);

        // An open window is reused, so a second click brings it forward instead of opening a
        // duplicate.
        if (_commandReferenceWindow is not null)
        {
            _commandReferenceWindow.Activate();
        }
        else
        {
            var regionManager = ContainerLocator.Container.Resolve<Prism.Regions.IRegionManager>();
            var eventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            var appState = ContainerLocator.Container.Resolve<DomainLogic.AppState>();
            var commandHelpView = new CommandHelp.CommandHelpView();
            // The view model receives the app state, event aggregator and region manager resolved
            // from the container on this click.
            commandHelpView.DataContext = new CommandHelp.CommandHelpViewModel(appState, eventAggregator, regionManager);
            _commandReferenceWindow = new Window
            {
                Title = "Command Reference",
                Width = 800,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = Brushes.LightGray,
                Content = commandHelpView
            };
            // Clearing the field on close lets the next click build a fresh window; without it
            // Activate would target a closed window.
            _commandReferenceWindow.Closed += (_, _) => _commandReferenceWindow = null;
            _commandReferenceWindow.Show();
        }
    }

    private void btnDocumentation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            var tag = element.Tag as string;
            // Tag holds the link id as text: "42" navigates to link 42, while a missing or
            // non-numeric tag does nothing.
            if (tag is not null && int.TryParse(tag, out var linkId))
            {
                NavigateLink(linkId);
            }
        }

    }

    private void popup_Click(object sender, RoutedEventArgs e) => RoundedPopup.ClosePopupCommand.Execute(null, sender as IInputElement);

    private void NavigateLink(int linkId)
    {
        try
        {
            // UseShellExecute hands the URL to the default browser; any launch error is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = $"https://www.links.example/links/linkRedirect.aspx?linkid={linkId}",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors launching browser
        }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var installerVersion = Turbolift.Utilities.InstallerVersion().ToString();
            // The subject is escaped so spaces and symbols survive in the mailto query, and the
            // installer version is appended to it.
            string subject = Uri.EscapeDataString("Support Issue: Visual Lighting plugin for Revit " + installerVersion);
            string mailto = $"mailto:support@helpdesk.example?subject={subject}";
            Process.Start(new ProcessStartInfo
            {
                FileName = mailto,
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore errors if no mail client is available
        }

    }

}
