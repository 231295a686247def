namespace DomainData.Display
{
    
    public enum DisplayMode
    {
        WireFrame,
        HiddenLine,
        Xray,
        Shaded,
        Textured,
        Rendered
    }
}
