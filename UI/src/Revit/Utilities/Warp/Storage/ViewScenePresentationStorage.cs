using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.Utilities.Visual;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// Explicit per-view consent schema for authoring-side View Scene presentation.
/// Applying creates the schema when needed and stores an entity on the view;
/// clearing removes that entity from the view.
/// </summary>
public static class ViewScenePresentationStorage
{
    /// <summary>
    /// Fixed identity of the stored records. Changing it makes entities already saved on views
    /// unreadable through this class.
    /// </summary>
    private static readonly Guid SchemaId = new("d29b0178-7dbb-4ab3-90b9-d1bf822852c8");
    private const string RestoreField = "OriginalVisibilityJson";

    private static Schema? Find()
    {
        return Schema.Lookup(SchemaId);
    }

    internal static Schema GetOrCreate()
    {
        // Look up first, because a schema with this GUID can only be built once per session.
        var existing = Find();
        if (existing is not null)
            return existing;
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("VisualViewScenePresentation");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        // Field names are fixed once the schema is saved. Adding or renaming a field requires a
        // new schema id.
        builder.AddSimpleField(RestoreField, typeof(string));
        return builder.Finish();
    }

    /// <summary>True when an explicit consent record exists on the view.</summary>
    public static bool IsExplicit(View view)
    {
        // Uses Find rather than GetOrCreate, so checks and reads never register the schema.
        var schema = Find();
        return schema is not null && view.GetEntity(schema).IsValid();
    }

    /// <summary>
    /// The stored consent for a view, resolved from its restore payload;
    /// a null view resolves to Unspecified.
    /// </summary>
    public static ViewSceneConsent GetConsent(View view)
    {
        return view is null
            ? ViewSceneConsent.Unspecified
            : ViewSceneConsentRecord.Resolve(ReadRestoreState(view));
    }

    /// <summary>Reads the apply-time restore payload, or null when not consented.</summary>
    public static string? ReadRestoreState(View view)
    {
        if (view is null)
            return null;
        var schema = Find();
        if (schema is null)
            return null;
        var entity = view.GetEntity(schema);
        if (!entity.IsValid())
            return null;
        return entity.Get<string>(schema.GetField(RestoreField));
    }

    /// <summary>
    /// Opens consent and stores the pre-hide visibility snapshot. Must run
    /// inside an open Revit transaction.
    /// </summary>
    public static void WriteRestoreState(View view, string json)
    {
        var schema = GetOrCreate();
        // A fresh entity replaces any existing one on the view, so an earlier snapshot is
        // overwritten, not merged.
        var entity = new Entity(schema);
        entity.Set(schema.GetField(RestoreField), json);
        view.SetEntity(entity);
    }

    /// <summary>Clears consent completely (deletes the view's entity).</summary>
    public static void Clear(View view)
    {
        var schema = Find();
        // If the schema was never registered, no view can carry the entity, so there is nothing to
        // delete.
        if (schema is not null)
            view.DeleteEntity(schema);
    }
}
