/*
 * Represents a placed product as a block insert, carrying data for linking to a Revit instance and
 * its host, display toggles, and a list of per-instance property objects looked up by type. The
 * Revit ids start at -1 and the level and host guids start at Guid.Empty until assigned. The
 * elevation-from-level flags combine a stored value with whether a level is set, so that UI state
 * follows LevelGuid. Property objects are added through AddLuminaireProperties and read back with
 * HasProperty and GetProperty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DomainData.Entity.Products;

namespace DomainData.DrawingEntity
{
    [DisplayName("Product Location")]
    public class ProductInsert : BlockInsert, IRevitHostInsert, IHostInsert, IRevitRoundTrip
    {
        private bool _elevationFromLevelEditable;
        private bool _elevationFromLevelVisible;
        private bool _levelEditable;

        /// <summary>
        /// Lookups return the first match by type, so a second object of the same type added
        /// directly to this list is never returned by GetProperty.
        /// </summary>
        public List<BaseInstanceProperties> Properties { get; private set; } = [];

        [Category("DEBUG")]
        public long RevitInstanceId { get; set; } = -1;

        [DisplayName("Level")]
        [Category("DEBUG")]
        public Guid LevelGuid { get; set; } = Guid.Empty;

        [DisplayName("Host Face")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public Guid HostGuid { get; set; } = Guid.Empty;

        [DisplayName("Host ElementId")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public long RevitHostElementIdFallback { get; set; } = -1;

        [DisplayName("Host Name")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public string RevitHostNameFallback { get; set; } = string.Empty;

        [DisplayName("Host Behavior")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public string DefinitionRevitHostType { get; set; } = string.Empty;

        [Browsable(false)]
        public string RevitHostFaceStableRepresentationFallback { get; set; } = string.Empty;

        private ProductInsert() : base(Guid.Empty) { }
        public ProductInsert(Guid drawingId) : base(drawingId) { }

        [DisplayName("Product")]
        [Category("Product Location")]
        public Guid ProductDefinitionId { get; set; }

        /// <summary>
        /// These overrides only add property-grid attributes; get and set go straight to the base.
        /// </summary>
        [Category("Product Location")]
        public override XYZ Basepoint { get => base.Basepoint; set => base.Basepoint = value; }

        [Category("Product Location")]
        [Description("Degree")]
        public override double Orientation { get => base.Orientation; set => base.Orientation = value; }

        [DisplayName("Block")]
        [Browsable(false)]
        public string BlockName { get; set; }

        [DisplayName("Tag")]
        [Browsable(false)]
        public string Tag { get; set; }

        [DisplayName("Tag Offset")]
        [Browsable(false)]
        public XYZ TagOffset { get; set; }

        [DisplayName("Label")]
        [Category("Display")]
        public bool ShowTag { get; set; }

        [Category("DEBUG")]
        public bool IsRevitPlaceholder { get; set; }

        public BlockDefinition PhotometricWeb { get; set; }

        [Browsable(false)]
        public Guid? PhotometricWebBlockDefinitionId { get; set; }

        [DisplayName("Distribution")]
        [Category("Display")]
        public bool ShowPhotometricWeb { get; set; }

        [Browsable(false)]
        public bool ShowAuditWarning { get; set; }

        [Browsable(false)]
        public override Guid RevitCategoryId { get; }

        [DisplayName("Elevation from Level")]
        [Category("DEBUG")]
        public double ElevationFromLevel { get; set; }

        [DisplayName("Location Point")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public XYZ RevitLocationPoint { get; set; }

        [DisplayName("Is Mirrored")]
        [Category("DEBUG")]
        [ReadOnly(true)]
        public bool IsMirrored { get; set; }

        /// <summary>
        /// Reads false whenever LevelGuid is empty, whatever was stored; the stored value shows
        /// again once a level is set.
        /// </summary>
        [Browsable(false)]
        public bool ElevationFromLevelEditable { get => _elevationFromLevelEditable && LevelGuid != Guid.Empty; set => _elevationFromLevelEditable = value; }

        /// <summary>
        /// Follows the same rule as ElevationFromLevelEditable, so both flags read false until a
        /// level is assigned.
        /// </summary>
        [Browsable(false)]
        public bool ElevationFromLevelVisible { get => _elevationFromLevelVisible && LevelGuid != Guid.Empty; set => _elevationFromLevelVisible = value; }

        [Browsable(false)]
        public bool LevelEditable { get => _levelEditable; set => _levelEditable = value; }

        /// <summary>
        /// Matches subclasses too, since the test is an is-check rather than an exact type
        /// comparison.
        /// </summary>
        public bool HasProperty<T>() where T : BaseInstanceProperties => Properties.Exists(x => x is T);

        /// <summary>
        /// Returns null when no object of type T is present.
        /// </summary>
        public T GetProperty<T>() where T : BaseInstanceProperties => Properties.OfType<T>().FirstOrDefault();

        public ProductInsert AddLuminaireProperties()
        {
            // Adding only when absent makes repeated calls harmless. The new object records this
            // insert's Id as it stands at the call, and returning this allows chaining.
            if (!HasProperty<LuminaireInstance>())
                Properties.Add(new LuminaireInstance() { ParentInsertId = this.Id });

            return this;
        }
    }
}
