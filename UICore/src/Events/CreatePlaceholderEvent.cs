using DomainData.Entity.Products;
using Prism.Events;

namespace UICore.Events
{
    public class CreatePlaceholderEvent : PubSubEvent<PlaceholderData> { }

    /// <summary>A placeholder luminaire of a plain shape and size, e.g. a 2x4.</summary>
    public class PlaceholderData
    {
        public string Description { get; set; }
        public ProductShape LuminaireShape { get; set; }
        public float LuminaireLength { get; set; }
        public float LuminaireWidth { get; set; }
        public float LuminaireHeight { get; set; }
    }
}
