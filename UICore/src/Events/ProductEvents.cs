using Prism.Events;
using ProductSelection;

namespace UICore.Events
{
    public class OpenProductSearchEvent : PubSubEvent<ProductSearchAction> { }

    /// <summary>Opens the product search for a purpose, with the product (and photometry) it acts on.</summary>
    public class ProductSearchAction
    {
        public enum ProductAction
        {
            // The default: the search adds a new product.
            Add,
            Replace,
            ReplaceIes,
            PhotometryChange
        }

        public ProductAction Action { get; set; }
        public Guid? TargetProduct { get; set; }
        public Guid? TargetPhotometryId { get; set; }
        public bool TargetIsSubProduct { get; set; }
    }

    public class ProductSearchEvent : PubSubEvent<ProductSearchData> { }

    /// <summary>Search results to show, with the brand, series and web page or local folder they came from.</summary>
    public class ProductSearchData
    {
        public ProductSearchAction.ProductAction Action { get; set; }
        public SearchResult[] Items { get; set; }
        public string Brand { get; set; }
        public string Series { get; set; }
        public string SeriesDisplayName { get; set; }
        public string WebPageName { get; set; }
        public int WebPageId { get; set; }
        public string Directory { get; set; }
        public bool Local { get; set; }
        public bool Panel { get; set; }
    }

    public class BrandSelectEvent : PubSubEvent<Brand> { }

    public class CloudIesSelectedEvent : PubSubEvent<CloudIesFile> { }

    /// <summary>A photometric file picked in the search, with its product's links; Success is false when none was got.</summary>
    public class CloudIesFile
    {
        public bool Success { get; set; }
        public ProductSearchAction.ProductAction Action { get; set; }
        public string Filename { get; set; }
        public Guid? TargetProduct { get; set; }
        public Guid? TargetPhotometryId { get; set; }
        public string RevitCatalog { get; set; }
        public string RevitFamilyUrl { get; set; }
        public string DwgUrl { get; set; }
        public string ImageUrl { get; set; }
        public string SeriesUrl { get; set; }
        public string SpecsheetUrl { get; set; }
    }
}
