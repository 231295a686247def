
/*
 * Plain data for one row of the web search results: ids, catalog, description, distribution, brand
 * acronym and web page name, with every string defaulting to empty.
 */
namespace UIToolbars.ProductSearch
{
    public class SearchResultItem
    {
        public int Id { get; set; }

        public string Catalog { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public int WebPageId { get; set; }

        public string Distribution { get; set; } = string.Empty;

        public string BrandAcronym { get; set; } = string.Empty;

        public string WebPageName { get; set; } = string.Empty;


    }
}
