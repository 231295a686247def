using System.Data;
using System.IO;
using System.Text.Json;
using DomainLogic.Services;

namespace UICore.LogReader;

/// <summary>
/// Reads the designer's log folder: the daily Serilog files (log_&lt;date&gt;.json), one JSON event a
/// line as the designer's JsonFormatter writes it ({"Timestamp", "Level", "MessageTemplate",
/// "Properties", "Exception"}). Each pass tallies one kind of event over all files and writes the
/// tally beside the logs as a CSV file (Event, Id, Count), most frequent first.
/// </summary>
public class LogParser
{
    private readonly string directory;

    public LogParser(string directory)
    {
        this.directory = directory;
    }

    /// <summary>Commands started ("Command Started {Id}"), to commands.csv.</summary>
    public List<(string Event, string Id, int Count)> Commands()
        => Tally("commands.csv", e => IsTemplate(e, "Command Started {Id}"), IdOf);

    /// <summary>Camera changes from the camera pane ("Camera Changed {Id}"), to camera.csv.</summary>
    public List<(string Event, string Id, int Count)> Camera()
        => Tally("camera.csv", e => IsTemplate(e, "Camera Changed {Id}"), IdOf);

    /// <summary>Main, left and right tab changes of the toolbars, to tabs.csv.</summary>
    public List<(string Event, string Id, int Count)> Tabs()
        => Tally("tabs.csv", e => IsTemplate(e, "Main Changed {Id}") || IsTemplate(e, "Left Tab Changed {Id}")
            || IsTemplate(e, "Right Tab Changed {Id}"), IdOf);

    /// <summary>Error and Fatal events by message template and the first line of their exception, to errors.csv.</summary>
    public List<(string Event, string Id, int Count)> ParseErrors()
        => Tally("errors.csv", e => Text(e, "Level") is "Error" or "Fatal",
            e => Text(e, "Exception")?.Split('\n')[0].TrimEnd('\r') ?? string.Empty);

    private List<(string Event, string Id, int Count)> Tally(string reportName, Func<JsonElement, bool> match, Func<JsonElement, string> id)
    {
        var rows = Events()
            .Where(match)
            .GroupBy(e => (Event: Text(e, "MessageTemplate") ?? string.Empty, Id: id(e)))
            .Select(g => (g.Key.Event, g.Key.Id, Count: g.Count()))
            .OrderByDescending(r => r.Count).ThenBy(r => r.Event).ThenBy(r => r.Id)
            .ToList();

        var table = new DataTable();
        table.Columns.Add("Event");
        table.Columns.Add("Id");
        table.Columns.Add("Count", typeof(int));
        foreach (var row in rows)
            table.Rows.Add(row.Event, row.Id, row.Count);
        CsvWriter.DataTableToCSV(table, Path.Combine(directory, reportName));
        return rows;
    }

    private IEnumerable<JsonElement> Events()
    {
        foreach (var file in Directory.GetFiles(directory, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            // Today's file is still held open by the designer's file sink.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonElement e;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    e = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // A line still being written when the file was read.
                    continue;
                }
                yield return e;
            }
        }
    }

    private static bool IsTemplate(JsonElement e, string template) => Text(e, "MessageTemplate") == template;

    private static string IdOf(JsonElement e)
        => e.TryGetProperty("Properties", out var p) && p.ValueKind == JsonValueKind.Object && p.TryGetProperty("Id", out var id)
            ? (id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText())
            : string.Empty;

    private static string Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
