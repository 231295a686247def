/*
 * Reverses the order given by a wrapped LabelComparer for descending sorts. The typed overloads
 * negate the inner result, and the untyped overload also orders schedule rows by their parent
 * label.
 */
using System.Collections;
using DomainData.Schedule;

namespace UIToolbars.Services;
using ProductData = DomainData.Schedule.ProductData;

public class InvertedLabelComparer : IComparer<ProductData>, IComparer<string>, IComparer
{
    private readonly LabelComparer _inner;

    public InvertedLabelComparer(LabelComparer inner)
    {
        _inner = inner;
    }
    
    public int Compare(ProductData? x, ProductData? y)
    {
        return -_inner.Compare(x, y);
    }
    
    public int Compare(string? x, string? y)
    {
        return -_inner.Compare(x, y);
    }
    
    int IComparer.Compare(object? x, object? y)
    {
        if(x is string sX && y is string sY)
            return Compare(sX, sY);

        if (x is IScheduleRow rX && y is IScheduleRow rY)
        {
            // Main rows first per label
            int labelComparison = -_inner.Compare(rX.ParentLabel, rY.ParentLabel);
            if(labelComparison != 0) return labelComparison;

            if (rX.IsMainItem && !rY.IsMainItem) return -1;
            if (!rX.IsMainItem && rY.IsMainItem) return 1;

            // Then sort by RowIndex to keep stable order
            return rX.RowIndex.CompareTo(rY.RowIndex);
        }

        if (x is ProductData pX && y is ProductData pY)
            return Compare(pX, pY);

        // Mixed pairs, such as a string against a row, and any other types land here.
        throw new ArgumentException("Unsupported types for comparison");
    }
}
