/*
 * Presents an Arrangement's settings as attributed properties for a property editor. Most
 * properties read and write Settings directly, and nullable settings read as Guid.Empty or 0 when
 * unset. Mode converts between ArrangementMode and LayoutKind and also swaps the arrangement's
 * strategy. GetEntity regenerates the arrangement from project data before returning it, so
 * settings edited here show in the layout once the entity is requested again.
 */
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using global::DomainData.Arrangement;
using global::DomainData.Entity;
using global::DomainData.Project;
using System;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    [System.ComponentModel.DisplayName("Arrangement")]
    internal class ArrangmentRectangularByQuantity : IEntityWrap
    {
        /// <summary>
        /// Only a reference is stored, so every setter below changes the caller's arrangement
        /// itself.
        /// </summary>
        public ArrangmentRectangularByQuantity(DomainData.Arrangement.Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// Generate runs on every call, so the returned arrangement reflects the current settings.
        /// </summary>
        public IEntity GetEntity( IProjectData data)
        {
            _arrangement.Generate(data);
            return _arrangement;
        }

        /// <summary>
        /// Read-only command descriptors, each with an id, label, tooltip and icon key. Each
        /// wrapper instance creates its own.
        /// </summary>
        [System.ComponentModel.DisplayName("Explode")]
        [System.ComponentModel.Category("Actions")]
        public CommandProperty Command { get; } = new CommandProperty() { CommandId = "explode", Text = "Explode", Tooltip = "Explode into individual luminaires", IconKey = "Icon_explode" };

        [System.ComponentModel.DisplayName("Boundary")]
        [System.ComponentModel.Category("Actions")]
        public CommandProperty Edit { get; } = new CommandProperty() { CommandId = "editarrangement", Text = "Boundary", Tooltip = "Edit arrangement boundary", IconKey = "Icon_rectangle" };


        /// <summary>
        /// An unset id reads as Guid.Empty, but writing back Guid.Empty stores Guid.Empty rather
        /// than null, so reading and then writing turns an unset value into an explicit empty one.
        /// </summary>
        [System.ComponentModel.DisplayName("Luminaire")]
        [System.ComponentModel.Category("Luminaire")]
        public Guid ProductDefinitionId { get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty; set => _arrangement.Settings.ProductDefinitionId = value; }

        /// <summary>
        /// PropertyContainer writes this property when a Level is chosen for this wrapper type.
        /// </summary>
        [System.ComponentModel.DisplayName("Level")]
        [System.ComponentModel.Category("DEBUG")]
        public Guid LevelGuid { get => _arrangement.Settings.LevelId ?? Guid.Empty; set => _arrangement.Settings.LevelId = value; }

        /// <summary>
        /// This and the other angles read as 0 when unset, so an unset angle and 0 degrees look the
        /// same in the editor.
        /// </summary>
        [System.ComponentModel.DisplayName("Orientation")]
        [System.ComponentModel.Category("Luminaire")]
        [System.ComponentModel.Description("Degree")]
        public double Orientation { get => _arrangement.Settings.Orientation ?? 0; set => _arrangement.Settings.Orientation = value; }

        [System.ComponentModel.DisplayName("Tilt")]
        [System.ComponentModel.Category("Luminaire")]
        [System.ComponentModel.Description("Degree")]
        public double Tilt { get => _arrangement.Settings.Tilt ?? 0; set => _arrangement.Settings.Tilt = value; }

        [System.ComponentModel.DisplayName("Roll")]
        [System.ComponentModel.Category("Luminaire")]
        [System.ComponentModel.Description("Degree")]
        public double Roll { get => _arrangement.Settings.Roll ?? 0; set => _arrangement.Settings.Roll = value; }

        /// <summary>
        /// MountingHeight is not nullable in Settings, so it needs no fallback.
        /// </summary>
        [System.ComponentModel.DisplayName("Height")]
        [System.ComponentModel.Category("Luminaire")]
        [System.ComponentModel.Description("Length")]
        public double MountingHeight { get => _arrangement.Settings.MountingHeight; set => _arrangement.Settings.MountingHeight = value; }


        [System.ComponentModel.DisplayName("Type")]
        [System.ComponentModel.Category("Arrangement")]
        public ArrangementMode Mode
        {
            get
            {
                // Any layout other than Column reads as ManualRectangularRow.
                return _arrangement.Settings.RectangularLayout == LayoutKind.Column
                    ? ArrangementMode.ManualRectangularColumn
                    : ArrangementMode.ManualRectangularRow;
            }
            set
            {
                // Any mode other than ManualRectangularColumn maps to Row. For example, selecting
                // ManualRectangularColumn stores Column and installs the Column strategy.
                var layout = value == ArrangementMode.ManualRectangularColumn
                    ? LayoutKind.Column
                    : LayoutKind.Row;

                _arrangement.Settings.RectangularLayout = layout;
                // The strategy is replaced in the same setter, which keeps the generating strategy
                // matched to the layout just stored.
                _arrangement.SetStrategy(ArrangementStrategyFactory.SetStrategy(layout));
            }
        }

        [System.ComponentModel.DisplayName("Position")]
        [System.ComponentModel.Category("Arrangement")]
        public PositionKind Position { get => _arrangement.Settings.Positioning; set => _arrangement.Settings.Positioning = value; }

        /// <summary>
        /// Row and column counts read as 0 when unset.
        /// </summary>
        [System.ComponentModel.DisplayName("Row")]
        [System.ComponentModel.Category("Count")]
        public int Rows { get => _arrangement.Settings.QuantityRow ?? 0; set => _arrangement.Settings.QuantityRow = value; }

        [System.ComponentModel.DisplayName("Column")]
        [System.ComponentModel.Category("Count")]
        public int Columns { get => _arrangement.Settings.QuantityColumn ?? 0; set => _arrangement.Settings.QuantityColumn = value; }

        private readonly Arrangement _arrangement;
    }
}
