namespace DomainData.Project.UnitConverters;

/// <summary>
/// Uses the same squared feetToMeters factor as SquareMetersConverter, but divides by it to show,
/// since a density is per area: 1 W/ft² shows as about 10.76 W/m². ReadValue multiplies back.
/// </summary>
class WattsPerMeter : BaseConverter
{
    public WattsPerMeter() : base(Units.UnitKind.PowerDensity) { }

    public override string GetUnitAbbreviation()
    {
        return "W/m²";
    }

    public override double ReadValue(double value)
    {
        return value * (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
    public override double ShowValue(double value)
    {
        return value / (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
}
