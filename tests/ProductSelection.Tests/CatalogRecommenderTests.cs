/*
 * Writes a small project, catalog and quantity CSV to a unique temporary file for each test, then
 * deletes it in Dispose. It checks that CatalogRecommender ranks other catalogs by how many
 * projects they share with the given ones.
 */
using Xunit;

namespace ProductSelection.Tests;

public class CatalogRecommenderTests : IDisposable
{
    private readonly string csv = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.csv");

    public CatalogRecommenderTests()
    {
        File.WriteAllLines(csv, new[]
        {
            "Project,Catalog,Quantity",
            "P1,A 4FT,2",
            "P1,B,1",
            "P1,C,1",
            "P2,A,3",
            "P2,B,1",
            "P3,A,1",
            "P3,D,5",
            "P4,C,1",
            "P4,D,1",
        });
    }

    public void Dispose() => File.Delete(csv);

    [Fact]
    public void RanksByProjectsSharedWithTheCatalog()
    {
        var recommender = new CatalogRecommender(csv);

        // The query A 8FT scores against the A and A 4FT rows alike, which are not returned. B
        // shares P1 and P2 and so ranks first, while C and D share one project each.
        List<string> result = recommender.RecommendProducts("A 8FT");

        Assert.Equal("B", result[0]);
        Assert.Equal(new[] { "B", "C", "D" }, result.OrderBy(x => x == "B" ? "" : x));
    }

    [Fact]
    public void SeveralCatalogs_AddTheirScores_AndAreNotSuggestedBack()
    {
        var recommender = new CatalogRecommender(csv);

        List<string> result = recommender.RecommendProducts(new List<string> { "A", "C" });

        // B: 2 with A + 1 with C; D: 1 with A + 1 with C.
        Assert.Equal(new[] { "B", "D" }, result);
    }

    [Fact]
    public void RowsWithASpaceAfterEachComma_AreRead()
    {
        File.WriteAllLines(csv, new[] { "Project, Catalog, Quantity", "P1, A 4FT, 2", "P1, B, 1" });

        // A space after each comma is trimmed, so "A 4FT" still pairs with the query A and B is
        // found.
        Assert.Equal(new[] { "B" }, new CatalogRecommender(csv).RecommendProducts("A"));
    }
}
