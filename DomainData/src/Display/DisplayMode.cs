/*
 * Lists viewport display modes, numbered from 0 in declaration order.
 */
namespace DomainData.Display
{
    
    public enum DisplayMode
    {
        WireFrame,
        HiddenLine,
        Xray,
        Shaded,
        Textured,
        Rendered,
        BackgroundColor,
        Drawing,
        HighContrast,
        Model,
        OnLineSolid,
        Outlined,
        Photometric,
        Photoreal,
        RayTrace,
        Rendering,
        ShadingWithEdges,
        /// <summary>
        /// Solid is the last distinct value, 17; the Wireframe alias below equals WireFrame, 0.
        /// </summary>
        Solid,
        /// <summary>The same as WireFrame.</summary>
        Wireframe = WireFrame,
    }
}
