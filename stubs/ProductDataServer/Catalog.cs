// Stand-in for the product-data SOAP web service: the catalog it serves (loaded from a JSON file)
// and the searches the service runs over it.
using System.Text.Json;
using System.Text.Json.Serialization;
using ProductData;

namespace ProductDataServer;

public sealed class Catalog
{
    public List<BrandRecord> Brands { get; set; } = new();
    public List<FilterRecord> Filters { get; set; } = new();
    public List<WebPageRecord> WebPages { get; set; } = new();
    public List<PhotometryRecord> Photometry { get; set; } = new();

    public static Catalog Load(string path)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new JsonStringEnumConverter());
        return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), options)!;
    }

    // ── brands ───────────────────────────────────────────────────────────────

    public BrandItem[] GetBrands(ProductTypes productType)
        => Brands.Where(b => productType == ProductTypes.all || b.ProductType == productType)
                 .Select(b => Fill(new BrandItem(), b)).ToArray();

    /// <summary>The brand with its pages, grouped by product group and then by product type.</summary>
    public BrandWithWebpages? GetBrandWithWebpages(string brandAcronym, string productGroup, string productType)
    {
        BrandRecord? brand = Brands.FirstOrDefault(b => Same(b.Acronym, brandAcronym));
        if (brand == null)
            return null;
        BrandWithWebpages result = Fill(new BrandWithWebpages(), brand);
        result.ProductGroups = WebPages
            .Where(w => Same(w.Brand, brand.Acronym) && Matches(w.Group, productGroup) && Matches(w.Type, productType))
            .GroupBy(w => w.Group)
            .Select(g => new ProductGroup
            {
                GroupName = g.Key,
                ProductTypes = g.GroupBy(w => w.Type)
                    .Select(t => new ProductType { TypeName = t.Key, WebpageList = t.Select(ToItem).ToArray() })
                    .ToArray()
            }).ToArray();
        return result;
    }

    private static T Fill<T>(T item, BrandRecord b) where T : BrandItem
    {
        item.Acronym = b.Acronym;
        item.BrandName = b.Name;
        item.Description = b.Description;
        item.LogoURL = b.LogoUrl;
        item.WebSite = b.Website;
        item.ProductType = b.ProductType;
        item.isAvailableInVisual = b.AvailableInVisual;
        return item;
    }

    // ── web pages (series) ───────────────────────────────────────────────────

    /// <summary>By id when one is given, else by page name.</summary>
    public WebPageItem? GetWebPageItem(string brandAcronym, string webpageName, int webPageId)
        => WebPages.Where(w => Matches(w.Brand, brandAcronym))
                   .Where(w => webPageId != 0 ? w.Id == webPageId : Same(w.Name, webpageName))
                   .Select(ToItem).FirstOrDefault();

    public WebPageItem[] GetWebPages(string brandAcronym, string productGroup, string productType, string series, string searchText)
        => WebPages.Where(w => Matches(w.Brand, brandAcronym) && Matches(w.Group, productGroup)
                               && Matches(w.Type, productType) && Matches(w.Series, series)
                               && ContainsAllWords(searchText, w.Name, w.Series, w.Description, BrandName(w)))
                   .Select(ToItem).ToArray();

    /// <summary>
    /// Pages that pass the text search and, for every filter sent with values, carry one of those
    /// values under the filter's key.
    /// </summary>
    public WebPageItem[] GetWebPagesWithFilters(string brandAcronym, ProductTypes productType, string series, string searchText, FilterByItem[] filters)
        => WebPages.Where(w => Matches(w.Brand, brandAcronym) && OfType(w, productType) && Matches(w.Series, series)
                               && ContainsAllWords(searchText, w.Name, w.Series, w.Description, BrandName(w))
                               && filters.Where(f => f.Values is { Length: > 0 })
                                         .All(f => w.Filters.TryGetValue(f.KeyName, out string? v) && f.Values.Contains(v, StringComparer.OrdinalIgnoreCase)))
                   .Select(ToItem).ToArray();

    /// <summary>The filters with the values the brand's pages carry, each counted over those pages.</summary>
    public FilterItem[] GetWebPageFilters(string brandAcronym, ProductTypes productType)
    {
        List<WebPageRecord> pages = WebPages.Where(w => Matches(w.Brand, brandAcronym) && OfType(w, productType)).ToList();
        return Filters.OrderBy(f => f.SortOrder).Select(f => new FilterItem
        {
            Name = f.Name,
            KeyName = f.Key,
            SortOrder = f.SortOrder,
            Values = pages.Where(w => w.Filters.ContainsKey(f.Key))
                          .GroupBy(w => w.Filters[f.Key], StringComparer.OrdinalIgnoreCase)
                          .OrderBy(g => g.Key)
                          .Select(g => new FilterValue { Value = g.Key, WhereUserCount = g.Count() })
                          .ToArray()
        }).ToArray();
    }

    public ThumbnailItem[] GetProductImages(string brandAcronym, string[] webPages, int[] webPageIds, string[] series)
        => WebPages.Where(w => Matches(w.Brand, brandAcronym)
                               && (webPageIds.Contains(w.Id)
                                   || webPages.Contains(w.Name, StringComparer.OrdinalIgnoreCase)
                                   || series.Contains(w.Series, StringComparer.OrdinalIgnoreCase)))
                   .Select(w => new ThumbnailItem
                   {
                       WebpageID = w.Id,
                       ImageBlob = string.IsNullOrEmpty(w.Thumbnail) ? null : Convert.FromBase64String(w.Thumbnail)
                   }).ToArray();

    public OptionValueGroup[] GetOptionValues(string brandAcronym, string series, string webPageName, int webPageId)
    {
        WebPageRecord? page = WebPages.FirstOrDefault(w => Matches(w.Brand, brandAcronym)
            && (webPageId != 0 ? w.Id == webPageId : Same(w.Name, webPageName) || Same(w.Series, series)));
        if (page == null)
            return Array.Empty<OptionValueGroup>();
        return page.Options.Select(o => new OptionValueGroup
        {
            GroupName = o.Group,
            GroupShortName = o.ShortName,
            Values = o.Values.Select(v => new OptionValue { Value = v }).ToArray()
        }).ToArray();
    }

    private WebPageItem ToItem(WebPageRecord w) => new()
    {
        WebpageID = w.Id,
        WebpageName = w.Name,
        SeriesID = w.SeriesId,
        SeriesName = w.Series,
        BrandAcronym = w.Brand,
        BrandName = BrandName(w),
        ProductType = w.ProductType,
        Description = w.Description,
        ImageURL = w.ImageUrl,
        ThumbnailURL = w.ThumbnailUrl,
        WebsiteURL = w.WebsiteUrl,
        ProductCount = Photometry.Count(p => p.WebPageId == w.Id),
        Attributes = w.Attributes.Select(a => new AssetAttributeItem { Name = a.Key, Value = a.Value }).ToArray()
    };

    // ── photometry (catalog numbers) ─────────────────────────────────────────

    /// <summary>
    /// Photometry of the page (id 0 and an empty name mean any page) whose catalog or description
    /// holds every word of the search text. Rows holding more of the option values come first, then
    /// the requested sort order. A count of 0 means no limit.
    /// </summary>
    public PhotometryListItem[] GetPhotometryList(string brandAcronym, string webpage, int webpageId, OptionValue[] optionValues,
        string searchText, int maxResultCount, SortOrderTypes sortOrder)
    {
        var rows = Photometry
            .Select(p => (Photometry: p, Page: Page(p)))
            .Where(r => Matches(r.Page.Brand, brandAcronym) && Matches(r.Page.Name, webpage)
                        && (webpageId == 0 || r.Page.Id == webpageId)
                        && ContainsAllWords(searchText, r.Photometry.Catalog, r.Photometry.Description))
            .OrderByDescending(r => optionValues.Count(o => !string.IsNullOrEmpty(o.Value)
                                                            && r.Photometry.Catalog.Contains(o.Value, StringComparison.OrdinalIgnoreCase)));
        rows = sortOrder switch
        {
            SortOrderTypes.catalogASC => rows.ThenBy(r => r.Photometry.Catalog),
            SortOrderTypes.catalogDESC => rows.ThenByDescending(r => r.Photometry.Catalog),
            SortOrderTypes.descriptionASC => rows.ThenBy(r => r.Photometry.Description),
            SortOrderTypes.descriptionDESC => rows.ThenByDescending(r => r.Photometry.Description),
            SortOrderTypes.distributionASC => rows.ThenBy(r => r.Photometry.Distribution),
            SortOrderTypes.distributionDESC => rows.ThenByDescending(r => r.Photometry.Distribution),
            _ => rows.ThenBy(r => r.Photometry.Id),
        };
        return rows.Take(maxResultCount > 0 ? maxResultCount : int.MaxValue)
            .Select(r => new PhotometryListItem
            {
                PhotometryID = r.Photometry.Id,
                Catalog = r.Photometry.Catalog,
                Description = r.Photometry.Description,
                Distribution = r.Photometry.Distribution,
                BrandAcronym = r.Page.Brand,
                WebpageID = r.Page.Id,
                Webpage = r.Page.Name,
                WebSiteURL = r.Page.WebsiteUrl,
            }).ToArray();
    }

    /// <summary>The photometry with its IES file; null for an unknown id.</summary>
    public PhotometryFile? GetPhotometryItem(int photomId)
    {
        PhotometryRecord? p = Photometry.FirstOrDefault(x => x.Id == photomId);
        if (p == null)
            return null;
        return new PhotometryFile
        {
            Catalog = p.Catalog,
            FileBlob = System.Text.Encoding.UTF8.GetBytes(p.Ies),
            ImageURL = p.ImageUrl,
            WebsiteURL = Page(p).WebsiteUrl,
            Attributes = p.Attributes.Select(a => new AssetAttributeItem { Name = a.Key, Value = a.Value }).ToArray()
        };
    }

    /// <summary>
    /// Fuzzy catalog search over products of the search type. Compared without spaces, dashes and
    /// case: a catalog that starts with the text ranks first, one that contains it next, then one
    /// whose start is within a few edits of it (one edit for every three characters searched).
    /// </summary>
    public searchItem[] GetCatalogs(string search, SearchTypes searchType, int maxResults)
    {
        string query = Normalize(search);
        if (query.Length == 0)
            return Array.Empty<searchItem>();
        ProductTypes wanted = searchType == SearchTypes.control ? ProductTypes.control : ProductTypes.luminaire;
        int allowedEdits = Math.Max(1, query.Length / 3);

        return Photometry
            .Select(p => (Photometry: p, Page: Page(p), Score: Score(query, Normalize(p.Catalog), allowedEdits)))
            .Where(r => r.Score >= 0 && r.Page.ProductType == wanted)
            .OrderBy(r => r.Score).ThenBy(r => r.Photometry.Catalog)
            .Take(maxResults > 0 ? maxResults : int.MaxValue)
            .Select(r => new searchItem
            {
                ID = r.Photometry.Id,
                Catalog = r.Photometry.Catalog,
                Series = r.Page.Series,
                Brand = BrandName(r.Page),
                ResultType = wanted == ProductTypes.control ? ResultTypes.control : ResultTypes.luminaire
            }).ToArray();
    }

    /// <summary>0 prefix, 1 contained, 2 + edits for a near prefix, -1 no match.</summary>
    private static int Score(string query, string catalog, int allowedEdits)
    {
        if (catalog.StartsWith(query, StringComparison.Ordinal)) return 0;
        if (catalog.Contains(query, StringComparison.Ordinal)) return 1;
        int edits = EditDistance(query, catalog.Substring(0, Math.Min(query.Length, catalog.Length)));
        return edits <= allowedEdits ? 2 + edits : -1;
    }

    private static int EditDistance(string a, string b)
    {
        int[] previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int[] current = new int[b.Length + 1];
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[b.Length];
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private WebPageRecord Page(PhotometryRecord p) => WebPages.First(w => w.Id == p.WebPageId);

    private string BrandName(WebPageRecord w) => Brands.FirstOrDefault(b => Same(b.Acronym, w.Brand))?.Name ?? w.Brand;

    private static bool OfType(WebPageRecord w, ProductTypes type) => type == ProductTypes.all || w.ProductType == type;

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>An empty criterion matches everything.</summary>
    private static bool Matches(string? value, string criterion) => string.IsNullOrEmpty(criterion) || Same(value, criterion);

    private static bool ContainsAllWords(string searchText, params string?[] fields)
        => string.IsNullOrWhiteSpace(searchText)
           || searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .All(word => fields.Any(f => f != null && f.Contains(word, StringComparison.OrdinalIgnoreCase)));

    private static string Normalize(string? s)
        => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}

