using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using UI.VisualLighting.Common.Items;

namespace UI.VisualLighting.Features.Project.Views;

/// <summary>
/// The scene selector the project page opens under its scene button: the page's scene check items in a list,
/// shown in a popup anchored to the button. Closing it (click outside, or the host's hide) runs the hide callback.
/// </summary>
public sealed class SceneVisibilityPopup : Popup
{
    private Func<SceneVisibilityPopup, Task>? _hide;

    public SceneVisibilityPopup()
    {
        StaysOpen = false;
        ContentHost = new ListBox { ItemsSource = SceneVm.Items, DisplayMemberPath = nameof(SceneCheckItem.Name), MinWidth = 200 };
        WindowHost = new PopupWindowHost(this);
        Closed += (_, _) => _hide?.Invoke(this);
    }

    /// <summary>The scene list shown in the popup.</summary>
    public ListBox ContentHost { get; }

    /// <summary>The popup's window side: whether it shows and how it opens.</summary>
    public PopupWindowHost WindowHost { get; }

    public SceneSelectionViewModel SceneVm { get; } = new();

    /// <summary>The button it belongs to, the token sources of this opening and what hides it.</summary>
    public void ConfigureHost(FrameworkElement anchor, CancellationTokenSource ok, CancellationTokenSource cancel, Func<SceneVisibilityPopup, Task> hide)
    {
        PlacementTarget = anchor;
        _hide = hide;
    }

    /// <summary>Scrolls the first selected scene into view.</summary>
    public void HighlightCurrentView()
    {
        foreach (var item in SceneVm.Items)
        {
            if (!item.IsSelected) continue;
            ContentHost.ScrollIntoView(item);
            return;
        }
    }

    /// <summary>The popup's window side.</summary>
    public sealed class PopupWindowHost
    {
        private readonly SceneVisibilityPopup _popup;

        public PopupWindowHost(SceneVisibilityPopup popup) => _popup = popup;

        public bool IsVisible => _popup.IsOpen;

        /// <summary>Shows <paramref name="content" /> in the popup under <paramref name="anchor" />.</summary>
        public Task ShowWithContentAsync(UIElement anchor, UIElement content)
        {
            _popup.PlacementTarget = anchor;
            _popup.Child = content;
            _popup.IsOpen = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>The scenes the selector lists.</summary>
    public sealed class SceneSelectionViewModel
    {
        public ObservableCollection<SceneCheckItem> Items { get; } = new();

        /// <summary>Import mode (the import panel's scenes) or the page's scenes.</summary>
        public bool IsImportMode { get; set; }

        /// <summary>Lists the given scene items (the same objects, so checking one changes the page's).</summary>
        public void AcceptSelection(IEnumerable<SceneCheckItem> items)
        {
            Items.Clear();
            foreach (var item in items ?? Array.Empty<SceneCheckItem>())
                Items.Add(item);
        }
    }
}
