/*
 * Identity converter: ReadValue and ShowValue return the input unchanged, with an empty
 * abbreviation. Subclasses override these to scale or relabel.
 */
namespace DomainData.Project.UnitConverters;

class BaseConverter(Units.UnitKind kind) : IUnitConverter
{
    public Units.UnitKind UnitsKind { get; init; } = kind;

    public virtual string GetUnitAbbreviation()
    {
        return "";
    }

    public virtual double ReadValue(double value)
    {
        return value;
    }

    public virtual double ShowValue(double value)
    {
        return value;
    }
}
