/*
 * Builds a legacy compound file whose header declares a newer file version and opens it through
 * the openlegacy command. It checks that the command ends in failure with a "not supported" status
 * and adds no entities to the drawing.
 */
using DomainLogic.Parsers.Vsl.Mcdf;
using static DomainLogic.Tests.LegacyFileTests;

namespace DomainLogic.Tests;

public class LegacyImportTests
{
    [Fact]
    public void A_legacy_file_of_a_newer_version_is_refused()
    {
        var root = new McdfFileBuilder();
        Write(root.CreateStorage("Header"), "File Version", Variant("2.0"));
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "new.vsl");
        root.Save(path);

        var d = new Designer();
        // The count of ended commands before starting lets WaitEnded pick out this command's
        // result rather than an earlier one.
        int before = d.Ended.Count;
        d.Drawing.StartCommand("openlegacy");
        Assert.False(d.Drawing.FileSelected(path).Result);

        var result = d.WaitEnded(before);
        Assert.False(result.Success);
        Assert.Contains("not supported", result.Status);
        Assert.Empty(d.Project.GetDrawingEntities(d.Drawing.DrawingId));
    }
}
