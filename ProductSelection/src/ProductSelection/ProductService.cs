/*
 * Wraps a generated SOAP client for a product catalogue service and turns each remote call into a
 * Result, catching any exception inside the method instead of letting it escape. The constructors
 * choose the endpoint: an environment variable wins, otherwise a production or dev address is
 * used. For a plain http address they also swap in a custom SOAP 1.2 binding. Search methods map
 * photometry or search items into SearchResult, skip items with no catalog and keep the first item
 * per catalog. GetBrandFolders builds a group tree and then calls GetProductImages once to attach
 * thumbnails to its series.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ProductSelection.Models;

namespace ProductSelection
{
    /// <summary>
    /// Wraps the generated SOAP client. Each public call returns a Result, not an exception.
    /// </summary>
    public class ProductService
    {
        /// <summary>
        /// Sent as the last argument of every service call here except the fuzzy catalog search,
        /// which takes no key.
        /// </summary>
        private const string appKey = "{YOUR-APP-KEY}";
        /// <summary>
        /// Name of the environment variable read on each GetEndpoint call; a non-blank value
        /// overrides both built-in addresses.
        /// </summary>
        private const string EndpointSetting = "PRODUCTDATA_ENDPOINT";
        private readonly ProductData.ProductDataSoapClient client;
        /// <summary>
        /// Only read by GetEndpoint; it stays false for the parameterless constructor, so that one
        /// targets the production address unless the environment variable is set.
        /// </summary>
        private readonly bool useDevEndpoint;

        /// <summary>
        /// Instantiate the default Product Selection client
        /// </summary>
        public ProductService()
        {
            // Starts from the generated SOAP 1.2 configuration; the next two steps replace its
            // address and, for http, its binding. UsePlainHttpForHttpAddress must run after the
            // address is set because it inspects the address scheme.
            this.client = new ProductData.ProductDataSoapClient(ProductData.ProductDataSoapClient.EndpointConfiguration.ProductDataSoap12);
            this.client.Endpoint.Address = new System.ServiceModel.EndpointAddress(GetEndpoint());
            UsePlainHttpForHttpAddress();
        }

        /// <summary>
        /// Instantiate the Product Selection client.
        /// </summary>
        /// <param name="devEndpoint"> if true use the dev endpoint</param>
        public ProductService(bool devEndpoint)
        {
            // Must be assigned before GetEndpoint runs two lines below, since GetEndpoint reads it
            // to choose between the production and dev addresses.
            this.useDevEndpoint = devEndpoint;
            this.client = new ProductData.ProductDataSoapClient(ProductData.ProductDataSoapClient.EndpointConfiguration.ProductDataSoap12);
            this.client.Endpoint.Address = new System.ServiceModel.EndpointAddress(GetEndpoint());
            UsePlainHttpForHttpAddress();
        }

        /// <summary>
        /// Get the service endpoint url.
        /// </summary>
        private string GetEndpoint()
        {
            // The setting PRODUCTDATA_ENDPOINT points the client at another server, such as the
            // stand-in on this machine (stubs/ProductDataServer).
            string setting = Environment.GetEnvironmentVariable(EndpointSetting);
            // Whitespace-only values are ignored, so an empty or blank variable falls through to
            // the built-in addresses.
            if (!string.IsNullOrWhiteSpace(setting))
                return setting;

            if (!useDevEndpoint)
                return "https://www.productdata.example/services/ProductData.asmx";
            else return "https://www.dev.productdata.example/services/ProductData.asmx";
        }

        /// <summary>
        /// The SOAP 1.2 binding carries an https transport; a plain http address (the stand-in
        /// server) gets the same encoding over http.
        /// </summary>
        private void UsePlainHttpForHttpAddress()
        {
            // Https addresses return here and keep the generated binding unchanged; only a plain
            // http scheme reaches the rebuild below.
            if (this.client.Endpoint.Address.Uri.Scheme != Uri.UriSchemeHttp)
                return;
            var encoding = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
            // Pairs SOAP 1.2 envelopes with no WS-Addressing headers.
            encoding.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
            var http = new System.ServiceModel.Channels.HttpTransportBindingElement();
            // Both limits are raised to int.MaxValue, far above the 64 KB WCF default, so large
            // responses such as file blobs and thumbnail arrays are not rejected on size.
            http.MaxBufferSize = int.MaxValue;
            http.MaxReceivedMessageSize = int.MaxValue;
            // Set in the constructor, so every later call made through this client uses it.
            this.client.Endpoint.Binding = new System.ServiceModel.Channels.CustomBinding(encoding, http);
        }

        /// <summary>
        /// Get search results from a fuzzy catalog search.
        /// </summary>
        /// <param name="catalog"> The catalog to search for</param>
        /// <param name="maxResults"> The maximum number of results to return</param>
        public async Task<Result<List<SearchResult>>> GetFuzzyCatalogSearchResults(string catalog, int maxResults)
        {
            // Collects converted items in server order before de-duplication.
            List<SearchResult> ret = new List<SearchResult>();

            try
            {
                // maxResults is passed to the server; after empty catalogs are dropped and
                // duplicates removed, the list may hold fewer items than that.
                ProductData.searchItem[] res = await client.GetCatalogsAsync(catalog, ProductData.SearchTypes.luminaire, maxResults);
                // A null array yields an empty successful list rather than a failure.
                if (res != null)
                {
                    foreach (ProductData.searchItem item in res)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Catalog))
                        {
                            ret.Add(ConvertToSearchResult(item));
                        }
                    }
                }

                // DistinctBy keeps the first item for each catalog string, using default
                // case-sensitive string equality; e.g. catalogs A, B, A return A then B.
                return Result<List<SearchResult>>.Success(ret.DistinctBy(x => x.Catalog).ToList());
            }
            catch (Exception ex)
            {
                // Any exception, transport faults included, becomes a failure that carries the
                // original exception.
                return Result<List<SearchResult>>.Failure("Search Error", ex);
            }
        }

        /// <summary>
        /// Lists photometry items for a catalog, optionally with option values, through the
        /// photometry list call; items are filtered and de-duplicated by catalog as in the fuzzy
        /// search.
        /// </summary>
        public async Task<Result<List<SearchResult>>> GetCatalogSearchResults(string catalog, Option[] orderOption = null, int maxResult = 1000)
        {
            List<SearchResult> ret = new List<SearchResult>();
            // Defaults to an empty array, so the service receives no options when orderOption is
            // null.
            ProductData.OptionValue[] orderBy = Array.Empty<ProductData.OptionValue>();

            try
            {
                if (orderOption != null)
                {
                    // Only each option's Value is copied into the request; other Option fields are
                    // not sent.
                    orderBy = orderOption.Select(x => new ProductData.OptionValue() { Value = x.Value }).ToArray();
                }

                // Passes 0 in the webpage-id position and the catalog as the catalog argument, the
                // reverse of GetWebPageResults.
                ProductData.PhotometryListItem[] res = await client.GetPhotometryListAsync(string.Empty, string.Empty, 0, orderBy, catalog, maxResult, ProductData.SortOrderTypes.descriptionASC, appKey);
                if (res != null)
                {
                    foreach (ProductData.PhotometryListItem item in res)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Catalog))
                        {
                            ret.Add(ConvertToSearchResult(item));
                        }
                    }
                }

                return Result<List<SearchResult>>.Success(ret.DistinctBy(x => x.Catalog).ToList());
            }
            catch (Exception ex)
            {
                return Result<List<SearchResult>>.Failure("Search Error", ex);
            }
        }

        /// <summary>
        /// Same request shape as GetCatalogSearchResults, but with the webpage id set and an empty
        /// catalog.
        /// </summary>
        public async Task<Result<List<SearchResult>>> GetWebPageResults(int webPageId, Option[] orderOption = null, int maxResult = 1000)
        {
            List<SearchResult> ret = new List<SearchResult>();
            ProductData.OptionValue[] orderBy = Array.Empty<ProductData.OptionValue>();

            try
            {
                if (orderOption != null)
                {
                    orderBy = orderOption.Select(x => new ProductData.OptionValue() { Value = x.Value }).ToArray();
                }

                ProductData.PhotometryListItem[] res = await client.GetPhotometryListAsync(string.Empty, string.Empty, webPageId, orderBy, "", maxResult, ProductData.SortOrderTypes.descriptionASC, appKey);
                if (res != null)
                {
                    foreach (ProductData.PhotometryListItem item in res)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Catalog))
                        {
                            ret.Add(ConvertToSearchResult(item));
                        }
                    }
                }

                return Result<List<SearchResult>>.Success(ret.DistinctBy(x => x.Catalog).ToList());
            }
            catch (Exception ex)
            {
                return Result<List<SearchResult>>.Failure("Search Error", ex);
            }
        }

        /// <summary>
        /// Passes series in the webpage-id position of the photometry list call, with no options,
        /// no catalog and 0 as the result limit.
        /// </summary>
        public async Task<Result<List<SearchResult>>> GetSeriesResults(int series)
        {
            List<SearchResult> ret = new List<SearchResult>();

            try
            {
                ProductData.PhotometryListItem[] res = await client.GetPhotometryListAsync(string.Empty, string.Empty, series, Array.Empty<ProductData.OptionValue>(), string.Empty, 0, ProductData.SortOrderTypes.descriptionASC, appKey);
                if (res != null)
                {
                    foreach (ProductData.PhotometryListItem item in res)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Catalog))
                        {
                            ret.Add(ConvertToSearchResult(item));
                        }
                    }
                }

                return Result<List<SearchResult>>.Success(ret.DistinctBy(x => x.Catalog).ToList());
            }
            catch (Exception ex)
            {
                return Result<List<SearchResult>>.Failure("Search Error", ex);
            }
        }

        /// <summary>
        /// Fetches one photometry item and returns only its file bytes.
        /// </summary>
        public async Task<Result<byte[]>> GetIesFile(int photomId)
        {
            try
            {
                ProductData.PhotometryFile res = await client.GetPhotometryItemAsync(photomId, string.Empty, appKey);
                // A null response or null blob is reported as a failure with a newly created
                // exception; an empty byte array still counts as success.
                if (res != null && res.FileBlob != null)
                {
                    return Result<byte[]>.Success(res.FileBlob);
                }

                return Result<byte[]>.Failure("Error getting IES file data", new Exception("No file data returned"));
            }
            catch (Exception ex)
            {
                return Result<byte[]>.Failure("Error getting IES file data", ex);
            }
        }

        /// <summary>
        /// Uses the same photometry item call as GetIesFile, but also copies the image, the website
        /// and three URL-valued attributes.
        /// </summary>
        public async Task<Result<ProductResult>> GetProductData(int photomId)
        {
            try
            {
                ProductData.PhotometryFile res = await client.GetPhotometryItemAsync(photomId, string.Empty, appKey);
                if (res != null && res.FileBlob != null)
                {
                    ProductResult ret = new ProductResult();
                    ret.IesFile = res.FileBlob;
                    // Image stays at its default when the URL is null or empty.
                    if (!string.IsNullOrEmpty(res.ImageURL))
                    {
                        ret.Image = res.ImageURL;
                    }

                    // Attributes is read with no null check, so a response that has a blob but no
                    // attribute array throws. The catch below reports that as a failure.
                    var revit = res.Attributes.FirstOrDefault(x => x.Name == "BIMModelURL");
                    // Attribute names are matched with exact, case-sensitive equality here, unlike
                    // GetAttr; RevitCatalog is only set when the BIM model attribute exists.
                    if (revit != null)
                    {
                        ret.RevitFamily = revit.Value;
                        ret.RevitCatalog = res.Catalog;
                    }

                    var drawing = res.Attributes.FirstOrDefault(x => x.Name == "3DModelURL");
                    if (drawing != null)
                    {
                        ret.Drawing = drawing.Value;
                    }

                    var ss = res.Attributes.FirstOrDefault(x => x.Name == "SpecSheetURL");
                    if (ss != null)
                    {
                        ret.SpecSheet = ss.Value;
                    }

                    // Copied as is, null included.
                    ret.Website = res.WebsiteURL;

                    return Result<ProductResult>.Success(ret);
                }

                return Result<ProductResult>.Failure("Error getting IES file data", new Exception("No file data returned"));
            }
            catch (Exception ex)
            {
                return Result<ProductResult>.Failure("Error getting IES file data", ex);
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8, so invalid sequences become replacement characters; a null
        /// blob throws ArgumentNullException, which this static method does not catch.
        /// </summary>
        public static string GetIesFileContentFromBlob(byte[] blob)
        {
            return System.Text.Encoding.UTF8.GetString(blob);
        }

        public async Task<Result<List<Brand>>> GetBrands()
        {
            try
            {
                ProductData.BrandItem[] res = await this.client.GetBrandsAsync(ProductData.ProductTypes.luminaire, appKey);
                List<Brand> ret = new List<Brand>();

                // A null array throws here and is returned as a failure through the catch.
                foreach (var val in res)
                {
                    // Keeps only brands flagged isAvailableInVisual whose ProductType is the
                    // enum's zero value.
                    if (val.isAvailableInVisual && val.ProductType == 0)
                        ret.Add(ConvertBrand(val));
                }

                return Result<List<Brand>>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<List<Brand>>.Failure("Error getting brands", ex);
            }
        }

        /// <summary>
        /// Makes the same call and applies the same filter and mapping as GetBrands.
        /// </summary>
        public async Task<Result<List<Brand>>> GetBrandImages()
        {
            try
            {
                ProductData.BrandItem[] res = await this.client.GetBrandsAsync(ProductData.ProductTypes.luminaire, appKey);
                List<Brand> ret = new List<Brand>();

                foreach (var val in res)
                {
                    if (val.isAvailableInVisual && val.ProductType == 0)
                        ret.Add(ConvertBrand(val));
                }

                return Result<List<Brand>>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<List<Brand>>.Failure("Error getting brands", ex);
            }
        }

        /// <summary>
        /// Builds a group, product type and series tree for one brand, then fills each series'
        /// ImageData from a single thumbnail request.
        /// </summary>
        public async Task<Result<List<Grouping>>> GetBrandFolders(string brandAcronym)
        {
            try
            {
                ProductData.BrandWithWebpages res = await client.GetBrandWithWebpagesAsync(brandAcronym, "", "", appKey);
                List<Grouping> result = new List<Grouping>();

                // A null ProductGroups array throws and is returned as a failure.
                foreach (var grp in res.ProductGroups)
                {
                    result.Add(ConvertBrand(grp));
                }

                // Gathers WebsiteId from every series in every subgroup; duplicates are kept here
                // and removed later in GetProductImages.
                List<int> seriesIds = new List<int>();
                foreach (var item in result)
                {
                    if (item.SubGrouping != null)
                    {
                        foreach (Grouping sub in item.SubGrouping)
                        {
                            if (sub.Series != null)
                            {
                                foreach (var series in sub.Series)
                                {
                                    seriesIds.Add(series.WebsiteId);
                                }
                            }
                        }
                    }
                }

                // Skips the image request when no series exist, because GetProductImages returns a
                // failure for an empty id array.
                if (seriesIds.Any())
                {
                    // Thumbnails are requested at 100 pixels.
                    var imageResult = await GetProductImages(brandAcronym, seriesIds.ToArray(), 100);
                    // A failed image request is ignored: the tree is still returned as a success,
                    // with ImageData unset on its series.
                    if (imageResult.IsSuccess && imageResult.Data != null)
                    {
                        foreach (var item in result)
                        {
                            if (item.SubGrouping != null)
                            {
                                foreach (Grouping sub in item.SubGrouping)
                                {
                                    if (sub.Series != null)
                                    {
                                        foreach (var series in sub.Series)
                                        {
                                            // A series whose id has no thumbnail entry keeps
                                            // ImageData unset.
                                            if (imageResult.Data.ContainsKey(series.WebsiteId))
                                            {
                                                series.ImageData = imageResult.Data[series.WebsiteId];
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // If there is only one top-level group, skip it and return its subgroups.
                // Typically this extra group is named the same as the brand.
                if (result != null && result.Count == 1 && result[0].SubGrouping != null && result[0].SubGrouping.Length > 0)
                {
                    // Example: a single group with subgroups X and Y returns [X, Y]; a single
                    // group with no subgroups is returned unchanged by the line below.
                    return Result<List<Grouping>>.Success(result[0].SubGrouping.ToList());
                }

                return Result<List<Grouping>>.Success(result);
            }
            catch (Exception ex)
            {
                return Result<List<Grouping>>.Failure("Error getting brand folders", ex);
            }
        }

        /// <summary>
        ///     Get thumbnails by webpages ids.
        /// </summary>
        public async Task<Result<Dictionary<int, byte[]>>> GetProductImages(string brandAcronym, int[] seriesIds, int pixelSize)
        {
            // An empty id array returns a failure without calling the service.
            if (seriesIds.Length == 0)
            {
                return Result<Dictionary<int, byte[]>>.Failure("Error getting product images", new ArgumentException("Series ids empty"));
            }

            // Remove duplicate series.
            seriesIds = seriesIds.Distinct().ToArray();

            try
            {
                // Only series ids are sent; the two string-array filters are empty.
                ProductData.ThumbnailItem[] res = await client.GetProductImagesAsync(brandAcronym, Array.Empty<string>(), seriesIds, Array.Empty<string>(), pixelSize, appKey);
                // Keyed by WebpageID; two thumbnails with the same id make ToDictionary throw, and
                // the catch returns that as a failure.
                Dictionary<int, byte[]> thumbnails = res.ToDictionary(x => x.WebpageID, x => x.ImageBlob);
                return Result<Dictionary<int, byte[]>>.Success(thumbnails);
            }
            catch (Exception ex)
            {
                return Result<Dictionary<int, byte[]>>.Failure("Error getting product images", ex);
            }
        }

        /// <summary>
        ///     Get option values for a series filter.
        /// </summary>
        public async Task<Result<OptionGroup[]>> GetOptionValues(string brandAcronym, string series)
        {
            // Uses the series name as the webpage name as well, with webpage id 0.
            return await GetOptionValues(brandAcronym, series, series);
        }

        /// <summary>
        ///     Get option values for a series filter.
        /// </summary>
        public async Task<Result<OptionGroup[]>> GetOptionValues(string brandAcronym, string series, string webPageName, int webPageID = 0)
        {
            try
            {
                ProductData.OptionValueGroup[] res = await client.GetOptionValuesAsync(brandAcronym, series, webPageName, webPageID, appKey);
                // Each group's values keep only their Value text; a null Values array throws and
                // becomes a failure.
                var ret = res.Select(x => new OptionGroup()
                {
                    Name = x.GroupName,
                    ShortName = x.GroupShortName,
                    Values = x.Values.Select(v =>
                        new Option()
                        {
                            Value = v.Value
                        }).ToArray()
                }).ToArray();
                return Result<OptionGroup[]>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<OptionGroup[]>.Failure("Error getting option groups", ex);
            }
        }

        public async Task<Result<WebPageFilter[]>> GetWebpageFilters(string brandAcronym, string series)
        {
            try
            {
                ProductData.FilterItem[] res = await client.GetWebPageFiltersAsync(brandAcronym, ProductData.ProductTypes.luminaire, appKey);
                // Value names come from Value and counts from WhereUserCount.
                var ret = res.Select(x => new WebPageFilter()
                {
                    Name = x.Name,
                    Key = x.KeyName,
                    SortOrder = x.SortOrder,
                    Values = x.Values.Select(v => new WebFilterValue
                    {
                        Name = v.Value,
                        Count = v.WhereUserCount
                    }).ToArray()
                }).ToArray();

                return Result<WebPageFilter[]>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<WebPageFilter[]>.Failure("Error getting webpage filters", ex);
            }
        }

        public async Task<Result<Series[]>> GetWebPages(string searchTerm)
        {
            try
            {
                ProductData.WebPageItem[] res = await this.client.GetWebPagesAsync("", "", "", "", searchTerm, appKey);
                // OrderByDescending is stable, so pages with equal ProductCount keep the server's
                // order; e.g. counts 3, 9, 3 become 9, 3, 3. A null SeriesName falls back to
                // searchTerm, and both Id and WebsiteId hold the webpage id.
                var ret = res.OrderByDescending(y => y.ProductCount).Select(x =>
                new Series()
                {
                    Id = x.WebpageID,
                    Name = x.SeriesName ?? searchTerm,
                    BrandAcronym = x.BrandAcronym,
                    BrandName = x.BrandName,
                    Website = x.WebsiteURL,
                    WebsiteName = x.WebpageName,
                    WebsiteId = x.WebpageID,
                    ImageUrl = x.ThumbnailURL,
                    ProductCount = x.ProductCount
                }).ToArray();
                return Result<Series[]>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<Series[]>.Failure("Error getting webpages", ex);
            }
        }

        public async Task<Result<Series[]>> SearchWithFilters(string search, WebPageFilter[] filters, string brandAcronym = "")
        {
            try
            {
                // Each filter becomes a key plus its value names; WebFilterValue.Count is not
                // sent. A null filters array throws and becomes a failure.
                ProductData.FilterByItem[] filtersBy = filters.Select(x =>
                    new ProductData.FilterByItem
                    {
                        KeyName = x.Key,
                        Values = x.Values.Select(f => f.Name).ToArray()
                    }).ToArray();
                ProductData.WebPageItem[] res = await this.client.GetWebPagesWithFiltersAsync(brandAcronym, ProductData.ProductTypes.luminaire, "", search, filtersBy, appKey);


                // Results keep server order; here Id holds SeriesID, while GetWebPages puts the
                // webpage id in Id.
                var ret = res.Select(x => new Series
                {
                    Name = x.SeriesName,
                    Id = x.SeriesID,
                    ImageUrl = x.ThumbnailURL,
                    Website = x.WebsiteURL,
                    WebsiteId = x.WebpageID,
                    BrandName = x.BrandName,
                    BrandAcronym = x.BrandAcronym,
                    WebsiteName = x.WebpageName
                }).ToArray();
                return Result<Series[]>.Success(ret);
            }
            catch (Exception ex)
            {
                return Result<Series[]>.Failure("Error getting filtered webpages", ex);
            }
        }

        public async Task<Result<SeriesDetails>> GetWebPageDetailsByIdAsync(string brandAcronym, int webPageId)
        {
            try
            {
                var item = await client.GetWebPageItemAsync(brandAcronym, "", webPageId, appKey);
                // A null item is reported as a failure whose message names the requested id.
                if (item == null)
                    return Result<SeriesDetails>.Failure(
                        "Series not found",
                        new InvalidOperationException($"GetWebPageItemAsync returned null for id={webPageId}"));

                // Every string field falls back to an empty string; SeriesName prefers the webpage
                // name, then the series name.
                var details = new SeriesDetails
                {
                    SeriesID = item.SeriesID,
                    SeriesName = item.WebpageName ?? item.SeriesName ?? string.Empty,
                    BrandName = item.BrandName ?? string.Empty,
                    ProductType = item.ProductType.ToString(),
                    Description = item.Description ?? string.Empty,
                    Website = item.WebsiteURL ?? string.Empty,
                    ImageURL = item.ImageURL ?? string.Empty,
                    ThumbnailURL = item.ThumbnailURL ?? string.Empty,
                    ProductCount = item.ProductCount,
                    ShortDescription = GetAttr(item.Attributes, "Product Short Description"),
                    Features = GetAttr(item.Attributes, "Features"),
                    IntendedUse = GetAttr(item.Attributes, "Intended Use"),
                    Listings = GetAttr(item.Attributes, "Listings"),
                    Attributes = item.Attributes?
                        .Select(a => new VisualAttributeItem(a.Name ?? string.Empty, a.Value ?? string.Empty))
                        .ToArray() ?? Array.Empty<VisualAttributeItem>()
                };

                return Result<SeriesDetails>.Success(details);
            }
            catch (Exception ex)
            {
                return Result<SeriesDetails>.Failure("Error getting series details by id", ex);
            }
        }

        /// <summary>
        /// Returns the value of the first attribute whose name matches ignoring case, or an empty
        /// string when the array is null, no name matches or the match has a null value.
        /// </summary>
        private static string GetAttr(ProductData.AssetAttributeItem[] attrs, string name) =>
            attrs?.FirstOrDefault(a =>
                string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;

        /// <summary>
        /// Fields the photometry item doesn't supply, such as Series, Manufacturer and Type, are
        /// left at their defaults.
        /// </summary>
        private static SearchResult ConvertToSearchResult(ProductData.PhotometryListItem res)
        {
            return new SearchResult()
            {
                Catalog = res.Catalog,
                Id = res.PhotometryID,
                Description = res.Description,
                Distribution = res.Distribution,
                Website = res.WebSiteURL,
                IesFileUrl = res.IESURL,
                BrandAcronym = res.BrandAcronym ?? string.Empty,
                WebPageId = res.WebpageID,
                WebPageName = res.Webpage ?? string.Empty
            };
        }

        /// <summary>
        /// Used by the fuzzy search; Description, Website and the other photometry fields stay
        /// unset.
        /// </summary>
        private static SearchResult ConvertToSearchResult(ProductData.searchItem res)
        {
            return new SearchResult()
            {
                Catalog = res.Catalog,
                Id = res.ID,
                Series = res.Series,
                Manufacturer = res.Brand,
                Type = ConvertToResultType(res.ResultType)
            };
        }

        /// <summary>
        /// control and suggestedSeries map to their counterparts; every other value maps to
        /// Luminaire.
        /// </summary>
        private static ResultType ConvertToResultType(ProductData.ResultTypes kind)
        {
            if (kind == ProductData.ResultTypes.control)
            {
                return ResultType.Control;
            }

            if (kind == ProductData.ResultTypes.suggestedSeries)
            {
                return ResultType.SeriesSuggestion;
            }

            return ResultType.Luminaire;
        }

        /// <summary>
        /// Copies five display fields; availability and product type are checked by the callers.
        /// </summary>
        private static Brand ConvertBrand(ProductData.BrandItem res)
        {
            return new Brand()
            {
                Acronym = res.Acronym,
                Description = res.Description,
                LogoUrl = res.LogoURL,
                Name = res.BrandName,
                Website = res.WebSite
            };
        }

        /// <summary>
        /// Builds a Grouping: each product type becomes a subgroup whose series are de-duplicated
        /// by Name, keeping the first, e.g. S1, S2, S1 become S1, S2. ImageData is not set here;
        /// GetBrandFolders adds it afterwards. Null ProductTypes or WebpageList arrays throw.
        /// </summary>
        private static Grouping ConvertBrand(ProductData.ProductGroup res)
        {
            var ret = new Grouping()
            {
                Name = res.GroupName,
                SubGrouping = res.ProductTypes.Select(s => new Grouping()
                {
                    Name = s.TypeName,
                    Series = s.WebpageList.Select(x =>
                    new Series()
                    {
                        Name = x.SeriesName,
                        Id = x.SeriesID,
                        ImageUrl = x.ImageURL,
                        Website = x.WebsiteURL,
                        WebsiteId = x.WebpageID,
                        BrandName = x.BrandName,
                        BrandAcronym = x.BrandAcronym,
                        WebsiteName = x.WebpageName
                    }).DistinctBy(x => x.Name).ToArray()
                }).ToArray()
            };

            return ret;
        }
    }
}
