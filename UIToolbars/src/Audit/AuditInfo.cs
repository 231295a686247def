/*
 * Flattens one audit result into display values: severity as text, the entity count as a string,
 * the entity ids as an array and just the first offered fix, if any.
 */
using System.ComponentModel;
using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using DomainData.Schedule;

namespace UIToolbars.Audit;

public class AuditInfo
{
    public AuditInfo(IAuditResult result, string sourceName)
    {
        SourceName = sourceName;
        Level = result.Severity.ToString();
        Category = result.Category;
        Detail = result.Message;
        Bounds = result.Boundary;
        // Null or empty entities give "0", and EntityIds then stays null instead of an empty
        // array.
        Entities = result.Entities?.Count().ToString() ?? "0";

        if (result.Entities != null && result.Entities.Count > 0)
        {
            EntityIds = result.Entities.ToArray();
        }

        Fix = result.Fixes?.FirstOrDefault();
    }

    public string SourceName { get; set; }

    public string Level { get; set; }

    public string Category { get; set; }

    public string Detail { get; set; }

    public string Entities { get; set; }

    public BoundingBox Bounds { get; set; }

    public BoundingBox ClipBounds { get; set; }

    public Guid[] EntityIds { get; set; }

    public QuickFix Fix { get; set; }
}
