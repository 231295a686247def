using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using ProductSelection;
using UIToolbars.ProductSearch.Brands;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>
/// One stand-in for every product search test: the endpoint setting is process-wide, so the
/// classes using it share the server and do not run at the same time.
/// </summary>
[CollectionDefinition("ProductData")]
public class ProductDataCollection : ICollectionFixture<ProductSelection.Tests.StandInServerFixture> { }

/// <summary>The product search's brand list, loaded from the product-data service.</summary>
[Collection("ProductData")]
public class ProductSearchTests
{
    [Fact]
    public async Task BrandPanel_ListsTheServiceBrands_AndPublishesThePickedBrand()
    {
        var events = new EventAggregator();
        var vm = new JustBrandsViewModel(events, null, NullLogger.Instance, new ProductService());
        for (int i = 0; i < 100 && (vm.BrandData == null || vm.BrandData.Count == 0) && string.IsNullOrEmpty(vm.ErrorStatus); i++)
            await Task.Delay(50);

        Assert.True(string.IsNullOrEmpty(vm.ErrorStatus), vm.ErrorStatus);
        Assert.Contains(vm.BrandData, b => b.Acronym == "NOVA" && b.Name == "Nova Lighting");

        Brand picked = null;
        events.GetEvent<UICore.Events.BrandSelectEvent>().Subscribe(b => picked = b, keepSubscriberReferenceAlive: true);
        vm.BrandSelected(vm.BrandData.First(b => b.Acronym == "ARCL"));
        Assert.Equal("ARCL", picked?.Acronym);
    }
}
