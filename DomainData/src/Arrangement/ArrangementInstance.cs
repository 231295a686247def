namespace DomainData.Arrangement
{
    using System;
    using DomainData.DrawingEntity;

    /// <summary>
    /// Represents a single instance of a product placed in the arrangement.
    /// This is a value object that describes the instance's spatial properties.
    /// </summary>
    public record ArrangementInstance :
        IEquatable<ArrangementInstance>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ArrangementInstance"/> class.
        /// </summary>
        public ArrangementInstance()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArrangementInstance"/> class.
        /// </summary>
        /// <param name="location">The location of the instance.</param>
        /// <param name="orientation">The orientation angle around the Z-axis in degrees.</param>
        /// <param name="tilt">The tilt angle in degrees.</param>
        /// <param name="roll">The roll angle around the forward axis in degrees.</param>
        /// <param name="productDefinitionId">The ID of the associated product definition.</param>
        /// <param name="tag">An optional tag identifier for this instance.</param>
        /// <param name="blockDefinition">The block definition of the instance.</param>
        /// <param name="photometricWeb">The photometric web block definition of the instance.</param>
        public ArrangementInstance(XYZ location, double orientation = 0, double tilt = 0, double roll = 0, Guid productDefinitionId = default, string tag = null, BlockDefinition blockDefinition = null, BlockDefinition photometricWeb = null)
        {
            // Values are stored as given. An omitted product ID stays Guid.Empty, which Matches
            // treats as matching any product.
            this.Location = location;
            this.Orientation = orientation;
            this.Tilt = tilt;
            this.Roll = roll;
            this.ProductDefinitionId = productDefinitionId;
            this.Tag = tag;
            this.BlockDefinition = blockDefinition;
            this.PhotometricWeb = photometricWeb;
        }

        /// <summary>
        /// Gets the location of the instance.
        /// </summary>
        public XYZ Location { get; init; }

        /// <summary>
        /// Gets the orientation angle around the Z-axis in degrees.
        /// </summary>
        public double Orientation { get; init; }

        /// <summary>
        /// Gets the tilt angle in degrees.
        /// </summary>
        public double Tilt { get; init; }

        /// <summary>
        /// Gets the roll angle around the forward axis in degrees.
        /// </summary>
        public double Roll { get; init; }

        /// <summary>
        /// Gets the ID of the associated product definition.
        /// </summary>
        public Guid ProductDefinitionId { get; init; } = Guid.Empty;

        /// <summary>
        /// Gets an optional tag identifier for this instance.
        /// </summary>
        public string Tag { get; init; }

        /// <summary>
        /// Gets the block definition of the instance.
        /// </summary>
        public BlockDefinition BlockDefinition { get; init; }

        /// <summary>
        /// Gets the photometric web block definition of the instance.
        /// </summary>
        public BlockDefinition PhotometricWeb { get; init; }

        /// <summary>
        /// Determines whether this instance matches another within the given tolerances.
        /// An empty product definition ID on either side matches any product.
        /// </summary>
        /// <param name="other">The instance to compare with.</param>
        /// <param name="locationTolerance">The tolerance for each location coordinate.</param>
        /// <param name="angleTolerance">The tolerance for each angle.</param>
        /// <returns><c>true</c> if the instances match; otherwise <c>false</c>.</returns>
        public bool Matches(ArrangementInstance other, double locationTolerance = 0.01, double angleTolerance = 0.1)
        {
            // A null argument never matches. Record equality stays exact on every property,
            // including block definitions, and Matches is the tolerance-based comparison.
            if (other == null)
            {
                return false;
            }

            // Each axis is tested on its own with a strict bound, so the match region is a box,
            // not a sphere. With the default 0.01, an X difference of 0.009 matches but exactly
            // 0.01 does not.
            bool locationMatches = Math.Abs(this.Location.X - other.Location.X) < locationTolerance
                && Math.Abs(this.Location.Y - other.Location.Y) < locationTolerance
                && Math.Abs(this.Location.Z - other.Location.Z) < locationTolerance;

            // Orientation, tilt and roll are each tested separately against the same tolerance, as
            // raw degree differences.
            bool anglesMatch = Math.Abs(this.Orientation - other.Orientation) < angleTolerance
                && Math.Abs(this.Tilt - other.Tilt) < angleTolerance
                && Math.Abs(this.Roll - other.Roll) < angleTolerance;

            // An empty ID on either side acts as a wildcard, so an instance placed without a
            // product still matches on geometry alone.
            bool productMatches = this.ProductDefinitionId == Guid.Empty
                || other.ProductDefinitionId == Guid.Empty
                || this.ProductDefinitionId == other.ProductDefinitionId;

            // All three conditions must hold; a matching product cannot make up for a position or
            // angle outside tolerance.
            return locationMatches && anglesMatch && productMatches;
        }
    }
}
