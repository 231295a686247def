/*
 * Orders strings naturally. Compare splits each string into alternating runs of digits and
 * non-digits with SplitStringLogic, then walks the run pairs: digit runs are compared by numeric
 * value and other runs with string.Compare. When a non-digit run meets a digit run, the non-digit
 * side sorts after. If all shared runs tie, the whole strings decide.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Utilities.Strings
{
    public class CompoundStringCompare : IComparer<string>
    {
        public int Compare(string A, string B)
        {
            // Compare two strings
            if (A == null && B == null)
                return 0;
            else if (A == null) return -1;             // null sorts before non-null
            else if (B == null) return 1;              // non-null sorts after null
            List<string> sA = SplitStringLogic(A);
            List<string> sB = SplitStringLogic(B);
            for (int i = 0; i < Math.Min(sA.Count, sB.Count); i++)
            {
                bool isSADigit = IsDigit(sA[i]);
                bool isSBDigit = IsDigit(sB[i]);

                if (isSADigit && isSBDigit)
                {
                    // A digit run too long to fit an int fails to parse and counts as 0.
                    int.TryParse(sA[i], out int valueA);
                    int.TryParse(sB[i], out int valueB);
                    // For example, "item10" against "item9": the "item" runs tie, then 10 > 9
                    // gives a positive result.
                    var intCompare = valueA.CompareTo(valueB);
                    if (intCompare != 0)
                        return intCompare;
                }
                else if (!isSADigit && !isSBDigit)
                {
                    var intCompare = string.Compare(sA[i], sB[i]);
                    if (intCompare != 0)
                        return intCompare;
                }
                else if (isSBDigit)
                    return 1;
                else if (!isSBDigit)
                    return -1;
            }

            // Reached when the shared runs tie, e.g. "a1" against "a1b", or "007" against "7",
            // whose runs are numerically equal.
            return string.Compare(A, B);
        }

        private static List<string> SplitStringLogic(string s)
        {
            List<string> split = new List<string>();

            if (string.IsNullOrEmpty(s))
            {
                return split;
            }
            s = s.Trim();
            StringBuilder sb = new StringBuilder();

            char[] chArray = s.ToCharArray();


            for (int j = 0; j < chArray.Length; j++)
            {
                if (j == 0)
                {
                    sb.Append(chArray[j]);
                    continue;
                }
                // A new run starts wherever digit-ness changes between neighbours, so "ab12c"
                // yields "ab", "12", "c".
                if (char.IsDigit(chArray[j]) != char.IsDigit(chArray[j - 1]))
                {
                    if (sb.Length > 0)
                        split.Add(sb.ToString());
                    sb = new StringBuilder();
                }
                sb.Append(chArray[j]);

            }
            if (sb.Length > 0)
                split.Add(sb.ToString());
            return split;
        }

        private static bool IsDigit(string s)
        {
            // Runs are never empty and never mix digits with other characters, so the first
            // character classifies the whole run.
            return char.IsDigit(s[0]);
        }
    }
}
