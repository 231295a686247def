// Stand-in for WPF-UI's abstractions assembly (Wpf.Ui.Abstractions): the page provider, navigation exception and
// page interfaces the add-in uses. Shipped apart from the controls, as the add-in's dependency check expects.
namespace Wpf.Ui.Abstractions
{
    /// <summary>Gives the page object for a page type (in the add-in: from its service container).</summary>
    public interface INavigationViewPageProvider
    {
        object GetPage(Type pageType);
    }

    public class NavigationException : Exception
    {
        public NavigationException(string message) : base(message) { }
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    /// <summary>A page view model that gives the navigation header its title (null: none).</summary>
    public interface IPageHeaderAware
    {
        string HeaderTitle { get; }
    }

    public interface INavigationAware
    {
        Task OnNavigatedToAsync();
        Task OnNavigatedFromAsync();
    }
}

