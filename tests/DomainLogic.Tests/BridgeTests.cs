/*
 * Drives a Designer end to end, with a test pipe standing in for the bridge, then reads what
 * reaches that pipe. The tests cover the document the calculate command sends, the geometry a
 * legacy .vsl file yields, and the effect of an engine failure audit on readiness. Commands that
 * finish off the calling thread are awaited through WaitEnded.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainLogic.Parsers.Vsl.Mcdf;
using DomainLogic.Services;
using Turbolift;
using Turbolift.WarpClasses;

namespace DomainLogic.Tests;

public class BridgeTests
{
    [Fact]
    public void Calculate_hands_the_designer_document_to_the_bridge()
    {
        var d = new Designer();
        // Disposer closes the server end of the pipe when the test ends, even if an assertion
        // fails.
        using var bridgeEnd = new Disposer(d.ConnectBridge());
        // Opposite-corner picks give a 20 x 10 room; the luminaire goes at its centre and the grid
        // is inset 1 on every side.
        d.Run("createroomrectangular", null, (0, 0), (20, 10));
        var product = d.Drawing.AddProduct(new ProductFiles(d.WriteIes()));
        d.Drawing.StartCommand("placeluminaire", new Dictionary<string, object> { ["luminaire"] = product.Id });
        d.Drawing.PointSelected(Designer.At(10, 5));
        // Cancelling ends the placement command after the single pick.
        d.Drawing.CancelCommand();
        d.Run("rectangularcalcgrid", null, (1, 1), (19, 9));

        // The count is taken first so that WaitEnded waits for calculate's own end and not an
        // earlier command's.
        int before = d.Ended.Count;
        d.Drawing.StartCommand("calculate");
        // Take discards earlier messages until CreateEngineInput arrives and checks that it is
        // addressed to the bridge.
        var sent = Designer.Take(bridgeEnd.Server, WarpCommand.CreateEngineInput);

        Assert.Equal(WarpPayloadType.WarpDesignerDocument, sent.PayloadType);
        WarpDesignerDocument doc = sent.GetData();
        Assert.Single(doc.CalcGrids);
        Assert.Single(doc.LuminaireInstances);
        Assert.Contains(doc.LuminaireDefinitions, l => l.Guid == product.Id);
        Assert.True(d.WaitEnded(before).Success);
    }

    [Fact]
    public void A_legacy_file_is_read_and_its_geometry_sent_for_preprocessing()
    {
        // One solid named Office with a 10 x 8 floor and a ceiling at 3, one calculation zone in
        // it, the project title.
        const string solids = "Solids\r\n1\r\nName\r\nOffice\r\nSurfaces\r\n2\r\n" +
            "Polygon\r\n4\r\n0,0,0\r\n10,0,0\r\n10,8,0\r\n0,8,0\r\nNormal\r\n0,0,1\r\n" +
            "ReflectanceFront\r\n0.2\r\nColor\r\n8421504\r\nEnd Surface\r\n" +
            "Polygon\r\n4\r\n0,0,3\r\n0,8,3\r\n10,8,3\r\n10,0,3\r\nNormal\r\n0,0,-1\r\n" +
            "ReflectanceFront\r\n0.8\r\nColor\r\n8421504\r\nEnd Surface\r\n[ END SOLIDS ]\r\n";
        // The zone lies at height 2.5 inside the 10 x 8 floor, with points every 2 units each way.
        const string zones = "Calc Zone\r\nName\r\nWorkplane\r\nVertices\r\n4\r\n1,1,2.5\r\n9,1,2.5\r\n9,7,2.5\r\n1,7,2.5\r\n" +
            "Center\r\n5,4,2.5\r\nNormal\r\n0,0,1\r\nColumn Spacing\r\n2\r\nRow Spacing\r\n2\r\nEnd Calc Zone\r\n[ END CALCULATION ZONES ]\r\n";
        // The file is a compound document: a version header, the project properties holding the
        // title, and zipped object sections.
        var root = new McdfFileBuilder();
        LegacyFileTests.Write(root.CreateStorage("Header"), "File Version", LegacyFileTests.Variant("1.0"));
        LegacyFileTests.Write(root.CreateStorage("Project Properties"), "Data", [.. LegacyFileTests.Variant("Title"), .. LegacyFileTests.Variant("Old Office")]);
        var objects = root.CreateStorage("Objects");
        LegacyFileTests.Write(objects.CreateStorage("SOLIDS"), "Data", LegacyFileTests.ZippedSection(solids));
        LegacyFileTests.Write(objects.CreateStorage("CALCULATION ZONES"), "Data", LegacyFileTests.ZippedSection(zones));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "office.vsl");
        root.Save(path);

        var d = new Designer();
        using var bridgeEnd = new Disposer(d.ConnectBridge());
        int before = d.Ended.Count;
        d.Drawing.StartCommand("openlegacy");
        // Blocking on Result waits for the file pick to be handled; the import itself is awaited
        // through WaitEnded.
        Assert.True(d.Drawing.FileSelected(path).Result);

        var result = d.WaitEnded(before);
        // If the import fails, the status text becomes the assertion message.
        Assert.True(result.Success, result.Status);
        Assert.Equal("Old Office", Assert.Single(d.All<DomainData.Entity.RevitProperties.Metadata>()).ProjectName);
        WarpRevitDocument doc = Designer.Take(bridgeEnd.Server, WarpCommand.PreprocessedData).GetData();
        // Floor and ceiling go out as solids with one planar face; the named solid as its room.
        Assert.Equal(2, doc.Elements.Count);
        Assert.All(doc.Elements, e => Assert.Single(e.Geometries.Solids));
        Assert.Single(doc.CalcGrids);
        var room = Assert.Single(doc.Regions);
        Assert.Equal("Office", room.Name);
        // A height of 3 is the ceiling at z = 3 over the floor at z = 0.
        Assert.Equal(3, room.Height, 6);
    }

    [Fact]
    public async Task An_engine_failure_audit_leaves_the_engine_not_ready()
    {
        var d = new Designer();
        // A READY from the bridge sets EngineReady first, so the final assertion shows that the
        // EXCEPTION audit is what clears it.
        d.App.ReceiveCommand(new PipeCommand(WarpCommand.READY, WarpComponent.Bridge, WarpComponent.VISUAL), EventArgs.Empty);
        Assert.True(d.App.EngineReady);
        List<WarpEngineAudit> audits = [new() { Severity = WarpEngineAuditSeverity.EXCEPTION, Message = "Engine fault" }];

        await d.App.ReceiveDataAsync(audits, WarpPayloadType.AUDIT, WarpComponent.Engine);

        Assert.False(d.App.EngineReady);
    }

    internal sealed class Disposer(ServerPipeConnection server) : IDisposable
    {
        public ServerPipeConnection Server { get; } = server;
        public void Dispose() => Server.Close();
    }
}
