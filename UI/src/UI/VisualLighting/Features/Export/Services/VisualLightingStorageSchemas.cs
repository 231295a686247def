namespace UI.VisualLighting.Features.Export.Services;

/// <summary>Names of the entries the add-in keeps in the project's Visual® Lighting storage.</summary>
public static class VisualLightingStorageSchemas
{
    public static class Settings
    {
        /// <summary>The entry holding how the last designer-document restore ended.</summary>
        public const string DesignerRestoreStatusKey = "DesignerRestoreStatus";
    }
}
