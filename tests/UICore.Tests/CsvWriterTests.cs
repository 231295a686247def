using System.Data;
using DomainLogic.Services;
using Xunit;

namespace UICore.Tests;

// The designer's schedules are written with DomainLogic.Services.CsvWriter (017 keeps a copy of
// the same class out of its build).
public class CsvWriterTests
{
    private static DataTable Schedule()
    {
        var table = new DataTable();
        table.Columns.Add("Label");
        table.Columns.Add("Description");
        table.Columns.Add("Watts", typeof(double));
        table.Rows.Add("A1", "2x4 troffer", 32.5);
        table.Rows.Add("B", "Downlight, 6\" \"round\"", DBNull.Value);
        table.Rows.Add("C", "line\r\nbreak, here", 10);
        return table;
    }

    [Fact]
    public void TableIsWrittenWithHeaderQuotingAndEmptyCells()
    {
        var lines = CsvWriter.DataTableToCSVString(Schedule()).Split(Environment.NewLine);

        Assert.Equal("Label,Description,Watts", lines[0]);
        Assert.Equal("A1,2x4 troffer,32.5", lines[1]);
        Assert.Equal("B,\"Downlight, 6\"\" \"\"round\"\"\",", lines[2]);
        Assert.Equal("C,\"linebreak, here\",10", lines[3]);
    }

    [Fact]
    public void FileFormMatchesStringForm()
    {
        var path = Path.Combine(Path.GetTempPath(), $"schedule-{Guid.NewGuid():N}.csv");
        try
        {
            CsvWriter.DataTableToCSV(Schedule(), path);
            Assert.Equal(CsvWriter.DataTableToCSVString(Schedule()), File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
