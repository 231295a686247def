/*
 * Turns schedule data (calculation grids, luminaire products and power figures) into DataTables
 * whose columns are all strings, ready for display or export. Each public method defines its own
 * columns, then adds one row per input item. Numeric text is rewritten in the caller's format,
 * "F2" (two decimals) by default, through FormatString or FormatRatio. Both helpers return their
 * input unchanged when it cannot be parsed. Every call builds a new table, and no state is shared
 * between calls.
 */
using System.Collections.Generic;
using System.Linq;
using DomainData.Schedule;

namespace DomainLogic.Services;

public static class ScheduleDataTable
{
    public static System.Data.DataTable GridDataToTable(ICollection<GridData> calcGrids, string numberFormat = "F2")
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("Label", typeof(string));
        table.Columns.Add("Detail", typeof(string));
        table.Columns.Add("Room", typeof(string));
        table.Columns.Add("Floor", typeof(string));
        table.Columns.Add("TargetAverage", typeof(string));
        table.Columns.Add("Average", typeof(string));
        table.Columns.Add("AverageBelowTarget", typeof(string));
        table.Columns.Add("Maximum", typeof(string));
        table.Columns.Add("Minimum", typeof(string));
        table.Columns.Add("MaxMin", typeof(string));
        table.Columns.Add("AveMin", typeof(string));

        foreach (var grid in calcGrids)
        {
            var row = table.NewRow();
            row["Label"] = grid.Label;
            row["Detail"] = grid.Detail;
            row["Room"] = grid.Room;
            row["Floor"] = grid.Floor;
            // TargetAverage is a number, so it is formatted directly; the other value columns hold
            // text and go through the helpers.
            row["TargetAverage"] = grid.TargetAverage?.ToString(numberFormat);
            row["Average"] = FormatString(grid.Average, numberFormat);
            // Stored exactly as supplied, with no number formatting.
            row["AverageBelowTarget"] = grid.AverageBelowTarget;
            row["Maximum"] = FormatString(grid.Maximum, numberFormat);
            row["Minimum"] = FormatString(grid.Minimum, numberFormat);
            // Only the part before the colon is reformatted, so "5:1" becomes "5.00:1" with "F2".
            row["MaxMin"] = FormatRatio(grid.MaxMin, numberFormat);
            row["AveMin"] = FormatRatio(grid.AveMin, numberFormat);
            table.Rows.Add(row);
        }

        return table;
    }

    public static System.Data.DataTable LuminaireDataToTable(ICollection<ProductData> products, string numberFormat = "F2")
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("Label", typeof(string));
        table.Columns.Add("Description", typeof(string));
        table.Columns.Add("Manufacturer", typeof(string));
        table.Columns.Add("Catalog", typeof(string));
        table.Columns.Add("IesFile", typeof(string));
        table.Columns.Add("LightLossFactor", typeof(string));
        table.Columns.Add("Wattage", typeof(string));
        table.Columns.Add("Quantity", typeof(string));

        foreach (var product in products)
        {
            // Products flagged IsChild get no row of their own in this table.
            if (product.IsChild) continue;
            var row = table.NewRow();
            row["Label"] = product.Label;
            row["Description"] = product.Description;
            row["Manufacturer"] = product.Manufacturer;
            row["Catalog"] = product.Catalog;
            row["IesFile"] = product.IesFile;
            row["LightLossFactor"] = product.LightLossFactor.ToString(numberFormat);
            row["Wattage"] = product.Wattage.ToString(numberFormat);
            row["Quantity"] = product.Quantity.ToString();
            table.Rows.Add(row);

            // Each sub-product with ShowInBOM is added directly after its parent's row. Its Label,
            // LightLossFactor and Quantity are left blank so it reads as part of the parent entry.
            if (product.SubProducts is not null)
            {
                foreach (var sub in product.SubProducts.Where(s => s.ShowInBOM))
                {
                    var subRow = table.NewRow();
                    subRow["Label"] = string.Empty;
                    subRow["Description"] = sub.Name;
                    subRow["Manufacturer"] = sub.Manufacturer;
                    subRow["Catalog"] = sub.Catalog;
                    subRow["IesFile"] = sub.IesFile;
                    subRow["LightLossFactor"] = string.Empty;
                    // A zero or negative wattage shows as blank, not as "0.00".
                    subRow["Wattage"] = sub.Wattage > 0 ? sub.Wattage.ToString(numberFormat) : string.Empty;
                    subRow["Quantity"] = string.Empty;
                    table.Rows.Add(subRow);
                }
            }
        }

        return table;
    }

    public static System.Data.DataTable PowerDataToTable(ICollection<PowerData> powerData, string numberFormat = "F2")
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("Room", typeof(string));
        table.Columns.Add("Floor", typeof(string));
        table.Columns.Add("PowerDensity", typeof(string));
        table.Columns.Add("Quantity", typeof(string));
        table.Columns.Add("Area", typeof(string));
        table.Columns.Add("Watts", typeof(string));

        foreach (var power in powerData)
        {
            var row = table.NewRow();
            row["Room"] = power.Room;
            row["Floor"] = power.Floor;
            row["PowerDensity"] = FormatString(power.PowerDensity, numberFormat);
            // Quantity uses the default ToString and ignores numberFormat.
            row["Quantity"] = power.Quantity.ToString();
            row["Area"] = FormatString(power.Area, numberFormat);
            row["Watts"] = FormatString(power.Watts, numberFormat);
            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Returns an empty string for null or empty input. A plain number is reformatted, so "0.0534"
    /// with "F2" becomes "0.05". A number wrapped in angle brackets keeps the brackets, so
    /// "&lt;0.053&gt;" becomes "&lt;0.05&gt;". Any other text comes back unchanged. Parsing uses
    /// double.TryParse with the current culture.
    /// </summary>
    private static string FormatString(string? value, string format)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        // This runs before the bracket check, because a bracketed value never parses as a plain
        // double.
        if (double.TryParse(value, out var d))
            return d.ToString(format);

        // Handle format like "<0.053>"
        if (value.StartsWith('<') && value.EndsWith('>') && double.TryParse(value[1..^1], out var inner))
            return $"<{inner.ToString(format)}>";

        return value;
    }

    /// <summary>
    /// Handles text with exactly one colon whose left side parses as a double. Only that left side
    /// is reformatted and the right side is kept as written, so "5.05:1" stays "5.05:1" and
    /// "12.345:1" becomes "12.35:1" with "F2".
    /// </summary>
    private static string FormatRatio(string? value, string format)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        // Handle format like "5.0:1" or "5.05:1"
        if (value.Contains(':'))
        {
            var parts = value.Split(':');
            // A value with more than one colon, or a non-numeric left side, falls through and is
            // returned unchanged.
            if (parts.Length == 2 && double.TryParse(parts[0], out var d))
                return $"{d.ToString(format)}:{parts[1]}";
        }

        return value;
    }
}
