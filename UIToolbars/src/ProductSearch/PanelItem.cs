/*
 * Bindable data for one panel entry: names, ids, brand and a thumbnail held either as bytes or as
 * a URL.
 */
using Prism.Mvvm;

namespace UIToolbars.ProductSearch
{
    public class PanelItem : BindableBase
    {
        public string Name { get; set; } = string.Empty;

        public string SeriesName { get; set; } = string.Empty;

        public string WebsiteName { get; set; } = string.Empty;

        public byte[]? Thumbnail { get; set; }

        public string? ThumbnailUrl { get; set; }

        public int Id { get; set; }

        public int WebsiteId { get; set; }

        public string Brand { get; set; } = string.Empty;

        /// <summary>
        /// Image prefers the byte thumbnail, then a non-empty URL string, else null; its type is
        /// object so either form can be bound.
        /// </summary>
        public object? Image
        {
            get
            {
                if (Thumbnail != null)
                    return Thumbnail;

                if (!string.IsNullOrEmpty(ThumbnailUrl))
                    return ThumbnailUrl;

                return null;
            }
        }
    }
}
