/*
 * Adds custom spelling dictionaries and a themed replacement context menu to WPF TextBoxes.
 * RegisterTextBox appends the dictionary URIs, which are found once when the type is first used,
 * hides the built-in ContextMenu and subscribes OnContextMenuOpening. On each opening, that
 * handler reuses a RoundedPopup stored on the TextBox and rebuilds its content. The content holds
 * spelling suggestions plus Ignore All when the caret is on a misspelled word, followed by Cut,
 * Copy, Paste and Undo items built by MakeCommandItem. Each clickable item closes the popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IO = System.IO;
using UITheme.Controls;

namespace UITheme.SpellCheck
{
    /// <summary>Provides spell-check, custom dictionary support, and a themed context menu for a TextBox.</summary>
    public static class SpellCheckHelper
    {
        /// <summary>
        /// Computed once by the static initializer. It is empty when the dictionary file is
        /// missing, so RegisterTextBox then skips the dictionary step.
        /// </summary>
        private static readonly IReadOnlyList<Uri> _customDictionaryUris = LoadCustomDictionaryUris();
        /// <summary>
        /// Private attached property that caches one popup per TextBox, so repeated right-clicks
        /// reuse it instead of creating a new popup each time.
        /// </summary>
        private static readonly DependencyProperty SpellCheckPopupProperty =
            DependencyProperty.RegisterAttached("SpellCheckPopup", typeof(RoundedPopup), typeof(SpellCheckHelper), new PropertyMetadata(null));

        /// <summary>
        /// Applies custom dictionaries and spell-check context menu handling to <paramref name="textBox"/>.
        /// Call this once per TextBox (e.g. in code-behind after the TextBox is loaded).
        /// </summary>
        public static void RegisterTextBox(TextBox textBox)
        {
            // Add every discovered custom dictionary to the TextBox.
            if (_customDictionaryUris.Count > 0)
            {
                var textBoxCustomDictionaries = System.Windows.Controls.SpellCheck.GetCustomDictionaries(textBox);
                foreach (var uri in _customDictionaryUris)
                {
                    // The Contains check keeps repeated registration of the same TextBox from
                    // adding the same dictionary URI twice.
                    if (!textBoxCustomDictionaries.Contains(uri))
                        textBoxCustomDictionaries.Add(uri);
                }
            }

            // Disable the built-in WPF context menu so the framework doesn't spawn a second one.
            textBox.ContextMenu ??= new ContextMenu { Visibility = Visibility.Collapsed };
            // Removing before adding leaves exactly one subscription, even if RegisterTextBox runs
            // several times for the same TextBox.
            textBox.ContextMenuOpening -= OnContextMenuOpening;
            textBox.ContextMenuOpening += OnContextMenuOpening;
        }

        private static void OnContextMenuOpening(object? sender, ContextMenuEventArgs e)
        {
            if (sender is not TextBox tb) return;
            e.Handled = true; // Prevent the hidden built-in ContextMenu from opening too.

            // The popup is created lazily on the first open and then kept in the attached property
            // for later opens.
            var popup = (RoundedPopup?)tb.GetValue(SpellCheckPopupProperty);
            if (popup == null)
            {
                popup = new RoundedPopup
                {
                    PlacementTarget = tb,
                    Placement = PlacementMode.MousePoint,
                    StaysOpen = false
                };
                tb.SetValue(SpellCheckPopupProperty, popup);
            }

            // Pull themed resources from the host window/TextBox (available at popup-open time).
            tb.TryFindResource("NormalText");
            var bg = tb.TryFindResource("PanelBackground") as Brush;
            var itemStyle = tb.TryFindResource("PopupMenuItemStyle") as Style;
            var sepStyle  = tb.TryFindResource("PopupSeparatorStyle") as Style;

            var panel = new StackPanel();

            // The lookup uses the caret position, not the mouse position. It is null when no
            // spelling error sits at that index, which leaves only the command items.
            var spellingError = tb.GetSpellingError(tb.CaretIndex);
            if (spellingError != null)
            {
                bool anySuggestion = false;
                foreach (var suggestion in spellingError.Suggestions)
                {
                    var s = suggestion;
                    var item = new MenuItem { Header = s, FontWeight = FontWeights.Bold,
                        Icon = new FrameworkElement { Width = 0 }, Style = itemStyle };
                    // Correct replaces the misspelled word in the TextBox with the chosen
                    // suggestion; the lambda captures the per-item copy s.
                    item.Click += (_, _) => { spellingError.Correct(s); popup.IsOpen = false; };
                    panel.Children.Add(item);
                    anySuggestion = true;
                }
                // An error with an empty suggestion list still gets a disabled placeholder, so the
                // Ignore All item never appears alone.
                if (!anySuggestion)
                    panel.Children.Add(new MenuItem { Header = "(no spelling suggestions)", IsEnabled = false,
                        Icon = new FrameworkElement { Width = 0 }, Style = itemStyle });

                var ignoreItem = new MenuItem { Header = "Ignore All", Icon = new FrameworkElement { Width = 0 }, Style = itemStyle };
                ignoreItem.Click += (_, _) => { spellingError.IgnoreAll(); popup.IsOpen = false; };
                panel.Children.Add(ignoreItem);
                panel.Children.Add(new Separator { Style = sepStyle });
            }

            panel.Children.Add(MakeCommandItem("Cut",  ApplicationCommands.Cut,  tb, itemStyle, popup));
            panel.Children.Add(MakeCommandItem("Copy", ApplicationCommands.Copy, tb, itemStyle, popup));
            panel.Children.Add(MakeCommandItem("Paste",ApplicationCommands.Paste,tb, itemStyle, popup));
            panel.Children.Add(MakeCommandItem("Undo", ApplicationCommands.Undo, tb, itemStyle, popup));

            // Content is replaced on every open, so the menu matches the current error and command
            // state. It falls back to a transparent background when PanelBackground is not found.
            popup.PopupContent = new Border { Background = bg ?? Brushes.Transparent, Child = panel, Padding = new Thickness(4) };
            popup.IsOpen = true;
        }

        private static MenuItem MakeCommandItem(string header, RoutedCommand command,
            TextBox target, Style? style, RoundedPopup popup)
        {
            // IsEnabled is a snapshot taken from CanExecute when the menu is built; it is not
            // re-queried while the popup stays open.
            var item = new MenuItem
            {
                Header = header,
                Command = command,
                CommandTarget = target,
                Icon = new FrameworkElement { Width = 0 },
                IsEnabled = command.CanExecute(null, target),
                Style = style
            };
            item.Click += (_, _) => popup.IsOpen = false;
            return item;
        }

        private static IReadOnlyList<Uri> LoadCustomDictionaryUris()
        {
            // Copied .lex files live next to UITheme.dll, so keep the expected dictionary path in one place.
            var assemblyDir = IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // With no directory available from the assembly location, no custom dictionary is
            // used.
            if (assemblyDir == null)
                return Array.Empty<Uri>();

            var dictPath = IO.Path.Combine(assemblyDir, "Resources", "Dictionaries", "custom-dictionary.lex");
            if (!File.Exists(dictPath))
                return Array.Empty<Uri>();

            // dictPath is an absolute file path, so this yields an absolute file URI that
            // SpellCheck can load.
            return new[] { new Uri(dictPath) };
        }
    }
}
