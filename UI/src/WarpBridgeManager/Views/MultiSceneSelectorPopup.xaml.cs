/*
 * Self-closing popup window that sets four brush resources in code (background, border, text and
 * separator), choosing a dark or light set. Callers can pass a pair of subscribe/unsubscribe
 * delegates so the popup follows later theme changes. When the window loses activation, it
 * detaches its theme handler and then closes itself.
 */
using System;
using System.Windows;
using Wpf.Ui.Appearance;

namespace WarpBridgeManager.Views
{
    /// <summary>
    /// Popup selector for choosing among multiple scenes.
    /// </summary>
    public partial class MultiSceneSelectorPopup : Window
    {
        /// <summary>
        /// Set only when both delegates were supplied; it is nulled after use, so unsubscription
        /// runs at most once.
        /// </summary>
        private Action<EventHandler<ApplicationTheme>>? _unsubscribeFromThemeChanged;

        public MultiSceneSelectorPopup()
        {
            InitializeComponent();
            ApplyTheme(true); // Default to dark theme
        }

        public MultiSceneSelectorPopup(bool isDarkMode)
        {
            InitializeComponent();
            ApplyTheme(isDarkMode);
        }

        public MultiSceneSelectorPopup(bool isDarkMode, Action<EventHandler<ApplicationTheme>>? subscribeToThemeChanged, Action<EventHandler<ApplicationTheme>>? unsubscribeFromThemeChanged)
        {
            InitializeComponent();
            ApplyTheme(isDarkMode);
            
            // Both delegates are required: with only one, the popup does not subscribe, so it
            // never holds a handler it cannot later remove.
            if (subscribeToThemeChanged != null && unsubscribeFromThemeChanged != null)
            {
                _unsubscribeFromThemeChanged = unsubscribeFromThemeChanged;
                subscribeToThemeChanged(OnThemeChanged);
            }
        }

        private void OnThemeChanged(object? sender, ApplicationTheme newTheme)
        {
            // Invoke runs the brush update on the window's dispatcher thread and blocks the caller
            // until it finishes, so the event can be raised from any thread.
            Dispatcher.Invoke(() =>
            {
                // Any theme other than Dark, including high contrast or unknown values, gets the
                // light brushes.
                ApplyTheme(newTheme == ApplicationTheme.Dark);
            });
        }

        /// <summary>
        /// Each call replaces all four resource entries with new brushes. Elements pick up the
        /// change only if they look these keys up dynamically. Any exception is swallowed, which
        /// leaves the previous brushes in place.
        /// </summary>
        private void ApplyTheme(bool isDarkMode)
        {
            try
            {
                if (isDarkMode)
                {
                    this.Resources["PopupBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x45, 0x4F, 0x61));
                    this.Resources["PopupBorderBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x51, 0x5C, 0x6B));
                    this.Resources["PopupTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                    this.Resources["PopupSeparatorBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x51, 0x5C, 0x6B));
                }
                else
                {
                    this.Resources["PopupBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF9, 0xF9, 0xF9));
                    this.Resources["PopupBorderBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0xE5, 0xE5));
                    this.Resources["PopupTextBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x20, 0x20, 0x20));
                    this.Resources["PopupSeparatorBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC8, 0xC8, 0xC8));
                }
            }
            catch
            {
                // Ignore theme apply errors
            }
        }

        private void Window_Deactivated(object? sender, EventArgs e)
        {
            // Unsubscribe from theme changes before closing to prevent memory leaks
            if (_unsubscribeFromThemeChanged != null)
            {
                // Passing the same instance method creates a delegate equal to the one subscribed
                // (same target and method), so the removal matches it.
                _unsubscribeFromThemeChanged(OnThemeChanged);
                _unsubscribeFromThemeChanged = null;
            }
            
            // Close when focus moves away
            Close();
        }
    }
}
