/*
 * Exposes one path arrangement that places a set number of luminaires as editable properties for a
 * property panel. The attributes give each entry a label, a group and a unit word. Every property
 * reads from and writes to the wrapped arrangement's Settings, and nullable settings are shown
 * with defaults. Two get-only command descriptors add the Explode and Edit Path actions. GetEntity
 * runs Generate on the arrangement and returns it, and the Mode setter can swap the arrangement's
 * layout strategy.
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
    /// Adapter for a path arrangement with a fixed luminaire count.
    /// </summary>
    [DisplayName("Arrangement")]
    class ArrangementPathByQuantity : IEntityWrap
    {
        /// <summary>
        /// The wrapper's only state is this reference. Setters change this object's Settings in
        /// place, so anyone else holding the same arrangement sees the edits.
        /// </summary>
        private readonly Arrangement _arrangement;

        /// <summary>
        /// The property has no setter, so each wrapper builds this descriptor once and never
        /// replaces it.
        /// </summary>
        [DisplayName("Explode")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Command { get; } = new()
        {
            CommandId = "explode",
            Text = "Explode",
            Tooltip = "Explode into individual luminaires",
            IconKey = "Icon_explode",
        };

        [DisplayName("Edit Path")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Edit { get; } = new()
        {
            CommandId = "editarrangementpath",
            Text = "Edit Path",
            Tooltip = "Edit path arrangement vertices",
            IconKey = "Icon_path",
        };

        public ArrangementPathByQuantity(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// Calls Generate with the project data and null for the other three arguments. It then
        /// returns the wrapped instance itself, not a new entity.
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
            // An unset product reads as Guid.Empty. Any write, including Guid.Empty, stores a
            // non-null value.
            get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty;
            set => _arrangement.Settings.ProductDefinitionId = value;
        }

        [DisplayName("Orientation")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Orientation
        {
            // The angles all follow this pattern: null reads as 0.0, and a write replaces null
            // with an explicit number. For example, saving 0 leaves Orientation at 0.0 rather than
            // null.
            get => _arrangement.Settings.Orientation ?? 0.0;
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
            // Height is not nullable, so it is passed through without a default.
            get => _arrangement.Settings.MountingHeight;
            set => _arrangement.Settings.MountingHeight = value;
        }

        [DisplayName("Type")]
        [Category("Arrangement")]
        public ArrangementMode Mode
        {
            // This wrapper always represents a path-by-quantity layout, which maps to Linear.
            get => ArrangementMode.Linear;
            // The getter is constant, so the panel still shows Linear after this setter has
            // switched the arrangement to PathBySpacing.
            set
            {
                // Linear selects PathByQuantity and every other value selects PathBySpacing.
                LayoutKind selectedLayout = value == ArrangementMode.Linear
                    ? LayoutKind.PathByQuantity
                    : LayoutKind.PathBySpacing;
                // Only the strategy is replaced; Settings.RectangularLayout is left untouched,
                // unlike the rectangular wrapper.
                _arrangement.SetStrategy(ArrangementStrategyFactory.SetStrategy(selectedLayout));
            }
        }

        [DisplayName("Count")]
        [Category("Path")]
        public int Count
        {
            // The count is stored in QuantityRow; unset shows as 0.
            get => _arrangement.Settings.QuantityRow ?? 0;
            // Writing makes QuantityRow non-null, so a later read returns the stored number even
            // when it is 0.
            set => _arrangement.Settings.QuantityRow = value;
        }

        [DisplayName("Center Along Path")]
        [Category("Path")]
        public bool CenterAlongPath
        {
            // Only this quantity wrapper exposes this setting. The spacing wrapper offers Orient
            // to Path but not Center Along Path.
            get => _arrangement.Settings.CenterAlongPath;
            set => _arrangement.Settings.CenterAlongPath = value;
        }

        [DisplayName("Orient to Path")]
        [Category("Path")]
        public bool OrientToPath
        {
            get => _arrangement.Settings.OrientToPath;
            set => _arrangement.Settings.OrientToPath = value;
        }
    }
}
