/*
 * Holds a brand's name, description, website and acronym, with a logo URL that may be null.
 */
namespace ProductSelection
{
    public class Brand
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Website { get; set; }
        public string Acronym { get; set; }
        public string? LogoUrl { get; set; }
    }
}
