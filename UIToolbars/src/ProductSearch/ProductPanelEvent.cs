using Prism.Events;

namespace UIToolbars.ProductSearch;

/// <summary>
/// Published by the brand browser and the product filter with the series panels to show; the web
/// search panel opens one straight away or lists several.
/// </summary>
public class ProductPanelEvent : PubSubEvent<ProductPanelData> { }

/// <summary>Payload of <see cref="ProductPanelEvent"/>.</summary>
public class ProductPanelData
{
    public PanelItem[] Items { get; set; }
}
