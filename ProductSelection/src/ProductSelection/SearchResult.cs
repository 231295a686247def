namespace ProductSelection;

public class SearchResult
{
    public int Id { get; set; }
    public string Catalog { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Distribution { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string IesFileUrl { get; set; } = string.Empty;
    public string Series { get; set; } = string.Empty;
    public string BrandAcronym { get; set; } = string.Empty;
    public string WebPageName { get; set; } = string.Empty;
    /// <summary>
    /// Null when the result's kind was not set; the string properties instead start empty rather
    /// than null.
    /// </summary>
    public ResultType? Type { get; set; }
    public int WebPageId { get; set; }
}

public enum ResultType
{
    Luminaire,
    Control,
    SeriesSuggestion,
    // Names the search panels use for the same kinds: a luminaire's catalog entry (type 0) and a
    // series' web page (type 2), which a picked suggestion puts back into the search box.
    Product = Luminaire,
    Catalog = Luminaire,
    Application = SeriesSuggestion,
    Web = SeriesSuggestion,
    WebPage = SeriesSuggestion,
    Generic = SeriesSuggestion
}
