namespace DomainData.Project.UnitConverters
{
    /// <summary>
    /// Provides internal conversion from entered value using the options from <see cref="Units"/>.
    /// </summary>
    internal interface IUnitConverter
    {
        /// <summary>
        /// Kind of <see cref="Units"/> used to convert between.
        /// </summary>
        Units.UnitKind UnitsKind { get; init; }

        /// <summary>
        /// Convert entered <paramref name="value"/> to the current value.
        /// </summary>
        /// <param name="value">Value to convert in the units of <see cref="UnitsKind"/>.</param>
        /// <returns>The value converted to project units.</returns>
        public double ShowValue(double value);

        /// <summary>
        /// Convert project <paramref name="value"/> to the entered value.
        /// </summary>
        /// <param name="value">Value to convert in the project units.</param>
        /// <returns>The value converted to the units of <see cref="UnitsKind"/>.</returns>
        public double ReadValue(double value);

        /// <summary>
        /// Gets the abbreviation for this unit configuration.
        /// </summary>
        /// <returns>A string abbreviation with ° or '.</returns>
        public string GetUnitAbbreviation();
    }
}
