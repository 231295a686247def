namespace DomainData.Display
{
    
    public enum RenderStyle
    {
        Default,
        Grayscale
    }
}
