using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Turbolift.WarpClasses;
using VelreBex.Revit;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// What the add-in stores on lighting fixture types: whether a type was exported, whether the user
/// left a model (Revit) luminaire type out of the export, the label and the luminaire definition
/// Guid Visual gave it, and Visual's own luminaire definition. The "...ForLightingFixtureFamily"
/// members take a placed fixture and act on its type. Writing needs an open transaction.
/// </summary>
public static class LuminaireStorage
{
    // A new schema for the Revit-luminaire fields; its GUID must not change once documents carry it.
    private static readonly Guid RevitLuminaireSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEE8");
    private const string RevitLuminaireSchemaName = "VisualRevitLuminaire";
    private const string ExportExcludedField = "ExportExcluded";
    private const string LabelField = "Label";
    private const string DefinitionGuidField = "DefinitionGuid";

    private static Schema RevitLuminaireSchema()
    {
        var schema = Schema.Lookup(RevitLuminaireSchemaGuid);
        if (schema is not null) return schema;
        var builder = new SchemaBuilder(RevitLuminaireSchemaGuid);
        builder.SetSchemaName(RevitLuminaireSchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(ExportExcludedField, typeof(bool));
        builder.AddSimpleField(LabelField, typeof(string));
        builder.AddSimpleField(DefinitionGuidField, typeof(Guid));
        return builder.Finish();
    }

    private static Entity EntityOf(Element element)
    {
        var schema = RevitLuminaireSchema();
        var entity = element.GetEntity(schema);
        return entity.IsValid() ? entity : new Entity(schema);
    }

    private static bool Store<T>(Element? element, string field, T value)
    {
        if (element?.Document is not { IsModifiable: true }) return false;
        var entity = EntityOf(element);
        entity.Set(field, value);
        element.SetEntity(entity);
        return true;
    }

    private static T? Retrieve<T>(Element? element, string field)
    {
        if (element is null) return default;
        var entity = element.GetEntity(RevitLuminaireSchema());
        return entity.IsValid() ? entity.Get<T>(field) : default;
    }

    private static Element? TypeOf(FamilyInstance? fixture) => fixture?.Symbol;

    public static bool StoreExportedStatus(Element element, bool exported) => ExtensibleStorage.StoreExportedStatus(element, exported);
    public static bool RetrieveExportedStatus(Element element) => ExtensibleStorage.RetrieveExportedStatus(element);
    public static bool StoreExportedStatusForLightingFixtureFamily(FamilyInstance fixture, bool exported) =>
        TypeOf(fixture) is { } type && ExtensibleStorage.StoreExportedStatus(type, exported);
    public static bool RetrieveExportedStatusForLightingFixtureFamily(FamilyInstance fixture) =>
        TypeOf(fixture) is { } type && ExtensibleStorage.RetrieveExportedStatus(type);

    public static bool StoreRevitLuminaireExportExcluded(Element element, bool excluded) => Store(element, ExportExcludedField, excluded);
    public static bool RetrieveRevitLuminaireExportExcluded(Element element) => Retrieve<bool>(element, ExportExcludedField);
    public static bool StoreRevitLuminaireExportExcludedForLightingFixtureFamily(FamilyInstance fixture, bool excluded) =>
        Store(TypeOf(fixture), ExportExcludedField, excluded);
    public static bool RetrieveRevitLuminaireExportExcludedForLightingFixtureFamily(FamilyInstance fixture) =>
        Retrieve<bool>(TypeOf(fixture), ExportExcludedField);
    public static bool IsRevitLuminaireExportExcludedForLightingFixtureFamily(FamilyInstance fixture) =>
        RetrieveRevitLuminaireExportExcludedForLightingFixtureFamily(fixture);

    public static bool StoreRevitLuminaireLabelForLightingFixtureFamily(FamilyInstance fixture, string label) =>
        Store(TypeOf(fixture), LabelField, label ?? string.Empty);
    public static bool ClearRevitLuminaireLabelForLightingFixtureFamily(FamilyInstance fixture) =>
        Store(TypeOf(fixture), LabelField, string.Empty);

    /// <summary>The luminaire definition Guid stored on the type, or null when none is.</summary>
    public static Guid? RetrieveRevitLuminaireDefinitionGuid(Element element)
    {
        var guid = Retrieve<Guid>(element, DefinitionGuidField);
        return guid == Guid.Empty ? null : guid;
    }


    public static (WarpLuminaireDefinition, List<WarpPhotometricData>)? RetrieveWarpLuminaireSymbol(Element element) =>
        ExtensibleStorage.RetrieveWarpLuminaireSymbol(element);

    /// <summary>
    /// Clears the light-return demolition flag on every type of the physical type; this add-in stores no such flag,
    /// so there is none to clear (0 cleared).
    /// </summary>
    public static int ResetLightReturnFlagOnPhysicalType(Document document, long typeId, string familyName) => 0;

    /// <summary>Whether a help-return statement is committed for the fixture; this add-in stores none (false).</summary>
    public static bool IsHelpReturnStatementCommitted(FamilyInstance fixture) => false;
}
