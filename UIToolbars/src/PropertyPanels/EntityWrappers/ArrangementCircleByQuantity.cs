/*
 * Exposes a circle arrangement's luminaire and circle settings as editable properties, plus two
 * command entries, for a property panel that groups them by Category and labels them by
 * DisplayName. Every property reads from and writes straight to the wrapped arrangement's
 * Settings, so the wrapper keeps no state beyond that reference. GetEntity regenerates the
 * arrangement from those settings before handing it back.
 */
using System;
using System.ComponentModel;

using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    [DisplayName("Arrangement")]
    class ArrangementCircleByQuantity : IEntityWrap
    {
        /// <summary>
        /// All property setters write through this field's Settings, so edits land on the
        /// arrangement passed to the constructor.
        /// </summary>
        private readonly Arrangement _arrangement;

        /// <summary>
        /// The initializer creates this once per wrapper, and every read returns that same
        /// instance; it carries only the identifier, labels and icon key of the action.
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

        [DisplayName("Edit Circle")]
        [Category("Actions")]
        public DomainLogic.DesignCommands.Properties.CommandProperty Edit { get; } = new()
        {
            CommandId = "editarrangementcircle",
            Text = "Edit Circle",
            Tooltip = "Edit circle arrangement control points",
            IconKey = "Icon_circle",
        };

        /// <summary>
        /// The argument is not checked for null, so a null arrangement fails later, in GetEntity or
        /// on the first property access.
        /// </summary>
        public ArrangementCircleByQuantity(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        public IEntity GetEntity(IProjectData data)
        {
            // Regeneration runs on every call, so settings changed through the setters below are
            // applied before the entity is returned; the three trailing arguments are always null
            // here.
            _arrangement.Generate(data, null, null, null);
            return _arrangement;
        }

        [DisplayName("Luminaire")]
        [Category("Luminaire")]
        public Guid ProductDefinitionId
        {
            // An unset product reads as Guid.Empty, and writing that value back stores Guid.Empty
            // rather than returning the setting to null.
            get => _arrangement.Settings.ProductDefinitionId ?? Guid.Empty;
            set => _arrangement.Settings.ProductDefinitionId = value;
        }

        [DisplayName("Orientation")]
        [Category("Luminaire")]
        [Description("Degree")]
        public double Orientation
        {
            // An unset angle shows as 0.0, and Tilt and Roll behave the same way.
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
            // MountingHeight is read without a fallback, so it has no unset state in this panel.
            get => _arrangement.Settings.MountingHeight;
            set => _arrangement.Settings.MountingHeight = value;
        }

        [DisplayName("Count")]
        [Category("Circle")]
        public int Count
        {
            // The circle's luminaire count is kept in the QuantityRow setting; an unset value
            // shows as 0.
            get => _arrangement.Settings.QuantityRow ?? 0;
            set => _arrangement.Settings.QuantityRow = value;
        }

        [DisplayName("Orient to Circle")]
        [Category("Circle")]
        public bool OrientToPath
        {
            get => _arrangement.Settings.OrientToPath;
            set => _arrangement.Settings.OrientToPath = value;
        }
    }
}
