namespace DomainData.Project.UnitConverters;

/// <summary>
/// Uses the same squared feetToMeters factor as SquareMetersConverter; ShowValue and ReadValue undo
/// each other.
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
        return value / (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
    public override double ShowValue(double value)
    {
        return value * (MetersConverter.feetToMeters * MetersConverter.feetToMeters);
    }
}
