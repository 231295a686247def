/*
 * Wraps an arrangement driven by design criteria (average illuminance, quantity, power density,
 * workplane height) and exposes them alongside luminaire, level and ceiling settings for a
 * property panel. Each property passes straight through to the arrangement's Settings, and unset
 * nullable values show as 0 or Guid.Empty. GetEntity regenerates the arrangement so that edited
 * criteria take effect before the entity is returned. Explode is the only command offered.
 */
using System;
using System.ComponentModel;

using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;

namespace UIToolbars.PropertyPanels.EntityWrappers
{
    [DisplayName("Smart Arrangement")]
    class ArrangementLumenMethod : IEntityWrap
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

        public ArrangementLumenMethod(Arrangement arrangement)
        {
            _arrangement = arrangement;
        }

        /// <summary>
        /// Generate runs each time with only the project data supplied, so whatever it derives from
        /// the criteria below is recomputed from the values current at that call.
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

        /// <summary>
        /// This property sits in a "DEBUG" category, apart from the luminaire and criteria groups,
        /// and an unset level reads as Guid.Empty.
        /// </summary>
        [DisplayName("Level")]
        [Category("DEBUG")]
        public Guid LevelGuid
        {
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

        [DisplayName("Suspension")]
        [Category("Luminaire")]
        [Description("Length")]
        public double SuspensionLength
        {
            // An unset suspension length shows as 0.0, and writing 0.0 back stores an explicit
            // value.
            get => _arrangement.Settings.SuspensionLength ?? 0.0;
            set => _arrangement.Settings.SuspensionLength = value;
        }

        [DisplayName("Average")]
        [Category("Design Criteria")]
        [Description("Illuminance")]
        public double Illuminance
        {
            // Unset criteria read as 0.0 or 0, so the panel cannot tell a blank criterion from an
            // explicit zero.
            get => _arrangement.Settings.AverageIlluminance ?? 0.0;
            set => _arrangement.Settings.AverageIlluminance = value;
        }

        [DisplayName("Quantity")]
        [Category("Design Criteria")]
        public int Quantity
        {
            // Quantity writes DesignQuantity, which is a different setting from the QuantityRow
            // used for the circle count.
            get => _arrangement.Settings.DesignQuantity ?? 0;
            set => _arrangement.Settings.DesignQuantity = value;
        }

        [DisplayName("Power Density")]
        [Category("Design Criteria")]
        [Description("PowerDensity")]
        public double LightingPowerDensity
        {
            get => _arrangement.Settings.LightingPowerDensity ?? 0.0;
            set => _arrangement.Settings.LightingPowerDensity = value;
        }

        [DisplayName("Workplane")]
        [Category("Design Criteria")]
        [Description("Length")]
        public double Workplane
        {
            get => _arrangement.Settings.WorkplaneHeight ?? 0.0;
            set => _arrangement.Settings.WorkplaneHeight = value;
        }

        [DisplayName("Ceiling")]
        [Category("Room")]
        public CeilingGridKind Ceiling
        {
            // The ceiling grid kind is not nullable, so it passes through with no fallback.
            get => _arrangement.Settings.CeilingGrid;
            set => _arrangement.Settings.CeilingGrid = value;
        }

    }
}
