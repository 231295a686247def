/*
 * Feet length converter that passes values through unchanged with the ft label.
 */
namespace DomainData.Project.UnitConverters;

class FeetConverter : BaseConverter
{
    public FeetConverter() : base(Units.UnitKind.Length) { }

    public override string GetUnitAbbreviation()
    {
        return "ft";
    }
}
