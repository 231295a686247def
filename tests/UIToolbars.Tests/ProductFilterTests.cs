using Microsoft.Extensions.Logging.Abstractions;
using Prism.Events;
using ProductSelection;
using UICore;
using UICore.Events;
using UIToolbars.ProductSearch.Filter;
using UIToolbars.ProductSearch.SearchPanel;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>
/// The product filter pane and the result panel, through ProductService and the product-data
/// stand-in: a filter or a text search finds series pages, and a single page opens its results.
/// </summary>
[Collection("ProductData")]
public class ProductFilterTests
{
    private static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++)
            await Task.Delay(50);
    }

    private static (EventAggregator events, List<ProductSearchData> published, ProductFilterViewModel filter) Start()
    {
        var events = new EventAggregator();
        var published = new List<ProductSearchData>();
        events.GetEvent<ProductSearchEvent>().Subscribe(d => { lock (published) published.Add(d); }, keepSubscriberReferenceAlive: true);
        var service = new ProductService();
        var filter = new ProductFilterViewModel(events, null, new UserAppSettings(), NullLogger.Instance, service);
        // The panel opens the page results of a single series it is sent.
        _ = new WebSearchPanelViewModel(events, null, NullLogger.Instance, service);
        return (events, published, filter);
    }

    private static ProductSearchData PageResults(List<ProductSearchData> published, int webPageId)
    {
        lock (published) return published.FirstOrDefault(d => !d.Panel && d.WebPageId == webPageId);
    }

    [Fact]
    public async Task TickedFilter_FindsItsSeries_AndOpensThatPagesResults()
    {
        var (_, published, filter) = Start();
        await Until(() => filter.FilterItems.Count > 0 || !string.IsNullOrEmpty(filter.ErrorStatus));

        // Only the default filters are shown until "More Filters": the stand-in's Mounting is not one.
        Assert.Equal(new[] { "Environment" }, filter.FilterItems.Select(f => f.Name));

        filter.FilterItems.Single().Options.Single(o => o.OptionName == "Outdoor").IsChecked = true;
        await Until(() => PageResults(published, 201) != null);

        Assert.Equal(new[] { "W1-Wallpack" }, filter.PanelData.Select(p => p.WebsiteName));
        var page = PageResults(published, 201);
        Assert.NotNull(page);
        Assert.Equal("ARCL", page.Brand);
        Assert.Equal(new[] { "W1-3000LM-40K", "W1-6000LM-40K" }, page.Items.Select(i => i.Catalog).Order());
    }

    [Fact]
    public async Task CatalogText_IsResolvedToItsSeriesPage_WhoseResultsOpen()
    {
        var (_, published, filter) = Start();
        await Until(() => filter.FilterItems.Count > 0 || !string.IsNullOrEmpty(filter.ErrorStatus));

        filter.SearchText = "D6-2500";
        filter.UpdateSearch.Execute();
        await Until(() => PageResults(published, 102) != null);

        // The catalog hits (type 0) of one series become that series' page (type 2) in the panel.
        ProductSearchData panel;
        lock (published) panel = published.First(d => d.Panel);
        var series = Assert.Single(panel.Items);
        Assert.Equal(ResultType.Application, series.Type);
        Assert.Equal(102, series.WebPageId);

        var page = PageResults(published, 102);
        Assert.NotNull(page);
        Assert.Equal(new[] { "D6-1500LM-30K", "D6-2500LM-40K" }, page.Items.Select(i => i.Catalog).Order());
    }
}