public sealed class BrandRecord
{
    public string Acronym { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Website { get; set; } = "";
    public string? LogoUrl { get; set; }
    public ProductTypes ProductType { get; set; }
    public bool AvailableInVisual { get; set; }
}

public sealed class FilterRecord
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
}

public sealed class WebPageRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int SeriesId { get; set; }
    public string Series { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Group { get; set; } = "";
    public string Type { get; set; } = "";
    public ProductTypes ProductType { get; set; }
    public string Description { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string ThumbnailUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    /// <summary>Base64 image bytes.</summary>
    public string? Thumbnail { get; set; }
    public Dictionary<string, string> Filters { get; set; } = new();
    public Dictionary<string, string> Attributes { get; set; } = new();
    public List<OptionRecord> Options { get; set; } = new();
}

public sealed class OptionRecord
{
    public string Group { get; set; } = "";
    public string ShortName { get; set; } = "";
    public List<string> Values { get; set; } = new();
}

public sealed class PhotometryRecord
{
    public int Id { get; set; }
    public string Catalog { get; set; } = "";
    public int WebPageId { get; set; }
    public string Description { get; set; } = "";
    public string Distribution { get; set; } = "";
    public string? ImageUrl { get; set; }
    /// <summary>The IES file's text.</summary>
    public string Ies { get; set; } = "";
    public Dictionary<string, string> Attributes { get; set; } = new();
}
