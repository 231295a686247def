/*
 * Checks that a value containing a quote is wrapped in quotes with the quote doubled, and that a
 * line break is dropped, each value staying one field without any comma.
 */
using System.Data;
using DomainLogic.Services;

namespace DomainLogic.Tests;

public class CsvWriterTests
{
    [Fact]
    public void A_value_with_a_quote_or_line_break_but_no_comma_stays_one_field()
    {
        var table = new DataTable();
        table.Columns.Add("Label");
        table.Columns.Add("Description");
        table.Rows.Add("A", "6\" round");
        table.Rows.Add("B", "two\r\nlines");

        var lines = CsvWriter.DataTableToCSVString(table).Split(Environment.NewLine);

        // lines[0] is the header row.
        Assert.Equal("A,\"6\"\" round\"", lines[1]);
        Assert.Equal("B,twolines", lines[2]);
    }
}
