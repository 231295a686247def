/*
 * Exposes a rectangular arrangement's luminaire, layout and spacing settings for a property panel,
 * with Explode and Boundary commands. Most properties pass straight through to the arrangement's
 * Settings and substitute 0.0 or Guid.Empty for unset values. Type is the exception: setting it
 * records a layout kind and also swaps the arrangement's strategy through
 * ArrangementStrategyFactory, so the two change together. GetEntity then regenerates the
 * arrangement with whichever strategy is current.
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
    [DisplayName("Arrangement")]
    class ArrangementRectangularBySpacing : IEntityWrap
    {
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
        /// Like Explode, this is a single instance fixed at construction, and it differs only in
        /// its command identifier, labels and icon.
        /// </summary>
        [DisplayName("Boundary")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Edit { get; } = new()
        {
            CommandId = "editarrangement",
            Text = "Boundary",
            Tooltip = "Edit arrangement boundary",
            IconKey = "Icon_rectangle",
        };

        public ArrangementRectangularBySpacing(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// When called after edits, this regenerates with the strategy set through Mode, so a Type
        /// change shows up in the returned entity.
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
            get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty;
            set => _arrangement.Settings.ProductDefinitionId = value;
        }

        [DisplayName("Level")]
        [Category("DEBUG")]
        public Guid LevelGuid
        {
            // An unset level reads as Guid.Empty and is grouped under "DEBUG".
            get => _arrangement.Settings.LevelId ?? Guid.Empty;
            set => _arrangement.Settings.LevelId = value;
        }

        [DisplayName("Orientation")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Orientation
        {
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
            get => _arrangement.Settings.MountingHeight;
            set => _arrangement.Settings.MountingHeight = value;
        }

        [DisplayName("Type")]
        [Category("Arrangement")]
        public ArrangementMode Mode
        {
            // RectangularByQuantity reads as Linear, and every other layout kind, including
            // RectangularBySpacing, reads as Rectangle.
            get => _arrangement.Settings.RectangularLayout == LayoutKind.RectangularByQuantity
                    ? ArrangementMode.Linear
                    : ArrangementMode.Rectangle;
            set
            {
                // Any mode other than Linear selects RectangularBySpacing. Linear therefore
                // round-trips through RectangularByQuantity back to Linear, and Rectangle
                // round-trips through RectangularBySpacing.
                LayoutKind selectedLayout = value == ArrangementMode.Linear
                    ? LayoutKind.RectangularByQuantity
                    : LayoutKind.RectangularBySpacing;

                // The layout kind is stored before the strategy is swapped, which keeps the value
                // the getter reads in step with the strategy built from it.
                _arrangement.Settings.RectangularLayout = selectedLayout;
                // The factory receives the same layout kind that was just stored, and because the
                // strategy is replaced here rather than in GetEntity, the next Generate call
                // already uses it.
                _arrangement.SetStrategy(ArrangementStrategyFactory.SetStrategy(selectedLayout));
            }
        }

        [DisplayName("Position")]
        [Category("Arrangement")]
        public PositionKind Position
        {
            // Positioning is a non-nullable enum and passes through unchanged.
            get => _arrangement.Settings.Positioning;
            set => _arrangement.Settings.Positioning = value;
        }

        [DisplayName("Row")]
        [Category("Spacing")]
        [Description("Length")]
        public double Rows
        {
            // Row and column spacing are separate settings. Unset spacing shows as 0.0, and
            // writing 0.0 back stores it as a value instead of leaving it unset.
            get => _arrangement.Settings.SpacingRow ?? 0.0;
            set => _arrangement.Settings.SpacingRow = value;
        }

        [DisplayName("Column")]
        [Category("Spacing")]
        [Description("Length")]
        public double Columns
        {
            get => _arrangement.Settings.SpacingColumn ?? 0.0;
            set => _arrangement.Settings.SpacingColumn = value;
        }
    }
}
