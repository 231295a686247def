using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using Prism.Events;

namespace UICore.Events
{
    /// <summary>A luminaire read for the product being edited.</summary>
    public class LuminaireInputEvent : PubSubEvent<BaseLuminaire> { }

    /// <summary>Photometric data read for the product being edited.</summary>
    public class PhotometryInputEvent : PubSubEvent<BasePhotometricData> { }
}
