/*
 * Orders labels like spreadsheet column letters by turning each label into a number. Product data
 * is compared by its Label, and schedule rows are grouped by ParentLabel, with the main item
 * leading each group and the rest following by RowIndex.
 */
using System.Collections;
using DomainData.Schedule;

namespace UIToolbars.Services;
using ProductData = DomainData.Schedule.ProductData;

public class LabelComparer : IComparer<ProductData>, IComparer<string>, IComparer
{
    public int Compare(ProductData? x, ProductData? y)
    {
        return Compare(x?.Label, y?.Label);
    }

    public int Compare(string? x, string? y)
    {
        int xIndex = LabelToIndex(x);
        int yIndex = LabelToIndex(y);

        // Case is removed before indexing, so "ab" and "AB" compare equal.
        return xIndex.CompareTo(yIndex);
    }

    int IComparer.Compare(object? x, object? y)
    {
        if(x is string sX && y is string sY)
            return Compare(sX, sY);

        if (x is IScheduleRow rX && y is IScheduleRow rY)
        {
            // Main rows first per label
            int labelComparison = Compare(rX.ParentLabel, rY.ParentLabel);
            if(labelComparison != 0) return labelComparison;

            if (rX.IsMainItem && !rY.IsMainItem) return -1;
            if (!rX.IsMainItem && rY.IsMainItem) return 1;

            // Then sort by RowIndex to keep stable order
            return rX.RowIndex.CompareTo(rY.RowIndex);
        }

        if (x is ProductData pX && y is ProductData pY)
            return Compare(pX, pY);

        throw new ArgumentException("Unsupported types for comparison");
    }
    
    /// <summary>
    /// Reads the label as a base-26 value with A as 1: "A" is 1, "Z" is 26, "AA" is 27 and "AB" is
    /// 28, so "Z" sorts before "AA", and a null or empty label maps to 0, ahead of any letter
    /// label.
    /// </summary>
    private int LabelToIndex(string? label)
    {
        label ??= "";
        int index = 0;
        string normalized = label.ToUpperInvariant();

        for (int i = 0; i < normalized.Length; i++)
        {
            char c = normalized[i];
            index *= 26;
            index += c - 'A' + 1;
        }

        return index;
    }
}
