/*
 * Tests project outputs on a 20 by 10 room that holds two inserts of one product and a calculation
 * grid. The outputs checked are the audits for overlapping luminaires and duplicate labels, a
 * second audit run giving the same findings, the CSV luminaire schedule, and the PDF plan exported
 * after a plan clip. It also checks hotkey defaults and user overrides, and that registered
 * command names match the command list. RoomWithTwoLuminairesAndAGrid builds the shared setup, and
 * each test picks the second luminaire's X to make the pair overlap or lie apart.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Entity.Audit;
using DomainLogic.Audits;
using DomainLogic.Services;

namespace DomainLogic.Tests;

public class ProjectOutputTests
{
    /// <summary>
    /// Both luminaires sit at Y 5 and the first at X 5. A secondX of 5.2 puts the second 0.2 away,
    /// close enough to overlap, while 15 puts it 10 away.
    /// </summary>
    static (Designer d, Guid productId) RoomWithTwoLuminairesAndAGrid(double secondX)
    {
        var d = new Designer();
        d.Run("createroomrectangular", null, (0, 0), (20, 10));
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        // While placeluminaire is active, each PointSelected places one insert, which gives two
        // inserts here. CancelCommand then ends the placement.
        d.Drawing.StartCommand("placeluminaire", new Dictionary<string, object> { ["luminaire"] = product.Id });
        d.Drawing.PointSelected(Designer.At(5, 5));
        d.Drawing.PointSelected(Designer.At(secondX, 5));
        d.Drawing.CancelCommand();
        // The grid from (1, 1) to (19, 9) lies inside the room with a margin of 1 on every side.
        d.Run("rectangularcalcgrid", null, (1, 1), (19, 9));
        return (d, product.Id);
    }

    [Fact]
    public void Overlapping_luminaires_are_found_by_the_audits()
    {
        var (d, _) = RoomWithTwoLuminairesAndAGrid(secondX: 5.2);
        var inserts = d.All<ProductInsert>();
        Assert.Equal(2, inserts.Length);

        var audits = new AuditManager(d.Project);
        var findings = audits.ExecuteAudits();

        var overlap = Assert.Single(findings, f => f.Message.Contains("overlapping"));
        Assert.Equal(AuditSeverity.Warning, overlap.Severity);
        // The finding must name exactly the two inserts. Ordering both ID lists makes the
        // comparison independent of order.
        Assert.Equal(inserts.Select(i => i.Id).Order(), overlap.Entities!.Order());
        // Warnings do not stop a calculation.
        Assert.False(audits.HasErrors);

        // Moved apart, they no longer overlap.
        var (apart, _) = RoomWithTwoLuminairesAndAGrid(secondX: 15);
        Assert.DoesNotContain(new AuditManager(apart.Project).ExecuteAudits(), f => f.Message.Contains("overlapping"));
    }

    [Fact]
    public void The_luminaire_schedule_is_written_as_CSV()
    {
        var (d, _) = RoomWithTwoLuminairesAndAGrid(secondX: 15);

        // Blank lines are dropped, leaving the header and one row. Both inserts share a product
        // and are counted together as a quantity of 2.
        var csv = WarpUtils.LuminaireTableStrings(d.Project).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(2, csv.Length);
        var header = csv[0].Split(',');
        var row = csv[1].Split(',');
        // Columns are looked up by their header name rather than by position.
        Assert.Equal("2", row[Array.IndexOf(header, "Quantity")]);
        Assert.Equal("Acme", row[Array.IndexOf(header, "Manufacturer")]);
    }

    [Fact]
    public async Task The_PDF_command_exports_the_clipped_plan()
    {
        var (d, _) = RoomWithTwoLuminairesAndAGrid(secondX: 15);
        var clip = Assert.Single(d.All<UserRegion>()).BoundingBox();
        // The plan clip is set on the display state from the room region's bounds before pdfcreate
        // starts.
        await d.Drawing.SetDisplayState(new DisplayState { CameraAction = CameraAction.ApplyPlanClip, ClippingBounds = clip });
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.pdf");

        int before = d.Ended.Count;
        d.Drawing.StartCommand("pdfcreate");
        Assert.True(await d.Drawing.FileSelected(path));

        var result = d.WaitEnded(before);
        Assert.True(result.Success, result.Status);
        var bytes = File.ReadAllBytes(path);
        // The first four bytes are checked against the PDF signature before the file is parsed
        // with PdfSharp.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal(1, pdf.PageCount);
    }

    [Fact]
    public void Hotkeys_start_commands_and_user_bindings_replace_defaults()
    {
        var d = new Designer();
        var defaults = d.Drawing.GetDefaultHotKeys();
        // The shipped bindings do not collide.
        Assert.Empty(HotKeySettingsService.GetConflicts(defaults));
        Assert.Equal("move", d.Drawing.GetCommandIdForHotKey("m", false, false, false));

        var saved = new List<HotKey> { new() { CommandName = "move", Key = "F9" } };
        // MergeWithDefaults lays the saved binding over the defaults. Afterwards move answers to
        // F9 but no longer to m, and the lower-case "f9" lookup shows that key matching ignores
        // case.
        d.Drawing.ApplyHotKeys(HotKeySettingsService.MergeWithDefaults(saved, defaults));

        Assert.Equal("move", d.Drawing.GetCommandIdForHotKey("f9", false, false, false));
        Assert.Null(d.Drawing.GetCommandIdForHotKey("m", false, false, false));
    }

    [Fact]
    public void Every_command_is_registered_under_its_own_name()
    {
        var d = new Designer();
        var keys = new DesignerCommandProvider(debug: true).RegisterCommands().Keys;

        // Settings are remembered and hotkeys resolved by the command's own name, which must be
        // the name it is started by.
        Assert.Equal(keys.Order(), d.Drawing.GetCommandInfos().Select(i => i.Name).Order());
        // Every default hotkey must name a command that is actually registered.
        Assert.All(d.Drawing.GetDefaultHotKeys(), h => Assert.Contains(h.CommandName, keys));
    }

    [Fact]
    public void Running_the_audits_again_reports_each_finding_once()
    {
        var (d, productId) = RoomWithTwoLuminairesAndAGrid(secondX: 5.2);
        // A second type under the first one's label, placed apart from the others.
        var second = d.Project.GetEntity<DomainData.Entity.Products.BaseProductDefinition>(d.Drawing.AddProduct(new ProductFiles(d.WriteIes())).Id)!;
        second.Label = d.Project.GetEntity<DomainData.Entity.Products.BaseProductDefinition>(productId)!.Label;
        var relabel = new DomainData.Project.EntityChange();
        relabel.TrackChanged(second);
        d.Project.CommitChange(relabel);
        d.Drawing.StartCommand("placeluminaire", new Dictionary<string, object> { ["luminaire"] = second.Id });
        d.Drawing.PointSelected(Designer.At(15, 5));
        d.Drawing.CancelCommand();
        var audits = new AuditManager(d.Project);
        // Findings are reduced to category and message and sorted. A second run on the same
        // AuditManager must give an identical list, so no finding accumulates or repeats.
        var first = audits.ExecuteAudits().Select(f => f.Category + ": " + f.Message).Order().ToArray();
        Assert.Contains(first, m => m.Contains("overlapping"));
        Assert.Contains(first, m => m.Contains("Duplicate luminaire label"));

        Assert.Equal(first, audits.ExecuteAudits().Select(f => f.Category + ": " + f.Message).Order().ToArray());
    }
}
