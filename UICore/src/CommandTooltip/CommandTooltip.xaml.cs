/*
 * Shows a description and a hotkey list as the tooltip of any element given a command name.
 * Setting the attached Command property on a FrameworkElement gives it a ToolTip that holds a new
 * CommandTooltip for that name. The control looks the name up in CommandTooltipService, which
 * Populate must fill, and rebuilds its content when the name changes, on load and on each show.
 * Lookups ignore case, and unknown names collapse the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DomainLogic;
using DomainLogic.Services;

namespace UICore.CommandTooltip
{
    public partial class CommandTooltip : UserControl
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached("Command", typeof(string), typeof(CommandTooltip),
                new PropertyMetadata(string.Empty, OnCommandAttached));

        public static readonly DependencyProperty CommandNameProperty =
            DependencyProperty.Register(nameof(CommandName), typeof(string), typeof(CommandTooltip),
                new PropertyMetadata(string.Empty, OnCommandNameChanged));

        public static string GetCommand(DependencyObject obj) => (string)obj.GetValue(CommandProperty);
        public static void SetCommand(DependencyObject obj, string value) => obj.SetValue(CommandProperty, value);

        /// <summary>
        /// Targets that are not a FrameworkElement are ignored, and an empty name removes any
        /// existing tooltip.
        /// </summary>
        private static void OnCommandAttached(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element)
            {
                return;
            }

            var commandName = (string)e.NewValue;
            if (string.IsNullOrEmpty(commandName))
            {
                element.ToolTip = null;
                return;
            }

            element.ToolTip = new System.Windows.Controls.ToolTip
            {
                ContentTemplate = null,
                Content = new CommandTooltip { CommandName = commandName }
            };
        }

        public string CommandName
        {
            get => (string)GetValue(CommandNameProperty);
            set => SetValue(CommandNameProperty, value);
        }

        public CommandTooltip()
        {
            InitializeComponent();

            // Refreshing on load and on every show picks up data that Populate supplied after the
            // tooltip was created.
            Loaded += (_, _) => RefreshData();

            IsVisibleChanged += (_, e) =>
            {
                if ((bool)e.NewValue)
                {
                    RefreshData();
                }
            };
        }

        private static void OnCommandNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CommandTooltip)d).RefreshData();
        }

        private void RefreshData()
        {
            var info = CommandTooltipService.GetInfo(CommandName);
            Apply(info);
        }

        private void Apply(CommandInfo info)
        {
            // An entry with neither a description nor hotkeys is treated the same as an unknown
            // command.
            if (info == null || (string.IsNullOrWhiteSpace(info.Description) && info.HotKeys.Count == 0))
            {
                Container.Visibility = Visibility.Collapsed;
                return;
            }

            DescriptionBlock.Text = info.Description;
            DescriptionBlock.Visibility = string.IsNullOrWhiteSpace(info.Description)
                ? Visibility.Collapsed
                : Visibility.Visible;

            HotKeysList.ItemsSource = info.HotKeys.Count > 0 ? info.HotKeys : null;
            HotKeysList.Visibility = info.HotKeys.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            Container.Visibility = Visibility.Visible;
        }
    }

    public static class CommandTooltipService
    {
        /// <summary>
        /// Populate replaces this dictionary as a whole; entries are never merged.
        /// </summary>
        private static Dictionary<string, CommandInfo> _infos = new();

        public static void Populate(CommandInfo[] infos)
        {
            // Because the comparer ignores case, ToDictionary throws when two names are equal
            // apart from case or repeat exactly.
            _infos = infos.ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, empty and unknown names all return null.
        /// </summary>
        public static CommandInfo GetInfo(string commandName)
        {
            if (string.IsNullOrEmpty(commandName))
            {
                return null;
            }

            _infos.TryGetValue(commandName, out var info);
            return info;
        }
    }
}
