namespace PDFDrawing.Tables;

using PdfSharp;

/// <summary>
/// Configures the layout and content of a tabular PDF produced by
/// <see cref="PdfTableExporter"/>.
/// </summary>
/// <remarks>
/// <para>
/// All dimensions (<see cref="MarginMm"/>, point sizes produced by
/// <see cref="PdfSharp.PageSize"/>) follow the same conventions as
/// <c>PdfSharp</c> — millimetres for margins, PostScript points elsewhere.
/// </para>
/// <para>
/// The public parameterless constructor supplies sensible defaults.
/// </para>
/// </remarks>
public sealed record PdfTableSettings
{
    /// <summary>
    /// Optional title drawn above the table on the first page. <c>null</c> or
    /// an empty string omits the title block entirely.
    /// </summary>
    public string? Title { get; init; }

    /// <summary>Page size — defaults to A4.</summary>
    public PageSize PageSize { get; init; } = PageSize.A4;

    /// <summary>
    /// Page orientation. <see cref="PdfSharp.PageOrientation.Landscape"/> uses
    /// the longer page side as the writable line length, which is what
    /// makes wide tables readable without splitting columns across pages.
    /// </summary>
    public PageOrientation Orientation { get; init; } = PageOrientation.Portrait;

    /// <summary>Margin applied to all four sides, in millimetres.</summary>
    public double MarginMm { get; init; } = 15.0;

    /// <summary>Header and cell font family name. Defaults to Arial.</summary>
    public string FontName { get; init; } = "Arial";

    /// <summary>Header and cell font size, in PostScript points.</summary>
    public double FontSize { get; init; } = 9.0;

    /// <summary>
    /// Optional explicit header row labels. When <c>null</c> or the length
    /// differs from <c>DataTable.Columns.Count</c> the exporter falls back to
    /// the DataTable column names.
    /// </summary>
    public string[]? ColumnHeaders { get; init; }

    /// <summary>
    /// Optional column-width weights, relative to each other. The exporter
    /// divides the writable page width proportionally. Length must equal the
    /// DataTable column count and all weights must be positive — otherwise
    /// equal widths are used.
    /// </summary>
    public double[]? ColumnWidthRatios { get; init; }
}
