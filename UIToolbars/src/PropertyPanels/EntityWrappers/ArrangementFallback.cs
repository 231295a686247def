/*
 * Presents an arrangement that is shown through this fallback wrapper, with read-only warning text
 * and the previous layout name, plus Explode and Restore commands. The previous strategy type name
 * in Settings drives both the displayed name and the Restore command, through two lookup helpers
 * that recognise the same three names. Settings is accessed with ?., so a null Settings shows
 * "Unknown" and a disabled Restore.
 */
using System;
using System.ComponentModel;

using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    [DisplayName("Arrangement (Fallback)")]
    class ArrangementFallback : IEntityWrap
    {
        private readonly Arrangement _arrangement;

        [DisplayName("Explode")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty ExplodeCommand { get; } = new()
        {
            CommandId = "explode",
            Text = "Explode",
            Tooltip = "Explode into individual luminaires",
            IconKey = "Icon_explode",
        };

        public ArrangementFallback(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// The contract matches the other wrappers: each request calls Generate with the project
        /// data and three nulls, then returns the same arrangement.
        /// </summary>
        public IEntity GetEntity(IProjectData data)
        {
            _arrangement.Generate(data, null, null, null);
            return _arrangement;
        }

        [DisplayName("Warning")]
        [Category("Arrangement")]
        [ReadOnly(true)]
        public string Warning
        {
            // The property has no setter and is marked ReadOnly(true), so the panel can only
            // display the arrangement's current warnings.
            get => _arrangement.LayoutWarnings;
        }

        [DisplayName("Previous Layout")]
        [Category("Arrangement")]
        [ReadOnly(true)]
        public string PreviousStrategy
        {
            get => GetStrategyDisplayName(_arrangement.Settings?.PreviousStrategyType);
        }

        [DisplayName("Restore")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty RestoreCommand
        {
            get
            {
                // A null or empty previous type name disables the command through IsValid. For
                // example, "RectangularBySpacing" gives IsValid true and the tooltip "Restore
                // Array (By Spacing)".
                bool hasPreviousStrategy = !string.IsNullOrEmpty(_arrangement.Settings?.PreviousStrategyType);
                // Unlike the Explode command, this is built anew on each read, so the tooltip and
                // IsValid follow the current Settings.
                return new DomainLogic.DesignCommands.Properties.CommandProperty()
                {
                    CommandId = "restoreArrangementStrategy",
                    Text = "Restore",
                    Tooltip = hasPreviousStrategy
                        ? GetRestoreTooltipText(_arrangement.Settings?.PreviousStrategyType)
                        : "Restore Arrangement",
                    IconKey = "Icon_history",
                    IsValid = hasPreviousStrategy,
                };
            }
        }

        private static string GetRestoreTooltipText(string? strategyTypeName)
        {
            if (strategyTypeName == "RectangularByQuantity")
                return "Restore Array (By Quantity)";
            if (strategyTypeName == "RectangularBySpacing")
                return "Restore Array (By Spacing)";
            if (strategyTypeName == "SmartLayoutEngine")
                return "Restore Auto Layout (Lumen Method)";
            // A non-empty name outside the three known ones still enables Restore, but it gets the
            // same generic tooltip as the disabled case.
            return "Restore Arrangement";
        }

        private static string GetStrategyDisplayName(string? strategyTypeName)
        {
            if (string.IsNullOrEmpty(strategyTypeName))
                return "Unknown";
            if (strategyTypeName == "RectangularByQuantity")
                return "By Quantity";
            if (strategyTypeName == "RectangularBySpacing")
                return "By Spacing";
            if (strategyTypeName == "SmartLayoutEngine")
                return "Lumen Method";
            // An unrecognised name is shown as the raw type name, so "CustomLayout" displays as
            // "CustomLayout"; only null or empty gives "Unknown".
            return strategyTypeName;
        }
    }
}
