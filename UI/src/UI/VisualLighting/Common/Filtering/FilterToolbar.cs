using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace UI.VisualLighting.Common.Filtering
{
    /// <summary>
    /// The filter row of a page header, bound to the <see cref="IFilterViewModel"/> set as its DataContext: a search box,
    /// a button that opens <see cref="FilterFlyout"/> (the section's filter menu, when it has one), the reset button, and
    /// the preset toggle where <see cref="ShowPresetToggle"/> asks for it.
    /// </summary>
    public sealed class FilterToolbar : UserControl
    {
        private readonly Button _filterButton;
        private readonly ToggleButton _presetToggle;

        public FilterToolbar()
        {
            var search = new TextBox { MinWidth = 160 };
            search.SetBinding(TextBox.TextProperty, new Binding(nameof(IFilterViewModel.SearchText))
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            search.SetBinding(ToolTipProperty, new Binding(nameof(IFilterViewModel.SearchPlaceholder)));

            _filterButton = new Button();
            _filterButton.SetBinding(ContentProperty, new Binding(nameof(IFilterViewModel.FilterLabel)));
            _filterButton.Click += (_, _) =>
            {
                if (FilterFlyout is null)
                    return;
                FilterFlyout.PlacementTarget = _filterButton;
                FilterFlyout.IsOpen = true;
            };

            var reset = new Button { Content = "Reset" };
            reset.SetBinding(Button.CommandProperty, new Binding(nameof(IFilterViewModel.ResetFilterCommand)));
            reset.SetBinding(ToolTipProperty, new Binding(nameof(IFilterViewModel.ResetFilterToolTip)));
            reset.SetBinding(IsEnabledProperty, new Binding(nameof(IFilterViewModel.HasActiveFilter)));

            _presetToggle = new ToggleButton { Content = "Presets", Visibility = Visibility.Collapsed };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(search);
            row.Children.Add(_filterButton);
            row.Children.Add(reset);
            row.Children.Add(_presetToggle);
            Content = row;
        }

        /// <summary>Whether the preset toggle shows (the Visibility section).</summary>
        public bool ShowPresetToggle
        {
            get => _presetToggle.Visibility == Visibility.Visible;
            set => _presetToggle.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The section's filter menu; null hides the filter button.</summary>
        public ContextMenu FilterFlyout
        {
            get => _filterFlyout;
            set
            {
                _filterFlyout = value;
                _filterButton.Visibility = value is null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private ContextMenu _filterFlyout;
    }
}
