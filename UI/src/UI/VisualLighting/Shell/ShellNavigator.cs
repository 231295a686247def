using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace UI.VisualLighting.Shell;

/// <summary>
/// Moves the shell between its pages. Each page is created once, on first visit, from the
/// factory the add-in's start registers for it. The shell's gates stay in force: Account and
/// Settings are always reachable, Export is the landing page, and Project, Bridge Manager and
/// Logs need <see cref="MainWindowViewModel.AreSignedInNavPagesEnabled"/> (signed in, no welcome
/// gate, no licence block) and their page flag. When a gate closes on a gated page, the shell
/// goes to Account. A page (or its ViewModel) that is an <see cref="INavigationAwarePage"/> is told
/// when it becomes active and when it is left.
/// </summary>
public sealed class ShellNavigator
{
    private readonly MainWindowViewModel _shell;
    private readonly IReadOnlyDictionary<ShellPage, Func<object>> _factories;
    private readonly Dictionary<ShellPage, object> _pages = new();

    public ShellNavigator(MainWindowViewModel shell, IReadOnlyDictionary<ShellPage, Func<object>> factories)
    {
        _shell = shell;
        _factories = factories;
        _shell.PropertyChanged += OnShellPropertyChanged;
    }

    public ShellPage? CurrentPage { get; private set; }

    public object? Current { get; private set; }

    /// <summary>Raised after a page change with the page object to show.</summary>
    public event EventHandler<object>? Navigated;

    public bool CanNavigate(ShellPage page) => page switch
    {
        ShellPage.Account => _shell.IsAccountNavEnabled,
        ShellPage.Settings => _shell.IsSettingsNavEnabled,
        ShellPage.Export => _shell.ShowGuidedExportNav,
        ShellPage.Project => _shell.ShowProjectNav && _shell.AreSignedInNavPagesEnabled,
        ShellPage.BridgeManager => _shell.ShowBridgeManagerNav && _shell.AreSignedInNavPagesEnabled,
        ShellPage.Log => _shell.ShowLogNav && _shell.AreSignedInNavPagesEnabled,
        _ => false
    };

    /// <summary>False (and no change) when the page is gated shut or has no factory.</summary>
    public bool Navigate(ShellPage page)
    {
        if (!CanNavigate(page) || !_factories.TryGetValue(page, out var factory))
            return false;

        if (!_pages.TryGetValue(page, out var content))
        {
            content = factory();
            _pages[page] = content;
        }

        var previous = Current;
        CurrentPage = page;
        Current = content;
        if (!ReferenceEquals(previous, content))
        {
            NavigationAwareOf(previous)?.OnNavigatedFrom();
            NavigationAwareOf(content)?.OnNavigatedTo();
        }

        _shell.IsAccountPageActive = page == ShellPage.Account;
        _shell.IsExportPageActive = page == ShellPage.Export;
        Navigated?.Invoke(this, content);
        return true;
    }

    /// <summary>
    /// Shows a page reached from the shown one (Import, from Export) in the window's frame; the
    /// sidebar's page stays current for the gates.
    /// </summary>
    public void Show(object page)
    {
        Current = page;
        Navigated?.Invoke(this, page);
    }

    /// <summary>The page itself, or the view model its ViewModel property holds, when it wants to know.</summary>
    private static INavigationAwarePage? NavigationAwareOf(object? content) =>
        content as INavigationAwarePage
        ?? content?.GetType().GetProperty("ViewModel")?.GetValue(content) as INavigationAwarePage;

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (CurrentPage is { } page && !CanNavigate(page))
            Navigate(ShellPage.Account);
    }
}
