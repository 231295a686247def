/*
 * A filter value with a required Name and its Count.
 */
namespace ProductSelection;

public class WebFilterValue
{
    public required string Name { get; set; }
    public int Count { get; set; }
}
