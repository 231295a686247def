/*
 * Mutable series entry whose ToString returns Name, so anything showing it as text shows the
 * series name.
 */
namespace ProductSelection;

public class Series
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the string members, ImageData has no default and stays null until set.
    /// </summary>
    public byte[] ImageData { get; set; }
    public string Website { get; set; } = string.Empty;
    public int WebsiteId { get; set; }
    public string WebsiteName { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string BrandAcronym { get; set; } = string.Empty;
    public int ProductCount { get; set; }
    
    public override string ToString() => Name;
}
