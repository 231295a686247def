/*
 * Writes a DataTable as comma-separated text, either to a file or to a string, with a header line
 * of columns and then one line per row. Both writers use the same rule for each value. DBNull
 * becomes an empty field, and a value holding a comma, a quote or a line break goes through
 * SanitizeTextForCSVExport. Any other value is written as its ToString text. Sanitizing strips
 * line breaks and quotes the field only when a comma or quote is present.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace UICore
{
    public static class CsvWriter
    {
        /// <summary>A value holding any of these goes through SanitizeTextForCSVExport.</summary>
        private static readonly char[] CharsToSanitize = { ',', '"', '\n', '\r' };

        /// <summary>
        /// Passing false for append means any existing file at strFilePath is overwritten.
        /// </summary>
        public static void DataTableToCSV(DataTable dtDataTable, string strFilePath)
        {
            using StreamWriter sw = new(strFilePath, false);
            int iColCount = dtDataTable.Columns.Count;
            for (int i = 0; i < iColCount; i++)
            {
                // Header cells use the column object's text and are never sanitized, so a column
                // name containing a comma would shift the header fields.
                sw.Write(dtDataTable.Columns[i]);
                if (i < iColCount - 1)
                {
                    sw.Write(",");
                }
            }
            sw.Write(sw.NewLine);

            // Now write all the rows.
            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < iColCount; i++)
                {
                    // A DBNull value leaves the field empty, but the separator below still runs,
                    // so every line keeps iColCount - 1 commas.
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string txt = dr[i]?.ToString() ?? string.Empty;
                        // Only values holding a comma, a quote or a line break are sanitized; all
                        // others are written unchanged.
                        if(txt.IndexOfAny(CharsToSanitize) >= 0)
                        {
                            
                            txt = SanitizeTextForCSVExport(txt);
                            sw.Write(txt);

                        }
                        else
                        {
                            sw.Write(dr[i].ToString());
                        }

                    }

                    if (i < iColCount - 1)
                    {
                        sw.Write(",");
                    }
                }
                sw.Write(sw.NewLine);
            }
            sw.Close();
        }

        public static string DataTableToCSVString(DataTable dtDataTable)
        {
            StringBuilder sb = new();
            int iColCount = dtDataTable.Columns.Count;
            for (int i = 0; i < iColCount; i++)
            {
                sb.Append(dtDataTable.Columns[i]);
                if (i < iColCount - 1)
                {
                    sb.Append(",");
                }
            }
            // AppendLine uses Environment.NewLine, which matches the StreamWriter's default
            // NewLine, so both writers produce the same line endings.
            sb.AppendLine();

            // Now write all the rows.
            foreach (DataRow dr in dtDataTable.Rows)
            {
                for (int i = 0; i < iColCount; i++)
                {
                    if (!Convert.IsDBNull(dr[i]))
                    {
                        string txt = dr[i]?.ToString() ?? string.Empty;
                        // Same rule as the file writer: only values holding a comma, a quote or a
                        // line break are sanitized.
                        if (txt.IndexOfAny(CharsToSanitize) >= 0)
                        {
                            txt = SanitizeTextForCSVExport(txt);
                            sb.Append(txt);
                        }
                        else
                        {
                            sb.Append(txt);
                        }

                    }

                    if (i < iColCount - 1)
                    {
                        sb.Append(",");
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
        private static string SanitizeTextForCSVExport(string txt)
        {
            if (txt == null)
            {
                return "";
            }

            // The checks for a comma and a quote run on the original text, before line breaks are
            // removed. A line break alone never causes quoting, so a\r\nb is written as ab.
            bool hasComma = txt.Contains(',');
            bool hasQuote = txt.Contains('"');

            // Safe remove breaks if needed
            string sanitized = RemoveLineBreaks(txt);

            if (hasComma || hasQuote)
            {
                if (hasQuote)
                {
                    // Quotes are doubled before the field is wrapped. For example, He said "hi",
                    // ok becomes "He said ""hi"", ok".
                    sanitized = sanitized.Replace("\"", "\"\"");
                }
                sanitized = "\"" + sanitized + "\"";

            }
            return sanitized;
        }

        private static string RemoveLineBreaks(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // \n and \r are removed separately, so a \r\n pair, a lone \n and a lone \r are all
            // dropped.
            return s.Replace("\n", "").Replace("\r", "");
        }

    }
}
