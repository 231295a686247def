/*
 * Calls ProductService against the server started by the class fixture, which points the service
 * at it through the PRODUCTDATA_ENDPOINT environment variable. The tests cover catalog search,
 * fuzzy search followed by an IES download, failures for an unknown product and an unreachable
 * host, and brand filtering.
 */
using Xunit;

namespace ProductSelection.Tests;

public class ProductServiceTests : IClassFixture<StandInServerFixture>
{
    /// <summary>
    /// xUnit builds the class fixture before the test class, so this service is created after the
    /// endpoint variable is set.
    /// </summary>
    private readonly ProductService service = new();

    [Fact]
    public async Task CatalogSearch_ReturnsTheMatchingProducts()
    {
        Result<List<SearchResult>> result = await service.GetCatalogSearchResults("L4 4000LM");

        Assert.True(result.IsSuccess, result.Exception?.ToString());
        Assert.Equal(new[] { "L4-4FT-4000LM-35K", "L4-4FT-4000LM-40K" }, result.Data.Select(r => r.Catalog));
        Assert.All(result.Data, r => Assert.Equal("L4-Linear", r.WebPageName));
    }

    [Fact]
    public async Task IesDownload_LandsAsAFile()
    {
        Result<List<SearchResult>> found = await service.GetFuzzyCatalogSearchResults("D6-2500", 5);
        SearchResult product = found.Data.First();

        Result<byte[]> ies = await service.GetIesFile(product.Id);
        string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.ies");
        File.WriteAllBytes(path, ies.Data);
        try
        {
            string text = File.ReadAllText(path);
            Assert.StartsWith("IESNA:LM-63", text);
            Assert.Contains("[LUMCAT] D6-2500LM-40K", text);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task IesDownload_OfAnUnknownProduct_IsAFailure()
    {
        Result<byte[]> ies = await service.GetIesFile(999999);

        Assert.False(ies.IsSuccess);
        // An unknown ID yields a failed Result carrying this exception message rather than a
        // thrown exception.
        Assert.Equal("No file data returned", ies.Exception.Message);
    }

    [Fact]
    public async Task IesDownload_FromAnUnreachableHost_IsAFailure()
    {
        string endpoint = Environment.GetEnvironmentVariable("PRODUCTDATA_ENDPOINT");
        // Port 1 on the loopback address gives an endpoint that cannot be reached. The endpoint is
        // captured when ProductService is constructed, so the variable is restored right away and
        // other tests keep using the fixture's server.
        Environment.SetEnvironmentVariable("PRODUCTDATA_ENDPOINT", "http://127.0.0.1:1/ProductData.asmx");
        ProductService unreachable;
        try { unreachable = new ProductService(); }
        finally { Environment.SetEnvironmentVariable("PRODUCTDATA_ENDPOINT", endpoint); }

        Assert.False((await unreachable.GetIesFile(1)).IsSuccess);
        Assert.False((await unreachable.GetProductData(1)).IsSuccess);
    }

    [Fact]
    public async Task Brands_KeepOnlyThoseAvailableInVisual()
    {
        Result<List<Brand>> brands = await service.GetBrands();

        Assert.True(brands.IsSuccess, brands.Exception?.ToString());
        Assert.Equal(new[] { "NOVA", "ARCL" }, brands.Data.Select(b => b.Acronym));
    }
}
