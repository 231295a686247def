/*
 * Checks ProductScheduleViewModel.BuildRows and ApplyEdit on a small in-memory project. Product B
 * has a sub-product and three placed inserts; product A has none. Rows are sorted by label, and
 * each row counts the inserts that reference its definition id. Fields edited on a row are written
 * back to the stored product definition.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;
using Infrastructure.Persistance;
using UIToolbars.ProductSchedule;
using Xunit;

namespace UIToolbars.Tests;

/// <summary>The luminaire schedule's rows: one per product definition, counted from its placed inserts.</summary>
public class ProductScheduleTests
{
    /// <summary>
    /// B is added before A on purpose, so the row order in the test comes from sorting by label and
    /// not from insertion order.
    /// </summary>
    private static (IProjectData data, BaseProductDefinition b, BaseProductDefinition a) Project()
    {
        var data = new InMemory();
        var b = new BaseProductDefinition { Label = "B", Catalog = "CAT-B", LightLossFactor = 0.8f };
        b.Properties.Add(new SubProduct(b.Id) { Name = "Pole", Catalog = "P-1" });
        var a = new BaseProductDefinition { Label = "A", Catalog = "CAT-A" };
        var change = new EntityChange();
        change.TrackAdded(b);
        change.TrackAdded(a);
        // The three inserts point at B's id and none point at A, which gives the expected
        // quantities of 3 and 0.
        for (int i = 0; i < 3; i++) change.TrackAdded(new ProductInsert(Guid.Empty) { ProductDefinitionId = b.Id });
        data.CommitChange(change);
        return (data, b, a);
    }

    [Fact]
    public void Rows_CountPlacedInserts_OrderedByLabel_UnplacedProductsShowZero()
    {
        var (data, _, _) = Project();

        var rows = ProductScheduleViewModel.BuildRows(data);

        // A sorts first, so index 0 is the unplaced A (quantity 0) and index 1 is B (quantity 3).
        Assert.Equal(new[] { "A", "B" }, rows.Select(r => r.Label));
        Assert.Equal(0, rows[0].Quantity);
        Assert.Equal(3, rows[1].Quantity);
        Assert.Equal(0.8f, rows[1].LightLossFactor);
        Assert.True(rows[1].HasChildren);
        Assert.Equal("Pole", Assert.Single(rows[1].SubProducts).Name);
    }

    [Fact]
    public void EditedRow_IsWrittenBackToTheProductDefinition()
    {
        var (data, b, _) = Project();
        var vm = new ProductScheduleViewModel(null, data, null, new UICore.UserAppSettings());
        // The view model is created before the rows are built; the edit reaches the stored
        // definition only through ApplyEdit.
        var row = ProductScheduleViewModel.BuildRows(data).Single(r => r.Id == b.Id);

        row.Label = "B2";
        row.LightLossFactor = 0.7f;
        vm.ApplyEdit(row);

        var stored = data.GetEntity<BaseProductDefinition>(b.Id);
        Assert.Equal("B2", stored.Label);
        Assert.Equal(0.7f, stored.LightLossFactor);
    }
}
