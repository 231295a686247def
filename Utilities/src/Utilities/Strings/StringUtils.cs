using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Utilities.Strings
{
    public static class StringUtils
    {
        /// <returns>returns a copy of the specified string with all
        ///  line breaks removed.</returns>
        public static string RemoveLineBreaks(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // Both "\n" and "\r" are removed separately, so Windows, Unix and lone-CR breaks all
            // vanish.
            return s.Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Return the column number corresponding to a number.
        /// </summary>
        /// <param name="column">the column number.</param>
        /// <returns>Return the column corresponding to a number</returns>
        public static string ConvertInttoAlpha(this int column)
        {
            StringBuilder result = new StringBuilder();
            // Columns count from 1 with no zero digit, so each step subtracts 1 before taking the
            // remainder: 28 gives 27, giving "B", then 1 gives 0, giving "A", so "AB". Zero or
            // negatives return an empty string.
            for (; column > 0; column /= 26)
            {
                --column;
                result.Insert(0, (char)(65 + column % 26));
            }

            return result.ToString();
        }

        /// <summary>
        /// Converts a string representing letters to a number (specific for Excel column mapping).
        /// </summary>
        /// <param name="value"></param>
        /// <returns>numeric value if string consists only of letters. otherwise -1.</returns>
        public static int ConvertFromAlpha(string? value)
        {
            // Empty text or text with any non-letter returns -1 instead of a column number.
            if (string.IsNullOrWhiteSpace(value))
                return -1;
            if (!value.All(char.IsLetter))
                return -1;
            int column = 0;
            int placeValue = 1;
            value = value.ToUpperInvariant();
            for (int i = value.Length - 1; i >= 0; i--)
            {
                // Each letter counts A=1 to Z=26, weighted by powers of 26 from the right: "AB" is
                // 1*26 + 2 = 28. Long inputs can overflow int.
                column += (value[i] - 64) * placeValue;
                placeValue *= 26;
            }
            return column;
        }

        /// <summary>
        /// http://stackoverflow.com/questions/1976007/what-characters-are-forbidden-in-windows-and-linux-directory-names
        /// For Windows it is: &lt; &gt; : " | ? * and also \ and /
        /// </summary>
        /// <param name="origFileName"></param>
        /// <returns> filename that has invalid file name characters are replaced with underscores </returns> 
        public static string SanitizeFileNameString(string origFileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Invalid characters become separators, and empty pieces are dropped, so adjacent
            // invalid characters collapse to a single underscore.
            string sanitizedFilename = string.Join("_", origFileName.Split(invalidChars
                , StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
            return sanitizedFilename;
        }
    }
}
