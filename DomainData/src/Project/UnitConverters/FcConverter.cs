/*
 * Foot-candle illuminance converter that passes values through unchanged.
 */
namespace DomainData.Project.UnitConverters;

class FcConverter : BaseConverter
{
    public FcConverter() : base(Units.UnitKind.Illuminance) { }

    public override string GetUnitAbbreviation()
    {
        return "fc";
    }
}
