/*
 * Hosts the snap toolbar as a WPF user control, with four boolean dependency properties for the
 * XAML to bind and a view model, resolved from the Prism container, as the content panel's
 * DataContext. The view model lives only while the control is loaded. Unloading disposes it and
 * clears the binding, and the next Loaded event resolves a fresh one, so a control that is removed
 * and added again still has a working view model. Each load also installs the custom placement
 * callback on the snap popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Ioc;
using UITheme.Controls;

namespace UIToolbars.SnapBar
{
    public partial class SnapBar : UserControl
    {
        /// <summary>
        /// Defaults to true, as do the three enabled flags below, so each reads true until a
        /// binding or setter changes it.
        /// </summary>
        public static readonly DependencyProperty ShowFiltersProperty =
            DependencyProperty.Register(nameof(ShowFilters), typeof(bool), typeof(SnapBar),
                new PropertyMetadata(true));

        public static readonly DependencyProperty LuminairesEnabledProperty =
            DependencyProperty.Register(nameof(LuminairesEnabled), typeof(bool), typeof(SnapBar),
                new PropertyMetadata(true));

        public static readonly DependencyProperty GridsEnabledProperty =
            DependencyProperty.Register(nameof(GridsEnabled), typeof(bool), typeof(SnapBar),
                new PropertyMetadata(true));

        public static readonly DependencyProperty RoomsEnabledProperty =
            DependencyProperty.Register(nameof(RoomsEnabled), typeof(bool), typeof(SnapBar),
                new PropertyMetadata(true));

        public bool ShowFilters
        {
            get => (bool)GetValue(ShowFiltersProperty);
            set => SetValue(ShowFiltersProperty, value);
        }

        public bool LuminairesEnabled
        {
            get => (bool)GetValue(LuminairesEnabledProperty);
            set => SetValue(LuminairesEnabledProperty, value);
        }

        public bool GridsEnabled
        {
            get => (bool)GetValue(GridsEnabledProperty);
            set => SetValue(GridsEnabledProperty, value);
        }

        public bool RoomsEnabled
        {
            get => (bool)GetValue(RoomsEnabledProperty);
            set => SetValue(RoomsEnabledProperty, value);
        }

        /// <summary>
        /// Owned by this control: created in the constructor or on reload, then disposed and set to
        /// null in OnUnloaded.
        /// </summary>
        private SnapBarViewModel _viewModel;

        public SnapBar()
        {
            InitializeComponent();

            // Because the constructor already sets it, the first Loaded event finds it non-null
            // and does not resolve a second instance.
            _viewModel = ContainerLocator.Container.Resolve<SnapBarViewModel>();
            ContentPanel.DataContext = _viewModel;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Resolve again if unloading cleared it (handles control reload scenarios)
            if (_viewModel == null)
            {
                _viewModel = ContainerLocator.Container.Resolve<SnapBarViewModel>();
                ContentPanel.DataContext = _viewModel;
            }

            // Set on every load, so the placement callback is in place again after a reload.
            SnapPopup.CustomPopupPlacementCallback = PopupCustomLocation.PlacePopup;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _viewModel?.Dispose();
            _viewModel = null;
            // Clearing the DataContext after disposal stops the panel's bindings from reading the
            // disposed instance.
            ContentPanel.DataContext = null;
        }
    }
}
