/*
 * Turns schedule collections of calculation grids, luminaire products and power figures into
 * DataTables whose columns all hold strings. Each builder adds its columns first and then one row
 * per input item. Numeric text is passed through FormatString or FormatRatio, which reformat
 * values that parse as numbers with the caller's format string and return anything else unchanged.
 * Some column headers embed a unit abbreviation from Units. Those computed header strings are also
 * the keys for writing cells, so each header must be built before the columns and rows that use
 * it.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DomainData.Project;
using DomainData.Schedule;

namespace DomainLogic.Services
{
    public static class ScheduleDataTable
    {
        /**************************************************************************/
        public static DataTable GridDataToTable(ICollection<DomainData.Schedule.GridData> calcGrids,
                                                string numberFormat = "F2")
        {
            // Builds one row per grid in the collection's enumeration order. A null collection
            // throws when the loop starts, and an empty one yields a table with columns but no
            // rows.
            DataTable ret = new DataTable();

            // The illuminance unit is read once and reused, so the four labels below match the
            // column names exactly when cells are written by name.
            string valueUnitString = Units.GetUnitAbbreviation(Units.UnitKind.Illuminance);
            string targetLabel = "Target (" + valueUnitString + ")";
            string averageLabel = "Average (" + valueUnitString + ")";
            string maximumLabel = "Maximum (" + valueUnitString + ")";
            string minimumLabel = "Minimum (" + valueUnitString + ")";

            ret.Columns.Add("Label", typeof(string));
            ret.Columns.Add("Detail", typeof(string));
            ret.Columns.Add("Room", typeof(string));
            ret.Columns.Add("Floor", typeof(string));

            ret.Columns.Add(targetLabel,  typeof(string));
            ret.Columns.Add(averageLabel, typeof(string));
            ret.Columns.Add(maximumLabel, typeof(string));
            ret.Columns.Add(minimumLabel, typeof(string));
            // MaxMin and AveMin take ratio text such as "12.3456:1.000", formatted by FormatRatio.
            ret.Columns.Add("MaxMin",     typeof(string));
            ret.Columns.Add("AveMin",     typeof(string));

            foreach (var data in calcGrids)
            {
                DataRow row = ret.NewRow();
                row["Label"] = data.Label;
                row["Detail"] = data.Detail;
                row["Room"] = data.Room;
                row["Floor"] = data.Floor;
                // TargetAverage is formatted directly with numberFormat, unlike the other values,
                // which arrive as text and go through FormatString.
                row[targetLabel] = data.TargetAverage?.ToString(numberFormat);
                row[averageLabel] = FormatString(data.Average, numberFormat);
                row[maximumLabel] = FormatString(data.Maximum, numberFormat);
                row[minimumLabel] = FormatString(data.Minimum, numberFormat);
                row["MaxMin"] = FormatRatio(data.MaxMin, numberFormat);
                row["AveMin"] = FormatRatio(data.AveMin, numberFormat);

                ret.Rows.Add(row);
            }

            return ret;
        }
        /**************************************************************************/
        public static DataTable LuminaireDataToTable(ICollection<DomainData.Schedule.ProductData> products,
                                                        string numberFormat = "F2")
        {
            // Products can produce more than one row each, because their sub-products are written
            // beneath them.
            DataTable ret = new DataTable();

            ret.Columns.Add("Label", typeof(string));
            ret.Columns.Add("Description", typeof(string));
            ret.Columns.Add("Manufacturer", typeof(string));
            ret.Columns.Add("Catalog", typeof(string));
            ret.Columns.Add("IesFile", typeof(string));
            ret.Columns.Add("LightLossFactor", typeof(string));
            ret.Columns.Add("Wattage", typeof(string));
            ret.Columns.Add("Quantity", typeof(string));

            foreach (var product in products)
            {
                // Products flagged IsChild get no row of their own. Each other product is followed
                // immediately by its visible sub-products, so rows stay grouped under their
                // parent.
                if (!product.IsChild)
                {
                    DataRow row = ret.NewRow();
                    row["Label"] = product.Label;
                    row["Description"] = product.Description;
                    row["Manufacturer"] = product.Manufacturer;
                    row["Catalog"] = product.Catalog;
                    row["IesFile"] = product.IesFile;
                    row["LightLossFactor"] = product.LightLossFactor.ToString(numberFormat);
                    row["Wattage"] = product.Wattage.ToString(numberFormat);
                    row["Quantity"] = product.Quantity.ToString();

                    ret.Rows.Add(row);

                    // Add subproducts if there are any
                    if (product.SubProducts != null)
                    {
                        // Only sub-products with ShowInBOM set produce rows. The empty Label,
                        // LightLossFactor and Quantity cells set these rows apart from parent
                        // rows.
                        foreach(var subProduct in product.SubProducts.Where(s => s.ShowInBOM))
                        {
                            DataRow subRow = ret.NewRow();
                            subRow["Label"] = string.Empty;
                            subRow["Description"] = subProduct.Name;
                            subRow["Manufacturer"] = subProduct.Manufacturer;
                            subRow["Catalog"] = subProduct.Catalog;
                            subRow["IesFile"] = subProduct.IesFile;
                            subRow["LightLossFactor"] = string.Empty;
                            // Check for zero wattage between lamps and drivers
                            subRow["Wattage"] = (subProduct.Wattage > 0) ? subProduct.Wattage.ToString(numberFormat) : (string.Empty);
                            // The wattage check above leaves the cell empty for zero or negative
                            // values instead of showing "0.00".
                            subRow["Quantity"] = string.Empty;

                            ret.Rows.Add(subRow);
                        }
                    }
                }
            }

            return ret;
        }
        /**************************************************************************/
        public static DataTable PowerDataToTable(ICollection<DomainData.Schedule.PowerData> powerData,
                                                string numberFormat = "F2")
        {
            // One area abbreviation feeds both the area header and the power density header. For
            // example, an abbreviation "u" gives "Area (u)" and "watt/u".
            string areaUnitString = Units.GetUnitAbbreviation(Units.UnitKind.Area);
            string powerDensityUnitString = $"watt/{areaUnitString}";

            string powerDensityLabel = $"Lightng Power Density ({powerDensityUnitString})";
            string areaLabel = $"Area ({areaUnitString})";

            DataTable ret = new DataTable();

            ret.Columns.Add("Room", typeof(string));
            ret.Columns.Add("Floor", typeof(string));
            ret.Columns.Add(powerDensityLabel, typeof(string));
            ret.Columns.Add("Quantity", typeof(string));
            ret.Columns.Add(areaLabel, typeof(string));
            ret.Columns.Add("Total Watts", typeof(string));

            foreach (var data in powerData)
            {
                DataRow row = ret.NewRow();
                row["Room"] = data.Room;
                row["Floor"] = data.Floor;
                row[powerDensityLabel] = FormatString(data.PowerDensity, numberFormat);
                // Quantity uses default ToString and ignores numberFormat.
                row["Quantity"] = data.Quantity.ToString();
                row[areaLabel] = FormatString(data.Area, numberFormat);
                row["Total Watts"] = FormatString(data.Watts, numberFormat);

                ret.Rows.Add(row);
            }

            return ret;
        }
        /**************************************************************************/
        public static string FormatString(string value, string format)
        {
            // A null value and an empty value both come back as an empty string, so callers never
            // receive null.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            // Format the suspected number
            if (double.TryParse(value, out double hold))
            {
                // This parse uses the current culture. With the format "F2", "12.345" becomes
                // "12.35" and "7" becomes "7.00".
                return hold.ToString(format);
            }

            // Remove the < and > and check again
            if ((value.StartsWith("<") && value.EndsWith(">")) && (double.TryParse(value.Substring(1, value.Length - 2), out hold)))
            {
                return "<" + hold.ToString(format) + ">";
            }

            // Give up
            return value;
        }
        /**************************************************************************/
        public static string FormatRatio(string value, string format)
        {
            // The empty-input handling matches FormatString: null becomes an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return value ?? string.Empty;
            }

            // Handle the format "xx.xxx:1.000"
            if (value.Contains(":"))
            {
                // Only the left side of the colon is reformatted, and the right side is kept as
                // written. For example, "12.3456:1.000" with "F2" gives "12.35:1.000". A value
                // with more than one colon, or with a non-numeric left side, is returned
                // unchanged.
                string[] split = value.Split(':');
                if ((split.Length == 2) && (double.TryParse(split[0], out double hold)))
                {
                    return hold.ToString(format) + ":" + split[1];
                }
            }

            // Give up
            return value;
        }
    }
}
