/*
 * Writes a DataTable as comma-separated text, either to a file it overwrites or into a returned
 * string. The output is a header line of column names, then one line per row. Both writers share
 * the same field rules: DBNull becomes an empty field, and only values holding a comma, double
 * quote or line break are rewritten by SanitizeTextForCSVExport. Column names are written with no
 * escaping.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace DomainLogic.Services
{
    public static class CsvWriter
    {
        /// <summary>A value holding any of these goes through SanitizeTextForCSVExport.</summary>
        private static readonly char[] CharsToSanitize = { ',', '"', '\n', '\r' };

        /// <summary>
        /// Creates or overwrites the file at strFilePath, using the same layout as
        /// DataTableToCSVString.
        /// </summary>
        public static void DataTableToCSV(DataTable dtDataTable, string strFilePath)
        {
            using StreamWriter sw = new StreamWriter(strFilePath, false);

            for (int i = 0; i < dtDataTable.Columns.Count; i++)
            {
                sw.Write(dtDataTable.Columns[i]);

                if (i < dtDataTable.Columns.Count - 1)
                {
                    sw.Write(",");
                }
            }

            sw.Write(sw.NewLine);

            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < dtDataTable.Columns.Count; i++)
                {
                    // A DBNull value writes nothing, but the comma after it is still written, so
                    // later fields keep their column positions.
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string value = dr[i]?.ToString() ?? string.Empty;

                        // Only values that contain a comma, a double quote or a line break go through
                        // SanitizeTextForCSVExport. All other values are written as they are.
                        if (value.IndexOfAny(CharsToSanitize) >= 0)
                        {
                            value = SanitizeTextForCSVExport(value);
                            sw.Write(value);
                        }
                        else
                        {
                            sw.Write(dr[i].ToString());
                        }
                    }

                    if (i < dtDataTable.Columns.Count - 1)
                    {
                        sw.Write(",");
                    }
                }

                sw.Write(sw.NewLine);
            }

            sw.Close();
        }

        /// <summary>
        /// Builds the same text in memory and ends each line with AppendLine.
        /// </summary>
        public static string DataTableToCSVString(DataTable dtDataTable)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < dtDataTable.Columns.Count; i++)
            {
                sb.Append(dtDataTable.Columns[i]);

                if (i < dtDataTable.Columns.Count - 1)
                    sb.Append(",");
            }

            sb.AppendLine();

            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < dtDataTable.Columns.Count; i++)
                {
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string value = dr[i]?.ToString() ?? string.Empty;

                        if (value.IndexOfAny(CharsToSanitize) >= 0)
                        {
                            value = SanitizeTextForCSVExport(value);
                            sb.Append(value);
                        }
                        else
                        {
                            sb.Append(value);
                        }
                    }

                    if (i < dtDataTable.Columns.Count - 1)
                        sb.Append(",");
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Line breaks are removed rather than quoted, so "a\nb" becomes "ab". Text with a comma or
        /// quote is wrapped in quotes with inner quotes doubled, so a"b becomes "a""b". The comma
        /// and quote checks look at the text before line breaks are removed.
        /// </summary>
        private static string SanitizeTextForCSVExport(string txt)
        {
            if (txt == null) return "";

            var containsComma = txt.Contains(',');
            var containsDoubleQuote = txt.Contains('"');

            var kx = RemoveLineBreaks(txt);

            if (containsComma || containsDoubleQuote)
            {
                if (containsDoubleQuote)
                    kx = kx.Replace("\"", "\"\"");

                kx = "\"" + kx + "\"";
            }

            return kx;
        }

        private static string RemoveLineBreaks(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            return s.Replace("\n", "").Replace("\r", "");
        }
    }
}
