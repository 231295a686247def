/*
 * Exposes a path arrangement laid out by luminaire spacing as editable properties for a property
 * panel. Each property maps straight onto the wrapped arrangement's Settings, and nullable values
 * are read with defaults. The Explode and Edit Path command descriptors are built once per
 * wrapper. GetEntity regenerates the same arrangement and returns it, and the Mode setter can
 * replace its layout strategy through the factory.
 */
using System;
using System.ComponentModel;

using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

using DomainLogic.Services;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    /// <summary>
    /// Adapter for a path arrangement laid out by distance between luminaires.
    /// </summary>
    [DisplayName("Arrangement")]
    class ArrangementPathBySpacing : IEntityWrap
    {
        /// <summary>
        /// Held by reference. All setters mutate this arrangement's Settings directly, and nothing
        /// is buffered or copied in the wrapper.
        /// </summary>
        private readonly Arrangement _arrangement;

        [DisplayName("Explode")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Command { get; } = new()
        {
            CommandId = "explode",
            Text = "Explode",
            Tooltip = "Explode into individual luminaires",
            IconKey = "Icon_explode",
        };

        /// <summary>
        /// The command ids match the quantity wrapper, so both path layouts offer identical Explode
        /// and Edit Path actions.
        /// </summary>
        [DisplayName("Edit Path")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Edit { get; } = new()
        {
            CommandId = "editarrangementpath",
            Text = "Edit Path",
            Tooltip = "Edit path arrangement vertices",
            IconKey = "Icon_path",
        };

        public ArrangementPathBySpacing(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// Generate receives the project data and three null arguments. The method then hands back
        /// the wrapped instance itself.
        /// </summary>
        public IEntity GetEntity(IProjectData data)
        {
            _arrangement.Generate(data, null, null, null);
            return _arrangement;
        }

        [DisplayName("Luminaire")]
        [Category("Luminaire")]
        public Guid ProductDefinitionId
        {
            // An unset product reads as Guid.Empty. Writing any Guid, even Guid.Empty, stores it
            // as non-null.
            get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty;
            set => _arrangement.Settings.ProductDefinitionId = value;
        }

        [DisplayName("Orientation")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Orientation
        {
            get => _arrangement.Settings.Orientation ?? 0.0;
            // A null angle reads as 0.0. After any write through the panel, the setting holds an
            // explicit number instead of null.
            set => _arrangement.Settings.Orientation = value;
        }

        [DisplayName("Tilt")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Tilt
        {
            get => _arrangement.Settings.Tilt ?? 0.0;
            set => _arrangement.Settings.Tilt = value;
        }

        [DisplayName("Roll")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Roll
        {
            get => _arrangement.Settings.Roll ?? 0.0;
            set => _arrangement.Settings.Roll = value;
        }

        [DisplayName("Height")]
        [Category("Luminaire")]
        [Description("Length")]
        public double MountingHeight
        {
            // Height is a plain double, so no default substitution is needed.
            get => _arrangement.Settings.MountingHeight;
            set => _arrangement.Settings.MountingHeight = value;
        }

        [DisplayName("Type")]
        [Category("Arrangement")]
        public ArrangementMode Mode
        {
            // This wrapper always represents a path-by-spacing layout, which maps to Rectangle.
            // The setter maps Rectangle to spacing and Linear to quantity, matching the
            // path-by-quantity wrapper; choosing the displayed Rectangle value keeps PathBySpacing.
            get => ArrangementMode.Rectangle;
            set
            {
                // Example: picking Linear asks ArrangementStrategyFactory.SetStrategy for a
                // PathByQuantity strategy. Picking Rectangle requests PathBySpacing again.
                LayoutKind selectedLayout = value == ArrangementMode.Rectangle
                    ? LayoutKind.PathBySpacing
                    : LayoutKind.PathByQuantity;
                // Nothing in Settings is written here. Only the strategy built by the factory is
                // passed to the arrangement's SetStrategy.
                _arrangement.SetStrategy(ArrangementStrategyFactory.SetStrategy(selectedLayout));
            }
        }

        [DisplayName("Spacing")]
        [Category("Path")]
        [Description("Length")]
        public double PathSpacing
        {
            // Path spacing shares SpacingRow with the rectangular grid's row spacing; unset shows
            // as 0.0.
            get => _arrangement.Settings.SpacingRow ?? 0.0;
            // Any write makes SpacingRow non-null, so a stored 0 reads back as 0 rather than
            // falling back to the default.
            set => _arrangement.Settings.SpacingRow = value;
        }

        [DisplayName("Orient to Path")]
        [Category("Path")]
        public bool OrientToPath
        {
            // This wrapper has no Center Along Path property, so that setting is left as stored.
            get => _arrangement.Settings.OrientToPath;
            set => _arrangement.Settings.OrientToPath = value;
        }
    }
}
