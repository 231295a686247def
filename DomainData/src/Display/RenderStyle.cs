namespace DomainData.Display
{
    
    public enum RenderStyle
    {
        Default,
        Grayscale,
        /// <summary>The same as Grayscale: brightness shown as grey.</summary>
        FalseColor = Grayscale
    }
}
