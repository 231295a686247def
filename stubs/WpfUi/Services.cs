// Stand-in for WPF-UI (Wpf.Ui, Wpf.Ui.Appearance, Wpf.Ui.Extensions): the dialog and navigation services and the
// application theme manager the add-in uses. The theme manager keeps the current theme and tells subscribers of a
// change; dialogs are shown in the service's dialog host.
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Wpf.Ui
{
    public interface IContentDialogService
    {
        void SetDialogHost(ContentPresenter contentPresenter);
        ContentPresenter GetDialogHost();
        Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken);
    }

    public class ContentDialogService : IContentDialogService
    {
        private ContentPresenter host;
        public void SetDialogHost(ContentPresenter contentPresenter) => host = contentPresenter;
        public ContentPresenter GetDialogHost() => host;
        public Task<ContentDialogResult> ShowAsync(ContentDialog dialog, CancellationToken cancellationToken)
        {
            dialog.DialogHost ??= host;
            return dialog.ShowAsync(cancellationToken);
        }
    }

    public interface INavigationService
    {
        NavigationView GetNavigationControl();
        void SetNavigationControl(NavigationView navigation);
        bool Navigate(Type pageType);
        bool Navigate(Type pageType, object dataContext);
        bool GoBack();
    }

    public class NavigationService : INavigationService
    {
        private NavigationView navigation;
        public NavigationView GetNavigationControl() => navigation ?? throw new InvalidOperationException("The navigation control is not set.");
        public void SetNavigationControl(NavigationView navigationView) => navigation = navigationView;
        public bool Navigate(Type pageType) => GetNavigationControl().Navigate(pageType);
        public bool Navigate(Type pageType, object dataContext) => GetNavigationControl().Navigate(pageType, dataContext);
        public bool GoBack() => GetNavigationControl().GoBack();
    }
}

namespace Wpf.Ui.Extensions
{
    public static class ContentDialogServiceExtensions
    {
        /// <summary>Shows a dialog made from the options in the service's host.</summary>
        public static Task<ContentDialogResult> ShowSimpleDialogAsync(this Wpf.Ui.IContentDialogService dialogService, SimpleContentDialogCreateOptions options, CancellationToken cancellationToken = default)
        {
            var dialog = new ContentDialog
            {
                Title = options.Title,
                Content = options.Content,
                PrimaryButtonText = options.PrimaryButtonText,
                SecondaryButtonText = options.SecondaryButtonText,
                CloseButtonText = options.CloseButtonText,
                DefaultButton = options.DefaultButton,
                PrimaryButtonAppearance = options.PrimaryButtonAppearance,
            };
            return dialogService.ShowAsync(dialog, cancellationToken);
        }
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

    public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

    /// <summary>The application's theme: what it is, applying another, and who hears of the change.</summary>
    public static class ApplicationThemeManager
    {
        private static ApplicationTheme current = ApplicationTheme.Light;
        public static event ThemeChangedEvent Changed;
        public static ApplicationTheme GetAppTheme() => current;
        public static bool IsMatchedDark() => current == ApplicationTheme.Dark;
        /// <summary>
        /// Only stores the theme and raises Changed with a fixed DodgerBlue accent. WPF-UI instead
        /// loads the theme's resource dictionaries and passes the system accent color; here
        /// backgroundEffect and updateAccent are ignored.
        /// </summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
            if (theme == ApplicationTheme.Unknown || theme == current) return;
            current = theme;
            Changed?.Invoke(theme, Colors.DodgerBlue);
        }
    }
}
