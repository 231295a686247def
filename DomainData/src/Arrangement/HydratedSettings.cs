namespace DomainData.Arrangement
{
    using System.Collections.Generic;
    using DomainData.DrawingEntity;
    using DomainData.Entity.Products;

    /// <summary>
    /// Hydrated settings for <see cref="ArrangementGenerator"/> objects.
    /// </summary>
    public class HydratedSettings
    {
        /// <summary>
        /// Gets or sets the basic <see cref="Settings"/> entity.
        /// </summary>
        public Settings Settings { get; set; } = new Settings();

        /// <summary>
        /// Gets or sets the list of existing instance to consider when generating arrangements.
        /// </summary>
        public List<ArrangementInstance> ExistingInstances { get; set; } = new List<ArrangementInstance>();

        /// <summary>
        /// Initializes a new instance of the <see cref="HydratedSettings"/> class.
        /// </summary>
        public HydratedSettings()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HydratedSettings"/> class.
        /// </summary>
        /// <param name="basic">Basic arrangement settings.</param>
        public HydratedSettings(Settings basic)
            : this()
        {
            // Only Settings is replaced here. ExistingInstances keeps the empty list from its
            // initializer. A null argument is stored as is, so Settings can end up null despite
            // its default.
            this.Settings = basic;
        }

        /// <summary>
        /// Gets or sets the room boundary which to focus luminaire layout on.
        /// </summary>
        public Region? Room { get; set; }

        /// <summary>
        /// Gets or sets the spatial bounds within which the arrangement should be placed.
        /// </summary>
        public BoundingBox? Bounds { get; set; }

        /// <summary>
        /// Gets or sets the luminaire to be placed according to the arrangement settings.
        /// </summary>
        public BaseProductDefinition? Luminaire { get; set; }

        /// <summary>
        /// Gets or sets the ceiling reflectance in the range of [0, 1] applied to luminaires in the arrangement.
        /// </summary>
        public double? CeilingReflectance { get; set; }

        /// <summary>
        /// Gets or sets the wall reflectance in the range of [0, 1] applied to luminaires in the arrangement.
        /// </summary>
        public double? WallReflectance { get; set; }

        /// <summary>
        /// Gets or sets the floor reflectance in the range of [0, 1] applied to luminaires in the arrangement.
        /// </summary>
        public double? FloorReflectance { get; set; }
    }
}
