/*
 * A named, keyed filter with a sort order, and Values defaulting to empty.
 */
namespace ProductSelection;

public class WebPageFilter
{
    public required string Name { get; set; }
    public required string Key { get; set; }
    public int SortOrder { get; set; }
    public WebFilterValue[] Values { get; set; } = [];
}
