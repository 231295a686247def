namespace UI.VisualLighting.Services;

/// <summary>A registered export card (fields of ExportViewModel no member of which is read yet).</summary>
public sealed class CardInstance
{
}
