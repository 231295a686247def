// Stand-in for WPF-UI (Wpf.Ui.Controls, Wpf.Ui.Abstractions, Wpf.Ui.Animations): the controls and enums the add-in
// uses, as plain WPF controls. NavigationView shows the page its provider gives for a page type; ContentDialog is
// a ContentControl whose ShowAsync resolves through the dialog service's host; SymbolIcon shows its symbol's name.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Animations
{
    public enum Transition { None, FadeIn, FadeInWithSlide, SlideBottom, SlideRight, SlideLeft, ItemsFlyReverse }

    /// <summary>Starts a transition on an element; here the element is simply made fully visible.</summary>
    public static class TransitionAnimationProvider
    {
        /// <summary>
        /// Only makes the element fully opaque and returns true. WPF-UI instead runs a storyboard
        /// animation of the chosen transition over the given duration, so nothing fades or slides
        /// here.
        /// </summary>
        public static bool ApplyTransition(object element, Transition type, int duration)
        {
            if (element is not UIElement ui || type == Transition.None || duration < 10) return false;
            ui.Opacity = 1;
            return true;
        }
    }
}

namespace Wpf.Ui.Controls
{
    using Wpf.Ui.Abstractions;
    using Wpf.Ui.Animations;

    public enum ControlAppearance { Primary, Secondary, Info, Dark, Light, Danger, Success, Caution, Transparent }
    public enum InfoBarSeverity { Informational, Success, Warning, Error }
    public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }
    public enum ContentDialogResult { None, Primary, Secondary }
    public enum ContentDialogButton { Primary, Secondary, Close }

    /// <summary>The icon names the add-in shows.</summary>
    public enum SymbolRegular
    {
        Empty, ArrowCounterclockwise24, ArrowRepeatAll24, Broom20, CheckboxChecked20, ChevronDown24, Delete24, DismissCircle24,
        Layer24, LocationOff24, Warning24, WindowDevTools16,
    }

    /// <summary>An icon: the symbol's name, as text.</summary>
    public class SymbolIcon : TextBlock
    {
        /// <summary>
        /// The icon is the enum value's name shown as plain text. WPF-UI instead draws the matching
        /// glyph from its icon font.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = e.NewValue.ToString()));
        public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    }

    public class Button : System.Windows.Controls.Button
    {
        public ControlAppearance Appearance { get; set; } = ControlAppearance.Primary;
        public object Icon { get; set; }
    }

    /// <summary>
    /// Title, Message, IsOpen, IsClosable and Severity are plain properties here. In WPF-UI they
    /// are dependency properties, so here nothing is drawn for them and a XAML binding cannot
    /// target them.
    /// </summary>
    public class InfoBar : ContentControl
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool IsOpen { get; set; }
        public bool IsClosable { get; set; } = true;
        public InfoBarSeverity Severity { get; set; }
    }

    /// <summary>A dialog: title, content and up to three buttons; ShowAsync resolves with the button pressed.</summary>
    [ContentProperty(nameof(Content))]
    public class ContentDialog : ContentControl
    {
        private TaskCompletionSource<ContentDialogResult> completion;
        public ContentDialog() { }
        public ContentDialog(ContentPresenter dialogHost) { DialogHost = dialogHost; }
        public ContentPresenter DialogHost { get; set; }
        public object Title { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";
        public string CloseButtonText { get; set; } = "Close";
        public bool IsPrimaryButtonEnabled { get; set; } = true;
        public bool IsSecondaryButtonEnabled { get; set; } = true;
        public ControlAppearance PrimaryButtonAppearance { get; set; } = ControlAppearance.Primary;
        public ControlAppearance SecondaryButtonAppearance { get; set; } = ControlAppearance.Secondary;
        public ControlAppearance CloseButtonAppearance { get; set; } = ControlAppearance.Secondary;
        public ContentDialogButton DefaultButton { get; set; } = ContentDialogButton.Primary;

        /// <summary>
        /// No title or buttons are drawn here, unlike WPF-UI's dialog template, so the task
        /// completes only through Hide or the token's cancellation.
        /// </summary>
        public Task<ContentDialogResult> ShowAsync(CancellationToken cancellationToken = default)
        {
            completion = new TaskCompletionSource<ContentDialogResult>();
            if (DialogHost is null) { completion.TrySetResult(ContentDialogResult.None); return completion.Task; }
            DialogHost.Content = this;
            cancellationToken.Register(() => Hide(ContentDialogResult.None));
            return completion.Task;
        }

        /// <summary>Closes the dialog with the given result (as pressing that button does).</summary>
        public void Hide(ContentDialogResult result = ContentDialogResult.None)
        {
            if (DialogHost is not null && ReferenceEquals(DialogHost.Content, this)) DialogHost.Content = null;
            completion?.TrySetResult(result);
        }
    }

    public class SimpleContentDialogCreateOptions
    {
        public object Title { get; set; }
        public object Content { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";
        public string CloseButtonText { get; set; } = "";
        public ContentDialogButton DefaultButton { get; set; } = ContentDialogButton.Primary;
        public ControlAppearance PrimaryButtonAppearance { get; set; } = ControlAppearance.Primary;
    }

    public class NavigationViewItem : ContentControl
    {
        public Type TargetPageType { get; set; }
        public object Icon { get; set; }
        public string TargetPageTag { get; set; }
        public bool IsActive { get; set; }
        public ObservableCollection<object> MenuItems { get; } = new();
    }

    public class NavigationViewContentPresenter : ContentPresenter
    {
        public bool IsDynamicScrollViewerEnabled { get; set; } = true;
    }

    public class NavigatingCancelEventArgs : RoutedEventArgs
    {
        public NavigatingCancelEventArgs(object page, Type sourcePageType) { Page = page; SourcePageType = sourcePageType; }
        public object Page { get; }
        public Type SourcePageType { get; }
        public bool Cancel { get; set; }
    }

    public class NavigatedEventArgs : RoutedEventArgs
    {
        public NavigatedEventArgs(object page) { Page = page; }
        public object Page { get; }
    }

    public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

    /// <summary>A menu of items and a content area that shows the page of the chosen item's page type.</summary>
    [ContentProperty(nameof(MenuItems))]
    public class NavigationView : ContentControl
    {
        private INavigationViewPageProvider pageProvider;
        private readonly Stack<object> history = new();
        public ObservableCollection<object> MenuItems { get; } = new();
        public ObservableCollection<object> FooterMenuItems { get; } = new();
        public object Header { get; set; }
        public object PaneFooter { get; set; }
        public object PaneHeader { get; set; }
        public bool IsBackButtonVisible { get; set; }
        public bool IsPaneOpen { get; set; } = true;
        public bool IsPaneToggleVisible { get; set; } = true;
        public Transition Transition { get; set; } = Transition.None;
        public int TransitionDuration { get; set; } = 200;
        /// <summary>The page shown now.</summary>
        public object Current { get; private set; }
        public object SelectedItem { get; private set; }

        public event TypedEventHandler<NavigationView, NavigatingCancelEventArgs> Navigating;
        public event TypedEventHandler<NavigationView, NavigatedEventArgs> Navigated;

        public void SetPageProviderService(INavigationViewPageProvider provider) => pageProvider = provider;
        public void SetServiceProvider(IServiceProvider serviceProvider) => pageProvider = new ServicePageProvider(serviceProvider);

        public bool Navigate(Type pageType) => Navigate(pageType, null);
        /// <summary>
        /// Transition and TransitionDuration are ignored here, while WPF-UI animates the new page
        /// in with them.
        /// </summary>
        public bool Navigate(Type pageType, object dataContext)
        {
            var page = pageProvider?.GetPage(pageType) ?? (pageType.GetConstructor(Type.EmptyTypes) is not null ? Activator.CreateInstance(pageType) : null);
            if (page is null) throw new NavigationException($"No page of type {pageType} could be made.");
            var navigating = new NavigatingCancelEventArgs(page, pageType);
            Navigating?.Invoke(this, navigating);
            if (navigating.Cancel) return false;
            if (dataContext is not null && page is FrameworkElement fe) fe.DataContext = dataContext;
            if (Current is not null) history.Push(Current);
            Current = page;
            Content = page;
            SelectedItem = MenuItems.Concat(FooterMenuItems).OfType<NavigationViewItem>().FirstOrDefault(i => i.TargetPageType == pageType);
            foreach (var item in MenuItems.Concat(FooterMenuItems).OfType<NavigationViewItem>()) item.IsActive = item == SelectedItem;
            Navigated?.Invoke(this, new NavigatedEventArgs(page));
            return true;
        }
        public bool GoBack()
        {
            if (history.Count == 0) return false;
            var page = history.Pop();
            Current = page; Content = page;
            Navigated?.Invoke(this, new NavigatedEventArgs(page));
            return true;
        }
        public bool CanGoBack => history.Count > 0;
        public void ClearJournal() => history.Clear();

        private sealed class ServicePageProvider(IServiceProvider services) : INavigationViewPageProvider
        {
            public object GetPage(Type pageType) => services.GetService(pageType);
        }
    }
}
