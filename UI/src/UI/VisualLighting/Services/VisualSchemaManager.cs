namespace UI.VisualLighting.Services;

/// <summary>The Visual® storage schemas (ExportViewModel's constructor takes it; no member is read yet).</summary>
public sealed class VisualSchemaManager
{
}
