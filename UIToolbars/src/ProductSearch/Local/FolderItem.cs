/*
 * Holds a file path with catalog, description, distribution and manufacturer text; the four text
 * fields default to empty rather than null.
 */
namespace UIToolbars.ProductSearch.Local
{
    public class FolderItem
    {
        public string Filepath { get; set; }
        public string Catalog { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Distribution { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
    }
}
