/*
 * Presents an arc arrangement laid out by spacing as editable properties for a property panel,
 * with attributes giving each one a display name, a category and a unit. Each property reads from
 * or writes to the wrapped arrangement's Settings, and the wrapper keeps no values of its own. The
 * two command properties offer explode and arc editing by command id. GetEntity calls Generate on
 * the arrangement before returning it, and the Mode setter can replace the layout strategy with
 * the quantity arc.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using System;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    /// <summary>
    /// This wrapper groups apart from ArrangementArcByQuantity despite having the same display
    /// name, because grouping uses the full type name.
    /// </summary>
    [DisplayName("Arrangement")]
    internal class ArrangementArcBySpacing : IEntityWrap
    {
        /// <summary>
        /// Every property below goes through this one arrangement, so a write here is visible
        /// wherever the same instance is held.
        /// </summary>
        private readonly Arrangement _arrangement;

        [DisplayName("Explode"), Category("Actions")]
        public CommandProperty Command { get; } = new CommandProperty { CommandId = "explode", Text = "Explode", Tooltip = "Explode into individual luminaires", IconKey = "Icon_explode" };

        [DisplayName("Edit Arc"), Category("Actions")]
        public CommandProperty Edit { get; } = new CommandProperty { CommandId = "editarrangementarc", Text = "Edit Arc", Tooltip = "Edit arc arrangement control points", IconKey = "Icon_angle" };

        public ArrangementArcBySpacing(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// Generate runs on each call, with the project data and null as its second argument,
        /// before the same arrangement is returned.
        /// </summary>
        public IEntity GetEntity(IProjectData data)
        {
            _arrangement.Generate(data, null);
            return _arrangement;
        }

        [DisplayName("Luminaire"), Category("Luminaire")]
        public Guid ProductDefinitionId
        {
            // An unset luminaire reads as Guid.Empty, and the unset angles below read as 0.
            get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty;
            set => _arrangement.Settings.ProductDefinitionId = value;
        }

        [DisplayName("Orientation"), Category("Luminaire"), Description("Degree")]
        public double Orientation
        {
            get => _arrangement.Settings.Orientation ?? 0;
            set => _arrangement.Settings.Orientation = value;
        }

        [DisplayName("Tilt"), Category("Luminaire"), Description("Degree")]
        public double Tilt
        {
            get => _arrangement.Settings.Tilt ?? 0;
            set => _arrangement.Settings.Tilt = value;
        }

        [DisplayName("Roll"), Category("Luminaire"), Description("Degree")]
        public double Roll
        {
            get => _arrangement.Settings.Roll ?? 0;
            set => _arrangement.Settings.Roll = value;
        }

        [DisplayName("Height"), Category("Luminaire"), Description("Length")]
        public double MountingHeight
        {
            // Unlike the angles above, the height is read without a fallback value.
            get => _arrangement.Settings.MountingHeight;
            set => _arrangement.Settings.MountingHeight = value;
        }

        [DisplayName("Type"), Category("Arrangement")]
        public ArrangementMode Mode
        {
            // Always reads BySpacing. The setter below switches the strategy, not this value.
            get => ArrangementMode.BySpacing;
            set
            {
                // Only ByCount switches to the quantity arc, and any other value keeps the spacing
                // arc.
                var mode = value == ArrangementMode.ByCount ? LayoutKind.ArcByQuantity : LayoutKind.ArcBySpacing;
                // For example, setting ByCount passes LayoutKind.ArcByQuantity to the factory.
                // Setting BySpacing passes ArcBySpacing, and SetStrategy is still called.
                _arrangement.SetStrategy(ArrangementStrategyFactory.SetStrategy(mode));
            }
        }

        [DisplayName("Spacing"), Category("Arc"), Description("Length")]
        public double PathSpacing
        {
            // An unset spacing reads as 0.
            get => _arrangement.Settings.SpacingRow ?? 0;
            // The value is stored as given, with no range check in this wrapper.
            set => _arrangement.Settings.SpacingRow = value;
        }

        [DisplayName("Orient to Path"), Category("Arc")]
        public bool OrientToPath
        {
            get => _arrangement.Settings.OrientToPath;
            // Unlike ArrangementArcByQuantity, this wrapper offers no Count or Center Along Arc
            // property.
            set => _arrangement.Settings.OrientToPath = value;
        }
    }
}
